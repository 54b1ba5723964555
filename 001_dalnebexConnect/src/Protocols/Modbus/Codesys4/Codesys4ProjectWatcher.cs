/*
 * Watches a project directory for changes to the reader's three source files, and debounces them
 * through a one-shot timer. Each refresh recomputes a source status against a baseline interface
 * config. All mutable state is guarded by _gate. Refresh records the first successful hash as the
 * baseline hash and raises StatusChanged while still holding the lock; a successful Apply replaces
 * both the baseline and its hash. After Dispose, Refresh returns the last status and Apply throws.
 */
#pragma warning disable CS1591
using dalnebex.Connect.Config;

namespace dalnebex.Connect.Protocols.Modbus.Codesys4;

/// <summary>Debounced observer for an approved CODESYS project tree.</summary>
public sealed class Codesys4ProjectWatcher : IDisposable
{
    private readonly object _gate = new();
    private readonly string _path;
    private readonly Codesys4ProjectReader _reader = new();
    private readonly FileSystemWatcher _watcher;
    private readonly ITimer _timer;
    private InterfaceConfig _baseline;
    /// <summary>
    /// Null until the first successful read; a later hash that differs from it marks the project as
    /// changed.
    /// </summary>
    private string? _baselineHash;
    private Codesys4SourceStatus _status = new(Codesys4SourceState.NotInspected, [], null, null);
    private bool _disposed;

    public event Action<Codesys4SourceStatus>? StatusChanged;
    public Codesys4SourceStatus Status { get { lock (_gate) return _status; } }
    internal string ProjectPath => _path;

    public Codesys4ProjectWatcher(string projectPath, InterfaceConfig applied, TimeProvider? timeProvider = null)
        : this(projectPath, applied, timeProvider, true) { }

    /// <summary>
    /// With enableFileEvents false the watcher stays quiet, and changes arrive only through
    /// NotifyPathChanged or Refresh. If the initial Refresh or the event wiring throws, the partly
    /// built object is disposed and the exception is rethrown.
    /// </summary>
    internal Codesys4ProjectWatcher(string projectPath, InterfaceConfig applied, TimeProvider? timeProvider, bool enableFileEvents)
    {
        _path = Path.GetFullPath(projectPath);
        _baseline = Codesys4Source.Copy(applied);
        _watcher = new FileSystemWatcher(_path)
        { IncludeSubdirectories = true, NotifyFilter = NotifyFilters.FileName | NotifyFilters.DirectoryName | NotifyFilters.LastWrite | NotifyFilters.Size };
        // The timer is created stopped, with an infinite due time; only Schedule arms it.
        _timer = (timeProvider ?? TimeProvider.System).CreateTimer(
            _ => Refresh(), null, Timeout.InfiniteTimeSpan, Timeout.InfiniteTimeSpan);
        try {
            _watcher.Changed += OnFile;
            _watcher.Created += OnFile;
            _watcher.Deleted += OnFile;
            _watcher.Renamed += OnRenamed;
            _watcher.Error += OnError;
            _watcher.EnableRaisingEvents = enableFileEvents;
            Refresh();
        } catch { Dispose(); throw; }
    }

    private void OnFile(object sender, FileSystemEventArgs args) => NotifyPathChanged(args.FullPath);
    /// <summary>
    /// Both the old and the new path are checked, so renaming a source file away or into place
    /// triggers a refresh.
    /// </summary>
    private void OnRenamed(object sender, RenamedEventArgs args) { NotifyPathChanged(args.OldFullPath); NotifyPathChanged(args.FullPath); }
    /// <summary>
    /// A watcher error can mean lost events, so a refresh is scheduled without any path check.
    /// </summary>
    private void OnError(object sender, ErrorEventArgs args) => Schedule();

    internal void NotifyPathChanged(string path)
    {
        string relative = Path.GetRelativePath(_path, path).Replace('\\', '/');
        // Matches a source file or any directory above it, ignoring case; renaming "Devices" gives
        // the relative path "Devices", which prefixes the device file path.
        if (Codesys4ProjectReader.SourceFiles.Any(file =>
            string.Equals(file, relative, StringComparison.OrdinalIgnoreCase)
            || file.StartsWith(relative.TrimEnd('/') + "/", StringComparison.OrdinalIgnoreCase))) Schedule();
    }

    private void Schedule()
    {
        // Each call restarts a single 500 ms countdown, so a burst of events yields one refresh
        // 500 ms after the last one.
        lock (_gate) if (!_disposed) _timer.Change(TimeSpan.FromMilliseconds(500), Timeout.InfiniteTimeSpan);
    }

    public Codesys4SourceStatus Refresh()
    {
        lock (_gate)
        {
            if (_disposed) return _status;
            // On failure the previous conflicts are kept, so the status still shows them next to
            // the error.
            try { var preview = _reader.Read(_path); _baselineHash ??= preview.SourceHash; _status = Codesys4Source.Preview(_baseline, preview, preview.SourceHash != _baselineHash); }
            catch (Exception ex) when (ex is InvalidDataException or IOException or UnauthorizedAccessException or ArgumentException)
            { _status = new Codesys4SourceStatus(Codesys4SourceState.BrokenProject, _status.Conflicts, ex.Message); }
            // Handlers run inside the lock and fire even when the status is unchanged.
            StatusChanged?.Invoke(_status); return _status;
        }
    }

    public Codesys4ApplyResult Apply(InterfaceConfig iface)
    {
        lock (_gate)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            var preview = _reader.Read(_path);
            var result = Codesys4Source.Apply(iface, preview);
            if (result.Applied) AcceptApplied(iface, preview.SourceHash);
            return result;
        }
    }

    internal void AcceptApplied(InterfaceConfig iface, string sourceHash)
    {
        lock (_gate)
        {
            // Ignores configs whose project path resolves somewhere else; a config with no path
            // counts as this watcher's own, and on Windows the paths are compared ignoring case.
            if (_disposed || !string.Equals(Path.GetFullPath(iface.Modbus?.ProjectSource?.Path ?? _path), _path,
                OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal)) return;
            _baseline = Codesys4Source.Copy(iface);
            _baselineHash = sourceHash;
            Refresh();
        }
    }

    public void Dispose()
    {
        lock (_gate)
        {
            if (_disposed) return;
            _disposed = true;
            _watcher.EnableRaisingEvents = false;
            _watcher.Dispose();
            _timer.Dispose();
            StatusChanged = null;
        }
    }
}

/*
 * Polls a Staubli robot controller through an injected client and publishes joint angles, a
 * running flag and StreamingIO values into a shared signal store. ConnectAsync, holding a
 * lifecycle semaphore, disposes any previous client, validates settings, starts a new generation,
 * connects, fetches physical IOs when needed and then compiles the configured signals.
 * ProcessAsync repeatedly runs ExchangeAsync, which reads each kind of signal and publishes the
 * batch only if the generation captured at its start is still current. Connect and read calls go
 * through CallAsync, which serializes them on one semaphore, runs them on the thread pool with a
 * timeout, and bumps the generation on any failure so results tied to an older connection are
 * discarded.
 */
using dalnebex.Connect.Config;
using dalnebex.Connect.Core;
using dalnebex.Connect.Workers;
using Microsoft.Extensions.Logging;

namespace dalnebex.Connect.Protocols.Staubli;

public sealed partial class StaubliWorker : WorkerBase
{
    private readonly InterfaceConfig _config;
    private readonly SignalStore _store;
    private readonly Func<IStaubliClient> _factory;
    private readonly IdentifiedWriter _writer;
    /// <summary>
    /// Serializes client access: at most one SDK call runs at a time, and disposal takes the same
    /// slot.
    /// </summary>
    private readonly SemaphoreSlim _sdk = new(1, 1);
    /// <summary>
    /// Keeps connect and disconnect from overlapping.
    /// </summary>
    private readonly SemaphoreSlim _lifecycle = new(1, 1);
    /// <summary>
    /// Makes each generation comparison atomic with the work it guards: license update, signal
    /// compilation and publishing.
    /// </summary>
    private readonly object _generationLock = new();
    private readonly List<(string Name, StaubliAddress Address, string Type)> _reads = [];
    /// <summary>
    /// Zero-based joint index to signal name; address number 1 is stored under key 0.
    /// </summary>
    private readonly Dictionary<int, string> _axes = new();
    private IStaubliClient? _client;
    /// <summary>
    /// Raised on each connect, each disposal and each failed call; work captured with an older
    /// value counts as invalidated.
    /// </summary>
    private long _generation;
    private string _licenseState = StaubliCaptionLicenseReader.Missing;
    private string? _writeRejection;

    public override string WorkerName => $"{WorkerNamePrefix}{_config.Id}";
    protected override int ReconnectDelaySec => _config.ReconnectDelaySec;
    /// <summary>
    /// SDK timeout plus one second, with TimeoutMs floored at 1: 2000 gives 3000 ms, and 0 gives
    /// 1001 ms.
    /// </summary>
    protected override TimeSpan ConnectTimeout => TimeSpan.FromMilliseconds(Math.Max(1, Settings.TimeoutMs) + 1000);

    /// <summary>
    /// Defaults keep properties readable when the section is absent; SettingsError still reports it
    /// as missing.
    /// </summary>
    private StaubliSettings Settings => _config.Staubli ?? new StaubliSettings();

    public override object? StatusDetails => new
    {
        Address = Settings.Address,
        Port = Settings.Port,
        RobotIndex = Settings.RobotIndex,
        Axes = _axes.Count,
        AxisCountError = Settings.AxisCountError,
        License = _licenseState,
        WriteRejection = _writeRejection,
        Generation = Interlocked.Read(ref _generation),
    };

    public StaubliWorker(InterfaceConfig config, SignalStore store, ILogger<StaubliWorker> logger)
        : this(config, store, logger, () => new StaubliClient()) { }

    internal StaubliWorker(InterfaceConfig config, SignalStore store, ILogger<StaubliWorker> logger, Func<IStaubliClient> factory) : base(logger)
    {
        _config = config;
        _store = store;
        _factory = factory;
        _writer = new IdentifiedWriter(store, WorkerOwnerPrefix + config.Id);
    }

    private string? SettingsError()
    {
        if (_config.Staubli == null) return "Staubli settings are missing.";
        if (string.IsNullOrWhiteSpace(Settings.Address)) return "Staubli address is missing.";
        // Port zero is accepted.
        if (Settings.Port is < 0 or > 65535) return "Staubli port must be zero through 65535.";
        if (Settings.RobotIndex < 0) return "StaubliRobotIndex is invalid.";
        return Settings.TimeoutMs <= 0 ? "StaubliTimeoutMs must be greater than zero." : null;
    }

    private long InvalidateGeneration()
    {
        // Incremented under the lock so it cannot land between another path's compare and act.
        lock (_generationLock) return Interlocked.Increment(ref _generation);
    }

    private async Task<T> CallAsync<T>(Func<T> action, long generation, CancellationToken ct)
    {
        await _sdk.WaitAsync(ct);
        // Checked again after the wait, since the generation may have moved while queued; released
        // here because the finally below only covers the started task.
        if (generation != Interlocked.Read(ref _generation) || ct.IsCancellationRequested)
        {
            _sdk.Release();
            throw new OperationCanceledException("Staubli operation was invalidated.", ct);
        }
        // The task, not the caller, releases the semaphore, so after a timeout the slot stays held
        // until the SDK call really returns; the attached continuation reads any fault so an
        // abandoned task leaves no unobserved exception.
        var task = Task.Run(() =>
        {
            try
            {
                ct.ThrowIfCancellationRequested();
                if (generation != Interlocked.Read(ref _generation)) throw new OperationCanceledException("Staubli lifecycle generation changed before the operation ran.", ct);
                return action();
            }
            finally { _sdk.Release(); }
        }); task.ContinueWith(observed => _ = observed.Exception, CancellationToken.None, TaskContinuationOptions.OnlyOnFaulted | TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);
        try
        {
            // Throws TimeoutException after TimeoutMs while the underlying call keeps running.
            var result = await task.WaitAsync(TimeSpan.FromMilliseconds(Settings.TimeoutMs), ct);
            ct.ThrowIfCancellationRequested();
            if (generation != Interlocked.Read(ref _generation)) throw new OperationCanceledException("Staubli lifecycle generation changed after the operation returned.", ct);
            return result;
        }
        catch
        {
            // Any failure, including timeout, cancellation or a stale generation, bumps the
            // generation once unless it already moved, so the remaining calls of the same cycle or
            // connect fail fast.
            lock (_generationLock) if (_generation == generation) Interlocked.Increment(ref _generation);
            throw;
        }
    }

    protected override async Task ConnectAsync(CancellationToken ct)
    {
        await _lifecycle.WaitAsync(ct);
        try
        {
            // Disposal also invalidates the generation, so a reconnect never reuses the old
            // client.
            await DrainAndDisposeAsync();
            var configError = SettingsError(); if (configError != null) throw new WorkerConfigurationException(configError);
            ct.ThrowIfCancellationRequested();
            var generation = InvalidateGeneration();
            await CallAsync(() =>
            {
                // Created inside CallAsync so construction and Connect both run on the thread pool
                // under the SDK semaphore.
                _client = _factory();
                try
                {
                    _client.Connect(Settings);
                }
                finally
                {
                    // Read in finally so a failed connect still records license state, but only if
                    // this connect is still current.
                    var license = _client.LicenseState;
                    lock (_generationLock) if (_generation == generation) _licenseState = license;
                }
                return true;
            }, generation, ct);
            // The physical IO list is fetched only when some signal is an Io address; otherwise
            // every Io lookup would fail anyway.
            var physicalIos = _config.Signals.Any(signal =>
                StaubliSignalName.TryParse(signal.ProtocolAddress, out var address, out _) && address.Kind == StaubliAddressKind.Io)
                ? await CallAsync(_client!.GetAllPhysicalIos, generation, ct)
                : Array.Empty<StaubliPhysicalIo>();
            // Compiled under the lock so an invalidation cannot interleave with registering
            // signals.
            lock (_generationLock)
            {
                ct.ThrowIfCancellationRequested();
                if (generation != _generation) throw new OperationCanceledException("Staubli connection was invalidated before its signals were enabled.", ct);
                CompileSignals(physicalIos);
            }
        }
        finally { _lifecycle.Release(); }
    }

    private void CompileSignals(StaubliPhysicalIo[] physicalIos)
    {
        // Starts from empty state so a recompile after reconnect leaves no stale reads or axes.
        ClearStoreSubscriptions(); _reads.Clear(); _axes.Clear(); _writeRejection = null;
        var issues = new List<SignalIssue>();
        // When a name repeats, the first entry's type wins.
        var physicalTypes = physicalIos.GroupBy(io => io.Name, StringComparer.Ordinal).ToDictionary(group => group.Key, group => group.First().TypeStr, StringComparer.Ordinal);
        foreach (var signal in _config.Signals)
        {
            if (!StaubliSignalName.TryParse(signal.ProtocolAddress, out var address, out var parseError))
            { issues.Add(new SignalIssue(signal.Name, CoverageCodes.MalformedAddress, parseError)); continue; }
            // Output-direction signals are reported as issues and never bound; the reason is also
            // exposed through StatusDetails.
            if (SignalDirection.HasDirection(signal.Type) && signal.Type.StartsWith(SignalTypes.Output, StringComparison.OrdinalIgnoreCase))
            {
                _writeRejection = "Staubli program writes are disabled until the SDK working-directory contract is independently proven.";
                issues.Add(new SignalIssue(signal.Name, CoverageCodes.WriteNotConfigured, _writeRejection));
                continue;
            }
            string? physicalType = null;
            // For non-Io addresses physicalType stays null.
            if (address.Kind == StaubliAddressKind.Io && !physicalTypes.TryGetValue(address.IoName, out physicalType))
            {
                issues.Add(new SignalIssue(signal.Name, CoverageCodes.AddressNotFound, address.IoName + " was not exported by the StreamingIO server."));
                continue;
            }
            if (!address.TryResolveType(signal.Type, physicalType, out var internalType) || internalType == null)
            {
                issues.Add(new SignalIssue(signal.Name, CoverageCodes.WriteNotConfigured, address.Normalized + " has an unmappable StreamingIO type " + physicalType + "."));
                continue;
            }
            // Rejected when the axis count is in error or the number exceeds it: with AxisCount 6,
            // address 7 is refused.
            if (address.Kind == StaubliAddressKind.Axis && (Settings.AxisCountError != null || address.Number > Settings.AxisCount))
            {
                issues.Add(new SignalIssue(signal.Name, CoverageCodes.AxisOutOfRange, Settings.AxisCountError ?? "Robot has fewer joints than this address."));
                continue;
            }
            // Registered with a default value so the tag exists before the first poll.
            _store.Register(signal.Name, internalType, SignalValues.Default(internalType));
            if (address.Kind == StaubliAddressKind.Axis) _axes[address.Number - 1] = signal.Name;
            else _reads.Add((signal.Name, address, internalType));
        }
        if (Settings.AxisCountError == null) AxisSignals.RegisterDefaults(_store, _config.Id, Settings.AxisCount, _axes);
        SetSignalIssues(issues); SetBoundReadTags(_reads.Count + _axes.Count);
    }

    protected override async Task ProcessAsync(CancellationToken ct)
    {
        await ExchangeAsync(ct);
        // Waits at least 1 ms after each exchange, so the period is exchange time plus
        // UpdateCycleMs.
        await Task.Delay(Math.Max(1, _config.UpdateCycleMs), ct);
    }

    private async Task ExchangeAsync(CancellationToken ct)
    {
        // Captured locally so a concurrent disposal that nulls the field cannot swap the client
        // mid-cycle.
        var client = _client ?? throw new InvalidOperationException("Staubli client is not connected.");
        // One generation for the whole cycle; a failed call invalidates it and the rest of the
        // cycle is abandoned.
        var generation = Interlocked.Read(ref _generation);
        var updates = new Dictionary<string, object?>(StringComparer.Ordinal);
        if (_axes.Count > 0)
        {
            var radians = await CallAsync(() => client.ReadJointRadians(Settings.RobotIndex), generation, ct);
            // Radians to degrees: π/2 becomes 90.
            AxisSignals.Publish(updates, _axes, radians.Length, index => (float)(radians[index] * 180 / Math.PI));
        }
        if (_reads.Any(read => read.Address.Kind == StaubliAddressKind.Status))
        {
            var running = await CallAsync(client.ReadRunning, generation, ct);
            // Every status signal receives the same running flag.
            foreach (var read in _reads.Where(read => read.Address.Kind == StaubliAddressKind.Status)) updates[read.Name] = running;
        }
        var ioReads = _reads.Where(read => read.Address.Kind == StaubliAddressKind.Io).ToArray();
        if (ioReads.Length > 0)
        {
            // Distinct names, so an IO shared by several signals is read once.
            var names = ioReads.Select(read => read.Address.IoName).Distinct(StringComparer.Ordinal).ToArray();
            var values = await CallAsync(() => client.ReadIos(names), generation, ct);
            // A length mismatch would mis-pair names and values, so the whole cycle fails instead.
            if (values.Length != names.Length) throw new System.IO.IOException("Staubli StreamingIO returned a torn multiple-value snapshot.");
            var byName = names.Select((name, index) => (name, values[index])).ToDictionary(pair => pair.name, pair => pair.Item2, StringComparer.Ordinal);
            foreach (var read in ioReads)
            {
                var value = byName[read.Address.IoName];
                // Bool types map any nonzero value to true, so 0.5 reads true; other types become
                // float.
                updates[read.Name] = read.Type.Contains(SignalTypes.Bool, StringComparison.OrdinalIgnoreCase) ? value != 0.0 : (object)(float)value;
            }
        }
        lock (_generationLock)
        {
            ct.ThrowIfCancellationRequested();
            // A stale cycle is dropped silently rather than publishing values from an invalidated
            // connection.
            if (generation != _generation) return;
            _writer.Publish(updates);
            // Only tags present in this batch are marked valid.
            foreach (var tag in updates.Keys) MarkTagValid(tag);
            if (updates.Count > 0) ReportReadProgress();
        }
    }

    /// <summary>
    /// Stamps every store write with this worker's owner identity.
    /// </summary>
    private sealed class IdentifiedWriter(SignalStore store, string identity)
    {
        public void Publish(IReadOnlyDictionary<string, object?> batch) { foreach (var (name, value) in batch) store.Set(name, value, identity); }
    }

    protected override async Task DisconnectAsync()
    {
        await _lifecycle.WaitAsync();
        try { await DrainAndDisposeAsync(); }
        finally { _lifecycle.Release(); }
    }

    private async Task DrainAndDisposeAsync()
    {
        // Invalidated first so queued or running calls fail their generation checks instead of
        // using the client being disposed.
        InvalidateGeneration();
        ClearStoreSubscriptions();
        // Waiting on the SDK slot means disposal never overlaps a running call, even one that
        // already timed out.
        await _sdk.WaitAsync();
        try
        {
            var client = _client; _client = null;
            if (client != null) await Task.Run(client.Dispose);
        }
        finally { _sdk.Release(); }
    }

    /// <summary>
    /// Compiles with no physical IOs, so Io signals report as not found.
    /// </summary>
    internal void CompileSignalsForTest() => CompileSignals(Array.Empty<StaubliPhysicalIo>());
    internal Task ConnectForTest(CancellationToken ct = default) => ConnectAsync(ct);
    internal Task ExchangeForTest(CancellationToken ct = default) => ExchangeAsync(ct);
    internal Task DisconnectForTest() => DisconnectAsync();
}

/*
 * Runs and watches one browser process that loads a project viewer from a loopback origin. Start
 * and stop requests take turns through a one-slot semaphore. A launch writes a pid file describing
 * the process, and a background loop waits for the process to exit or for its heartbeat to go
 * stale, then relaunches it after a growing backoff. The page redeems a one-time token for a
 * session id and reports status tagged with a generation number, so reports from an older process
 * are rejected. Shared state lives under _sync, and on Linux the browser leads its own process
 * group so cleanup can kill and verify the whole group.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace dalnebex.Connect.Core;

public sealed partial class ViewerServiceSupervisor : IAsyncDisposable
{
    /// <summary>
    /// Restart delays in seconds, indexed by the restart count and clamped to the last entry: the
    /// first restart waits 2s, the second 5s, the third 15s and every later one 60s.
    /// </summary>
    private static readonly int[] BackoffSeconds = [2, 5, 15, 60];
    private readonly ViewerServiceOptions _options;
    private readonly IViewerProcessLauncher _launcher;
    private readonly System.Func<dalnebex.Connect.Config.ViewerServiceConfig> _config;
    /// <summary>
    /// Consulted on start, health checks, attestation and status; when it returns false a running
    /// service fails with BrowserDisconnected.
    /// </summary>
    private readonly System.Func<bool> _registered;
    private readonly ViewerServiceHooks _hooks;
    private readonly object _sync = new();
    /// <summary>
    /// Serializes start, stop and dispose so launches and StopCoreAsync never overlap; it is
    /// separate from _sync because it is held across awaits.
    /// </summary>
    private readonly SemaphoreSlim _commands = new(1, 1);
    /// <summary>
    /// Optional; reserved before each launch and released with _teardown whenever the service stops
    /// or ends in Failed.
    /// </summary>
    private readonly ActiveDocumentLease? _lease;
    private readonly System.Func<Task>? _teardown;
    /// <summary>
    /// Canceled by StopCoreAsync to end the monitor loop and any backoff delay.
    /// </summary>
    private CancellationTokenSource? _lifetime;
    private Task? _loop;
    private IViewerProcess? _process;
    private StderrRing? _stderr;
    private Task? _stderrPump;
    private Task? _stdoutPump;
    private CancellationTokenSource? _outputLifetime;
    private string _state = ViewerServiceState.Disabled;
    private string? _reason;
    /// <summary>
    /// _token is the one-time launch secret placed in the URL; it is cleared once redeemed and
    /// replaced by _sessionId.
    /// </summary>
    private string? _token, _sessionId;
    private string? _project, _document, _performance, _browser;
    private bool _trustProjectCode;
    private bool _disableSandbox;
    /// <summary>
    /// _cleanupFailed is sticky: once set, ReleaseProcess keeps returning false and StopCoreAsync
    /// leaves the state Failed instead of Disabled, until a new start request resets it.
    /// </summary>
    private bool _redeemed, _ready, _cleanupFailed;
    private double? _simTime, _steps, _loopPace;
    private string? _renderingMode;
    private int _restarts;
    /// <summary>
    /// Process group of the Linux browser, used by ReleaseProcess to kill the whole group.
    /// </summary>
    private int? _pgid;
    /// <summary>
    /// Incremented once per launch; sessions, status reports and IsCurrentGeneration are all tied
    /// to it.
    /// </summary>
    private long _generation;
    private DateTimeOffset _since;
    private DateTimeOffset? _lastReport, _launchedAt;

    public ViewerServiceSupervisor(
        ViewerServiceOptions options,
        IViewerProcessLauncher launcher,
        Func<dalnebex.Connect.Config.ViewerServiceConfig> config,
        Func<bool> registered,
        ViewerServiceHooks? hooks = null,
        ActiveDocumentLease? lease = null,
        System.Func<Task>? teardown = null)
    {
        if (options.Origin.Scheme != Uri.UriSchemeHttp || options.Origin.Host != "127.0.0.1")
            throw new ArgumentException(ViewerServiceReasons.LoopbackOriginRequired, nameof(options));
        _options = options;
        _launcher = launcher;
        _config = config;
        _registered = registered;
        _hooks = hooks ?? new();
        _lease = lease;
        _teardown = teardown;
        _since = _hooks.UtcNow();
        // Unsupported platforms start in Failed rather than Disabled, so Status shows the reason
        // from the beginning.
        if (!IsSupported)
            SetState(ViewerServiceState.Failed, ViewerServiceReasons.UnsupportedPlatform);
    }

    /// <summary>
    /// When both platform flags are set, the Windows path wins.
    /// </summary>
    private bool UseLinux => _options.IsLinux && !_options.IsWindows;
    public bool IsSupported => _options.IsWindows || UseLinux;
    /// <summary>
    /// Both paths sit under DataRoot/.viewer-service; the profile path is compared with
    /// --user-data-dir arguments during cleanup.
    /// </summary>
    public string ProfilePath => Path.Combine(Path.GetFullPath(_options.DataRoot), ".viewer-service", "profile");
    public string PidFilePath => Path.Combine(Path.GetFullPath(_options.DataRoot), ".viewer-service", "launcher.pid");

    public long Generation
    {
        get { lock (_sync) return _generation; }
    }

    public ViewerServiceStatus Status
    {
        get
        {
            lock (_sync)
            {
                // Age is null until the first report of this generation and is clamped to 0 if the
                // clock moved backward.
                var age = _lastReport is { } report ? Math.Max(0, (_hooks.UtcNow() - report).TotalSeconds) : (double?)null;
                // A Running service whose last report, or its launch when there is none, is 10s or
                // older is shown as Unresponsive. The watchdog only kills it at 30s, so a browser
                // silent for 12s shows Unresponsive while still alive.
                var responsive = _state == ViewerServiceState.Running && ReportAge >= 10;
                var state = responsive ? ViewerServiceState.Unresponsive : _state;
                // Alive needs Running, a fresh heartbeat, a page that said ready, at least one
                // report, registration and a process that has not exited.
                var alive = _state == ViewerServiceState.Running && !responsive && _ready && _lastReport.HasValue
                    && _registered() && _process is { HasExited: false };
                return new(
                    state,
                    alive,
                    responsive ? ViewerServiceReasons.HeartbeatUnresponsive : _reason,
                    _process?.Id, _restarts, _since, _project, _document, _browser,
                    _generation, _simTime, _steps,
                    _renderingMode, responsive, age, _loopPace);
            }
        }
    }

    /// <summary>
    /// Same as TryStartOnRequestAsync with the result discarded.
    /// </summary>
    public async Task StartOnRequestAsync(ViewerServiceStartOptions? request = null, CancellationToken cancellationToken = default) =>
        await TryStartOnRequestAsync(request, cancellationToken);

    /// <summary>
    /// Returns true only when a new generation launched and its monitor loop started. A missing
    /// project or bad performance value throws ArgumentException, and caller cancellation after
    /// launch stops the service, then throws.
    /// </summary>
    public async Task<bool> TryStartOnRequestAsync(
        ViewerServiceStartOptions? request = null, CancellationToken cancellationToken = default)
    {
        await _commands.WaitAsync(cancellationToken);
        CancellationToken token;
        try
        {
            if (!IsSupported)
            {
                lock (_sync) SetState(ViewerServiceState.Failed, ViewerServiceReasons.UnsupportedPlatform);
                return false;
            }

            // An unregistered caller stops whatever is running before the state is marked failed.
            if (!_registered())
            {
                await StopCoreAsync();
                lock (_sync) SetState(ViewerServiceState.Failed, ViewerServiceReasons.BrowserDisconnected);
                return false;
            }

            lock (_sync)
            {
                var state = _state;
                // An active service is left as it is; Failed and Disabled fall through to a fresh
                // launch.
                if (state is ViewerServiceState.Launching or ViewerServiceState.Running or ViewerServiceState.Backoff)
                    return false;
            }

            var config = _config();
            // Request values override config field by field; config supplies anything the request
            // leaves null.
            var project = request?.Project ?? config.Project;
            if (string.IsNullOrWhiteSpace(project))
            {
                lock (_sync) SetState(ViewerServiceState.Failed, ViewerServiceReasons.ProjectRequired);
                throw new ArgumentException(ViewerServiceReasons.ProjectRequired);
            }

            var performance = request?.Performance ?? config.Performance;
            // Null means no performance parameter is added to the URL.
            if (performance is not null and not "low" and not "medium" and not "high")
            {
                lock (_sync) SetState(ViewerServiceState.Failed, ViewerServiceReasons.InvalidPerformance);
                throw new ArgumentException(ViewerServiceReasons.InvalidPerformance);
            }

            // Stopping first releases the previous generation and its lease, so the lease can be
            // reserved for the new project and document.
            await StopCoreAsync();
            if (_lease is not null && !await _lease.ReserveServiceAsync(new(
                project,
                request?.Document ?? config.Document ?? string.Empty)))
            {
                lock (_sync) SetState(ViewerServiceState.Failed, ViewerServiceReasons.BrowserConflict);
                return false;
            }
            // These fields are read by LaunchGeneration and BuildServiceUrl, which run inside this
            // same lock.
            lock (_sync)
            {
                _project = project;
                _document = request?.Document ?? config.Document;
                _performance = performance;
                _trustProjectCode = request?.TrustProjectCode ?? config.TrustProjectCode;
                _disableSandbox = config.DisableSandbox;
                BrowserResolution resolved;
                try
                {
                    // An ArgumentException from resolution is reported as InvalidPath.
                    resolved = ResolveBrowser(config.BrowserPath);
                }
                catch (ArgumentException)
                {
                    SetState(ViewerServiceState.Failed, ViewerServiceReasons.InvalidPath);
                    return false;
                }
                _browser = resolved.Path;
                // A new start resets backoff to 2s and clears the sticky cleanup failure.
                _restarts = 0;
                _cleanupFailed = false;
                if (resolved.Failure is not null)
                {
                    SetState(ViewerServiceState.Failed, resolved.Failure);
                    return false;
                }
                // If the launch fails, _lifetime stays set without a loop; the next StopCoreAsync
                // cancels and disposes it.
                _lifetime = new();
                if (!LaunchGeneration()) return false;
                token = _lifetime.Token;
                // The monitor sees cancellation only through token, so the task itself is always
                // started.
                _loop = Task.Run(() => MonitorAsync(token), CancellationToken.None);
            }
            // Cancellation that arrives after the launch tears the new service down before
            // throwing, so the caller is not left with a service it abandoned.
            if (cancellationToken.IsCancellationRequested)
            {
                await StopCoreAsync();
                cancellationToken.ThrowIfCancellationRequested();
            }
            return true;
        }
        finally
        {
            // Every path that ended in Failed, including the throws above, releases the lease; the
            // semaphore is released even if that release throws.
            try
            {
                bool failed;
                lock (_sync) failed = _state == ViewerServiceState.Failed;
                if (failed && _lease is not null) await _lease.ReleaseServiceAsync(_teardown);
            }
            finally
            {
                _commands.Release();
            }
        }
    }

    public async Task StopOnRequestAsync(CancellationToken cancellationToken = default)
    {
        await _commands.WaitAsync(cancellationToken);
        try { await StopCoreAsync(); }
        finally { _commands.Release(); }
    }

    /// <summary>
    /// The order matters: cancel the loop, await it so it no longer touches _process, then release
    /// the process under the lock. Callers must hold _commands. The state becomes Disabled only if
    /// cleanup succeeded, and the lease is released each time.
    /// </summary>
    private async Task StopCoreAsync()
    {
        _lifetime?.Cancel();
        // The monitor catches its own cancellation, so this await completes normally on a stop.
        if (_loop is not null) await _loop;
        _loop = null;
        _lifetime?.Dispose();
        _lifetime = null;
        lock (_sync)
        {
            ReleaseProcess();
            ClearGeneration();
            if (!_cleanupFailed) SetState(ViewerServiceState.Disabled);
        }
        if (_lease is not null) await _lease.ReleaseServiceAsync(_teardown);
    }

    /// <summary>
    /// Called with _sync held, from a start request or from a monitor relaunch. It returns true
    /// once the browser runs and the pid file is written. Each failure kills any partly started
    /// process, sets Failed with a reason and returns false.
    /// </summary>
    private bool LaunchGeneration()
    {
        SetState(ViewerServiceState.Launching);
        ClearGeneration();
        try
        {
            // On Linux with the sandbox disabled, launch is refused while any managed
            // DnsOverHttpsMode policy other than "off" exists.
            if (UseLinux && _disableSandbox && HasManagedDohPolicy())
            {
                SetState(ViewerServiceState.Failed, ViewerServiceReasons.UnsafeDohConfiguration);
                return false;
            }
            Directory.CreateDirectory(ProfilePath);
            // A pid file left by an earlier run must be resolved first; if cleanup cannot show the
            // old process is gone or belongs to this service, no launch happens.
            if (!CleanPreviousProcess())
            {
                SetState(ViewerServiceState.Failed, ViewerServiceReasons.CleanupFailed);
                return false;
            }
            // The generation rises before the browser starts, so any later report from the
            // previous page fails the generation check in ReportStatus.
            _generation++;
            _token = RandomId();
            var info = new ProcessStartInfo(_browser!) { UseShellExecute = false, CreateNoWindow = true };
            // Hooks may rewrite the arguments, but the final list must still pass FenceComplete
            // for the origin port, otherwise the launch fails with DohFenceUnavailable.
            var arguments = _hooks.TransformBrowserArguments(ViewerBrowserArguments.Build(
                UseLinux, ProfilePath, BuildServiceUrl(_token), _disableSandbox, _options.Origin.Port));
            foreach (var argument in arguments) info.ArgumentList.Add(argument);
            if (!ViewerBrowserArguments.FenceComplete(info.ArgumentList.ToArray(), _options.Origin.Port))
            {
                ClearGeneration();
                SetState(ViewerServiceState.Failed, ViewerServiceReasons.DohFenceUnavailable);
                return false;
            }
            // Linux gets private HOME and XDG directories, and redirected output so stderr can be
            // scanned after an early exit.
            if (UseLinux)
            {
                ConfigureLinuxHome(info);
                info.RedirectStandardError = true;
                info.RedirectStandardOutput = true;
            }
            _process = _launcher.Start(info);
            if (UseLinux) _pgid = _process.Id;
            _launchedAt = _hooks.UtcNow();
            // The pumps start right after launch so both pipes are read from the beginning.
            if (UseLinux) StartOutputPumps(_process);
            var identity = new ViewerServicePid(_process.Id, _process.StartTimeUtc, _browser!, ProfilePath);
            if (UseLinux)
            {
                // Waits until the browser leads its own group, or has exited, so a group kill
                // reaches only its processes; a timeout throws ViewerLaunchException, which
                // becomes LaunchFailed below.
                var leader = WaitForOwnGroup(_process.Id);
                _pgid = _process.Id;
                // Boot id, group id and leader start ticks let a later run tell whether the
                // recorded pid and group still belong to this browser.
                identity = identity with { BootId = _hooks.ProcFs.BootId(), Pgid = _pgid, LeaderStartTicks = leader?.StartTicks };
            }
            // Writing a temp file and moving it over the old one replaces the pid file whole
            // rather than leaving a partly written file.
            var pidTemp = PidFilePath + ".tmp";
            File.WriteAllText(pidTemp, JsonSerializer.Serialize(identity, JsonSerializerOptions.Web));
            File.Move(pidTemp, PidFilePath, true);
            SetState(ViewerServiceState.Running);
            return true;
        }
        catch (ViewerLaunchException exception)
        {
            ReleaseProcess();
            ClearGeneration();
            SetState(ViewerServiceState.Failed, exception.Reason);
            return false;
        }
        catch
        {
            ReleaseProcess();
            ClearGeneration();
            SetState(ViewerServiceState.Failed, ViewerServiceReasons.LaunchFailed);
            return false;
        }
    }

    /// <summary>
    /// Each pass watches one generation. It waits for exit while checking health once a second,
    /// then looks for an early-exit reason, releases the process, backs off and relaunches. It ends
    /// on cancellation, on a Failed state or when a relaunch fails.
    /// </summary>
    private async Task MonitorAsync(CancellationToken cancellationToken)
    {
        try
        {
            while (true)
            {
                IViewerProcess running;
                lock (_sync) running = _process!;
                // The linked source lets the loop stop waiting for exit without canceling the
                // service lifetime.
                using var watch = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
                var exited = running.WaitForExitAsync(watch.Token);
                while (!exited.IsCompleted)
                {
                    var tick = _hooks.WatchdogDelay(TimeSpan.FromSeconds(1), watch.Token);
                    var completed = await Task.WhenAny(exited, tick);
                    // Awaiting the finished tick surfaces its exceptions; a pending tick is
                    // canceled by watch.Cancel below.
                    if (ReferenceEquals(completed, tick)) await tick;
                    cancellationToken.ThrowIfCancellationRequested();
                    // True means the state is Failed, the page disconnected or an unresponsive
                    // browser was just killed; the inner loop ends and cleanup follows.
                    if (await CheckHealthAsync()) break;
                }
                watch.Cancel();
                // Cancellation caused by breaking out for health is swallowed; cancellation of the
                // lifetime propagates.
                try { await exited; }
                catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested) { }
                cancellationToken.ThrowIfCancellationRequested();
                // Runs before ReleaseProcess, because releasing clears the stderr ring and pump it
                // reads.
                var earlyReason = await EarlyExitReasonAsync(cancellationToken);
                TimeSpan delay;
                lock (_sync)
                {
                    // No relaunch after a failed cleanup or after a health check already set
                    // Failed.
                    if (!ReleaseProcess() || _state == ViewerServiceState.Failed) return;
                    ClearGeneration();
                    if (earlyReason is not null)
                    {
                        SetState(ViewerServiceState.Failed, earlyReason);
                        return;
                    }
                    // For example, _restarts 0 gives 2s, 3 gives 60s and 7 still gives 60s. The
                    // reason stays Unresponsive when the watchdog killed the browser, otherwise it
                    // becomes BrowserExited.
                    delay = TimeSpan.FromSeconds(BackoffSeconds[Math.Min(_restarts, BackoffSeconds.Length - 1)]);
                    _restarts++;
                    SetState(ViewerServiceState.Backoff,
                        _reason == ViewerServiceReasons.Unresponsive ? _reason : ViewerServiceReasons.BrowserExited);
                }
                await _hooks.Delay(delay, cancellationToken);
                cancellationToken.ThrowIfCancellationRequested();
                lock (_sync)
                {
                    // Checked again after the delay, since the page may have disconnected during
                    // backoff.
                    if (!_registered())
                    {
                        SetState(ViewerServiceState.Failed, ViewerServiceReasons.BrowserDisconnected);
                        return;
                    }
                    if (!LaunchGeneration()) return;
                }
            }
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            // A stop is a normal end; StopCoreAsync does its own cleanup and sets the state.
            return;
        }
        catch
        {
            // Any other failure ends supervision without further restarts.
            lock (_sync) SetState(ViewerServiceState.Failed, ViewerServiceReasons.SupervisorFailed);
        }
        finally
        {
            lock (_sync)
            {
                // Safe when the process was already released, because ReleaseProcess then does
                // nothing.
                ReleaseProcess();
                ClearGeneration();
            }
            // A loop that ended in Failed frees the lease here; a stop releases it in
            // StopCoreAsync instead.
            if (_state == ViewerServiceState.Failed && _lease is not null)
                await _lease.ReleaseServiceAsync(_teardown);
        }
    }

    /// <summary>
    /// Kills and disposes the current process and returns true if all cleanup succeeded; with no
    /// process it returns the inverse of the sticky flag. On Linux it kills the group, kills the
    /// tree, waits for the group to empty and sweeps stray profile processes. Must be called with
    /// _sync held.
    /// </summary>
    private bool ReleaseProcess()
    {
        if (_process is null) return !_cleanupFailed;
        var process = _process;
        _process = null;
        int? pgid = _pgid;
        _pgid = null;
        if (UseLinux)
        {
            try
            {
                // Group ids of 1 or lower and this process's own group are never signalled; they
                // count as a cleanup failure.
                if (!pgid.HasValue || pgid.Value <= 1 || pgid == _hooks.ProcFs.CurrentPgid)
                    _cleanupFailed = true;
                else
                    _hooks.ProcFs.KillGroup(pgid.Value);
            }
            catch { _cleanupFailed = true; }
        }
        // The tree kill runs on both platforms, after the group kill on Linux.
        try { process.KillTree(); }
        catch { _cleanupFailed = true; }
        finally
        {
            if (UseLinux)
            {
                try
                {
                    if (!pgid.HasValue || pgid.Value <= 1 || !WaitForGroupExit(pgid.Value)) _cleanupFailed = true;
                }
                catch { _cleanupFailed = true; }
                try { CleanCrashpadProcesses(); }
                catch { _cleanupFailed = true; }
            }
            // Output pumps are canceled only after the process is killed, so their reads end.
            ClearOutputPumps();
            try { process.Dispose(); }
            catch { _cleanupFailed = true; }
        }
        // On failure the pid file is kept, so a later launch can still find and clean the old
        // process.
        if (!_cleanupFailed)
        {
            try { File.Delete(PidFilePath); }
            catch { _cleanupFailed = true; }
        }
        if (_cleanupFailed) SetState(ViewerServiceState.Failed, ViewerServiceReasons.CleanupFailed);
        return !_cleanupFailed;
    }

    /// <summary>
    /// Both streams share one token that ClearOutputPumps cancels. Only stderr is kept in the ring;
    /// stdout is read and discarded so its pipe is drained.
    /// </summary>
    private void StartOutputPumps(IViewerProcess process)
    {
        var ring = _stderr = new StderrRing();
        _outputLifetime = new();
        var token = _outputLifetime.Token;
        var stderr = process.StandardError;
        var stdout = process.StandardOutput;
        _stderrPump = Task.Run(() => PumpOutputAsync(stderr, ring, token));
        _stdoutPump = Task.Run(() => PumpOutputAsync(stdout, null, token));
    }

    /// <summary>
    /// Reads 1024-char chunks until end of stream, a count of 0, or cancellation; any read error
    /// ends the pump silently.
    /// </summary>
    private static async Task PumpOutputAsync(System.IO.TextReader? reader, StderrRing? ring, CancellationToken token)
    {
        if (reader is null) return;
        try
        {
            var buffer = new char[1024];
            while (!token.IsCancellationRequested)
            {
                var count = await reader.ReadAsync(buffer.AsMemory(), token);
                if (count == 0) return;
                ring?.Append(buffer.AsSpan(0, count));
            }
        }
        catch { }
    }

    /// <summary>
    /// Applies only on Linux and only when the exit came within 10s of launch. It waits up to 2s
    /// for stderr to drain, then matches known messages. Exiting at 4s with "Missing X server"
    /// gives HeadlessNotSupported and no restart; exiting at 12s gives null, and the monitor
    /// restarts.
    /// </summary>
    private async Task<string?> EarlyExitReasonAsync(CancellationToken cancellationToken)
    {
        StderrRing? ring;
        Task? workers;
        lock (_sync)
        {
            if (!UseLinux || !_launchedAt.HasValue ||
                _hooks.UtcNow() - _launchedAt.Value > TimeSpan.FromSeconds(10))
                return null;
            ring = _stderr;
            workers = _stderrPump;
        }
        if (workers is not null)
        {
            // On timeout the ring is read as it stands.
            try { await workers.WaitAsync(TimeSpan.FromSeconds(2), cancellationToken); }
            catch (TimeoutException) { }
        }
        cancellationToken.ThrowIfCancellationRequested();
        if (ring is null) return null;
        if (ring.Contains("Missing X server") || ring.Contains("Platform failed to initialize") ||
            ring.Contains("Running as root without") || ring.Contains("ozone"))
            return ViewerServiceReasons.HeadlessNotSupported;
        return ring.Contains("--no-sandbox will not work") ? ViewerServiceReasons.UnsafeDohConfiguration : null;
    }

    private void ClearOutputPumps()
    {
        // The pumps are canceled but not awaited; only the references are dropped.
        _outputLifetime?.Cancel();
        _outputLifetime?.Dispose();
        _outputLifetime = null;
        _stderrPump = _stdoutPump = null;
        _stderr = null;
    }

    /// <summary>
    /// Returns true when there is no pid file, or the recorded process is gone or was killed and
    /// the file deleted. An unreadable file, a mismatched identity or a kill that takes over 10s
    /// returns false and keeps the file.
    /// </summary>
    private bool CleanPreviousProcess()
    {
        if (!File.Exists(PidFilePath)) return true;
        try
        {
            var text = File.ReadAllText(PidFilePath);
            var identity = JsonSerializer.Deserialize<ViewerServicePid>(text, JsonSerializerOptions.Web);
            if (identity is null) return false;
            if (UseLinux) return CleanPreviousLinux(identity);
            // On Windows, start time, browser path, profile and exactly one --user-data-dir
            // pointing at the profile must all match before the kill, so a reused pid is left
            // alone; a missing process goes straight to deleting the file.
            using var process = _launcher.Open(identity.Pid);
            if (process is not null && !process.HasExited)
            {
                var marker = "--user-data-dir=";
                var arguments = process.Arguments?.Where(static arg => arg.StartsWith(
                    "--user-data-dir=", StringComparison.Ordinal)).ToArray();
                if (process.StartTimeUtc != identity.StartTimeUtc ||
                    !SamePath(identity.BrowserPath, process.BrowserPath) ||
                    !SamePath(identity.ProfilePath, ProfilePath) ||
                    arguments is not [{} argument] ||
                    !SamePath(argument[marker.Length..], ProfilePath))
                    return false;
                process.KillTree();
                if (!process.WaitForExitAsync(CancellationToken.None).Wait(TimeSpan.FromSeconds(10))) return false;
            }
            File.Delete(PidFilePath);
            return true;
        }
        catch { return false; }
    }

    /// <summary>
    /// A different boot id means the old processes cannot still run, so only the file is deleted.
    /// On the same boot, each live member must run as the current user from the recorded browser or
    /// a "chrome" binary beside it. The leader must keep its start ticks and single profile
    /// argument before the group is killed.
    /// </summary>
    private bool CleanPreviousLinux(ViewerServicePid identity)
    {
        if (!SamePath(identity.ProfilePath, ProfilePath)) return false;
        var proc = _hooks.ProcFs;
        var currentBoot = proc.BootId();
        // Without both boot ids the old process cannot be judged, so cleanup is refused.
        if (string.IsNullOrEmpty(identity.BootId) || string.IsNullOrEmpty(currentBoot)) return false;
        if (!string.Equals(identity.BootId, currentBoot, StringComparison.Ordinal))
        {
            File.Delete(PidFilePath);
            return true;
        }
        // The recorded group must be above 1 and must not be this process's own group.
        if (identity.Pgid is not > 1 || identity.Pgid == proc.CurrentPgid) return false;
        var pgid = identity.Pgid.Value;
        var members = GroupMembers(pgid);
        const string marker = "--user-data-dir=";
        ProcStat? leader = null;
        foreach (var member in members)
        {
            var exe = proc.ReadExe(member.Pid);
            if (proc.ReadUid(member.Pid) != proc.CurrentUid ||
                (!string.Equals(exe, identity.BrowserPath, StringComparison.Ordinal) &&
                 (Path.GetFileName(exe) != "chrome" ||
                  !string.Equals(Path.GetDirectoryName(exe), Path.GetDirectoryName(identity.BrowserPath), StringComparison.Ordinal))))
                return false;
            if (member.Pid == pgid)
            {
                leader = member;
                var arguments = ProcCmdline.ReadArguments(proc, member.Pid)?
                    .Where(static arg => arg.StartsWith(marker, StringComparison.Ordinal)).ToArray();
                if (arguments is [{} argument] &&
                    member.StartTicks == identity.LeaderStartTicks &&
                    SamePath(argument[marker.Length..], ProfilePath)) continue;
                return false;
            }
        }
        // An empty group has already exited; only the sweep and the file deletion remain.
        if (members.Count > 0)
        {
            var current = proc.ReadStat(pgid);
            // A zombie leader counts as absent, matching GroupMembers, which skips zombies; if the
            // leader was missing from the scan, current must be absent too.
            if (current is { State: 'Z' }) current = null;
            // The leader is read again just before the kill, so a group whose leader changed since
            // the scan is not signalled.
            if (current?.StartTicks != leader?.StartTicks) return false;
            proc.KillGroup(pgid);
            if (!WaitForGroupExit(pgid)) return false;
        }
        CleanCrashpadProcesses();
        File.Delete(PidFilePath);
        return true;
    }

    /// <summary>
    /// Polls every 5ms until the process's group id equals its pid. It returns null when stat
    /// cannot be read, returns a missing or zombie stat as is, and throws after SetsidTimeout.
    /// </summary>
    private ProcStat? WaitForOwnGroup(int pid)
    {
        var wait = Stopwatch.StartNew();
        while (true)
        {
            ProcStat? stat;
            try
            {
                stat = _hooks.ProcFs.ReadStat(pid);
            }
            catch { return null; }
            if (stat is null or { State: 'Z' } || stat.Value.Pgrp == pid) return stat;
            if (wait.Elapsed >= _hooks.SetsidTimeout)
                throw new ViewerLaunchException(ViewerServiceReasons.LaunchFailed);
            System.Threading.Thread.Sleep(5);
        }
    }

    /// <summary>
    /// Zombies are excluded, so a group holding only zombies counts as empty.
    /// </summary>
    private IReadOnlyList<ProcStat> GroupMembers(int pgid)
    {
        var result = new List<ProcStat>();
        foreach (var pid in _hooks.ProcFs.ListPids())
        {
            var stat = _hooks.ProcFs.ReadStat(pid);
            if (stat is { State: not 'Z' } known && known.Pgrp == pgid) result.Add(known);
        }
        return result;
    }

    /// <summary>
    /// Polls every 50ms, or for the shorter remaining slice near the end, and returns false once
    /// GroupExitTimeout has passed with members left.
    /// </summary>
    private bool WaitForGroupExit(int pgid)
    {
        var wait = Stopwatch.StartNew();
        while (GroupMembers(pgid).Count > 0)
        {
            var remaining = _hooks.GroupExitTimeout - wait.Elapsed;
            if (remaining <= TimeSpan.Zero) return false;
            System.Threading.Thread.Sleep(remaining < TimeSpan.FromMilliseconds(50) ? remaining : TimeSpan.FromMilliseconds(50));
        }
        return true;
    }

    /// <summary>
    /// Kills every process of the current user whose binary is named "chrome" and whose absolute
    /// --user-data-dir lies under DataRoot/.viewer-service. The trailing separator keeps sibling
    /// directories such as ".viewer-service-x" out. An error on one pid skips it.
    /// </summary>
    private void CleanCrashpadProcesses()
    {
        var proc = _hooks.ProcFs;
        var serviceRoot = Path.TrimEndingDirectorySeparator(
            Path.GetFullPath(Path.Combine(_options.DataRoot, ".viewer-service"))) + Path.DirectorySeparatorChar;
        foreach (var pid in proc.ListPids())
        {
            bool matched;
            try
            {
                if (proc.ReadUid(pid) != proc.CurrentUid || Path.GetFileName(proc.ReadExe(pid)) != "chrome") continue;
                var arguments = ProcCmdline.ReadArguments(proc, pid);
                if (arguments is null) continue;
                matched = arguments.Any(arg => arg.StartsWith("--user-data-dir=/", StringComparison.Ordinal) &&
                    Path.IsPathFullyQualified(arg["--user-data-dir=".Length..]) &&
                    Path.GetFullPath(arg["--user-data-dir=".Length..]).StartsWith(
                        serviceRoot, StringComparison.Ordinal));
            }
            catch { continue; }
            if (matched) proc.Kill(pid);
        }
    }

    /// <summary>
    /// Null never matches; full paths are compared case-sensitively on Linux and case-insensitively
    /// otherwise.
    /// </summary>
    private bool SamePath(string? left, string? right) =>
        left is not null && right is not null &&
        string.Equals(Path.GetFullPath(left), Path.GetFullPath(right), UseLinux
            ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase);

    private BrowserResolution ResolveBrowser(string? configured) =>
        UseLinux
            ? ViewerBrowserResolver.ResolveLinux(configured, _hooks.BrowserFileSystem)
            : ViewerBrowserResolver.ResolveWindows(configured, _hooks.FileExists);

    /// <summary>
    /// True when any policy document is an object with DnsOverHttpsMode set to anything but the
    /// string "off", ignoring case; a non-string value counts as set, and unparseable documents are
    /// skipped.
    /// </summary>
    private bool HasManagedDohPolicy()
    {
        foreach (var json in _hooks.ManagedPolicyJson())
        {
            try
            {
                using var document = JsonDocument.Parse(json);
                if (document.RootElement.ValueKind == JsonValueKind.Object &&
                    document.RootElement.TryGetProperty("DnsOverHttpsMode", out var mode) &&
                    (mode.ValueKind != JsonValueKind.String ||
                     !string.Equals(mode.GetString(), "off", StringComparison.OrdinalIgnoreCase)))
                    return true;
            }
            catch (JsonException) { }
        }
        return false;
    }

    /// <summary>
    /// Directories are created with owner-only permissions on Linux; any failure becomes a
    /// ViewerLaunchException with CleanupFailed, which LaunchGeneration handles.
    /// </summary>
    private void ConfigureLinuxHome(ProcessStartInfo info)
    {
        var home = Path.Combine(Path.GetFullPath(_options.DataRoot), ".viewer-service", ".browser-home");
        try
        {
            foreach (var (name, value) in new[] {
                ("HOME", home),
                ("XDG_CONFIG_HOME", Path.Combine(home, ".config")),
                ("XDG_CACHE_HOME", Path.Combine(home, ".cache"))
            })
            {
                if (OperatingSystem.IsLinux()) Directory.CreateDirectory(value, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
                else Directory.CreateDirectory(value);
                info.Environment[name] = value;
            }
        }
        catch { throw new ViewerLaunchException(ViewerServiceReasons.CleanupFailed); }
    }

    /// <summary>
    /// For project "a b", no document, performance "low" and no trust, the result is origin +
    /// "/?dalnebex-viewer-service=1&amp;project=a%20b&amp;fullscreen=false&amp;performance=low#dalnebex-viewer-service-token="
    /// + token. The token sits in the fragment, which browsers do not send in HTTP requests.
    /// </summary>
    private string BuildServiceUrl(string token)
    {
        var url = _options.Origin.GetLeftPart(UriPartial.Authority) + "/?dalnebex-viewer-service=1&project=" +
            Uri.EscapeDataString(_project!);
        if (!string.IsNullOrWhiteSpace(_document)) url += "&document=" + Uri.EscapeDataString(_document);
        url += "&fullscreen=false";
        if (_performance is not null) url += "&performance=" + Uri.EscapeDataString(_performance);
        if (_trustProjectCode) url += "&trust-project-code=true";
        return url + "#dalnebex-viewer-service-token=" + token;
    }

    /// <summary>
    /// The token can be redeemed once per generation, and only while registered and Running with a
    /// live process; success clears it and issues a new session id. Comparison is constant-time.
    /// </summary>
    public bool TryAttest(string? token, out string? sessionId)
    {
        lock (_sync)
        {
            sessionId = null;
            if (!_registered() || _state != ViewerServiceState.Running || _process is null || _process.HasExited ||
                _redeemed || token is null || _token is null || !FixedEquals(token, _token)) return false;
            _redeemed = true;
            _token = null;
            sessionId = _sessionId = RandomId();
            return true;
        }
    }

    /// <summary>
    /// ClearGeneration drops the session, so a session stays valid only within the generation that
    /// issued it.
    /// </summary>
    public bool IsServiceSession(string? sessionId)
    {
        lock (_sync)
            return _registered() && _state == ViewerServiceState.Running && _process is { HasExited: false } &&
                   sessionId is not null && _sessionId is not null && FixedEquals(sessionId, _sessionId);
    }

    public bool TryGetServiceGeneration(string? sessionId, out long generation)
    {
        lock (_sync)
        {
            generation = 0;
            // IsServiceSession takes _sync again; the lock is reentrant on the same thread.
            if (!IsServiceSession(sessionId)) return false;
            generation = _generation;
            return true;
        }
    }

    /// <summary>
    /// Accepted only for the current generation while Running with a live process; stale reports
    /// return false. Each accepted report resets the heartbeat age. The listed reasons turn a
    /// report into a terminal failure, which the monitor's next health check sees, so it stops
    /// without a restart.
    /// </summary>
    public bool ReportStatus(long generation, bool ready, double? simTime, double? executedStepsPerSecond,
        string? renderingMode, string? reason = null, double? loopPace = null)
    {
        lock (_sync)
        {
            if (generation != _generation || _state != ViewerServiceState.Running || _process is null or { HasExited: true })
                return false;
            _ready = ready; _simTime = simTime; _steps = executedStepsPerSecond; _loopPace = loopPace; _renderingMode = renderingMode;
            _lastReport = _hooks.UtcNow(); _reason = reason;
            if (reason is ViewerServiceReasons.WebGpuUnavailable or ViewerServiceReasons.NodeUnavailable or
                ViewerServiceReasons.HttpUnreachable or ViewerServiceReasons.BrowserConflict or ViewerServiceReasons.CleanupFailed)
            {
                _ready = false;
                SetState(ViewerServiceState.Failed, reason);
            }
            return true;
        }
    }

    public bool IsCurrentGeneration(long generation)
    {
        lock (_sync)
            return _registered() && generation == _generation && _state == ViewerServiceState.Running &&
                   _process is { HasExited: false };
    }

    public void ServiceDisconnected(long generation)
    {
        // Marks the page not ready for the current generation only; the heartbeat keeps aging.
        lock (_sync) { if (generation == _generation) _ready = false; }
    }

    /// <summary>
    /// Seconds since the last report, or since launch, or 0 when neither exists.
    /// </summary>
    private double ReportAge => (_hooks.UtcNow() - (_lastReport ?? _launchedAt ?? _hooks.UtcNow())).TotalSeconds;

    /// <summary>
    /// Called once a second by the monitor; true tells it to stop waiting for exit. At 30s without
    /// a report the browser tree is killed and the reason set to Unresponsive, so the exit that
    /// follows leads to a backoff restart.
    /// </summary>
    internal Task<bool> CheckHealthAsync()
    {
        lock (_sync)
        {
            if (_state == ViewerServiceState.Failed) return Task.FromResult(true);
            if (_state == ViewerServiceState.Running && !_registered())
            {
                _ready = false;
                SetState(ViewerServiceState.Failed, ViewerServiceReasons.BrowserDisconnected);
                return Task.FromResult(true);
            }
            if (_state != ViewerServiceState.Running || ReportAge < 30) return Task.FromResult(false);
            _ready = false;
            _reason = ViewerServiceReasons.Unresponsive;
            _process?.KillTree();
            return Task.FromResult(true);
        }
    }

    /// <summary>
    /// Clears per-generation data only; _generation, _restarts, _pgid and _state are untouched.
    /// </summary>
    private void ClearGeneration()
    {
        ClearOutputPumps();
        _token = _sessionId = null;
        _redeemed = _ready = false;
        _simTime = _steps = _loopPace = null;
        _renderingMode = null;
        _launchedAt = _lastReport = null;
    }

    /// <summary>
    /// Each change resets the reason, to null when none is given, and the since-timestamp.
    /// </summary>
    private void SetState(string state, string? reason = null)
    {
        _state = state;
        _reason = reason;
        _since = _hooks.UtcNow();
    }

    /// <summary>
    /// 32 random bytes as unpadded URL-safe base64, 43 characters.
    /// </summary>
    private static string RandomId() =>
        Convert.ToBase64String(RandomNumberGenerator.GetBytes(32)).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    /// <summary>
    /// Compares UTF-8 bytes in constant time; strings of different byte length never match.
    /// </summary>
    private static bool FixedEquals(string left, string right) =>
        CryptographicOperations.FixedTimeEquals(Encoding.UTF8.GetBytes(left), Encoding.UTF8.GetBytes(right));

    /// <summary>
    /// Disposal is a stop request, so it waits for any start or stop in progress.
    /// </summary>
    public async ValueTask DisposeAsync() => await StopOnRequestAsync();
}

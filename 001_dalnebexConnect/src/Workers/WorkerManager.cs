/*
 * Runs one protocol worker per configured interface as a hosted service and keeps that set in step
 * with committed configuration snapshots, license state, the document lease and client write
 * seats. Changes to the worker set run under _reloadGate, a one-slot semaphore, and most paths
 * free it through ReleaseReloadGate, which first recomputes write-seat host demand. Config and
 * license events block their raiser until the async apply finishes, and a reload restarts only
 * interfaces that ComputeAffected reports, plus ones whose quiesce hold lapsed or that sat over
 * their signal limit. A stop that misses its deadline quarantines the worker, which stays in
 * _active to block a duplicate start until RecoverQuarantinedAsync replaces it. StartAsync must
 * run first, because most reload paths return early while no snapshot has been applied.
 */
using System.Collections.Concurrent;
using dalnebex.Connect.Core;
using dalnebex.Connect.Api;
using dalnebex.Connect.Config;
using dalnebex.Connect.Licensing;
using dalnebex.Connect.Protocols.CtrlXDataLayer;
using dalnebex.Connect.Protocols.Fmi;
using dalnebex.Connect.Protocols.RestApi;
using dalnebex.Connect.Protocols.RoboDk;
using dalnebex.Connect.Protocols.Staubli;
using dalnebex.Connect.Protocols.Pvi;
using dalnebex.Connect.Protocols.PlcSimAdvanced;
using dalnebex.Connect.Protocols.KukaRsi;
using dalnebex.Connect.Protocols.WinmodY200;
using dalnebex.Connect.Protocols.TwinCat;
using dalnebex.Connect.Protocols.Yaskawa;
using dalnebex.Connect.Protocols.Kuka;
using dalnebex.Connect.Protocols.UniversalRobots;
using dalnebex.Connect.Protocols.Tracking;
using dalnebex.Connect.Protocols.IgusRebel;
using dalnebex.Connect.Protocols.WebSocketRealtime;
using dalnebex.Connect.Protocols.WandelbotsNova;
using dalnebex.Connect.Protocols.Udp;
using dalnebex.Connect.Protocols.Mitsubishi;

namespace dalnebex.Connect.Workers;

/// <summary>
/// Hosted service that manages protocol workers based on the config.
/// One worker per interface. Each worker runs its own protocol logic.
/// </summary>
public sealed partial class WorkerManager : IHostedService
{
    private readonly ConfigStore _configStore;
    private readonly SignalStore _store;
    private readonly TcpRouterService _twinCatRouter;
    private readonly ILoggerFactory _loggerFactory;
    private readonly ILogger<WorkerManager> _logger;
    /// <summary>
    /// Optional; when it is null every GatewayAllowed check in this class treats the gateway as
    /// allowed.
    /// </summary>
    private readonly LicenseService? _licenseService;
    /// <summary>
    /// Falls back to InterfaceAllowList.Unrestricted in the constructor, so it is never null.
    /// </summary>
    private readonly InterfaceAllowList _allowList;
    private readonly dalnebex.Connect.Protocols.Fmi.FmuStore? _fmuStore;
    private readonly dalnebex.Connect.Core.WriteGateStats? _writeGateStats;
    private readonly ConnectListener? _listener;
    private readonly Microsoft.Extensions.Configuration.IConfiguration? _configuration;
    private readonly WriteSeatRegistry? _writeSeats;
    /// <summary>
    /// When present, its ApplicationStopping token replaces the StartAsync token as _appStopping.
    /// </summary>
    private readonly IHostApplicationLifetime? _lifetime;
    // Shared PVI session host (one per Connect process). Lazily created
    // on the first PVI worker start and stopped on WorkerManager shutdown
    // when the WorkerManager created it; an injected host is owned by its creator.
    private dalnebex.Connect.Protocols.Pvi.PviSessionHost? _pviHost;
    private readonly object _pviHostGate = new();
    /// <summary>
    /// True only when no host was injected, so StopAsync stops a host only if this class created it
    /// through PviHost.
    /// </summary>
    private readonly bool _ownsPviHost;
    /// <summary>
    /// Interface id to worker. It holds running workers and also workers parked in
    /// configuration-error, signal-limit or quarantine state, so a ContainsKey check in StartWorker
    /// refuses a second worker for the same id.
    /// </summary>
    private readonly ConcurrentDictionary<string, WorkerBase> _active = new();
    /// <summary>
    /// Quarantined workers keyed by interface id; a plain dictionary that is read and changed by
    /// paths holding _reloadGate.
    /// </summary>
    private readonly Dictionary<string, WorkerBase> _quarantined = new(StringComparer.Ordinal);
    internal Task QuarantineRecoveryForTest { get; private set; } = Task.CompletedTask;
    internal TimeProvider WriteHoldTimeProvider { get; set; } = TimeProvider.System;
    /// <summary>
    /// One permit: config reloads, license changes, restarts, quiesces, document start/stop,
    /// write-hold changes and quarantine recovery run one at a time.
    /// </summary>
    private readonly SemaphoreSlim _reloadGate = new(1, 1);
    /// <summary>
    /// Teardown errors from unconfirmed document stops, kept so the next confirmed
    /// StopDocumentWorkersLockedAsync can throw them.
    /// </summary>
    private readonly ConcurrentQueue<Exception> _documentTeardownErrors = new();
    /// <summary>
    /// True between BeginWriteHoldAsync and completion of that hold; StartWorker holds writes on
    /// new workers while it is set and the snapshot has a web document.
    /// </summary>
    private bool _awaitingWriteReconcile;
    /// <summary>
    /// Bumped by every begin and every completion, so an expiry timer whose generation no longer
    /// matches knows its hold was replaced or already finished.
    /// </summary>
    private long _writeHoldGeneration;
    private CancellationToken _appStopping;
    /// <summary>
    /// Volatile because paths that do not hold the gate (StartWorker checks, QuiesceWritesAsync,
    /// ResumeLeaseWrites) read it after StopAsync sets it.
    /// </summary>
    private volatile bool _stopping;
    /// <summary>
    /// Marks a write hold pending and arms an expiry timer. Active workers get HoldWrites only when
    /// the applied snapshot carries a web document, but the flag and timer are set either way, so
    /// workers started later still pick up the hold.
    /// </summary>
    internal async Task BeginWriteHoldAsync(bool capable)
    {
        await _reloadGate.WaitAsync().ConfigureAwait(false);
        try
        {
            _awaitingWriteReconcile = true;
            if (_applied?.View.WebDocument is not null)
            {
                foreach (var worker in _active.Values)
                {
                    worker.HoldWrites(WriteHoldDrivers.DocumentReconcile);
                }
            }
            var generation = Interlocked.Increment(ref _writeHoldGeneration);
            // The expiry runs detached; it takes the gate itself after the delay, so it never runs
            // while this call still holds it.
            _ = ExpireWriteHoldAsync(generation, capable);
        }
        finally
        {
            ReleaseReloadGate();
        }
    }
    /// <summary>
    /// Example: Begin sets generation 5. If CompleteWriteHoldAsync runs at 10 s, generation becomes
    /// 6 and the timer later finds the flag cleared and 5 != 6, so it does nothing. A second Begin
    /// before expiry also moves the generation on, leaving the hold to the newer timer.
    /// </summary>
    private async Task ExpireWriteHoldAsync(long generation, bool capable)
    {
        // A capable client gets 30 s before the hold ends as "verification timeout"; otherwise 3 s
        // and "help-only". The delay runs on WriteHoldTimeProvider, so another TimeProvider can
        // drive it.
        await Task.Delay(TimeSpan.FromSeconds(capable ? 30 : 3), WriteHoldTimeProvider).ConfigureAwait(false);
        await _reloadGate.WaitAsync().ConfigureAwait(false);
        try
        {
            if (_awaitingWriteReconcile && generation == _writeHoldGeneration)
            {
                CompleteWriteHoldLocked(capable ? "verification timeout" : "help-only");
            }
        }
        finally
        {
            ReleaseReloadGate();
        }
    }
    internal async Task CompleteWriteHoldAsync(string outcome)
    {
        await _reloadGate.WaitAsync().ConfigureAwait(false);
        try { CompleteWriteHoldLocked(outcome); }
        finally { ReleaseReloadGate(); }
    }
    /// <summary>
    /// The caller must hold _reloadGate. A second completion returns at once, and the generation
    /// bump turns any pending expiry timer into a no-op; ReleaseWriteHold then goes to each active
    /// worker with the outcome text.
    /// </summary>
    private void CompleteWriteHoldLocked(string outcome)
    {
        if (!_awaitingWriteReconcile) return;
        _awaitingWriteReconcile = false;
        Interlocked.Increment(ref _writeHoldGeneration);
        foreach (var worker in _active.Values)
        {
            worker.ReleaseWriteHold(outcome);
        }
    }
    /// <summary>Requests write reconciliation on connected workers that track write health.</summary>
    public string[] RequestWriteResync(IEnumerable<string>? ids = null, string reason = "manual")
    {
        var targets = ids is null ? null : ids.ToHashSet(StringComparer.Ordinal);
        var requested = _active
            .Where(kvp => (targets is null || targets.Contains(kvp.Key))
                && kvp.Value.Status == WorkerStatus.Connected
                && kvp.Value.WriteHealth is not null)
            .ToArray();
        foreach (var worker in requested)
        {
            worker.Value.RequestWriteResync(reason);
        }
        return requested.Select(kvp => kvp.Key).ToArray();
    }
    /// <summary>
    /// Reads _applied with Volatile.Read because it runs without the gate. For each interface with
    /// an active worker, it counts how many of its distinct signal names (direct signals plus topic
    /// signals) are in the refused set and reports that count, which may be zero. Example: signals
    /// A,B plus topic signals B,C against refused {B,C,D} gives distinct {A,B,C} and a count of 2.
    /// </summary>
    internal void RecordWriteRefused(IReadOnlyCollection<string> names)
    {
        var applied = Volatile.Read(ref _applied);
        if (applied is null) return;
        var affected = names.ToHashSet(StringComparer.Ordinal);
        foreach (var interfaceImage in applied.Interfaces)
        {
            if (_active.TryGetValue(interfaceImage.Config.Id, out var worker))
            {
                worker.ReportWriteRefused(interfaceImage.Config.Signals.Concat(
                    interfaceImage.Config.Topics.SelectMany(t => t.Signals)).Select(s => s.Name)
                    .Distinct(StringComparer.Ordinal).Count(affected.Contains));
            }
        }
    }
    /// <summary>
    /// When set and returning a worker, it replaces CreateWorker; a null result still falls back to
    /// CreateWorker through the ?? in StartWorker.
    /// </summary>
    internal Func<InterfaceConfig, WorkerBase?>? WorkerFactoryForTest { get; set; }
    /// <summary>
    /// Signal names of the last applied snapshot; the next reload removes names from the store that
    /// are no longer configured.
    /// </summary>
    private HashSet<string> _configuredNames = new(StringComparer.Ordinal);
    /// <summary>
    /// Interface id to restart reason from the last reload; a skipped no-op reload replaces it with
    /// an empty map.
    /// </summary>
    internal IReadOnlyDictionary<string, string> LastRestartReasons { get; private set; } = new Dictionary<string, string>(StringComparer.Ordinal);
    /// <summary>
    /// Interface id to the config store revision current when the quiesce was requested. The
    /// interface stays held while a snapshot's revision is at most that value: quiesced at 7, a
    /// revision-7 snapshot keeps it stopped and revision 8 releases it.
    /// </summary>
    private readonly Dictionary<string, long> _quiesced = new(StringComparer.Ordinal);
    /// <summary>
    /// Image identity each interface was last started from; the FMI live-config check compares it
    /// by reference.
    /// </summary>
    private readonly Dictionary<string, object> _workerIdentity = new(StringComparer.Ordinal);
    internal int SkippedNoOpReloads => Volatile.Read(ref _skippedNoOpReloads);
    /// <summary>
    /// Stays an empty TimedOut until StopAsync replaces it; QuiesceWritesAsync returns it once
    /// stopping.
    /// </summary>
    public StopOutcome LastShutdownOutcome { get; private set; } =
        StopOutcome.TimedOut(Array.Empty<string>());
    /// <summary>
    /// Id to true when a stop was cancelled or timed out while the worker still ran, false when the
    /// stop failed; a later successful stop removes the id. CompletionOutcome reads only this map.
    /// </summary>
    private readonly ConcurrentDictionary<string, bool> _unconfirmedStops =
        new(StringComparer.Ordinal);
    /// <summary>
    /// Clock for the stop deadlines in StopWithDeadlineAsync and QuiesceWritesAsync.
    /// </summary>
    internal TimeProvider Clock { get; set; } = TimeProvider.System;
    /// <summary>
    /// Last applied snapshot; null until StartAsync applies one, and most reload paths return early
    /// while it is null.
    /// </summary>
    private ConfigSnapshot? _applied;
    private int _skippedNoOpReloads;
    /// <summary>
    /// Ids stopped by QuiesceWritesAsync that ResumeLeaseWorkersAsync restarts; only the keys
    /// matter, so the map works as a concurrent set.
    /// </summary>
    private readonly ConcurrentDictionary<string, byte> _leaseStoppedWorkers = new(StringComparer.Ordinal);

    public WorkerManager(
        ConfigStore configStore,
        SignalStore store,
        TcpRouterService twinCatRouter,
        ILoggerFactory loggerFactory,
        ILogger<WorkerManager> logger,
        LicenseService? licenseService = null,
        InterfaceAllowList? allowList = null,
        dalnebex.Connect.Protocols.Fmi.FmuStore? fmuStore = null,
        dalnebex.Connect.Protocols.Pvi.PviSessionHost? pviHost = null,
        dalnebex.Connect.Core.WriteGateStats? writeGateStats = null,
        ConnectListener? listener = null,
        Microsoft.Extensions.Configuration.IConfiguration? configuration = null,
        WriteSeatRegistry? writeSeats = null,
        IHostApplicationLifetime? lifetime = null)
    {
        _configStore = configStore;
        _store = store;
        _twinCatRouter = twinCatRouter;
        _loggerFactory = loggerFactory;
        _logger = logger;
        _licenseService = licenseService;
        _allowList = allowList ?? InterfaceAllowList.Unrestricted;
        _fmuStore = fmuStore;
        _writeGateStats = writeGateStats;
        _listener = listener;
        _configuration = configuration;
        _writeSeats = writeSeats;
        _lifetime = lifetime;
        _pviHost = pviHost;
        _ownsPviHost = pviHost is null;
    }

    internal Func<Task>? StartupHookForTest { get; set; }
    /// <summary>
    /// Subscribes to config and license events before taking the gate. A change raised meanwhile
    /// blocks in OnConfigChanged until the gate is released and then applies against the startup
    /// snapshot, which is a no-op when root and revision match.
    /// </summary>
    public async Task StartAsync(CancellationToken cancellationToken)
    {
        _appStopping = _lifetime?.ApplicationStopping ?? cancellationToken;
        _stopping = false;
        _configStore.ConfigChanged += OnConfigChanged;
        if (_licenseService is not null)
        {
            _licenseService.StateChanged += OnLicenseStateChanged;
        }
        await _configStore.SnapshotAsync(cancellationToken).ConfigureAwait(false);
        if (StartupHookForTest is { } hook) await hook().ConfigureAwait(false);
        await _reloadGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // With nothing committed yet this yields an empty config at revision 0, so no workers
            // start.
            var snapshot = NewestCommitted();
            _configuredNames = CollectConfiguredNames(snapshot);
            _writeGateStats?.ApplyConfig(snapshot.View.Interfaces.Snapshot());
            LogMirroringIssues(snapshot);
            _applied = snapshot;
            // Drops quiesce holds that no longer cover the startup snapshot; the held ids are
            // skipped below.
            var startupHeld = HeldQuiesced(snapshot);
            foreach (var id in _quiesced.Keys.Where(id => !startupHeld.Contains(id)).ToList())
            {
                _quiesced.Remove(id);
            }
            if (_licenseService?.GatewayAllowed ?? true)
            {
                foreach (var image in snapshot.Interfaces)
                {
                    if (image.Config.Id is null || !startupHeld.Contains(image.Config.Id))
                    {
                        StartWorker(image, snapshot);
                    }
                }
            }
            else
            {
                _logger.LogWarning("Gateway license is invalid; no protocol workers started.");
            }
        }
        finally { ReleaseReloadGate(); }
    }

    Task IHostedService.StopAsync(CancellationToken cancellationToken) => StopAsync(cancellationToken);

    /// <summary>
    /// Unsubscribes first and sets _stopping, so StartWorker refuses new workers and no reload runs
    /// afterwards. _active is cleared before the parallel stops, so status queries see no workers
    /// while teardown runs.
    /// </summary>
    public async Task<StopOutcome> StopAsync(CancellationToken cancellationToken)
    {
        _configStore.ConfigChanged -= OnConfigChanged;
        if (_licenseService is not null)
        {
            _licenseService.StateChanged -= OnLicenseStateChanged;
        }
        _stopping = true;
        _writeSeats?.BlockAdmission();

        var workers = _active.ToArray();
        _active.Clear();
        await Task.WhenAll(workers.Select(async entry =>
        {
            // A quarantined worker already missed one deadline, so no second stop is tried: its
            // signals are released and it counts as timed out in the outcome.
            if (entry.Value.IsQuarantined)
            {
                _store.ReleaseOwnedSignals(entry.Key);
                _unconfirmedStops[entry.Key] = true;
                return;
            }
            // In client mode the linked stop token leaves out _appStopping, so application
            // shutdown does not cut the stop short; the caller's token and the deadline still
            // apply.
            await StopWithDeadlineAsync(
                entry.Key, entry.Value, cancellationToken,
                confirmRemoteShutdown: _licenseService?.IsClientMode ?? false)
                .ConfigureAwait(false);
        }));

        // Shutdown: stop own-created host. Externally supplied hosts are
        // owned by their creator and must not be disposed by us.
        PviSessionHost? hostToStop;
        // The host is read under its lock but stopped outside it, so the await does not run while
        // the lock is held.
        lock (_pviHostGate)
        {
            hostToStop = _ownsPviHost ? _pviHost : null;
        }
        if (hostToStop is not null)
        {
            await hostToStop.StopAsync(cancellationToken);
        }

        // Host demand for write seats is dropped only when every stop was confirmed.
        LastShutdownOutcome = CompletionOutcome();
        if (LastShutdownOutcome.IsAllStopped)
        {
            _writeSeats?.SetHostDemand(false);
        }
        return LastShutdownOutcome;
    }

    /// <summary>Returns the shared PVI session host, creating it on first use.</summary>
    private PviSessionHost PviHost
    {
        // Creates the host on first use; because an injected host is never null here, a host
        // created by this getter is exactly the case where _ownsPviHost is true.
        get
        {
            lock (_pviHostGate)
            {
                return _pviHost ??= new PviSessionHost(_loggerFactory.CreateLogger<PviSessionHost>());
            }
        }
    }

    /// <summary>Gets the IDiscoveryCapable instance for a running worker. Returns null when the worker is not running or does not implement IDiscoveryCapable.</summary>
    public IDiscoveryCapable? GetDiscoverer(string interfaceId)
    {
        if (_active.TryGetValue(interfaceId, out var w))
        {
            if (w is IDiscoveryCapable cap)
            {
                return cap;
            }
        }
        return null;
    }

    /// <summary>
    /// Worker status and latest signal-level issues.
    /// Null when the interface has no running worker.
    /// </summary>
    public (WorkerStatus Status, string LastError, object? StatusDetails,
            IReadOnlyList<SignalIssue> SignalIssues, ReadHealth ReadHealth)? GetInterfaceStatus(string interfaceId)
    {
        if (!_active.TryGetValue(interfaceId, out var w))
        {
            return null;
        }
        return (w.Status, w.LastError, w.StatusDetails, w.SignalIssues, w.ReadHealth);
    }

    internal bool RegisterWorkerForTest(string interfaceId, WorkerBase worker) => _active.TryAdd(interfaceId, worker);

    /// <summary>Latest signal-level issues of a running worker (empty when the worker is not running).</summary>
    public IReadOnlyList<SignalIssue> GetSignalIssues(string interfaceId)
    {
        return _active.TryGetValue(interfaceId, out var w) ? w.SignalIssues : Array.Empty<SignalIssue>();
    }

    /// <summary>
    /// Task.Run moves the async apply off the raiser's synchronization context, so the blocking
    /// GetResult cannot deadlock on it. Failures are logged and not rethrown, so the raiser never
    /// sees them.
    /// </summary>
    private void OnConfigChanged()
    {
        ConfigSnapshot snapshot;
        try
        {
            var committed = _configStore.Committed;
            if (committed is null) return;
            snapshot = committed;
            // Apply synchronously under the gate so the caller sees the new
            // generation once the change notification returns.
            Task.Run(() => ApplyConfigChangeAsync(snapshot)).GetAwaiter().GetResult();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to apply config change");
        }
    }

    /// <summary>
    /// Same blocking pattern as OnConfigChanged; the raiser waits until the license change has been
    /// applied.
    /// </summary>
    private void OnLicenseStateChanged()
    {
        try
        {
            Task.Run(() => ApplyLicenseStateAsync()).GetAwaiter().GetResult();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to apply license state change");
        }
    }

    /// <summary>Stops/starts workers per the current license gateway state.</summary>
    public async Task<StopOutcome> ApplyLicenseStateAsync()
    {
        await _reloadGate.WaitAsync(_appStopping).ConfigureAwait(false);
        try
        {
            if (_applied is null) return CompletionOutcome();
            if (_licenseService?.GatewayAllowed == false)
            {
                // Snapshot first: StopWorkerAsync inside the loop removes entries.
                foreach (var kv in _active.ToArray())
                {
                    // Skips entries that left _active after the snapshot was taken.
                    if (!_active.TryGetValue(kv.Key, out var w)) continue;
                    await StopWorkerAsync(kv.Key, w).ConfigureAwait(false);
                }
                return CompletionOutcome();
            }
            var current = NewestCommitted();
            var held = HeldQuiesced(current);
            foreach (var image in current.Interfaces)
            {
                var id = image.Config.Id;
                if (id is not null && held.Contains(id)) continue;
                // A quarantined worker is not replaced here: StopWorkerAsync returns at once and
                // StartWorker then logs that the change stays pending.
                if (id is not null && _active.TryGetValue(id, out var existing))
                {
                    await StopWorkerAsync(id, existing).ConfigureAwait(false);
                }
                StartWorker(image, current);
            }
            _applied = current;
            foreach (var id in _quiesced.Keys.Where(id => !held.Contains(id)).ToList())
            {
                _quiesced.Remove(id);
            }
            _licenseService?.UpdateOverLimitReport(_configStore.Config);
            return CompletionOutcome();
        }
        finally { ReleaseReloadGate(); }
    }

    /// <summary>
    /// The reload generation to act on: the committed snapshot, unless the
    /// applied snapshot shares its root and carries a newer revision.
    /// </summary>
    private ConfigSnapshot NewestCommitted()
    {
        var committed = _configStore.Committed;
        var applied = _applied;
        if (committed is null) return applied ?? ConfigSnapshot.Capture(new ConnectConfig(), 0, null);
        if (applied is not null && ReferenceEquals(applied.Root, committed.Root)
            && applied.Revision > committed.Revision)
        {
            return applied;
        }
        return committed;
    }

    /// <summary>Interfaces whose held snapshot still includes their release.</summary>
    private HashSet<string> HeldQuiesced(ConfigSnapshot snapshot)
    {
        // Example: _quiesced {a:7, b:3} against a revision-5 snapshot holds only a.
        return _quiesced.Where(q => snapshot.Revision <= q.Value)
            .Select(q => q.Key).ToHashSet(StringComparer.Ordinal);
    }

    /// <summary>
    /// Caller is OnConfigChanged. Order matters: the lease check runs first, so losing the lease
    /// stops document workers even when the reload itself turns out to be a no-op. Removed
    /// interfaces stop, affected ones stop in one pass and start in another, signal-limit workers
    /// retry, and then store signals and write-gate stats follow the new snapshot.
    /// </summary>
    private async Task ApplyConfigChangeAsync(ConfigSnapshot current)
    {
        await _reloadGate.WaitAsync(_appStopping).ConfigureAwait(false);
        try
        {
            var previous = _applied;
            if (previous is not null
                && !_configStore.DocumentLease.AllowsWorkers(NewestCommitted().View.WebDocument))
            {
                // Unconfirmed, so teardown errors are queued for the next confirmed document stop
                // instead of thrown here.
                await StopDocumentWorkersLockedAsync(confirmed: false).ConfigureAwait(false);
            }
            if (previous is null)
            {
                return;
            }
            var held = HeldQuiesced(current);
            // Holds that no longer cover this snapshot; a lapsed hold forces a reload even when
            // the config itself is unchanged.
            var quiesceReleased = _quiesced.Keys.Where(id => !held.Contains(id)).ToList();
            // Example: previous root R at revision 5 and current root R at revision 5 with no
            // lapsed holds counts as a skipped reload and touches no worker.
            if (previous is not null
                && ReferenceEquals(previous.Root, current.Root)
                && current.Revision <= previous.Revision
                && quiesceReleased.Count == 0)
            {
                Interlocked.Increment(ref _skippedNoOpReloads);
                LastRestartReasons = new Dictionary<string, string>(StringComparer.Ordinal);
                return;
            }

            var restarted = false;
            // Workers whose id is no longer configured stop first.
            foreach (var id in _active.Keys.ToList())
            {
                if (!current.ById.ContainsKey(id) && _active.TryGetValue(id, out var worker))
                {
                    await StopWorkerAsync(id, worker).ConfigureAwait(false);
                    restarted = true;
                }
            }

            var reasons = ConfigSnapshot.ComputeAffected(previous, current);
            foreach (var id in quiesceReleased)
            {
                _quiesced.Remove(id);
                // Only ids still configured get "resume"; a lapsed hold on a removed interface is
                // just dropped.
                if (current.ById.ContainsKey(id)) reasons.TryAdd(id, "resume");
            }
            // Interfaces still quiesced are not restarted, even if their config changed.
            foreach (var id in held) reasons.Remove(id);
            foreach (var image in current.ById.Values)
            {
                var id = image.Config.Id!;
                if (reasons.ContainsKey(id) || held.Contains(id)
                    || !_active.TryGetValue(id, out var worker))
                {
                    continue;
                }
                // An FMI worker not restarted for another reason is restarted as
                // "not-hot-swappable" unless it was started from this same image identity and is
                // still Starting or Connecting, in which case it takes the new config live.
                if (worker is dalnebex.Connect.Protocols.Fmi.FmiWorker fmi)
                {
                    var sameIdentity = _workerIdentity.TryGetValue(id, out var identity)
                        && ReferenceEquals(identity, image.Identity);
                    var wait = sameIdentity && fmi.Status is WorkerStatus.Starting or WorkerStatus.Connecting;
                    if (!wait)
                    {
                        reasons[id] = "not-hot-swappable";
                    }
                    else
                    {
                        fmi.ApplyLiveConfig(image.Config);
                    }
                }
            }
            var started = new HashSet<string>(StringComparer.Ordinal);
            // Stop in current snapshot order before starting new workers.
            foreach (var image in current.ById.Values)
            {
                var id = image.Config.Id!;
                // Every affected worker stops before any new one starts, so a replacement never
                // runs next to the worker it replaces.
                if (reasons.ContainsKey(id) && _active.TryGetValue(id, out var worker))
                {
                    await StopWorkerAsync(id, worker).ConfigureAwait(false);
                    restarted = true;
                }
            }
            foreach (var image in current.Interfaces)
            {
                var id = image.Config.Id;
                // started.Add keeps an id listed twice in Interfaces from starting twice; an id
                // counts as started even when StartWorker declines it.
                if (id is not null && reasons.ContainsKey(id) && started.Add(id)) StartWorker(image, current);
            }

            if (restarted || started.Count > 0)
            {
                // Workers over their signal limit run through admission again
                // after a change.
                foreach (var image in current.ById.Values)
                {
                    var id = image.Config.Id!;
                    // After any stop or start, workers parked over their signal limit go through
                    // admission again, since stopped interfaces may have freed room. Example: "b"
                    // over the limit while "a" restarts gets stopped, started again and recorded
                    // as "signal-limit-retry".
                    if (started.Contains(id) || held.Contains(id)) continue;
                    if (!_active.TryGetValue(id, out var pending)
                        || pending.Status != WorkerStatus.SignalLimitExceeded) continue;
                    if (!_active.TryGetValue(id, out var worker)) continue;
                    await StopWorkerAsync(id, worker).ConfigureAwait(false);
                    StartWorker(image, current);
                    started.Add(id);
                    reasons[id] = "signal-limit-retry";
                }
            }

            _applied = current;
            LastRestartReasons = reasons;
            if (reasons.Count > 0)
            {
                _logger.LogInformation("Config change: restarted {Count} interface(s) ({Reasons})",
                    reasons.Count,
                    string.Join(", ", reasons.Select(r => $"{r.Key}:{r.Value}")));
            }

            var nowConfigured = CollectConfiguredNames(current);
            // Names dropped from the config leave the store unless tombstoned; tombstoned names
            // stay until ClearTombstones below.
            foreach (var removed in _configuredNames.Except(nowConfigured))
            {
                if (!_store.IsTombstoned(removed) && _store.Remove(removed))
                {
                    _logger.LogInformation("Removed signal {Name}", removed);
                }
            }
            _configuredNames = nowConfigured;

            // Tombstones are cleared once no interface remains quiesced.
            if (_quiesced.Count == 0)
            {
                _store.ClearTombstones();
            }
            _writeGateStats?.ApplyConfig(current.View.Interfaces.Snapshot());
            LogMirroringIssues(current);
        }
        finally { ReleaseReloadGate(); }
    }

    /// <summary>
    /// Hard-restarts workers in place (Stop + Start): the old worker stops
    /// before the new one initializes on the same port/serial path.
    /// </summary>
    public async Task RestartInterfacesAsync(IEnumerable<string> interfaceIds)
    {
        var ids = interfaceIds.ToHashSet(StringComparer.Ordinal);
        if (ids.Count == 0) return;
        await _reloadGate.WaitAsync(_appStopping).ConfigureAwait(false);
        try
        {
            if (_applied is null) { foreach (var id in ids) _quiesced.Remove(id); return; }
            var current = NewestCommitted();
            foreach (var image in current.ById.Values.Where(i => ids.Contains(i.Config.Id)).ToList())
            {
                var id = image.Config.Id!;
                if (_active.TryGetValue(id, out var existing))
                {
                    await StopWorkerAsync(id, existing).ConfigureAwait(false);
                }
                StartWorker(image, current);
            }
            foreach (var id in ids) _quiesced.Remove(id);
        }
        finally { ReleaseReloadGate(); }
    }

    /// <summary>
    /// Stops the given interfaces and holds them stopped until a snapshot newer than the revision
    /// read at call time is applied. If any stop misses its deadline or hits shutdown, the holds
    /// are rolled back and workers stopped by this call are started again before the exception
    /// propagates.
    /// </summary>
    public async Task QuiesceInterfacesAsync(IEnumerable<string> interfaceIds)
    {
        var ids = interfaceIds.ToHashSet(StringComparer.Ordinal);
        if (ids.Count == 0) return;
        // Read before waiting for the gate, so a config committed later has a higher revision and
        // releases the hold on the next reload.
        var startRevision = _configStore.Revision;
        await _reloadGate.WaitAsync(_appStopping).ConfigureAwait(false);
        var previousHolds = new Dictionary<string, long?>(StringComparer.Ordinal);
        var stopped = new List<string>();
        try
        {
            try
            {
                foreach (var id in ids)
                {
                    if (_active.TryGetValue(id, out var existing))
                    {
                        var stop = await StopWorkerAsync(id, existing).ConfigureAwait(false);
                        // A stop that misses its deadline has already quarantined the worker; the
                        // throw leaves this id's hold untouched because its hold entry has not
                        // been recorded yet.
                        if (stop == StopAttempt.DeadlineExpired) throw new InterfaceTeardownTimeoutException(id);
                        if (stop == StopAttempt.Shutdown) throw new OperationCanceledException(_appStopping);
                        stopped.Add(id);
                    }
                    var held = _quiesced.TryGetValue(id, out var released);
                    previousHolds[id] = held ? released : null;
                    // An existing longer hold wins: held at 9 and called at revision 7 keeps 9.
                    _quiesced[id] = held ? Math.Max(released, startRevision) : startRevision;
                }
            }
            catch
            {
                // Example: ids a and b, a stops and b misses its deadline. a's previous hold is
                // restored or removed and a starts again unless an older hold still covers the
                // snapshot; b stays quarantined.
                foreach (var (id, previous) in previousHolds)
                {
                    if (previous is { } revision) _quiesced[id] = revision;
                    else _quiesced.Remove(id);
                }
                var current = NewestCommitted();
                var held = HeldQuiesced(current);
                foreach (var id in stopped)
                {
                    if (!held.Contains(id) && current.ById.TryGetValue(id, out var image))
                        StartWorker(image, current);
                }
                throw;
            }
        }
        finally { ReleaseReloadGate(); }
    }

    private bool DocumentAllows(ConfigSnapshot generation, InterfaceConfig iface)
    {
        // FMI interfaces ignore the document lease; all others need the lease to allow both the
        // generation being started and the newest committed one.
        return iface.Type.Equals(InterfaceType.Fmi, StringComparison.OrdinalIgnoreCase)
            || (_configStore.DocumentLease.AllowsWorkers(generation.View.WebDocument)
                && _configStore.DocumentLease.AllowsWorkers(NewestCommitted().View.WebDocument));
    }

    public async Task StartDocumentWorkersAsync()
    {
        await _reloadGate.WaitAsync().ConfigureAwait(false);
        try
        {
            if (_applied is null) return;
            var current = NewestCommitted();
            var held = HeldQuiesced(current);
            foreach (var image in current.Interfaces)
            {
                // Starts only interfaces that are neither active nor held; StartWorker still
                // checks the lease through DocumentAllows.
                if (!_active.ContainsKey(image.Config.Id!) && !held.Contains(image.Config.Id!))
                    StartWorker(image, current);
            }
        }
        finally { ReleaseReloadGate(); }
    }

    public async Task StopDocumentWorkersAsync()
    {
        await _reloadGate.WaitAsync().ConfigureAwait(false);
        try
        {
            // Cancels any pending write hold without calling ReleaseWriteHold on workers; the
            // generation bump makes the expiry timer a no-op.
            _awaitingWriteReconcile = false;
            Interlocked.Increment(ref _writeHoldGeneration);
            // Checks the store's current config, not the applied snapshot, for a web document.
            if (_configStore.Config.WebDocument is not null)
                await StopDocumentWorkersLockedAsync(confirmed: true).ConfigureAwait(false);
        }
        finally { ReleaseReloadGate(); }
    }

    /// <summary>Stops all non-FMI workers; teardown errors are thrown when confirmed, otherwise kept for the next confirmed stop.</summary>
    private async Task StopDocumentWorkersLockedAsync(bool confirmed)
    {
        var errors = new List<Exception>();
        while (_documentTeardownErrors.TryDequeue(out var error)) errors.Add(error);
        foreach (var entry in _active.ToArray())
        {
            if (entry.Value is dalnebex.Connect.Protocols.Fmi.FmiWorker) continue;
            if (!_active.TryGetValue(entry.Key, out var worker)) continue;
            // A missed deadline, a shutdown, a recorded teardown error and a faulted execute task
            // each become an exception for the collected list; owned signals are released even
            // when stopping fails.
            try
            {
                // recordDocumentError is false so StopWithDeadlineAsync does not also queue the
                // same error.
                var stop = await StopWorkerAsync(entry.Key, worker, recordDocumentError: false).ConfigureAwait(false);
                if (stop == StopAttempt.DeadlineExpired) throw new TimeoutException("Interface '" + entry.Key + "' did not stop before the document-provider deadline.");
                if (stop == StopAttempt.Shutdown) throw new OperationCanceledException(_appStopping);
                if (worker.TeardownError is not null) throw worker.TeardownError;
                if (worker.ExecuteTask is { IsFaulted: true } task)
                    throw new InvalidOperationException(
                        "The interface worker stopped with an unobserved fault.",
                        task.Exception);
            }
            catch (Exception ex)
            {
                errors.Add(ex);
                _logger.LogError(ex, "Interface '{InterfaceId}' failed while its document history filter stopped it.", entry.Key);
            }
            finally { _store.ReleaseOwnedSignals(entry.Key); }
        }
        if (confirmed && errors.Count > 0)
            throw new AggregateException(errors);
        // An unconfirmed stop puts every collected error back in the queue, including ones drained
        // above.
        if (!confirmed)
            foreach (var error in errors) _documentTeardownErrors.Enqueue(error);
    }

    /// <summary>Returns true when a worker is active for the given interface id (test helper).</summary>
    internal bool IsActive(string interfaceId) => _active.ContainsKey(interfaceId);

    /// <summary>Returns the running worker instance for the given interface id, or null.</summary>
    internal WorkerBase? GetWorker(string interfaceId) =>
        _active.TryGetValue(interfaceId, out var w) ? w : null;

    private void LogMirroringIssues(ConfigSnapshot generation)
    {
        // Logs each mirroring issue as a warning. Issues do not block
        // workers from starting.
        foreach (var issue in MirrorResolver.Validate(generation.View))
        {
            _logger.LogWarning("{Issue}", issue);
        }
    }

    /// <summary>
    /// Null and empty names are left out; names compare ordinally.
    /// </summary>
    private static HashSet<string> CollectConfiguredNames(ConfigSnapshot generation)
    {
        return new HashSet<string>(generation.View.Interfaces
            .SelectMany(SignalNameCollision.AllSignalNames)
            .Where(n => !string.IsNullOrEmpty(n)), StringComparer.Ordinal);
    }

    /// <summary>
    /// Stopped: teardown finished or failed and the worker left _active. DeadlineExpired: the
    /// worker still runs and is quarantined in _active. Shutdown: the application is stopping and
    /// the worker is left in _active.
    /// </summary>
    private enum StopAttempt
    {
        Stopped,
        DeadlineExpired,
        Shutdown
    }

    /// <summary>
    /// Wraps StopWithDeadlineAsync with quarantine handling; called under _reloadGate.
    /// </summary>
    private async Task<StopAttempt> StopWorkerAsync(
        string ownerId,
        WorkerBase worker,
        bool recordDocumentError = true)
    {
        // An already quarantined worker gets no second stop attempt: its signals are released and
        // the call reports DeadlineExpired again.
        if (_quarantined.ContainsKey(ownerId))
        {
            _store.ReleaseOwnedSignals(ownerId);
            return StopAttempt.DeadlineExpired;
        }
        var outcome = await StopWithDeadlineAsync(
            ownerId, worker, _appStopping, recordDocumentError).ConfigureAwait(false);
        if (outcome == StopAttempt.DeadlineExpired)
        {
            worker.Quarantine("PVI/main-thread teardown exceeded its deadline.");
            _quarantined[ownerId] = worker;
            // Recovery runs detached and waits for the worker to end; the task is kept in
            // QuarantineRecoveryForTest.
            QuarantineRecoveryForTest = RecoverQuarantinedAsync(ownerId, worker);
        }
        else if (outcome == StopAttempt.Stopped)
        {
            _active.TryRemove(ownerId, out _);
        }
        return outcome;
    }

    /// <summary>
    /// Worker stop deadline from configuration: at least 1 s, 30 s by default.
    /// </summary>
    private TimeSpan StopTimeout => TimeSpan.FromSeconds(
        Math.Max(1, _configuration?.GetValue<int?>("Connect:WorkerStopTimeoutSeconds") ?? 30));

    /// <summary>
    /// Always releases the owner's signals in finally, whatever the outcome. Success clears any
    /// earlier unconfirmed mark; on failure the outcome depends on whether the worker's execute
    /// task is still running.
    /// </summary>
    private async Task<StopAttempt> StopWithDeadlineAsync(
        string ownerId, WorkerBase worker, CancellationToken cancellationToken,
        bool recordDocumentError = true, bool confirmRemoteShutdown = false)
    {
        var timeout = StopTimeout;
        // The stop ends on the first of the deadline (on Clock), the caller's token and, unless
        // confirmRemoteShutdown, application stopping.
        using var deadline = new CancellationTokenSource(timeout, Clock);
        using var stop = CancellationTokenSource.CreateLinkedTokenSource(
            confirmRemoteShutdown ? CancellationToken.None : _appStopping, cancellationToken, deadline.Token);
        var stopToken = stop.Token;
        // Runs teardown on the thread pool so a teardown that blocks synchronously cannot stall
        // this method; WaitAsync then ends the wait at the deadline even if teardown ignores its
        // token.
        var teardown = Task.Run(() => worker.StopConfirmedAsync(stopToken));
        try
        {
            await teardown.WaitAsync(stop.Token).ConfigureAwait(false);
            _unconfirmedStops.TryRemove(ownerId, out _);
            _logger.LogInformation("Interface '{InterfaceId}' stopped.", ownerId);
            return StopAttempt.Stopped;
        }
        catch (Exception ex)
        {
            // Observes any later teardown fault, so an abandoned teardown task does not leave an
            // unobserved exception.
            teardown.ContinueWith(t => _ = t.Exception, CancellationToken.None,
                TaskContinuationOptions.OnlyOnFaulted | TaskContinuationOptions.ExecuteSynchronously,
                TaskScheduler.Default);
            var executeTask = worker.ExecuteTask;
            // A still-running execute task means the worker may keep working; the stop counts as
            // timed out only for cancellation or timeout exceptions, otherwise as failed.
            if (executeTask is not null && !executeTask.IsCompleted)
            {
                _unconfirmedStops[ownerId] =
                    ex is OperationCanceledException or TimeoutException;
                // Cancellation by shutdown or by the caller reports Shutdown, and the worker is
                // not quarantined.
                if (_appStopping.IsCancellationRequested || cancellationToken.IsCancellationRequested)
                {
                    _logger.LogInformation("Interface '{InterfaceId}' teardown abandoned at shutdown; owned services will stop independently.", ownerId);
                    return StopAttempt.Shutdown;
                }
                _logger.LogWarning("Interface '{InterfaceId}' did not stop within {TimeoutSeconds}s. Shutdown can still complete; the actor remains owned.", ownerId, timeout.TotalSeconds);
                return StopAttempt.DeadlineExpired;
            }
            // A cancellation after the execute task already ended, with no teardown error and no
            // fault, counts as a clean stop.
            if (ex is OperationCanceledException && worker.TeardownError is null
                && worker.ExecuteTask?.IsFaulted != true)
            {
                _logger.LogInformation("Interface '{InterfaceId}' stopped.", ownerId);
                return StopAttempt.Stopped;
            }
            _logger.LogWarning(ex, "Interface '{InterfaceId}' failed while stopping.", ownerId);
            _unconfirmedStops[ownerId] = false;
            // Failures during document mode are queued for the next confirmed document stop unless
            // the caller collects them itself.
            if (recordDocumentError && _configStore.Config.WebDocument is not null)
                _documentTeardownErrors.Enqueue(ex);
            return StopAttempt.Stopped;
        }
        finally { _store.ReleaseOwnedSignals(ownerId); }
    }

    /// <summary>
    /// Waits for the quarantined worker's execute task to end, then under the gate replaces it only
    /// if it is still the quarantined and active worker for that id, so a newer worker for the id
    /// is never removed. It is then started again when configured and not held; cancellation is
    /// swallowed only at application shutdown.
    /// </summary>
    private async Task RecoverQuarantinedAsync(string id, WorkerBase worker)
    {
        try
        {
            var task = worker.ExecuteTask;
            // Without an execute task there is nothing to wait for, and the worker stays
            // quarantined.
            if (task is null) return;
            try { await task.ConfigureAwait(false); } catch (Exception ex)
            { _logger.LogWarning(ex, "Quarantined interface '{InterfaceId}' stopped with a worker fault.", id); }
            await _reloadGate.WaitAsync(_appStopping).ConfigureAwait(false);
            try
            {
                if (_stopping || _appStopping.IsCancellationRequested || !_quarantined.TryGetValue(id, out var quarantined)
                    || !ReferenceEquals(worker, quarantined) || !_active.TryGetValue(id, out var active)
                    || !ReferenceEquals(worker, active)) return;
                var current = NewestCommitted();
                _active.TryRemove(id, out _);
                _quarantined.Remove(id);
                _store.ReleaseOwnedSignals(id);
                if (!HeldQuiesced(current).Contains(id)
                    && current.ById.TryGetValue(id, out var image)) StartWorker(image, current);
            }
            finally { ReleaseReloadGate(); }
        }
        catch (OperationCanceledException) when (_appStopping.IsCancellationRequested)
        {
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Quarantine recovery failed for interface '{InterfaceId}'.", id);
        }
    }

    /// <summary>
    /// Caller must hold _reloadGate. Checks run in order: shutdown, disabled, lease, duplicate id,
    /// license, type admission, creation, secret block, preflight, signal admission. Workers
    /// stopped by a secret block, an invalid config or the signal limit are still added to _active,
    /// so their status is visible and the next start is refused until a stop removes them.
    /// </summary>
    private void StartWorker(ConfigSnapshot.InterfaceImage image, ConfigSnapshot generation)
    {
        var iface = image.Config;
        // Interfaces skipped here get no _active entry, so a later reload can start them.
        if (_stopping || _appStopping.IsCancellationRequested || !iface.Enabled || !DocumentAllows(generation, iface)) return;
        if (_active.ContainsKey(iface.Id))
        {
            _logger.LogWarning(_quarantined.ContainsKey(iface.Id)
                ? "Interface '{InterfaceId}' is still being stopped; the configuration change remains pending."
                : "Interface '{InterfaceId}' already has a running worker, skipping.", iface.Id);
            return;
        }
        // Identity is recorded before the license check, so the FMI live-config comparison sees
        // the image last offered even when no worker started.
        _workerIdentity[iface.Id] = image.Identity;
        if (_licenseService?.GatewayAllowed == false) return;

        var admission = GetInterfaceTypeAdmission(iface.Type);
        switch (admission)
        {
            case InterfaceTypeAdmission.ExcludedOnPlatform:
                _logger.LogWarning(
                    "Skipping interface '{InterfaceId}' of type '{InterfaceType}' because this build or platform does not provide that protocol runtime.",
                    iface.Id, iface.Type);
                return;
            case InterfaceTypeAdmission.NotAllowedInDelivery:
                _logger.LogWarning(
                    "Skipping interface '{InterfaceId}' of type '{InterfaceType}' because it is not included in this delivery package's logic license list.",
                    iface.Id, iface.Type);
                return;
        }
        var worker = WorkerFactoryForTest?.Invoke(iface) ?? CreateWorker(iface, generation.View);
        if (worker is null)
        {
            _logger.LogWarning("Unknown interface type '{Type}' for interface '{Id}', skipping", iface.Type, iface.Id);
            return;
        }
        // The gate is read when the worker asks, not now: writes need an allowed gateway and an
        // active write seat at that moment.
        worker.WriteSeatGate = _writeSeats is null ? null
            : () => (_licenseService?.GatewayAllowed ?? true) && _writeSeats.HasActiveSeat();
        UpdateHostDemand(generation);
        // A worker started during a pending document write hold is held like the workers already
        // running.
        if (_awaitingWriteReconcile
            && generation.View.WebDocument is not null)
        {
            worker.HoldWrites(WriteHoldDrivers.DocumentReconcile);
        }
        if (image.SecretBlockReason is { } secretBlockReason)
        {
            _logger.LogError(
                "Interface '{InterfaceId}' remains stopped because its secret reference is unavailable: {Reason}",
                iface.Id, secretBlockReason);
            worker.MarkConfigurationError(secretBlockReason);
            _active.TryAdd(iface.Id, worker);
            return;
        }
        if (worker.PreflightConfigurationError() is { } configurationError)
        {
            _logger.LogError(
                "Interface '{InterfaceId}' remains stopped because its configuration is invalid: {Reason}",
                iface.Id, configurationError);
            worker.MarkConfigurationError(configurationError);
            _active.TryAdd(iface.Id, worker);
            return;
        }
        // Cap the interface's owned signals before the worker starts.
        var admissionResult = _store.TryAdmitOwnedSignals(
            iface.Id, LicenseService.AdmissionNames(iface));
        // Example: with room for 2 more owned signals and an interface asking for A,B,C, the
        // worker is parked with a message listing the limit and the rejected names.
        if (!admissionResult.IsAdmitted)
        {
            worker.MarkSignalLimitExceeded(
                $"Interface signal limit reached ({admissionResult.Limit}). Rejected: "
                + string.Join(", ", admissionResult.RejectedNames));
            _active.TryAdd(iface.Id, worker);
            return;
        }

        // TryAdd guards against another worker for the same id added since the ContainsKey check;
        // the start task is discarded and its errors surface through the worker itself.
        if (_active.TryAdd(iface.Id, worker))
        {
            _ = worker.StartAsync(_appStopping);
        }
        else
        {
            _logger.LogWarning("Concurrent start for interface '{Id}' detected, discarding duplicate worker", iface.Id);
        }
    }

    private void ReleaseReloadGate()
    {
        // The permit is released even if recomputing host demand throws.
        try { UpdateHostDemand(); }
        finally { _reloadGate.Release(); }
    }

    /// <summary>
    /// Without a write-seat registry there is nothing to update. The snapshot argument wins over
    /// _applied, so StartWorker reports demand for the generation it is starting.
    /// </summary>
    private void UpdateHostDemand(ConfigSnapshot? snapshot = null)
    {
        if (_writeSeats is null) return;
        var root = (snapshot ?? _applied)?.View;
        // In client mode only enabled interfaces with AllowWebToPlc, or enabled mirrors, can host;
        // otherwise any enabled interface or enabled mapping can.
        var canHost = root is not null
            && (_licenseService?.IsClientMode == true
                ? root.Interfaces.Any(i => i.Enabled && i.AllowWebToPlc)
                    || root.Mirrors.Any(m => m.Enabled)
                : root.Interfaces.Any(i => i.Enabled)
                    || root.Mappings.Any(m => m.Enabled));
        // Demand also needs no shutdown, an allowed gateway, a snapshot and a lease that allows
        // its document.
        var desired = !_stopping
            && (_licenseService?.GatewayAllowed ?? true)
            && root is not null
            && _configStore.DocumentLease.AllowsWorkers(root.WebDocument)
            && canHost;
        _writeSeats.SetHostDemand(desired);
    }

    private StopOutcome CompletionOutcome()
    {
        if (_unconfirmedStops.IsEmpty)
        {
            return StopOutcome.AllStopped;
        }
        // One timed-out stop makes the whole outcome TimedOut. Example: {a:false, b:true} gives
        // TimedOut [a, b], with all ids sorted; {a:false} alone gives Failed [a].
        return _unconfirmedStops.Any(p => p.Value)
            ? StopOutcome.TimedOut(_unconfirmedStops.Keys.Order().ToArray())
            : StopOutcome.Failed(_unconfirmedStops.Keys.Order().ToArray());
    }

    /// <summary>
    /// Stops the interfaces whose worker may write to the PLC without closing this Connect process.
    /// </summary>
    public async Task<StopOutcome> QuiesceWritesAsync(
        string holderKey, CancellationToken cancellationToken = default)
    {
        if (_stopping) return LastShutdownOutcome;
        // With a write seat active nothing is quiesced; the current stop outcome is returned.
        if (_writeSeats?.HasActiveSeat() ?? false) return CompletionOutcome();
        using var deadline = new CancellationTokenSource(StopTimeout, Clock);
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, deadline.Token);
        var gated = false;
        try
        {
            await _reloadGate.WaitAsync(linked.Token).ConfigureAwait(false);
            gated = true;
            foreach (var (id, worker) in _active.ToArray())
            {
                // Re-checked per worker, since a seat can become active during the loop.
                var requiresProviderCleanup = _writeSeats?.HasActiveSeat() != true;
                var released = await worker.QuiesceWritesAsync(
                    requiresProviderCleanup, linked.Token).ConfigureAwait(false);
                if (!released)
                {
                    var stopped = await StopWithDeadlineAsync(
                        id, worker, linked.Token,
                        recordDocumentError: true,
                        confirmRemoteShutdown: false).ConfigureAwait(false);
                    // Returns as soon as a stop is unconfirmed; on cancellation
                    // StopWithDeadlineAsync reports Shutdown here, which also ends the loop.
                    if (stopped != StopAttempt.Stopped || _unconfirmedStops.ContainsKey(id))
                    {
                        return CompletionOutcome();
                    }
                    // The key/value overload removes the entry only if it still maps to this
                    // worker instance.
                    _active.TryRemove(new KeyValuePair<string, WorkerBase>(id, worker));
                    // Recorded so ResumeLeaseWorkersAsync can restart it once a seat is active.
                    _leaseStoppedWorkers[id] = 0;
                }
            }
            return CompletionOutcome();
        }
        catch (OperationCanceledException)
        {
            // Cancellation, from the caller or the shared deadline, reports the holder key as
            // timed out; any other exception reports it as failed.
            return StopOutcome.TimedOut(new[] { holderKey });
        }
        catch (Exception)
        {
            return StopOutcome.Failed(new[] { holderKey });
        }
        finally
        {
            // Released directly, not through ReleaseReloadGate, so host demand is not recomputed
            // here.
            if (gated) _reloadGate.Release();
        }
    }

    /// <summary>Releases lease write holds and restarts lease-stopped workers once a write seat is active again.</summary>
    public void ResumeLeaseWrites()
    {
        // Synchronous and without the gate: releases lease write holds on every active worker,
        // then restarts lease-stopped workers in the background.
        if (_stopping || _writeSeats?.HasActiveSeat() != true) return;
        foreach (var worker in _active.Values)
        {
            worker.ReleaseLeaseWriteHold("client-write-seat");
        }
        if (!_leaseStoppedWorkers.IsEmpty) _ = ResumeLeaseWorkersAsync();
    }

    private async Task ResumeLeaseWorkersAsync()
    {
        try
        {
            await _reloadGate.WaitAsync(_appStopping).ConfigureAwait(false);
            try
            {
                // Conditions are checked again under the gate, since the seat may have gone or
                // shutdown begun while waiting.
                if (_stopping || _writeSeats?.HasActiveSeat() != true || _applied is null) return;
                var current = NewestCommitted();
                foreach (var id in _leaseStoppedWorkers.Keys)
                {
                    // TryRemove claims each id once, so overlapping runs cannot both start it; an
                    // id is dropped even when it is not restarted because it is active, held or no
                    // longer configured.
                    if (_leaseStoppedWorkers.TryRemove(id, out _) && !_active.ContainsKey(id)
                        && !HeldQuiesced(current).Contains(id)
                        && current.ById.TryGetValue(id, out var image))
                    {
                        StartWorker(image, current);
                    }
                }
            }
            finally
            {
                _reloadGate.Release();
            }
        }
        catch (OperationCanceledException) when (_appStopping.IsCancellationRequested)
        {
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Could not restart a worker after the local write lease was released.");
        }
    }

    /// <summary>
    /// Without a root the store's current config is used; only the workers that take the root
    /// receive it. An unmatched type returns null, which StartWorker logs and skips. The Pvi case
    /// creates the shared session host on first use through PviHost.
    /// </summary>
    internal WorkerBase? CreateWorker(InterfaceConfig iface, ConnectConfig? root = null)
    {
        root ??= _configStore.Config;
        // The configured type is upper-cased with the invariant culture before it is compared with
        // the InterfaceType constants.
        return iface.Type.ToUpperInvariant() switch
        {
            InterfaceType.Mqtt => new MqttWorker(iface, root, _store, _loggerFactory.CreateLogger<MqttWorker>()),
            InterfaceType.RestApi => new RestApiWorker(iface, _loggerFactory.CreateLogger<RestApiWorker>()),
            InterfaceType.S7 => new S7Worker(iface, _store, _loggerFactory.CreateLogger<S7Worker>()),
            InterfaceType.Yaskawa => new YaskawaWorker(iface, _store, _loggerFactory.CreateLogger<YaskawaWorker>()),
            InterfaceType.Staubli => new StaubliWorker(iface, _store, _loggerFactory.CreateLogger<StaubliWorker>()),
            InterfaceType.OpcUa => new OpcUaWorker(iface, _store, _loggerFactory.CreateLogger<OpcUaWorker>()),
            InterfaceType.CtrlX => new CtrlXWorker(iface, _store, _loggerFactory.CreateLogger<CtrlXWorker>()),
            InterfaceType.CtrlXDataLayer => new CtrlXDataLayerWorker(iface, _store, _loggerFactory.CreateLogger<CtrlXDataLayerWorker>()),
            InterfaceType.TwinCat => new TwinCatWorker(iface, _store, _twinCatRouter, _loggerFactory.CreateLogger<TwinCatWorker>()),
            InterfaceType.Modbus => new ModbusWorker(iface, _store, _loggerFactory.CreateLogger<ModbusWorker>()),
            InterfaceType.ModbusServer => new ModbusServerWorker(iface, _store, _loggerFactory.CreateLogger<ModbusServerWorker>()),
            InterfaceType.EthernetIp => new EthernetIpWorker(iface, _store, _loggerFactory.CreateLogger<EthernetIpWorker>()),
            InterfaceType.Keba => new KebaWorker(iface, _store, _loggerFactory.CreateLogger<KebaWorker>()),
            InterfaceType.Ros => new RosWorker(iface, _store, _loggerFactory.CreateLogger<RosWorker>()),
            InterfaceType.Kuka => new KukaWorker(iface, _store, _loggerFactory.CreateLogger<KukaWorker>()),
            InterfaceType.KukaRsi => new KukaRsiWorker(iface, _store, _loggerFactory.CreateLogger<KukaRsiWorker>()),
            InterfaceType.UniversalRobots => new UniversalRobotsWorker(iface, _store, _loggerFactory.CreateLogger<UniversalRobotsWorker>()),
            InterfaceType.IgusRebel => new IgusRebelWorker(iface, _store, _loggerFactory.CreateLogger<IgusRebelWorker>()),
            InterfaceType.Mitsubishi => new MitsubishiWorker(iface, _store, _loggerFactory.CreateLogger<MitsubishiWorker>()),
            InterfaceType.Udp => new UdpWorker(iface, _store, _loggerFactory.CreateLogger<UdpWorker>()),
            InterfaceType.DTrack => new DTrackWorker(iface, _store, _loggerFactory.CreateLogger<DTrackWorker>()),
            InterfaceType.NatNet => new NatNetWorker(iface, _store, _loggerFactory.CreateLogger<NatNetWorker>()),
            InterfaceType.WebSocket => new WebSocketRealtimeWorker(iface, _store, _loggerFactory.CreateLogger<WebSocketRealtimeWorker>(), _listener),
            InterfaceType.RoboDk => new RoboDkWorker(iface, _store, _loggerFactory.CreateLogger<RoboDkWorker>()),
            InterfaceType.WandelbotsNova => new WandelbotsNovaWorker(iface, _store, _loggerFactory.CreateLogger<WandelbotsNovaWorker>()),
            InterfaceType.Festo => new FestoWorker(iface, _store, _loggerFactory.CreateLogger<FestoWorker>()),
            InterfaceType.Fanuc => new FanucWorker(iface, _store, _loggerFactory.CreateLogger<FanucWorker>()),
            InterfaceType.Denso => new DensoWorker(iface, _store, _loggerFactory.CreateLogger<DensoWorker>()),
            InterfaceType.Abb => new AbbRobotStudioWorker(iface, _store, _loggerFactory.CreateLogger<AbbRobotStudioWorker>()),
            InterfaceType.Shm => new ShmWorker(iface, root, _store, _loggerFactory.CreateLogger<ShmWorker>()),
            InterfaceType.PlcSimAdvanced => new PlcSimAdvancedWorker(iface, _store, _loggerFactory.CreateLogger<PlcSimAdvancedWorker>()) { ReadPerformance = () => _configStore.Config.Performance },
            InterfaceType.Fmi => new FmiWorker(iface, _store, _fmuStore, _loggerFactory.CreateLogger<FmiWorker>()),
            // Shared PVI session host: one instance per Connect process.
            InterfaceType.Pvi => new dalnebex.Connect.Protocols.Pvi.PviWorker(iface, _store, _loggerFactory.CreateLogger<dalnebex.Connect.Protocols.Pvi.PviWorker>(), PviHost),
            InterfaceType.WinmodY200 => new WinmodY200Worker(iface, _store, _loggerFactory.CreateLogger<WinmodY200Worker>()),
            _ => null
        };
    }

    /// <summary>
    /// The platform check runs before the allow-list, so a type failing both reports
    /// ExcludedOnPlatform.
    /// </summary>
    public InterfaceTypeAdmission GetInterfaceTypeAdmission(string type)
    {
        if (!IsInterfaceTypeSupported(type)) return InterfaceTypeAdmission.ExcludedOnPlatform;
        if (!_allowList.IsAllowed(type)) return InterfaceTypeAdmission.NotAllowedInDelivery;
        return InterfaceTypeAdmission.Allowed;
    }

    /// <summary>
    /// True when the interface type is both implemented for startup AND on
    /// the delivery package's logic license list.
    /// </summary>
    public bool IsInterfaceTypeAdmitted(string type) => GetInterfaceTypeAdmission(type) == InterfaceTypeAdmission.Allowed;

    /// <summary>Current delivery package's interface type allow-list (read-only view).</summary>
    public InterfaceAllowList AllowList => _allowList;

    public static bool IsInterfaceTypeSupported(string type)
    {
        return true;
    }

    /// <summary>
    /// Interface ids restarted and left quiesced by a restart request.
    /// </summary>
    public sealed record InterfaceRestartResult(
        IReadOnlyList<string> Restarted,
        IReadOnlyList<string> Quiesced);
}

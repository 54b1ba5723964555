using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using dalnebex.Connect.Core;

namespace dalnebex.Connect.Workers;

public abstract class WorkerBase : BackgroundService
{
    private readonly object _writeGate = new();
    private readonly SemaphoreSlim _processGate = new(1, 1);
    private readonly List<WriteBindings> _writes = new();
    private readonly SemaphoreSlim _writeWake = new(0, 1);
    private readonly ILogger _logger;
    private int _externalWriteCount;
    private TaskCompletionSource? _externalWritesIdle;
    private string? _writeResync;
    private string? _writeHold;
    private string? _holdOutcome;
    private long _resyncs;
    private long _failedWrites;
    private long _refusedWrites;
    private DateTimeOffset? _lastResyncUtc;
    private string? _lastResyncReason;
    private DateTimeOffset _nextRefresh;
    private volatile WriteHealth? _writeHealth;
    private Func<bool>? _writeSeatGate;

    public abstract string WorkerName { get; }

    protected abstract Task ConnectAsync(CancellationToken ct);
    protected abstract Task ProcessAsync(CancellationToken ct);
    protected abstract Task DisconnectAsync();

    protected bool HasWriteSeat
    {
        get
        {
            lock (_writeGate)
                return _writeHold is null && (_writeSeatGate is null || _writeSeatGate());
        }
    }

    /// <summary>Marks an externally-visible adapter write as in flight (while the worker owns the
    /// seat). Disposing the result marks it complete.</summary>
    protected IDisposable? BeginWriteOperation()
    {
        lock (_writeGate)
        {
            // HasWriteSeat takes _writeGate again; Monitor locks are reentrant, so the nested lock
            // is allowed. A refusal returns null and does not change the in-flight count.
            if (!HasWriteSeat)
                return null;
            // Only the 0→1 transition creates a new completion source, so every admitted write in
            // one busy period shares one task. Continuations run asynchronously because the source
            // is completed under _writeGate in WriteOperation.Dispose, and an inline continuation
            // would otherwise run while that lock is held.
            if (_externalWriteCount++ == 0)
                _externalWritesIdle = new TaskCompletionSource(TaskCreationOptions
                    .RunContinuationsAsynchronously);
            return new WriteOperation(this);
        }
    }

    /// <summary>Completes once no externally-visible write is in flight (immediately, when none
    /// is) — the planned-stop handover fence, which must not cut off a write already admitted
    /// through the runtime fence.</summary>
    private Task ExternalWritesIdle()
    {
        lock (_writeGate)
        {
            return _externalWriteCount == 0 ? Task.CompletedTask : _externalWritesIdle!.Task;
        }
    }

    /// <summary>A write was refused because the worker does not own the seat — stopping,
    /// unconfigured, or no instance bound. Standby followers misidentify other machines'
    /// traffic, so during handover the refusals are expected; counting them (with the
    /// refused_standby reason) keeps that path as observable as the other drop paths.</summary>
    internal void ReportWriteRefused(int count)
    {
        // Interlocked because callers do not hold _writeGate. The count shows up in WriteHealth at
        // the next publish.
        Interlocked.Add(ref _refusedWrites, count);
    }

    /// <summary>Only backends whose peer needs real liveliness (OPC UA) declare this: the peer
    /// treats silence as death. Poll-based backends keep refreshing through their ordinary
    /// poll cycle and leave it 0 — the value loop must not be perturbed by a side
    /// wake-up, and relies on the ordinary retention instead.</summary>
    protected virtual int WriteRefreshSec => 0;

    /// <summary>Whether the driver must republish the retained values when it (re)establishes its
    /// local write session. Every current promise's lifecycle policy backs it with the manual — so
    /// a rebuilt client/server one is as current as any (§11.1): seed listed peers on every new
    /// worker incarnation so a mid-run reopen restores a respawned opposite. The remaining
    /// exception is write-replica backends (derived ids): the model never lists them, so seeding
    /// would dump every nonzero signal into unrelated managed sessions — those republish on the
    /// first process pass instead.</summary>
    protected virtual bool SeedOnConnect => true;

    protected virtual bool WriteResyncAllowed => true;

    protected virtual void OnWriteResync(string reason)
    {
    }

    protected virtual void DiscardPendingWrites()
    {
    }

    public WriteHealth WriteHealth
    {
        get
        {
            lock (_writeGate)
            {
                PublishWriteHealth();
                return _writeHealth!;
            }
        }
    }

    /// <summary>The host-installed authority gate (#219) — <see cref="WriteSeatGate"/> on every
    /// binding. The host installs workers before the seat check is armed and removes it after
    /// the last drain/hold; false never when unarmed (null gate) or in standalone use.</summary>
    public Func<bool>? WriteSeatGate
    {
        get
        {
            lock (_writeGate)
                return _writeSeatGate;
        }
        set
        {
            lock (_writeGate)
            {
                _writeSeatGate = value;
                // Bindings already created get the new gate too; CreateWriteBindings passes it on
                // to later ones.
                foreach (var binding in _writes)
                    binding.SeatGate = value;
            }
        }
    }

    protected WriteBindings CreateWriteBindings(SignalStore store)
    {
        lock (_writeGate)
        {
            // A binding created while a hold is up starts held, and it gets the current seat gate,
            // so it cannot publish before the seat is granted.
            var writes = new WriteBindings(store) { SeatGate = _writeSeatGate };
            writes.Wake = () => WakeWrites();
            if (_writeHold is not null)
                writes.Hold(_writeHold);
            _writes.Add(writes);
            PublishWriteHealth();
            return writes;
        }
    }

    public void RequestWriteResync(string reason)
    {
        Interlocked.Exchange(ref _writeResync, reason);
        WakeWrites();
    }

    private void WakeWrites()
    {
        // SemaphoreFullException: at most one permit is enough — the writer re-checks all dirty
        // state after every process pass, so a second parked wake-up would change nothing.
        try
        {
            // The semaphore holds at most one permit, so a Release on a full semaphore throws and
            // is ignored.
            _writeWake.Release();
        }
        catch (SemaphoreFullException)
        {
        }
    }

    protected async Task WaitForWritesAsync(TimeSpan timeout, CancellationToken ct)
    {
        // The wait's boolean result is dropped. A timeout and a wake-up both just end the wait.
        await _writeWake.WaitAsync(timeout, ct).ConfigureAwait(false);
    }

    internal void HoldWrites(string reason)
    {
        lock (_writeGate)
        {
            _writeHold = reason;
            _holdOutcome = null;
            foreach (var writes in _writes)
                writes.Hold(reason);
            PublishWriteHealth();
        }
    }

    /// <summary>Stops publishing through this worker's sessions and waits for any in-flight
    /// process pass to leave the SDK before callers replace authority (#129). With
    /// keepHeld=false (authority handed back) the deferred retained values are discarded and
    /// left to the released worker's resync. Returns whether retention is configured.</summary>
    internal async Task<bool> QuiesceWritesAsync(bool keepHeld, CancellationToken cancellationToken)
    {
        lock (_writeGate)
        {
            // A handover hold is renewed, and none is placed when no hold exists. Any other hold,
            // such as "worker stop" or a quarantine, keeps its own reason. This matters because
            // ReleaseLeaseWriteHold lifts only holds whose reason starts with "handover".
            if (_writeHold is null || _writeHold.StartsWith("handover", StringComparison.Ordinal))
                HoldWrites("handover writes");
        }

        // Taking the process gate waits out a ProcessAsync pass already running, and it keeps the
        // next pass from starting until the drop below is done.
        await _processGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // No new write can begin while the hold is up (the worker refuses them); wait out
            // the ones already past the seat check before the session closes and snapshots.
            await ExternalWritesIdle().WaitAsync(cancellationToken).ConfigureAwait(false);

            lock (_writeGate)
            {
                // Pending deltas were staged by THIS machine's model — under our hold they must
                // not travel over the now-closing session (the promise is device authority).
                foreach (var writes in _writes)
                    writes.DropAll();
                DiscardPendingWrites();
                Interlocked.Exchange(ref _writeResync, null);
                if (_writes.Count == 0)
                    return false;
            }
        }
        finally
        {
            _processGate.Release();
        }

        // Runs outside both gates. The release is a no-op unless the hold still carries a
        // "handover" reason, so a stop or quarantine hold placed meanwhile survives.
        if (!keepHeld)
            ReleaseLeaseWriteHold("lease_lost");
        return true;
    }

    /// <summary>The device hold a held promise placed — kept across the planned-stop handover
    /// fence (#129c), and dropped once the incarnation is released without standby (#228):
    /// device authority travels with the seat (§13.7), another instance's hold must survive.</summary>
    internal void ReleaseLeaseWriteHold(string outcome)
    {
        lock (_writeGate)
        {
            // Only the handover hold is lifted here, so a hold placed for another reason is never
            // cleared by a lease outcome.
            if (_writeHold?.StartsWith("handover", StringComparison.Ordinal) == true)
                ReleaseWriteHold(outcome);
        }
    }

    internal void ReleaseWriteHold(string outcome)
    {
        lock (_writeGate)
        {
            // Quarantined workers (#240) stay held: a hand-back must not flip them Connected
            // while ExecuteAsync is a no-op — StartAsync already ran.
            if (_writeHold is null || IsQuarantined)
                return;
            _writeHold = null;
            _holdOutcome = outcome;
            foreach (var writes in _writes)
                writes.Release();
            // Lifting the hold queues a full republish: "promoted" keeps its name, and every other
            // outcome is recorded as "lease_restored".
            RequestWriteResync(outcome == "promoted" ? "promoted" : "lease_restored");
            PublishWriteHealth();
        }
    }

    /// <summary>Adapter backends call this on an explainable write failure (stat fetch,
    /// integrity check, send error …): counted, surfaced, and — unlike the old log-only
    /// handful — reported through the health chain like every other write-path problem.</summary>
    protected void ReportWriteFailure(string name)
    {
        Interlocked.Increment(ref _failedWrites);
        lock (_writeGate)
            PublishWriteHealth();
    }

    /// <summary>Refreshes and publishes <see cref="WriteHealth"/>. Dirty/queued/requeued/overflow
    /// live on the bindings (the single source of truth — a parallel counter was redundant with
    /// FlushDirty and inherited its cap weakness); the worker adds only what it uniquely knows:
    /// resync outcomes, write failures, and the hold verdict. Under our own lock.</summary>
    private void PublishWriteHealth()
    {
        // With no bindings nothing is published, and the last published snapshot stays as it was.
        if (_writes.Count == 0)
            return;
        _writeHealth = new WriteHealth(_resyncs, _lastResyncUtc, _lastResyncReason,
            Interlocked.Read(ref _failedWrites),
            _writes.Sum(w => w.Requeued), _writes.Sum(w => w.DroppedOverflow),
            _writeHold is not null, _holdOutcome, Interlocked.Read(ref _refusedWrites));
    }

    private void ProcessWriteResync()
    {
        // Write health is first published when a binding is created, so until a worker creates its
        // first WriteBindings no resync is ever processed.
        if (_writeHealth is null)
            return;
        // A value-loop tick with nothing pending and no retention configured does no lock work.
        if (Volatile.Read(ref _writeResync) is null && WriteRefreshSec == 0)
            return;
        lock (_writeGate)
        {
            if (_writes.Count == 0 || _writeHold is not null || !WriteResyncAllowed)
                return;
            var utc = WriteTimeProvider.GetUtcNow(); // manual-testable deadline
            if (WriteRefreshSec > 0 && utc >= _nextRefresh)
            {
                // An earlier, more specific reason wins: retention restoring values the peer
                // lost uses the same recovery as the value change that motivated it.
                if (_nextRefresh != default)
                    Interlocked.CompareExchange(ref _writeResync, "periodic_refresh", null);
            }

            var reason = Interlocked.Exchange(ref _writeResync, null);
            if (reason is null)
                return;
            OnWriteResync(reason);
            // Fresh queue first: a delta already waiting describes a *newer* value than the
            // retained snapshot we are about to layer under it — republishing in the other
            // order would let the old snapshot override the new value on the peer.
            // "first_session" seeds only where the backend asks for it (SeedOnConnect); the
            // others republish their late changes on their own.
            if (reason != "first_session" || SeedOnConnect)
            {
                foreach (var writes in _writes)
                    writes.SeedAll();
            }
            _resyncs++;
            _lastResyncUtc = utc;
            _lastResyncReason = reason;
            // For example, WriteRefreshSec = 30 and a resync at 12:00:00 give a next refresh due
            // at 12:00:30. With 0, the deadline returns to default and periodic refresh stays off.
            _nextRefresh = WriteRefreshSec > 0 ? utc.AddSeconds(WriteRefreshSec) : default;
            PublishWriteHealth();
        }
    }

    protected virtual int ReconnectDelaySec => 10;

    private int[] BuildBackoffMs()
    {
        // Values below 1 s are raised to 1 s. With ReconnectDelaySec = 10 the ladder is 10000,
        // 10000, 20000, 20000, 30000, 30000 ms, and once the index passes the end every retry
        // waits 30000 ms.
        var configured = Math.Max(1, ReconnectDelaySec) * 1000;
        return new[] { configured, configured, 2 * configured, 2 * configured, 3 * configured, 3 * configured };
    }

    /// <summary>A quarantined worker always reports Error.</summary>
    public WorkerStatus Status
    {
        get => IsQuarantined ? WorkerStatus.Error : _status;
        private set => _status = value;
    }
    private WorkerStatus _status;

    /// <summary>Set by the failure containment (#240): a faulted worker never serves again this
    /// process (§13.10 — no identity on quarantine restart). Host reports it regardless of the
    /// published status — ExecuteAsync has exited, so nobody would move off Error.</summary>
    public bool IsQuarantined => Volatile.Read(ref _quarantined) != 0;
    private int _quarantined;

    /// <summary>Outside-in guard against a window this implementation cannot drain (#165). A
    /// worker that left ExecuteAsync unexpectedly must not keep publishing that its promises are
    /// alive or committing that they are durable — the host drains before this, and the fence
    /// stops the remaining intake surfaces (idempotent; first reason stands — #243).</summary>
    internal void Quarantine(string reason)
    {
        // The first call wins and later calls return at once, so the first quarantine reason is
        // the one logged.
        if (Interlocked.Exchange(ref _quarantined, 1) != 0)
            return;
        // §10.2: a faulted session must not deliver retained values — hold before the fence (a
        // bound client session closes/reopens writable; a server promise releases device-side).
        HoldWrites("quarantined by worker fault");
        StoreUnsubscribes.Fence();
        _logger.LogWarning("[{Worker}] Worker quarantined for this process: {Reason}",
            WorkerName, reason);
    }

    /// <summary>The last error, redacted; a quarantined worker reports its quarantine instead.</summary>
    public string? LastError
    {
        get => IsQuarantined ? "Worker quarantined for this process" : SecretRedactor.Redact(_lastError);
        private set => _lastError = value;
    }
    private string? _lastError;

    /// <summary>Reports that the worker's signal set exceeds its limit.</summary>
    public void MarkSignalLimitExceeded(string error)
    {
        Status = WorkerStatus.SignalLimitExceeded;
        LastError = error;
    }

    /// <summary>Called by a worker when its external adapter config is structurally unusable — an
    /// IP address/wrong-endpoint shape, an invalid TwinCAT NetId, an empty required field. The
    /// worker reports it (instead of retrying uselessly) and the pipeline skips the connect
    /// attempt, so a broken config shows up as an Error row in /workers rather than a launch
    /// failure (#219).</summary>
    public void MarkConfigurationError(string error)
    {
        Status = WorkerStatus.Error;
        LastError = error;
    }

    /// <summary>Adapter-specific external config check — the same conditions the transport client
    /// throws WorkerConfigurationException for at launch (TwinCAT's invalid NetId, for one). Returns
    /// null when the worker has no such check; both the pipeline and the release-at-handback
    /// preflight consult it so the two paths agree on "safe to launch".</summary>
    public virtual string? PreflightConfigurationError() => null;

    /// <summary>Enhanced /signals payload, each worker's own shape: header names/scale that are
    /// only known while Connected, and the selected instance where there is one (#240).</summary>
    public virtual object? StatusDetails => null;

    private readonly object _restartGate = new();
    private CancellationTokenSource? _workerCts;
    private int _backoffIndex;
    private int _restartRequested;
    private volatile IReadOnlyList<SignalIssue> _signalIssues = Array.Empty<SignalIssue>();

    public IReadOnlyList<SignalIssue> SignalIssues => _signalIssues;

    /// <summary>Adapter backends report per-signal binding failures (ingress truncation, TwinCAT
    /// too-long names, OPC UA non-Good writes) here; /signals merges them with the store mapping
    /// issues.</summary>
    protected void SetSignalIssues(IReadOnlyList<SignalIssue> issues) => _signalIssues = issues;

    public ReadHealth ReadHealth => _readHealth!;

    /// <summary>Declares the number of read tags bound for the current worker incarnation (per
    /// client for the multi-server backends). Zero means "no data evidence" (host, replay).</summary>
    protected void SetBoundReadTags(int count)
    {
        // A negative count is stored as 0, which reads as "no data evidence".
        Interlocked.Exchange(ref _boundReadTags, Math.Max(0, count));
        PublishReadHealth();
    }

    /// <summary>A bound read tag delivered its first usable value (the backend's DataChange
    /// evaluation already excludes Bad/Uncertain quality). Identity is the bound tag string,
    /// re-marked on every reopen.</summary>
    protected void MarkTagValid(string tag)
    {
        if (string.IsNullOrEmpty(tag))
            return;
        // TryAdd returns false for a tag already marked, so repeated values for one tag do not
        // republish read health.
        if (_validTags.TryAdd(tag, 0))
            PublishReadHealth();
    }

    /// <summary>Whole-worker progress signal (Engine2: PLC cycle counter): increments reset the
    /// stale watchdog, which never sees individual tag changes.</summary>
    protected void ReportReadProgress()
    {
        Interlocked.Increment(ref _readProgress);
        PublishReadHealth();
    }

    /// <summary>Declares the liveness semantic of ReportReadProgress for this worker: event-driven
    /// sources emit only on change, so a lack of progress cannot say the source died; periodic
    /// ones may be judged by the stale watchdog.</summary>
    protected void SetProgressIsPeriodic(bool periodic)
    {
        _progressIsPeriodic = periodic;
        PublishReadHealth();
    }

    /// <summary>Incremented on each worker incarnation (every connect attempt). The master checks
    /// the generation before restoring a copy of older read state.</summary>
    public long WorkerGeneration => Interlocked.Read(ref _workerGeneration);

    private readonly ConcurrentDictionary<string, byte> _validTags = new(StringComparer.Ordinal);

    private void ResetReadHealth()
    {
        _validTags.Clear();
        Interlocked.Exchange(ref _boundReadTags, 0);
        Interlocked.Exchange(ref _readProgress, 0);
        // No publish happens before the first one, so the reset alone never creates a ReadHealth.
        if (_readHealth is not null)
            PublishReadHealth();
    }

    private void PublishReadHealth() => _readHealth = new ReadHealth(
        Volatile.Read(ref _boundReadTags), _validTags.Count,
        Interlocked.Read(ref _readProgress), Interlocked.Read(ref _workerGeneration),
        _progressIsPeriodic);

    private volatile ReadHealth? _readHealth;
    private int _boundReadTags;
    private long _readProgress;
    private bool _progressIsPeriodic = true;
    private long _workerGeneration;

    /// <summary>Worker unsubscribes cut before ExecuteAsync exits (#243): late LastWriteTime/
    /// stat tasks exit through their now-false gates instead of touching SDKs that the host
    /// disposes during an unhealthy teardown (<see cref="StoreSubscriptionList.Fence"/>).</summary>
    protected readonly StoreSubscriptionList StoreUnsubscribes = new();

    /// <summary>The single clock of the worker lifecycle: connect timeouts and error backoff,
    /// cancellable. The host injects a manual clock in tests so a simulated OPC UA outage can
    /// drive reconnect backoff without a multi-second sleep.</summary>
    internal TimeProvider LifecycleClock { get; set; } = TimeProvider.System;

    /// <summary>The adapter write-deadline clock — injected by the host in
    /// lifecycle tests: retained-value refresh deadlines read this clock.</summary>
    internal TimeProvider WriteTimeProvider { get; set; } = TimeProvider.System;

    protected WorkerBase(ILogger logger) => _logger = logger;

    /// <summary>Unsubscribes every store binding before a rebuild: a per-signal callback holds at
    /// most two references to the worker (§18.9), so the old instance stays reachable — and keeps
    /// reacting — unless something removes it. The same invariant reconnects need: re-subscribing
    /// without clearing doubles every inbound callback and republishes writes from a dead worker
    /// (#144). Derived connects must clear before their first BindStoreAsync.</summary>
    protected void ClearStoreSubscriptions() => StoreUnsubscribes.Clear();

    /// <summary>A background subscription callback must not escape to the thread-pool runtime
    /// handler (which terminates the host — §18.8): fault the worker and stop it, the whole-host
    /// reconnect resubscribes.</summary>
    private volatile Exception? _staged;

    protected void Fault(Exception ex) => _staged = ex;

    /// <summary>Clears a staged fault before a recovery model rebuild (#165 data loss): a drain
    /// pass may have faulted and resumed after apply() returned, and a stale value must not kill
    /// the freshly rebuilt attempt again during the same process.</summary>
    protected void ClearFault() => _staged = null;

    protected void ThrowIfFaulted()
    {
        if (_staged is not { } fault)
            return;
        // The fault is cleared before it is thrown, so each staged exception ends at most one
        // iteration.
        _staged = null;
        throw fault; // rides the reconnect loop's fault path
    }

    /// <summary>Marks the open session's values untrustworthy (PLC sentinel, client subscription at
    /// Bad/Uncertain status — both masked as defaults by SDKs that don't say otherwise) so /status
    /// reports Stale instead of Connected. Ignored outside a live session so a late callback can't
    /// resurrect a stopped worker.
    /// Pass null after the condition recovers.</summary>
    protected void SetDataStale(string? error)
    {
        // Only a live-session state may change here. Starting, Reconnecting, Stopped and
        // SignalLimitExceeded are left as they are, and so is LastError.
        if (Status is not WorkerStatus.Connected and not WorkerStatus.Error and not WorkerStatus.Stale)
            return;
        LastError = error;
        Status = error is null ? WorkerStatus.Connected : WorkerStatus.Stale;
    }

    /// <summary>Bound for one connect attempt. 10 s suits OPC UA/Siemens/Yaskawa session setup;
    /// backends with slower bring-up (TwinCAT syncs symbol tables) override it via
    /// DalnebexConnect.AdsConnectTimeoutSec.</summary>
    protected virtual TimeSpan ConnectTimeout => TimeSpan.FromSeconds(10);

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        _logger.LogInformation("[{Worker}] Worker starting", WorkerName);

        while (!stoppingToken.IsCancellationRequested)
        {
            CancellationTokenSource cts;
            lock (_restartGate)
            {
                // A pending operator restart is consumed here and resets the backoff, so the next
                // status is Starting rather than Reconnecting.
                if (Interlocked.Exchange(ref _restartRequested, 0) != 0)
                {
                    _backoffIndex = 0;
                    _logger.LogInformation("[{Worker}] Restart requested by operator (no backoff)", WorkerName);
                }

                cts = CancellationTokenSource.CreateLinkedTokenSource(stoppingToken);
                // The source is published under _restartGate, so RequestRestart sees either this
                // iteration's source or null, never a half-set value.
                Volatile.Write(ref _workerCts, cts);
            }

            var iterationToken = cts.Token;
            // Not yet Connected — the worker never goes (or starts) straight to Connected. Backoff==0
            // is a genuine first attempt (Starting); any retry is Reconnecting.
            Status = _backoffIndex == 0 ? WorkerStatus.Starting : WorkerStatus.Reconnecting;
            // The generation rises before the read health is reset, so the next published
            // ReadHealth already carries the new incarnation's number.
            Interlocked.Increment(ref _workerGeneration); // new run: old LastRx media are stale
            ResetReadHealth(); // counts and valid set track the current incarnation only
            // Fail-safe: whatever ends this iteration (connect fault, process fault, operator
            // restart or stop), the client is torn down before the next attempt starts.
            try
            {
                try
                {
                    // A connect timeout surfaces as OperationCanceledException while stoppingToken
                    // is not cancelled. The stop-only filter below lets it through to the general
                    // catch, which reports it as a timeout.
                    using var connectCts = new CancellationTokenSource(ConnectTimeout, LifecycleClock);
                    using var connectLink = CancellationTokenSource.CreateLinkedTokenSource(iterationToken, connectCts.Token);
                    await ConnectAsync(connectLink.Token);

                    // A connect (incl. GetReadyAsync) re-evaluates signal bindings, so a live config
                    // update republishes the full retained snapshot over this connection.
                    Interlocked.CompareExchange(ref _writeResync, "first_session", null);
                    WakeWrites(); // a freshly-restored deferred snapshot must go out now, not at the next cycle
                    // Backoff restarts only after a successful connect. A fault inside the main
                    // loop then starts its retry ladder at the first step.
                    _backoffIndex = 0;
                    Status = WorkerStatus.Connected;
                    LastError = null;
                    _logger.LogInformation("[{Worker}] Connected — main loop begin", WorkerName);

                    while (!iterationToken.IsCancellationRequested)
                    {
                        // A planned-stop handover drains this worker while the replacement is already
                        // active on the device (#129c): ProcessAsync must not touch external adapters
                        // while the close/settle step holds this gate, or device reads would attribute
                        // one machine's sockets/sessions to the other and stale outbound writes could
                        // land after the replacement became READY.
                        await _processGate.WaitAsync(iterationToken).ConfigureAwait(false);
                        try
                        {
                            ProcessWriteResync();
                            await ProcessAsync(iterationToken).ConfigureAwait(false);
                        }
                        finally
                        {
                            _processGate.Release();
                        }
                    }
                }
                catch (WorkerConfigurationException cfg)
                {
                    // The config is structurally wrong (e.g. invalid TwinCAT NetId) — retrying can never
                    // succeed, so report it as a config error and park the worker until an operator
                    // restart or the host stop instead of spinning the backoff ladder (#219).
                    MarkConfigurationError(cfg.Message);
                    _logger.LogError("[{Worker}] Configuration error — not retrying: {Error}", WorkerName, cfg.Message);
                    await SafeDisconnect();
                    try
                    {
                        // The worker parks until iterationToken is cancelled, either by
                        // RequestRestart or by the host stop. A restart then loops back and tries
                        // to connect again.
                        await Task.Delay(Timeout.Infinite, iterationToken);
                    }
                    catch (OperationCanceledException)
                    {
                    }
                    if (stoppingToken.IsCancellationRequested)
                        break;
                }
                catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
                {
                    break;
                }
                catch (Exception fault)
                {
                    // An operator restart cancels the iteration, and the cancellation lands here.
                    // The worker skips the backoff and Error status, and the next iteration resets
                    // the backoff index. The finally block still disconnects first.
                    if (Volatile.Read(ref _restartRequested) != 0)
                        continue;
                    var backoffMs = BuildBackoffMs();
                    var backoffIdx = Math.Min(_backoffIndex, backoffMs.Length - 1);
                    var backoff = backoffMs[backoffIdx];
                    Status = WorkerStatus.Error;
                    LastError = fault is OperationCanceledException
                        ? "Connect timed out after " + ConnectTimeout.TotalSeconds.ToString(System.Globalization.CultureInfo.InvariantCulture) + " s — is the PLC reachable?"
                        : fault.Message;
                    _logger.LogWarning(fault, "[{Worker}] Connection error — retrying in {Backoff} ms (inner backoff). Fix issue and use Restart-Now to retry instantly.", WorkerName, backoff);
                    // The increment is not capped, but the Math.Min above keeps the lookup on the
                    // last, longest step.
                    _backoffIndex++;
                    try
                    {
                        await Task.Delay(TimeSpan.FromMilliseconds(backoff), LifecycleClock, iterationToken);
                    }
                    catch (OperationCanceledException)
                    {
                        // A restart during the delay ends the wait early and loops straight into
                        // the next attempt. Only a host stop leaves the loop.
                        if (stoppingToken.IsCancellationRequested)
                            break;
                    }
                }
            }
            finally
            {
                // New attempt must start from a clean client, regardless of whether the previous iteration
                // faulted during connect, during process, or was cancelled by an operator restart.
                await SafeDisconnect();
                lock (_restartGate)
                {
                    // Clearing before Dispose keeps RequestRestart from picking up a source that
                    // is about to be disposed. A source read just before this is covered by its
                    // ObjectDisposedException catch.
                    Volatile.Write(ref _workerCts, null);
                }
                cts.Dispose();
            }
        }

        Status = WorkerStatus.Stopped;
        _logger.LogInformation("[{Worker}] Stopped", WorkerName);
    }

    public void RequestRestart()
    {
        _logger.LogInformation("[{Worker}] Restart requested (by name pattern)", WorkerName);
        CancellationTokenSource? ctsToCancel;
        lock (_restartGate)
        {
            // The flag is set before Cancel, so the catch that sees the resulting cancellation
            // already finds it and skips the backoff.
            Interlocked.Exchange(ref _restartRequested, 1);
            ctsToCancel = Volatile.Read(ref _workerCts);
        }
        try
        {
            ctsToCancel?.Cancel();
        }
        catch (ObjectDisposedException) { }
    }

    /// <summary>Non-null when the adapter's external teardown did not confirm a release
    /// (closing failed, timed out, or routes survived Stop) — the CURRENTLY-RUNNING
    /// incarnation's verdict only; stale faults from quarantined incarnations never settle
    /// another handover (#240).</summary>
    internal Exception? TeardownError { get; private set; }

    /// <summary>The planned-stop fence (#129c Slice C): after this returns without throwing,
    /// the adapter's external session/sockets/routes are confirmed closed and no further
    /// outbound publication can start. The 5 s abandonment in the orchestrator wraps external
    /// barriers and consults this verdict — BackgroundService.StopAsync alone completes when
    /// ExecuteAsync's ExecuteTask completes, which can precede adapter teardown.</summary>
    internal async Task StopConfirmedAsync(CancellationToken ct)
    {
        HoldWrites("worker stop"); // §10.2: external sessions close even if the owner skips the release
        // Reset so that only the teardown of this stop decides the verdict, not a disconnect
        // failure from an earlier retry.
        TeardownError = null;
        await StopAsync(ct).ConfigureAwait(false);
        // StopAsync triggers ExecuteAsync's cancellation, which ends data-update/cycle callbacks;
        // this waits out one already inside bounded store work before adapter disconnect.
        await ExternalWritesIdle().WaitAsync(ct).ConfigureAwait(false);
        // StopAsync returning while ExecuteTask is still running means ct expired before the loop
        // ended, and the stop is not confirmed.
        if (ExecuteTask is { IsCompleted: false })
            throw new TimeoutException("worker loop did not end with the host stop");
        if (ExecuteTask is { IsFaulted: true })
            throw new InvalidOperationException("worker loop faulted during stop", ExecuteTask.Exception);
        if (TeardownError is not null)
            throw new InvalidOperationException("external teardown did not confirm", TeardownError);
    }

    /// <summary>Guards the worker's epilogue: a teardown that throws inside the cancelled
    /// linked source — a varbind delete or SDK Close that outlasts the host's stop budget,
    /// whose exception would otherwise escape ExecuteAsync and make the host skip adapter
    /// cleanup — surfaces through StopConfirmedAsync instead (Slice C).</summary>
    private async Task SafeDisconnect()
    {
        try
        {
            await DisconnectAsync();
        }
        catch (Exception ex)
        {
            TeardownError = ex;
            _logger.LogWarning(ex, "[{Worker}] Disconnect failed", WorkerName);
        }
    }

    private sealed class WriteOperation(WorkerBase owner) : IDisposable
    {
        private WorkerBase? _owner = owner;

        public void Dispose()
        {
            // The exchange makes Dispose idempotent: a second Dispose finds null and cannot
            // decrement the shared count twice or drive it negative.
            var owner = Interlocked.Exchange(ref _owner, null);
            if (owner is null)
                return;
            lock (owner._writeGate)
            {
                // The last write to finish completes the idle task that QuiesceWritesAsync and
                // StopConfirmedAsync await. The count and the source change under the same lock as
                // BeginWriteOperation, so a new write cannot slip in between the decrement and the
                // completion.
                if (--owner._externalWriteCount == 0)
                    owner._externalWritesIdle?.TrySetResult();
            }
        }
    }
}

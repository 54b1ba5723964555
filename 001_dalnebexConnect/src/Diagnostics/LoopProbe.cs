using System.Linq;
using Microsoft.Extensions.Logging;
using dalnebex.Connect.Config;
using dalnebex.Connect.Workers;

namespace dalnebex.Connect.Diagnostics;

using dalnebex.Connect.Core;

// Loop-latency measurement: runs N controlled edges over a user-selected pair
// of bool signals. The probe toggles Out, the connected viewer answers on In,
// and the round-trip latencies are reported together with any abort reason.
//
// Sequence per sample: set Out to the next target value, then wait for the
// viewer to write the same value to In. Each wait is bounded by the timeout;
// a timed-out edge is counted and followed by a resync, and a failed resync
// aborts the run.
//
// The run aborts when Out or In is removed, renamed or cleared, when the
// answering viewer session disconnects, or when an interface owning one of
// the signals is no longer connected. On every exit path Out is restored to
// its initial value, the viewers are notified and the final status is
// published.
public sealed class LoopProbe : IDisposable
{
    /// <summary>
    /// Origin of the probe's own writes to Out; answers count only when they carry the viewer's
    /// origin.
    /// </summary>
    public const string WriterOrigin = "loop-probe";
    public const int DefaultSamples = 200;
    public const int DefaultPauseMs = 100;
    public const int DefaultTimeoutMs = 2000;
    /// <summary>
    /// Validate enforces these bounds inclusively, so 10 and 5000 samples both pass.
    /// </summary>
    public const int MinSamples = 10;
    public const int MaxSamples = 5000;
    public const int MinPauseMs = 0;
    public const int MaxPauseMs = 5000;
    public const int MinTimeoutMs = 100;
    public const int MaxTimeoutMs = 60000;

    private readonly SignalStore _store;
    // Read on every evaluation so project changes are picked up.
    private readonly Func<IEnumerable<SignalMapping>> _mappings;
    // Session of the current lease owner, null when nobody holds the lease.
    private readonly Func<string?> _leaseOwner;
    // Sessions that currently have an open WebSocket.
    private readonly Func<IReadOnlyCollection<string>> _sessions;
    // Status broadcast to every connected viewer.
    private readonly Func<LoopProbeMessage, CancellationToken, Task> _send;
    // Whether a worker is still connected.
    private readonly Func<string, bool> _interfaceConnected;
    private readonly TimeProvider _time;
    private readonly ILogger<LoopProbe> _logger;

    public LoopProbe(
        SignalStore store,
        ConfigStore configStore,
        WebSocketBridge bridge,
        WebViewerBridge viewerBridge,
        WorkerManager workers,
        ILogger<LoopProbe> logger)
        : this(
            store,
            () => configStore.Config.Mappings,
            () =>
            {
                var lease = configStore.DocumentLease.Current;
                // Normalized before SelectViewer compares it with the connected session ids.
                return lease is null ? null : WebSocketBridge.NormalizeSessionId(lease.OwnerSession);
            },
            bridge.ConnectedSessionIds,
            TimeProvider.System,
            logger,
            viewerBridge.BroadcastAsync,
            // An unknown worker counts as not connected.
            id => workers.GetWorker(id)?.Status == WorkerStatus.Connected)
    {
    }

    // Test seam: mappings/leaseOwner/sessions are supplied directly instead of
    // being read from the live ConfigStore.
    internal LoopProbe(
        SignalStore store,
        Func<IEnumerable<SignalMapping>> mappings,
        Func<string?> leaseOwner,
        Func<IReadOnlyCollection<string>> sessions,
        TimeProvider time,
        ILogger<LoopProbe> logger,
        Func<LoopProbeMessage, CancellationToken, Task>? send = null,
        Func<string, bool>? interfaceConnected = null)
    {
        _store = store;
        _mappings = mappings;
        _leaseOwner = leaseOwner;
        _sessions = sessions;
        // Defaults: nothing is broadcast and every interface counts as connected, so the watchdog
        // then only watches the session.
        _send = send ?? ((_, _) => Task.CompletedTask);
        _interfaceConnected = interfaceConnected ?? (_ => true);
        _time = time;
        _logger = logger;
    }

    private readonly object _gate = new();
    private readonly CancellationTokenSource _shutdown = new();

    /// <summary>
    /// Guarded by _gate and always replaced as a whole record.
    /// </summary>
    private LoopProbeStatus _status = Idle();
    private Task? _run;
    /// <summary>
    /// Volatile because the run task writes these while other threads read them through Phase and
    /// ProbeIndex.
    /// </summary>
    private volatile int _probeIndex = -1;
    private volatile RunPhase _phase;

    // One run at a time.
    private sealed class Run
    {
        /// <summary>
        /// Sent with every notice and published as ProbeId, so each run has its own id.
        /// </summary>
        public string Id { get; } = Guid.NewGuid().ToString("D");
        public string Out { get; }
        public string In { get; }
        public int Samples { get; }
        public int PauseMs { get; }
        public int TimeoutMs { get; }
        public bool InitialOut { get; }
        // Ids of the interfaces that own the pair's signals at start; the
        // watchdog aborts the run when one of them is no longer connected.
        public string[] InterfaceIds { get; set; } = Array.Empty<string>();
        // Session of the viewer that answers the probe; the watchdog aborts
        // the run when this session is gone.
        public string Session { get; }
        public string ViewerOrigin { get; }
        // Synchronization for Lost/AbortReason/ViewerIn/Resynced: they are
        // shared between the run task and store-callback threads.
        public readonly object Sync = new();
        /// <summary>
        /// Linked into the run's token in ExecuteAsync; cancelling it ends the run through
        /// OperationCanceledException.
        /// </summary>
        public readonly CancellationTokenSource Abort = new();
        // A signal of the pair was lost mid-run; Out is not restored then.
        public bool Lost;
        public string? AbortReason;
        // Last viewer value on In and the arrival signal the resync waits
        // for; all under Sync.
        public bool? ViewerIn;
        public TaskCompletionSource? Resynced;
        /// <summary>
        /// Only meaningful while Resynced is set.
        /// </summary>
        public bool ResyncExpected;
        public TimeSpan Timeout => TimeSpan.FromMilliseconds(TimeoutMs);

        public Run(string @out, string @in, int samples, int pauseMs, int timeoutMs, bool initialOut, string session)
        {
            Out = @out;
            In = @in;
            Samples = samples;
            PauseMs = pauseMs;
            TimeoutMs = timeoutMs;
            InitialOut = initialOut;
            Session = session;
            ViewerOrigin = WebSocketBridge.ViewerOriginPrefix + session;
        }
    }

    public LoopProbeStatus Status
    {
        get
        {
            lock (_gate)
            {
                return _status;
            }
        }
    }

    // What the loop is doing right now, and which probe it is in (-1 before
    // the first one).
    internal RunPhase Phase => _phase;

    internal int ProbeIndex => _probeIndex;

    // The running task, or a completed one when idle — awaiting it is how
    // tests wait for a run without polling status.
    internal Task RunTask
    {
        get
        {
            lock (_gate)
            {
                return _run ?? Task.CompletedTask;
            }
        }
    }

    public LoopProbeStartResult Start(LoopProbeRequest request)
    {
        // Validation reads no shared state, so it runs before the lock.
        var validation = Validate(request);
        if (validation is not null)
        {
            return new LoopProbeStartResult(false, Ref.LoopProbe_CheckedBeforeStart, validation);
        }

        var outName = request.OutSignal.Trim();
        var inName = request.InSignal.Trim();

        lock (_gate)
        {
            // The check and the new status happen under _gate, so two concurrent Starts cannot
            // both get a run.
            if (_status.State == Ref.LoopProbe_Running)
            {
                return new LoopProbeStartResult(false, Ref.LoopProbe_AlreadyRunning, Ref.LoopProbe_AR_s2);
            }

            var check = CheckPair(outName, inName);
            if (check is not null)
            {
                return check;
            }

            // Exactly one viewer answers.
            var (session, viewerError) = SelectViewer();
            if (viewerError is not null)
            {
                return viewerError;
            }

            // Captured here so Out can be restored when the run ends.
            var initialOut = _store.GetBool(outName);
            _status = new LoopProbeStatus(
                Ref.LoopProbe_Running, Reason: null,
                outName, inName, request.Samples,
                Completed: 0, Samples: 0, Timeouts: 0,
                MeanMs: null, MinMs: null, MaxMs: null, P95Ms: null,
                StartedUtc: _time.GetUtcNow(), FinishedUtc: null, ProbeId: null);
            // Reset together with the status so Phase and ProbeIndex do not show the previous run.
            _probeIndex = -1;
            _phase = RunPhase.Idle;
            var run = new Run(outName, inName, request.Samples, request.PauseMs, request.TimeoutMs, initialOut, session!)
            {
                InterfaceIds = _store.SignalOwners(outName).Concat(_store.SignalOwners(inName)).Distinct().ToArray()
            };
            _status = _status with { ProbeId = run.Id };
            // Status is already Running before the task starts, so a Status read right after Start
            // never sees the old state.
            _run = Task.Run(() => ExecuteAsync(run, _shutdown.Token));
        }

        _logger.LogInformation(Ref.LoopProbe_Started, outName, inName, request.Samples);
        return new LoopProbeStartResult(true, null, null);
    }

    // The lease owner answers if it is still connected; without a lease
    // exactly one open session is required.
    private (string? Session, LoopProbeStartResult? Error) SelectViewer()
    {
        // Each source is read once, so both checks work on the same snapshot.
        var sessions = _sessions();
        var owner = _leaseOwner();
        if (owner is not null)
        {
            return sessions.Contains(owner)
                ? (owner, null)
                : (null, new LoopProbeStartResult(false, Ref.LoopProbe_NoViewer, Ref.LoopProbe_NV_s2));
        }
        return sessions.Count switch
        {
            0 => (null, new LoopProbeStartResult(false, Ref.LoopProbe_NoViewer, Ref.LoopProbe_NV_s3)),
            > 1 => (null, new LoopProbeStartResult(false, Ref.LoopProbe_MultipleViewers, $"{sessions.Count} viewers are connected and no lease is held; close the probe in all viewers but one")),
            _ => (sessions.First(), null)
        };
    }

    public void Dispose()
    {
        _shutdown.Cancel();
        try
        {
            // The wait is bounded so Dispose cannot block indefinitely; Wait reports a faulted
            // task as an exception, which is dropped below.
            RunTask.Wait(TimeSpan.FromSeconds(5));
        }
        catch
        {
            // Task faults are reported through the status message already.
        }
        _shutdown.Dispose();
    }

    private static string? Validate(LoopProbeRequest r)
    {
        if (string.IsNullOrWhiteSpace(r.OutSignal))
        {
            return Ref.LoopProbe_SpecifyOutput;
        }
        if (string.IsNullOrWhiteSpace(r.InSignal))
        {
            return Ref.LoopProbe_SpecifyInput;
        }
        if (string.Equals(r.OutSignal.Trim(), r.InSignal.Trim(), StringComparison.Ordinal))
        {
            return Ref.LoopProbe_SameSignal;
        }
        if (r.Samples is < MinSamples or > MaxSamples)
        {
            return $"{Ref.LoopProbe_SampleRangeLabel}{MinSamples} and {MaxSamples} ms";
        }
        if (r.PauseMs is < MinPauseMs or > MaxPauseMs)
        {
            return $"{Ref.LoopProbe_PauseRangeLabel}{MinPauseMs} and {MaxPauseMs} ms";
        }
        if (r.TimeoutMs is < MinTimeoutMs or > MaxTimeoutMs)
        {
            return $"{Ref.LoopProbe_TimeoutRangeLabel}{MinTimeoutMs} and {MaxTimeoutMs} ms";
        }
        return null;
    }

    private LoopProbeStartResult? CheckPair(string outName, string inName)
    {
        // Both signals must be known before the run starts.
        foreach (var name in new[] { outName, inName })
        {
            if (!_store.IsRegistered(name))
            {
                return new LoopProbeStartResult(false, Ref.LoopProbe_SignalUnknown, Ref.LoopProbe_LoopSignal + name + Ref.LoopProbe_UnknownToGateway);
            }
        }
        // Type and role first, then forcing and mappings: Set would throw on
        // a non-bool and Forced would silently win over the viewer's value.
        var outType = _store.GetType(outName) ?? Ref.LoopProbe_Ex;
        var inType = _store.GetType(inName) ?? Ref.LoopProbe_Ex;
        // Example: PLCOutputBool passes as Out and PLCInputBool as In.
        if (!IsBool(outType))
        {
            return new LoopProbeStartResult(false, Ref.LoopProbe_NotBool, $"{Ref.LoopProbe_LoopSignal}{outName}{Ref.LoopProbe_TypeSuffix}{outType}{Ref.LoopProbe_BoolRequirement}");
        }
        if (!IsBool(inType))
        {
            return new LoopProbeStartResult(false, Ref.LoopProbe_NotBool, $"{Ref.LoopProbe_LoopSignal}{inName}{Ref.LoopProbe_TypeSuffix}{inType}{Ref.LoopProbe_BoolRequirement}");
        }
        if (!outType.StartsWith(Ref.LoopProbe_associated_with, StringComparison.OrdinalIgnoreCase))
        {
            return new LoopProbeStartResult(false, Ref.LoopProbe_InvalidRole, $"{Ref.LoopProbe_RoleRequirementPrefix}{outName}{Ref.LoopProbe_RoleRequirementOut}{outType}{Ref.LoopProbe_RoleRequirementSuffix}");
        }
        if (!inType.StartsWith(Ref.LoopProbe_bb, StringComparison.OrdinalIgnoreCase))
        {
            return new LoopProbeStartResult(false, Ref.LoopProbe_InvalidRole, $"{Ref.LoopProbe_RoleRequirementInPrefix}{inName}{Ref.LoopProbe_RoleRequirementIn}{inType}{Ref.LoopProbe_RoleRequirementSuffix}");
        }
        foreach (var name in new[] { outName, inName })
        {
            if (_store.IsForced(name))
            {
                return new LoopProbeStartResult(false, Ref.LoopProbe_Forced, Ref.LoopProbe_LoopSignal + name + Ref.LoopProbe_IsForced);
            }
        }
        // An enabled mapping writing In would fight the viewer's answers.
        foreach (var mapping in _mappings())
        {
            // Only enabled mappings count, and the destination must equal In exactly, case
            // included.
            if (mapping.Enabled && string.Equals(mapping.DestSignal, inName, StringComparison.Ordinal))
            {
                return new LoopProbeStartResult(false, Ref.LoopProbe_MappedOut, $"{Ref.LoopProbe_InputSignal}{inName}{Ref.LoopProbe_MappedOutMid}{mapping.SourceSignal}{Ref.LoopProbe_MappedOutSuffix}");
            }
        }
        return null;
    }

    private static bool IsBool(string type) => type.EndsWith(Ref.LoopProbe_VF, StringComparison.OrdinalIgnoreCase);

    private async Task ExecuteAsync(Run run, CancellationToken shutdown)
    {
        var samples = new List<double>(run.Samples);
        var timeouts = 0;
        string? abortReason = null;
        // The first edge flips this, so with InitialOut false the edges go true, false, true, and
        // so on.
        var target = run.InitialOut;

        using var linked = CancellationTokenSource.CreateLinkedTokenSource(shutdown, run.Abort.Token);
        var ct = linked.Token;
        // Store hooks may fire on other threads; they only mark the run and cancel it.
        Action<string> onRemoved = name =>
        {
            if (name == run.Out || name == run.In)
            {
                LoseSignal(run, name);
            }
        };
        // A renamed signal counts as lost as well.
        Action<string, string> onRenamed = (oldName, _) =>
        {
            if (oldName == run.Out || oldName == run.In)
            {
                LoseSignal(run, oldName);
            }
        };
        // A cleared store loses the pair as a whole.
        Action onCleared = () => LoseSignal(run, run.Out);
        _store.Removed += onRemoved;
        _store.Renamed += onRenamed;
        _store.Cleared += onCleared;

        // Kept for the whole run so ViewerIn always holds the viewer's latest value on In.
        var unsubscribeViewer = _store.SubscribeWithOrigin(run.In, (value, origin) => OnViewerInput(run, value, origin));

        // Aborts the run when one of its link partners is gone. It uses a
        // child CTS of ct so the finally block can stop it — and await it —
        // the moment the run ends for any reason, before the final status is
        // published.
        using var watchStop = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // Started before the lock notice, so losing a viewer or interface during the send already
        // aborts the run.
        var watch = WatchSessionAsync(run, watchStop.Token);
        try
        {
            await NotifyAsync(run, Ref.LoopProbe_CtmKey, ct);
            // Catches a cancellation that arrived while the notice was being sent.
            ct.ThrowIfCancellationRequested();

            // Known start state: In must match Out before the first edge,
            // otherwise the run aborts instead of measuring from a wrong bit.
            _phase = RunPhase.Busy;
            // Unlike a probe, this wait accepts a matching value on In from any writer.
            if (!await WaitForInputAsync(run, target, RunPhase.Sync, ct))
            {
                abortReason = Ref.LoopProbe_SyncIgnored;
                return;
            }

            for (var i = 0; i < run.Samples; i++)
            {
                ct.ThrowIfCancellationRequested();
                _phase = RunPhase.Busy;
                _probeIndex = i;
                target = !target;
                // The answering session must still be connected before each
                // probe.
                if (!_sessions().Contains(run.Session))
                {
                    AbortRun(run, Ref.LoopProbe_OwnerDisconnected);
                    // AbortRun cancels run.Abort, which is linked into ct, so this throws and the
                    // catch below picks up the reason.
                    ct.ThrowIfCancellationRequested();
                }
                var elapsedMs = await ProbeAsync(run, target, ct);
                if (elapsedMs is { } ms)
                {
                    samples.Add(ms);
                }
                else
                {
                    timeouts++;
                }
                // Published after every edge so viewers see progress; Completed counts both
                // answered and timed-out edges.
                Publish(run, samples, timeouts, Ref.LoopProbe_Running, reason: null);

                // A timed-out edge may still be answered late; wait until the
                // viewer reaches this target before the next edge.
                if (elapsedMs is null && !await ResyncAsync(run, target, ct))
                {
                    abortReason = Ref.LoopProbe_SyncIgnored;
                    return;
                }

                // No pause after the last edge, so the run ends right after it.
                if (run.PauseMs > 0 && i < run.Samples - 1)
                {
                    var pause = Task.Delay(TimeSpan.FromMilliseconds(run.PauseMs), _time, ct);
                    // Phase changes only after the delay exists, so an observer of Pause knows its
                    // timer is already registered with _time.
                    _phase = RunPhase.Pause;
                    await pause;
                }
            }
        }
        catch (OperationCanceledException)
        {
            lock (run.Sync)
            {
                // A reason set by a hook or the watchdog wins; otherwise the cancellation came
                // from host shutdown.
                abortReason = run.AbortReason ?? Ref.LoopProbe_Cancelled;
            }
        }
        catch (Exception e)
        {
            abortReason = Ref.LoopProbe_LoopProbeFailed + e.Message;
            _logger.LogWarning(e, Ref.LoopProbe_LoopProbeAborted);
        }
        finally
        {
            _phase = RunPhase.Idle;
            // The watchdog is stopped and awaited first, so it cannot abort the run after the
            // final status is out.
            watchStop.Cancel();
            try { await watch; } catch { /* host shutdown */ }
            _store.Removed -= onRemoved;
            _store.Renamed -= onRenamed;
            _store.Cleared -= onCleared;
            unsubscribeViewer();
            lock (run.Sync)
            {
                // A reason recorded by a hook or the watchdog after the loop ended still marks the
                // run aborted, unless a reason is already set.
                abortReason ??= run.AbortReason;
            }
            // Best-effort restore of Out: a failure must not skip the
            // remaining cleanup steps.
            try
            {
                lock (run.Sync)
                {
                    // Out is not restored when the pair was lost or Out no longer reads as bool.
                    if (!run.Lost && _store.Get(run.Out) is bool)
                    {
                        _store.Set(run.Out, run.InitialOut, WriterOrigin);
                    }
                }
            }
            catch (Exception e)
            {
                _logger.LogWarning(e, Ref.LoopProbe_RestoreFailed, run.Out);
            }
            // Best-effort unlock: a failed send must not skip the final
            // status, which would leave every viewer on Running forever.
            try
            {
                // CancellationToken.None, so the unlock is sent even when shutdown cancelled the
                // run.
                await NotifyAsync(run, Ref.LoopProbe_ViewerCtmOff, CancellationToken.None);
            }
            catch (Exception e)
            {
                _logger.LogWarning(e, Ref.LoopProbe_UnlockFailed);
            }
            Publish(run, samples, timeouts,
                abortReason is null ? Ref.LoopProbe_Ocj : Ref.LoopProbe_Aborted,
                abortReason, finished: true);
            _logger.LogInformation(Ref.LoopProbe_LoopProbeFinished,
                abortReason is null ? Ref.LoopProbe_Ocj : Ref.LoopProbe_Aborted,
                samples.Count,
                timeouts,
                abortReason is null ? Ref.LoopProbe_Ex : Ref.LoopProbe_AbortedReason + abortReason + Ref.LoopProbe_Eq);
        }
    }

    // Sets Out to the target, then waits for the viewer to write the same
    // value to In. Null means no answer arrived within the timeout.
    private async Task<double?> ProbeAsync(Run run, bool target, CancellationToken ct)
    {
        // RunContinuationsAsynchronously keeps the awaiting loop from running inline inside the
        // store callback that completes it.
        var answer = new TaskCompletionSource<long>(TaskCreationOptions.RunContinuationsAsynchronously);
        var active = false;

        // Only the answering viewer's writes count.
        var unsubscribe = _store.SubscribeWithOrigin(run.In, (value, origin) =>
        {
            if (value is not bool b || b != target || !string.Equals(origin, run.ViewerOrigin, StringComparison.Ordinal))
            {
                return;
            }
            // Arrival instant, taken inside the change callback under the run
            // lock, so it is always after the Out write.
            long arrival;
            lock (run.Sync)
            {
                // The subscription exists before Out is written; until active is set, a matching
                // write belongs to an earlier state and is ignored.
                if (!active)
                {
                    return;
                }
                // Taken under the same lock as start and the Out write, so arrival is never
                // earlier than start.
                arrival = _time.GetTimestamp();
            }
            answer.TrySetResult(arrival);
        });

        try
        {
            long start;
            lock (run.Sync)
            {
                // A lost or no longer readable Out ends the run instead of
                // waiting for an answer that can never come.
                if (run.Lost || _store.Get(run.Out) is not bool)
                {
                    MarkLost(run, run.Out);
                    throw new OperationCanceledException();
                }
                active = true;
                // A viewer edge from before this probe is not an answer to it.
                run.ViewerIn = null;
                start = _time.GetTimestamp();
                // Written while holding Sync, so a callback on another thread cannot take its
                // arrival stamp between start and this write.
                _store.Set(run.Out, target, WriterOrigin);
            }

            try
            {
                _phase = RunPhase.AwaitAnswer;
                // A timeout throws TimeoutException, mapped to null; cancellation passes through
                // as OperationCanceledException.
                var arrival = await answer.Task.WaitAsync(run.Timeout, _time, ct);
                return _time.GetElapsedTime(start, arrival).TotalMilliseconds;
            }
            catch (TimeoutException)
            {
                return null;
            }
        }
        finally
        {
            unsubscribe();
        }
    }

    // Every viewer edge records where the viewer stands; a resync can then
    // ask "is the state already mine" instead of waiting blind.
    private void OnViewerInput(Run run, object? value, string origin)
    {
        if (value is not bool b || !string.Equals(origin, run.ViewerOrigin, StringComparison.Ordinal))
        {
            return;
        }
        TaskCompletionSource? resynced = null;
        lock (run.Sync)
        {
            run.ViewerIn = b;
            // Completes a pending resync only for the value it waits for; other edges just update
            // ViewerIn.
            if (run.Resynced is not null && run.ResyncExpected == b)
            {
                resynced = run.Resynced;
                run.Resynced = null;
            }
        }
        // Completed outside the lock.
        resynced?.TrySetResult();
    }

    // Called after a timed-out edge: waits until the viewer reports the
    // probe's target on In before the measurement continues. False means the
    // viewer did not get there within the timeout.
    private async Task<bool> ResyncAsync(Run run, bool expected, CancellationToken ct)
    {
        var resynced = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        lock (run.Sync)
        {
            // A late answer may already have arrived since the timeout.
            if (run.ViewerIn == expected)
            {
                return true;
            }
            run.ResyncExpected = expected;
            run.Resynced = resynced;
        }
        try
        {
            var arrived = resynced.Task.WaitAsync(run.Timeout, _time, ct);
            // Same order as for Pause: the timeout timer exists before Resync becomes visible.
            _phase = RunPhase.Resync;
            await arrived;
            return true;
        }
        catch (TimeoutException)
        {
            return false;
        }
        finally
        {
            lock (run.Sync)
            {
                // Clears only its own source; OnViewerInput may already have cleared it.
                if (ReferenceEquals(run.Resynced, resynced))
                {
                    run.Resynced = null;
                }
            }
        }
    }

    // Waits until In delivers the wanted value; the check up front catches
    // In already being at the wanted value, since the subscription only
    // reports changes.
    private async Task<bool> WaitForInputAsync(Run run, bool expected, RunPhase phase, CancellationToken ct)
    {
        var matched = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        var unsubscribe = _store.Subscribe(run.In, value =>
        {
            if (value is bool b && b == expected)
            {
                matched.TrySetResult();
            }
        });
        try
        {
            // Read after subscribing, so a change between the read and the subscription is not
            // missed.
            if (_store.GetBool(run.In) == expected)
            {
                return true;
            }
            try
            {
                var reached = matched.Task.WaitAsync(run.Timeout, _time, ct);
                _phase = phase;
                await reached;
                return true;
            }
            catch (TimeoutException)
            {
                return false;
            }
        }
        finally
        {
            unsubscribe();
        }
    }

    // Polls the interface connections and the answering session while a run
    // is active and aborts it when a link partner is gone.
    private async Task WatchSessionAsync(Run run, CancellationToken ct)
    {
        try
        {
            while (true)
            {
                // The reason names the first disconnected interface.
                var disconnected = run.InterfaceIds.FirstOrDefault(id => !_interfaceConnected(id));
                if (disconnected is not null)
                {
                    AbortRun(run, Ref.LoopProbe_InterfaceDisconnectedPrefix + disconnected);
                    return;
                }
                if (!_sessions().Contains(run.Session))
                {
                    AbortRun(run, Ref.LoopProbe_OwnerDisconnected);
                    return;
                }
                await Task.Delay(SessionWatchPeriod, _time, ct);
            }
        }
        catch (OperationCanceledException)
        {
        }
    }

    private Task NotifyAsync(Run run, string state, CancellationToken ct) =>
        _send(new LoopProbeMessage(nameof(LoopProbeMessage), state, run.Out, run.In, run.Id), ct);

    private static void MarkLost(Run run, string name)
    {
        lock (run.Sync)
        {
            run.Lost = true;
            // ??= keeps the first reason when several hooks fire.
            run.AbortReason ??= Ref.LoopProbe_SignalRemoved + name;
        }
    }

    private static void LoseSignal(Run run, string name)
    {
        MarkLost(run, name);
        CancelRun(run);
    }

    private static void AbortRun(Run run, string reason)
    {
        lock (run.Sync)
        {
            run.AbortReason ??= reason;
        }
        CancelRun(run);
    }

    private static void CancelRun(Run run)
    {
        try
        {
            run.Abort.Cancel();
        }
        catch (ObjectDisposedException)
        {
            // The run CTS was already disposed while a late hook fired.
        }
    }

    private void Publish(Run run, List<double> samples, int timeouts, string state, string? reason, bool finished = false)
    {
        double? mean = null, min = null, max = null, p95 = null;
        if (samples.Count > 0)
        {
            // Sorts a copy, so the run's list keeps arrival order.
            var sorted = samples.ToArray();
            Array.Sort(sorted);
            mean = sorted.Average();
            min = sorted[0];
            max = sorted[^1];
            // Nearest-rank 95th percentile: 200 samples give index 189; 10 samples give index 9,
            // the maximum.
            p95 = sorted[Math.Max(0, (int)Math.Ceiling(0.95 * sorted.Length) - 1)];
        }
        lock (_gate)
        {
            // Only the final publish sets FinishedUtc; progress updates leave it null.
            _status = _status with
            {
                State = state,
                Reason = reason,
                Completed = samples.Count + timeouts,
                Samples = samples.Count,
                Timeouts = timeouts,
                MeanMs = mean,
                MinMs = min,
                MaxMs = max,
                P95Ms = p95,
                FinishedUtc = finished ? _time.GetUtcNow() : null
            };
        }
    }

    // How often the watchdog re-checks the sessions and connections.
    internal static readonly TimeSpan SessionWatchPeriod = TimeSpan.FromMilliseconds(50);

    private static LoopProbeStatus Idle() =>
        new(Ref.LoopProbe_Hn, Reason: null, OutSignal: null, InSignal: null,
            Requested: 0, Completed: 0, Samples: 0, Timeouts: 0,
            MeanMs: null, MinMs: null, MaxMs: null, P95Ms: null,
            StartedUtc: null, FinishedUtc: null, ProbeId: null);

    // What the run is currently doing or waiting for.
    internal enum RunPhase
    {
        Idle,
        Busy,
        Sync,
        AwaitAnswer,
        Pause,
        Resync
    }
}

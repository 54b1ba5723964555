/*
 * Bridges a robot cell's REST and WebSocket interfaces to the shared SignalStore. ConnectAsync
 * checks the settings, resolves the motion group and controller, checks the configured IOs against
 * the controller, then opens a state stream and an IO stream. Background receive loops fill
 * lock-guarded joint buffers and a concurrent IO inbox. Each ProcessAsync cycle drains those into
 * a per-cycle batch, sends pending application writes when the write gate is open, handles
 * run/stop triggers, collects a finished program's outcome, and publishes the batch with one
 * SetMany. DisconnectAsync cancels and closes the streams, reports a running program as failed and
 * resets per-connection state, while runtime issues are kept across reconnects.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.Net.WebSockets;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using dalnebex.Connect.Api;
using dalnebex.Connect.Config;
using dalnebex.Connect.Core;
using dalnebex.Connect.Workers;

namespace dalnebex.Connect.Protocols.WandelbotsNova;

/// <summary>
/// Connects to a Wandelbots NOVA cell through Nova REST and WebSocket APIs. Per cycle: publish joint/I/O
/// snapshots, flush write-gated I/O values, and handle program triggers.
/// </summary>
public sealed partial class WandelbotsNovaWorker : WorkerBase, IDiscoveryCapable
{
    /// <summary>
    /// Time budget in milliseconds that DisconnectAsync gives each socket close; the state and IO
    /// sockets each get their own budget.
    /// </summary>
    private const int CloseTimeoutMs = 1000;
    /// <summary>
    /// Size of the reusable chunk buffer given to each receive loop; the per-message size limit is
    /// the separate MaxMessageBytes setting.
    /// </summary>
    private const int ReceiveBufferSize = 16 * 1024;

    private readonly InterfaceConfig _config;
    private readonly SignalStore _store;
    private readonly ILogger<WandelbotsNovaWorker> _logger;
    /// <summary>
    /// Created lazily on the first connect and reused by later reconnects and by DiscoverAsync;
    /// disposed only in StopAsync.
    /// </summary>
    private NovaClient? _client;
    /// <summary>
    /// Controller id for IO calls: the configured Controller when set, otherwise the controller
    /// reported for the motion group.
    /// </summary>
    private string? _controller;
    /// <summary>
    /// Set on the first connect and never cleared, so StartProgramOnConnect applies to one connect
    /// per worker lifetime.
    /// </summary>
    private bool _startedOnce;
    /// <summary>
    /// One-shot request consumed by the next HandleProgramAsync cycle.
    /// </summary>
    private bool _startOnConnect;
    /// <summary>
    /// Incremented on every successful connect and passed to _loop, so the loop's done/restart
    /// state is tied to the current connection.
    /// </summary>
    private int _connectionGeneration;

    // Configured signals
    private readonly Dictionary<int, string> _axisSignals = new();

    // controller IO -> (signal, wire type)
    private readonly Dictionary<string, List<(string Signal, string WireType)>> _readIos = new(StringComparer.Ordinal);
    // signal -> (controller IO, wire type)
    private readonly Dictionary<string, (string Io, string WireType)> _writeIos = new(StringComparer.Ordinal);
    private string? _loopSignal;
    /// <summary>
    /// Run and stop commands from the store; HandleProgramAsync drains every pending take in each
    /// cycle.
    /// </summary>
    private CommandTrigger<bool>? _runTrigger;
    private CommandTrigger<bool>? _stopTrigger;
    /// <summary>
    /// When null, all program handling is skipped and StartProgramOnConnect cannot fire.
    /// </summary>
    private CommandFeedback? _feedback;
    private readonly ProgramLoop _loop = new();
    /// <summary>
    /// ValidateIosAsync appends unknown-IO issues here; PublishIssues always reports these together
    /// with the runtime issues.
    /// </summary>
    private List<SignalIssue> _compileIssues = new();

    // Worker-lifetime runtime issues (per-cycle coercion problems, rejected writes); kept across reconnects.
    private readonly Dictionary<string, SignalIssue> _runtimeIssues = new(StringComparer.Ordinal);

    // application → wire writes
    private readonly ConcurrentDictionary<string, object> _pendingWrites = new();
    /// <summary>
    /// Controller IO id mapped to the "value|TypeName" key of the last write the controller
    /// accepted; an unchanged key suppresses a resend. It is cleared on connect, so the first flush
    /// after a reconnect sends every pending value again.
    /// </summary>
    private readonly Dictionary<string, string> _lastSentIo = new(StringComparer.Ordinal);
    /// <summary>
    /// Makes the closed-gate warning appear once per worker lifetime.
    /// </summary>
    private bool _writeGateWarned;

    // joint vector (radians) + version, from the state stream
    private readonly object _jointLock = new();
    /// <summary>
    /// Filled by the state receive loop under _jointLock; room for 12 axes.
    /// </summary>
    private readonly double[] _jointsRad = new double[12];
    /// <summary>
    /// Snapshot copied out under the lock by PublishJoints, so _axisAt can read it without holding
    /// the lock.
    /// </summary>
    private readonly double[] _jointsWork = new double[12];
    private int _jointCount;
    /// <summary>
    /// Incremented on every well-formed state message; PublishJoints publishes only when this
    /// differs from _publishedJointVersion, so an idle stream adds nothing to the batch.
    /// </summary>
    private long _jointVersion;
    private long _publishedJointVersion;
    /// <summary>
    /// Cached per-axis accessor handed to AxisSignals.Publish, so no closure is allocated each
    /// cycle.
    /// </summary>
    private readonly Func<int, float> _axisAt;

    // I/O stream inbox: controller IO id → value (raw JSON scalar)
    private readonly ConcurrentDictionary<string, object> _ioIncoming = new(StringComparer.Ordinal);
    /// <summary>
    /// Nulled in DisconnectAsync before closing; StatusDetails reads it to report the stream state.
    /// </summary>
    private ClientWebSocket? _stateWs;
    private ClientWebSocket? _ioWs;
    /// <summary>
    /// Cancels both receive loops together.
    /// </summary>
    private CancellationTokenSource? _streamCts;
    private Task? _stateTask;
    private Task? _ioTask;

    // Values produced by one cycle, published to the store together
    private readonly Dictionary<string, object> _batch = new(StringComparer.Ordinal);

    // Program runs on its own task: Nova template execution does not return until the program IS done,
    // so awaiting it inside the cycle would freeze I/O publication for an unbounded time.
    private Task<ProgramOutcome>? _programTask;
    private CancellationTokenSource? _programCts;
    /// <summary>
    /// Volatile because StatusDetails and IsProgramRunning may read it from threads other than the
    /// cycle.
    /// </summary>
    private volatile bool _programRunning;
    private long _programStarts;
    private long _programRunsRejected;
    private volatile string? _lastProgramState;
    private volatile string? _lastCommandError;
    /// <summary>
    /// Result of one program run; RunProgramAsync turns every exception into one of these, so
    /// awaiting the task yields an outcome.
    /// </summary>
    private readonly record struct ProgramOutcome(ProgramResultKind Kind, string? State, string? Message);
    private enum ProgramResultKind { Completed, Stopped, Failed, TimedOut }

    // Exposed status / counters
    private long _cycles;
    private volatile int _axisCount;
    private volatile int _outputCount;
    private volatile int _inputCount;
    private long _stateMessages;
    private long _ioMessages;
    private long _invalidMessages;
    private long _oversizedMessages;
    private long _ioWrites;
    /// <summary>
    /// Used as a 0/1 flag through Interlocked.Exchange so that only the first invalid message is
    /// logged, whichever receive loop reports it.
    /// </summary>
    private int _invalidWarned;

    public WandelbotsNovaWorker(InterfaceConfig config, SignalStore store, ILogger<WandelbotsNovaWorker> logger) : base(logger)
    {
        _config = config;
        _store = store;
        _logger = logger;
        // Radians to degrees: for example _jointsWork[i] = π/2 gives 90.0f.
        _axisAt = i => (float)(_jointsWork[i] * (180.0 / Math.PI));
    }

    protected override int ReconnectDelaySec => _config.ReconnectDelaySec;

    // 4x response timeout + 5s
    protected override TimeSpan ConnectTimeout =>
        TimeSpan.FromMilliseconds(4L * Math.Max(50, _config.WandelbotsNova?.ResponseTimeoutMs ?? 5000) + 5000L);

    public override string WorkerName => "NovaWorker_" + _config.Id;
    public string InterfaceId => _config.Id;
    // Wire-write gate: the interface config must allow writes and this worker must hold the write seat.
    internal bool ShouldWriteToPlc => _config.AllowWebToPlc && HasWriteSeat;

    /// <summary>
    /// Lets tests build the signal tables without connecting; missing settings fall back to
    /// defaults.
    /// </summary>
    internal void CompileSignalsForTest() => CompileSignals(_config.WandelbotsNova ?? new WandelbotsNovaSettings());

    internal int PendingWriteCount => _pendingWrites.Count;

    internal bool IsProgramRunning => _programRunning;

    internal long CycleCount => Interlocked.Read(ref _cycles);

    public override object? StatusDetails
    {
        get
        {
            var s = _config.WandelbotsNova;
            if (s == null) return null;
            // Only the auth description is exposed; the other part returned by BuildAuth is
            // discarded.
            var (_, auth) = NovaClient.BuildAuth(s);
            return new
            {
                server = s.Server,
                cell = s.Cell,
                motionGroup = s.MotionGroup,
                controller = _controller,
                auth,
                stateStreamState = StreamState(_stateWs, _axisCount > 0),
                ioStreamState = StreamState(_ioWs, _outputCount > 0),
                stateMessages = Interlocked.Read(ref _stateMessages),
                ioMessages = Interlocked.Read(ref _ioMessages),
                invalidMessages = Interlocked.Read(ref _invalidMessages),
                oversizedMessages = Interlocked.Read(ref _oversizedMessages),
                jointCount = Volatile.Read(ref _jointCount),
                programRunning = _programRunning,
                programStarts = Interlocked.Read(ref _programStarts),
                programRunsRejected = Interlocked.Read(ref _programRunsRejected),
                lastProgramState = _lastProgramState,
                lastCommandError = _lastCommandError,
                ioWrites = Interlocked.Read(ref _ioWrites),
                cycles = Interlocked.Read(ref _cycles),
                inputCount = _inputCount,
                outputCount = _outputCount,
                axisCount = _axisCount
            };
        }
    }

    /// <summary>
    /// Returns "not configured" when the worker opens no stream of that kind. The state stream
    /// depends on axis signals and the IO stream on read IOs (_outputCount).
    /// </summary>
    private static string StreamState(ClientWebSocket? ws, bool wanted)
        => !wanted ? "not configured" : ws?.State == WebSocketState.Open ? "connected" : "disconnected";

    // --- preflight -------------------------------------------------------

    public override string? PreflightConfigurationError()
        => _config.WandelbotsNova != null ? ValidateSettings(_config.WandelbotsNova) : "Wandelbots NOVA settings are missing";

    /// <summary>
    /// Returns the first problem found, in this order: URL, cell, motion group, credentials, then
    /// the numeric limits. Returns null when everything passes.
    /// </summary>
    internal static string? ValidateSettings(WandelbotsNovaSettings s)
    {
        if (string.IsNullOrWhiteSpace(s.Server) || !Uri.TryCreate(s.Server.Trim(), UriKind.Absolute, out var serverUri)
            || (serverUri.Scheme != Uri.UriSchemeHttp && serverUri.Scheme != Uri.UriSchemeHttps))
        {
            return $"Invalid Nova server URL '{s.Server}' (need http:// or https://)";
        }

        if (string.IsNullOrWhiteSpace(s.Cell)) return "Nova cell is not configured";
        if (string.IsNullOrWhiteSpace(s.MotionGroup)) return "Nova motion group is not configured";

        // Bearer token wins; otherwise basic auth needs a COMPLETE credential pair (a lone username is a config error).
        if (string.IsNullOrEmpty(s.Token) && !string.IsNullOrEmpty(s.Username) && string.IsNullOrEmpty(s.Password))
            return $"Nova username '{s.Username}' is set but MW_WANDELBOTSNOVA_PASSWORD is empty";
        // Each numeric limit only needs to be at least 1; no upper bound is enforced here.
        if (s.MaxMessageBytes < 1) return $"Invalid Nova max message size {s.MaxMessageBytes}";
        if (s.ResponseTimeoutMs < 1) return $"Invalid Nova response timeout {s.ResponseTimeoutMs}";
        if (s.ProgramTimeoutSeconds < 1) return $"Invalid Nova program timeout {s.ProgramTimeoutSeconds}";
        if (s.StreamRateMs < 1) return $"Invalid Nova stream rate {s.StreamRateMs}";
        return null;
    }

    // --- connect (one attempt inside the base reconnect loop) ------------

    protected override async Task ConnectAsync(CancellationToken ct)
    {
        // Settings errors are raised as WorkerConfigurationException, separate from transient
        // connection failures.
        var preflight = PreflightConfigurationError();
        if (preflight != null) throw new WorkerConfigurationException(preflight, null);
        var s = _config.WandelbotsNova!;

        // Must run before the streams open, because _axisSignals and _readIos decide which streams
        // are opened and which IO ids are subscribed.
        CompileSignals(s);

        _client ??= new NovaClient(s);
        var motionGroup = s.MotionGroup.Trim();
        var groups = await _client.GetMotionGroupsAsync(ct);
        // Exact ordinal match on the trimmed name. On a miss the error lists the groups the cell
        // reported, or notes that it reported none.
        var group = groups.FirstOrDefault(g => g.MotionGroup == motionGroup)
                    ?? throw new Exception($"Nova motion group '{motionGroup}' does not exist in cell '{s.Cell}'" +
                        (groups.Count == 0 ? " (the cell reports zero motion groups)" :
                         "; reported: " + string.Join(", ", groups.Select(g => g.MotionGroup)) + "."));
        _controller = string.IsNullOrWhiteSpace(s.Controller) ? group.Controller : s.Controller.Trim();

        // Skipped when no IO is bound, so a cell without IO configuration costs no extra request.
        if (_readIos.Count > 0 || _writeIos.Count > 0)
            await ValidateIosAsync(_client, _controller, ct);

        // Clear a fault left by the previous session before the streams open.
        ClearFault();

        // Kept in a local and captured by the loop lambdas, so each connection's loops stay bound
        // to their own token even after _streamCts is replaced or nulled.
        var streamCts = new CancellationTokenSource();
        _streamCts = streamCts;

        // Messages above this size fault the stream.
        var max = s.MaxMessageBytes;

        // The state stream is opened only when at least one axis signal is configured.
        if (_axisSignals.Count > 0)
        {
            var stateWs = await _client.OpenStateStreamAsync(motionGroup, s.StreamRateMs, ct);
            _stateWs = stateWs;
            // Started with CancellationToken.None so the loop always begins; it stops through
            // streamCts.Token, a fault, or the socket closing.
            _stateTask = Task.Run(() => ReceiveLoopAsync(stateWs, "state", max, OnStateMessage, streamCts.Token), CancellationToken.None);
        }

        if (_readIos.Count > 0)
        {
            // Subscribes only to the controller IO ids that have read targets.
            var ioWs = await _client.OpenIoStreamAsync(_controller, _readIos.Keys, ct);
            _ioWs = ioWs;
            _ioTask = Task.Run(() => ReceiveLoopAsync(ioWs, "io", max, OnIoMessage, streamCts.Token), CancellationToken.None);
        }

        // Per-connection resets happen only after both streams opened; a throw earlier leaves the
        // previous generation number.
        _connectionGeneration++;
        _loop.Reset();
        _programRunning = false;
        // Forces a full resend on the next flush, because the controller state after a reconnect
        // is unknown.
        _lastSentIo.Clear();

        // StartProgramOnConnect fires only on the first connect of this worker.
        _publishedJointVersion = Interlocked.Read(ref _jointVersion);
        // Set only on the first connect, when program feedback exists and the setting is on. Joint
        // data received before this point is treated as already published.
        _startOnConnect = s.StartProgramOnConnect && _feedback != null && !_startedOnce;
        _startedOnce = true;

        // Triggers are armed last, once the connection is usable, so commands arriving during
        // connect setup are not taken early.
        _runTrigger?.Arm(_store);
        _stopTrigger?.Arm(_store);

        _logger.LogInformation(
            "[{Worker}] connected to {Server} cell {Cell} motionGroup {MotionGroup} controller {Controller}: {Axes} axes, {Reads} input(s), {Writes} output(s), program routines {Routines}",
            WorkerName, s.Server, s.Cell, motionGroup, _controller, _axisSignals.Count,
            _readIos.Values.Sum(l => l.Count), _writeIos.Count,
            _feedback != null ? "configured" : "not configured");
    }

    // Every read/write signal is resolved against the controller's IO description here. A signal that names no
    // such IO is a compile issue (the binding can never exchange data); a controller that cannot be addressed
    // at all fails the connect attempt.
    private async Task ValidateIosAsync(NovaClient client, string controller, CancellationToken ct)
    {
        // Both read and write bindings are checked by ordinal comparison against the controller's
        // IO ids. An unknown IO is recorded as an issue and does not fail the connect.
        var io = await client.GetIoDescriptionsAsync(controller, ct);
        var known = new HashSet<string>(io.Select(d => d.Id), StringComparer.Ordinal);

        var issues = new List<SignalIssue>();
        // A single controller IO can feed several signals, so each of them gets its own issue.
        foreach (var name in _readIos.Keys.Where(n => !known.Contains(n)))
            foreach (var (signal, _) in _readIos[name])
                issues.Add(UnknownIo(signal, name, controller));
        foreach (var kv in _writeIos.Where(kv => !known.Contains(kv.Value.Io)))
            issues.Add(UnknownIo(kv.Key, kv.Value.Io, controller));

        _compileIssues.AddRange(issues);
        PublishIssues();
    }

    /// <summary>
    /// Logs the problem and returns a NovaIoUnknown issue for the given signal.
    /// </summary>
    private SignalIssue UnknownIo(string signal, string io, string controller)
    {
        var msg = $"Nova controller '{controller}' exposes no IO '{io}'";
        _logger.LogWarning("[{Worker}] {Signal}: {Message}", WorkerName, signal, msg);
        return new SignalIssue(signal, "NovaIoUnknown", msg, null);
    }

    /// <summary>
    /// Outputs count read targets; inputs count write bindings plus the loop, run and stop signals.
    /// For example, 3 write IOs with a loop signal and a run trigger give 5 inputs.
    /// </summary>
    private void UpdateCounts()
    {
        _axisCount = _axisSignals.Count;
        _outputCount = _readIos.Values.Sum(l => l.Count);
        _inputCount = _writeIos.Count + (_loopSignal != null ? 1 : 0) + (_runTrigger != null ? 1 : 0) + (_stopTrigger != null ? 1 : 0);
    }

    private void SubscribeState(string name)
    {
        // Each store update overwrites the pending entry, so only the latest value per signal is
        // kept until the next flush.
        StoreUnsubscribes.Add(_store.Subscribe(name, v => _pendingWrites[name] = v));

        // Seed with a write queued before this worker subscribed.
        if (_store.TryGetInitialWrite(name, out var iw) && iw != null)
            _pendingWrites.TryAdd(name, iw);
    }

    // --- streaming receive loops ------------------------------------------

    private async Task ReceiveLoopAsync(ClientWebSocket ws, string stream, int max, Action<byte[]> onMessage, CancellationToken ct)
    {
        // One buffer per loop, reused for every message on that socket.
        var buffer = new byte[ReceiveBufferSize];
        try
        {
            while (!ct.IsCancellationRequested)
            {
                // Oversize and close are returned as flags and null rather than thrown, so the
                // loop can tell them apart.
                var (bytes, oversized) = await NovaClient.ReceiveMessageAsync(ws, buffer, max, ct);
                // An oversized message faults the worker, and ThrowIfFaulted raises it in the next
                // ProcessAsync cycle. It is counted separately from malformed messages.
                if (oversized)
                {
                    Interlocked.Increment(ref _oversizedMessages);
                    Fault(new Exception($"Nova {stream} stream message exceeds {max} bytes"));
                    return;
                }
                // Null bytes mean the peer closed the socket; this is also turned into a fault so
                // the worker reconnects.
                if (bytes == null)
                {
                    Fault(new Exception("Nova stream closed: " + stream));
                    return;
                }
                onMessage(bytes);
            }
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { }
        catch (Exception ex)
        {
            // Errors after cancellation are expected during disconnect and are not turned into
            // faults.
            if (!ct.IsCancellationRequested) Fault(new Exception($"Nova {stream} stream failed: {ex.Message}", ex));
        }
    }

    /// <summary>
    /// Runs on the state receive task; parsing directly into _jointsRad under the lock keeps
    /// PublishJoints from copying a half-written vector.
    /// </summary>
    private void OnStateMessage(byte[] data)
    {
        Interlocked.Increment(ref _stateMessages);
        try
        {
            lock (_jointLock)
            {
                var n = NovaJson.ParseStateJoints(data, _jointsRad);
                // A negative count marks a malformed message; the version is not bumped, so the
                // previous joints stay published.
                if (n < 0) { Invalid("Malformed Nova state message"); return; }
                _jointCount = n;
                _jointVersion++;
            }
        }
        catch (JsonException ex)
        {
            Invalid("Malformed Nova state message: " + ex.Message + ".");
        }
    }

    /// <summary>
    /// Each parsed IO value overwrites the inbox entry, so between cycles only the newest value per
    /// IO survives.
    /// </summary>
    private void OnIoMessage(byte[] data)
    {
        Interlocked.Increment(ref _ioMessages);
        try
        {
            // Values delivered before the parser reports failure are already in the inbox.
            if (!NovaJson.ParseIoValues(data, (io, value) => _ioIncoming[io] = value))
                Invalid("Malformed Nova I/O message");
        }
        catch (JsonException ex)
        {
            Invalid("Malformed Nova I/O message: " + ex.Message + ".");
        }
    }

    /// <summary>
    /// Every invalid message is counted, but only the first one in the worker's lifetime is logged.
    /// </summary>
    private void Invalid(string message)
    {
        Interlocked.Increment(ref _invalidMessages);
        if (Interlocked.Exchange(ref _invalidWarned, 1) == 0)
            _logger.LogWarning("[{Worker}] {Message}", WorkerName, message);
    }

    // --- process: publish, flush I/O, program triggers ---------------------

    protected override async Task ProcessAsync(CancellationToken ct)
    {
        // Surfaces faults raised by the receive loops, so a dead stream ends the cycle and
        // triggers reconnection.
        ThrowIfFaulted();
        var s = _config.WandelbotsNova!;
        var client = _client!;
        // _batch collects joints, IO values and program feedback so the store receives one cycle's
        // values together.
        _batch.Clear();
        try
        {
            PublishJoints();
            PublishIos();
            await FlushIoAsync(client, ct);
            await HandleProgramAsync(client, s, ct);
        }
        finally
        {
            // The batch is published even when a step throws, so values and feedback gathered
            // before the failure still reach the store.
            if (_batch.Count > 0) _store.SetMany(_batch);
        }

        Interlocked.Increment(ref _cycles);
        // Values below 1 ms are clamped to 1 ms, so the cycle always yields.
        await Task.Delay(Math.Max(1, _config.UpdateCycleMs), ct);
    }

    /// <summary>
    /// The lock covers only the version check and the array copy; the float conversion and the
    /// batch writes happen outside it.
    /// </summary>
    private void PublishJoints()
    {
        if (_axisSignals.Count == 0) return;
        int count;
        lock (_jointLock)
        {
            // No new state message since the last publish, so the axes keep their store values.
            if (_jointVersion == _publishedJointVersion) return;
            _publishedJointVersion = _jointVersion;
            count = _jointCount;
            // Only the first count entries are copied; slots past the current joint count keep
            // older values.
            Array.Copy(_jointsRad, _jointsWork, count);
        }
        // Axis signals are read through _axisAt, which converts the snapshot to degrees.
        AxisSignals.Publish(_batch, _axisSignals, count, _axisAt);
    }

    /// <summary>
    /// Drains the IO inbox into the batch. A value arriving after its key was removed waits in the
    /// inbox for the next cycle.
    /// </summary>
    private void PublishIos()
    {
        if (_ioIncoming.IsEmpty) return;
        var changed = false;
        foreach (var io in _ioIncoming.Keys)
        {
            // Removes the value even when no read target exists, so unknown IO ids do not pile up.
            if (!_ioIncoming.TryRemove(io, out var raw) || !_readIos.TryGetValue(io, out var targets)) continue;
            foreach (var target in targets)
            {
                // Each target coerces the raw value on its own, so one IO can feed signals with
                // different wire types.
                if (TryCoerce(raw, target.WireType, out var value))
                {
                    // A successful coercion also clears any earlier type issue for that signal.
                    _batch[target.Signal] = value!;
                    changed |= ClearRuntimeIssue(target.Signal);
                }
                else
                {
                    // On a failed coercion nothing is written, so the store keeps the signal's
                    // last value.
                    changed |= SetRuntimeIssue(target.Signal, new SignalIssue(target.Signal, "NovaValueType",
                        $"Nova I/O '{io}' returned {raw}, which cannot be coerced to {target.WireType}; the last value is kept", null));
                }
            }
        }

        if (changed) PublishIssues();
    }

    /// <summary>
    /// Sends queued application writes as one PUT, skipping values whose key matches the last
    /// accepted write for that IO.
    /// </summary>
    private async Task FlushIoAsync(NovaClient client, CancellationToken ct)
    {
        if (_pendingWrites.IsEmpty) return;
        // With the gate closed, pending writes are discarded rather than held for later.
        if (!ShouldWriteToPlc)
        {
            _pendingWrites.Clear();
            WarnGateClosed();
            return;
        }

        var batch = new List<NovaIoWrite>();
        var sent = new List<(string Signal, string Io, string Key)>();
        var issuesChanged = false;
        // Losing the write seat mid-loop returns at once: the writes collected so far are not
        // sent, and entries not yet visited stay pending.
        foreach (var signal in _pendingWrites.Keys)
        {
            // Re-check the seat per entry: losing it mid-flush stops this batch.
            if (!HasWriteSeat) return;
            // Signals without a write binding are removed and ignored.
            if (!_pendingWrites.TryRemove(signal, out var vObj) || !_writeIos.TryGetValue(signal, out var target)) continue;
            // Non-finite floats are rejected like a failed coercion; for example, NaN for a float
            // IO becomes a NovaValueType issue.
            if (!TryCoerce(vObj, target.WireType, out var coerced) || coerced is float f && !float.IsFinite(f))
            {
                issuesChanged |= SetRuntimeIssue(signal, new SignalIssue(signal, "NovaValueType",
                    $"'{vObj}' cannot be coerced to Nova {target.WireType} for '{target.Io}'", null));
                continue;
            }

            // The type name is part of the key, so the same text in another type still counts as a
            // change; for example, true gives "True|Boolean" and 1.5f gives "1.5|Single".
            var key = Convert.ToString(coerced, CultureInfo.InvariantCulture) + "|" + coerced!.GetType().Name;
            if (!_lastSentIo.TryGetValue(target.Io, out var prev) || prev != key)
            {
                batch.Add(new NovaIoWrite(target.Io, coerced));
                sent.Add((signal, target.Io, key));
            }
        }

        if (batch.Count > 0)
        {
            try
            {
                // One request carries every changed IO. Issues and the last-sent keys are updated
                // only after the controller accepts it.
                await client.PutIoValuesAsync(_controller!, batch, ct);
                foreach (var (signal, io, key) in sent)
                {
                    _lastSentIo[io] = key;
                    issuesChanged |= ClearRuntimeIssue(signal);
                }
                // Counts accepted requests, not individual IO values.
                Interlocked.Increment(ref _ioWrites);
            }
            catch (NovaHttpException ex) when (!ex.IsAuthError)
            {
                // Controller-side rejection (e.g. IO not writable) becomes a visible per-signal issue.
                // Auth errors fall through to the worker-level reconnect and are not flagged per signal.
                foreach (var (signal, _, _) in sent)
                    issuesChanged |= SetRuntimeIssue(signal, new SignalIssue(signal, "NovaWriteRejected", ex.Message, null));
            }
        }

        // Issues are published once per flush, after all signals are handled.
        if (issuesChanged) PublishIssues();
    }

    /// <summary>
    /// Order matters: stops are handled before runs, so a stop and a run in the same cycle end with
    /// a fresh program started.
    /// </summary>
    private async Task HandleProgramAsync(NovaClient client, WandelbotsNovaSettings s, CancellationToken ct)
    {
        if (_feedback == null) return;

        // Every pending stop command issues its own stop request.
        if (_stopTrigger != null)
            while (_stopTrigger.TryTake(out _))
                await StopProgramAsync(client, ct);

        // Only the first run in a cycle can start; later ones are rejected because _programRunning
        // is already true.
        if (_runTrigger != null)
            while (_runTrigger.TryTake(out _))
                StartProgram(client, s, "run command");

        // Consumed even when the gate is closed, so it fires at most once.
        if (_startOnConnect)
        {
            _startOnConnect = false;
            if (ShouldWriteToPlc) StartProgram(client, s, "StartProgramOnConnect");
            else WarnGateClosed();
        }

        // A program runs on its own task so the cycle keeps publishing joints/I/O; its outcome is reported
        // once when it finishes.
        if (_programTask == null || !_programTask.IsCompleted) return;
        // The task has already completed, so this await does not block; RunProgramAsync catches
        // exceptions, so an outcome is always returned.
        var (kind, state, message) = await _programTask;
        // Drops and disposes the timeout source before feedback is written, so the program state
        // is reset before any restart.
        DropProgramTask();
        _programRunning = false;
        _lastProgramState = state;
        switch (kind)
        {
            case ProgramResultKind.Completed:
                _feedback.Completed(_batch);
                _logger.LogInformation("[{Worker}] Nova program completed ({State})", WorkerName, state ?? "unknown");
                // Records the finish for this connection; a restart happens only if looping is
                // enabled and the write gate is open.
                _loop.NoteDone(_connectionGeneration);
                if (_loop.TryConsumeRestart(LoopEnabled(s), ShouldWriteToPlc, _connectionGeneration))
                    StartProgram(client, s, "program loop");
                break;
            case ProgramResultKind.Stopped:
                _feedback.Stopped(_batch);
                _logger.LogInformation("[{Worker}] Nova program stopped ({State})", WorkerName, state);
                break;
            case ProgramResultKind.TimedOut:
                // Fail writes the error feedback; the stop call below then ends whatever the
                // controller may still be running.
                Fail(message!);
                if (ShouldWriteToPlc)
                {
                    try { await client.StopRunnersAsync(ct); }
                    catch (Exception ex) when (ex is not OperationCanceledException || !ct.IsCancellationRequested)
                    {
                        _logger.LogWarning("[{Worker}] Stopping the timed-out Nova run failed: {Message}", WorkerName, ex.Message);
                    }
                }
                break;
            default:
                Fail(message!);
                break;
        }
    }

    /// <summary>
    /// A loop signal overrides the LoopProgram setting; a missing or non-bool store value means no
    /// loop.
    /// </summary>
    private bool LoopEnabled(WandelbotsNovaSettings s)
    {
        if (_loopSignal == null) return s.LoopProgram;
        var v = _store.Get(_loopSignal);
        return v is bool b && b;
    }

    /// <summary>
    /// Launches a program run in the background and writes Started feedback into the batch; it
    /// rejects the request if a run is already active.
    /// </summary>
    private void StartProgram(NovaClient client, WandelbotsNovaSettings s, string reason)
    {
        if (_programRunning)
        {
            // Nova rejects a run while one is active.
            Interlocked.Increment(ref _programRunsRejected);
            // The rejection is written to the feedback error signal within the same batch.
            _batch[_feedback!.ErrorName] = reason + " rejected: a Nova program is already running";
            _logger.LogWarning("[{Worker}] Nova {Reason} rejected: a program is already running", WorkerName, reason);
            return;
        }

        // The timeout applies only to this run and is not linked to the worker's token, so the run
        // outlives one cycle and its cancellation becomes TimedOut.
        var programCts = new CancellationTokenSource(TimeSpan.FromSeconds(s.ProgramTimeoutSeconds));
        _programCts = programCts;
        // Deliberately not awaited; HandleProgramAsync picks up the outcome in a later cycle.
        _programTask = RunProgramAsync(client, s.ProgramTemplate, s.ProgramTimeoutSeconds, programCts.Token);
        _programRunning = true;
        // Clears the loop's done/restart state at the start of each run.
        _loop.Reset();
        Interlocked.Increment(ref _programStarts);
        _feedback!.Started(_batch);
        _logger.LogInformation("[{Worker}] Nova program started ({Reason})", WorkerName, reason);
    }

    /// <summary>
    /// Turns every ending into an outcome: state text, timeout, HTTP error or any other exception.
    /// </summary>
    private static async Task<ProgramOutcome> RunProgramAsync(NovaClient client, string code, int timeoutSeconds, CancellationToken ct)
    {
        try
        {
            // Own the controller: cancel whatever is still executing BEFORE the new run.
            await client.StopRunnersAsync(ct);
            var stopped = await client.ExecuteAsync(code, ct);
            // Matching ignores case and surrounding spaces; for example, " Stopped " maps to
            // Stopped, and "failed" or "error" map to Failed.
            return stopped?.Trim().ToLowerInvariant() switch
            {
                "stopped" => new ProgramOutcome(ProgramResultKind.Stopped, stopped, null),
                "failed" or "error" => new ProgramOutcome(ProgramResultKind.Failed, stopped, "Nova program ended in state '" + stopped + "'"),
                _ => new ProgramOutcome(ProgramResultKind.Completed, stopped, null) // completed, empty or unrecognized
            };
        }
        catch (OperationCanceledException)
        {
            // Any cancellation maps here, including one from DropProgramTask; a dropped task's
            // outcome is no longer observed.
            return new ProgramOutcome(ProgramResultKind.TimedOut, null,
                $"Nova program did not finish within {timeoutSeconds}s — motion group stop issued");
        }
        catch (NovaHttpException ex)
        {
            // Status 400 and 500 add a hint to the message; other statuses keep the bare message.
            var reason = (int)ex.Status switch
            {
                400 => " (one already runs)",
                500 => " (the controller rejected it — check the cell's active operation mode)",
                _ => string.Empty
            };
            return new ProgramOutcome(ProgramResultKind.Failed, null, ex.Message + reason);
        }
        catch (Exception ex)
        {
            return new ProgramOutcome(ProgramResultKind.Failed, null, "Nova program failed: " + ex.Message);
        }
    }

    /// <summary>
    /// Stop failures other than shutdown cancellation are only logged; local state is still reset.
    /// </summary>
    private async Task StopProgramAsync(NovaClient client, CancellationToken ct)
    {
        try { await client.StopRunnersAsync(ct); }
        catch (Exception ex) when (ex is not OperationCanceledException || !ct.IsCancellationRequested)
        {
            _logger.LogWarning("[{Worker}] Nova stop command failed: {Message}", WorkerName, ex.Message);
        }
        // Stopped feedback is written only if a program was marked running, so a stop with nothing
        // running writes no feedback.
        DropProgramTask();
        if (_programRunning) _feedback!.Stopped(_batch);
        _programRunning = false;
    }

    /// <summary>
    /// Detaches the task before cancelling, so HandleProgramAsync never awaits a dropped run.
    /// Cancelling ends that run's awaited calls.
    /// </summary>
    private void DropProgramTask()
    {
        var cts = _programCts;
        _programCts = null;
        _programTask = null;
        if (cts == null) return;
        try { cts.Cancel(); }
        catch (ObjectDisposedException) { }
        cts.Dispose();
    }

    /// <summary>
    /// Records the error for StatusDetails and writes failure feedback into the current batch.
    /// </summary>
    private void Fail(string message)
    {
        _lastCommandError = message;
        _feedback!.Failed(_batch, message);
        _logger.LogWarning("[{Worker}] {Message}", WorkerName, message);
    }

    // --- helpers ----------------------------------------------------------

    private bool TryCoerce(object? raw, string wireType, out object? value)
    {
        // Strings for bool wire types must parse with bool.TryParse: "true" passes and "1" or
        // "yes" fail, whatever SignalValues.Coerce would accept.
        try
        {
            if (raw is string ts && wireType.Contains("bool", StringComparison.OrdinalIgnoreCase) && !bool.TryParse(ts, out _))
                throw new FormatException();

            // Only format, cast and overflow errors become false; any other exception propagates.
            value = SignalValues.Coerce(raw, wireType);
            return true;
        }
        catch (Exception ex) when (ex is FormatException or InvalidCastException or OverflowException)
        {
            value = null;
            return false;
        }
    }

    /// <summary>
    /// Returns true when the stored issues changed. It logs only when the signal had no issue or
    /// the kind differs, so repeated failures do not flood the log.
    /// </summary>
    private bool SetRuntimeIssue(string signal, SignalIssue issue)
    {
        if (_runtimeIssues.TryGetValue(signal, out var prev) && prev == issue) return false;

        if (prev == null || prev.Kind != issue.Kind)
            _logger.LogWarning("[{Worker}] {Signal}: {Message}", WorkerName, signal, issue.Message);

        _runtimeIssues[signal] = issue;
        return true;
    }

    /// <summary>
    /// Returns true only if an issue was actually removed, which lets callers skip needless
    /// publishes.
    /// </summary>
    private bool ClearRuntimeIssue(string signal) => _runtimeIssues.Remove(signal);

    /// <summary>
    /// Compile issues come first, then runtime issues.
    /// </summary>
    private void PublishIssues()
    {
        var all = new List<SignalIssue>(_compileIssues);
        all.AddRange(_runtimeIssues.Values);
        SetSignalIssues(all);
    }

    private void WarnGateClosed()
    {
        if (_writeGateWarned) return;
        _writeGateWarned = true;
        _logger.LogWarning("[{Worker}] AllowWebToPlc is off — Nova outputs and commands are not written until an application takes the write seat", WorkerName);
    }

    // --- disconnect / discovery --------------------------------------------

    protected override async Task DisconnectAsync()
    {
        // Triggers and subscriptions are detached first, so no command or write arrives while the
        // connection is torn down.
        _runTrigger?.Disarm();
        _stopTrigger?.Disarm();
        ClearStoreSubscriptions();
        _pendingWrites.Clear();

        // Swapped out before cancelling, so a concurrent reader sees null instead of a cancelled
        // source.
        var cts = _streamCts;
        _streamCts = null;
        try { cts?.Cancel(); } catch { }

        var ws = _stateWs; var io = _ioWs;
        _stateWs = null; _ioWs = null;
        // Closing the sockets also unblocks receive loops that are waiting on them.
        await NovaClient.CloseAsync(ws, CloseTimeoutMs);
        await NovaClient.CloseAsync(io, CloseTimeoutMs);

        // Each loop gets up to 2 s to finish, and errors are ignored, so disconnect cannot hang on
        // a stuck loop.
        if (_stateTask != null || _ioTask != null)
        {
            foreach (var t in new[] { _stateTask, _ioTask })
            {
                if (t == null) continue;
                try { await t.WaitAsync(TimeSpan.FromSeconds(2)); } catch { }
            }
        }
        _stateTask = null; _ioTask = null;
        cts?.Dispose();

        // A separate dictionary is used because _batch belongs to the cycle and is not flushed
        // again.
        var final = new Dictionary<string, object>(StringComparer.Ordinal);
        // A run still active at disconnect is reported as failed, not stopped.
        if (_programRunning && _feedback != null) _feedback.Failed(final, "Nova connection lost during the program");
        DropProgramTask();
        _programRunning = false;
        // Publish the failure feedback directly; no further cycle will flush it.
        if (final.Count > 0)
        {
            try { _store.SetMany(final); } catch { }
        }

        // Stale IO values from the old session are discarded.
        _ioIncoming.Clear();
        _loop.Reset();
        // Clears the stream fault so the next connect starts clean.
        ClearFault();
    }

    /// <summary>
    /// The client lives longer than the connections, so it is disposed only when the worker stops.
    /// </summary>
    public override async Task StopAsync(CancellationToken cancellationToken)
    {
        await base.StopAsync(cancellationToken);
        _client?.Dispose();
        _client = null;
    }

    /// <summary>
    /// Works with or without a live connection; without one, a temporary client is created and
    /// disposed in finally.
    /// </summary>
    public async Task<List<DiscoveredSignal>> DiscoverAsync(CancellationToken ct)
    {
        var preflight = PreflightConfigurationError();
        if (preflight != null) throw new Exception(preflight);
        var s = _config.WandelbotsNova!;
        NovaClient? temp = _client == null ? new NovaClient(s) : null;
        var client = _client ?? temp!;
        try
        {
            var controller = s.Controller?.Trim();
            if (string.IsNullOrEmpty(controller))
            {
                var groups = await client.GetMotionGroupsAsync(ct);
                // Without a configured controller, the controller is looked up through the trimmed
                // motion group name, the same way ConnectAsync does.
                controller = groups.FirstOrDefault(g => g.MotionGroup == s.MotionGroup.Trim())?.Controller
                             ?? throw new Exception($"Nova motion group '{s.MotionGroup}' does not exist in cell '{s.Cell}'");
            }
            // The list is sorted by id with ordinal order, so results come out in a stable order.
            var descriptors = await client.GetIoDescriptionsAsync(controller, ct);
            // Only IO with a known kind and a direction maps to a discoverable signal.
            return descriptors
                .Where(d => d.Kind != null && (d.IsInput || d.IsOutput))
                .OrderBy(d => d.Id, StringComparer.Ordinal)
                .Select(ToDiscoveredSignal)
                .ToList();
        }
        finally { temp?.Dispose(); }
    }

    /// <summary>
    /// Maps an IO description to a discovered signal. The display name falls back to the id, and an
    /// IO flagged as both input and output is reported as input.
    /// </summary>
    internal static DiscoveredSignal ToDiscoveredSignal(NovaIoDescription d) => new()
    {
        Name = d.Id,
        DisplayName = string.IsNullOrWhiteSpace(d.Name) ? d.Id : d.Name,
        DataType = d.Kind,
        Direction = d.IsInput ? "input" : "output",
        BrowsePath = "IO/" + d.Id,
        SymbolKey = d.Id,
        ProtocolAddress = ByteVerbs.vg() + d.Id
    };
}

using System.Collections.Concurrent;
using Microsoft.Extensions.Logging;
using dalnebex.Connect.Config;
using dalnebex.Connect.Core;
using dalnebex.Connect.Workers;

namespace dalnebex.Connect.Protocols.IgusRebel;

/// <summary>
/// Built-in, dedicated worker for the igus Rebel CRI protocol.
///
/// • feedback: one status snapshot becomes several signals at once (joints, digital outputs),
///   batched into a single SignalStore.SetMany publish per cycle.
/// • Move_Joint / Move_Cartesian: each is a CommandTrigger—a rising edge submits exactly one move
///   command from the current setpoints—with a busy/done/error handshake on a CommandFeedback block.
/// • Override / Active and global signals are simple state writes.
///
/// The reply stream is continuous and not tied to the commands: the worker keeps publishing
/// feedback even when no command has been sent.
///
/// Alive strategy: the worker sends a query every AliveIntervalMs so the robot keeps the
/// connection alive.
/// </summary>
public sealed partial class IgusRebelWorker : WorkerBase
{
    internal const int AliveIntervalMs = 100;
    private const string KeyOverride = "override";
    private const string KeyActive = "active";

    private readonly InterfaceConfig _config;
    private readonly SignalStore _store;
    private readonly ILogger<IgusRebelWorker> _logger;

    private CriClient? _client;
    private CancellationTokenSource? _ioCts;
    private Task? _receiveTask;

    // ----- telemetry (written by the receive loop / worker loop, read from the API) --------------------
    private long _statusLines;
    private long _publishedLines;
    private long _malformedLines;
    private volatile string? _lastMalformed;
    private long _lastMessageTicks;
    private int _execEnds;   // execution-end messages seen since the last cycle

    // ----- topology + compiled signal names (built on connect; stable while running) -------------------
    private string? _overrideSignal;                  // written back by a program: value change -> Override command
    private string? _activeSignal;                    // written back by a program: value change -> Active command
    private PoseSignals? _poseSetpoints;
    private CommandTrigger<float[]>? _moveJoint;      // joint setpoints -> Move_Joint
    private CommandTrigger<Pose>? _moveCart;          // Move_Cartesian
    private CommandFeedback? _feedback;               // Done/Busy/Error

    // ----- writes from the PLC side (program outputs / GSIG states), latest value wins ----------------
    private readonly ConcurrentDictionary<string, object?> _pendingWrites = new();
    private readonly Dictionary<string, object?> _lastSent = new(StringComparer.Ordinal);
    // per-cycle publish batch (feedback + Busy/Done/Error) — single SetMany
    private readonly Dictionary<string, object?> _batch = new(StringComparer.Ordinal);
    private bool _sendSettingsOverride;
    private bool _sendSettingsActive;
    private bool _writeGateWarned;

    private readonly object _statusLock = new();
    private readonly CriStatus _received = new();
    private readonly CriStatus _published = new();
    private volatile int _criVersion = 17;            // protocol version

    // driving-axis index -> joint_N output signal; digital output signals with their bit
    private readonly Dictionary<int, string> _axisSignals = new();
    private readonly List<(string Name, int Bit)> _outSignals = new();
    private readonly Dictionary<string, int> _gsigByName = new(StringComparer.Ordinal);   // PLC GSIG_<n> name -> index
    private string[] _jointSetpoints = Array.Empty<string>();
    private IReadOnlyList<SignalIssue> _compileIssues = Array.Empty<SignalIssue>();
    private readonly Func<int, float> _axisAt;

    // ----- command emission -----------------------------------------------------------------------------
    private long _lastAliveSentTicks;
    private bool _moveBusy;
    private long _movesSent;
    private long _movesRejected;

    protected override int ReconnectDelaySec => _config.ReconnectDelaySec;

    protected override TimeSpan ConnectTimeout =>
        TimeSpan.FromMilliseconds(Math.Max(AliveIntervalMs, _config.IgusRebel?.ConnectTimeoutMs ?? 5000) * 2 + 5000);

    public override string WorkerName => caa.fqz.bsZ() + _config.Id;

    /// <summary>
    /// Writes reach the robot only with the global permission and a write seat grant.
    /// </summary>
    internal bool ShouldWriteToPlc => _config.AllowWebToPlc && HasWriteSeat;

    public override object? StatusDetails
    {
        get
        {
            var settings = _config.IgusRebel;
            if (settings is null) return null;
            var lines = Interlocked.Read(ref _statusLines);
            string? mode; string? error;
            int state, estop;
            double ovr;
            lock (_statusLock)
            {
                mode = _received.Mode;
                error = _received.Error;
                state = _received.KinematicState;
                estop = _received.EmergencyStop;
                ovr = _received.Override;
            }
            return new
            {
                host = settings.Host,
                port = settings.Port,
                protocolVersion = _criVersion,
                statusLines = lines,
                malformedLines = Interlocked.Read(ref _malformedLines),
                lastMalformedLine = _lastMalformed,
                mode = lines > 0 ? mode : null,
                kinematicState = lines > 0 ? state : (int?)null,
                error = lines > 0 ? error : null,
                emergencyStop = lines > 0 ? estop : (int?)null,
                @override = lines > 0 ? ovr : (double?)null,
                moveBusy = Volatile.Read(ref _moveBusy),
                movesSent = Interlocked.Read(ref _movesSent),
                movesRejected = Interlocked.Read(ref _movesRejected),
                commandsSent = _client?.SentCount ?? 0L,
                subscriptions = _gsigByName.Count
                                + (_overrideSignal is null ? 0 : 1)
                                + (_activeSignal is null ? 0 : 1)
                                + (_moveJoint is null ? 0 : 1)
                                + (_moveCart is null ? 0 : 1),
                feedbackSignals = _outSignals.Count,
                axisSignals = _axisSignals.Count,
            };
        }
    }

    public IgusRebelWorker(InterfaceConfig config, SignalStore store, ILogger<IgusRebelWorker> logger) : base(logger)
    {
        _config = config;
        _store = store;
        _logger = logger;
        _axisAt = i => (float)_published.Joints[i];
    }

    // ================= connect / compile ===============================================================

    protected override async Task ConnectAsync(CancellationToken ct)
    {
        var settings = _config.IgusRebel ?? throw new Exception(caa.fqz.vF() + WorkerName + caa.fqz.CoA());
        if (string.IsNullOrWhiteSpace(settings.Host))
            throw new Exception(caa.fqz.vF() + WorkerName + caa.fqz.Coa());
        if (settings.Port is < 1 or > 65535)
            throw new Exception($"{caa.fqz.vF()}{WorkerName}{caa.fqz.CNR()}{settings.Port}{caa.fqz.CmP()}");
        if (!(settings.JointVelocityPercent > 0) || settings.JointVelocityPercent > 100)
            throw new Exception($"{caa.fqz.vF()}{WorkerName}{caa.fqz.CoB()}{settings.JointVelocityPercent}{caa.fqz.Cob()}");
        if (!(settings.CartVelocityMmPerSec > 0))
            throw new Exception($"{caa.fqz.vF()}{WorkerName}{caa.fqz.CoC()}{settings.CartVelocityMmPerSec}{caa.fqz.Coc()}");

        CompileSignals(settings);

        var timeoutMs = Math.Max(AliveIntervalMs, settings.ConnectTimeoutMs);
        _client = new CriClient();
        await _client.ConnectAsync(settings.Host, settings.Port, timeoutMs, ct);
        Interlocked.Exchange(ref _lastMessageTicks, Environment.TickCount64);
        _ioCts = new CancellationTokenSource();
        var client = _client;
        var token = _ioCts.Token;
        _receiveTask = Task.Run(() => ReceiveLoopAsync(client, token), CancellationToken.None);

        // send a first query right away, which also proves the robot's endpoint actually answers
        await _client.SendAsync(caa.fqz.CoD(), timeoutMs, ct);
        _lastAliveSentTicks = 0;

        _moveJoint?.Arm(_store);
        _moveCart?.Arm(_store);

        _logger.LogInformation(caa.fqz.Cod(),
            WorkerName, settings.Host, settings.Port, _gsigByName.Count, _outSignals.Count, _axisSignals.Count,
            _feedback is not null ? caa.fqz.CoE() : caa.fqz.Ex());
    }

    /// <summary>Test seam: rebuild the signal topology from the current configuration.</summary>
    internal void CompileSignalsForTest() => CompileSignals(_config.IgusRebel ?? new IgusRebelSettings());

    /// <summary>Test seam: number of writes received from the PLC side and not yet sent to the robot.</summary>
    internal int PendingWriteCount => _pendingWrites.Count;

    /// <summary>Test seam: number of status lines parsed.</summary>
    internal long StatusLineCount => Interlocked.Read(ref _statusLines);

    /// <summary>Test seam: whether a Move_Joint/Move_Cartesian command is currently executing.</summary>
    internal bool IsMoveBusy => Volatile.Read(ref _moveBusy);

    // ================= scan cycle (ProcessAsync): read inputs -> command out -> write outputs =========

    /// <summary>
    /// Register a subscription that queues a PLC-side write for the next flush, applying its initial
    /// write.
    /// </summary>
    private void SubscribeState(string name)
    {
        StoreUnsubscribes.Add(_store.Subscribe(name, v => _pendingWrites[name] = v));
        if (_store.TryGetInitialWrite(name, out var initial) && initial is not null) _pendingWrites.TryAdd(name, initial);
    }

    private float[] ReadJointSetpoints(string[] names)
    {
        var angles = new float[names.Length];
        for (int i = 0; i < names.Length; i++)
        {
            var raw = _store.Get(names[i]);
            angles[i] = raw is null ? 0f : TryCoerce(raw, caa.fqz.Vv(), out var v) ? (float)v! : 0f;
        }
        return angles;
    }

    /// <summary>Process one cycle: publish what was received, send anything due (moves, program
    /// writes, keep-alive), then wait UpdateCycleMs.</summary>
    protected override async Task ProcessAsync(CancellationToken ct)
    {
        ThrowIfFaulted();
        var settings = _config.IgusRebel!;
        var timeoutMs = Math.Max(AliveIntervalMs, settings.ConnectTimeoutMs);

        // dead-peer watchdog: no line at all from the robot
        var sinceMs = Environment.TickCount64 - Interlocked.Read(ref _lastMessageTicks);
        if (settings.AliveTimeoutMs > 0 && sinceMs > settings.AliveTimeoutMs)
            throw new TimeoutException(
                $"{caa.fqz.bsv()}{settings.Host}{caa.fqz.QD()}{settings.Port}{caa.fqz.Cog()}{sinceMs}{caa.fqz.CoH()}{settings.AliveTimeoutMs}{caa.fqz.Eq()}");

        _batch.Clear();
        PublishLatest();

        // motion completion: when a move is in flight, an execution end is its Done
        if (Interlocked.Exchange(ref _execEnds, 0) > 0 && _moveBusy && _feedback is not null)
        {
            _feedback.Completed(_batch);
            Volatile.Write(ref _moveBusy, false);
        }

        await FlushStateAsync(timeoutMs, ct);
        await TakeMovesAsync(settings, timeoutMs, ct);

        if (_batch.Count > 0) _store.SetMany(_batch);

        // keep-alive
        var now = Environment.TickCount64;
        if (now - _lastAliveSentTicks >= AliveIntervalMs)
        {
            _lastAliveSentTicks = now;
            await _client!.SendAsync(caa.fqz.Coh(), timeoutMs, ct);
        }

        await Task.Delay(Math.Max(1, _config.UpdateCycleMs), ct);
    }

    /// <summary>Coalesce the reader's newest status into the published signal snapshot.</summary>
    private void PublishLatest()
    {
        var lines = Interlocked.Read(ref _statusLines);
        if (lines == _publishedLines) return;
        lock (_statusLock) _received.CopyTo(_published);
        _publishedLines = lines;

        if (_axisSignals.Count > 0)
            AxisSignals.Publish(_batch, _axisSignals, _published.Joints.Length, _axisAt);

        var bits = _published.DigitalOutputs;
        foreach (var (name, bit) in _outSignals) _batch[name] = (bits >> bit & 1) != 0;
    }

    /// <summary>Send PLC-side writes (latest value per state).</summary>
    private async Task FlushStateAsync(int timeoutMs, CancellationToken ct)
    {
        if (_pendingWrites.IsEmpty && !_sendSettingsOverride && !_sendSettingsActive) return;
        if (!ShouldWriteToPlc)
        {
            _pendingWrites.Clear();
            _sendSettingsOverride = _sendSettingsActive = false;
            if (!_writeGateWarned)
            {
                _writeGateWarned = true;
                _logger.LogWarning(caa.fqz.Cof(), WorkerName);
            }
            return;
        }

        var settings = _config.IgusRebel!;
        if (_sendSettingsOverride)
        {
            _sendSettingsOverride = false;
            await SendStateAsync(caa.fqz.afY(), Math.Clamp(settings.Speed, 0, 100), timeoutMs, ct);
        }
        else if (_overrideSignal is not null && _pendingWrites.TryRemove(_overrideSignal, out var ov)
                 && TryCoerce(ov, caa.fqz.Xg(), out var ovv))
            await SendStateAsync(caa.fqz.afY(), Math.Clamp((int)ovv!, 0, 100), timeoutMs, ct);

        if (_sendSettingsActive)
        {
            _sendSettingsActive = false;
            await SendStateAsync(caa.fqz.aip(), true, timeoutMs, ct);
        }
        else if (_activeSignal is not null && _pendingWrites.TryRemove(_activeSignal, out var on)
                 && TryCoerce(on, caa.fqz.Va(), out var onv))
            await SendStateAsync(caa.fqz.aip(), (bool)onv!, timeoutMs, ct);

        foreach (var name in _pendingWrites.Keys)
        {
            if (!HasWriteSeat) return;
            if (_gsigByName.TryGetValue(name, out var index)
                && _pendingWrites.TryRemove(name, out var raw) && TryCoerce(raw, caa.fqz.Va(), out var v))
                await SendStateAsync(caa.fqz.CoG() + index.ToString(), (bool)v!, timeoutMs, ct);
        }
    }

    private bool TryCoerce(object? raw, string wireType, out object? value)
    {
        try { value = SignalValues.Coerce(raw, wireType); return true; }
        catch (Exception ex) when (ex is FormatException or InvalidCastException or OverflowException)
        {
            _logger.LogDebug(caa.fqz.bQJ(), WorkerName, raw, wireType);
            value = null;
            return false;
        }
    }

    /// <summary>Send a state command unless the same state was already sent.</summary>
    private async Task SendStateAsync(string key, object value, int timeoutMs, CancellationToken ct)
    {
        if (_lastSent.TryGetValue(key, out var previous) && Equals(previous, value)) return;
        string command;
        if (key == caa.fqz.afY()) command = CriProtocol.Override((int)value);
        else if (key == caa.fqz.aip()) command = CriProtocol.SetActive((bool)value);
        else command = CriProtocol.GlobalSignal(int.Parse(key.AsSpan(5), System.Globalization.NumberStyles.Integer), (bool)value);
        await _client!.SendAsync(command, timeoutMs, ct);
        _lastSent[key] = value;
        _logger.LogDebug(caa.fqz.CoJ(), WorkerName, command);

        // deactivating stops motion: end an in-flight move command as stopped so the PLC waits do
        // not have to time out
        if (key == caa.fqz.aip() && value is false && _moveBusy && _feedback is not null)
        {
            _feedback.Stopped(_batch);
            Volatile.Write(ref _moveBusy, false);
        }
    }

    /// <summary>Rising edge of a command trigger -> submit exactly one move command,
    /// starting the Busy/Done/Error handshake.</summary>
    private async Task TakeMovesAsync(IgusRebelSettings settings, int timeoutMs, CancellationToken ct)
    {
        if (_moveJoint is not null)
            while (_moveJoint.TryTake(out var move))
                await StartMoveAsync(CriProtocol.MoveJoint(move.Snapshot, settings.JointVelocityPercent),
                                     caa.fqz.aiQ(), timeoutMs, ct);

        if (_moveCart is not null)
            while (_moveCart.TryTake(out var move))
            {
                var p = move.Snapshot;
                await StartMoveAsync(
                    CriProtocol.MoveCart(p.X, p.Y, p.Z, p.Rx, p.Ry, p.Rz, settings.CartVelocityMmPerSec),
                    caa.fqz.Cok(), timeoutMs, ct);
            }
    }

    private async Task StartMoveAsync(string command, string kind, int timeoutMs, CancellationToken ct)
    {
        if (_moveBusy)
        {
            Interlocked.Increment(ref _movesRejected);
            _batch[_feedback!.ErrorName] = caa.fqz.Cli() + kind + caa.fqz.Coj();
            _logger.LogWarning(caa.fqz.CoK(), WorkerName, kind);
            return;
        }
        await _client!.SendAsync(command, timeoutMs, ct);
        Interlocked.Increment(ref _movesSent);
        _feedback!.Started(_batch);
        Volatile.Write(ref _moveBusy, true);
        _logger.LogDebug(caa.fqz.CoJ(), WorkerName, command);
    }

    // ================= receive loop (background) =======================================================

    private async Task ReceiveLoopAsync(CriClient client, CancellationToken ct)
    {
        try
        {
            while (!ct.IsCancellationRequested)
            {
                var line = await client.ReadMessageAsync(ct).ConfigureAwait(false);
                if (line is null) { Fault(new IOException(caa.fqz.CoI())); return; }
                Interlocked.Exchange(ref _lastMessageTicks, Environment.TickCount64);
                HandleMessage(line);
            }
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { /* normal shutdown */ }
        catch (Exception ex) when (!ct.IsCancellationRequested)
        {
            Fault(new IOException(caa.fqz.Coi() + ex.Message, ex));
        }
        catch { }
    }

    /// <summary>Handle one parsed reply: status snapshot -> publish cache, execution end ->
    /// motion feedback, version -> protocol bookkeeping. Unparsable lines are counted.</summary>
    internal void HandleMessage(string message)
    {
        if (!CriProtocol.TrySplit(message, out var parts)) { ReportMalformed(caa.fqz.bTB() + Shorten(message) + caa.fqz.si()); return; }
        var type = CriProtocol.TypeOf(parts);
        if (type == caa.fqz.bTb())
        {
            bool parsed;
            string? parseError;
            lock (_statusLock)
                parsed = CriProtocol.TryParseStatus(parts, _criVersion, _received, out parseError);
            if (parsed) Interlocked.Increment(ref _statusLines);
            else ReportMalformed(parseError!);
        }
        else if (type == caa.fqz.bTC())   // execution end
        {
            Interlocked.Increment(ref _execEnds);
        }
        else if (type == caa.fqz.aia())   // version
        {
            if (CriProtocol.TryParseVersion(parts, out var version))
            {
                _criVersion = version;
                _logger.LogInformation(caa.fqz.bTc(), WorkerName, version);
            }
        }
    }

    private void ReportMalformed(string error)
    {
        _lastMalformed = error;
        if (Interlocked.Increment(ref _malformedLines) != 1) return;   // count every line, warn once
        _logger.LogWarning(caa.fqz.bTD(), WorkerName, error);

        var issues = new List<SignalIssue>(_compileIssues) { new(_config.Id, caa.fqz.bTd(), caa.fqz.bTE() + error + caa.fqz.bTe(), null) };
        SetSignalIssues(issues);
    }

    private static string Shorten(string text) => text.Length <= 80 ? text : text[..80] + caa.fqz.VX();

    // ================= cleanup =========================================================================

    protected override async Task DisconnectAsync()
    {
        _moveJoint?.Disarm();
        _moveCart?.Disarm();
        ClearStoreSubscriptions();
        _pendingWrites.Clear();

        // fail a move that was in flight when the connection closed, so waits do not stick around
        // after disconnect
        if (_moveBusy && _feedback is not null)
        {
            var batch = new Dictionary<string, object?>(StringComparer.Ordinal);
            _feedback.Failed(batch, caa.fqz.Coe());
            try { _store.SetMany(batch); } catch { }
            Volatile.Write(ref _moveBusy, false);
        }

        var client = _client;
        if (client is not null && _receiveTask is { IsCompleted: false })
        {
            // best-effort protocol goodbye, then let the TCP client send its FIN
            try { await client.SendAsync(caa.fqz.CoF(), 500, CancellationToken.None); } catch { }
            client.ShutdownSend();
            try { await _receiveTask.WaitAsync(TimeSpan.FromMilliseconds(500)); } catch { }
        }

        try { _ioCts?.Cancel(); } catch { }
        client?.Dispose();
        if (_receiveTask is not null)
        {
            try { await _receiveTask.WaitAsync(TimeSpan.FromSeconds(2)); } catch { }
        }
        _client = null; _receiveTask = null; _ioCts?.Dispose(); _ioCts = null;
        ClearFault();
    }
}

/*
 * Connects to a RoboDK station through a RoboDkClient and mirrors it into the SignalStore. On
 * connect it checks the settings, compiles the signal bindings, does the handshake, may force
 * simulate run mode, and resolves the robot item. Each cycle of ProcessAsync does four things in
 * order: it reads the joints into axis signals, polls the bound station parameters on their own
 * interval, sends pending store writes as parameters or simulation speed, and then handles program
 * start and stop commands and watches a running program. Values from one cycle collect in _batch
 * and reach the store in one SetMany call, even when a step throws. DisconnectAsync disarms the
 * triggers, may stop the program, and resets the per-connection state.
 */
using dalnebex.Connect.Config;
using dalnebex.Connect.Core;
using dalnebex.Connect.Workers;
using System.Collections.Concurrent;
using System.Globalization;
using Microsoft.Extensions.Logging;

namespace dalnebex.Connect.Protocols.RoboDk;

public sealed partial class RoboDkWorker : WorkerBase
{
    /// <summary>
    /// Milliseconds given to CloseGracefullyAsync in DisconnectAsync, used only when the connection
    /// had been completed.
    /// </summary>
    private const int CloseTimeoutMs = 500;

    private readonly InterfaceConfig _config;
    private readonly SignalStore _store;
    private readonly ILogger<RoboDkWorker> _logger;
    /// <summary>
    /// Maps a joint index to a signal name. When the map is empty, ConnectAsync resolves no robot,
    /// and then ProcessAsync reads no joints.
    /// </summary>
    private readonly Dictionary<int, string> _axisSignals = new();
    /// <summary>
    /// Read bindings, polled in list order by PollParamsAsync; each value is parsed by
    /// TryParseParam using the binding's wire type.
    /// </summary>
    private readonly List<(string Signal, string Param, string WireType)> _readParams = new();
    /// <summary>
    /// Maps a signal name to its station parameter and wire type. FlushStateAsync sends a pending
    /// write only if its signal is a key here.
    /// </summary>
    private readonly Dictionary<string, (string Param, string WireType)> _writeParams = new(StringComparer.Ordinal);
    /// <summary>
    /// Reset on connect, on each start or stop, and on disconnect; it is given the connection
    /// generation when a run completes and when deciding on a loop restart.
    /// </summary>
    private readonly ProgramLoop _loop = new();

    private RoboDkClient? _client;
    /// <summary>
    /// Pointer of the resolved robot item; zero means none was resolved, and joint reads are
    /// skipped.
    /// </summary>
    private ulong _robot;
    private string? _robotName;
    private bool _connected;
    /// <summary>
    /// Set after the first successful connect, so RunProgramOnConnect starts the program only on
    /// the first connection and not on reconnects.
    /// </summary>
    private bool _startedOnce;
    /// <summary>
    /// Incremented on each successful connect and passed to _loop, so completion and restart
    /// decisions belong to the current connection.
    /// </summary>
    private int _connectionGeneration;

    private string? _speedSignal;
    private string? _loopSignal;
    private CommandTrigger<bool>? _runTrigger;
    private CommandTrigger<bool>? _stopTrigger;
    private CommandFeedback? _feedback;

    /// <summary>
    /// Issues from binding compilation; PublishIssues always lists them ahead of the runtime
    /// issues.
    /// </summary>
    private IReadOnlyList<SignalIssue> _compileIssues = Array.Empty<SignalIssue>();
    private readonly Dictionary<string, SignalIssue?> _runtimeIssues = new(StringComparer.Ordinal);
    /// <summary>
    /// Holds the latest value per signal from store subscriptions. A newer update overwrites an
    /// older one, so only the last value before a flush is sent.
    /// </summary>
    private readonly ConcurrentDictionary<string, object?> _pendingWrites = new();
    /// <summary>
    /// Last text sent per parameter, used to skip identical writes. It is cleared on connect, so
    /// after a reconnect each value is sent again once.
    /// </summary>
    private readonly Dictionary<string, string?> _lastSentParam = new(StringComparer.Ordinal);
    /// <summary>
    /// Last speed sent, in its wire form; null forces the next SendSpeedAsync to send.
    /// </summary>
    private int? _lastSentSpeed;
    /// <summary>
    /// True only right after a connect when no speed signal is bound and SimulationSpeed is above
    /// zero; it is consumed by the next flush.
    /// </summary>
    private bool _sendSettingsSpeed;
    private bool _sendRunMode;
    private bool _startOnConnect;
    /// <summary>
    /// Once set, it is never reset, so the closed-gate warning is logged once for the lifetime of
    /// the worker.
    /// </summary>
    private bool _writeGateWarned;

    private ulong _programItem;
    /// <summary>
    /// Volatile because StatusDetails and IsProgramRunning read it outside the cycle.
    /// </summary>
    private volatile bool _programRunning;
    private long _programStarts;
    private long _programRunsRejected;
    private int? _lastProgramStatus;

    /// <summary>
    /// Fixed buffer for up to 12 joint values; GetJointsAsync fills it and returns the count.
    /// </summary>
    private readonly double[] _joints = new double[12];
    private int _jointCount;
    /// <summary>
    /// Built once in the constructor and reused every cycle; it narrows the joint value at an index
    /// to float.
    /// </summary>
    private readonly Func<int, float> _axisAt;
    /// <summary>
    /// Output of one cycle; it is cleared at the start of ProcessAsync and flushed to the store in
    /// its finally block.
    /// </summary>
    private readonly Dictionary<string, object?> _batch = new(StringComparer.Ordinal);
    private long _cycles;
    private long _paramReads;
    private long _paramWrites;
    /// <summary>
    /// long.MinValue means never polled, which forces a parameter poll on the first cycle after
    /// connect.
    /// </summary>
    private long _lastParamPollTicks = long.MinValue;
    private volatile string? _lastCommandError;
    /// <summary>
    /// Set by LicenseError and cleared after the next successful connect; StatusDetails shows it.
    /// </summary>
    private volatile string? _licenseError;

    protected override int ReconnectDelaySec => _config.ReconnectDelaySec;

    /// <summary>
    /// Gives a budget for the whole connect sequence. Each timeout is raised to at least 50 ms.
    /// With both at their default of 5000 the result is 5000 + 6 × 5000 + 5000 = 40000 ms; the 6L
    /// keeps the product in long.
    /// </summary>
    protected override TimeSpan ConnectTimeout
    {
        get
        {
            RoboDkSettings rd = _config.RoboDk;
            int connectMs = Math.Max(50, rd?.ConnectTimeoutMs ?? 5000);
            int responseMs = Math.Max(50, rd?.ResponseTimeoutMs ?? 5000);
            return TimeSpan.FromMilliseconds(connectMs + 6L * responseMs + 5000);
        }
    }

    public override string WorkerName => "RoboDK:" + _config.Id;

    /// <summary>
    /// Every write to the station needs both the configured permission and the write seat held by
    /// the base class: run mode, speed, parameters and program starts.
    /// </summary>
    internal bool ShouldWriteToPlc => _config.AllowWebToPlc && HasWriteSeat;

    /// <summary>
    /// A snapshot for the dashboard, with counters read through Interlocked. "bindings" counts the
    /// write-side bindings: the write parameters, plus one each for a bound speed, loop, run or
    /// stop signal.
    /// </summary>
    public override object? StatusDetails
    {
        get
        {
            RoboDkSettings? rd = _config.RoboDk;
            if (rd is null) return null;
            return new
            {
                host = rd.Host,
                port = rd.Port,
                configuredRobot = rd.RobotName,
                resolvedRobot = _robotName,
                program = string.IsNullOrWhiteSpace(rd.ProgramName) ? null : rd.ProgramName,
                programRunning = _programRunning,
                programStarts = Interlocked.Read(ref _programStarts),
                programRunsRejected = Interlocked.Read(ref _programRunsRejected),
                lastProgramStatus = _lastProgramStatus,
                joints = Volatile.Read(ref _jointCount),
                cycles = Interlocked.Read(ref _cycles),
                paramReads = Interlocked.Read(ref _paramReads),
                paramWrites = Interlocked.Read(ref _paramWrites),
                requests = _client?.RequestCount ?? 0L,
                warning = _client?.LastWarning,
                lastCommandError = _lastCommandError,
                licenseError = _licenseError,
                bindings = _writeParams.Count + (_speedSignal is null ? 0 : 1) + (_loopSignal is null ? 0 : 1)
                    + (_runTrigger is null ? 0 : 1) + (_stopTrigger is null ? 0 : 1),
                readBindings = _readParams.Count,
                axes = _axisSignals.Count,
            };
        }
    }

    public RoboDkWorker(InterfaceConfig config, SignalStore store, ILogger<RoboDkWorker> logger)
        : base(logger)
    {
        _config = config;
        _store = store;
        _logger = logger;
        _axisAt = i => (float)_joints[i];
    }

    /// <summary>
    /// Falls back to default settings when the roboDk block is missing, so tests can compile
    /// bindings without one.
    /// </summary>
    internal void CompileSignalsForTest() => CompileSignals(_config.RoboDk ?? new RoboDkSettings());

    internal int PendingWriteCount => _pendingWrites.Count;

    internal bool IsProgramRunning => _programRunning;

    internal long CycleCount => Interlocked.Read(ref _cycles);

    /// <summary>
    /// Checks the settings in this order: the block is present, the host is not blank, and the port
    /// is within 1 to 65535. Any failure throws before a client is created.
    /// </summary>
    protected override async Task ConnectAsync(CancellationToken ct)
    {
        RoboDkSettings s = _config.RoboDk ?? throw new Exception("'" + WorkerName
            + "' fehlt der roboDk-Block.");
        if (string.IsNullOrWhiteSpace(s.Host))
            throw new Exception("'" + WorkerName + "' hat keinen RoboDK-Host konfiguriert.");
        if (s.Port is < 1 or > 65535)
            throw new Exception("'" + WorkerName + "' hat den ungültigen RoboDK-Port "
                + s.Port + ".");

        CompileSignals(s);
        _client = new RoboDkClient();
        await _client.ConnectAsync(s.Host, s.Port, s.ConnectTimeoutMs, s.ResponseTimeoutMs, ct).ConfigureAwait(false);
        // Only the handshake and the robot lookup sit inside this try, so a license rejection
        // there is recorded through LicenseError before the exception reaches the base class.
        try
        {
            await _client.HandshakeAsync(ct).ConfigureAwait(false);
            // Simulate run mode is forced only when writes are allowed; otherwise the one-time
            // gate warning is logged.
            if (s.ForceSimulateRunMode)
            {
                if (ShouldWriteToPlc) await _client.SetRunModeAsync(RoboDkClient.RunModeSimulate, ct).ConfigureAwait(false);
                else WarnGateClosed();
            }
            // A blank RobotName is sent as "", and an invalid result is then reported as no linked
            // robot rather than as a missing named robot.
            if (_axisSignals.Count > 0)
            {
                RoboDkItem robot = await _client.GetItemAsync(s.RobotName ?? "",
                    RoboDkClient.ItemTypeRobot, ct).ConfigureAwait(false);
                if (!robot.IsValid)
                    throw new Exception(string.IsNullOrWhiteSpace(s.RobotName)
                        ? "RoboDK liefert keinen verknüpften Roboter."
                        : "RoboDK-Roboter '" + s.RobotName + "' nicht gefunden.");
                _robot = robot.Pointer;
                _robotName = await _client.GetNameAsync(_robot, ct).ConfigureAwait(false);
            }
        }
        catch (RoboDkLicenseException ex)
        {
            throw LicenseError(ex);
        }

        // Reaching here means the connect succeeded, so every per-connection value is reset before
        // the first cycle.
        _licenseError = null;
        _connected = true;
        _connectionGeneration++;
        _loop.Reset();
        _programRunning = false;
        _programItem = 0;
        _lastSentParam.Clear();
        _lastSentSpeed = null;
        _lastParamPollTicks = long.MinValue;
        // Example: with no speed signal and SimulationSpeed 2, the first flush sends speed 2 once;
        // with a speed signal bound, the signal's values are used instead.
        _sendSettingsSpeed = _speedSignal is null && s.SimulationSpeed > 0;
        _sendRunMode = false;
        // True only if RunProgramOnConnect is set, program feedback exists, and this is the first
        // connect of the worker.
        _startOnConnect = s.RunProgramOnConnect && _feedback is not null && !_startedOnce;
        _startedOnce = true;
        // The triggers are armed after the state reset, so commands are only collected for the new
        // connection.
        _runTrigger?.Arm(_store);
        _stopTrigger?.Arm(_store);
        _logger.LogInformation("[{Worker}] verbunden mit RoboDK {Host}:{Port}, Manipulator {Robot}, {N} Parameter gelesen, {W} geschrieben, Ablauf {Prog}.",
            WorkerName, s.Host, s.Port, _robotName ?? "-", _readParams.Count, _writeParams.Count,
            _feedback is null ? "-" : "'" + s.ProgramName + "'");
    }

    /// <summary>
    /// Records the message for StatusDetails and returns the wrapped exception; callers throw it
    /// themselves.
    /// </summary>
    private Exception LicenseError(RoboDkLicenseException ex)
    {
        _licenseError = ex.Message;
        return new Exception("RoboDK hat die Lizenzprüfung abgelehnt: " + ex.Message
            + " (im Interface-Dashboard kein Erneut-Verbinden in Endlosschleife).", ex);
    }

    /// <summary>
    /// The unsubscribe handle goes to StoreUnsubscribes, so ClearStoreSubscriptions in
    /// DisconnectAsync removes it. The initial value uses TryAdd, so a value the subscription has
    /// already delivered is not overwritten by the older initial one.
    /// </summary>
    private void SubscribeState(string name)
    {
        StoreUnsubscribes.Add(_store.Subscribe(name, v => _pendingWrites[name] = v));
        if (_store.TryGetInitialWrite(name, out object? initial) && initial is not null)
            _pendingWrites.TryAdd(name, initial);
    }

    /// <summary>
    /// Fixed order per cycle: joints, parameter poll, pending writes, then program handling; writes
    /// are therefore sent before commands that are taken in the same cycle.
    /// </summary>
    protected override async Task ProcessAsync(CancellationToken ct)
    {
        RoboDkSettings s = _config.RoboDk!;
        RoboDkClient client = _client!;
        _batch.Clear();
        try
        {
            if (_robot != 0)
            {
                int count = await client.GetJointsAsync(_robot, _joints, ct).ConfigureAwait(false);
                Volatile.Write(ref _jointCount, count);
                AxisSignals.Publish(_batch, _axisSignals, Math.Min(count, _joints.Length), _axisAt);
            }

            // A ParamPollMs of zero or less polls every cycle. Example: with 1000 ms and the last
            // poll at tick 5000, a cycle at 5600 skips the poll and one at 6000 polls. The
            // unchecked subtraction keeps a tick wrap from throwing.
            long now = Environment.TickCount64;
            if (_readParams.Count > 0 && (s.ParamPollMs <= 0 || _lastParamPollTicks == long.MinValue
                || unchecked(now - _lastParamPollTicks) >= s.ParamPollMs))
            {
                _lastParamPollTicks = now;
                await PollParamsAsync(client, ct).ConfigureAwait(false);
            }

            await FlushStateAsync(client, s, ct).ConfigureAwait(false);
            await HandleProgramAsync(client, s, ct).ConfigureAwait(false);
        }
        catch (RoboDkLicenseException ex)
        {
            throw LicenseError(ex);
        }
        finally
        {
            // Values gathered before an exception are still written to the store.
            if (_batch.Count > 0) _store.SetMany(_batch);
        }

        // Only cycles that finish without an exception are counted; the delay is at least 1 ms
        // even if UpdateCycleMs is zero.
        Interlocked.Increment(ref _cycles);
        await Task.Delay(Math.Max(1, _config.UpdateCycleMs), ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Each failing binding records a runtime issue and keeps its previous store value. Issue
    /// changes are gathered so that PublishIssues runs at most once per poll. License exceptions
    /// are not caught here, so they end the cycle.
    /// </summary>
    private async Task PollParamsAsync(RoboDkClient client, CancellationToken ct)
    {
        bool issuesChanged = false;
        foreach ((string signal, string param, string wireType) in _readParams)
        {
            string? text;
            try
            {
                text = await client.GetParamAsync(param, ct).ConfigureAwait(false);
            }
            catch (RoboDkStatusException ex) when (ex is not RoboDkLicenseException)
            {
                // The parameter is not readable right now: the binding gets no new value and the
                // cycle continues with the others.
                issuesChanged |= SetRuntimeIssue(signal, new SignalIssue(signal, SignalIssueKinds.ReadFailed,
                    "RoboDK-Parameter '" + param + "' derzeit nicht lesbar: " + ex.Message));
                continue;
            }
            // Counts every answered read, including unset and unparsable values.
            Interlocked.Increment(ref _paramReads);
            if (text is null)
            {
                issuesChanged |= SetRuntimeIssue(signal, new SignalIssue(signal, SignalIssueKinds.ReadUnavailable,
                    "RoboDK-Parameter '" + param + "' nicht gesetzt."));
                continue;
            }
            if (!TryParseParam(text, wireType, out object? value))
            {
                issuesChanged |= SetRuntimeIssue(signal, new SignalIssue(signal, SignalIssueKinds.TypeMismatch,
                    "RoboDK-Parameter '" + param + "': Wert '" + Shorten(text) + "' ist kein " + wireType + "."));
                continue;
            }
            issuesChanged |= ClearRuntimeIssue(signal);
            _batch[signal] = value;
        }
        if (issuesChanged) PublishIssues();
    }

    /// <summary>
    /// When the gate is closed, all pending writes are dropped and not sent later if it opens. The
    /// speed is handled first and removed from the pending writes, so a speed value that fails
    /// coercion is dropped.
    /// </summary>
    private async Task FlushStateAsync(RoboDkClient client, RoboDkSettings s, CancellationToken ct)
    {
        if (_pendingWrites.IsEmpty && !_sendSettingsSpeed) return;
        if (!ShouldWriteToPlc)
        {
            _pendingWrites.Clear();
            _sendSettingsSpeed = false;
            WarnGateClosed();
            return;
        }
        if (_sendSettingsSpeed)
        {
            // No speed signal is bound: the configured speed is sent once after connecting.
            _sendSettingsSpeed = false;
            await SendSpeedAsync(client, s.SimulationSpeed, ct).ConfigureAwait(false);
        }
        else if (_speedSignal is not null && _pendingWrites.TryRemove(_speedSignal, out object? raw)
            && TryCoerce(raw, WireTypes.RealVar, out object? speed))
        {
            await SendSpeedAsync(client, (float)speed!, ct).ConfigureAwait(false);
        }

        bool issuesChanged = false;
        // A key without a write binding is left in the dictionary untouched. Losing the write seat
        // mid-loop returns at once and leaves the remaining writes pending.
        foreach (string signal in _pendingWrites.Keys)
        {
            if (!HasWriteSeat) return;
            if (!_writeParams.TryGetValue(signal, out (string Param, string WireType) target)
                || !_pendingWrites.TryRemove(signal, out object? value)) continue;
            if (!TryFormatParam(value!, target.WireType, out string text))
            {
                issuesChanged |= SetRuntimeIssue(signal, new SignalIssue(signal, SignalIssueKinds.InvalidValue,
                    "Wert '" + value + "' ist kein " + target.WireType + " für RoboDK-Parameter '"
                    + target.Param + "', nicht umsetzbar."));
                continue;
            }
            // Skips a write whose text equals the last text sent to that parameter.
            if (_lastSentParam.TryGetValue(target.Param, out string? last) && last == text) continue;
            try
            {
                await client.SetParamAsync(target.Param, text, ct).ConfigureAwait(false);
            }
            catch (RoboDkStatusException ex) when (ex is not RoboDkLicenseException)
            {
                issuesChanged |= SetRuntimeIssue(signal, new SignalIssue(signal, SignalIssueKinds.WriteRejected,
                    "RoboDK-Parameter '" + target.Param + "' nicht beschreibbar: " + ex.Message));
                continue;
            }
            // The text is recorded only after the station accepts it, so a rejected value is not
            // skipped when it arrives again.
            _lastSentParam[target.Param] = text;
            Interlocked.Increment(ref _paramWrites);
            issuesChanged |= ClearRuntimeIssue(signal);
        }
        if (issuesChanged) PublishIssues();
    }

    /// <summary>
    /// Compares values in their wire form, so a speed that maps to the same wire value as the last
    /// one sent is not sent again. On failure _lastSentSpeed keeps its old value and the error is
    /// stored for StatusDetails.
    /// </summary>
    private async Task SendSpeedAsync(RoboDkClient client, double speed, CancellationToken ct)
    {
        int wire = RoboDkCodec.SpeedToWire(speed);
        if (_lastSentSpeed == wire) return;
        try
        {
            await client.SetSimulationSpeedAsync(speed, ct).ConfigureAwait(false);
            _lastSentSpeed = wire;
        }
        catch (RoboDkStatusException ex) when (ex is not RoboDkLicenseException)
        {
            _lastCommandError = "Simulationsgeschwindigkeit nicht gesetzt: " + ex.Message;
            _logger.LogWarning("[{Worker}] Simulationsgeschwindigkeit nicht gesetzt: {Message}",
                WorkerName, ex.Message);
        }
    }

    /// <summary>
    /// Without program feedback there is no program handling. All queued stop commands are handled
    /// before the run commands, so a stop and a run in the same cycle end with the program started.
    /// Next the running program is polled; when it is no longer busy, completion is reported and
    /// _loop decides on a restart.
    /// </summary>
    private async Task HandleProgramAsync(RoboDkClient client, RoboDkSettings s, CancellationToken ct)
    {
        if (_feedback is null) return;
        if (_stopTrigger is not null)
            while (_stopTrigger.TryTake(out _)) await StopProgramAsync(client, s, ct).ConfigureAwait(false);
        if (_runTrigger is not null)
            while (_runTrigger.TryTake(out _)) await StartProgramAsync(client, s, ReasonCommand, ct).ConfigureAwait(false);
        if (_startOnConnect)
        {
            _startOnConnect = false;
            if (ShouldWriteToPlc) await StartProgramAsync(client, s, ReasonOnConnect, ct).ConfigureAwait(false);
            else WarnGateClosed();
        }

        if (!_programRunning) return;
        bool busy;
        try
        {
            busy = await client.IsBusyAsync(_programItem, ct).ConfigureAwait(false);
        }
        catch (RoboDkStatusException ex) when (ex is not RoboDkLicenseException)
        {
            // The program can no longer be watched: stop watching it.
            _programRunning = false;
            _feedback.Failed(_batch, "RoboDK-Ablauf '" + s.ProgramName + "' nicht mehr beobachtbar: " + ex.Message);
            return;
        }
        if (busy) return;

        _programRunning = false;
        _feedback.Completed(_batch);
        _loop.NoteDone(_connectionGeneration);
        if (_loop.TryConsumeRestart(LoopEnabled(s), ShouldWriteToPlc, _connectionGeneration))
            await StartProgramAsync(client, s, ReasonLooping, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// With a loop signal bound, only a stored bool true enables looping; null or any other type
    /// counts as false.
    /// </summary>
    private bool LoopEnabled(RoboDkSettings s)
    {
        if (_loopSignal is null) return s.LoopProgram;
        object? value = _store.Get(_loopSignal);
        return value is bool b && b;
    }

    /// <summary>
    /// A start while a run is tracked is counted as rejected and written to the error signal. The
    /// program item is looked up by name on every start. Losing the write seat after the lookup
    /// returns without any report.
    /// </summary>
    private async Task StartProgramAsync(RoboDkClient client, RoboDkSettings s, string reason, CancellationToken ct)
    {
        if (_programRunning)
        {
            // A start request while the program still runs is rejected and reported on the error signal.
            Interlocked.Increment(ref _programRunsRejected);
            _batch[_feedback!.ErrorName] = reason + "-Start verworfen: Ablauf '" + s.ProgramName + "' läuft noch.";
            _logger.LogWarning("[{Worker}] Ablauf-Start ({Reason}) verworfen - Ablauf läuft noch.", WorkerName, reason);
            return;
        }
        try
        {
            RoboDkItem program = await client.GetItemAsync(s.ProgramName, RoboDkClient.ItemTypeProgram, ct)
                .ConfigureAwait(false);
            if (!program.IsValid)
            {
                Fail("RoboDK-Ablauf '" + s.ProgramName + "' nicht gefunden.");
                return;
            }
            if (!HasWriteSeat) return;
            int status = await client.RunProgramAsync(program.Pointer, ct).ConfigureAwait(false);
            // The status returned by RunProgramAsync is only stored for StatusDetails.
            _lastProgramStatus = status;
            _programItem = program.Pointer;
        }
        catch (RoboDkStatusException ex) when (ex is not RoboDkLicenseException)
        {
            Fail("RoboDK-Ablauf '" + s.ProgramName + "' nicht startbar: " + ex.Message);
            return;
        }
        _loop.Reset();
        _programRunning = true;
        Interlocked.Increment(ref _programStarts);
        _feedback!.Started(_batch);
        _logger.LogInformation("[{Worker}] RoboDK-Ablauf '{Program}' gestartet ({Reason}).",
            WorkerName, s.ProgramName, reason);
    }

    /// <summary>
    /// Uses the remembered program item, or looks it up by name if none was started on this
    /// connection. A failed stop writes only the error signal and leaves _programRunning unchanged.
    /// </summary>
    private async Task StopProgramAsync(RoboDkClient client, RoboDkSettings s, CancellationToken ct)
    {
        try
        {
            ulong program = _programItem;
            if (program == 0)
            {
                RoboDkItem lookup = await client.GetItemAsync(s.ProgramName, RoboDkClient.ItemTypeProgram, ct)
                    .ConfigureAwait(false);
                if (!lookup.IsValid)
                {
                    StopFailed("RoboDK-Ablauf '" + s.ProgramName + "' nicht gefunden.");
                    return;
                }
                program = lookup.Pointer;
            }
            await client.StopAsync(program, ct).ConfigureAwait(false);
        }
        catch (RoboDkStatusException ex) when (ex is not RoboDkLicenseException)
        {
            StopFailed("RoboDK-Ablauf '" + s.ProgramName + "' nicht stoppbar: " + ex.Message);
            return;
        }
        _programRunning = false;
        _loop.Reset();
        _feedback!.Stopped(_batch);
        _logger.LogInformation("[{Worker}] RoboDK-Ablauf '{Program}' gestoppt.", WorkerName, s.ProgramName);
    }

    /// <summary>
    /// Reports a program start that could not be carried out on the feedback signals.
    /// </summary>
    private void Fail(string message)
    {
        _lastCommandError = message;
        _feedback!.Failed(_batch, message);
        _logger.LogWarning("[{Worker}] RoboDK: {Message}", WorkerName, message);
    }

    /// <summary>
    /// Reports a stop that could not be carried out on the error signal without ending the run.
    /// </summary>
    private void StopFailed(string message)
    {
        _lastCommandError = message;
        _batch[_feedback!.ErrorName] = message;
        _logger.LogWarning("[{Worker}] RoboDK: {Message}", WorkerName, message);
    }

    /// <summary>
    /// Wire types are matched by substring, in this order: string, bool, real, dint. String keeps
    /// the untrimmed text. Bool accepts true or false, or any finite number, so "0" gives false and
    /// "2.5" gives true. DInt rounds away from zero, so "2.5" gives 3 and "-2.5" gives -3, and it
    /// fails outside the int range. Any other wire type must still parse as a finite number, and
    /// then returns the raw text.
    /// </summary>
    internal static bool TryParseParam(string text, string wireType, out object? value)
    {
        string trimmed = text.Trim();
        if (wireType.Contains(WireTypes.StringToken, StringComparison.OrdinalIgnoreCase))
        {
            value = text;
            return true;
        }
        if (wireType.Contains(WireTypes.BoolToken, StringComparison.OrdinalIgnoreCase))
        {
            if (bool.TryParse(trimmed, out bool boolValue)) { value = boolValue; return true; }
            if (double.TryParse(trimmed, NumberStyles.Float, CultureInfo.InvariantCulture, out double bits)
                && double.IsFinite(bits))
            { value = bits != 0; return true; }
            value = false;
            return false;
        }
        if (!double.TryParse(trimmed, NumberStyles.Float, CultureInfo.InvariantCulture, out double number)
            || !double.IsFinite(number))
        {
            value = 0;
            return false;
        }
        if (wireType.Contains(WireTypes.RealToken, StringComparison.OrdinalIgnoreCase))
        {
            value = (float)number;
            return true;
        }
        if (wireType.Contains(WireTypes.DIntToken, StringComparison.OrdinalIgnoreCase))
        {
            double rounded = Math.Round(number, MidpointRounding.AwayFromZero);
            if (rounded is < int.MinValue or > int.MaxValue)
            {
                value = 0;
                return false;
            }
            value = (int)rounded;
            return true;
        }
        value = text;
        return true;
    }

    /// <summary>
    /// Coerces first, then formats: a bool becomes "1" or "0", a float uses round-trip "R" format,
    /// and an int uses invariant text. A non-finite float gives "0" but returns false. Coercion
    /// exceptions also give "0" and false.
    /// </summary>
    internal static bool TryFormatParam(object raw, string wireType, out string text)
    {
        try
        {
            object value = SignalValues.Coerce(raw, wireType);
            text = value switch
            {
                bool b => b ? "1" : "0",
                float f => float.IsFinite(f)
                    ? f.ToString("R", CultureInfo.InvariantCulture) : "0",
                int i => i.ToString(CultureInfo.InvariantCulture),
                _ => Convert.ToString(value, CultureInfo.InvariantCulture) ?? "0",
            };
            return value is not float nonFinite || float.IsFinite(nonFinite);
        }
        catch (Exception ex) when (ex is FormatException or InvalidCastException or OverflowException)
        {
            text = "0";
            return false;
        }
    }

    /// <summary>
    /// Returns false with a null value when coercion throws one of the three listed exceptions;
    /// this is logged only at debug level.
    /// </summary>
    private bool TryCoerce(object? raw, string wireType, out object? value)
    {
        try
        {
            value = SignalValues.Coerce(raw, wireType);
            return true;
        }
        catch (Exception ex) when (ex is FormatException or InvalidCastException or OverflowException)
        {
            _logger.LogDebug("[{Worker}] Schreibwert {Value} ungültig für '{Type}'.", WorkerName, raw, wireType);
            value = null;
            return false;
        }
    }

    /// <summary>
    /// Returns false when the stored issue is == to the new one. A warning is logged only for a new
    /// signal or a changed kind, so a new message of the same kind replaces the old one silently.
    /// </summary>
    private bool SetRuntimeIssue(string signal, SignalIssue issue)
    {
        if (_runtimeIssues.TryGetValue(signal, out SignalIssue? existing) && existing == issue) return false;
        if (existing is null || existing.Kind != issue.Kind)
            _logger.LogWarning("[{Worker}] Signal '{Signal}': {Message}", WorkerName, signal, issue.Message);
        _runtimeIssues[signal] = issue;
        return true;
    }

    /// <summary>
    /// True only if an issue was actually removed, so publishing happens only on a real change.
    /// </summary>
    private bool ClearRuntimeIssue(string signal) => _runtimeIssues.Remove(signal);

    private void PublishIssues()
    {
        var issues = new List<SignalIssue>(_compileIssues);
        issues.AddRange(_runtimeIssues.Values);
        SetSignalIssues(issues);
    }

    private void WarnGateClosed()
    {
        if (_writeGateWarned) return;
        _writeGateWarned = true;
        _logger.LogWarning("[{Worker}] Web->PLC-Übergabe geblockt: Berechtigung 'allowWebToPlc' fehlt.", WorkerName);
    }

    /// <summary>
    /// Texts longer than 60 characters are cut to their first 60 characters plus "...".
    /// </summary>
    private static string Shorten(string text) => text.Length > 60 ? text.Substring(0, 60) + "..." : text;

    /// <summary>
    /// The triggers and subscriptions are removed first, so no further writes queue up during
    /// teardown. A separate batch is used because _batch belongs to the cycle.
    /// </summary>
    protected override async Task DisconnectAsync()
    {
        _runTrigger?.Disarm();
        _stopTrigger?.Disarm();
        ClearStoreSubscriptions();
        _pendingWrites.Clear();

        RoboDkClient? client = _client;
        RoboDkSettings? s = _config.RoboDk;
        var batch = new Dictionary<string, object?>(StringComparer.Ordinal);
        bool stopped = false;
        // The stop is attempted only when the client is in sync, the connection had been
        // completed, StopProgramOnDisconnect is set, feedback exists and writes are allowed.
        if (client is not null && client.InSync && _connected && s is not null
            && s.StopProgramOnDisconnect && _feedback is not null && ShouldWriteToPlc)
        {
            try
            {
                // Has its own 1000 ms limit, independent of the worker token; any failure is only
                // logged at debug level.
                using var cts = new CancellationTokenSource(1000);
                ulong program = _programItem;
                if (program == 0)
                {
                    RoboDkItem lookup = await client.GetItemAsync(s.ProgramName,
                        RoboDkClient.ItemTypeProgram, cts.Token).ConfigureAwait(false);
                    program = lookup.Pointer;
                }
                if (program != 0)
                {
                    await client.StopAsync(program, cts.Token).ConfigureAwait(false);
                    stopped = true;
                    _feedback.Stopped(batch);
                }
            }
            catch (Exception ex)
            {
                _logger.LogDebug("[{Worker}] RoboDK-Ablauf beim Trennen nicht gestoppt: {Message}",
                    WorkerName, ex.Message);
            }
        }
        // A run that was tracked but not stopped here is reported as failed because the connection
        // was lost.
        if (_programRunning && _feedback is not null && !stopped)
            _feedback.Failed(batch, "Verbindung zur RoboDK-Station getrennt.");
        _programRunning = false;
        if (batch.Count > 0)
        {
            try { _store.SetMany(batch); }
            catch { /* Signal image may already be closed during shutdown. */ }
        }

        if (client is not null)
        {
            // The graceful close is tried only on a completed connection; the client is disposed
            // either way, and then all connection state and the fault are cleared.
            if (_connected) await client.CloseGracefullyAsync(CloseTimeoutMs).ConfigureAwait(false);
            client.Dispose();
        }
        _client = null;
        _connected = false;
        _robot = 0;
        _programItem = 0;
        _loop.Reset();
        ClearFault();
    }
}

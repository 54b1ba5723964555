/*
 * Links configured signals to a Denso controller over bCAP and keeps them in sync with the signal
 * store. Connecting compiles the signal list into plain variables, structured positions and
 * joint-angle signals, then opens the controller and fetches one variable handle per compiled
 * signal. Each cycle first sends queued writes, then reads every non-write variable, decodes
 * positions, reads joint angles and publishes everything in one store batch. Writes are queued by
 * store subscriptions keyed by signal name, so only the latest value per name is sent, and only
 * while the write gate is open. Teardown resets all handles, so the next connect starts clean.
 */
using System.Collections.Concurrent;
using Microsoft.Extensions.Logging;
using ORiN2.bCAP;
using dalnebex.Connect.Config;
using dalnebex.Connect.Core;
using dalnebex.Connect.Protocols.Denso;

namespace dalnebex.Connect.Workers;

/// <summary>
/// Denso adapter over bCAP: connects to a bCAP server, reads controller variables,
/// structured positions and joint angles each cycle and publishes them to the signal store.
/// <para>Writes are queued on value change and delivered the next cycle, only when
/// AllowWebToPlc is on and a write seat is taken (write gate).</para></summary>
public sealed class DensoWorker : WorkerBase
{
    /// <summary>One compiled signal. <see cref="Symbol"/> is the controller's variable
    /// name.</summary>
    private sealed record CompiledSignal(string Name, string Symbol, string Type, bool IsWrite);

    private readonly InterfaceConfig _config;
    private readonly SignalStore _store;
    private readonly ILogger<DensoWorker> _logger;
    /// <summary>
    /// Null before connect and after teardown; ProcessAsync throws when it is null.
    /// </summary>
    private bCAPClient? _client;
    /// <summary>
    /// Controller and robot handles use 0 for "not acquired", which SafeTeardown checks before
    /// releasing.
    /// </summary>
    private int _controller;
    private int _robot;
    private readonly List<CompiledSignal> _signals = new();
    private readonly Dictionary<string, CompiledSignal> _writeByName = new();
    /// <summary>
    /// Keyed by signal name, not controller symbol; filled in ConnectAsync and emptied by
    /// SafeTeardown.
    /// </summary>
    private readonly Dictionary<string, int> _handles = new();
    /// <summary>
    /// Key is the zero-based joint index (joint 1 is stored at key 0); the value is the store
    /// signal name.
    /// </summary>
    private readonly Dictionary<int, string> _axisSignals = new();
    /// <summary>
    /// A newer value for a name overwrites an unsent older one, so each drain sends at most one
    /// value per name.
    /// </summary>
    private readonly ConcurrentDictionary<string, object> _pendingWrites = new();
    private readonly Dictionary<string, PositionBinding> _positions = new(StringComparer.Ordinal);
    /// <summary>
    /// Never reset, so the gate warning is logged once per worker instance.
    /// </summary>
    private bool _writeGateWarned;

    /// <summary>
    /// Marker queued for position writes; the actual pose is read from the store when the write is
    /// drained.
    /// </summary>
    private static readonly object PositionPending = new();

    private sealed class PositionBinding
    {
        public PositionBinding(string name, string symbol, bool isWrite)
        {
            Name = name;
            Symbol = symbol;
            IsWrite = isWrite;
            Pose = new PoseSignals(name);
        }

        public string Name { get; }
        public string Symbol { get; }
        public bool IsWrite { get; }
        public PoseSignals Pose { get; }
        /// <summary>
        /// Stays -1, matching the store default, until a controller value is decoded.
        /// </summary>
        public int Figure = -1;
    }

    public DensoWorker(InterfaceConfig config, SignalStore store, ILogger<DensoWorker> logger)
        : base(logger)
    {
        _config = config;
        _store = store;
        _logger = logger;
    }

    protected override int ReconnectDelaySec => _config.ReconnectDelaySec;

    public override string WorkerName => $"Denso-{_config.Id}";

    /// <summary>Cell safeguard gate: allow-switch on + a seat taken.</summary>
    internal bool ShouldWriteToPlc => _config.AllowWebToPlc && HasWriteSeat;

    protected override TimeSpan ConnectTimeout => TimeSpan.FromSeconds(30);

    public override object? StatusDetails
    {
        get
        {
            var settings = _config.Denso;
            // Without a Denso block there are no details to report.
            if (settings == null) return null;
            return new
            {
                settings.Host,
                settings.ControllerName,
                ControllerType = settings.ControllerType.ToString(),
                Mode = settings.ConnectRealRobot ? "RealRobot" : "Wincaps",
                variables = _signals.Count,
                positions = _positions.Count,
                joints = _axisSignals.Count
            };
        }
    }

    protected override Task ConnectAsync(CancellationToken ct)
    {
        var settings = _config.Denso
            ?? throw new Exception($"[{WorkerName}] No 'Denso' block configured.");
        if (string.IsNullOrWhiteSpace(settings.Host))
            throw new Exception($"[{WorkerName}] Host (bCAP server name) must not be empty.");
        if (!settings.ConnectRealRobot && string.IsNullOrWhiteSpace(settings.WincapsProject))
            throw new Exception($"[{WorkerName}] WincapsProject must not be empty (or set ConnectRealRobot=true).");

        // Compiling first resets the queue and subscriptions, so a reconnect does not duplicate
        // them, and it defines which handles are fetched below.
        CompileSignals(settings);
        try
        {
            _client = new bCAPClient($"tcp:{settings.Host}", settings.TimeoutMs, settings.Retry);
            _client.Service_Start($"WatchDogTimer={settings.WatchdogMs}");
            // Only two provider strings exist: RC9, or PacScara for every other controller type.
            var type = settings.ControllerType == DensoControllerType.RC9 ? "CaoProv.DENSO.RC9" : "CaoProv.DENSO.PacScara";
            // A real robot gets an empty option string; otherwise the project path has '/' turned
            // into '\', so "Proj/cell" becomes "Proj\cell".
            var pcode = settings.ConnectRealRobot ? "" : $"Project={settings.WincapsProject.Replace('/', '\\')},Workspace=Work";
            _controller = _client.Controller_Connect(settings.ControllerName, type, "", pcode);
            // A robot handle is taken only when joint signals exist; 0 makes ProcessAsync skip the
            // CurAngle read.
            _robot = _axisSignals.Count > 0 ? _client.Controller_GetRobot(_controller, settings.ControllerName, "") : 0;
            _handles.Clear();
            foreach (var signal in _signals)
            {
                // Positions get handles here too, because they are in _signals; one failing symbol
                // aborts the whole connect.
                _handles[signal.Name] = _client.Controller_GetVariable(_controller, signal.Symbol, "");
            }
            foreach (var position in _positions.Values)
            {
                // Only writable positions are seeded, because read positions refresh their figure
                // on every cycle.
                if (!position.IsWrite || !_handles.TryGetValue(position.Name, out var handle)) continue;
                // A failed figure read is logged and the connect goes on, leaving Figure at -1.
                try { CaptureFigure(position, _client.Variable_GetValue(handle)); }
                catch (Exception ex) { _logger.LogWarning("[{Worker}] Denso '{Symbol}' figure read failed: {Message}", WorkerName, position.Symbol, ex.Message); }
            }
        }
        catch (Exception ex)
        {
            // Partially acquired handles are released before rethrowing, so a retry starts from
            // zero handles.
            SafeTeardown();
            throw new Exception(
                $"Failed to connect '{settings.Host}' (project '{(settings.ConnectRealRobot ? "RealRobot" : "WINCAPS")}'): {ex.Message}", ex);
        }
        _logger.LogInformation("[{Worker}] Denso adapter running ({Type} via bCAP '{Host}'; {Count} variables, {Joints} joint axes).",
            WorkerName, settings.ControllerType, settings.Host, _signals.Count, _axisSignals.Count);
        return Task.CompletedTask;
    }

    /// <summary>Compiles signals + axis signals so config errors surface without a controller.</summary>
    internal void CompileSignalsForTest() => CompileSignals(_config.Denso ?? new DensoSettings());

    internal int PendingWriteCount => _pendingWrites.Count;

    /// <summary>Runs the write gate and drain logic without a bCAP client: writes drain
    /// only when allowed AND a seat exists, denied writes are dropped.
    /// <paramref name="write"/> receives (wire symbol, value).</summary>
    internal void FlushWritesForTest(Action<string, object> write)
    {
        if (_pendingWrites.IsEmpty) return;
        // Mirrors FlushWrites, but without the one-time warning.
        if (!ShouldWriteToPlc) { _pendingWrites.Clear(); return; }
        DrainWrites((symbol, _, value) => write(symbol, value));
    }

    /// <summary>Applies a structured read the way ProcessAsync does, without the controller.</summary>
    internal bool ApplyPositionReadForTest(string name, object? raw)
    {
        if (!_positions.TryGetValue(name, out var position)) return false;
        var batch = new Dictionary<string, object>();
        var applied = ApplyPositionRead(position, raw, batch);
        if (batch.Count > 0) _store.SetMany(batch);
        return applied;
    }

    /// <summary>Seeds a configuration figure from the controller as ConnectAsync would.</summary>
    internal void CaptureFigureForTest(string name, object? raw) => CaptureFigure(_positions[name], raw);

    private void CompileSignals(DensoSettings settings)
    {
        _signals.Clear();
        _writeByName.Clear();
        _axisSignals.Clear();
        _positions.Clear();
        _pendingWrites.Clear();
        ClearStoreSubscriptions();
        var issues = new List<SignalIssue>();
        foreach (var sig in _config.Signals)
        {
            // Axis addresses become read-only float signals defaulting to 0 and skip symbol
            // resolution.
            if (AutoSignalRegistry.TryParseAxisAddress(sig.ProtocolAddress, out var joint))
            {
                _store.Register(sig.Name, SignalDirection.Read, 0f, false);
                _axisSignals[joint - 1] = sig.Name;
                continue;
            }

            // A type that already has a direction is kept; otherwise the prefix comes from Type
            // and the kind from DataType, e.g. Type "write", DataType "INT" gives "W int", and
            // Type "status" with no DataType gives "R real".
            var type = SignalDirection.HasDirection(sig.Type) ? sig.Type : (sig.Type.Contains("write", StringComparison.OrdinalIgnoreCase) ? "W " : "R ") + KindOf(sig.DataType);
            if (DensoSymbol.TryParsePosition(sig.ProtocolAddress, out var positionSymbol))
            {
                CompilePosition(sig.Name, positionSymbol, type.Contains("W", StringComparison.OrdinalIgnoreCase) || SignalDirection.IsInput(type));
                continue;
            }

            var symbol = DensoSymbol.Resolve(sig.ProtocolAddress, type);
            if (symbol == null)
            {
                _logger.LogWarning("[{Worker}] Denso signal '{Name}': unsupported symbol '{Symbol}', skipping.", WorkerName, sig.Name, sig.ProtocolAddress);
                // An unresolvable symbol is recorded as an issue and gets no store entry or
                // handle.
                issues.Add(new SignalIssue(sig.Name, SignalIssueReason.InvalidAddress, $"'{sig.ProtocolAddress}' is not a b-CAP variable symbol"));
                continue;
            }
            _store.Register(sig.Name, type, DensoSymbol.DefaultValue(type), false);
            var isWrite = type.Contains("W", StringComparison.OrdinalIgnoreCase) || SignalDirection.IsInput(type);
            var compiled = new CompiledSignal(sig.Name, symbol, type, isWrite);
            _signals.Add(compiled);
            if (isWrite)
            {
                _writeByName[sig.Name] = compiled;
                // The unsubscribe is kept so ClearStoreSubscriptions can detach it on recompile or
                // disconnect.
                StoreUnsubscribes.Add(_store.Subscribe(sig.Name, v => _pendingWrites[sig.Name] = v));
                // TryAdd keeps any value the subscription has already queued instead of replacing
                // it with the initial one.
                if (_store.TryGetInitialWrite(sig.Name, out var initial) && initial != null)
                    _pendingWrites.TryAdd(sig.Name, initial);
            }
        }
        AxisSignals.RegisterDefaults(_store, _config.Id, settings.AxisCount, _axisSignals);
        SetSignalIssues(issues);
    }

    private void CompilePosition(string name, string symbol, bool isWrite)
    {
        var position = new PositionBinding(name, symbol, isWrite);
        // The position's own name holds its configuration figure as an int, defaulting to -1.
        _store.Register(name, SignalTypes.Int, -1, false);
        position.Pose.Register(_store, isWrite ? SignalDirection.Write : SignalDirection.Read);
        _positions[name] = position;
        // Listing the position as a signal gives it a handle and a place in the read loop; write
        // positions are skipped there.
        _signals.Add(new CompiledSignal(name, symbol, isWrite ? SignalDirection.Write : SignalDirection.Read, isWrite));
        if (!isWrite) return;
        // Any change in the pose family arms one pending write for the whole position.
        foreach (var part in position.Pose.SignalNames)
            StoreUnsubscribes.Add(_store.Subscribe(part, _ => _pendingWrites[name] = PositionPending));
    }

    // Seeds the position's configuration figure from the controller value.
    private void CaptureFigure(PositionBinding position, object? raw)
    {
        // An undecodable value leaves the previous figure untouched.
        if (!DensoSymbol.TryReadPosition(raw, out _, out var figure)) return;
        position.Figure = figure;
        _store.Set(position.Name, figure);
    }

    private bool ApplyPositionRead(PositionBinding position, object? raw, IDictionary<string, object> batch)
    {
        if (!DensoSymbol.TryReadPosition(raw, out var pose, out var figure)) return false;
        position.Figure = figure;
        // The pose fields and the figure go into the same batch, so the store receives them
        // together.
        position.Pose.Publish(batch, pose);
        batch[position.Name] = figure;
        return true;
    }

    /// <summary>
    /// Matching ignores case and surrounding spaces, e.g. " int4" gives "int"; null or unknown
    /// types fall back to "real".
    /// </summary>
    private static string KindOf(string? dataType) => dataType?.Trim().ToUpperInvariant() switch
    {
        "BOOL" => "bool",
        "INT" or "INT4" or "UINT" => "int",
        "FLOAT" or "REAL" => "real",
        _ => "real"
    };

    protected override async Task ProcessAsync(CancellationToken ct)
    {
        var client = _client ?? throw new Exception($"[{WorkerName}] Denso client is not connected.");
        try
        {
            // Queued writes go out before this cycle's reads.
            FlushWrites(client);
            var batch = new Dictionary<string, object>();

            foreach (var signal in _signals)
            {
                // Write signals are never read back from the controller.
                if (signal.IsWrite || !_handles.TryGetValue(signal.Name, out var handle)) continue;
                var raw = client.Variable_GetValue(handle);
                if (_positions.TryGetValue(signal.Name, out var position))
                {
                    // Positions never fall through to plain conversion; a null value is skipped
                    // silently, and other undecodable values are logged at debug level.
                    if (!ApplyPositionRead(position, raw, batch) && raw != null)
                        _logger.LogDebug("[{Worker}] Denso '{Symbol}': '{Type}' is not a decodable position.", WorkerName, signal.Symbol, raw.GetType().Name);
                    continue;
                }
                if (raw == null) continue;
                batch[signal.Name] = DensoSymbol.ConvertIncoming(raw, signal.Type);
            }
            if (_robot != 0 && _axisSignals.Count > 0)
            {
                // The angles are used only when the result is a double array; its length bounds
                // which joints Publish fills.
                var angles = client.Robot_Execute(_robot, "CurAngle", "") as double[];
                if (angles != null)
                    AxisSignals.Publish(batch, _axisSignals, angles.Length, i => (float)angles[i]);
            }
            // One SetMany per cycle, and only when something was read.
            if (batch.Count > 0) _store.SetMany(batch);
        }
        catch (Exception ex)
        {
            // Any bCAP failure is wrapped and rethrown, which also skips this cycle's delay.
            throw new Exception($"bCAP signal exchange failed: {ex.Message}", ex);
        }
        // The delay never drops below 10 ms, e.g. UpdateCycleMs 0 still waits 10 ms.
        await Task.Delay(Math.Max(10, _config.UpdateCycleMs), ct);
    }

    /// <summary>Write gate: drain the queue only when allowed AND a seat exists; clear
    /// pending writes when gated off; warns only once.</summary>
    private void FlushWrites(bCAPClient client)
    {
        if (_pendingWrites.IsEmpty) return;
        if (!ShouldWriteToPlc)
        {
            // Values queued while the gate is closed are discarded and are not replayed when it
            // opens.
            _pendingWrites.Clear();
            if (!_writeGateWarned)
            {
                _writeGateWarned = true;
                _logger.LogWarning("[{Worker}] Writes dropped: AllowWebToPlc is off or no write seat is taken (T/ACT or D/ACT controlPoint).", WorkerName);
            }
            return;
        }
        DrainWrites((_, name, value) =>
        {
            // A name without a handle is dropped without a write.
            if (_handles.TryGetValue(name, out var handle)) client.Variable_PutValue(handle, value);
        });
    }

    /// <summary>Drains the write queue through <paramref name="emit"/> (controller write / test
    /// capture), positions converted to their wire value.</summary>
    private void DrainWrites(Action<string, string, object> emit)
    {
        // Keys are copied first, so names queued during the drain wait for the next flush.
        foreach (var name in _pendingWrites.Keys.ToArray())
        {
            // If the seat is lost mid-drain, the remaining entries stay queued.
            if (!HasWriteSeat) return;
            // The entry is removed before emitting, so a throwing write does not requeue it.
            if (!_pendingWrites.TryRemove(name, out var value)) continue;
            if (_positions.TryGetValue(name, out var position))
            {
                if (position.IsWrite)
                    emit(position.Symbol, name, DensoSymbol.ToWireValue(position.Pose.Read(_store), position.Figure));
                continue;
            }
            if (_writeByName.TryGetValue(name, out var signal))
                emit(signal.Symbol, name, value);
        }
    }

    protected override Task DisconnectAsync()
    {
        // Subscriptions are detached first, so store changes during teardown do not queue new
        // writes.
        ClearStoreSubscriptions();
        _pendingWrites.Clear();
        SafeTeardown();
        return Task.CompletedTask;
    }

    private void SafeTeardown()
    {
        var client = _client;
        try
        {
            if (client == null) return;
            // Release order is robot, controller, then service; each step ignores its own failure.
            if (_robot != 0) { try { client.Robot_Release(_robot); } catch { /* best effort */ } }
            if (_controller != 0) { try { client.Controller_Disconnect(_controller); } catch { /* best effort */ } }
            try { client.Service_Stop(); } catch { /* best effort */ }
        }
        finally
        {
            // The finally block runs even on the early return, so state is always reset to "not
            // connected".
            _robot = 0;
            _controller = 0;
            _handles.Clear();
            _client = null;
        }
    }
}

/*
 * Streams robot state from a Universal Robots controller and turns it into signal store values,
 * and sends output bits back when signals are written. ConnectAsync compiles the configured
 * signals first, then sets up the recipes, starts the stream and launches a background receive
 * loop. That loop decodes each data package into _received under _stateLock. ProcessAsync runs on
 * the worker loop: it copies the newest state into _published, publishes it as one batch and
 * flushes queued writes. Writes reach the worker through store subscriptions and wait in
 * _pendingWrites until the next flush.
 */
using System.Buffers.Binary;
using System.Collections.Concurrent;
using Microsoft.Extensions.Logging;
using dalnebex.Connect.Config;
using dalnebex.Connect.Core;
using dalnebex.Connect.Workers;

namespace dalnebex.Connect.Protocols.UniversalRobots;

/// <summary>
/// Universal Robots worker over RTDE (protocol version 2). On connect it negotiates the version,
/// sets up one output recipe (joint angles, digital I/O bits, robot/safety mode, runtime state) at
/// OutputFrequency and, when output signals are written, one input recipe for the standard and
/// configurable digital outputs, then starts the stream. Joint angles arrive in radians and are
/// published in degrees. Writes are gated by AllowWebToPlc and the write seat.
/// </summary>
public sealed class UniversalRobotsWorker : WorkerBase
{
    /// <summary>
    /// UrState.TryRead reads these values by position, so their order must match the indexes it
    /// checks (1 joints, 2 input bits, 3 output bits, 4 robot mode, 5 safety mode, 6 runtime
    /// state).
    /// </summary>
    internal static readonly string[] OutputNames =
    [
        "timestamp", "actual_q", "actual_digital_input_bits", "actual_digital_output_bits",
        "robot_mode", "safety_mode", "runtime_state",
    ];

    /// <summary>
    /// FlushWritesAsync sends its four bytes in this order: standard mask, standard value,
    /// configurable mask, configurable value.
    /// </summary>
    internal static readonly string[] InputNames =
    [
        "standard_digital_output_mask", "standard_digital_output",
        "configurable_digital_output_mask", "configurable_digital_output",
    ];

    /// <summary>runtime_state value of a running program.</summary>
    internal const uint RuntimePlaying = 2;

    private readonly InterfaceConfig _config;
    private readonly SignalStore _store;
    private readonly ILogger<UniversalRobotsWorker> _logger;

    private RtdeClient? _client;
    private CancellationTokenSource? _ioCts;
    private Task? _receiveTask;
    /// <summary>
    /// The controller's id for the output recipe; ReceiveLoopAsync ignores data packages whose
    /// first byte is any other id.
    /// </summary>
    private byte _outputRecipe;
    /// <summary>
    /// Null when no write signal is compiled; FlushWritesAsync does nothing while it is null.
    /// </summary>
    private byte? _inputRecipe;
    /// <summary>
    /// Types the controller answered for OutputNames; TryRead checks them and uses them to size
    /// each package.
    /// </summary>
    private string[] _outputTypes = Array.Empty<string>();

    // compiled signals
    private readonly Dictionary<int, string> _axisSignals = new();
    /// <summary>
    /// Signals that only read bits or status fields; PublishLatest fills them from _published.
    /// </summary>
    private readonly List<(string Name, UniversalRobotsAddress Address)> _reads = new();
    /// <summary>
    /// Write signals by name; FlushWritesAsync only sends names found here.
    /// </summary>
    private readonly Dictionary<string, UniversalRobotsAddress> _writes = new(StringComparer.Ordinal);
    private IReadOnlyList<SignalIssue> _compileIssues = Array.Empty<SignalIssue>();
    /// <summary>
    /// Keeps only the newest value per signal name; a second write before a flush replaces the
    /// first.
    /// </summary>
    private readonly ConcurrentDictionary<string, object?> _pendingWrites = new();
    /// <summary>
    /// Stops the gate warning from being logged again on every cycle; it is reset once writing is
    /// allowed.
    /// </summary>
    private bool _writeGateWarned;

    // newest data package (receive loop) and the copy being published (worker loop)
    private readonly object _stateLock = new();
    /// <summary>
    /// Filled by the receive loop and read by StatusDetails, always under _stateLock.
    /// </summary>
    private readonly UrState _received = new();
    /// <summary>
    /// Only the worker loop touches this copy, so publishing needs no lock.
    /// </summary>
    private readonly UrState _published = new();
    /// <summary>
    /// Count of decoded packages; PublishLatest compares it with _publishedPackages to skip cycles
    /// with no new data.
    /// </summary>
    private long _packages;
    private long _publishedPackages;
    private long _malformed;
    /// <summary>
    /// Environment.TickCount64 of the last package of any kind; ProcessAsync uses it for the
    /// silence timeout.
    /// </summary>
    private long _lastPackageTicks;
    /// <summary>
    /// Created once in the constructor so each publish cycle reuses the same delegate.
    /// </summary>
    private readonly Func<int, float> _axisAt;
    private readonly Dictionary<string, object> _batch = new(StringComparer.Ordinal);
    private long _writesSent;

    public UniversalRobotsWorker(InterfaceConfig config, SignalStore store, ILogger<UniversalRobotsWorker> logger) : base(logger)
    {
        _config = config;
        _store = store;
        _logger = logger;
        // Converts radians to degrees, e.g. 1.5708 rad gives about 90.0.
        _axisAt = i => (float)(_published.Joints[i] * (180.0 / Math.PI));
    }

    public override string WorkerName => "UniversalRobots:" + _config.Id;

    internal bool ShouldWriteToPlc => _config.AllowWebToPlc && HasWriteSeat;

    protected override int ReconnectDelaySec => _config.ReconnectDelaySec;

    /// <summary>
    /// Covers the five timed steps of ConnectAsync plus 5 s. With ConnectTimeoutMs 5000 that is
    /// 30000 ms. Values under 100 are raised to 100, which gives 5500 ms.
    /// </summary>
    protected override TimeSpan ConnectTimeout =>
        TimeSpan.FromMilliseconds(5L * Math.Max(100, _config.UniversalRobots?.ConnectTimeoutMs ?? 5000) + 5000);

    internal int PendingWriteCount => _pendingWrites.Count;
    internal long PackageCount => Interlocked.Read(ref _packages);
    internal void CompileSignalsForTest() => CompileSignals();

    public override object? StatusDetails
    {
        get
        {
            var s = _config.UniversalRobots;
            if (s is null) return null;
            int robotMode, safetyMode; uint runtime;
            // Takes a consistent snapshot, because the receive loop may be writing these fields.
            lock (_stateLock) { robotMode = _received.RobotMode; safetyMode = _received.SafetyMode; runtime = _received.RuntimeState; }
            // Before the first package the fields hold defaults rather than robot values, so they
            // are reported as null.
            bool any = Interlocked.Read(ref _packages) > 0;
            return new
            {
                host = s.Host,
                port = s.RtdePort,
                frequency = s.OutputFrequency,
                packages = Interlocked.Read(ref _packages),
                malformedPackages = Interlocked.Read(ref _malformed),
                robotMode = any ? robotMode : (int?)null,
                safetyMode = any ? safetyMode : (int?)null,
                runtimeState = any ? runtime : (uint?)null,
                lastMessage = _client?.LastMessage,
                writesSent = Interlocked.Read(ref _writesSent),
                axisSignals = _axisSignals.Count,
                readSignals = _reads.Count,
                writeSignals = _writes.Count,
            };
        }
    }

    public override string? PreflightConfigurationError()
    {
        var s = _config.UniversalRobots;
        if (s is null) return "Universal Robots settings are missing";
        if (string.IsNullOrWhiteSpace(s.Host)) return "Universal Robots host is not configured";
        if (s.RtdePort is < 1 or > 65535) return $"Invalid RTDE port {s.RtdePort}";
        // Rejects zero, negative values and anything above 500.
        if (!(s.OutputFrequency > 0) || s.OutputFrequency > 500) return $"Invalid RTDE output frequency {s.OutputFrequency} (1 to 500 Hz)";
        return null;
    }

    protected override async Task ConnectAsync(CancellationToken ct)
    {
        // Checks the configuration before any network activity, so a bad setup fails as a
        // configuration error.
        if (PreflightConfigurationError() is { } preflight) throw new WorkerConfigurationException(preflight);
        var s = _config.UniversalRobots!;
        var timeoutMs = Math.Max(100, s.ConnectTimeoutMs);

        // Must run before the recipes are set up, because the compiled write list decides whether
        // an input recipe is requested.
        CompileSignals();

        var client = new RtdeClient();
        // Stored before connecting so StatusDetails and a later DisconnectAsync can reach this
        // client even if a later step throws.
        _client = client;
        await client.ConnectAsync(s.Host, s.RtdePort, timeoutMs, ct).ConfigureAwait(false);
        if (!await client.NegotiateVersionAsync(timeoutMs, ct).ConfigureAwait(false))
            throw new WorkerConfigurationException($"RTDE {s.Host}:{s.RtdePort} refused protocol version {RtdeClient.ProtocolVersion}");

        var (outRecipe, outTypes) = await client.SetupOutputsAsync(s.OutputFrequency, OutputNames, timeoutMs, ct).ConfigureAwait(false);
        CheckRecipe(OutputNames, outTypes, "output");
        _outputRecipe = outRecipe;
        _outputTypes = outTypes;

        // Cleared so a reconnect without write signals does not reuse the previous session's
        // recipe id.
        _inputRecipe = null;
        if (_writes.Count > 0)
        {
            var (inRecipe, inTypes) = await client.SetupInputsAsync(InputNames, timeoutMs, ct).ConfigureAwait(false);
            CheckRecipe(InputNames, inTypes, "input");
            _inputRecipe = inRecipe;
        }

        if (!await client.StartAsync(timeoutMs, ct).ConfigureAwait(false))
            throw new IOException($"RTDE {s.Host}:{s.RtdePort} refused to start the data stream");

        // Seeds the liveness clock so the first ProcessAsync does not time out before any package
        // arrives.
        Interlocked.Exchange(ref _lastPackageTicks, Environment.TickCount64);
        _ioCts = new CancellationTokenSource();
        var token = _ioCts.Token;
        // The loop watches its own token from _ioCts, which DisconnectAsync cancels.
        _receiveTask = Task.Run(() => ReceiveLoopAsync(client, token), CancellationToken.None);
        ClearFault();
        _logger.LogInformation("[{Worker}] RTDE connected to {Host}:{Port} at {Hz} Hz: {Axes} axes, {Reads} reads, {Writes} writes",
            WorkerName, s.Host, s.RtdePort, s.OutputFrequency, _axisSignals.Count, _reads.Count, _writes.Count);
    }

    /// <summary>
    /// A count mismatch is a protocol error. An unknown variable is a configuration error. A
    /// variable already in use is raised as an IOException.
    /// </summary>
    private static void CheckRecipe(string[] names, string[] types, string kind)
    {
        if (types.Length != names.Length)
            throw new InvalidDataException($"RTDE {kind} recipe answered {types.Length} types for {names.Length} variables");
        for (int i = 0; i < names.Length; i++)
        {
            if (types[i] == RtdeClient.NotFound)
                throw new WorkerConfigurationException($"RTDE {kind} variable '{names[i]}' is not known to this controller");
            if (types[i] == RtdeClient.InUse) // held by another client (or our own dropped session): retry with back-off
                throw new IOException($"RTDE {kind} variable '{names[i]}' is already controlled by another RTDE client");
        }
    }

    /// <summary>
    /// Clears earlier subscriptions and lists first, so compiling again on reconnect does not
    /// subscribe twice. A signal is rejected at the first failed check: bad address, type mismatch,
    /// duplicate channel, then axis range.
    /// </summary>
    private void CompileSignals()
    {
        ClearStoreSubscriptions();
        _pendingWrites.Clear();
        _axisSignals.Clear();
        _reads.Clear();
        _writes.Clear();

        var issues = new List<SignalIssue>();
        // Limits the configured axis count to 0..MaxAxes; a missing setting gives 0.
        int axisCount = Math.Clamp(_config.UniversalRobots?.AxisCount ?? 0, 0, UniversalRobotsAddressParser.MaxAxes);
        // Case-insensitive, so two addresses that differ only in letter case count as duplicates.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var signal in _config.Signals)
        {
            if (!UniversalRobotsAddressParser.TryParse(signal.ProtocolAddress, out var address, out var error))
            {
                issues.Add(new SignalIssue(signal.Name, SignalIssueKinds.BadAddress, error!));
                continue;
            }
            // A declared type only has to match the address when it carries a direction; otherwise
            // the address's wire type is used as is.
            if (SignalDirection.HasDirection(signal.Type)
                && !string.Equals(signal.Type, address.WireType, StringComparison.OrdinalIgnoreCase))
            {
                issues.Add(new SignalIssue(signal.Name, SignalIssueKinds.TypeMismatch,
                    $"{address.Normalized} is a {address.WireType} Universal Robots item, got {signal.Type}"));
                continue;
            }
            if (!seen.Add(address.Normalized))
            {
                issues.Add(new SignalIssue(signal.Name, SignalIssueKinds.DuplicateChannel,
                    $"{address.Normalized} is bound by more than one signal"));
                continue;
            }
            // Axis indexes are 1-based: with axisCount 6, index 6 is accepted and index 7 is
            // rejected.
            if (address.Kind == UrAddressKind.Axis && address.Index > axisCount)
            {
                issues.Add(new SignalIssue(signal.Name, SignalIssueKinds.ChannelOutOfRange,
                    $"{address.Normalized} is outside the configured axis count {axisCount}"));
                continue;
            }

            _store.Register(signal.Name, address.WireType, SignalValues.Default(address.WireType));
            // Stored 0-based, so axis 1 maps to Joints[0].
            if (address.Kind == UrAddressKind.Axis) _axisSignals[address.Index - 1] = signal.Name;
            else if (address.IsWrite)
            {
                _writes[signal.Name] = address;
                var name = signal.Name;
                // Each store change replaces the queued value for this signal.
                StoreUnsubscribes.Add(_store.Subscribe(name, v => _pendingWrites[name] = v));
                // TryAdd leaves any value the subscription has already queued in place.
                if (_store.TryGetInitialWrite(name, out var initial) && initial is not null) _pendingWrites.TryAdd(name, initial);
            }
            else _reads.Add((signal.Name, address));
        }
        AxisSignals.RegisterDefaults(_store, _config.Id, axisCount, _axisSignals);
        _compileIssues = issues;
        SetSignalIssues(issues);
    }

    private async Task ReceiveLoopAsync(RtdeClient client, CancellationToken ct)
    {
        try
        {
            while (!ct.IsCancellationRequested)
            {
                // Null means the controller closed the connection; the worker is then faulted and
                // the loop ends.
                var package = await client.ReadPackageAsync(ct).ConfigureAwait(false);
                if (package is null) { Fault(new IOException("RTDE connection closed by the controller")); return; }
                // Any package, including text messages, counts as a sign of life.
                Interlocked.Exchange(ref _lastPackageTicks, Environment.TickCount64);
                var (type, payload) = package.Value;
                if (type == RtdeCommand.TextMessage)
                {
                    _logger.LogInformation("[{Worker}] controller message: {Message}", WorkerName, client.LastMessage);
                    continue;
                }
                // Skips other commands, empty payloads and packages for other recipe ids.
                if (type != RtdeCommand.DataPackage || payload.Length < 1 || payload[0] != _outputRecipe) continue;
                bool ok;
                // When TryRead returns false it has changed nothing, so _received keeps the
                // previous good package.
                lock (_stateLock) ok = _received.TryRead(payload.AsSpan(1), _outputTypes);
                // Only the first malformed package is logged; later ones only raise the counter.
                if (ok) Interlocked.Increment(ref _packages);
                else if (Interlocked.Increment(ref _malformed) == 1)
                    _logger.LogWarning("[{Worker}] RTDE data package does not match the output recipe ({Length} bytes)", WorkerName, payload.Length);
            }
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { }
        catch (Exception ex) when (!ct.IsCancellationRequested)
        {
            // Faults the worker only when the failure was not caused by stopping; errors raised
            // after cancellation fall through to the last catch and are ignored.
            Fault(new IOException("RTDE receive failed: " + ex.Message, ex));
        }
        catch { }
    }

    /// <summary>
    /// A receive failure surfaces here as an exception on the worker loop.
    /// </summary>
    protected override async Task ProcessAsync(CancellationToken ct)
    {
        ThrowIfFaulted();
        var s = _config.UniversalRobots!;
        var silentMs = Environment.TickCount64 - Interlocked.Read(ref _lastPackageTicks);
        // The limit is the larger of the connect timeout and ten package periods. At 125 Hz with
        // 5000 ms the limit is 5000 ms. At 1 Hz with 500 ms it is 10000 ms.
        var aliveMs = Math.Max(Math.Max(100, s.ConnectTimeoutMs), (int)(10_000 / Math.Max(1, s.OutputFrequency)));
        if (silentMs > aliveMs)
            throw new TimeoutException($"RTDE {s.Host}:{s.RtdePort} sent no package for {silentMs} ms (limit {aliveMs} ms)");

        // Publishing comes before the write flush, and the delay ends the cycle.
        _batch.Clear();
        PublishLatest();
        if (_batch.Count > 0) _store.SetMany(_batch);
        await FlushWritesAsync(ct).ConfigureAwait(false);
        await Task.Delay(Math.Max(1, _config.UpdateCycleMs), ct).ConfigureAwait(false);
    }

    private void PublishLatest()
    {
        // The counter is read first, so a package that arrives during the copy is still seen as
        // new on the next cycle.
        var packages = Interlocked.Read(ref _packages);
        if (packages == _publishedPackages) return;
        // The lock is held only for the copy; degree and bit conversion happen outside it.
        lock (_stateLock) _received.CopyTo(_published);
        // Recording the count lets later cycles skip republishing until a new package arrives.
        _publishedPackages = packages;

        AxisSignals.Publish(_batch, _axisSignals, _published.Joints.Length, _axisAt);
        foreach (var (name, address) in _reads)
        {
            // Bit flags test one bit, e.g. Bit 3 with InputBits 0b1000 gives true. The last case
            // publishes either a running flag or the raw runtime state.
            _batch[name] = address.Kind switch
            {
                UrAddressKind.DigitalIn or UrAddressKind.ConfigurableIn => (_published.InputBits >> address.Bit & 1) != 0,
                UrAddressKind.DigitalOut or UrAddressKind.ConfigurableOut => (_published.OutputBits >> address.Bit & 1) != 0,
                UrAddressKind.Status => address.Item == UniversalRobotsAddressParser.StatusRobotMode ? _published.RobotMode : _published.SafetyMode,
                _ => address.Item == UniversalRobotsAddressParser.RuntimeRunning
                    ? _published.RuntimeState == RuntimePlaying
                    : (object)(int)_published.RuntimeState,
            };
        }
    }

    /// <summary>Collects the pending output writes into one input package: a mask of the bits to set and
    /// their values, per bank.</summary>
    private async Task FlushWritesAsync(CancellationToken ct)
    {
        // Does nothing without an input recipe.
        if (_pendingWrites.IsEmpty || _inputRecipe is not { } recipe) return;
        // While the gate is closed, queued values are dropped rather than kept for later.
        if (!ShouldWriteToPlc)
        {
            _pendingWrites.Clear();
            if (!_writeGateWarned)
            {
                _writeGateWarned = true;
                _logger.LogWarning("[{Worker}] AllowWebToPlc is off or no write seat is held — robot outputs are not written", WorkerName);
            }
            return;
        }
        // Re-arms the warning so it is logged again the next time the gate closes.
        _writeGateWarned = false;

        byte stdMask = 0, stdValue = 0, cfgMask = 0, cfgValue = 0;
        // Each name is removed as it is read, so a value that arrives during the flush is kept for
        // the next cycle.
        foreach (var name in _pendingWrites.Keys)
        {
            if (!_writes.TryGetValue(name, out var address) || !_pendingWrites.TryRemove(name, out var raw)) continue;
            bool on;
            // A value that cannot be read as a bool is skipped; other signals are still sent.
            try { on = (bool)SignalValues.Coerce(raw, address.WireType); }
            catch (Exception ex) when (ex is FormatException or InvalidCastException or OverflowException)
            {
                _logger.LogDebug("[{Worker}] write value {Value} is not valid for '{Type}'", WorkerName, raw, address.WireType);
                continue;
            }
            // Index selects the bit, e.g. Index 2 gives 0b100. The mask marks the bit to change
            // and the value byte carries its new state.
            byte bit = (byte)(1 << address.Index);
            if (address.Kind == UrAddressKind.DigitalOut)
            {
                stdMask |= bit;
                stdValue = on ? (byte)(stdValue | bit) : (byte)(stdValue & ~bit);
            }
            else
            {
                cfgMask |= bit;
                cfgValue = on ? (byte)(cfgValue | bit) : (byte)(cfgValue & ~bit);
            }
        }
        // If every value was invalid, nothing is sent.
        if (stdMask == 0 && cfgMask == 0) return;
        // Byte order follows InputNames. Bits outside the masks are left unchanged.
        await _client!.SendInputsAsync(recipe, [stdMask, stdValue, cfgMask, cfgValue], ct).ConfigureAwait(false);
        Interlocked.Increment(ref _writesSent);
    }

    /// <summary>
    /// Tears down in a fixed order: pause the stream while the loop still runs (capped at 500 ms),
    /// cancel the loop, dispose the client, then wait up to 2 s for the loop to end. Errors in
    /// these steps are ignored so the teardown always finishes.
    /// </summary>
    protected override async Task DisconnectAsync()
    {
        ClearStoreSubscriptions();
        _pendingWrites.Clear();
        var client = _client;
        if (client is not null && _receiveTask is { IsCompleted: false })
        {
            using var cts = new CancellationTokenSource(500);
            try { await client.SendPauseAsync(cts.Token).ConfigureAwait(false); } catch { }
        }
        try { _ioCts?.Cancel(); } catch { }
        client?.Dispose();
        if (_receiveTask is not null)
        {
            try { await _receiveTask.WaitAsync(TimeSpan.FromSeconds(2)).ConfigureAwait(false); } catch { }
        }
        _client = null;
        _receiveTask = null;
        _ioCts?.Dispose();
        _ioCts = null;
        // Clears the fault after the loop has stopped, so a late fault from it is not left set for
        // the next connection.
        ClearFault();
    }

    /// <summary>One decoded output data package.</summary>
    private sealed class UrState
    {
        public double Timestamp;
        /// <summary>
        /// Allocated once, so decoding and copying reuse the same array.
        /// </summary>
        public readonly double[] Joints = new double[UniversalRobotsAddressParser.MaxAxes];
        public ulong InputBits;
        public ulong OutputBits;
        public int RobotMode;
        public int SafetyMode;
        public uint RuntimeState;

        /// <summary>Reads the values in <see cref="OutputNames"/> order; false when the package is short or typed otherwise.</summary>
        public bool TryRead(ReadOnlySpan<byte> data, string[] types)
        {
            int expected = 0;
            foreach (var t in types) expected += RtdeTypes.SizeOf(t);
            if (data.Length != expected || types.Length != OutputNames.Length
                || types[1] != "VECTOR6D" || types[2] != "UINT64" || types[3] != "UINT64"
                || types[4] != "INT32" || types[5] != "INT32" || types[6] != "UINT32")
                return false;
            Timestamp = BinaryPrimitives.ReadDoubleBigEndian(data);
            int at = RtdeTypes.SizeOf(types[0]);
            for (int i = 0; i < 6; i++, at += 8) Joints[i] = BinaryPrimitives.ReadDoubleBigEndian(data[at..]);
            InputBits = BinaryPrimitives.ReadUInt64BigEndian(data[at..]); at += 8;
            OutputBits = BinaryPrimitives.ReadUInt64BigEndian(data[at..]); at += 8;
            RobotMode = BinaryPrimitives.ReadInt32BigEndian(data[at..]); at += 4;
            SafetyMode = BinaryPrimitives.ReadInt32BigEndian(data[at..]); at += 4;
            RuntimeState = BinaryPrimitives.ReadUInt32BigEndian(data[at..]);
            return true;
        }

        /// <summary>
        /// Copies into the target's existing array instead of allocating a new one.
        /// </summary>
        public void CopyTo(UrState target)
        {
            target.Timestamp = Timestamp;
            Array.Copy(Joints, target.Joints, Joints.Length);
            target.InputBits = InputBits;
            target.OutputBits = OutputBits;
            target.RobotMode = RobotMode;
            target.SafetyMode = SafetyMode;
            target.RuntimeState = RuntimeState;
        }
    }
}

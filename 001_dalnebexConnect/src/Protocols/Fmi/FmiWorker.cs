using System.Globalization;
using Microsoft.Extensions.Logging;
using dalnebex.Connect.Api;
using dalnebex.Connect.Config;
using dalnebex.Connect.Core;
using dalnebex.Connect.Workers;

namespace dalnebex.Connect.Protocols.Fmi;

/// <summary>
/// Runs a Functional Mock-up Unit for co-simulation and exposes its variables as
/// interface signals (<see href="https://fmi-standard.org/"/>).
///
/// Each cycle advances the simulation in fixed steps until the simulation time has
/// caught up with the wall-clock time that has passed since the connect. This way, the
/// simulation's speed matches real time. Pending inputs are written before the steps,
/// and outputs are read after them.
///
/// An FMU allows only one instance per process. The worker holds this instance until
/// it disconnects.
/// </summary>
public sealed class FmiWorker : WorkerBase, IDiscoveryCapable
{
    /// <summary>
    /// Message stating that the FMU allows only one instance per process.
    /// </summary>
    internal const string OncePerProcessMessage =
        "FMU allows one instance per process — restart the gateway";

    /// <summary>Status with which the master reports that the FMU could not be loaded.</summary>
    private const int LoadFailedStatus = 5;

    /// <summary>
    /// One monotonic clock serves all workers. Only differences of its readings are used, so its
    /// starting point does not matter.
    /// </summary>
    private static readonly System.Diagnostics.Stopwatch ProcessClock =
        System.Diagnostics.Stopwatch.StartNew();

    /// <summary>
    /// Highest start generation per interface ID over the whole process lifetime. The
    /// counter lives outside the worker instance, so a replaced worker goes on counting.
    /// </summary>
    private static readonly System.Collections.Concurrent.ConcurrentDictionary<string, long> StartGenerations = new(StringComparer.Ordinal);

    /// <summary>
    /// Volatile because ApplyLiveConfig swaps it while the worker loop reads it.
    /// </summary>
    private volatile InterfaceConfig _config;
    private readonly SignalStore _store;
    private readonly FmuStore _fmuStore;
    private readonly IFmiNative _native;
    private readonly Microsoft.Extensions.Logging.ILogger<FmiWorker> _logger;
    private FmiThread? _thread;
    /// <summary>
    /// 0 means no master. Every native call that uses it runs inside _thread.RunAsync.
    /// </summary>
    private long _master;

    /// <summary>
    /// Set by <see cref="ConnectAsync"/> when the FMU cannot be loaded. Instead of
    /// throwing, the next <see cref="ProcessAsync"/> iteration reports it permanently
    /// (<see cref="MarkConfigurationError"/>).
    /// </summary>
    private string? _permanentError;

    /// <summary>
    /// Whether the once-only warning for a suppressed write has been logged.
    /// </summary>
    private volatile bool _writeGateWarned;

    /// <summary>
    /// Set when PLC writes are enabled at runtime and consumed by
    /// <see cref="FlushWrites"/>, which then re-enqueues every non-null initial write once.
    /// </summary>
    private int _reseedOnGateOpen;

    /// <summary>Whether the once-only overrun warning for this connection was logged.</summary>
    private bool _overrunWarned;

    /// <summary>Whether the once-only fell-behind warning for this connection was logged.</summary>
    private bool _fellBehindWarned;

    /// <summary>
    /// Simulated time: <c>_steps * StepSize</c>.
    /// </summary>
    private double _time;

    /// <summary>Number of steps since the connect.</summary>
    private long _steps;

    /// <summary>Wall-clock time at which the simulation started; moved forward when the worker skips a lag.</summary>
    private double _wallOrigin;

    /// <summary>Maximum number of steps one cycle may run. A larger lag is skipped instead of replayed.</summary>
    internal const int MaxCatchUpSteps = 50;
    private FmuMeta? _meta;
    private long _startGeneration;
    private readonly Dictionary<string, Binding> _inputs = new(StringComparer.Ordinal);
    private readonly List<Binding> _outputs = [];
    /// <summary>
    /// Store callbacks fill this on other threads, and the FMI thread drains it. There is one entry
    /// per signal, so a newer value replaces an unsent older one.
    /// </summary>
    private readonly System.Collections.Concurrent.ConcurrentDictionary<string, object?> _pendingWrites = new();
    /// <summary>
    /// Signals already warned about a failed read; cleared on each connect.
    /// </summary>
    private readonly HashSet<string> _readFailWarned = new(StringComparer.Ordinal);

    /// <summary>
    /// Index of the FMU within the master, or -1 while detached.
    /// </summary>
    private int _fmuIndex = -1;

    /// <summary>Current wall-clock time in seconds on the monotonic process clock (seam for tests).</summary>
    internal Func<double> Clock { get; set; } = () => ProcessClock.Elapsed.TotalSeconds;

    public FmiWorker(
        InterfaceConfig config,
        SignalStore store,
        FmuStore fmuStore,
        Microsoft.Extensions.Logging.ILogger<FmiWorker> logger,
        IFmiNative? native = null) : base(logger)
    {
        _config = config;
        _store = store;
        _fmuStore = fmuStore;
        _logger = logger;
        // Tests pass a fake; otherwise the process-wide native binding is used.
        _native = native ?? FmiNativeBinding.Instance;
    }

    public override string WorkerName => "Fmi_" + _config.Id;
    internal InterfaceConfig Config => _config;
    public string InterfaceId => _config.Id;

    protected override int ReconnectDelaySec => _config.ReconnectDelaySec;

    /// <summary>
    /// Connecting extracts and loads the FMU, which can take longer than the
    /// base timeout on a loaded host.
    /// </summary>
    protected override TimeSpan ConnectTimeout => TimeSpan.FromSeconds(30);

    /// <summary>
    /// Single gate for all inbound writes: inputs reach the FMU only when web-to-PLC
    /// writes are allowed and the worker holds the write seat.
    /// </summary>
    internal bool ShouldWriteToPlc => _config.AllowWebToPlc && HasWriteSeat;

    /// <summary>
    /// Adopts a changed configuration while the FMU keeps running. A newly enabled
    /// <see cref="InterfaceConfig.AllowWebToPlc"/> opens the write gate, re-arms the
    /// write-gate warning and re-sends the initial writes.
    /// </summary>
    internal void ApplyLiveConfig(InterfaceConfig config)
    {
        ArgumentNullException.ThrowIfNull(config);
        // A config for another interface is rejected rather than adopted.
        if (!string.Equals(config.Id, _config.Id, StringComparison.Ordinal))
            throw new ArgumentException(
                $"Target id {config.Id} does not match interface id {_config.Id}.", nameof(config));

        var oldConfig = _config;
        if (ReferenceEquals(oldConfig, config))
            return;

        _config = config;
        // Only the off-to-on transition re-arms. Turning writes off needs nothing here, because
        // FlushWrites checks the gate on every flush.
        if (!oldConfig.AllowWebToPlc && config.AllowWebToPlc)
        {
            _writeGateWarned = false;
            // Seed writes dropped while the gate was closed are re-enqueued at the next flush.
            Interlocked.Exchange(ref _reseedOnGateOpen, 1);
            _logger.LogInformation("FMI {Worker}: PLC writes enabled at runtime — seed values pending re-send", WorkerName);
        }
    }

    private string Sha => _config.Fmi?.FmuSha256 ?? "";

    private double StepSize
    {
        get
        {
            double s = _config.Fmi?.StepSize ?? 0.01;
            // Zero, negative, NaN or infinite values fall back to 0.01 s, so the step count always
            // divides by a positive finite step.
            return s > 0 && double.IsFinite(s) ? s : 0.01;
        }
    }

    private IReadOnlyDictionary<string, string> StartOverrides =>
        _config.Fmi?.StartOverrides ?? new Dictionary<string, string>();

    internal static long StartGenerationOf(string interfaceId) =>
        StartGenerations.TryGetValue(interfaceId, out long generation) ? generation : 0;

    internal long StartGeneration => Interlocked.Read(ref _startGeneration);

    public override object? StatusDetails =>
        _meta == null ? null : new
        {
            model = _meta.ModelName,
            sha256 = _meta.Sha256,
            simulationTime = _time,
            clock = _time,
            stepCount = _steps,
            stepSize = StepSize,
            startGeneration = StartGeneration,
        };

    public override string? PreflightConfigurationError()
    {
        // Root causes in the order a fix would be attempted.
        if (!FmiNative.IsSupportedPlatform)
            return "FMI is not supported on this platform";
        if (FmuStore.NormalizeSha(Sha) == null)
            return "Select an FMU file";
        if (_fmuStore is null)
            return "FMU store is not available";
        if (!_fmuStore.IsTrusted(Sha))
            return "FMU is not trusted — re-import the file";
        if (_fmuStore.GetExtractedDirectory(Sha) == null)
            return "Extracted FMU directory is missing — re-import the file";
        if (!_native.IsAvailable)
            return "Native FMI library libfmi2.so.0 was not found";
        return null;
    }

    // ---------------------------------------------------------------- connect

    /// <summary>
    /// Resolves the configured signals against the FMU variables and registers
    /// them in the <see cref="SignalStore"/>.
    /// </summary>
    private void CompileSignals()
    {
        // Everything from a previous connect is dropped first, so a reconnect neither
        // double-subscribes nor replays stale writes.
        _inputs.Clear();
        _outputs.Clear();
        _pendingWrites.Clear();
        // The reseed flag is cleared because the initial writes are queued below anyway.
        Interlocked.Exchange(ref _reseedOnGateOpen, 0);
        ClearStoreSubscriptions();

        _meta = _fmuStore?.GetMeta(Sha);
        var issues = new List<SignalIssue>();

        foreach (var sig in _config.Signals)
        {
            if (string.IsNullOrWhiteSpace(sig.Name)) continue;

            var variable = ResolveVariable(sig.ProtocolAddress);
            if (variable is null)
            {
                issues.Add(new SignalIssue(sig.Name, "Unknown variable",
                    $"FMU has no variable '{sig.ProtocolAddress}'", null));
                continue;
            }
            if (!FmiVariableMap.TryMap(variable, out string wireType, out string dataType, out bool isInput, out string reason))
            {
                issues.Add(new SignalIssue(sig.Name, "Unsupported variable",
                    $"Variable '{variable.Name}' not supported: {reason}", null));
                continue;
            }

            // Start overrides affect input initial values only.
            object? startOverride = isInput && StartOverrides.TryGetValue(variable.Name, out var overrideLiteral)
                ? FmiStartOverrideRules.StoreValue(wireType, overrideLiteral)
                : null;
            object? startValue = startOverride ?? FmiVariableMap.StartValue(wireType, variable.Start);
            _store.Register(sig.Name, wireType, startValue, true);

            var binding = new Binding(sig.Name, variable.ValueReference, dataType, wireType, isInput, startValue);
            if (isInput)
            {
                _inputs[sig.Name] = binding;
                string name = sig.Name;
                if (startOverride != null)
                {
                    // The override becomes the store value before the subscription is armed.
                    if (!Equals(_store.Get(sig.Name), startOverride) || !_store.IsInitialized(sig.Name))
                        _store.Set(sig.Name, startOverride);
                    // The subscription is added only after the Set, so that Set cannot run through
                    // this callback. The FMU receives the override through ApplyStartOverrides
                    // instead.
                    StoreUnsubscribes.Add(_store.Subscribe(name, v => _pendingWrites[name] = v));
                }
                else
                {
                    StoreUnsubscribes.Add(_store.Subscribe(name, v => _pendingWrites[name] = v));
                    // An initial write that differs from the start value is sent to the FMU.
                    if (_store.TryGetInitialWrite(sig.Name, out object? initial) && initial != null && !Equals(initial, startValue))
                        _pendingWrites.TryAdd(sig.Name, initial);
                }
            }
            else
            {
                _outputs.Add(binding);
            }
        }

        SetSignalIssues(issues);
    }

    /// <summary>Resolves by numeric value reference, preferring a mappable variable, or by exact name.</summary>
    private FmuVariable? ResolveVariable(string address)
    {
        if (_meta == null || string.IsNullOrWhiteSpace(address)) return null;
        string a = address.Trim();
        // An address that parses as a uint is always looked up as a value reference, never as a
        // name. Among aliases sharing it, a mappable variable is preferred; an unmappable fallback
        // is then reported as unsupported.
        if (uint.TryParse(a, NumberStyles.Integer, CultureInfo.InvariantCulture, out uint vr))
            return _meta.Variables.FirstOrDefault(v => v.ValueReference == vr
                && FmiVariableMap.TryMap(v, out _, out _, out _, out _)) ??
                _meta.Variables.FirstOrDefault(v => v.ValueReference == vr);
        // Names match exactly and case-sensitively against the trimmed address.
        return _meta.Variables.FirstOrDefault(v => string.Equals(v.Name, a, StringComparison.Ordinal));
    }

    protected override async Task ConnectAsync(CancellationToken ct)
    {
        var directory = _fmuStore?.GetExtractedDirectory(Sha)
            ?? throw new InvalidOperationException("Extracted FMU directory is missing");

        // Per-connection state is reset before CompileSignals, so the once-only warnings can fire
        // again after a reconnect.
        _readFailWarned.Clear();
        _permanentError = null;
        _overrunWarned = false;
        _fellBehindWarned = false;
        _time = 0;
        _steps = 0;
        CompileSignals();
        double tolerance = _config.Fmi?.Tolerance ?? 1e-6;

        // Every native call runs on this dedicated thread, from creation through Destroy in
        // DisconnectAsync.
        _thread = new FmiThread(WorkerName);
        await _thread.RunAsync(() =>
        {
            _master = _native.MasterCreate();
            if (_master == 0) throw new InvalidOperationException("fmiMaster_Create returned 0");

            int rc = _native.AddFmu(_master, directory, out _fmuIndex);
            if (rc == FmiStatus.OK)
            {
                // Start overrides go on before setup.
                string? overrideError = ApplyStartOverrides();
                if (overrideError != null)
                {
                    ForwardLog(_native.DrainLog(_master));
                    _permanentError = overrideError;
                    // Returns without Setup. The master stays for DisconnectAsync to destroy, and
                    // ProcessAsync reports the error.
                    return;
                }
                rc = _native.Setup(_master, 0, tolerance);
            }

            // The log is drained after both success and failure, then inspected for the
            // load-failure text.
            string log = _native.DrainLog(_master);
            ForwardLog(log);

            if (rc == FmiStatus.OK)
            {
                // Counts successful starts of this interface id only: 1 for the first, 2 after a
                // reconnect or a replacement worker.
                Interlocked.Exchange(ref _startGeneration,
                    StartGenerations.AddOrUpdate(_config.Id, 1, (_, n) => n + 1));
                return;
            }

            // A second instance of the same FMU inside one process cannot be loaded.
            // The only recovery is a gateway restart, which the status must say plainly.
            if (rc == LoadFailedStatus)
            {
                // Either marker in the log selects the restart message. Any other log goes to
                // FmiLoadDiagnosis and falls back to its last line.
                _permanentError = !log.Contains("once per process", StringComparison.OrdinalIgnoreCase)
                                  && !log.Contains("already been one created", StringComparison.OrdinalIgnoreCase)
                    // Any other load failure is a broken or mismatched FMU: say so plainly.
                    ? FmiLoadDiagnosis.Describe(log, null)
                        ?? "FMU could not be loaded (fmiInstantiateSlave)" + (string.IsNullOrWhiteSpace(log) ? "" : " — last FMU log: " + LastLine(log))
                    : "FMU could not be loaded (fmiInitializeSlave) — FMUs of one model can run only one instance " +
                      "per process. Restart the gateway to clear it.";
                return;
            }

            // Other non-OK statuses throw, unlike the load failures above, which end as permanent
            // errors.
            throw new FmiException("FMU could not be loaded: " + FmiStatus.Name(rc) +
                (string.IsNullOrWhiteSpace(log) ? "" : " — last FMU log: " + LastLine(log)));
        }).ConfigureAwait(false);

        // Taken after the load so connect time is not counted as lag.
        _wallOrigin = Clock();

        if (_permanentError == null)
            _logger.LogInformation("FMI {Worker}: connected to {Model}, {In} inputs, {Out} outputs, step {Step} s",
                WorkerName, _meta?.ModelName, _inputs.Count, _outputs.Count, StepSize);
    }

    /// <summary>
    /// One iteration: steps the simulation up to wall-clock time, then waits for the
    /// rest of the update cycle.
    /// </summary>
    protected override async Task ProcessAsync(CancellationToken ct)
    {
        // A permanent error is logged and marked, then the loop waits until cancellation instead
        // of retrying.
        if (_permanentError != null)
        {
            _logger.LogError("FMI {Worker}: {Msg}", WorkerName, _permanentError);
            MarkConfigurationError(_permanentError);
            await Task.Delay(Timeout.Infinite, ct).ConfigureAwait(false);
            return;
        }

        var sw = System.Diagnostics.Stopwatch.StartNew();
        int synced = await StepToWallClockAsync().ConfigureAwait(false);

        // Start-to-start pacing: if a cycle needs more than the update cycle,
        // its successor starts immediately afterwards.
        int remaining = _config.UpdateCycleMs - (int)sw.ElapsedMilliseconds;
        // The overrun is warned once per connection; later overruns stay silent.
        if (remaining < 0 && !_overrunWarned)
        {
            _overrunWarned = true;
            _logger.LogWarning("FMI {Worker}: {N} steps for one cycle took {Ms} ms (update cycle {Cycle} ms) — cycles run back to back",
                WorkerName, synced, sw.ElapsedMilliseconds, _config.UpdateCycleMs);
        }
        // For example, with a 100 ms cycle and 30 ms of stepping the delay is 70 ms. After 130 ms
        // of stepping it is clamped to 1 ms.
        await Task.Delay(Math.Max(1, remaining), ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Runs as many steps as the simulation time lags behind the wall clock, at most
    /// <see cref="MaxCatchUpSteps"/>; a larger lag is skipped rather than replayed.
    /// Writes pending inputs first and publishes the outputs afterwards. Returns the
    /// number of steps run.
    /// </summary>
    private async Task<int> StepToWallClockAsync()
    {
        double step = StepSize;
        // Seconds the simulation trails the wall clock since connect, minus any lag already
        // skipped.
        double lag = Clock() - _wallOrigin - _time;
        // The 1e-9 absorbs rounding. A 0.3 s lag at 0.1 s steps divides to 2.9999999999999996 and
        // would floor to 2 without it.
        long due = lag <= 0 ? 0 : (long)Math.Floor(lag / step + 1e-9);
        if (due > MaxCatchUpSteps)
        {
            // For example, a 2 s lag at 0.01 s steps gives 200 steps due. Moving the origin skips
            // 1.5 s, and 50 steps cover the remaining 0.5 s.
            double skipped = lag - MaxCatchUpSteps * step;
            _wallOrigin += skipped;
            if (!_fellBehindWarned)
            {
                _fellBehindWarned = true;
                _logger.LogWarning("FMI {Worker}: fell behind, skipping {Seconds} s of simulation time (at most {Cap} steps per cycle)",
                    WorkerName, skipped.ToString("0.###", CultureInfo.InvariantCulture), MaxCatchUpSteps);
            }
            else
            {
                _logger.LogDebug("FMI {Worker}: still behind, skipping {Seconds} s",
                    WorkerName, skipped.ToString("0.###", CultureInfo.InvariantCulture));
            }
            due = MaxCatchUpSteps;
        }
        if (due == 0)
            return 0;

        int count = (int)due;
        var outputs = await _thread!.RunAsync(() =>
        {
            // Inputs are written once before the batch, so every step of this cycle sees the same
            // inputs.
            FlushWrites();
            for (int i = 0; i < count; i++)
            {
                int rc = _native.Step(_master, step);
                if (rc != FmiStatus.OK)
                {
                    // The log is forwarded before throwing so the FMU's own reason is logged;
                    // _time still shows the last completed step.
                    ForwardLog(_native.DrainLog(_master));
                    throw new FmiException($"Step failed: {FmiStatus.Name(rc)} at t={_time.ToString("0.###", CultureInfo.InvariantCulture)}s" +
                        " — see the FMU log");
                }
                _steps++;
                // Derived from the step count rather than summed, so rounding does not accumulate
                // over long runs.
                _time = _steps * step;
            }
            ForwardLog(_native.DrainLog(_master));
            return ReadOutputs();
        }).ConfigureAwait(false);

        // Published as one batch after leaving the FMI thread; signals whose read failed are
        // absent from it.
        if (outputs.Count > 0)
            _store.SetMany(outputs);
        return count;
    }

    protected override async Task DisconnectAsync()
    {
        // Subscriptions go first, so no new writes are queued while the FMU shuts down.
        ClearStoreSubscriptions();
        _pendingWrites.Clear();

        var thread = _thread;
        // Cleared before the await, so a second DisconnectAsync returns at once.
        _thread = null;
        if (thread == null) return;

        try
        {
            await thread.RunAsync(() =>
            {
                if (_master == 0) return;
                _native.Terminate(_master);
                ForwardLog(_native.DrainLog(_master));
                // Terminate comes before Destroy, and the log is drained while the master still
                // exists.
                _native.MasterDestroy(_master);
                _master = 0;
                _fmuIndex = -1;
            }).ConfigureAwait(false);
        }
        finally
        {
            // The thread is disposed even when the native shutdown throws.
            thread.Dispose();
        }
    }

    // ------------------------------------------------------------------- I/O

    /// <summary>
    /// Applies the configured start overrides after AddFmu and before Setup.
    /// Returns the permanent configuration error or null.
    /// </summary>
    private string? ApplyStartOverrides()
    {
        // Ordinal key order keeps both the override sequence and the first reported error stable.
        foreach (var (name, literal) in StartOverrides.OrderBy(o => o.Key, StringComparer.Ordinal))
        {
            var variable = _meta?.Variables.FirstOrDefault(v => string.Equals(v.Name, name, StringComparison.Ordinal));
            // The first failing override ends the connect with its message; later overrides are
            // not applied.
            if (variable is null)
                return "Start override: FMU has no variable '" + name + "'";

            if (!FmiStartOverrideRules.IsAllowed(variable, out string reason))
                return $"Start override for '{name}': {reason}";
            if (!FmiStartOverrideRules.TryNormalize(variable, literal, out string value, out string err))
                return $"Start override for '{name}': {err}";

            uint vr = variable.ValueReference;
            // The normalised literal is parsed with the invariant culture. Types outside the
            // listed ones are set as strings.
            int rc = variable.Type switch
            {
                "REAL" => _native.SetStartReal(_master, _fmuIndex, vr, double.Parse(value, CultureInfo.InvariantCulture)),
                "SINT" or "DINT" or FmuVariableType.Enumeration => _native.SetStartInt(_master, _fmuIndex, vr, int.Parse(value, CultureInfo.InvariantCulture)),
                "BOOL" => _native.SetStartBool(_master, _fmuIndex, vr, value == "true"),
                _ => _native.SetStartString(_master, _fmuIndex, vr, value),
            };
            if (rc != FmiStatus.OK)
                return $"Start override for '{name}' rejected: {rc}";
        }
        return null;
    }

    /// <summary>
    /// Writes the pending inputs to the FMU. While PLC writes are not allowed, pending
    /// writes are dropped with a once-only warning. After PLC writes were enabled at
    /// runtime, the non-null initial writes are re-sent once.
    /// </summary>
    private void FlushWrites()
    {
        // A cheap read comes first, and the Exchange lets exactly one flush consume the flag.
        // While the gate is still shut the flag stays set, and TryAdd never overwrites a newer
        // pending value.
        if (Volatile.Read(ref _reseedOnGateOpen) == 1 && ShouldWriteToPlc
            && Interlocked.Exchange(ref _reseedOnGateOpen, 0) == 1)
            foreach (var name in _inputs.Keys)
                if (_store.TryGetInitialWrite(name, out object? seed) && seed != null)
                    _pendingWrites.TryAdd(name, seed);

        if (_pendingWrites.IsEmpty) return;

        if (!ShouldWriteToPlc)
        {
            // Writes that arrive while the gate is shut are discarded, not held for later.
            _pendingWrites.Clear();
            if (!_writeGateWarned)
            {
                _writeGateWarned = true;
                _logger.LogWarning("FMI {Worker}: PLC write while AllowWebToPlc is off — ignored", WorkerName);
            }
            return;
        }

        // A snapshot of the keys, since callbacks may add entries during the loop.
        foreach (var name in _pendingWrites.Keys.ToArray())
        {
            // Losing the write seat mid-flush leaves the remaining values pending.
            if (!HasWriteSeat)
                return;
            // The newest pending value is the one that applies.
            if (_pendingWrites.TryRemove(name, out object? value) && _inputs.TryGetValue(name, out var b))
            {
                int rc;
                try
                {
                    // Any data type other than REAL, SINT or STRING is written as a bool.
                    rc = b.DataType switch
                    {
                        "REAL" => _native.SetReal(_master, _fmuIndex, b.ValueReference, Convert.ToDouble(value, CultureInfo.InvariantCulture)),
                        "SINT" => _native.SetInt(_master, _fmuIndex, b.ValueReference, Convert.ToInt32(value, CultureInfo.InvariantCulture)),
                        "STRING" => _native.SetString(_master, _fmuIndex, b.ValueReference, Convert.ToString(value, CultureInfo.InvariantCulture) ?? ""),
                        _ => _native.SetBool(_master, _fmuIndex, b.ValueReference, Convert.ToBoolean(value, CultureInfo.InvariantCulture)),
                    };
                }
                catch (Exception ex) when (ex is FormatException or InvalidCastException or OverflowException)
                {
                    // The entry is already removed, so a value that cannot be converted is
                    // dropped.
                    _logger.LogWarning("FMI {Worker}: value {Value} for '{Name}' does not fit the variable ({Type}) — not written",
                        WorkerName, value, name, b.DataType);
                    continue;
                }
                // A rejected write is only logged; it is not retried.
                if (rc != FmiStatus.OK)
                    _logger.LogWarning("FMI {Worker}: writing '{Name}' (vr {Vr}) failed: {Status}",
                        WorkerName, name, b.ValueReference, FmiStatus.Name(rc));
            }
        }
    }

    /// <summary>
    /// Reads all output variables and returns them as a batch for the
    /// <see cref="SignalStore"/>. Inputs are not read back.
    /// </summary>
    private Dictionary<string, object?> ReadOutputs()
    {
        var values = new Dictionary<string, object?>(_outputs.Count, StringComparer.Ordinal);
        foreach (var b in _outputs)
        {
            int rc;
            object? value;
            switch (b.DataType)
            {
                case "REAL":
                    rc = _native.GetReal(_master, _fmuIndex, b.ValueReference, out double d);
                    // Narrowed to float to match the _FL wire type.
                    value = (float)d;
                    break;
                case "SINT":
                    rc = _native.GetInt(_master, _fmuIndex, b.ValueReference, out int i);
                    value = i;
                    break;
                case "STRING":
                    rc = _native.GetString(_master, _fmuIndex, b.ValueReference, out string s);
                    value = s;
                    break;
                default:
                    rc = _native.GetBool(_master, _fmuIndex, b.ValueReference, out bool v);
                    value = v;
                    break;
            }

            if (rc != FmiStatus.OK)
            {
                // Warned once per signal per connection.
                if (_readFailWarned.Add(b.Name))
                    _logger.LogWarning("FMI {Worker}: reading '{Name}' (vr {Vr}) failed: {Status}",
                        WorkerName, b.Name, b.ValueReference, FmiStatus.Name(rc));
                // A failed read leaves the signal out of the batch.
                continue;
            }
            values[b.Name] = value;
        }
        return values;
    }

    /// <summary>
    /// Test seam: the compiled bindings (inputs plus outputs). Empty until the first
    /// successful <c>ConnectAsync</c>.
    /// </summary>
    internal IReadOnlyList<Binding> BindingsForTest => [.. _inputs.Values, .. _outputs];

    /// <summary>
    /// Forwards the FMU's log output, one log entry per non-empty line.
    /// </summary>
    private void ForwardLog(string? log)
    {
        if (string.IsNullOrEmpty(log)) return;
        // Trimming also strips the \r of CRLF line ends.
        foreach (var line in log.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            _logger.LogInformation("FMI {Worker} [fmu]: {Line}", WorkerName, line);
    }

    private static string LastLine(string log)
    {
        var parts = log.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        return parts.Length > 0 ? parts[^1] : "";
    }

    // -------------------------------------------------------------- discovery

    public Task<List<DiscoveredSignal>> DiscoverAsync(CancellationToken ct)
    {
        var meta = _fmuStore?.GetMeta(Sha);
        var results = new List<DiscoveredSignal>();
        // Without metadata for the configured FMU, discovery returns an empty list.
        if (meta == null) return Task.FromResult(results);

        // Value references shared by more than one variable are aliases.
        var valueRefs = meta.Variables.GroupBy(v => v.ValueReference)
            .Where(g => g.Count() > 1).Select(g => g.Key).ToHashSet();

        foreach (var v in meta.Variables)
        {
            // Variables that cannot be mapped are left out of discovery.
            if (!FmiVariableMap.TryMap(v, out string wireType, out string dataType, out bool isInput, out _)) continue;

            // Start overrides affect input initial values only.
            object? startValue = isInput && StartOverrides.TryGetValue(v.Name, out var literal)
                ? FmiStartOverrideRules.StoreValue(wireType, literal)
                : null;
            string vrText = v.ValueReference.ToString(CultureInfo.InvariantCulture);
            var sig = ToDiscoveredSignal(v.Name, vrText, dataType, isInput,
                startValue ?? FmiVariableMap.StartValue(wireType, v.Start));
            // Aliased variables are addressed by name. Their shared value reference would resolve
            // to whichever alias ResolveVariable prefers.
            if (valueRefs.Contains(v.ValueReference))
                sig.ProtocolAddress = v.Name;
            results.Add(sig);
        }
        return Task.FromResult(results);
    }

    internal static DiscoveredSignal ToDiscoveredSignal(string variableName, string valueReference,
        string dataType, bool isInput, object? currentValue) => new()
    {
        Name = variableName,
        DisplayName = variableName,
        DataType = dataType,
        Direction = isInput ? "Write" : "Read",
        BrowsePath = valueReference,
        CurrentValue = currentValue,
        SymbolKey = variableName,
        ProtocolAddress = valueReference,
    };

    // --------------------------------------------------------------- test hook

    /// <summary>CompileSignals for unit tests, without loading an FMU.</summary>
    internal void CompileSignalsForTest() => CompileSignals();

    /// <summary>Pending inputs not yet written to the FMU.</summary>
    internal int PendingWriteCount => _pendingWrites.Count;

    /// <summary>Writes all pending inputs (unit tests).</summary>
    internal void FlushWritesForTest() => FlushWrites();

    /// <summary>Connect core for the integration test.</summary>
    internal Task ConnectForTestAsync() => ConnectAsync(CancellationToken.None);

    /// <summary>Cycle core for the integration test.</summary>
    internal Task<int> StepCycleForTestAsync() => StepToWallClockAsync();

    internal Task DisconnectForTestAsync() => DisconnectAsync();

    /// <summary>Current simulation time and step count (test query).</summary>
    internal (double Time, long Steps) SimStateForTest => (_time, _steps);

    internal sealed record Binding(string Name, uint ValueReference, string DataType, string WireType, bool IsInput, object? Start);
}

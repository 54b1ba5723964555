/*
 * Drives a PLCSIM Advanced instance through an IPlcSimAdvApi. ConnectAsync opens and attaches the
 * API, hooks its events and optionally starts the instance. It then browses the tag list and
 * compiles each configured signal into a read binding or a write binding. Store changes on write
 * bindings collect in _pendingWrites; each ProcessAsync cycle flushes them in one write batch,
 * then reads all read bindings in one batch and publishes them through SetMany. Software-change
 * and manager-loss events call Fault, which ProcessAsync checks first; DisconnectAsync unhooks the
 * events and disposes the API.
 */
using System.Collections.Concurrent;
using Microsoft.Extensions.Logging;
using dalnebex.Connect.Api;
using dalnebex.Connect.Config;
using dalnebex.Connect.Core;
using dalnebex.Connect.Workers;

namespace dalnebex.Connect.Protocols.PlcSimAdvanced;

/// <summary>
/// Siemens S7-PLCSIM Advanced instance over the Simulation Runtime API: attaches to the named
/// instance (locally or on a remote runtime manager), optionally powers it on and starts it,
/// resolves each signal against the instance's tag list, then each cycle writes the pending values
/// in one batch and reads the outputs in one batch. A software download or a lost runtime manager
/// makes the worker reconnect and browse afresh.
/// </summary>
public sealed class PlcSimAdvancedWorker : WorkerBase, IDiscoveryCapable
{
    private readonly InterfaceConfig _config;
    private readonly SignalStore _store;
    private readonly ILogger<PlcSimAdvancedWorker> _logger;

    /// <summary>
    /// Tag and Type address the batch slot and drive encoding; WireType is the store type resolved
    /// at compile time.
    /// </summary>
    private sealed record Binding(string Name, string Tag, PlcSimPrimitiveType Type, string WireType);

    /// <summary>
    /// The order must match _readBatch: ReadOutputs pairs slot i with _reads[i].
    /// </summary>
    private readonly List<Binding> _reads = new();
    private readonly Dictionary<string, Binding> _writes = new(StringComparer.Ordinal);
    /// <summary>
    /// Store subscription callbacks fill this and FlushWrites drains it. The indexer overwrites, so
    /// only the latest value per signal is written.
    /// </summary>
    private readonly ConcurrentDictionary<string, object> _pendingWrites = new(StringComparer.Ordinal);
    /// <summary>
    /// Signals whose read failure has been logged; a successful read removes the name, so each
    /// failure run logs once.
    /// </summary>
    private readonly HashSet<string> _decodeWarned = new(StringComparer.Ordinal);
    private IPlcSimAdvApi? _api;
    private PlcSimBatch? _readBatch;
    private PlcSimBatch? _writeBatch;
    /// <summary>
    /// Invalid until ConnectAsync reads the state, and reset on disconnect.
    /// </summary>
    private PlcSimOperatingState _state = PlcSimOperatingState.Invalid;
    /// <summary>
    /// Set the first time writes are blocked; it is not cleared here, so that warning is logged
    /// once.
    /// </summary>
    private bool _writeGateWarned;

    public PlcSimAdvancedWorker(InterfaceConfig config, SignalStore store, ILogger<PlcSimAdvancedWorker> logger) : base(logger)
    {
        _config = config;
        _store = store;
        _logger = logger;
    }

    /// <summary>The gateway's performance level; sets how fast the instance is polled.</summary>
    public Func<PerformanceLevel> ReadPerformance { get; init; } = () => PerformanceLevel.Low;

    /// <summary>Creates the API binding; the default loads the Siemens runtime API.</summary>
    internal PlcSimApiFactory ApiFactory { get; init; }

    internal IPlcSimClock Clock { get; init; } = StopwatchClock.Instance;

    public override string WorkerName => $"plcsim-advanced:{_config.Id}";
    public string InterfaceId => _config.Id;

    /// <summary>
    /// Writes need both the configuration permission and the write seat.
    /// </summary>
    internal bool ShouldWriteToPlc => _config.AllowWebToPlc && HasWriteSeat;

    public override object? StatusDetails => _config.PlcSimAdvanced is { } s
        ? new { instance = s.InstanceName, remote = s.RemoteAddress, state = _state.ToString(), api = _api?.ApiVersion, reads = _reads.Count, writes = _writes.Count }
        : null;

    /// <summary>
    /// Checks run in order and return the first error; the runtime API preflight is skipped when a
    /// factory is injected.
    /// </summary>
    public override string? PreflightConfigurationError()
    {
        var s = _config.PlcSimAdvanced;
        if (s == null) return "PLCSIM Advanced settings are missing";
        if (string.IsNullOrWhiteSpace(s.InstanceName)) return "Enter the PLCSIM Advanced instance name";
        if (!PlcSimRemoteEndpoint.TryParse(s.RemoteAddress, out _, out _, out var endpointError)) return endpointError;
        if (!PlcSimTagMap.TryTranslateDataBlockFilter(s.DataBlockFilter, Array.Empty<string>(), out _, out var filterError)) return filterError;
        if (ApiFactory == null && !PlcSimAdvApiFactory.TryPreflight(s, out var reason, out _, out _, _logger)) return reason;
        return null;
    }

    private PlcSimAdvancedSettings Settings =>
        _config.PlcSimAdvanced ?? throw new InvalidOperationException($"{WorkerName}: PLCSIM Advanced settings are missing.");

    /// <summary>
    /// Uses the injected factory when present, otherwise the Siemens runtime API loader.
    /// </summary>
    private IPlcSimAdvApi OpenApi(PlcSimAdvancedSettings s)
    {
        IPlcSimAdvApi? api;
        string reason;
        var created = ApiFactory != null
            ? ApiFactory(s, out api, out reason)
            : PlcSimAdvApiFactory.TryCreate(s, _logger, out api, out reason);
        if (!created || api == null)
            throw new InvalidOperationException($"{WorkerName}: {reason}");
        try
        {
            // An empty host means a local runtime manager, which must already be running.
            if (!PlcSimRemoteEndpoint.TryParse(s.RemoteAddress, out var host, out var port, out var error))
                throw new InvalidOperationException($"{WorkerName}: {error}");
            if (host.Length > 0)
                api.ConnectRemote(PlcSimRemoteEndpoint.ResolveIPv4(host), port);
            else if (!api.IsRuntimeManagerAvailable())
                throw new InvalidOperationException($"{WorkerName}: the PLCSIM Advanced runtime manager is not running.");
            api.Attach(s.InstanceName);
            return api;
        }
        catch
        {
            api.Dispose();
            throw;
        }
    }

    // ---------------------------------------------------------------- connect

    protected override async Task ConnectAsync(CancellationToken ct)
    {
        var s = Settings;
        var api = OpenApi(s);
        // _api is set before the awaited steps, so the API stays reachable for DisconnectAsync
        // even if a later step throws.
        _api = api;
        api.SoftwareConfigurationChanged += OnSoftwareChanged;
        api.OperatingStateChanged += OnStateChanged;
        api.RuntimeManagerLost += OnManagerLost;

        _state = api.GetOperatingState();
        if (s.EnsureRunning && _state != PlcSimOperatingState.Run)
        {
            _logger.LogInformation("{Worker}: instance '{Instance}' is {State}, powering on and starting it", WorkerName, s.InstanceName, _state);
            // The blocking start runs on the thread pool with a 60-second timeout; the state is
            // read again afterwards.
            await Task.Run(() => api.PowerOnAndRun(TimeSpan.FromSeconds(60)), ct).ConfigureAwait(false);
            _state = api.GetOperatingState();
        }

        // Data block names derived from the configured addresses are passed to the filter
        // translation together with the configured filter.
        var derived = PlcSimTagMap.DeriveDataBlockNames(_config.Signals.Select(sig => sig.ProtocolAddress ?? ""));
        if (!PlcSimTagMap.TryTranslateDataBlockFilter(s.DataBlockFilter, derived, out var filter, out var reason))
            throw new InvalidOperationException($"{WorkerName}: data block filter: {reason}");
        var tags = await Task.Run(() => api.BrowseTags(s.HmiTagsOnly, filter), ct).ConfigureAwait(false);
        CompileSignals(s, tags);
        // The fault is cleared only once the new tag list is compiled.
        ClearFault();
        _logger.LogInformation("{Worker}: attached to '{Instance}' ({State}, API {Version}), {Reads} reads, {Writes} writes",
            WorkerName, s.InstanceName, _state, api.ApiVersion, _reads.Count, _writes.Count);
    }

    private void CompileSignals(PlcSimAdvancedSettings s, IReadOnlyList<PlcSimTagInfo> tags)
    {
        _reads.Clear();
        _writes.Clear();
        _pendingWrites.Clear();
        _decodeWarned.Clear();
        ClearStoreSubscriptions();
        var byName = new Dictionary<string, PlcSimTagInfo>(StringComparer.Ordinal);
        // TryAdd keeps the first tag when the browse returns a name twice.
        foreach (var tag in tags) byName.TryAdd(tag.Name, tag);

        var issues = new List<SignalIssue>();
        foreach (var sig in _config.Signals)
        {
            // Unnamed signals are skipped without an issue.
            if (string.IsNullOrWhiteSpace(sig.Name)) continue;
            var tagName = sig.ProtocolAddress?.Trim() ?? "";
            if (!byName.TryGetValue(tagName, out var tag))
            {
                // An unknown tag still gets a store entry with a fallback type, so the signal
                // exists in the store, but it gets no binding.
                var fallback = SignalDirection.ResolveOpaqueAddress(sig.Type, sig.DataType);
                _store.Register(sig.Name, fallback, SignalValues.Default(fallback));
                issues.Add(new SignalIssue(sig.Name, SignalIssueKind.AddressInvalid,
                    $"Tag '{tagName}' is not in the tag list of instance '{s.InstanceName}'."));
                continue;
            }
            var wireType = PlcSimTagMap.ResolveWireType(sig.Type, tag.Name, tag.Area, tag.PrimitiveType, s.RegExSymbolIsInput);
            // The entry is registered before the importability check, so a non-importable tag also
            // keeps a store entry.
            _store.Register(sig.Name, wireType, SignalValues.Default(wireType));
            if (!PlcSimTagMap.IsImportable(tag.Area, tag.PrimitiveType, tag.IsArrayElement, out var why))
            {
                issues.Add(new SignalIssue(sig.Name, SignalIssueKinds.TypeMismatch, $"Tag '{tag.Name}': {why}."));
                continue;
            }
            var binding = new Binding(sig.Name, tag.Name, tag.PrimitiveType, wireType);
            // Input wire types flow from the store to the PLC; all other types are read.
            if (SignalDirection.IsInput(wireType))
            {
                var name = sig.Name;
                _writes[name] = binding;
                StoreUnsubscribes.Add(_store.Subscribe(name, v => _pendingWrites[name] = v));
                // TryAdd keeps any value that the subscription has already queued instead of
                // replacing it with the seed.
                if (_store.TryGetInitialWrite(name, out var seeded) && seeded != null)
                    _pendingWrites.TryAdd(name, seeded);
            }
            else
            {
                _reads.Add(binding);
            }
        }
        SetSignalIssues(issues);
        SetBoundReadTags(_reads.Count);

        // The read batch is filled once here; the write batch is refilled each cycle and keeps a
        // capacity of at least 1.
        _readBatch = new PlcSimBatch(_reads.Count);
        foreach (var b in _reads) _readBatch.Add(b.Tag, b.Type);
        _writeBatch = new PlcSimBatch(Math.Max(1, _writes.Count));
    }

    /// <summary>
    /// A download changes the tag list, so faulting forces a reconnect and a new browse.
    /// </summary>
    private void OnSoftwareChanged() =>
        Fault(new InvalidOperationException($"{WorkerName}: the instance's software changed (download) - reconnecting to browse the new tag list."));

    private void OnStateChanged(PlcSimOperatingState state)
    {
        _state = state;
        _logger.LogInformation("{Worker}: operating state {State}", WorkerName, state);
    }

    private void OnManagerLost() =>
        Fault(new InvalidOperationException($"{WorkerName}: the PLCSIM Advanced runtime manager was lost."));

    // ---------------------------------------------------------------- process

    private TimeSpan CycleDelay => ReadPerformance() switch
    {
        PerformanceLevel.Realtime => TimeSpan.FromMilliseconds(Math.Clamp(_config.UpdateCycleMs, 1, 5)),
        PerformanceLevel.High => TimeSpan.FromMilliseconds(Math.Clamp(_config.UpdateCycleMs, 1, 20)),
        _ => TimeSpan.FromMilliseconds(Math.Max(10, _config.UpdateCycleMs)),
    };

    /// <summary>
    /// Flushes writes before reading, so a read in the same cycle can already reflect them.
    /// </summary>
    protected override async Task ProcessAsync(CancellationToken ct)
    {
        ThrowIfFaulted();
        var api = _api ?? throw new InvalidOperationException($"{WorkerName}: not attached.");
        var started = Clock.GetTimestamp();
        FlushWrites(api);
        ReadOutputs(api);
        var elapsed = TimeSpan.FromSeconds((Clock.GetTimestamp() - started) / Clock.TicksPerSecond);
        // The work time is subtracted from the cycle: UpdateCycleMs 50 gives 5 ms at Realtime, 20
        // ms at High and 50 ms at Low. If 7 ms of work falls within a 20 ms cycle, the wait is 13
        // ms; an overrun waits 1 ms.
        var wait = CycleDelay - elapsed;
        await Clock.DelayAsync(wait > TimeSpan.Zero ? wait : TimeSpan.FromMilliseconds(1), ct).ConfigureAwait(false);
    }

    private void FlushWrites(IPlcSimAdvApi api)
    {
        if (_pendingWrites.IsEmpty || _writeBatch == null) return;
        if (!ShouldWriteToPlc)
        {
            // Writes blocked by the gate are dropped, not held, so they are never written once the
            // gate opens.
            _pendingWrites.Clear();
            if (!_writeGateWarned)
            {
                _writeGateWarned = true;
                _logger.LogWarning("{Worker}: PLC writes blocked (PLC output disabled or this process does not hold the write seat) - pending writes are discarded.", WorkerName);
            }
            return;
        }
        var batch = _writeBatch;
        batch.Reset();
        // This list runs parallel to the batch slots, so an error code at slot i maps back to a
        // signal name.
        var names = new List<string>();
        // A snapshot of the keys: values queued during the loop stay pending for the next cycle.
        foreach (var name in _pendingWrites.Keys.ToArray())
        {
            // If the write seat is lost mid-loop, the remaining values stay queued.
            if (!HasWriteSeat) break;
            if (!_pendingWrites.TryRemove(name, out var raw) || !_writes.TryGetValue(name, out var b)) continue;
            // An unencodable value is logged and dropped.
            if (!PlcSimTagMap.TryEncode(raw, b.Type, out var value, out var reason))
            {
                _logger.LogWarning("{Worker}: value {Value} for '{Name}' not written: {Reason}", WorkerName, raw, name, reason);
                continue;
            }
            if (batch.Count == batch.Names.Length) break;
            var i = batch.Add(b.Tag, b.Type);
            batch.Values[i] = value;
            names.Add(name);
        }
        if (batch.Count == 0) return;
        api.WriteBatch(batch);
        // Warning codes count as success; only real errors are reported against the signal.
        for (var i = 0; i < batch.Count; i++)
        {
            var code = batch.ErrorCodes[i];
            if (code != PlcSimErrorCode.Ok && !code.IsWarning())
            {
                ReportWriteFailure(names[i]);
                _logger.LogWarning("{Worker}: write {Tag} rejected: {Code}", WorkerName, batch.Names[i], code.Describe());
            }
        }
    }

    private void ReadOutputs(IPlcSimAdvApi api)
    {
        var batch = _readBatch;
        if (batch == null || batch.Count == 0) return;
        api.ReadBatch(batch);
        var values = new Dictionary<string, object>(StringComparer.Ordinal);
        for (var i = 0; i < batch.Count; i++)
        {
            // Relies on slot i of the batch matching _reads[i].
            var b = _reads[i];
            var code = batch.ErrorCodes[i];
            if (code != PlcSimErrorCode.Ok && !code.IsWarning())
            {
                if (_decodeWarned.Add(b.Name))
                    _logger.LogWarning("{Worker}: read {Tag} failed: {Code}", WorkerName, b.Tag, code.Describe());
                continue;
            }
            if (!PlcSimTagMap.TryDecode(batch.Values[i], out var decoded, out var reason))
            {
                if (_decodeWarned.Add(b.Name))
                    _logger.LogWarning("{Worker}: value of {Tag} not decoded: {Reason}", WorkerName, b.Tag, reason);
                continue;
            }
            // Clearing the mark lets a later failure be logged again.
            _decodeWarned.Remove(b.Name);
            MarkTagValid(b.Tag);
            values[b.Name] = decoded;
        }
        // All decoded values go to the store in one SetMany; read progress is reported even when
        // none decoded.
        if (values.Count > 0) _store.SetMany(values);
        ReportReadProgress();
    }

    // ---------------------------------------------------------------- disconnect

    protected override Task DisconnectAsync()
    {
        // Subscriptions are dropped and pending writes cleared first, so nothing queues for a
        // closed API.
        ClearStoreSubscriptions();
        _pendingWrites.Clear();
        var api = _api;
        // _api is cleared before disposal, so a later ProcessAsync fails with "not attached"
        // rather than using the disposed API.
        _api = null;
        if (api != null)
        {
            // The events are unhooked before Dispose so that no handler runs during release; a
            // Dispose failure is only logged at debug level.
            api.SoftwareConfigurationChanged -= OnSoftwareChanged;
            api.OperatingStateChanged -= OnStateChanged;
            api.RuntimeManagerLost -= OnManagerLost;
            try { api.Dispose(); }
            catch (Exception ex) { _logger.LogDebug("{Worker}: release: {Message}", WorkerName, ex.Message); }
        }
        _state = PlcSimOperatingState.Invalid;
        return Task.CompletedTask;
    }

    // ---------------------------------------------------------------- discovery

    /// <summary>Browses the instance's tag list (with the data-block filter and the import/skip patterns)
    /// and returns every importable tag with its resolved wire type.</summary>
    public async Task<List<DiscoveredSignal>> DiscoverAsync(CancellationToken ct)
    {
        var s = Settings;
        // Unlike ConnectAsync, no data block names are derived here; only the configured filter
        // applies.
        if (!PlcSimTagMap.TryTranslateDataBlockFilter(s.DataBlockFilter, Array.Empty<string>(), out var filter, out var reason))
            throw new InvalidOperationException($"{WorkerName}: data block filter: {reason}");
        IReadOnlyList<PlcSimTagInfo> tags;
        var api = _api;
        // Reuses the attached API; otherwise a temporary one is opened and disposed by the using
        // declaration after the browse.
        if (api != null)
        {
            tags = await Task.Run(() => api.BrowseTags(s.HmiTagsOnly, filter), ct).ConfigureAwait(false);
        }
        else
        {
            using var own = OpenApi(s);
            tags = await Task.Run(() => own.BrowseTags(s.HmiTagsOnly, filter), ct).ConfigureAwait(false);
        }
        var result = new List<DiscoveredSignal>();
        foreach (var tag in tags)
        {
            // The import filter applies only when it has entries; skip patterns and importability
            // then drop further tags.
            if (s.RegExImportSignals is { Count: > 0 } import && !PlcSimTagMap.MatchesImportFilter(tag.Name, import)) continue;
            if (s.RegExSkipSignals is { Count: > 0 } skip && PlcSimTagMap.MatchesAny(tag.Name, skip)) continue;
            if (!PlcSimTagMap.IsImportable(tag.Area, tag.PrimitiveType, tag.IsArrayElement, out _)) continue;
            // An empty configured type makes the wire type come from the tag alone.
            var wireType = PlcSimTagMap.ResolveWireType("", tag.Name, tag.Area, tag.PrimitiveType, s.RegExSymbolIsInput);
            // The display name is the part after the last dot, so "DB1.Motor.Speed" gives "Speed";
            // a trailing dot keeps the full name.
            var dot = tag.Name.LastIndexOf('.');
            result.Add(new DiscoveredSignal
            {
                Name = tag.Name,
                DisplayName = dot >= 0 && dot + 1 < tag.Name.Length ? tag.Name[(dot + 1)..] : tag.Name,
                DataType = PlcSimTagMap.DataTypeName(tag.PrimitiveType),
                Direction = SignalDirection.IsInput(wireType) ? SignalDirection.Write : SignalDirection.Read,
                BrowsePath = tag.Name,
                SymbolKey = tag.Name,
                ProtocolAddress = tag.Name,
            });
        }
        return result;
    }
}

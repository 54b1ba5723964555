/*
 * Connects one configured interface to a TwinCAT PLC over ADS and moves values between the PLC and
 * the shared signal store. ConnectAsync may start the embedded router, then opens the client and
 * compiles the configured signals. Readable tags go from PLC to store and writable tags from store
 * to PLC. It then resolves text symbols and binds reads either through variable handles for sum
 * commands or through device notifications. Store changes on writable signals land in a
 * pending-write map keyed by signal name, which each ProcessAsync cycle flushes before polling sum
 * reads. DisconnectAsync releases these resources, and DiscoverAsync browses the symbol table on
 * its own short-lived client.
 */
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using dalnebex.Connect.Config;
using dalnebex.Connect.Protocols.TwinCat;
using TwinCAT.Ads;
using TwinCAT.TypeSystem;
using AdsDotNet = TwinCAT.Ads;
namespace dalnebex.Connect.Workers;

/// <summary>
/// Runtime behaviour comes from the WorkerBase overrides below; symbol browsing is offered through
/// DiscoverAsync.
/// </summary>
public sealed class TwinCatWorker : WorkerBase, Api.IDiscoveryCapable
{
    /// <summary>
    /// Index group placed in every sum sub-command header; each header's offset field carries the
    /// tag's variable handle, so sum reads and writes depend on CreateHandles having run.
    /// </summary>
    private const uint IndexGroupSymValByHandle = 0xF005;
    /// <summary>
    /// Sum read and sum write each go out as a single read-write request on one of these groups,
    /// with the sub-command count passed as the offset.
    /// </summary>
    private const uint IndexGroupSumRead = 0xF080;
    private const uint IndexGroupSumWrite = 0xF081;

    private readonly InterfaceConfig _config;
    private readonly Core.SignalStore _store;
    private readonly Protocols.TwinCat.TcpRouterService _routerService;
    private readonly ILogger<TwinCatWorker> _logger;
    private readonly Func<ITwinCatAdsIo> _clientFactory;
    /// <summary>
    /// Issues collected while compiling, resolving and registering notifications; each pass
    /// republishes the whole list through SetSignalIssues.
    /// </summary>
    private readonly List<Core.SignalIssue> _bindingIssues = new();
    private ITwinCatAdsIo? _client;
    /// <summary>
    /// Set at connect; it chooses between handles and notifications and decides whether
    /// ProcessAsync polls sum reads.
    /// </summary>
    private TwinCatUpdateMode _mode;
    /// <summary>
    /// Upper bound on sub-commands per sum request; a non-positive configured value falls back to
    /// 1000.
    /// </summary>
    private int _maxSubCommands = 1000;
    private readonly List<CompiledTag> _readTags = new();
    private readonly Dictionary<string, CompiledTag> _writeTags = new();
    /// <summary>
    /// Latest value per writable signal, filled by store callbacks and drained by FlushWritesTo; a
    /// newer value for the same name overwrites an older unsent one.
    /// </summary>
    private readonly ConcurrentDictionary<string, object?> _pendingWrites = new();
    /// <summary>
    /// Notification handles registered by CreateNotifications, deleted again in DisconnectAsync.
    /// </summary>
    private readonly List<uint> _activeNotificationHandles = new();
    /// <summary>
    /// Keeps the disabled-writes warning in FlushWrites to the first time it applies.
    /// </summary>
    private bool _writeGateWarned;
    /// <summary>
    /// Set at connect when either start-up sync option is on; ProcessAsync clears it before calling
    /// RunInitialSync, so the sync runs once per connection.
    /// </summary>
    private bool _initialSyncPending;

    /// <summary>
    /// Falls back to Latin1 when the interface has no TwinCAT settings.
    /// </summary>
    private TwinCatStringEncoding StringEncoding =>
        _config.TwinCat?.StringEncoding ?? TwinCatStringEncoding.Latin1;

    protected override int ReconnectDelaySec => _config.ReconnectDelaySec;

    public override string WorkerName => "twincat:" + _config.Id;

    public string InterfaceId => _config.Id;

    /// <summary>
    /// Writes reach the PLC only when the config allows web-to-PLC writes and the worker holds a
    /// write seat; FlushWrites drops queued values otherwise.
    /// </summary>
    internal bool ShouldWriteToPlc => _config.AllowWebToPlc && HasWriteSeat;

    protected override TimeSpan ConnectTimeout => TimeSpan.FromSeconds(30);

    public override object? StatusDetails
    {
        get
        {
            // Null without TwinCAT settings; Tags counts tags still bound, so it shrinks when
            // symbols fail to resolve.
            var settings = _config.TwinCat;
            if (settings == null)
                return null;
            return new
            {
                settings.NetId,
                settings.AdsPort,
                Mode = settings.Mode.ToString(),
                settings.UseEmbeddedRouter,
                settings.TargetAddress,
                Tags = _readTags.Count + _writeTags.Count
            };
        }
    }

    public TwinCatWorker(
        InterfaceConfig config,
        Core.SignalStore store,
        Protocols.TwinCat.TcpRouterService routerService,
        ILogger<TwinCatWorker> logger)
        : this(
            config,
            store,
            routerService,
            logger,
            static () => new TwinCatAdsIo())
    {
    }

    /// <summary>
    /// Takes a client factory so tests can supply their own ITwinCatAdsIo; the public constructor
    /// passes one that builds a TwinCatAdsIo.
    /// </summary>
    internal TwinCatWorker(
        InterfaceConfig config,
        Core.SignalStore store,
        Protocols.TwinCat.TcpRouterService routerService,
        ILogger<TwinCatWorker> logger,
        Func<ITwinCatAdsIo> clientFactory)
        : base(logger)
    {
        _config = config;
        _store = store;
        _routerService = routerService;
        _logger = logger;
        _clientFactory = clientFactory;
    }

    private async Task PrepareRouterAsync(TwinCatSettings settings, CancellationToken ct)
    {
        // Without the embedded router nothing is started; with it, a route to TargetAddress is
        // added only when one is configured.
        if (!settings.UseEmbeddedRouter)
            return;
        await _routerService.EnsureStartedAsync(settings.RouterLocalNetId, ct).ConfigureAwait(false);
        if (!string.IsNullOrWhiteSpace(settings.TargetAddress))
            _routerService.EnsureRoute(settings.NetId, settings.TargetAddress);
    }

    private static string RouteHint(TwinCatSettings settings)
    {
        // Adds the hint only when the embedded router runs without a target address; otherwise the
        // error message stays unchanged.
        if (!settings.UseEmbeddedRouter || !string.IsNullOrWhiteSpace(settings.TargetAddress))
            return "";
        return "  Hint: embedded AmsTcpIp router uses port 48898 — is anything else listening there (another ADS router, or remote route/registry not applied after reboot)? Open the TwinCAT tab for router and route diagnostics.";
    }

    protected override async Task ConnectAsync(CancellationToken ct)
    {
        // Missing settings or NetId fail the attempt before any router or client work.
        var settings = _config.TwinCat ?? throw new Exception($"TwinCAT interface '{WorkerName}' has no twinCat settings");
        if (string.IsNullOrWhiteSpace(settings.NetId))
            throw new Exception($"TwinCAT interface '{WorkerName}' requires netId");
        // Mode and batch size are taken first so the progress mode and the later binding steps
        // follow this connection's settings.
        _mode = settings.Mode;
        _maxSubCommands = settings.MaxSubCommands > 0 ? settings.MaxSubCommands : 1000;
        ApplyReadProgressMode(_mode);
        await PrepareRouterAsync(settings, ct).ConfigureAwait(false);
        var client = _clientFactory();
        try
        {
            client.Connect(settings.NetId, settings.AdsPort);
            // ReadState forces a round trip, so an unreachable target fails here instead of on the
            // first cycle.
            client.ReadState();
        }
        catch (Exception ex)
        {
            // A client that failed to connect is never assigned to _client, so DisconnectAsync
            // would not see it; it is disposed here instead.
            try { client.Dispose(); } catch { /* best-effort cleanup */ }
            throw new Exception(
                $"TwinCAT ADS connect failed for netId {settings.NetId}:{settings.AdsPort} — {ex.Message}{RouteHint(settings)}",
                ex);
        }

        _client = client;
        // State changes are subscribed only after a successful connect; DisconnectAsync
        // unsubscribes them.
        _client.ConnectionStateChanged += OnConnectionStateChanged;
        // Order matters: text symbols must be resolved to their raw address and true size before
        // handles or notifications are created from the tag lists.
        CompileSignals();
        ResolveTextSymbols();
        if (_mode == TwinCatUpdateMode.SumCommand)
        {
            CreateHandles();
        }
        else
        {
            CreateNotifications();
        }

        _initialSyncPending = settings.WriteAllInputsOnStart || settings.ReadAllOutputsOnStart;
        _logger.LogInformation(
            "TwinCAT {Worker} connected to {NetId}:{Port} ({Mode}) with {ReadTags} readable and {WriteTags} writable signals",
            WorkerName, settings.NetId, settings.AdsPort, _mode, _readTags.Count, _writeTags.Count);
    }

    internal void CompileSignalsForTest() => CompileSignals();
    internal Task ConnectForTestAsync() => ConnectAsync(CancellationToken.None);
    internal Task DisconnectForTestAsync() => DisconnectAsync();
    internal void RunInitialSyncForTest() => RunInitialSync();
    internal void ReadOutputsForTest() => ReadOutputsSumCommand();
    internal void FlushAdsWritesForTest() => FlushWrites();
    internal void WriteSingleSymbolForTest(CompiledTag tag, object? value) => WriteSingleSymbol(tag, value);
    /// <summary>
    /// Only OnChange mode is reported as non-periodic progress; Cyclic and SumCommand both deliver
    /// values every cycle.
    /// </summary>
    private void ApplyReadProgressMode(TwinCatUpdateMode mode)
        => SetProgressIsPeriodic(mode != TwinCatUpdateMode.OnChange);
    internal void ApplyReadProgressModeForTest(TwinCatUpdateMode mode) => ApplyReadProgressMode(mode);
    internal int PendingWriteCount => _pendingWrites.Count;
    internal IReadOnlyList<CompiledTag> ReadTagsForTest => _readTags;
    internal IReadOnlyDictionary<string, CompiledTag> WriteTagsForTest => _writeTags;

    /// <summary>
    /// Applies the same gate as FlushWrites, clearing the queue when writes are off, but hands each
    /// value to the given writer regardless of mode and without the one-time warning.
    /// </summary>
    internal void FlushWritesForTest(Action<CompiledTag, object?> writeFn)
    {
        if (_pendingWrites.IsEmpty)
            return;
        if (!ShouldWriteToPlc)
        {
            _pendingWrites.Clear();
            return;
        }

        FlushWritesTo(writeFn);
    }
    private void CompileSignals()
    {
        // Rebuilding starts from empty lists, queue and store subscriptions, so compiling twice
        // does not duplicate tags or callbacks.
        _readTags.Clear();
        _writeTags.Clear();
        _pendingWrites.Clear();
        ClearStoreSubscriptions();
        _bindingIssues.Clear();

        foreach (var sig in _config.Signals)
        {
            // declaredText tells whether the configured type names Text; plcText tells whether the
            // PLC data type is a string.
            var direction = Core.SignalDirection.Resolve(sig.Type, sig.ProtocolAddress, sig.DataType);
            var declaredText = sig.Type?.Contains(Core.SignalDirection.Text, StringComparison.OrdinalIgnoreCase) ?? false;
            var plcText = AdsTypeMap.IsText(sig.DataType);
            // Two mismatches are rejected: a declared Text type over a non-string data type, or an
            // explicit direction on a string data type without Text. The signal is still
            // registered with its default value but never bound.
            if ((!string.IsNullOrWhiteSpace(sig.DataType) && declaredText && !plcText)
                || (Core.SignalDirection.HasDirection(sig.Type) && plcText && !declaredText))
            {
                _store.Register(sig.Name, direction, Core.SignalValues.Default(direction), false);
                AddBindingIssue(sig.Name, "unsupported_tag_type",
                    $"TwinCAT '{sig.Type}' tag does not match PLC type '{sig.DataType}' — use type 'Text' only with STRING symbols.");
                continue;
            }

            // With no explicit direction, a string on either side turns the resolved direction
            // into its text form, e.g. an input direction becomes Input plus Text.
            if (!Core.SignalDirection.HasDirection(sig.Type) && (plcText || declaredText))
            {
                direction = (Core.SignalDirection.IsInput(direction)
                                   ? Core.SignalDirection.Input
                                   : Core.SignalDirection.Output)
                                  + Core.SignalDirection.Text;
            }

            _store.Register(sig.Name, direction, Core.SignalValues.Default(direction), false);
            // Signals without an address stay in the store unbound; only a warning is logged, no
            // issue is raised.
            if (string.IsNullOrWhiteSpace(sig.ProtocolAddress))
            {
                _logger.LogWarning("TwinCAT {Worker} tag {Tag} has no ADS symbol address", WorkerName, sig.Name);
                continue;
            }
            // Without a data type the PLC type is guessed from the direction string, e.g. a text
            // direction gives STRING.
            var plcType = string.IsNullOrWhiteSpace(sig.DataType)
                ? InferPlcTypeFromWireType(direction)
                : sig.DataType.Trim();
            if (!AdsTypeMap.TryGetInfo(plcType, out var info))
            {
                _logger.LogWarning("TwinCAT {Worker} tag {Tag} ({Symbol}) has unsupported PLC type '{PlcType}'", WorkerName, sig.Name, sig.ProtocolAddress, plcType);
                continue;
            }
            var tag = new CompiledTag
            {
                Name = sig.Name,
                SymbolName = sig.ProtocolAddress,
                PlcType = plcType,
                ByteLength = info.ByteLength,
                WireKind = info.WireKind,
                IsWide = info.IsWide
            };
            // Input signals flow store to PLC: they become write tags and every store change
            // queues the value under the signal name. Everything else is read from the PLC.
            if (Core.SignalDirection.IsInput(direction))
            {
                _writeTags[sig.Name] = tag;
                // The unsubscribe handle is kept in StoreUnsubscribes so ClearStoreSubscriptions
                // can detach the callback on recompile or disconnect.
                StoreUnsubscribes.Add(_store.Subscribe(sig.Name, v => _pendingWrites[sig.Name] = v));
            }
            else
            {
                _readTags.Add(tag);
            }
        }

        // Counts and issues are published here and again after resolving and binding, since those
        // steps can drop tags.
        SetBoundReadTags(_readTags.Count);
        SetSignalIssues(_bindingIssues.ToArray());
    }
    private void AddBindingIssue(string name, string code, string message)
    {
        _bindingIssues.Add(new Core.SignalIssue(name, code, message, null));
        _logger.LogWarning("TwinCAT {Worker} tag {Tag}: {Message}", WorkerName, name, message);
    }
    /// <summary>
    /// Checks text tags against the live symbol and takes over its type name, byte size, width and
    /// raw address; tags that fail are dropped from both tag collections.
    /// </summary>
    private void ResolveTextSymbols()
    {
        // ToArray snapshots the tags because unresolved ones are removed from the collections
        // inside the loop.
        foreach (var tag in _readTags.Concat(_writeTags.Values).Where(t => t.IsText).ToArray())
        {
            var resolved = false;
            try
            {
                var sym = _client!.ReadSymbol(tag.SymbolName);
                // When the type map does not know the symbol's type name but the PLC reports a
                // string with a positive size, a text type info is built from that size, wide when
                // the name contains WSTRING.
                if (!AdsTypeMap.TryGetInfo(sym.TypeName, sym.ByteSize, out var info)
                    && sym.Category == DataTypeCategory.String
                    && sym.ByteSize > 0)
                {
                    info = new AdsTypeMap.TypeInfo(sym.ByteSize, Core.SignalDirection.Text)
                    {
                        IsWide = sym.TypeName.Contains("WSTRING", StringComparison.OrdinalIgnoreCase)
                    };
                }
                // A wide string needs at least 2 bytes and a narrow one 1; anything smaller, or
                // any non-text symbol, is reported and dropped.
                if (!info.IsText || sym.ByteSize < (info.IsWide ? 2 : 1))
                {
                    AddBindingIssue(tag.Name, "unsupported_tag_type",
                        "TwinCAT signal '" + tag.SymbolName + "' is not a text symbol.");
                }
                else
                {
                    // The symbol's size replaces the configured one for every later read, write
                    // and notification of this tag.
                    if (info.ByteLength != tag.ByteLength)
                        _logger.LogWarning("TwinCAT {Worker} tag {Tag} configured size {Configured} differs from symbol size {Actual} — using symbol size",
                            WorkerName, tag.Name, tag.ByteLength, info.ByteLength);
                    tag.PlcType = sym.TypeName;
                    tag.ByteLength = info.ByteLength;
                    tag.IsWide = info.IsWide;
                    // Raw address used for text tags by RunInitialSync and WriteSingleSymbol,
                    // which read and write bytes instead of going through the symbol name.
                    tag.IndexGroup = sym.IndexGroup;
                    tag.IndexOffset = sym.IndexOffset;
                    resolved = true;
                }
            }
            catch (Exception ex)
            {
                AddBindingIssue(tag.Name, "unknown_tag",
                    $"TwinCAT signal '{tag.SymbolName}' could not be resolved: {ex.Message}");
            }
            if (!resolved)
            {
                _readTags.Remove(tag);
                _writeTags.Remove(tag.Name);
            }
        }

    SetBoundReadTags(_readTags.Count);
        SetSignalIssues(_bindingIssues.ToArray());
    }
    /// <summary>
    /// Checks run Text, Number, Bool in that order, so a direction string containing Text maps to
    /// STRING even if it holds another word; anything unmatched becomes INT.
    /// </summary>
    internal static string InferPlcTypeFromWireType(string wireType)
    {
        if (wireType.Contains(Core.SignalDirection.Text, StringComparison.OrdinalIgnoreCase))
            return "STRING";
        if (wireType.Contains(Core.SignalDirection.Number, StringComparison.OrdinalIgnoreCase))
            return "LREAL";
        if (wireType.Contains(Core.SignalDirection.Bool, StringComparison.OrdinalIgnoreCase))
            return "BOOL";
        return "INT";
    }
    /// <summary>
    /// Sum commands address symbols by variable handle, so every read and write tag needs one; tags
    /// without a handle are removed and reported.
    /// </summary>
    private void CreateHandles()
    {
        if (_client == null)
            return;
        var handleIssues = new List<Core.SignalIssue>();
        var kept = new List<CompiledTag>(_readTags.Count);
        foreach (var tag in _readTags)
        {
            if (TryCreateHandle(tag))
                kept.Add(tag);
            else
                handleIssues.Add(new Core.SignalIssue(tag.Name, "unknown_tag",
                    $"TwinCAT signal '{tag.SymbolName}' could not be resolved (variable handle failed).", null));
        }

        _readTags.Clear();
        _readTags.AddRange(kept);
        SetBoundReadTags(_readTags.Count);

        // Keys are copied because failing tags are removed while iterating.
        foreach (var name in _writeTags.Keys.ToList())
        {
            if (TryCreateHandle(_writeTags[name]))
                continue;
            handleIssues.Add(new Core.SignalIssue(name, "unknown_tag",
                $"TwinCAT signal '{_writeTags[name].SymbolName}' could not be resolved for writing (variable handle failed).", null));
            _writeTags.Remove(name);
        }

        // Handle issues are published together with the binding issues but not added to
        // _bindingIssues.
        SetSignalIssues(_bindingIssues.Concat(handleIssues).ToArray());
    }

    private bool TryCreateHandle(CompiledTag tag)
    {
        try
        {
            tag.Handle = _client!.CreateVariableHandle(tag.SymbolName);
            return true;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "TwinCAT {Worker} could not resolve {Symbol} for {Tag}",
                WorkerName, tag.SymbolName, tag.Name);
            return false;
        }
    }

    /// <summary>
    /// Registers one device notification per read tag; values then arrive through the two callbacks
    /// instead of by polling.
    /// </summary>
    private void CreateNotifications()
    {
        if (_client == null)
            return;
        // Cyclic mode asks for updates every cycle, any other mode for updates on change;
        // UpdateCycleMs serves as both cycle time and maximum delay.
        var transMode = _mode == TwinCatUpdateMode.Cyclic
            ? AdsTransMode.Cyclic
            : AdsTransMode.OnChange;
        var settings = new AdsDotNet.NotificationSettings(
            transMode, _config.UpdateCycleMs, _config.UpdateCycleMs);
        var notified = 0;
        // Both handlers are attached before any notification is registered, so even the first
        // callback reaches them.
        _client.ValueNotification += OnAdsNotificationEx;
        _client.RawNotification += OnRawNotification;
        foreach (var tag in _readTags)
        {
            // Strings are registered as raw byte notifications of the resolved length and decoded
            // in OnRawNotification; other tags get typed values.
            if (tag.IsText)
            {
                try
                {
                    var handle = _client.AddDeviceNotification(
                        tag.SymbolName, tag.ByteLength, settings, tag);
                    _activeNotificationHandles.Add(handle);
                    notified++;
                }
                catch (Exception ex)
                {
                    _logger.LogWarning(ex, "TwinCAT {Worker} string notification failed for {Symbol} ({Tag})",
                        WorkerName, tag.SymbolName, tag.Name);
                    AddBindingIssue(tag.Name, "unknown_tag", $"TwinCAT signal '{tag.SymbolName}' could not be resolved (notification failed).");
                }

                continue;
            }
            var clrType = AdsTypeMap.GetClrType(tag.PlcType);
            // Tags whose PLC type has no CLR mapping are skipped without an issue and are not
            // counted as bound.
            if (clrType == null)
                continue;
            try
            {
                var handle = _client.AddDeviceNotificationEx(tag.SymbolName, settings, tag, clrType);
                _activeNotificationHandles.Add(handle);
                notified++;
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "TwinCAT {Worker} notification failed for {Symbol} ({Tag})",
                    WorkerName, tag.SymbolName, tag.Name);
                AddBindingIssue(tag.Name, "unknown_tag", $"TwinCAT signal '{tag.SymbolName}' could not be resolved (notification failed).");
            }
        }

        // The bound count is the number of notifications actually registered, not the number of
        // read tags.
        SetBoundReadTags(notified);
        SetSignalIssues(_bindingIssues.ToArray());
    }

    /// <summary>
    /// Catches everything so a failure never escapes into the ADS callback; null values and user
    /// data that is not a CompiledTag are ignored.
    /// </summary>
    private void OnAdsNotificationEx(object? userData, object? value)
    {
        try
        {
            if (userData is not CompiledTag tag || value is null)
                return;
            ApplyNotification(tag, value);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "TwinCAT {Worker} notification handler failed", WorkerName);
        }
    }

    /// <summary>String-tag notification.</summary>
    private void OnRawNotification(object? userData, ReadOnlyMemory<byte> data)
    {
        try
        {
            if (userData is not CompiledTag tag || !tag.IsText)
                return;
            // Undecodable bytes leave the stored value unchanged.
            if (!AdsTypeMap.TryDecode(tag.TextInfo, data.Span, StringEncoding, out var normalized))
                return;
            _store.Set(tag.Name, normalized);
            MarkTagValid(tag.Name);
            ReportReadProgress();
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "TwinCAT {Worker} string notification handler failed", WorkerName);
        }
    }
    /// <summary>
    /// Coerces the value to the tag's wire kind, stores it, marks the tag valid and counts read
    /// progress, the same steps a successful sum read takes.
    /// </summary>
    internal void ApplyNotification(CompiledTag tag, object value)
    {
        _store.Set(tag.Name, NormalizeToStoreValue(value, tag.WireKind));
        MarkTagValid(tag.Name);
        ReportReadProgress();
    }

    private void OnConnectionStateChanged(object? sender, TwinCAT.ConnectionStateChangedEventArgs e)
    {
        try
        {
            // Only Disconnected and Lost fault the worker; ProcessAsync's ThrowIfFaulted raises
            // the fault on the next cycle.
            if (e.NewState == TwinCAT.ConnectionState.Disconnected || e.NewState == TwinCAT.ConnectionState.Lost)
                Fault(new Exception($"TwinCAT connection {e.NewState}" +
                    (e.Exception != null ? $": {e.Exception.Message}" : "")));
        }
        catch
        {
            /* ignore */
        }
    }

    protected override async Task ProcessAsync(CancellationToken ct)
    {
        ThrowIfFaulted();
        // Without a client the cycle only waits.
        if (_client == null)
        {
            await Task.Delay(_config.UpdateCycleMs, ct);
            return;
        }
        // Initial sync runs on the first cycle after connect, before the regular flush, so
        // start-up writes it queues go out in the same cycle.
        if (_initialSyncPending)
        {
            _initialSyncPending = false;
            RunInitialSync();
        }

        // Writes are sent before the sum read in the same cycle. In notification modes reads
        // arrive by callback, so only writes are flushed.
        if (_mode == TwinCatUpdateMode.SumCommand)
        {
            FlushWrites();
            ReadOutputsSumCommand();
        }
        else
        {
            FlushWrites();
        }

        await Task.Delay(_config.UpdateCycleMs, ct);
    }

    private void RunInitialSync()
    {
        var settings = _config.TwinCat;
        if (_client == null || settings == null)
            return;
        // Reads each output once on its own, not batched; per-tag failures are logged and skipped,
        // and successful values are stored together.
        if (settings.ReadAllOutputsOnStart && _readTags.Count > 0)
        {
            var readBack = new Dictionary<string, object?>();
            foreach (var tag in _readTags)
            {
                try
                {
                    if (tag.IsText)
                    {
                        // Text tags read ByteLength raw bytes at the resolved address and decode
                        // only the bytes actually returned.
                        var buf = new byte[tag.ByteLength];
                        var read = _client.Read(tag.IndexGroup, tag.IndexOffset, buf);
                        if (AdsTypeMap.TryDecode(tag.TextInfo, buf.AsSpan(0, read), StringEncoding, out var normalized))
                            readBack[tag.Name] = normalized;
                        continue;
                    }
                    // Unmapped PLC types are read as object and coerced afterwards.
                    var clrType = AdsTypeMap.GetClrType(tag.PlcType) ?? typeof(object);
                    var raw = _client.ReadValue(tag.SymbolName, clrType);
                    if (raw is not null)
                        readBack[tag.Name] = NormalizeToStoreValue(raw, tag.WireKind);
                }
                catch (Exception ex)
                {
                    _logger.LogWarning(ex, "TwinCAT {Worker} initial read failed for {Tag}",
                        WorkerName, tag.Name);
                }
            }
            if (readBack.Count > 0)
                _store.SetMany(readBack);
        }
        // TryAdd leaves any value already queued by a store change in place, so the initial value
        // never replaces a newer change; null initial values are not queued.
        if (settings.WriteAllInputsOnStart)
        {
            foreach (var tag in _writeTags.Values)
            {
                if (_store.TryGetInitialWrite(tag.Name, out var value) && value is not null)
                    _pendingWrites.TryAdd(tag.Name, value);
            }
        }
    }
    private void FlushWrites()
    {
        // Sends queued values when writes are allowed, choosing sum writes or single-symbol writes
        // by mode.
        if (_client == null || _pendingWrites.IsEmpty)
            return;
        // With writes disabled the queue is emptied rather than kept, so values gathered meanwhile
        // are never sent later; the warning is logged only the first time.
        if (!ShouldWriteToPlc)
        {
            _pendingWrites.Clear();
            if (!_writeGateWarned)
            {
                _writeGateWarned = true;
                _logger.LogWarning("TwinCAT {Worker} has pending writes but writes are disabled "
                    + "(AllowWebToPlc is off or this client has no write seat) — dropping them", WorkerName);
            }
            return;
        }
        if (_mode == TwinCatUpdateMode.SumCommand)
        {
            FlushWritesSumCommand();
            return;
        }
        FlushWritesTo(WriteSingleSymbol);
    }
    /// <summary>
    /// Drains a snapshot of queued names, removing each before handing it to the writer, so a value
    /// arriving after its removal is queued for the next flush.
    /// </summary>
    internal void FlushWritesTo(Action<CompiledTag, object?> writeFn)
    {
        foreach (var name in _pendingWrites.Keys.ToArray())
        {
            // Losing the write seat mid-flush stops at once and leaves the remaining names queued.
            if (!HasWriteSeat)
                return;
            if (!_pendingWrites.TryRemove(name, out var value))
                continue;
            // Names with no write tag, such as tags dropped during binding, are removed and
            // discarded.
            if (!_writeTags.TryGetValue(name, out var tag))
                continue;
            writeFn(tag, value);
        }
    }

    /// <summary>
    /// Text goes as encoded bytes to the raw address; other types use symbol-name writes. Failures
    /// are logged and the value is not requeued.
    /// </summary>
    private void WriteSingleSymbol(CompiledTag tag, object? value)
    {
        try
        {
            if (tag.IsText)
            {
                var buffer = EncodeText(tag, value);
                if (buffer != null)
                    _client!.Write(tag.IndexGroup, tag.IndexOffset, buffer);
                return;
            }
            _client!.WriteValue(tag.SymbolName, value!);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "TwinCAT {Worker} write failed for {Tag} ({Symbol})",
                WorkerName, tag.Name, tag.SymbolName);
        }
    }

    /// <summary>
    /// Encodes into a fresh buffer of the tag's full length; null means the value could not be
    /// encoded. The failure, and any truncation or line-break adjustment, is logged once per tag
    /// using the flags on CompiledTag.
    /// </summary>
    private byte[]? EncodeText(CompiledTag tag, object? value)
    {
        var buffer = new byte[tag.ByteLength];
        if (!AdsTypeMap.TryEncodeText(tag.TextInfo, buffer, value, StringEncoding, out var truncated, out var lineBreak))
        {
            if (!tag.EncodeFailureLogged)
            {
                tag.EncodeFailureLogged = true;
                _logger.LogWarning("TwinCAT {Worker} could not encode text value for {Tag}", WorkerName, tag.Name);
            }
            return null;
        }
        if ((truncated || lineBreak) && !tag.TextWarningLogged)
        {
            tag.TextWarningLogged = true;
            _logger.LogWarning("TwinCAT {Worker} string for {Tag} was adjusted to fit (truncated: {Truncated}, line break: {LineBreak})",
                WorkerName, tag.Name, truncated, lineBreak);
        }
        return buffer;
    }
    /// <summary>
    /// Takes values through FlushWritesTo, which removes them from the queue, then sends them in
    /// batches of at most _maxSubCommands; batches left unsent after losing the write seat are not
    /// requeued.
    /// </summary>
    private void FlushWritesSumCommand()
    {
    var items = new List<(CompiledTag Tag, object? Value)>();
        FlushWritesTo((tag, value) => items.Add((tag, value)));
        if (items.Count == 0)
            return;
        foreach (var group in AdsBatchPlanner.BuildBatches(items, _maxSubCommands))
        {
            if (!HasWriteSeat)
                return;
            WriteSumBatch(group);
        }
    }

    /// <summary>
    /// Values that cannot be encoded are removed first, so header count, request size and value
    /// offsets cover only what is sent; text buffers are encoded once here and reused below.
    /// </summary>
    private void WriteSumBatch(List<(CompiledTag Tag, object? Value)> group)
    {
        Dictionary<CompiledTag, byte[]>? textBuffers = null;
        if (group.Count > 0)
        {
            textBuffers = new Dictionary<CompiledTag, byte[]>();
            var written = new List<(CompiledTag Tag, object? Value)>();
            foreach (var item in group)
            {
                if (item.Tag.IsText)
                {
                    var buffer = EncodeText(item.Tag, item.Value);
                    if (buffer == null)
                        continue; // skip this symbol; don't fail the whole batch
                    textBuffers[item.Tag] = buffer;
                }
                else if (!AdsTypeMap.TryEncode(item.Tag.PlcType, new byte[item.Tag.ByteLength], item.Value))
                {
                    _logger.LogWarning("TwinCAT {Worker} could not encode value for {Tag} (wire {Wire})",
                        WorkerName, item.Tag.Name, item.Tag.PlcType);
                    continue; // skip this symbol; don't fail the whole batch
                }
                written.Add(item);
            }
            group = written;
            if (group.Count == 0)
                return;
        }
        // Request layout: one 12-byte header per item (index group, handle, length), then all
        // values back to back. For three items of 2, 8 and 81 bytes the headers fill bytes 0 to 35
        // and values start at 36, 38 and 46.
        var valueBytes = group.Select(g => g.Tag.ByteLength).ToList();
        var request = new byte[AdsBatchPlanner.SumWriteRequestSize(valueBytes)];
        var dataOffset = 0;
        var valueOffset = group.Count * 12;
        foreach (var (tag, value) in group)
        {
            BinaryPrimitives.WriteUInt32LittleEndian(request.AsSpan(dataOffset), IndexGroupSymValByHandle);
            BinaryPrimitives.WriteUInt32LittleEndian(request.AsSpan(dataOffset + 4), tag.Handle);
            BinaryPrimitives.WriteUInt32LittleEndian(request.AsSpan(dataOffset + 8), (uint)tag.ByteLength);
            dataOffset += 12;
            if (tag.IsText)
            {
                var buffer = textBuffers![tag];
                buffer.AsSpan().CopyTo(request.AsSpan(valueOffset, tag.ByteLength));
            }
            else if (!AdsTypeMap.TryEncode(tag.PlcType, request.AsSpan(valueOffset, tag.ByteLength), value))
            {
                _logger.LogWarning("TwinCAT {Worker} could not encode value for {Tag} (wire {Wire})",
                    WorkerName, tag.Name, tag.PlcType);
            }
            valueOffset += tag.ByteLength;
        }
        // The response holds a result per sub-command, but only the overall return code is checked
        // here.
        var response = new byte[AdsBatchPlanner.SumWriteResponseSize(group.Count)];
        var code = _client!.TryReadWrite(
            IndexGroupSumWrite,
            (uint)group.Count,
            response,
            request,
            out _);
        if (!code.Succeeded())
            _logger.LogWarning("TwinCAT {Worker} sum write failed with {Code}", WorkerName, code);
    }
    /// <summary>
    /// Polls every read tag through sum reads in batches of at most _maxSubCommands and stores all
    /// good values at once.
    /// </summary>
    private void ReadOutputsSumCommand()
    {
        if (_client == null || _readTags.Count == 0)
            return;
        var readBack = new Dictionary<string, object?>();
        var okReads = 0;
        foreach (var group in AdsBatchPlanner.BuildBatches(_readTags, _maxSubCommands))
        {
            // Each tag takes a 12-byte request header; the response begins with a 4-byte status
            // per tag followed by the values in request order.
            var request = new byte[AdsBatchPlanner.SumReadRequestSize(group.Count)];
            var offset = 0;
            foreach (var tag in group)
            {
                BinaryPrimitives.WriteUInt32LittleEndian(request.AsSpan(offset), IndexGroupSymValByHandle);
                BinaryPrimitives.WriteUInt32LittleEndian(request.AsSpan(offset + 4), tag.Handle);
                BinaryPrimitives.WriteUInt32LittleEndian(request.AsSpan(offset + 8), (uint)tag.ByteLength);
                offset += 12;
            }

            var valueBytes = group.Select(t => t.ByteLength).ToList();
            var response = new byte[AdsBatchPlanner.SumReadResponseSize(valueBytes)];
            var code = _client.TryReadWrite(
                IndexGroupSumRead,
                (uint)group.Count,
                response,
                request,
                out _);
            // A failed batch is skipped and its tags keep their previous values.
            if (!code.Succeeded())
                continue;
            // For tags of 2, 8 and 81 bytes, statuses sit at 0, 4 and 8 and values at 12, 14 and
            // 22; the value offset advances even for failed tags so later ones stay aligned.
            var statusOffset = 0;
            var valueOffset = group.Count * 4;
            foreach (var tag in group)
            {
                var status = BinaryPrimitives.ReadUInt32LittleEndian(response.AsSpan(statusOffset));
                statusOffset += 4;
                if (status == 0 && TryDecodeTag(tag, response.AsSpan(valueOffset, tag.ByteLength), out var normalized))
                {
                    readBack[tag.Name] = normalized;
                    okReads++;
                    MarkTagValid(tag.Name);
                }
                valueOffset += tag.ByteLength;
            }
        }

        // If no tag produced a value the exception propagates out of ProcessAsync; partial success
        // stores what was read.
        if (okReads == 0 && _readTags.Count > 0)
            throw new Exception("sumread returned no valid values");
        if (okReads > 0)
            ReportReadProgress();
        if (readBack.Count > 0)
            _store.SetMany(readBack);
    }

    /// <summary>
    /// Text tags decode with the tag's text info and configured encoding, others by PLC type name.
    /// </summary>
    private bool TryDecodeTag(CompiledTag tag, ReadOnlySpan<byte> data, out object? value)
    {
        if (!tag.IsText)
            return AdsTypeMap.TryDecode(tag.PlcType, data, out value);
        return AdsTypeMap.TryDecode(tag.TextInfo, data, StringEncoding, out value);
    }
    private static object? NormalizeToStoreValue(object raw, string wireKind)
        => Core.SignalValues.Coerce(raw, wireKind);

    /// <summary>
    /// Runs in order: store subscriptions and queue first so nothing new is queued, then handlers,
    /// notifications, variable handles and finally the client. Each step swallows its own errors so
    /// one failure does not stop the rest, and ClearFault resets the fault state before the next
    /// ConnectAsync.
    /// </summary>
    protected override Task DisconnectAsync()
    {
        ClearStoreSubscriptions();
        _pendingWrites.Clear();
        _initialSyncPending = false;
        if (_client != null)
        {
            try { _client.ValueNotification -= OnAdsNotificationEx; } catch { /* best-effort cleanup */ }
            try { _client.RawNotification -= OnRawNotification; } catch { /* best-effort cleanup */ }
            try { _client.ConnectionStateChanged -= OnConnectionStateChanged; } catch { /* best-effort cleanup */ }
            foreach (var handle in _activeNotificationHandles)
            {
                try { _client.DeleteDeviceNotification(handle); } catch { /* best-effort cleanup */ }
            }
            _activeNotificationHandles.Clear();
            foreach (var tag in _readTags.Concat(_writeTags.Values))
            {
                // Handle 0 means no handle exists; resetting it makes a second disconnect skip the
                // tag.
                if (tag.Handle == 0)
                    continue;
                try { _client.DeleteVariableHandle(tag.Handle); } catch { /* best-effort cleanup */ }
                tag.Handle = 0;
            }
            try { _client.Dispose(); } catch { /* best-effort cleanup */ }
            _client = null;
        }
        ClearFault();
        return Task.CompletedTask;
    }

    /// <summary>
    /// Browse the PLC symbol table via ADS symbol upload and return primitive
    /// and string variables (STRING/WSTRING with the symbol's declared length),
    /// filtered by the configured import and skip patterns.
    /// </summary>
    public async Task<List<Core.DiscoveredSignal>> DiscoverAsync(CancellationToken ct)
    {
        var settings = _config.TwinCat ?? throw new Exception($"TwinCAT interface '{WorkerName}' has no twinCat settings");
        if (string.IsNullOrWhiteSpace(settings.NetId))
            throw new Exception($"TwinCAT interface '{WorkerName}' requires netId");
        await PrepareRouterAsync(settings, ct).ConfigureAwait(false);

        // Discovery uses its own AdsClient rather than the factory and disposes it in finally,
        // leaving the worker's connection untouched.
        var client = new AdsDotNet.AdsClient();
        try
        {
            try
            {
                client.Connect(settings.NetId, settings.AdsPort);
                client.ReadState();
            }
            catch (Exception ex)
            {
                throw new Exception(
                    $"TwinCAT ADS discovery connect failed for netId {settings.NetId}:{settings.AdsPort} — {ex.Message}{RouteHint(settings)}",
                    ex);
            }

            // The loader is cast to AdsSymbolLoader, so a loader of another type throws here.
            var loader = (AdsDotNet.TypeSystem.AdsSymbolLoader)AdsDotNet.TypeSystem.SymbolLoaderFactory.Create(
                client, new TwinCAT.SymbolLoaderSettings(TwinCAT.SymbolsLoadMode.Flat));
            var result = await loader.GetSymbolsAsync(ct).ConfigureAwait(false);
            if (!result.Succeeded)
                throw new Exception($"symbol upload failed: {result.ErrorCode}");

            var discovered = new List<Core.DiscoveredSignal>();
            foreach (var symbol in result.Symbols)
            {
                // Cancellation ends the loop and returns the signals found so far.
                if (ct.IsCancellationRequested)
                    break;
                if (symbol is not AdsDotNet.TypeSystem.IAdsSymbol adsSymbol)
                    continue;
                var typeName = adsSymbol.TypeName;
                // Only primitive and text symbols with a non-empty path pass; then the import
                // patterns (an empty list imports all) and the skip patterns apply.
                if (!TryGetDiscoveryDataType(adsSymbol.Category, typeName, adsSymbol.ByteSize, out var dataType))
                    continue;
                var path = adsSymbol.InstancePath;
                if (string.IsNullOrEmpty(path))
                    continue;
                if (!MatchesImportFilter(path, settings.RegExImportSignals))
                    continue;
                if (MatchesAny(path, settings.RegExSkipSignals))
                    continue;
                discovered.Add(ToDiscoveredSignal(path, dataType, InferDirection(adsSymbol.IndexGroup, path, settings.RegExSymbolIsInput)));
            }

            return discovered;
        }
        finally
        {
            client.Dispose();
        }
    }

    /// <summary>
    /// Primitives keep their type name; strings must be known text types. Bare STRING and WSTRING
    /// get an explicit length of bytes, halved for wide, minus one: an info.ByteLength of 81 gives
    /// STRING(80), a wide 162 gives WSTRING(80). Already sized names pass unchanged.
    /// </summary>
    internal static bool TryGetDiscoveryDataType(DataTypeCategory category, string typeName, int byteSize, out string dataType)
    {
        dataType = typeName;
        if (category == DataTypeCategory.Primitive)
            return true;
        if (category != DataTypeCategory.String || !AdsTypeMap.TryGetInfo(typeName, byteSize, out var info) || !info.IsText)
            return false;
        var trimmed = typeName.Trim();
        if (trimmed.Equals("STRING", StringComparison.OrdinalIgnoreCase)
            || trimmed.Equals("WSTRING", StringComparison.OrdinalIgnoreCase))
        {
            var payload = Math.Max(0, (info.IsWide ? info.ByteLength / 2 : info.ByteLength) - 1);
            dataType = $"{(info.IsWide ? "WSTRING" : "STRING")}({payload})";
        }

        return true;
    }

    /// <summary>
    /// The instance path serves as name, browse path, symbol key and address; the display name is
    /// its last dot-separated segment.
    /// </summary>
    internal static Core.DiscoveredSignal ToDiscoveredSignal(string instancePath, string adsTypeName, string direction)
    {
        return new Core.DiscoveredSignal
        {
            Name = instancePath,
            DisplayName = Core.DiscoveryContract.LastSegment(instancePath, '.'),
            DataType = adsTypeName,
            Direction = Core.DiscoveryContract.NormalizeDirection(direction),
            BrowsePath = instancePath,
            SymbolKey = instancePath,
            ProtocolAddress = instancePath
        };
    }

    /// <summary>
    /// Fixed index groups decide first: 0xF020 and 0xF021 give input, 0xF030 and 0xF031 output. Any
    /// other group falls back to the input patterns, with output as the default.
    /// </summary>
    internal static string InferDirection(uint indexGroup, string path, List<string> inputPatterns)
    {
        if (indexGroup == 0xF020u || indexGroup == 0xF021u)
            return Core.DiscoveryContract.DirectionInput;
        if (indexGroup == 0xF030u || indexGroup == 0xF031u)
            return Core.DiscoveryContract.DirectionOutput;
        return MatchesAny(path, inputPatterns)
            ? Core.DiscoveryContract.DirectionInput
            : Core.DiscoveryContract.DirectionOutput;
    }

    internal static bool MatchesImportFilter(string path, List<string> patterns)
        => patterns.Count == 0 || MatchesAny(path, patterns);

    /// <summary>
    /// Patterns are regular expressions; one that fails to parse is skipped instead of failing the
    /// whole match.
    /// </summary>
    internal static bool MatchesAny(string path, List<string> patterns)
    {
        foreach (var pattern in patterns)
        {
            try
            {
                if (System.Text.RegularExpressions.Regex.IsMatch(path, pattern))
                    return true;
            }
            catch (ArgumentException) { }
        }
        return false;
    }

    /// <summary>
    /// Mutable binding for one signal, shared by the compile, resolve, bind, read and write steps;
    /// fields change after creation as symbols and handles are resolved.
    /// </summary>
    internal sealed class CompiledTag
    {
        public string Name = "";

        public string SymbolName = "";

        public string PlcType = "";

        public string WireKind = "";

        /// <summary>
        /// Buffer size in bytes for reads, writes and sum sub-commands; for text tags it is
        /// replaced by the symbol size.
        /// </summary>
        public int ByteLength;

        public bool IsWide;


        /// <summary>
        /// Raw address, set only for resolved text tags.
        /// </summary>
        public uint IndexGroup;

        public uint IndexOffset;

        public bool TextWarningLogged;

        public bool EncodeFailureLogged;

        /// <summary>
        /// Variable handle used by sum commands; 0 when none exists.
        /// </summary>
        public uint Handle;

        public bool IsText => WireKind == Core.SignalDirection.Text;

        /// <summary>
        /// Built anew on each access from the current length, wire kind and width, so it reflects
        /// values changed during resolution.
        /// </summary>
        public AdsTypeMap.TypeInfo TextInfo => new(ByteLength, WireKind) { IsWide = IsWide };
    }
}

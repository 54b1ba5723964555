using System.Collections.Concurrent;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using libplctag;
using libplctag.DataTypes;
using dalnebex.Connect.Api;
using dalnebex.Connect.Config;
using dalnebex.Connect.Core;
using dalnebex.Connect.Protocols.EthernetIp;

namespace dalnebex.Connect.Workers;

/// <summary>
/// Ethernet/IP client worker backed by libplctag: reads PLC tags for input
/// signals (PLC → web) and writes output signals (web → PLC).
/// </summary>
public sealed class EthernetIpWorker : WorkerBase, IDiscoveryCapable
{
    private readonly InterfaceConfig _config;
    private readonly SignalStore _store;
    private readonly ILogger<EthernetIpWorker> _logger;

    protected override int ReconnectDelaySec => _config.ReconnectDelaySec;

    private readonly List<CompiledTag> _readTags = [];
    private readonly Dictionary<string, CompiledTag> _writeTags = new();
    private readonly ConcurrentDictionary<string, object> _pendingWrites = new();
    private readonly Dictionary<string, Tag> _tags = new();
    // The dropped-writes warning is logged only once.
    private bool _writeGateWarned;

    public EthernetIpWorker(InterfaceConfig config, SignalStore store, ILogger<EthernetIpWorker> logger) : base(logger)
    {
        _config = config;
        _store = store;
        _logger = logger;
    }

    public override string WorkerName => $"Ethernet/IP {_config.Id}";
    public string InterfaceId => _config.Id;

    /// <summary>
    /// Effective write gate: AllowWebToPlc is the runtime switch, combined
    /// with the write seat.
    /// </summary>
    internal bool ShouldWriteToPlc => _config.AllowWebToPlc && HasWriteSeat;

    internal int ActiveTagCountForTest => _tags.Count;

    public override object? StatusDetails => _config.EthernetIp is { } s
        ? new { gateway = s.Gateway, path = s.Path, plcType = s.PlcType.ToString(), tags = _tags.Count }
        : null;

    protected override async Task ConnectAsync(CancellationToken ct)
    {
        var settings = _config.EthernetIp ?? throw new Exception($"{WorkerName}: missing EthernetIp settings");
        if (string.IsNullOrWhiteSpace(settings.Gateway))
            throw new Exception($"{WorkerName}: no gateway configured");

        CompileSignals();
        CreateTagObjects(settings);

        // The first read opens the PLC session; a failure aborts the connect.
        if (_tags.Count > 0)
        {
            // Tags are tried in order until one read succeeds. A misnamed first tag does not fail
            // the connect.
            var anyTag = _tags.Values.ToList(); // the first tag that answers opens it; a misnamed tag stays its signal's issue
            try
            {
                // The filter swallows a failure only while untried tags remain and no cancel is
                // requested. With 3 tags where the first two fail and the third answers, the
                // connect succeeds. If all 3 fail, the third failure propagates.
                for (var i = 0; ; i++) { try { await anyTag[i].ReadAsync(ct).ConfigureAwait(false); break; } catch when (i < anyTag.Count - 1 && !ct.IsCancellationRequested) { } }
            }
            catch (Exception ex)
            {
                // Tag handles from the failed attempt are released before rethrowing.
                DisposeAllTags();
                throw new Exception(
                    $"EIP connect {settings.Gateway}/{settings.Path} failed: {ex.Message}", ex);
            }
        }

        _logger.LogInformation(
            "{Worker} connected: gateway={Gateway} path={Path} plc={PlcType} inputs={Inputs} outputs={Outputs}",
            WorkerName, settings.Gateway, settings.Path, settings.PlcType, _readTags.Count, _writeTags.Count);
    }

    // ----- test seams: inspect the plan without touching a PLC -----
    internal void CompileSignalsForTest() => CompileSignals();

    internal void CreateTagObjectsForTest()
        => CreateTagObjects(_config.EthernetIp ?? throw new InvalidOperationException("no EIP settings"));

    internal IReadOnlyList<TimeSpan> TagTimeoutsForTest
        => _tags.Values.Select(t => t.Timeout).ToList();

    /// <summary>Releases all native tag handles.</summary>
    internal Task DisconnectForTest() => DisconnectAsync();

    internal int PendingWriteCount => _pendingWrites.Count;
    internal IReadOnlyList<CompiledTag> ReadTagsForTest => _readTags;
    internal IReadOnlyDictionary<string, CompiledTag> WriteTagsForTest => _writeTags;

    internal void FlushWritesForTest(Action<CompiledTag, object> writeFn)
    {
        // Same mode gate as FlushWrites(): a read-only session drains nothing.
        if (_pendingWrites.IsEmpty) return;
        if (!ShouldWriteToPlc)
        {
            _pendingWrites.Clear();
            return;
        }
        FlushWritesTo(writeFn);
    }

    // ----- signal compilation -----
    private void CompileSignals()
    {
        _readTags.Clear(); _writeTags.Clear(); _pendingWrites.Clear();
        ClearStoreSubscriptions();
        // Reloads/mode transitions recompile the whole plan: release the
        // previous generation's native PLC sessions before creating new
        // ones, or the PLC accumulates one zombie session per reconnect.
        DisposeAllTags();

        foreach (var sig in _config.Signals)
        {
            var wire = SignalDirection.ResolveOpaqueAddress(sig.Type, sig.DataType);
            // Registration happens before validation, so a signal skipped below still exists in
            // the store with its default value.
            _store.Register(sig.Name, wire, EipTypeMap.DefaultValue(wire), false);

            if (string.IsNullOrWhiteSpace(sig.ProtocolAddress))
            {
                _logger.LogWarning(
                    "{Worker}: signal {Name} has no ProtocolAddress (tag name) — skipped",
                    WorkerName, sig.Name);
                continue;
            }

            // Without a DataType the PLC type is inferred from the wire type. "bool" gives BOOL,
            // and any "int", including "uint", gives DINT. Everything else gives REAL.
            var plcName = string.IsNullOrWhiteSpace(sig.DataType)
                ? InferPlcTypeFromWireType(wire)
                : sig.DataType.Trim();
            if (!EipTypeMap.TryGetInfo(plcName, out var info))
            {
                _logger.LogWarning(
                    "{Worker}: signal {Name} (tag {Tag}) has unknown PLC dataType '{Type}' — skipped",
                    WorkerName, sig.Name, sig.ProtocolAddress, plcName);
                continue;
            }

            var tag = new CompiledTag { Name = sig.Name, TagName = sig.ProtocolAddress,
                PlcType = info.PlcType, ElementSize = info.ElementSize };

            // A signal is a PLC write when either type mentions "writable" or the wire type is an
            // input direction. Otherwise it is polled.
            if (wire.Contains("writable", StringComparison.OrdinalIgnoreCase) || sig.Type.Contains("writable", StringComparison.OrdinalIgnoreCase) || SignalDirection.IsInput(wire))
            {
                _writeTags[sig.Name] = tag;
                StoreUnsubscribes.Add(_store.Subscribe(sig.Name, v => _pendingWrites[sig.Name] = v));
                // TryAdd keeps a value the subscription already queued over the stored initial
                // value.
                if (_store.TryGetInitialWrite(sig.Name, out var initial) && initial is not null)
                    _pendingWrites.TryAdd(sig.Name, initial);
            }
            else
            {
                _readTags.Add(tag);
            }
        }
    }

    private static string InferPlcTypeFromWireType(string wireType)
    {
        if (wireType.Contains("bool", StringComparison.OrdinalIgnoreCase)) return "BOOL";
        if (wireType.Contains("int", StringComparison.OrdinalIgnoreCase)) return "DINT";
        return "REAL";
    }

    private void CreateTagObjects(EthernetIpSettings settings)
    {
        // One native tag per signal, keyed by signal name. The same PLC tag name used by two
        // signals opens two handles.
        foreach (var tag in _readTags.Concat(_writeTags.Values))
        {
            var plcTag = new Tag
            {
                Name = tag.TagName,
                Gateway = settings.Gateway,
                Path = settings.Path,
                PlcType = ToLibPlcType(settings.PlcType),
                Protocol = libplctag.Protocol.ab_eip,
                Timeout = TimeSpan.FromMilliseconds(settings.TimeoutMs),
                ElementSize = tag.ElementSize
            };
            tag.PlcTag = plcTag;
            // A second signal with the same name overwrites the earlier handle here.
            _tags[tag.Name] = plcTag;
        }
    }

    private static PlcType ToLibPlcType(EipPlcType t) => t switch
    {
        EipPlcType.ControlLogix => PlcType.ControlLogix,
        EipPlcType.Plc5 => PlcType.Plc5,
        EipPlcType.Slc500 => PlcType.Slc500,
        EipPlcType.LogixPccc => PlcType.LogixPccc,
        EipPlcType.Micro800 => PlcType.Micro800,
        EipPlcType.MicroLogix => PlcType.MicroLogix,
        EipPlcType.Omron => PlcType.Omron,
        _ => PlcType.ControlLogix
    };

    // ----- data loop: read inputs, write queued outputs -----
    protected override async Task ProcessAsync(CancellationToken ct)
    {
        // An empty plan idles for a cycle instead of spin-looping, so a later signal reload can
        // still take effect.
        if (_tags.Count == 0)
        {
            // Nothing configured (yet); idle instead of spin-looping, so a
            // later hot reload of signals can still take effect
            await Task.Delay(_config.UpdateCycleMs, ct);
            return;
        }

        // Writes go out before inputs are read within the same cycle.
        FlushWrites();

        await ReadOutputsAsync(ct).ConfigureAwait(false);

        await Task.Delay(_config.UpdateCycleMs, ct);
    }

    /// <summary>
    /// Per-tag read isolation: a failing tag does not kill the whole cycle.
    /// Successful tags publish their values; tags that fail are collected and
    /// published as one merged issue set at the end of the cycle, so the
    /// signal list shows BadCommunicationError for exactly the affected tags.
    /// When EVERY configured tag fails (PLC unreachable), the exception
    /// propagates so the worker's reconnect loop takes over.
    /// </summary>
    private async Task ReadOutputsAsync(CancellationToken ct)
    {
        if (_readTags.Count == 0) return;

        var batch = new Dictionary<string, object>();
        int successes = 0;
        var failed = new List<SignalIssue>();
        foreach (var tag in _readTags)
        {
            // Tags whose handle was released by DisposeAllTags are skipped.
            if (tag.PlcTag is null) continue;
            try
            {
                await tag.PlcTag.ReadAsync(ct).ConfigureAwait(false);
                batch[tag.Name] = EipTypeMap.Decode(tag.PlcTag, tag.PlcType);
                successes++;
            }
            catch (Exception ex)
            {
                failed.Add(new SignalIssue(tag.Name, "BadCommunicationError",
                    $"EIP tag '{tag.TagName}' read failed"));
                _logger.LogWarning(ex, "{Worker} read failed for tag {Tag} (signal {Name})",
                    WorkerName, tag.TagName, tag.Name);
            }
        }

        // Publish the merged set. Recovered tags simply drop out of the set,
        // going back to Good.
        SetSignalIssues(failed);

        // Throws only after the issue set is published, so the affected signals stay marked while
        // the worker reconnects.
        if (successes == 0 && _readTags.Count > 0)
            throw new Exception("Every EIP tag read failed — PLC unreachable?");

        if (batch.Count > 0)
            _store.SetMany(batch);
    }

    private void FlushWrites()
    {
        if (_pendingWrites.IsEmpty) return;
        if (!ShouldWriteToPlc)
        {
            _pendingWrites.Clear();
            if (!_writeGateWarned)
            {
                _writeGateWarned = true;
                _logger.LogWarning(
                    "{Worker} dropping queued writes: AllowWebToPlc disabled (read-only session)",
                    WorkerName);
            }
            return;
        }
        FlushWritesTo(WriteSingleTag);
    }

    /// <summary>
    /// Drains the write queue through writeFn, stopping as soon as no write
    /// seat is held. Testable without a PLC.
    /// </summary>
    internal void FlushWritesTo(Action<CompiledTag, object> writeFn)
    {
        foreach (var name in _pendingWrites.Keys.ToArray())
        {
            // The rest of the queue stays pending until a seat is held again.
            if (!HasWriteSeat) break; // last session closed: stop draining
            if (!_pendingWrites.TryRemove(name, out var value)) continue;
            // A queued name with no compiled write tag is removed and discarded.
            if (_writeTags.TryGetValue(name, out var tag))
                writeFn(tag, value);
        }
    }

    private void WriteSingleTag(CompiledTag tag, object value)
    {
        if (tag.PlcTag is null) return;
        try
        {
            // Write-only tags are never read, so they are initialised lazily on first write. A
            // failed write is logged and not requeued.
            if (!tag.PlcTag.IsInitialized) tag.PlcTag.Initialize();
            EipTypeMap.Encode(tag.PlcTag, tag.PlcType, value);
            tag.PlcTag.Write();
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "{Worker} write failed for tag {Tag} (signal {Name})",
                WorkerName, tag.TagName, tag.Name);
        }
    }

    protected override Task DisconnectAsync()
    {
        ClearStoreSubscriptions();
        _pendingWrites.Clear();
        DisposeAllTags();
        return Task.CompletedTask;
    }

    private void DisposeAllTags()
    {
        foreach (var t in _tags.Values)
        {
            try { t.Dispose(); } catch { /* ignore */ }
        }
        _tags.Clear();
        // Nulling the references makes ReadOutputsAsync and WriteSingleTag skip disposed handles.
        foreach (var t in _readTags) t.PlcTag = null;
        foreach (var t in _writeTags.Values) t.PlcTag = null;
    }

    internal sealed class CompiledTag
    {
        public string Name = "";
        public string TagName = "";
        public string PlcType = "";
        public int ElementSize;
        public Tag? PlcTag;
    }

    // ----- symbol discovery (read-only: PLC tag database listing) -----

    /// <summary>
    /// Connects a short-lived discovery session and lists the PLC's tag
    /// database. @/$ meta tags are skipped. Scalar CIP types are mapped to
    /// PLC type names; each tag is reported as an input signal.
    /// </summary>
    public async Task<List<DiscoveredSignal>> DiscoverAsync(CancellationToken ct)
    {
        var settings = _config.EthernetIp ?? throw new Exception($"{WorkerName}: missing EthernetIp settings");
        if (string.IsNullOrWhiteSpace(settings.Gateway))
            throw new Exception($"{WorkerName}: no gateway configured");

        // The discovery tag is separate from the worker's live tags and is disposed when listing
        // ends.
        using var tagsTag = new Tag<TagInfoPlcMapper, TagInfo[]>
        {
            Name = "@tags",
            Gateway = settings.Gateway,
            Path = settings.Path,
            PlcType = ToLibPlcType(settings.PlcType),
            Protocol = libplctag.Protocol.ab_eip,
            Timeout = TimeSpan.FromMilliseconds(settings.TimeoutMs)
        };

        TagInfo[] tags;
        try
        {
            tags = await tagsTag.ReadAsync(ct).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            throw new Exception(
                $"EIP tag database read failed at {settings.Gateway}/{settings.Path}: {ex.Message}", ex);
        }

        var discovered = new List<DiscoveredSignal>();
        // A null listing is treated as an empty tag database.
        foreach (var tag in tags ?? [])
        {
            if (ct.IsCancellationRequested) break;
            if (string.IsNullOrEmpty(tag.Name)) continue;
            if (tag.Name.StartsWith('@') || tag.Name.StartsWith('$')) continue; // meta/system tags
            // Only scalar atoms have a type mapping; structures and arrays
            // are skipped.
            if (!EipTypeMap.TryMapCipType(tag.Type, out var plcType)) continue;
            // Any non-zero dimension marks an array. Null or all-zero dimensions count as a
            // scalar.
            if (tag.Dimensions is not null && tag.Dimensions.Any(d => d != 0)) continue; // array
            discovered.Add(ToDiscoveredSignal(tag.Name, plcType));
        }
        return discovered;
    }

    /// <summary>
    /// The tag name serves as the display name, browse path, symbol key and protocol address.
    /// </summary>
    internal static DiscoveredSignal ToDiscoveredSignal(string tagName, string plcType) => new()
    {
        Name = tagName,
        DisplayName = tagName,
        DataType = plcType,
        Direction = SignalDirection.InputSignal,
        BrowsePath = tagName,
        SymbolKey = tagName,
        ProtocolAddress = tagName
    };
}

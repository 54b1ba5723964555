/*
 * Connects to a Mitsubishi PLC over the MC protocol through an McpX client, publishes PLC values
 * into the shared SignalStore, and writes store changes back to the PLC. ConnectAsync first
 * compiles the configured signals into read items, which are grouped into read blocks, and into
 * write tags whose store subscriptions queue values in _pendingWrites. Each ProcessAsync cycle
 * then flushes queued writes, reads every block, and publishes signal issues, but only when they
 * changed. Runtime issues share one dictionary keyed by signal and kind, and are merged with the
 * compile issues from the last compile. DiscoverAsync separately turns a GX Works3 CSV export into
 * candidate signals.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using McpXLib;
using McpXLib.Enums;
using McpXLib.Exceptions;
using dalnebex.Connect.Api;
using dalnebex.Connect.Config;
using dalnebex.Connect.Core;
using dalnebex.Connect.Workers;

namespace dalnebex.Connect.Protocols.Mitsubishi;

/// <summary>
/// Runs as a WorkerBase loop: the base class drives connect, process and disconnect, and this class
/// supplies the protocol work for each step.
/// </summary>
public sealed class MitsubishiWorker : WorkerBase, IDiscoveryCapable
{
    private readonly InterfaceConfig _config;
    private readonly SignalStore _store;
    private readonly ILogger<MitsubishiWorker> _logger;

    /// <summary>
    /// Input to MitsubishiReadPlanner; holds every compiled signal whose wire type is not an
    /// output.
    /// </summary>
    private readonly List<MitsubishiReadItem> _readItems = new();
    /// <summary>
    /// Replaced as a whole by CompileSignals rather than changed in place, so StatusDetails can
    /// take one reference and count from a consistent list.
    /// </summary>
    private List<MitsubishiReadBlock> _readBlocks = new();
    /// <summary>
    /// Only output signals whose address is writable get an entry here; BuildWrites ignores pending
    /// values for any other name.
    /// </summary>
    private readonly Dictionary<string, WriteTag> _writeTags = new(StringComparer.Ordinal);
    /// <summary>
    /// Holds the latest value per signal name, since the store callback overwrites the entry;
    /// BuildWrites removes entries as it turns them into write runs.
    /// </summary>
    private readonly ConcurrentDictionary<string, object> _pendingWrites = new();
    /// <summary>
    /// Last value applied without a write error, per signal; a pending value equal to it is skipped
    /// so unchanged values are not written again.
    /// </summary>
    private readonly Dictionary<string, object> _lastWritten = new(StringComparer.Ordinal);
    /// <summary>
    /// Reused buffer of decoded values for one read pass, handed to the store in a single SetMany
    /// call.
    /// </summary>
    private readonly Dictionary<string, object> _batch = new(StringComparer.Ordinal);
    private IReadOnlyList<SignalIssue> _compileIssues = Array.Empty<SignalIssue>();
    /// <summary>
    /// Keyed by signal name, a NUL character and the issue kind, so each signal holds at most one
    /// issue of each kind.
    /// </summary>
    private readonly Dictionary<string, SignalIssue> _runtimeIssues = new(StringComparer.Ordinal);
    private McpX? _client;
    /// <summary>
    /// Set whenever a runtime issue is added or removed, and cleared once PublishIssuesIfChanged
    /// has pushed the merged list.
    /// </summary>
    private bool _issuesDirty;
    /// <summary>
    /// Keeps the discarded-writes warning to one log entry for the life of this worker.
    /// </summary>
    private bool _writeGateWarned;

    /// <summary>
    /// Counters and timings below are written with Interlocked or Volatile calls so StatusDetails
    /// can read them while a cycle runs.
    /// </summary>
    private long _cycles;
    private long _readRequests;
    private long _writeRequests;
    private long _plcErrors;
    private double _lastReadMs;
    private double _lastWriteMs;
    private string? _lastPlcError;

    public MitsubishiWorker(InterfaceConfig config, SignalStore store, ILogger<MitsubishiWorker> logger)
        : base(logger)
    {
        _config = config;
        _store = store;
        _logger = logger;
    }

    protected override int ReconnectDelaySec => _config.ReconnectDelaySec;
    /// <summary>
    /// Allows two client timeouts plus five seconds, with the configured timeout raised to at least
    /// 100 ms: the default of 5000 ms gives 15000 ms, and a setting of 50 ms gives 5200 ms.
    /// </summary>
    protected override TimeSpan ConnectTimeout => TimeSpan.FromMilliseconds(2 * Math.Max(100, _config.Mitsubishi?.ConnectionTimeoutMs ?? 5000) + 5000);

    public override string WorkerName => "mitsubishi-" + _config.Id;
    public string InterfaceId => _config.Id;

    /// <summary>
    /// HasWriteSeat comes from WorkerBase; both it and the AllowWebToPlc setting must hold before
    /// any queued value reaches the PLC.
    /// </summary>
    internal bool ShouldWriteToPlc => _config.AllowWebToPlc && HasWriteSeat;

    public override object? StatusDetails
    {
        get
        {
            var settings = _config.Mitsubishi;
            if (settings == null) return null;
            // Local copy of the block list so all three block counts come from the same list, even
            // if signals are compiled again meanwhile.
            var blocks = _readBlocks;
            return new
            {
                settings.Host,
                settings.Port,
                ReadSignals = _readItems.Count,
                WriteSignals = _writeTags.Count,
                ReadBlocks = blocks.Count,
                BatchBlocks = blocks.Count(b => b.IsBatch),
                SingleBlocks = blocks.Count(b => !b.IsBatch),
                Cycles = Interlocked.Read(ref _cycles),
                ReadRequests = Interlocked.Read(ref _readRequests),
                WriteRequests = Interlocked.Read(ref _writeRequests),
                LastReadMs = Math.Round(Volatile.Read(ref _lastReadMs), 2),
                LastWriteMs = Math.Round(Volatile.Read(ref _lastWriteMs), 2),
                PlcErrors = Interlocked.Read(ref _plcErrors),
                LastPlcError = _lastPlcError,
            };
        }
    }

    /// <summary>
    /// Compiles signals before opening the socket, so store registrations and config issues exist
    /// even when the PLC cannot be reached.
    /// </summary>
    protected override async Task ConnectAsync(CancellationToken ct)
    {
        var settings = _config.Mitsubishi ?? throw new InvalidOperationException("Mitsubishi settings are missing.");
        CompileSignals(settings);

        var host = settings.Host.Trim();
        var port = settings.Port;
        try
        {
            // Builds the client on a long-running task so its synchronous constructor does not
            // block the calling thread.
            var client = await Task.Factory.StartNew(() => new McpX(host, port), ct,
                TaskCreationOptions.LongRunning, TaskScheduler.Default);
            // Checked before the client is stored in _client.
            ct.ThrowIfCancellationRequested();
            _client = client;

            // Prove a real request/response against concrete PLC memory before declaring the worker connected.
            _ = await Task.Factory.StartNew(() => client.BatchRead<bool>(Prefix.M, "0", 1), ct,
                TaskCreationOptions.LongRunning, TaskScheduler.Default);
            // The probe read counts toward ReadRequests like any cycle read.
            System.Threading.Interlocked.Increment(ref _readRequests);
        }
        catch (OperationCanceledException)
        {
            // CompareExchange with null as both values is an atomic read of _client; it disposes
            // whichever client is currently stored.
            Interlocked.CompareExchange(ref _client, null, null)?.Dispose();
            throw;
        }
        catch (Exception ex)
        {
            Interlocked.CompareExchange(ref _client, null, null)?.Dispose();
            _client = null;
            // Replaces the library error with a readable diagnosis and keeps the original as the
            // inner exception.
            throw new InvalidOperationException(Diagnose(ex, host, port), ex);
        }
    }

    /// <summary>
    /// Tests run in order and the first match wins; message matching uses lowercased text. For
    /// example, a SocketException with ConnectionRefused, or any message containing "actively
    /// refused", gives the connection-refused text.
    /// </summary>
    private static string Diagnose(Exception ex, string host, int port)
    {
        var message = ex.Message.ToLowerInvariant();
        if (ex is McProtocolException)
            return "PLC rejected Mitsubishi MC protocol command (verify ASCII/binary format and device codes).";
        if (ex is TimeoutException || message.Contains("timed out"))
            return $"Cannot reach Mitsubishi PLC: connect timeout. Verify PLC IP and TCP port {port}.";
        // && binds tighter than ||, so this matches a refused SocketException or any exception
        // whose message contains "actively refused".
        if (ex is System.Net.Sockets.SocketException socket && socket.SocketErrorCode == System.Net.Sockets.SocketError.ConnectionRefused ||
            message.Contains("actively refused"))
            return $"Cannot reach Mitsubishi PLC at {host}:{port} (connection refused). Check PLC IP, subnet and enabled MC protocol port.";
        if (ex is RecivePacketException || ex is IOException || message.Contains("receive") || message.Contains("socket") || message.Contains("32760"))
            return $"Mitsubishi MC communication failed on port {port} (receive/transport). Verify MC protocol, Ethernet access and CPU accessibility.";
        return $"Mitsubishi MC connection failed for {host}:{port}. Check PLC settings and network.";
    }

    /// <summary>
    /// Runs one blocking cycle on the thread pool, then waits; an UpdateCycleMs of 0 or less still
    /// waits 1 ms. The cycle counter only rises when RunCycle returns without throwing.
    /// </summary>
    protected override async Task ProcessAsync(CancellationToken ct)
    {
        // ProcessAsync depends on ConnectAsync having stored a client; after DisconnectAsync this
        // throws.
        var client = _client ?? throw new Exception("Mitsubishi worker " + WorkerName + " is not connected.");
        await Task.Run(() => RunCycle(client), ct);
        Interlocked.Increment(ref _cycles);
        await Task.Delay(Math.Max(1, _config.UpdateCycleMs), ct);
    }

    /// <summary>
    /// Writes go first, so any read in the same cycle is requested after the write requests. Issues
    /// from both steps are published once at the end.
    /// </summary>
    private void RunCycle(McpX client)
    {
        FlushWrites(client);
        ReadOutputs(client);
        PublishIssuesIfChanged();
    }

    /// <summary>
    /// Clearing pending and last-written values means that after a reconnect every output value is
    /// sent again instead of being suppressed as unchanged. Exceptions thrown while disposing the
    /// client are ignored.
    /// </summary>
    protected override Task DisconnectAsync()
    {
        ClearStoreSubscriptions();
        _pendingWrites.Clear();
        _lastWritten.Clear();
        var client = _client;
        _client = null;
        try { client?.Dispose(); } catch { }
        ClearFault();
        return Task.CompletedTask;
    }

    internal void CompileSignalsForTest()
    {
        // Test entry point; falls back to default settings when the interface has no Mitsubishi
        // section.
        CompileSignals(_config.Mitsubishi ?? new MitsubishiSettings());
    }

    internal int PendingWriteCount => _pendingWrites.Count;

    internal IReadOnlyList<MitsubishiReadBlock> ReadBlocksForTest => _readBlocks;

    /// <summary>
    /// Runs the same gating and grouping as FlushWrites, but hands each run to the test callback
    /// instead of the PLC.
    /// </summary>
    internal void FlushWritesForTest(Action<WriteRun> apply) => FlushWritesTo(apply);

    /// <summary>
    /// Resets all signal-derived state before compiling, so calling it again (for example on each
    /// ConnectAsync) never keeps stale tags, subscriptions or queued writes.
    /// </summary>
    private void CompileSignals(MitsubishiSettings settings)
    {
        _readItems.Clear();
        _writeTags.Clear();
        _pendingWrites.Clear();
        _lastWritten.Clear();
        _runtimeIssues.Clear();
        ClearStoreSubscriptions();

        var issues = new List<SignalIssue>();
        // Maps every device cell covered by an output signal to its owner. For example, D100 with
        // span 2 claims (D,100) and (D,101), so a later signal at D101 is reported as overlapping.
        var writeOwners = new Dictionary<(MitsubishiDevice Device, int Number), string>();
        foreach (var signal in _config.Signals)
        {
            if (!MitsubishiAddressParser.TryParse(signal.ProtocolAddress, out var address, out var error))
            {
                // Unparseable signals are still registered, with their own type when it carries a
                // direction and Analog otherwise, and are then skipped.
                var registered = SignalDirection.HasDirection(signal.Type) ? signal.Type : SignalType.Analog;
                _store.Register(signal.Name, registered, SignalValues.Default(registered), false);
                _logger.LogWarning("Mitsubishi worker {Worker} signal {Signal} not compiled: {Reason}", WorkerName, signal.Name, error);
                issues.Add(new SignalIssue(signal.Name, SignalIssueKind.ConfigError, error));
                continue;
            }

            address = MitsubishiAddressParser.ResolveValueType(address, signal.DataType, signal.Type);
            var wireType = MitsubishiAddressParser.EffectiveWireType(address, signal.Type);
            _store.Register(signal.Name, wireType, SignalValues.Default(wireType), false);

            // Direction is decided by the effective wire type containing Out, ignoring case;
            // everything else is compiled as a read item.
            if (wireType.Contains(SignalDirection.Out, StringComparison.OrdinalIgnoreCase))
            {
                var info = address.Info;
                if (info.ReadOnly)
                {
                    var reason = $"Write mode requires a PLC output address, but {address.Normalized} is read-only {address.Device} (CPU input/special). Expected Y.../M./L./B. or another utility-output mapping.";
                    _logger.LogWarning("Mitsubishi worker {Worker} signal {Signal} disabled for web write: {Reason}", WorkerName, signal.Name, reason);
                    issues.Add(new SignalIssue(signal.Name, SignalIssueKind.WriteBlocked, reason));
                    continue;
                }
                // An overlap is only reported: the signal is still compiled, and the loop below
                // hands the shared cells to this later signal.
                for (var i = 0; i < address.Span; i++)
                {
                    if (writeOwners.TryGetValue((address.Device, address.Number + i), out var other))
                    {
                        issues.Add(new SignalIssue(signal.Name, SignalIssueKind.OverlappingAddress,
                            $"{address.Normalized} overlaps signal {other}."));
                        break;
                    }
                }
                for (var i = 0; i < address.Span; i++)
                {
                    writeOwners[(address.Device, address.Number + i)] = signal.Name;
                }
                var name = signal.Name;
                _writeTags[name] = new WriteTag { Name = name, Address = address, WireType = wireType };
                // Each store change overwrites the pending value for this name; the returned
                // handle goes into StoreUnsubscribes.
                StoreUnsubscribes.Add(_store.Subscribe(name, v => _pendingWrites[name] = v));
                // TryAdd leaves in place any value the subscription has already queued, so the
                // initial write only fills an empty slot.
                if (_store.TryGetInitialWrite(name, out var initial) && initial != null) _pendingWrites.TryAdd(name, initial);
            }
            else
            {
                _readItems.Add(new MitsubishiReadItem { Name = signal.Name, Address = address, WireType = wireType });
            }
        }

        // Planning runs once, after every read item is known, and uses the batching limits from
        // settings.
        _readBlocks = MitsubishiReadPlanner.Plan(_readItems, new MitsubishiReadPlanOptions(
            settings.OptimizeBatchReads, settings.MaxGapSize, settings.MinBatchSize,
            settings.MaxBatchSizeBits, settings.MaxBatchSizeWords));
        _compileIssues = issues;
        SetSignalIssues(issues);
        // Compile issues were published just above, so no runtime changes are waiting to be
        // published.
        _issuesDirty = false;
    }

    /// <summary>
    /// Sends one BatchRead per block, reading bits for bit devices and 16-bit words otherwise. Each
    /// item is taken at offset Number minus Start: with a block starting at 100, item D103 is
    /// element 3. Values read successfully are sent to the store together at the end.
    /// </summary>
    private void ReadOutputs(McpX client)
    {
        if (_readBlocks.Count == 0) return;
        var sw = Stopwatch.StartNew();
        _batch.Clear();
        foreach (var block in _readBlocks)
        {
            // PrefixOf throws for unmapped devices, and this call sits outside the try, so that
            // exception leaves the cycle.
            var prefix = PrefixOf(block.Device);
            var address = MitsubishiAddressParser.FormatNumber(block.Device, block.Start);
            try
            {
                var info = MitsubishiAddressParser.InfoOf(block.Device);
                if (info.IsBit)
                {
                    var bits = client.BatchRead<bool>(prefix, address, (ushort)block.Count);
                    Interlocked.Increment(ref _readRequests);
                    // Guards the offset indexing below. InvalidDataException is not caught here,
                    // so a short reply ends the whole cycle.
                    if (bits.Length < block.Count)
                        throw new InvalidDataException($"Mitsubishi read of {block.Device}{address} returned {bits.Length} of {block.Count} bits.");
                    foreach (var item in block.Items)
                        _batch[item.Name] = SignalValues.Coerce(bits[item.Address.Number - block.Start], item.WireType);
                }
                else
                {
                    var words = client.BatchRead<short>(prefix, address, (ushort)block.Count);
                    Interlocked.Increment(ref _readRequests);
                    if (words.Length < block.Count)
                        throw new InvalidDataException($"Mitsubishi read of {block.Device}{address} returned {words.Length} of {block.Count} words.");
                    foreach (var item in block.Items)
                    {
                        // ReadWord receives the item's offset and value type, so values spanning
                        // more than one register are decoded from the same block.
                        var raw = MitsubishiValueCodec.ReadWord((ReadOnlySpan<short>)words, item.Address.Number - block.Start, item.Address.ValueType);
                        _batch[item.Name] = SignalValues.Coerce(raw, item.WireType);
                    }
                }
                // Read issues clear only after every item in the block has been decoded.
                foreach (var item in block.Items) ClearRuntimeIssue(item.Name, SignalIssueKind.ReadError);
            }
            catch (McProtocolException ex)
            {
                RecordPlcError(ex);
                foreach (var item in block.Items)
                    SetRuntimeIssue(new SignalIssue(item.Name, SignalIssueKind.ReadError,
                        $"Read failed for {block.Device}{address} count {block.Count}: {ex.Message}"));
            }
        }
        // The timing covers all blocks, including failed ones.
        Volatile.Write(ref _lastReadMs, sw.Elapsed.TotalMilliseconds);
        if (_batch.Count > 0) _store.SetMany(_batch);
    }

    /// <summary>
    /// Sends each contiguous write run as one BatchWrite; the stopwatch only starts when something
    /// is queued.
    /// </summary>
    private void FlushWrites(McpX client)
    {
        if (_pendingWrites.IsEmpty) return;
        var sw = Stopwatch.StartNew();
        FlushWritesTo(run =>
        {
            var prefix = PrefixOf(run.Device);
            var address = MitsubishiAddressParser.FormatNumber(run.Device, run.Start);
            try
            {
                if (run.Bits != null) client.BatchWrite<bool>(prefix, address, run.Bits);
                else client.BatchWrite<short>(prefix, address, run.Words!);
                Interlocked.Increment(ref _writeRequests);
                foreach (var signal in run.Signals) ClearRuntimeIssue(signal.Name, SignalIssueKind.WriteError);
            }
            catch (McProtocolException ex)
            {
                RecordPlcError(ex);
                foreach (var signal in run.Signals)
                    SetRuntimeIssue(new SignalIssue(signal.Name, SignalIssueKind.WriteError,
                        $"Write failed for {run.Device}{address}: {ex.Message}"));
            }
        });
        Volatile.Write(ref _lastWriteMs, sw.Elapsed.TotalMilliseconds);
    }

    /// <summary>
    /// When writing is not allowed, queued values are dropped rather than kept for later. Otherwise
    /// each run is applied, and a signal's value becomes last-written only if no WriteError issue
    /// is recorded for it afterward.
    /// </summary>
    internal void FlushWritesTo(Action<WriteRun> apply)
    {
        if (_pendingWrites.IsEmpty) return;
        if (!ShouldWriteToPlc)
        {
            _pendingWrites.Clear();
            if (!_writeGateWarned)
            {
                _writeGateWarned = true;
                _logger.LogWarning("Mitsubishi worker {Worker} discarded pending writes because AllowWebToPlc=true and a writer seat are not both active.", WorkerName);
            }
            return;
        }

        foreach (var run in BuildWrites())
        {
            apply(run);
            foreach (var (name, value) in run.Signals)
                if (!_runtimeIssues.ContainsKey(name + "\u0000" + SignalIssueKind.WriteError)) _lastWritten[name] = value;
        }
    }

    /// <summary>
    /// Drains the pending queue into sorted bit and word cell maps, skipping unknown names,
    /// unchanged values and values that cannot be encoded. Sorting by device then number lets
    /// AppendRuns merge neighbouring cells. Each signal is attached only at its first cell.
    /// </summary>
    private List<WriteRun> BuildWrites()
    {
        var bits = new SortedDictionary<(MitsubishiDevice Device, int Number), bool>();
        var words = new SortedDictionary<(MitsubishiDevice Device, int Number), short>();
        var owners = new Dictionary<(MitsubishiDevice Device, int Number), List<(string Name, object Value)>>();
        // Space for a value of up to two registers; the slice below uses the address span.
        Span<short> encoded = stackalloc short[2];

        // ConcurrentDictionary.Keys returns a snapshot, so removing entries during the loop is
        // allowed; values queued after the snapshot wait for the next cycle.
        foreach (var name in _pendingWrites.Keys)
        {
            // Losing the writer seat partway through abandons the whole batch, and values already
            // removed from the queue are dropped.
            if (!HasWriteSeat) return new List<WriteRun>();
            if (!_pendingWrites.TryRemove(name, out var value) || !_writeTags.TryGetValue(name, out var tag))
                continue;
            // Equals compares the boxed values, so the same number queued again is not written
            // twice.
            if (_lastWritten.TryGetValue(name, out var last) && Equals(last, value)) continue;

            var address = tag.Address;
            if (address.IsBit)
            {
                if (!MitsubishiValueCodec.TryToBool(value, out var b))
                {
                    SetRuntimeIssue(new SignalIssue(name, SignalIssueKind.WriteError, $"Value '{value}' is not boolean."));
                    continue;
                }
                bits[(address.Device, address.Number)] = b;
            }
            else
            {
                if (!MitsubishiValueCodec.TryEncodeWord(value, address.ValueType, encoded.Slice(0, address.Span), out var reason))
                {
                    SetRuntimeIssue(new SignalIssue(name, SignalIssueKind.WriteError, $"Value for {address.Normalized} invalid: {reason}"));
                    continue;
                }
                // Each register is stored separately; if two signals share a register, the one
                // processed later sets its value.
                for (var i = 0; i < address.Span; i++) words[(address.Device, address.Number + i)] = encoded[i];
            }
            ClearRuntimeIssue(name, SignalIssueKind.WriteError);
            var key = (address.Device, address.Number);
            if (!owners.TryGetValue(key, out var list)) owners[key] = list = new List<(string, object)>();
            list.Add((name, value));
        }

        var result = new List<WriteRun>();
        AppendRuns(result, bits, owners, isBit: true);
        AppendRuns(result, words, owners, isBit: false);
        return result;
    }

    /// <summary>
    /// Walks cells in sorted order and starts a new run whenever the device changes or a number is
    /// skipped. For example, D100, D101 and D103 give two runs: D100 with two words and D103 with
    /// one. Each signal joins the run that holds its first cell.
    /// </summary>
    private static void AppendRuns<T>(List<WriteRun> runs, SortedDictionary<(MitsubishiDevice Device, int Number), T> elements,
        Dictionary<(MitsubishiDevice Device, int Number), List<(string Name, object Value)>> owners, bool isBit)
    {
        MitsubishiDevice? device = null; var start = 0; var expected = 0;
        var values = new List<T>(); var signals = new List<(string Name, object Value)>();
        void Flush()
        {
            if (values.Count == 0) return;
            var run = new WriteRun { Device = device!.Value, Start = start, Signals = signals };
            if (isBit) run.Bits = values.Cast<bool>().ToArray();
            else run.Words = values.Cast<short>().ToArray();
            runs.Add(run);
            // New lists are created because the run just added keeps references to the old ones.
            values = new List<T>(); signals = new List<(string Name, object Value)>();
        }
        foreach (var ((d, number), value) in elements)
        {
            // device starts as null, so the first cell always opens a run.
            if (device != d || number != expected)
            {
                Flush();
                device = d; start = number;
            }
            values.Add(value);
            if (owners.TryGetValue((d, number), out var owned)) signals.AddRange(owned);
            expected = number + 1;
        }
        Flush();
    }

    /// <summary>
    /// Counted for StatusDetails and logged only at debug level; the caller decides which signals
    /// get an issue.
    /// </summary>
    private void RecordPlcError(McProtocolException ex)
    {
        Interlocked.Increment(ref _plcErrors);
        _lastPlcError = ex.Message;
        _logger.LogDebug("Mitsubishi worker {Worker} returned a PLC error: {Error}", WorkerName, ex.Message);
    }

    private void SetRuntimeIssue(SignalIssue issue)
    {
        var key = issue.Signal + "\u0000" + issue.Kind;
        // Re-recording an issue that compares equal leaves the dirty flag alone, so unchanged
        // errors do not republish issues every cycle.
        if (_runtimeIssues.TryGetValue(key, out var existing) && existing == issue) return;
        _runtimeIssues[key] = issue;
        _issuesDirty = true;
    }

    private void ClearRuntimeIssue(string signal, string kind)
    {
        if (_runtimeIssues.Count == 0) return;
        // The empty check skips building the key when nothing is recorded.
        if (_runtimeIssues.Remove(signal + "\u0000" + kind)) _issuesDirty = true;
    }

    private void PublishIssuesIfChanged()
    {
        if (!_issuesDirty) return;
        _issuesDirty = false;
        // Publishes compile issues first, then current runtime issues.
        SetSignalIssues(_compileIssues.Concat(_runtimeIssues.Values).ToList());
    }

    /// <summary>
    /// Maps the worker's device enum to the library's prefix enum; T and C use the library's TN and
    /// CN prefixes, and any other device throws ArgumentOutOfRangeException.
    /// </summary>
    internal static Prefix PrefixOf(MitsubishiDevice device) => device switch
    {
        MitsubishiDevice.X => Prefix.X,
        MitsubishiDevice.Y => Prefix.Y,
        MitsubishiDevice.M => Prefix.M,
        MitsubishiDevice.S => Prefix.S,
        MitsubishiDevice.SM => Prefix.SM,
        MitsubishiDevice.D => Prefix.D,
        MitsubishiDevice.W => Prefix.W,
        MitsubishiDevice.R => Prefix.R,
        MitsubishiDevice.SD => Prefix.SD,
        MitsubishiDevice.T => Prefix.TN,
        MitsubishiDevice.C => Prefix.CN,
        _ => throw new ArgumentOutOfRangeException(nameof(device), device, null),
    };

    /// <summary>
    /// Returns an empty list when no CSV path is set or the file does not exist. Only the first 20
    /// parse errors are logged, though the summary reports the full count. A device becomes
    /// writable when the parser marks it as input and its device is not read-only.
    /// </summary>
    public Task<List<DiscoveredSignal>> DiscoverAsync(CancellationToken ct)
    {
        return Task.Run(() =>
        {
            var discovered = new List<DiscoveredSignal>();
            var settings = _config.Mitsubishi;
            if (settings == null || string.IsNullOrWhiteSpace(settings.CsvFile)) return discovered;
            var fullPath = Path.GetFullPath(settings.CsvFile.Trim());
            if (!File.Exists(fullPath))
            {
                _logger.LogWarning("Mitsubishi worker {Worker} GX Works3 CSV not found: {Path}", WorkerName, fullPath);
                return discovered;
            }
            var result = GxWorks3CsvParser.ParseFile(fullPath, new GxWorks3CsvOptions
            {
                ValidateAddresses = settings.ValidateDeviceAddresses,
                MaxDevices = settings.MaxImportDevices,
                ImportPhysicalInputs = settings.ImportPhysicalInputs,
                ImportPhysicalOutputs = settings.ImportPhysicalOutputs,
                ImportInternalRelays = settings.ImportInternalRelays,
                ImportDataRegisters = settings.ImportDataRegisters,
                ImportTimers = settings.ImportTimers,
                ImportCounters = settings.ImportCounters,
                ImportStateRelays = settings.ImportStateRelays,
                ImportSpecialDevices = settings.ImportSpecialDevices,
            });
            ct.ThrowIfCancellationRequested();
            foreach (var error in result.Errors.Take(20))
                _logger.LogWarning("Mitsubishi worker {Worker} CSV import issue: {Error}", WorkerName, error);
            foreach (var device in result.Devices)
            {
                var normalized = device.Address.Normalized;
                // The CSV comment becomes the display name only when ImportComments is on and the
                // comment is not empty; otherwise the normalized address is used.
                var display = settings.ImportComments && device.Comment.Length > 0 ? device.Comment : normalized;
                var writable = device.IsInput && !device.Address.Info.ReadOnly;
                discovered.Add(ToDiscoveredSignal(normalized, display, device.Address.WireKind, writable));
            }
            _logger.LogInformation("Mitsubishi worker {Worker} imported {Path}: {Count} signals ({Filtered} filtered, {Errors} errors)",
                WorkerName, fullPath, discovered.Count, result.FilteredLines, result.Errors.Count);
            return discovered;
        }, ct);
    }

    /// <summary>
    /// A true isInput gives direction Out and false gives In; name, browse path, symbol key and
    /// protocol address all use the normalized address.
    /// </summary>
    internal static DiscoveredSignal ToDiscoveredSignal(string normalizedAddress, string displayName, string wireKind, bool isInput) => new()
    {
        Name = normalizedAddress,
        DisplayName = displayName,
        DataType = wireKind,
        Direction = isInput ? SignalType.Out : SignalType.In,
        BrowsePath = normalizedAddress,
        SymbolKey = normalizedAddress,
        ProtocolAddress = normalizedAddress,
    };

    /// <summary>
    /// Compiled output signal; the address carries device, number, span and value type for
    /// encoding.
    /// </summary>
    internal sealed class WriteTag
    {
        public MitsubishiAddress Address = default!;
        public string Name = "";
        public string WireType = "";
    }

    /// <summary>
    /// One contiguous write request. AppendRuns sets exactly one of Bits or Words, and Signals
    /// lists the names and values whose first cell falls in this run.
    /// </summary>
    internal sealed class WriteRun
    {
        public MitsubishiDevice Device;
        public int Start;
        public bool[]? Bits;
        public short[]? Words;
        public List<(string Name, object Value)> Signals = new();
    }
}

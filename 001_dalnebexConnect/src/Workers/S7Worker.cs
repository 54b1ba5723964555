/*
 * Turns a list of configured signals into a running link with an S7 PLC. ConnectAsync builds a
 * client from the factory and connects by IP, rack and slot. CompileSignals then registers every
 * signal in the SignalStore and sorts the resolvable ones into read tags, grouped into PDU-sized
 * batches, and write tags bound to store changes. Each ProcessAsync cycle polls CPU status,
 * flushes pending writes and reads the batches back into the store, in that order. Write state is
 * spread over the bindings queue, a delayed-write map, a per-signal failure count and an issue
 * map, all feeding PublishSignalIssues. DisconnectAsync clears that state and drops the client, so
 * ConnectAsync must run again before any further I/O.
 */
using Microsoft.Extensions.Logging;
using System.Linq;
using dalnebex.Connect.Api;
using dalnebex.Connect.Config;
using dalnebex.Connect.Core;

namespace dalnebex.Connect.Workers;

/// <summary>
/// Plugin worker for Siemens S7 PLCs over S7 Protocol TCP/IP.
///
/// One S7 client per interface, polled at the configured update cycle. Every signal is
/// resolved to an area + byte (+ bit) address. Read signals are fetched in multi-variable
/// read batches sized to the negotiated PDU.
///
/// Writes are flushed each cycle with one WriteArea per signal (bit writes for bit
/// addresses, byte writes otherwise). Failed writes are requeued and throttled after
/// repeated failures.
///
/// The CPU status is polled at most once per second; a STOP→RUN transition requests
/// a write resync.
/// </summary>
public sealed class S7Worker : WorkerBase, IDiscoveryCapable
{
    /// <summary>
    /// Used as the PLC timeout when the S7 section gives none, and as the lower bound of
    /// ConnectTimeout.
    /// </summary>
    internal const int DefaultConnectionTimeoutMs = 10000;
    private readonly InterfaceConfig _config;
    private readonly SignalStore _store;
    private readonly ILogger<S7Worker> _logger;
    private readonly S7ClientFactory _clientFactory;

    private IS7Client? _client;
    private long? _lastStatusPoll;
    private bool _statusPollingDisabled;
    /// <summary>
    /// _statusFailures counts consecutive failed status polls, and _statusReconnects counts results
    /// with any of the low 16 bits set; either reaching 3 disables status polling. _lastCpuStatus
    /// holds the previous PlcGetStatus value so that a transition can be detected.
    /// </summary>
    private int _statusFailures, _statusReconnects, _lastCpuStatus;
    /// <summary>
    /// Names of read signals whose last read failed. Membership controls the once-per-episode
    /// failure and recovery logs and the read-failed issues.
    /// </summary>
    private readonly HashSet<string> _readFailWarned = new();
    private readonly List<CompiledTag> _readTags = new();
    private readonly List<ReadBatch> _readBatches = new();
    private readonly Dictionary<string, CompiledTag> _writeTags = new();
    private readonly WriteBindings _writes;
    /// <summary>
    /// Reused scratch list that receives drained writes, then any retryable delayed writes, for one
    /// flush pass.
    /// </summary>
    private readonly List<KeyValuePair<string, object?>> _writeDrain = new();
    private bool _allItemsFailedWarned, _writeGateWarned;
    /// <summary>
    /// Per-signal write failure count, capped at 3 by RequeueWrite, with the timestamp of the
    /// latest failure for the one-second backoff.
    /// </summary>
    private readonly Dictionary<string, (int Count, long LastFailure)> _writeFailures = new();
    /// <summary>
    /// Values held back because writes were not admitted or the signal is throttled. A newer
    /// drained value for the same name replaces them.
    /// </summary>
    private readonly Dictionary<string, object?> _delayedWrites = new();
    /// <summary>
    /// Per-signal configuration or write error text, published as issues alongside read failures.
    /// </summary>
    private readonly Dictionary<string, string> _writeIssues = new();
    /// <summary>
    /// Fallback PDU size, used when there is no client or the negotiated size is 60 or less.
    /// PduReduce is subtracted from the PDU to get the response payload limit.
    /// </summary>
    private const int AssumedPduLength = 480;
    private const int PduReduce = 60;
    private const int MaxVarsPerBatch = 20;

    protected override int ReconnectDelaySec => _config.ReconnectDelaySec;

    /// <summary>Re-apply cached S7 write signals every write-resync period.</summary>
    protected override int WriteRefreshSec => _config.WriteRefreshSec;
    /// <summary>
    /// Resync is only allowed while a client exists, i.e. between a successful ConnectAsync and
    /// DisconnectAsync.
    /// </summary>
    protected override bool WriteResyncAllowed => _client != null;
    protected override void OnWriteResync(string reason)
        => _logger.LogDebug("[{Worker}] Write cache resync requested: {Reason} - cached signals will be re-applied",
            WorkerName, reason);

    public override string WorkerName => "S7-" + _config.Id;
    public string InterfaceId => _config.Id;
    /// <summary>PLC response time budget.</summary>
    internal int ConnectionTimeoutMs => Math.Max(100, _config.S7?.ConnectionTimeoutMs ?? DefaultConnectionTimeoutMs);
    /// <summary>
    /// The outer connect timeout is at least 10000 ms and always 5000 ms above the PLC budget. A
    /// budget of 2000 gives 10000 ms, and one of 8000 gives 13000 ms. The budget itself is never
    /// below 100 ms.
    /// </summary>
    protected override TimeSpan ConnectTimeout => TimeSpan.FromMilliseconds(Math.Max(DefaultConnectionTimeoutMs, ConnectionTimeoutMs + 5000));
    /// <summary>Output switch: every S7 write is skipped while it is off.</summary>
    internal bool ShouldWriteToPlc => _config.AllowWebToPlc;
    /// <summary>
    /// Drops the delayed values, the scratch list and the failure counts; the pending queue inside
    /// _writes is not touched here.
    /// </summary>
    protected override void DiscardPendingWrites()
    {
        _delayedWrites.Clear();
        _writeDrain.Clear();
        _writeFailures.Clear();
    }

    /// <summary>Sharp7 client; tests inject a fake through the factory seam.</summary>
    public S7Worker(InterfaceConfig config, SignalStore store, ILogger<S7Worker> logger)
        : this(config, store, logger, new S7ClientFactory(() => new Sharp7Client())) { }

    /// <summary>
    /// Takes the client factory directly; the public constructor passes one that creates a
    /// Sharp7Client. The write bindings are created once here and live as long as the worker.
    /// </summary>
    internal S7Worker(InterfaceConfig config, SignalStore store, ILogger<S7Worker> logger,
        S7ClientFactory clientFactory)
        : base(logger)
    {
        _config = config;
        _store = store;
        _logger = logger;
        _clientFactory = clientFactory;
        _writes = CreateWriteBindings(store);
    }

    /// <summary>
    /// Only the IP address is checked, because rack and slot fall back to 0 and 1 in ConnectAsync.
    /// </summary>
    public override string? PreflightConfigurationError()
        => string.IsNullOrWhiteSpace(_config.IpAddress)
            ? "No IP address configured."
            : null;

    // --- lifecycle ---

    protected override Task ConnectAsync(CancellationToken ct)
    {
        var ip = _config.IpAddress;
        if (string.IsNullOrWhiteSpace(ip)) throw new WorkerConfigurationException("No IP address configured.");
        var rack = _config.Rack ?? 0;
        var slot = _config.Slot ?? 1;
        _logger.LogDebug("[{Worker}] S7Worker debug: connect prepare ip={IP} rack={Rack} slot={Slot} signals={Signals} cycle={Cycle}ms allowWebToPlc={Allow}",
            WorkerName, ip, rack, slot, _config.Signals.Count, _config.UpdateCycleMs, _config.AllowWebToPlc);

        // A fresh client is created on every connect, and its timeout must be set before ConnectTo
        // runs.
        _client = _clientFactory.Invoke();
        _client.ConnTimeout = ConnectionTimeoutMs;
        var sw = System.Diagnostics.Stopwatch.StartNew();
        var result = _client.ConnectTo(ip, rack, slot);
        sw.Stop();
        // Any non-zero result is a failure; the thrown message carries the hex code and the
        // client's error text.
        if (result != 0)
        {
            _logger.LogDebug("[{Worker}] S7Worker debug: connect failed ip={IP} rack={Rack} slot={Slot} elapsed={Elapsed}ms errorCode=0x{Code:X8} text={Text}",
                WorkerName, ip, rack, slot, sw.ElapsedMilliseconds, result, _client.ErrorText(result));
            throw new Exception(
                $"S7 connect to {ip} rack {rack} slot {slot} failed: 0x{result:X8} ({_client.ErrorText(result)})");
        }
        _logger.LogDebug("[{Worker}] S7Worker debug: connected elapsed={Elapsed}ms negotiatedPdu={Pdu}",
            WorkerName, sw.ElapsedMilliseconds, _client.PduSizeNegotiated);
        // The status counter, poll timestamp and last CPU state restart each session. The first
        // poll therefore runs at once and cannot see a 4 left over from a previous session.
        _statusFailures = 0; _lastStatusPoll = null; _lastCpuStatus = 0;

        // Compiling after the connect lets BuildReadBatches use the negotiated PDU size.
        CompileSignals();
        _logger.LogInformation(
            "[{Worker}] Connected to {IP} rack {Rack} slot {Slot} — {R} read tags, {W} write tags compiled",
            WorkerName, _config.IpAddress, _config.Rack, _config.Slot, _readTags.Count, _writeTags.Count);
        return Task.CompletedTask;
    }

    internal void CompileSignalsForTest() => CompileSignals();
    internal int PendingWriteCount => _writes.Count + _delayedWrites.Count;

    /// <summary>Test seam: FlushWrites against a fake PLC area store (no sockets).</summary>
    internal void FlushWritesForTest(Action<S7AreaAddress, byte[], int> writeArea)
    {
        if (_writes.IsEmpty && _delayedWrites.Count == 0) return;
        if (!ShouldWriteToPlc) { _writes.DropAll(); _delayedWrites.Clear(); return; }
        FlushWritesTo(writeArea);
    }

    private void CompileSignals()
    {
        // Everything from the previous compile is reset, including store subscriptions, so
        // compiling again does not bind any signal twice.
        _readTags.Clear(); _readBatches.Clear(); _writeTags.Clear(); _writes.Clear();
        _writeFailures.Clear(); _delayedWrites.Clear(); _writeIssues.Clear(); _readFailWarned.Clear();
        ClearStoreSubscriptions();
        foreach (var sc in _config.Signals)
        {
            // Register runs before address parsing, so a signal with an unusable address still
            // exists in the store with its direction's default value.
            var direction = SignalDirection.Resolve(sc.Type, sc.ProtocolAddress, sc.DataType);
            _store.Register(sc.Name, direction, SignalValues.Default(direction));

            // Unresolvable addresses are recorded as configuration issues and skipped; they become
            // neither read nor write tags.
            if (!S7AreaAddress.TryResolve(sc.ProtocolAddress, sc.DataType, out var addr, out var parseError))
            {
                _logger.LogWarning("[{Worker}] Signal '{Name}' address '{Addr}' is not an S7 area address ({Err}) — excluded",
                    WorkerName, sc.Name, sc.ProtocolAddress, parseError);
                _writeIssues[sc.Name] = "S7 configuration issue: " + parseError;
                continue;
            }
            // TYPE omitted: bit areas normalize to DigitalInput, 2-byte areas to AnalogInput,
            // 4-byte areas to DoubleAnalogInput, everything else to a byte array.
            var dataType = string.IsNullOrWhiteSpace(sc.DataType)
                ? (addr.IsBit ? SignalDataType.DigitalInput
                    : addr.Length == 2 ? SignalDataType.AnalogInput
                    : addr.Length == 4 ? SignalDataType.DoubleAnalogInput
                    : SignalDataType.ByteArray)
                : sc.DataType.Trim();
            var tag = new CompiledTag { Name = sc.Name, DataType = dataType, Address = sc.ProtocolAddress ?? "", Addr = addr };
            // An input direction here means input to the PLC. Such signals become write tags bound
            // to store changes, and every other direction is read.
            var isWrite = SignalDirection.IsInput(direction);
            _logger.LogDebug("[{Worker}] S7 signal '{Name}' ({Address}) -> area={Area} db={DB} byte={Byte} bit={Bit} len={Len} type={Type} dir={Dir}",
                WorkerName, sc.Name, sc.ProtocolAddress, addr.Area, addr.DbNumber, addr.ByteOffset, addr.BitOffset, addr.Length,
                dataType, isWrite ? "WriteToPlc" : "ReadFromPlc");
            if (isWrite)
            {
                _writeTags[sc.Name] = tag;
                _writes.Bind(sc.Name, StoreUnsubscribes, subscribe: true);
            }
            else _readTags.Add(tag);
        }
        // Without a client, the batches are sized for the assumed 480-byte PDU.
        foreach (var items in BuildReadBatches(_readTags, _client?.PduSizeNegotiated ?? AssumedPduLength))
            _readBatches.Add(new ReadBatch(items, items.Select(t => t.Addr).ToArray()));
        SetBoundReadTags(_readTags.Count);
        PublishSignalIssues();
    }

    protected override async Task ProcessAsync(CancellationToken ct)
    {
        // Without a client the cycle only waits, so no I/O is attempted until ConnectAsync has
        // succeeded.
        if (_client == null) { await Task.Delay(_config.UpdateCycleMs, ct); return; }

        // The delay comes after the work, so the real cycle period is UpdateCycleMs plus the time
        // spent on status, writes and reads.
        PollCpuStatus();
        FlushWrites();
        ReadOutputs();
        await Task.Delay(_config.UpdateCycleMs, ct);
    }

    // --- CPU status poll (STOP->RUN re-apply) ---

    private void PollCpuStatus()
    {
        if (_client == null || _statusPollingDisabled) return;
        var now = WriteTimeProvider.GetTimestamp();
        // PlcGetStatus runs at most once per second, whatever the update cycle. The first call
        // after connect runs at once because _lastStatusPoll is null.
        if (_lastStatusPoll is { } last && WriteTimeProvider.GetElapsedTime(last, now) < TimeSpan.FromSeconds(1)) return;
        _lastStatusPoll = now;
        int st = 0;
        var r = _client.PlcGetStatus(ref st);
        if (r != 0)
        {
            // A result with any low 16 bits set counts toward _statusReconnects; the third such
            // result disables polling. Either way, the call then throws through
            // ThrowOnTransportError, because those bits lie inside its 20-bit mask. Results with
            // only higher bits set fall through to the ordinary failure counter.
            if ((r & 0xFFFF) != 0)
            {
                if (++_statusReconnects >= 3)
                    DisableStatusPolling(r, "is not supported by this PLC/connection path");
                ThrowOnTransportError(r, "PlcGetStatus");
            }
            // ConnectAsync resets _statusFailures but not _statusPollingDisabled. Once three
            // consecutive plain failures disable polling, it therefore stays off for the rest of
            // this worker's life.
            if (++_statusFailures >= 3)
                DisableStatusPolling(r, "is not supported by this PLC/connection path");
            else
                _logger.LogDebug("[{Worker}] S7 status poll failed: 0x{Code:X8} ({Text})", WorkerName, r, _client.ErrorText(r));
            return;
        }
        // A successful poll clears both counters, so only consecutive failures count.
        _statusFailures = 0;
        _statusReconnects = 0;
        // Only the exact change from 4 to 8, which the code reports as STOP -> RUN, requests a
        // resync; any other pair just updates the stored status. Since _lastCpuStatus starts at 0
        // after connect, the first poll never triggers it.
        if (_lastCpuStatus == 4 && st == 8) RequestWriteResync("CPU changed STOP -> RUN");
        _lastCpuStatus = st;
    }

    /// <summary>
    /// Only sets the flag and logs; the caller still decides whether to throw.
    /// </summary>
    private void DisableStatusPolling(int result, string reason)
    {
        _statusPollingDisabled = true;
        _logger.LogInformation(
            "[{Worker}] PlcGetStatus {Reason} (0x{Code:X8} {Text}); continuing with read/write cycles and skipping periodic status polling",
            WorkerName, reason, result, _client?.ErrorText(result));
    }

    /// <summary>
    /// A result of 0 returns normally, and so does one with only bits above bit 19 set; callers
    /// treat the latter as a plain PLC response. Any bit set in 0x000FFFFF throws.
    /// </summary>
    private void ThrowOnTransportError(int result, string operation)
    {
        // Sharp7 exposes transport failures in the low 20 bits; higher bits are PLC
        // service/area codes that are meaningful application responses.
        if ((result & 0x000F_FFFF) != 0)
            throw new S7TransportException(
                $"S7 {operation} failed: 0x{result:X8} ({_client?.ErrorText(result)})");
    }

    // --- writes ---

    private void FlushWrites()
    {
        // Nothing to do without a client or without queued or delayed values.
        if (_client == null || ((_writes.IsEmpty && _delayedWrites.Count == 0))) return;
        if (!ShouldWriteToPlc)
        {
            // With output off, queued and delayed values are discarded rather than kept. The
            // warning appears once, because _writeGateWarned is never cleared here.
            _writes.DropAll(); _delayedWrites.Clear();
            if (!_writeGateWarned)
            {
                _writeGateWarned = true;
                _logger.LogWarning(
                    "[{Worker}] WebToPlc is OFF on this interface — all writes from web/MQTT/MCP clients are skipped " +
                    "(turn WebToPlc on under Signals to allow output)", WorkerName);
            }
            return;
        }
        // Only this real-PLC path requeues thrown exceptions; through the test seams they
        // propagate to the caller.
        FlushWritesTo((a, buffer, wordLen) =>
        {
            // WordLen 1 means a bit write, where the start is given as a bit index: byte 10 bit 3
            // becomes 83, with a length of one. Otherwise the start is the byte offset and the
            // length is the buffer size.
            bool bitWrite = wordLen == 1;
            int byteOffset = bitWrite ? a.ByteOffset * 8 + a.BitOffset : a.ByteOffset;
            int length = bitWrite ? 1 : buffer.Length;
            int r = _client.WriteArea(a.Area, a.DbNumber, byteOffset, length, wordLen, buffer);
            if (r == 0)
                _logger.LogDebug("[{Worker}] S7 write ok: {Len} bytes to {Kind} area={Area} db={DB} byte={Byte} bit={Bit}",
                    WorkerName, length, bitWrite ? "bit" : "area", a.Area, a.DbNumber, a.ByteOffset, a.BitOffset);
            return r;
        }, requeueExceptions: true);
    }

    /// <summary>Flush with an explicit write action (tests). The action receives the resolved
    /// area address and the per-signal write buffer; WordLen per write (1 bit, 2 byte).</summary>
    internal void FlushWritesTo(Action<S7AreaAddress, byte[], int> writeArea)
        => FlushWritesTo((address, buffer, wordLength) =>
        {
            // The test action cannot fail by result code; every call counts as a success unless it
            // throws.
            writeArea(address, buffer, wordLength);
            return 0;
        });

    /// <summary>Flush seam with PLC result codes. Failed writes are requeued for retry;
    /// exceptions from the write call are requeued only when requested.</summary>
    private void FlushWritesTo(Func<S7AreaAddress, byte[], int, int> writeArea,
        bool requeueExceptions = false)
    {
        // Nothing is drained while writes are not admitted, so the bindings keep their values.
        if (!_writes.WritesAdmitted) return;
        _writes.Drain(_writeDrain);
        // Admission can close during the drain. In that case every drained value is parked in the
        // delayed map for a later flush.
        if (!_writes.WritesAdmitted)
        {
            foreach (var pair in _writeDrain)
            { string wn = pair.Key; object? wv = pair.Value; _delayedWrites[wn] = wv; }
            return;
        }
        // Newer values supersede delayed ones; a repeatedly failing signal waits out its
        // backoff window (see WriteRetryThrottled).
        foreach (var pair in _writeDrain)
            _delayedWrites.Remove(pair.Key);
        // Delayed values still inside their backoff window stay in the map; the rest join this
        // pass after the fresh values.
        foreach (var pair in _delayedWrites)
            if (!WriteRetryThrottled(pair.Key))
                _writeDrain.Add(pair);
        foreach (var pair in _writeDrain)
        {
            string name = pair.Key; object? value = pair.Value;
            // Admission is rechecked for each item, so values left over after it closes are
            // parked, not lost.
            if (!_writes.WritesAdmitted) { _delayedWrites[name] = value; continue; }
            // Names without a write tag, such as signals excluded at compile, are dropped without
            // a log.
            if (!_writeTags.TryGetValue(name, out var tag)) continue;
            // A throttled fresh value replaces the delayed one and waits out the backoff.
            if (WriteRetryThrottled(name)) { _delayedWrites[name] = value; continue; }
            _delayedWrites.Remove(name);
            var a = tag.Addr;
            // Bit signals use a one-byte buffer with bit offset 0. Other signals get Length bytes
            // and pass their own bit offset to the codec.
            var writeBuf = new byte[a.IsBit ? 1 : a.Length];
            if (!S7ValueCodec.TryWriteValue(writeBuf, 0, tag.DataType, a.Length, a.IsBit, a.IsBit ? 0 : a.BitOffset, value, out var encodeError))
            {
                // An encoding failure is not retried: the value is dropped, and its failure count
                // is removed so it never throttles. The issue is logged and published only when
                // its text changes.
                ReportWriteFailure(name); _writeFailures.Remove(name);
                var issue = "S7 configuration issue: " + encodeError;
                if (!_writeIssues.TryGetValue(name, out var old) || old != issue)
                {
                    _logger.LogWarning("[{Worker}] {Signal} ({Addr}) not forwarded to PLC: {Issue}",
                        WorkerName, name, tag.Address, issue);
                    _writeIssues[name] = issue;
                    PublishSignalIssues();
                }
                continue;
            }
            try
            {
                // Checked once more right before the send.
                if (!_writes.WritesAdmitted)
                { _delayedWrites[name] = value; continue; }
                var r = writeArea(a, writeBuf, a.IsBit ? 1 : 2);
                // A non-zero result first requeues the value into the bindings. Only then does it
                // throw if the code falls in the transport mask, so a transport failure ends the
                // whole flush with the value kept.
                if (r != 0)
                {
                    RequeueWrite(name, value, $"0x{r:X8} ({_client?.ErrorText(r)})");
                    ThrowOnTransportError(r, "WriteArea");
                    continue;
                }
            }
            catch (Exception ex) when (requeueExceptions && ex is not S7TransportException)
            {
                // Reached only on the real-PLC path and never for the worker's own transport
                // exception. The value is requeued and the loop goes on to the next signal.
                RequeueWrite(name, value, "send/encode failed: " + ex.Message);
                continue;
            }
            // Success resets the backoff and clears any published issue for the signal.
            _writeFailures.Remove(name);
            if (_writeIssues.Remove(name)) PublishSignalIssues();
        }
    }

    /// <summary>True while a signal's failure count is at the throttle level and the backoff
    /// window is open.</summary>
    private bool WriteRetryThrottled(string name)
        => _writeFailures.TryGetValue(name, out var f) && f.Count >= 3
            && WriteTimeProvider.GetElapsedTime(f.LastFailure, WriteTimeProvider.GetTimestamp()) < TimeSpan.FromSeconds(1);

    private void RequeueWrite(string name, object? value, string error)
    {
        ReportWriteFailure(name);
        _writes.Requeue(name, value);
        // The count goes 1, 2, 3 and then stays at 3. The first failure logs a warning and the
        // third publishes the error as an issue. After that, each new failure restarts the
        // one-second backoff.
        int failures = Math.Min(3, (_writeFailures.GetValueOrDefault(name).Count) + 1);
        _writeFailures[name] = (failures, WriteTimeProvider.GetTimestamp());
        if (failures == 1)
            _logger.LogWarning("[{Worker}] S7 write {Signal} at {Addr} failed; value retained for retry: {Error}",
                WorkerName, name, _writeTags[name].Address, error);
        if (failures == 3 && (!_writeIssues.TryGetValue(name, out var old) || old != error))
        {
            _writeIssues[name] = error;
            PublishSignalIssues();
        }
    }

    /// <summary>
    /// Rebuilds the whole issue list each time: one read-failed entry per name in _readFailWarned,
    /// using the tag's address when found, followed by every write issue.
    /// </summary>
    private void PublishSignalIssues()
    {
        SetSignalIssues(_readFailWarned.Select(n => new SignalIssue(n, SignalIssue.KindReadFailed,
                "PLC read of " + (_readTags.FirstOrDefault(t => t.Name == n)?.Address ?? n) + " failed — value frozen"))
            .Concat(_writeIssues.Select(pair => new SignalIssue(pair.Key, SignalIssue.KindConfiguration, pair.Value)))
            .ToList());
    }

    // --- read ---

    /// <summary>Split tags into Var-Job batches so every response frame fits the negotiated
    /// PDU and the item count limit.</summary>
    internal static List<List<CompiledTag>> BuildReadBatches(IReadOnlyList<CompiledTag> readTags,
        int pduLength = AssumedPduLength)
    {
        var batches = new List<List<CompiledTag>>();
        var cur = new List<CompiledTag>();
        int curData = 0;
        // A PDU of 60 or less would leave no payload, so the assumed 480 is used instead.
        if (pduLength <= PduReduce) pduLength = AssumedPduLength;
        int payloadLimit = pduLength - PduReduce;
        foreach (var t in readTags)
        {
            // A bit item returns one byte, and odd lengths are padded to even, so a 3-byte item
            // counts as 4.
            int data = t.Addr.IsBit ? 1 : t.Addr.Length;
            if (data % 2 != 0) data++; // response data areas are word-padded
            // With the default 480 PDU the payload limit is 420. Three 100-byte items estimate
            // 12+2+12+300 = 326, but a fourth gives 14+16+300+100 = 430 > 420 and starts a new
            // batch. With 4-byte items the 20-item cap splits first, at 174 bytes.
            int estimate = 12 + 2 + 4 * (cur.Count + 1) + curData + data; // header + param + items + data
            int request = 10 + 2 + 12 * (cur.Count + 1); // request: header + param + item specs
            // The cur.Count > 0 guard means an item that alone exceeds the limits still gets a
            // batch of its own.
            if (cur.Count > 0 && (cur.Count >= MaxVarsPerBatch || estimate > payloadLimit || request > pduLength))
            { batches.Add(cur); cur = new List<CompiledTag>(); curData = 0; }
            cur.Add(t); curData += data;
        }
        if (cur.Count > 0) batches.Add(cur);
        return batches;
    }

    /// <summary>
    /// Resolved form of one signal: Addr is the parsed area address, Address the raw configured
    /// string shown in logs and issues, and DataType the trimmed or inferred type.
    /// </summary>
    internal sealed class CompiledTag
    {
        public S7AreaAddress Addr;
        public string Name = "", DataType = "", Address = "";
    }

    /// <summary>
    /// Addresses is built once at compile time, so each read cycle hands the same array to
    /// ReadBatch.
    /// </summary>
    private sealed record ReadBatch(List<CompiledTag> Tags, S7AreaAddress[] Addresses);

    /// <summary>
    /// A distinct type lets the requeue catch in FlushWritesTo let transport failures escape.
    /// </summary>
    private sealed class S7TransportException : IOException
    {
        public S7TransportException(string message) : base(message) { }
    }

    private void ReadOutputs()
    {
        if (_client == null || _readTags.Count == 0) return;
        var values = new Dictionary<string, object?>();
        int ok = 0, lastCode = 0; bool transportError = false;
        bool changed = false;
        foreach (var batch in _readBatches)
        {
            List<CompiledTag> items = batch.Tags;
            // Buffers are sized like the write buffers: one byte for bits, at least one byte
            // otherwise.
            var buffers = new byte[items.Count][];
            var itemErrors = new int[items.Count]; // per-item Var Job results
            for (int t = 0; t < items.Count; t++)
            {
                var a = items[t].Addr;
                buffers[t] = new byte[a.IsBit ? 1 : Math.Max(1, a.Length)];
            }
            // A failed job marks a transport error, but the per-item codes are still inspected
            // afterwards.
            int r = _client.ReadBatch(batch.Addresses, buffers, itemErrors);
            if (r != 0)
            {
                transportError = true; lastCode = r;
                _logger.LogDebug("[{Worker}] S7 read job failed ({Count} tags): 0x{Code:X8} ({Text})",
                    WorkerName, items.Count, r, _client.ErrorText(r));
            }
            for (int t = 0; t < items.Count; t++)
            {
                // A failed item keeps its previous store value because it is not added to values.
                // Its warning logs only when the name first enters _readFailWarned.
                if (itemErrors[t] != 0)
                {
                    lastCode = itemErrors[t];
                    if (_readFailWarned.Add(items[t].Name))
                    { changed = true; _logger.LogWarning("[{Worker}] S7 read failed for {Signal} at {Addr}: 0x{Code:X8} ({Text})",
                        WorkerName, items[t].Name, items[t].Address, itemErrors[t], _client.ErrorText(itemErrors[t])); }
                    continue;
                }
                ok++;
                var tag = items[t];
                MarkTagValid(tag.Name);
                if (_readFailWarned.Remove(tag.Name)) { changed = true; _logger.LogInformation("[{Worker}] S7 read recovered for {Signal} at {Addr}", WorkerName, tag.Name, tag.Address); }
                var a = tag.Addr;
                // Bit reads pass bit offset 0 because the one-byte buffer already holds the
                // addressed bit; byte reads pass the address's own bit offset.
                values[tag.Name] = a.IsBit
                    ? S7ValueCodec.ReadValue(buffers[t], 0, tag.DataType, a.Length, true, 0)
                    : S7ValueCodec.ReadValue(buffers[t], 0, tag.DataType, a.Length, false, a.BitOffset);
            }
        }
        if (changed) PublishSignalIssues();
        // If no item succeeded and a job-level error occurred, the cycle throws. If only items
        // failed, a warning is logged once, and a later cycle with any successful read re-arms it.
        if (ok == 0 && _readTags.Count > 0)
        {
            if (transportError)
                throw new Exception($"S7 read failed before any tag could be accessed ({_readTags.Count} tags): " +
                                    $"0x{lastCode:X8} ({_client.ErrorText(lastCode)})");
            if (!_allItemsFailedWarned)
            {
                _allItemsFailedWarned = true;
                _logger.LogWarning("[{Worker}] S7 read cycle failed entirely ({Count} tags): 0x{Code:X8} ({Text}) " +
                                   "— check that the read DBs/areas are reachable without optimized block access",
                    WorkerName, _readTags.Count, lastCode,
                    _client.ErrorText(lastCode));
            }
        }
        else if (ok > 0)
        {
            _allItemsFailedWarned = false;
        }
        // Progress is reported only for successful reads, and values from all batches reach the
        // store in one SetMany call.
        if (ok > 0) ReportReadProgress();
        if (values.Count > 0) _store.SetMany(values);
    }

    // --- disconnect / discovery ---

    protected override Task DisconnectAsync()
    {
        // Unsubscribe + forget write path so a later session's registers are not doubled.
        ClearStoreSubscriptions();
        // The write path is emptied so a later session starts clean; _readTags stays and is
        // rebuilt by the next CompileSignals. Publishing after the clear leaves only read-failed
        // issues.
        _writes.Clear(); _writeTags.Clear(); _readBatches.Clear(); _delayedWrites.Clear(); _writeFailures.Clear();
        _writeIssues.Clear(); PublishSignalIssues();
        // Best-effort disconnect — a failed close must not strand a half-open client.
        if (_client != null) { try { _client.Disconnect(); } catch { } _client = null; }
        return Task.CompletedTask;
    }

    /// <summary>Offline S7 discovery = no network, only a symbol-table file the user
    /// provides. Types come straight from the table.</summary>
    public Task<List<DiscoveredSignal>> DiscoverAsync(CancellationToken ct) => Task.Run(() =>
    {
        var found = new List<DiscoveredSignal>();
        var path = _config.S7?.SymbolTable;
        // No configured file gives an empty result, not an error, and a missing file only logs a
        // warning.
        if (string.IsNullOrWhiteSpace(path)) return found;

        // Path.GetFullPath resolves a relative path against the process's current directory.
        var full = Path.GetFullPath(path.Trim());
        if (!File.Exists(full))
        {
            _logger.LogWarning("[{Worker}] Symbol table file not found: {Path}", WorkerName, full);
            return found;
        }
        var parsed = S7SymbolTable.ParseFile(full);
        // Cancellation is checked once, after parsing; the parse itself is not interrupted.
        ct.ThrowIfCancellationRequested();
        // At most 20 errors are logged, but the summary reports the full error count as skipped
        // entries.
        foreach (var error in parsed.Errors.Take(20))
            _logger.LogWarning("[{Worker}] Symbol table: {Error}", WorkerName, error);
        foreach (var sym in parsed.Symbols) found.Add(ToDiscoveredSignal(sym));
        _logger.LogInformation("[{Worker}] S7 symbol table {File}: {N} variables, {Skipped} entries skipped",
            WorkerName, full, found.Count, parsed.Errors.Count);
        return found;
    }, ct);

    /// <summary>
    /// A symbol "Pump" at "M10.0" with no comment shows as "Pump (M10.0)"; with a comment the
    /// display name becomes "Pump (M10.0) — comment". Inputs are proposed as ReadFromPlc, and every
    /// other direction is left to be decided.
    /// </summary>
    internal static DiscoveredSignal ToDiscoveredSignal(S7SymbolTable.Symbol symbol) => new()
    {
        Name = symbol.Name,
        DisplayName = symbol.Comment.Length > 0 ? $"{symbol.Name} ({symbol.Address}) — {symbol.Comment}" : symbol.Name + " (" + symbol.Address + ")",
        DataType = symbol.DataType,
        Direction = symbol.IsInput ? SignalDirection.ReadFromPlc : SignalDirection.ToBeDecided,
        BrowsePath = symbol.Address,
        SymbolKey = symbol.Name,
        ProtocolAddress = symbol.Address,
    };
}

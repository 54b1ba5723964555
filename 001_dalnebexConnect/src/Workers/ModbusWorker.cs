using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using FluentModbus;
using Microsoft.Extensions.Logging;
using dalnebex.Connect.Config;
using dalnebex.Connect.Core;
using dalnebex.Connect.Protocols.Modbus;
using dalnebex.Connect.Protocols.Modbus.Codesys4;

namespace dalnebex.Connect.Workers;

/// <summary>
/// A Modbus TCP client worker: polls the PLC's coils, discrete inputs, input registers and
/// holding registers and publishes them as signals. For <c>CONTROLLER</c> signals
/// (holding register/coil) it writes the signal's value from the store to the PLC.
/// <para>
/// Transport is TCP only; an RTU (serial) transport is rejected at connect. Reads and writes
/// run on a polling cycle (<c>updateCycleMs</c>).
/// </para>
/// </summary>
public sealed class ModbusWorker : WorkerBase
{
    private readonly InterfaceConfig _config;
    private readonly SignalStore _store;
    private readonly ILogger<ModbusWorker> _logger;

    private ModbusTcpClient? _client;
    /// <summary>
    /// Replaced by modbus.UnitId on every connect.
    /// </summary>
    private int _unitId = 1;
    private ModbusWordOrder _wordOrder;
    private readonly List<CompiledTag> _readTags = new();
    private readonly Dictionary<string, CompiledTag> _writeTags = new();
    private readonly ConcurrentDictionary<string, object?> _pendingWrites = new();
    private readonly ConcurrentDictionary<int, ushort> _registerCache = new();
    private readonly List<SignalIssue> _addressIssues = new();
    private bool _writeGateWarned;
    /// <summary>
    /// Set by SeedRegister when a device read fails, and checked right after each seed.
    /// </summary>
    private bool _seedFailed;

    /// <summary>
    /// Codesys 4 ST project source watcher. Null when <c>modbus.projectSource</c> is not
    /// configured or its startup compile failed.
    /// </summary>
    private Codesys4ProjectWatcher? _projectWatcher;

    private string? _projectSourceError;

    public ModbusWorker(InterfaceConfig config, SignalStore store, ILogger<ModbusWorker> logger)
        : base(logger)
    {
        _config = config;
        _store = store;
        _logger = logger;
    }

    protected override int ReconnectDelaySec => _config.ReconnectDelaySec;

    public override string WorkerName => "Modbus:" + _config.Id;

    /// <summary>The Codesys 4 source watcher, for the UI to show last compile status.</summary>
    internal Codesys4ProjectWatcher? ProjectWatcher => _projectWatcher;

    /// <summary>Codesys 4 rebuild status for the UI.</summary>
    public override object? StatusDetails => _config.Modbus?.ProjectSource == null
        ? null
        : new StatusDetail<Codesys4SourceStatus>(
            _projectWatcher?.Status
                ?? new Codesys4SourceStatus(
                    "Rebuilt",
                    Array.Empty<Codesys4Conflict>(),
                    _projectSourceError,
                    null));

    public override Task StartAsync(CancellationToken cancellationToken)
    {
        var source = _config.Modbus?.ProjectSource;
        if (source != null && !string.IsNullOrEmpty(source.Path))
        {
            // Only data, I/O, access and argument errors are absorbed here. Any other exception
            // fails StartAsync.
            try
            {
                // Watch and compile the configured Codesys 4 ST file.
                _projectWatcher = new Codesys4ProjectWatcher(source.Path, _config, null);
            }
            catch (Exception ex) when (ex is System.IO.InvalidDataException or System.IO.IOException
                or UnauthorizedAccessException or ArgumentException)
            {
                // Startup compile failure: keep the worker running without the source and
                // report the error in the status.
                _projectSourceError = ex.Message;
                _logger.LogWarning(ex,
                    "Codesys 4 ST source startup compile failed for {Worker}; continuing without it (source unassigned).",
                    WorkerName);
            }
        }
        return base.StartAsync(cancellationToken);
    }

    public override Task StopAsync(CancellationToken cancellationToken)
    {
        // Stop the source watcher before the base stops the worker.
        Interlocked.Exchange(ref _projectWatcher, null)?.Dispose();
        return base.StopAsync(cancellationToken);
    }

    public override void Dispose()
    {
        // Also stop the watcher when disposed without a prior stop.
        Interlocked.Exchange(ref _projectWatcher, null)?.Dispose();
        base.Dispose();
    }

    internal bool ShouldWriteToPlc => _config.AllowWebToPlc && HasWriteSeat;

    /// <summary>Configured Modbus connect/read/write timeout (ms), default 10000.</summary>
    internal int ConnectionTimeoutMs => Math.Max(100, _config.Modbus?.ConnectionTimeoutMs ?? 10000);

    /// <summary>
    /// The base connect timeout has to outlast the client's own connect timeout: it is the Modbus
    /// timeout plus 5 s, and at least 10 s. Example: 8000 ms gives 13 s, and 2000 ms gives 10 s.
    /// </summary>
    protected override TimeSpan ConnectTimeout => TimeSpan.FromMilliseconds(Math.Max(10_000, ConnectionTimeoutMs + 5000));

    internal void ApplyConnectionSettings(ModbusTcpClient client)
    {
        client.ConnectTimeout = ConnectionTimeoutMs;
        client.ReadTimeout = ConnectionTimeoutMs;
        client.WriteTimeout = ConnectionTimeoutMs;
    }

    protected override Task ConnectAsync(CancellationToken ct)
    {
        var modbus = _config.Modbus ?? throw new Exception("Modbus worker " + WorkerName + " is missing its modbus config.");
        if (modbus.Transport == ModbusTransport.Rtu)
            throw new Exception("Modbus worker " + WorkerName + ": RTU (serial) transport is not yet implemented; " +
                                "set modbus.transport = \"Tcp\".");
        if (string.IsNullOrWhiteSpace(modbus.Host))
            throw new Exception("Modbus worker " + WorkerName + " is missing modbus.host.");

        _unitId = modbus.UnitId;
        _wordOrder = modbus.WordOrder;
        _client = new ModbusTcpClient();
        ApplyConnectionSettings(_client);
        // Registers are encoded big-endian. The order of the words in multi-word values is handled
        // separately through _wordOrder in the codec.
        _client.Connect($"{modbus.Host}:{modbus.Port}", ModbusEndianness.BigEndian);

        CompileSignals();
        _logger.LogInformation("Modbus {Worker} connected to {Host}:{Port}, unit {Unit}; {ReadCount} poll tag(s), {WriteCount} write tag(s).",
            WorkerName, modbus.Host, modbus.Port, _unitId, _readTags.Count, _writeTags.Count);

        return Task.CompletedTask;
    }

    /// <summary>Visible for tests (no socket needed).</summary>
    internal void CompileSignalsForTest() => CompileSignals();

    /// <summary>Count of queued-but-not-yet-flushed Modbus write values. Visible for tests.</summary>
    internal int PendingWriteCount => _pendingWrites.Count;

    /// <summary>Seeds the RMW register cache for a holding-register offset. Visible for tests.</summary>
    internal void SeedRegisterCacheForTest(int offset, ushort value) => _registerCache[offset] = value;

    /// <summary>Drains the write queue exactly as the live loop does, with an apply seam instead of a
    /// socket, so the write gate / seat re-check / empty-queue fast-path are exercisable without a
    /// TCP round-trip. <paramref name="apply"/> stands in for Write*Register.</summary>
    internal void FlushWritesForTest(Action<WriteCommand> apply)
    {
        if (_pendingWrites.IsEmpty) return;   // mirrors the real FlushWrites fast-path
        if (!ShouldWriteToPlc)
        {
            _pendingWrites.Clear();
            return;
        }
        FlushWritesTo(apply);
    }

    /// <summary>Parses addresses, registers the signals in the store, registers write-side feedback
    /// subscriptions, and builds the read plan. Unparseable addresses are logged and skipped, not a
    /// worker failure.</summary>
    private void CompileSignals()
    {
        _readTags.Clear();
        _writeTags.Clear();
        // Each compile starts with an empty queue and an empty register cache, so the first bit
        // write after a connect reseeds the word from the device.
        _pendingWrites.Clear();
        _registerCache.Clear();
        _addressIssues.Clear();
        ClearStoreSubscriptions();

        foreach (var sig in _config.Signals)
        {
            var direction = SignalDirection.Resolve(sig.Type, sig.ProtocolAddress, sig.DataType);
            _store.Register(sig.Name, direction, SignalValues.Default(direction), initialized: false);

            if (!ModbusAddress.TryParse(sig.ProtocolAddress, out var addr, out var parseError))
            {
                _logger.LogWarning("Modbus {Worker}: signal {Signal} has an unparseable protocolAddress ({Address}): {Error}",
                    WorkerName, sig.Name, sig.ProtocolAddress, parseError);
                _addressIssues.Add(new SignalIssue(sig.Name, SignalIssueKind.AddressInvalid, parseError ?? "unparseable protocolAddress"));
                continue;
            }

            var dataType = string.IsNullOrWhiteSpace(sig.DataType)
                ? DefaultDataType(addr, direction)
                : sig.DataType.Trim();
            var tag = new CompiledTag { Name = sig.Name, DataType = dataType, Address = addr };

            // Input-direction and CONTROLLER signals become write tags, and everything else is
            // polled.
            if (SignalDirection.IsInput(direction) || direction.Contains("CONTROLLER", StringComparison.OrdinalIgnoreCase))
            {
                // Only coil / holding-register addresses have a Modbus writer. An input/discrete
                // signal declared CONTROLLER would otherwise queue a write every FlushWrites pass;
                // warn and leave the queue empty.
                if (addr.Kind is ModbusRegisterKind.Input or ModbusRegisterKind.DiscreteInput)
                {
                    _logger.LogWarning(
                        "Modbus {Worker}: signal {Signal} is CONTROLLER -> Connect but its protocolAddress ({Address}) is a " +
                        "read-only {Kind} register; only coil and holding-register signals can be written.",
                        WorkerName, sig.Name, sig.ProtocolAddress, addr.Kind);
                    continue;
                }

                _writeTags[sig.Name] = tag;
                // Queue the latest value whenever the (unified) value changes; the worker flushes
                // it on the next cycle via a single-register or coil write.
                StoreUnsubscribes.Add(_store.Subscribe(sig.Name, v => _pendingWrites[sig.Name] = v));
                // Queue a pending initial value, if the store holds one.
                if (_store.TryGetInitialWrite(sig.Name, out var seed) && seed != null)
                    _pendingWrites.TryAdd(sig.Name, seed);
            }
            else
            {
                _readTags.Add(tag);
            }
        }
        SetSignalIssues(_addressIssues.ToArray());
    }

    protected override async Task ProcessAsync(CancellationToken ct)
    {
        // With nothing to poll or write, the loop just waits one cycle so it doesn't spin.
        if (_client == null || (_readTags.Count == 0 && _writeTags.Count == 0))
        {
            await Task.Delay(_config.UpdateCycleMs, ct);
            return;
        }

        // Queued writes go out before the read pass of the same cycle.
        FlushWrites();
        ReadOutputs();
        await Task.Delay(_config.UpdateCycleMs, ct);
    }

    private void FlushWrites()
    {
        if (_client == null || _pendingWrites.IsEmpty) return;
        // With writing disallowed the queue is dropped, not kept, so values queued while the gate
        // is closed are never sent later. The warning is logged once per worker instance.
        if (!ShouldWriteToPlc)
        {
            _pendingWrites.Clear();
            if (!_writeGateWarned)
            {
                _writeGateWarned = true;
                _logger.LogWarning(
                    "Modbus {Worker} dropped queued web-originated write(s): allowWebToPlc=false (instance model did not opt in) or no write seat (out-of-process web mode).",
                    WorkerName);
            }
            return;
        }
        FlushWritesTo(cmd =>
        {
            try
            {
                // FlushWritesTo always sets Coil for coil commands.
                if (cmd.Kind == ModbusRegisterKind.Coil)
                    _client.WriteSingleCoil(_unitId, cmd.Offset, cmd.Coil!.Value);
                else if (cmd.Registers.Length == 1)
                    _client.WriteSingleRegister(_unitId, cmd.Offset, cmd.Registers[0]);
                else
                    _client.WriteMultipleRegisters<ushort>(_unitId, cmd.Offset, cmd.Registers);
            }
            catch (Exception ex)
            {
                // A failed write is logged only. The value is already off the queue and is not
                // retried.
                _logger.LogWarning(ex, "Modbus {Worker} failed to write {Kind} @ {Offset}.", WorkerName, cmd.Kind, cmd.Offset);
            }
        });
    }

    /// <summary>
    /// Drains the queued writes through the composition seam: encode + RMW, hand the wire command
    /// to <paramref name="apply"/>, advance the register cache. The socket lives only in
    /// <see cref="FlushWrites"/>, so the encode/RMW path is testable end-to-end.
    /// </summary>
    internal void FlushWritesTo(Action<WriteCommand> apply)
    {
        // The keys are snapshotted, so names queued during this loop wait for the next flush.
        foreach (var name in _pendingWrites.Keys.ToArray())
        {
            if (!HasWriteSeat) return;   // seat released mid-loop: stop, leave the rest queued
            // The value is taken off the queue before writing. A newer value that arrives
            // meanwhile is queued again and sent on the next cycle.
            if (!_pendingWrites.TryRemove(name, out var value)) continue;
            if (!_writeTags.TryGetValue(name, out var tag)) continue;

            var addr = tag.Address;
            if (addr.Kind == ModbusRegisterKind.Coil)
            {
                apply.Invoke(new WriteCommand { Kind = addr.Kind, Offset = addr.Offset, Coil = ToBool(value) });
                continue;
            }

            // Bit-write into a 16-bit (BOOL) word uses read-modify-write — the cache seeds from a
            // device read so the other bits aren't clobbered.
            if (string.Equals(tag.DataType, ModbusValueCodec.Bool, StringComparison.OrdinalIgnoreCase) && addr.Bit != null)
            {
                // Reset for each item, because SeedRegister only sets the flag and never clears
                // it.
                _seedFailed = false;
                // The cache is fed by holding-register reads and by this method's own writes. A
                // miss costs one device read.
                var current = _registerCache.TryGetValue(addr.Offset, out var cached) ? cached : SeedRegister(addr.Offset);
                if (_seedFailed)
                {
                    // Device read failed: keep the value queued for the next cycle instead of
                    // writing a word built on zero.
                    _pendingWrites.TryAdd(name, value);
                    continue;
                }
                var words = new[] { current };
                if (!ModbusValueCodec.TryWriteValue(words, tag.DataType, _wordOrder, addr.Bit, value, out var error))
                {
                    _logger.LogWarning("Modbus {Worker}: cannot write {Signal}: {Error}", WorkerName, name, error);
                    continue;
                }
                // Cached before apply, so the next bit write to this word builds on the value just
                // sent.
                _registerCache[addr.Offset] = words[0];
                apply.Invoke(new WriteCommand { Kind = addr.Kind, Offset = addr.Offset, Registers = words });
                continue;
            }

            var span = ModbusValueCodec.RegisterSpan(tag.DataType);
            var out0 = new ushort[span];
            if (!ModbusValueCodec.TryWriteValue(out0, tag.DataType, _wordOrder, addr.Bit, value, out var err))
            {
                _logger.LogWarning("Modbus {Worker}: cannot write {Signal}: {Error}", WorkerName, name, err);
                continue;
            }
            // Every word of a multi-register value is cached, so later bit writes into these words
            // start from it.
            for (var i = 0; i < span; i++) _registerCache[addr.Offset + i] = out0[i];
            apply.Invoke(new WriteCommand { Kind = addr.Kind, Offset = addr.Offset, Registers = out0 });
        }
    }

    /// <summary>One queued Modbus write (multi-word register values go out in a single write).</summary>
    internal readonly struct WriteCommand
    {
        public ModbusRegisterKind Kind { get; init; }
        public int Offset { get; init; }
        public ushort[] Registers { get; init; }     // holding-register write, registers[0] first
        public bool? Coil { get; init; }             // coil write when Kind == Coil
    }

    private ushort SeedRegister(int offset)
    {
        if (_client == null) return 0;   // socket teardown race
        try
        {
            var values = _client.ReadHoldingRegisters<ushort>(_unitId, offset, 1);
            return values.Length > 0 ? values[0] : (ushort)0;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Modbus {Worker}: failed to seed register {Offset} for RMW.", WorkerName, offset);
            _seedFailed = true;
            return 0;
        }
    }

    private void ReadOutputs()
    {
        if (_client == null || _readTags.Count == 0) return;

        // Registers take as many words as the data type needs. Coils and discrete inputs take one
        // bit each.
        var items = _readTags.Select(t => new ModbusReadItem
        {
            Name = t.Name,
            Address = t.Address,
            DataType = t.DataType,
            Span = t.Address.Kind is ModbusRegisterKind.Holding or ModbusRegisterKind.Input
                ? ModbusValueCodec.RegisterSpan(t.DataType)
                : 1,
        }).ToList();

        var blocks = ModbusReadPlanner.BuildBlocks(items, 8);
        var decoded = new Dictionary<string, object?>();
        var successfulBlocks = 0;
        // Per-signal issues for this pass (re-emitted every pass). A failed block reports every
        // signal it carried.
        var issues = new List<SignalIssue>(_addressIssues);

        foreach (var block in blocks)
        {
            try
            {
                switch (block.Kind)
                {
                    case ModbusRegisterKind.Holding:
                    {
                        var words = _client.ReadHoldingRegisters<ushort>(_unitId, block.StartOffset, block.Count).ToArray();
                        foreach (var it in block.Items)
                        {
                            // Index of the tag inside the block's buffer. Example: a block
                            // starting at 100 with a tag at 103 gives index 3.
                            var local = it.Address.Offset - block.StartOffset;
                            decoded[it.Name] = ModbusValueCodec.ReadValue(words, local, it.DataType, _wordOrder, it.Address.Bit);
                            // cache for read-modify-write
                            _registerCache[it.Address.Offset] = words[local];
                        }
                        successfulBlocks++;
                        break;
                    }
                    case ModbusRegisterKind.Input:
                    {
                        var words = _client.ReadInputRegisters<ushort>(_unitId, block.StartOffset, block.Count).ToArray();
                        foreach (var it in block.Items)
                        {
                            var local = it.Address.Offset - block.StartOffset;
                            decoded[it.Name] = ModbusValueCodec.ReadValue(words, local, it.DataType, _wordOrder, it.Address.Bit);
                        }
                        successfulBlocks++;
                        break;
                    }
                    case ModbusRegisterKind.Coil:
                    {
                        var bytes = _client.ReadCoils(_unitId, block.StartOffset, block.Count).ToArray();
                        foreach (var it in block.Items)
                        {
                            var local = it.Address.Offset - block.StartOffset;
                            // Coils arrive packed eight per byte, and Get reads bit 'local' across
                            // the buffer.
                            decoded[it.Name] = bytes.AsSpan().Get(local);
                        }
                        successfulBlocks++;
                        break;
                    }
                    case ModbusRegisterKind.DiscreteInput:
                    {
                        var bytes = _client.ReadDiscreteInputs(_unitId, block.StartOffset, block.Count).ToArray();
                        foreach (var it in block.Items)
                        {
                            var local = it.Address.Offset - block.StartOffset;
                            decoded[it.Name] = bytes.AsSpan().Get(local);
                        }
                        successfulBlocks++;
                        break;
                    }
                }
            }
            catch (Exception ex)
            {
                // A failed block reports each of its signals, and the pass goes on with the next
                // block.
                foreach (var it in block.Items)
                    issues.Add(new SignalIssue(it.Name, SignalIssue.Decode,
                        $"Modbus read of the {block.Kind} block at offset {block.StartOffset} failed; see the log.", null));
                _logger.LogWarning(ex, "Modbus {Worker} failed to read {Kind} block @ offset {Offset} len {Count}.",
                    WorkerName, block.Kind, block.StartOffset, block.Count);
            }
        }

        SetSignalIssues(issues);   // replaces the whole per-signal set each pass
        // Only a pass in which every block failed throws out of ProcessAsync. After a partial
        // failure the values that did decode are still stored, and the failed signals stay listed
        // as issues.
        if (successfulBlocks == 0 && blocks.Count > 0)
            throw new Exception("Modbus read pass failed for every block.");
        if (decoded.Count > 0)
            _store.SetMany(decoded);
    }

    protected override Task DisconnectAsync()
    {
        ClearStoreSubscriptions();
        _pendingWrites.Clear();
        // Cached words from the old connection are not reused. A read-modify-write after a
        // reconnect reseeds from the device.
        _registerCache.Clear();
        if (_client != null)
        {
            try { _client.Disconnect(); } catch { }
            try { _client.Dispose(); } catch { }
            _client = null;
        }
        return Task.CompletedTask;
    }

    // ---- helpers ---------------------------------------------------------

    internal sealed class CompiledTag
    {
        public string Name = "";
        public string DataType = "";
        public ModbusAddress Address;
    }

    private static string DefaultDataType(ModbusAddress addr, string wireType)
    {
        // Coils and discrete inputs are always Bool. Otherwise the wire type name picks Bool, Real
        // or Int.
        if (addr.Kind is ModbusRegisterKind.Coil or ModbusRegisterKind.DiscreteInput) return ModbusValueCodec.Bool;
        if (wireType.Contains("Bool", StringComparison.OrdinalIgnoreCase)) return ModbusValueCodec.Bool;
        if (wireType.Contains("Real", StringComparison.OrdinalIgnoreCase)) return ModbusValueCodec.Real;
        return ModbusValueCodec.Int;
    }

    /// <summary>
    /// Numbers are true when non-zero. Other types go through Convert.ToBoolean, which throws for
    /// values it cannot convert.
    /// </summary>
    private static bool ToBool(object v) => v switch
    {
        bool b => b,
        int i => i != 0,
        long l => l != 0,
        float f => f != 0,
        double d => d != 0,
        _ => Convert.ToBoolean(v)
    };
}

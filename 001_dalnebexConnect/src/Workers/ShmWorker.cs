using System.Collections.Concurrent;
using System.IO.MemoryMappedFiles;
using dalnebex.Connect.Config;
using dalnebex.Connect.Core;
using dalnebex.Connect.Protocols.Shm;
using Microsoft.Extensions.Logging;

namespace dalnebex.Connect.Workers;

/// <summary>
/// Native Windows Shared Memory (ShmWorker) for dalnebex Connect. Opens or creates
/// (CreateOrOpen, never recreate) a named MMF guarded by a named mutex. Per cycle: advance the
/// UInt16 cycle counter, write queued inputs (behind the dalnebex write gate) and read the
/// outputs into the signal store.
/// </summary>
public sealed class ShmWorker : WorkerBase
{
    private readonly InterfaceConfig _config;
    private readonly ConnectConfig _fullConfig;
    private readonly SignalStore _store;
    private readonly ILogger<ShmWorker> _logger;

    // store-key -> layout entry (outputs the PLC produces, read each cycle)
    private readonly Dictionary<string, ShmLayout.Entry> _readEntries = new();
    // store-key -> write intent (the bytes we will put in MMF + whether it is gated by the dalnebex sim write seat)
    private readonly Dictionary<string, WriteEntry> _writeEntries = new();
    /// <summary>
    /// Concurrent because store subscription callbacks enqueue values while a cycle flushes them.
    /// </summary>
    private readonly ConcurrentDictionary<string, object?> _pendingWrites = new();

    private MemoryMappedFile? _file;
    private MemoryMappedViewAccessor? _accessor;
    private Mutex? _mutex;
    private ShmLayout? _layout;
    /// <summary>
    /// Wraps from 65535 to 0.
    /// </summary>
    private ushort _cycleCounter;
    private bool _writeGateWarned;

    protected override int ReconnectDelaySec => _config.ReconnectDelaySec;

    public ShmWorker(InterfaceConfig config, ConnectConfig fullConfig, SignalStore store, ILogger<ShmWorker> logger)
        : base(logger)
    {
        _config = config;
        _fullConfig = fullConfig;
        _store = store;
        _logger = logger;
    }

    public override string WorkerName => "ShmWorker[" + _config.Id + "]";

    /// <summary>True only when allowed AND the dalnebex sim owns the web-write seat (sim
    /// priority). Outputs are read freely; inputs are written ONLY under this gate.</summary>
    internal bool ShouldWriteToPlc => _config.AllowWebToPlc && HasWriteSeat;

    public override object? StatusDetails
    {
        get
        {
            var sm = _config.SharedMemory;
            if (sm is null) return null;
            return new { name = sm.SharedMemoryName, cycle = (int)_cycleCounter, reads = _readEntries.Count, writes = _writeEntries.Count };
        }
    }

    protected override Task ConnectAsync(CancellationToken ct)
    {
        var sm = _config.SharedMemory ?? throw new Exception("No SharedMemory settings on the " + WorkerName + " interface");
        if (string.IsNullOrWhiteSpace(sm.SharedMemoryName))
            throw new Exception("No Shared Memory Name set on the " + WorkerName + " interface");

        // The Global\ prefix places the map in the Windows global kernel namespace, shared across
        // sessions.
        var mmfName = sm.UseGlobalNamespace ? "Global\\" + sm.SharedMemoryName : sm.SharedMemoryName;

        var layout = CompileSignals(sm, mmfName);
        if (layout.Entries.Count == 0)
            _logger.LogWarning("ShmWorker {Worker}: no SIGNAL/PROCESS_DATA signals mapped; MMF will only carry the header + process monitor", WorkerName);

        try
        {
            // A newly created mutex is already owned by this thread; an existing one is waited on
            // for up to 5 s.
            _mutex = new Mutex(initiallyOwned: true, layout.MutexName, out var createdNew);
            if (!createdNew && !TryAcquire(_mutex, TimeSpan.FromSeconds(5)))
                throw new Exception("Mutex " + layout.MutexName + " is locked by somebody else");

            _file = OpenMap(mmfName, layout.TotalSize);
            _accessor = _file.CreateViewAccessor();
            // The cycle time in the header is at least 1 ms.
            layout.WriteHeader(_accessor, (uint)Math.Max(1, _config.UpdateCycleMs));
            _mutex.ReleaseMutex();
        }
        catch (Exception ex)
        {
            // Disposes and nulls any partially created handles, so ProcessAsync reports the map as
            // not open.
            SafeTeardown();
            throw new Exception("Could not create shared memory " + mmfName + ": " + ex.Message, ex);
        }

        _layout = layout;
        _cycleCounter = 0;
        _logger.LogInformation("ShmWorker {Worker} MMF {Mmf} created ({Size} bytes), {Reads} read / {Writes} write signals",
            WorkerName, mmfName, layout.TotalSize, _readEntries.Count, _writeEntries.Count);
        return Task.CompletedTask;
    }

    /// <summary>Compile the configured signals (+ mirror signals) into the MMF layout, register
    /// store writers/subscribers. Exposed internal for the unit tests.</summary>
    internal ShmLayout CompileSignalsForTest() => CompileSignals(
        _config.SharedMemory ?? new SharedMemorySettings(),
        (_config.SharedMemory ?? new SharedMemorySettings()).SharedMemoryName);

    /// <summary>Test seam: number of queued (not-yet-flushed) foreign writes.</summary>
    internal int PendingWriteCount => _pendingWrites.Count;

    /// <summary>Opens the named map (named maps exist only on Windows); a test hands a map it created.</summary>
    internal Func<string, long, MemoryMappedFile> OpenMap { get; set; } = (name, size) => MemoryMappedFile.CreateOrOpen(name, size);

    private ShmLayout CompileSignals(SharedMemorySettings settings, string mmfName)
    {
        _readEntries.Clear();
        _writeEntries.Clear();
        // Values queued in an earlier session are never applied after recompiling.
        _pendingWrites.Clear();
        ClearStoreSubscriptions();

        var signals = new List<(string StoreName, ShmLayout.ShmType Type, bool IsInput)>();
        var bindings = new List<Binding>();      // parallel to signals: store name + wire type + gated
        var seen = new HashSet<string>(StringComparer.Ordinal);

        // 1) Configured SIGNAL / PROCESS_DATA signals (address = wire type), registered in the store.
        foreach (var s in _config.Signals)
        {
            var wire = SignalDirection.Resolve(s.Type, s.ProtocolAddress, s.DataType);
            // Payload type from the DataType first; signals with no mappable DataType fall back
            // to the wire-code mapping.
            var type = ShmLayout.TypeFromDataType(s.DataType) ?? ShmLayout.TypeFromWire(wire);
            // The key is the trimmed ProtocolAddress, or the Name when that is blank. The first
            // signal with a key wins, and later duplicates are not even registered in the store.
            var key = string.IsNullOrWhiteSpace(s.ProtocolAddress) ? s.Name : s.ProtocolAddress.Trim();
            if (string.IsNullOrEmpty(key) || !seen.Add(key)) continue;                // explicit duplicate key -> skip
            var isInput = SignalDirection.IsInput(wire);                               // dalnebex -> foreign (PLC input)
            // signals and bindings stay index-parallel; the loop below pairs layout.Entries[i]
            // with bindings[i].
            signals.Add((key, type, isInput));
            bindings.Add(new Binding(s.Name, wire, isInput));
            _store.Register(s.Name, wire, SignalValues.Default(wire));
        }

        // 2) Mirror signals — a name that also has an explicit ProtocolAddress key wins (deduped
        //    above); otherwise the Name itself is the key.
        foreach (var ms in MirrorResolver.ResolveFor(_fullConfig, _config.Id))
        {
            if (string.IsNullOrEmpty(ms.Name) || !seen.Add(ms.Name)) continue;
            var type = ShmLayout.TypeFromWire(ms.WireType);
            // Mirror signals are not registered in the store here; they are only subscribed to for
            // writing.
            signals.Add((ms.Name, type, true));            // mirror signals are written into the MMF, ungated
            bindings.Add(new Binding(ms.Name, ms.WireType, false));
        }

        var layout = ShmLayout.Build(mmfName, signals);

        for (var i = 0; i < layout.Entries.Count; i++)
        {
            var e = layout.Entries[i];
            var b = bindings[i];
            if (e.IsInput)
            {
                // IN (dalnebex -> foreign): applied to the MMF each cycle (under the write gate).
                _writeEntries[b.StoreName] = new WriteEntry(e, Gated: b.Gated);
                var key = b.StoreName;
                // Only the latest value per key is kept, since each store update overwrites the
                // queued one.
                StoreUnsubscribes.Add(_store.Subscribe(b.StoreName, v => _pendingWrites[key] = v));
                // Flush an already-defined non-default value on (re)connect.
                if (_store.TryGetInitialWrite(b.StoreName, out var current) && current is not null)
                    _pendingWrites.TryAdd(b.StoreName, current);
            }
            else
            {
                // OUT (foreign -> dalnebex): read into the store each cycle.
                _readEntries[b.StoreName] = e;
            }
        }
        return layout;
    }

    protected override async Task ProcessAsync(CancellationToken ct)
    {
        var accessor = _accessor; var layout = _layout; var mutex = _mutex;
        if (accessor is null || layout is null || mutex is null)
            throw new Exception("Shared memory " + WorkerName + " not open");

        // A busy mutex skips the whole cycle, waiting at least 5 ms before the next attempt.
        if (!TryAcquire(mutex, TimeSpan.FromSeconds(2)))
        {
            _logger.LogWarning("ShmWorker {Worker}: MMF mutex busy, skipping this cycle", WorkerName);
            await Task.Delay(Math.Max(5, _config.UpdateCycleMs), ct);
            return;
        }
        try
        {
            _cycleCounter++;                                              // UInt16, wraps around
            ShmLayout.WriteCycleCounter(accessor, _cycleCounter);

            // Apply queued dalnebex->foreign writes ONLY while the dalnebex sim holds the
            // web-write seat; otherwise drop them (outputs keep being READ).
            FlushWrites(accessor, layout);

            // Read the foreign-produced signals into the store.
            if (_readEntries.Count > 0)
            {
                var snapshot = new Dictionary<string, object?>(_readEntries.Count);
                foreach (var (name, e) in _readEntries)
                    snapshot[name] = layout.ReadValue(accessor, e);
                _store.SetMany(snapshot);
            }
        }
        finally
        {
            // Released in finally so a failed read or write never leaves the mutex held.
            mutex.ReleaseMutex();
        }
        await Task.Delay(Math.Max(5, _config.UpdateCycleMs), ct);
    }

    private void FlushWrites(MemoryMappedViewAccessor accessor, ShmLayout layout)
    {
        if (_pendingWrites.IsEmpty) return;
        // Keys are copied because subscriptions may add entries during the loop.
        foreach (var key in _pendingWrites.Keys.ToArray())
        {
            // When the seat is lost mid-flush, the remaining values stay queued, not dropped.
            if (!HasWriteSeat) return;                                    // sim took the seat mid-flush
            if (!_writeEntries.TryGetValue(key, out var we)) { _pendingWrites.TryRemove(key, out _); continue; }
            // Gated values are discarded while the gate is closed. Ungated mirror values pass
            // whenever the seat is held.
            if (!HasWriteSeat || we.Gated && !ShouldWriteToPlc)
            {
                _pendingWrites.TryRemove(key, out _);                     // discard while the gate is closed
                if (!_writeGateWarned)
                {
                    _writeGateWarned = true;
                    _logger.LogWarning("ShmWorker {Worker}: foreign write dropped — dalnebex simulation holds the web-write seat (sim priority)", WorkerName);
                }
                continue;                                                 // never write under the gate
            }
            // Take the value out ATOMICALLY: only write what we actually dequeued. A
            // TryGetValue-then-TryRemove pair could race with a concurrent store->queue update
            // and re-apply the wrong (stale) value.
            if (_pendingWrites.TryRemove(key, out var value))
                layout.WriteValue(accessor, we.Entry, value);
        }
    }

    protected override Task DisconnectAsync()
    {
        ClearStoreSubscriptions();
        _pendingWrites.Clear();
        SafeTeardown();
        return Task.CompletedTask;
    }

    private static bool TryAcquire(Mutex mutex, TimeSpan timeout)
    {
        // An abandoned mutex is still acquired by this thread, so it counts as success and the
        // later ReleaseMutex is valid.
        try { return mutex.WaitOne(timeout); }
        catch (AbandonedMutexException) { return true; }
    }

    private void SafeTeardown()
    {
        // The accessor goes before the file that backs it, and each step ignores its own failure.
        try { _accessor?.Dispose(); } catch { /* ignore */ }
        try { _file?.Dispose(); } catch { /* ignore */ }
        try { _mutex?.Dispose(); } catch { /* ignore */ }
        _accessor = null; _file = null; _mutex = null; _layout = null;
    }

    private readonly record struct WriteEntry(ShmLayout.Entry Entry, bool Gated);
    private readonly record struct Binding(string StoreName, string WireType, bool Gated);
}

using System.Collections.Concurrent;
using System.IO.MemoryMappedFiles;
using Microsoft.Extensions.Logging;
using dalnebex.Connect.Config;
using dalnebex.Connect.Core;
using dalnebex.Connect.Protocols.AbbRobotStudio;

namespace dalnebex.Connect.Workers;

/// <summary>
/// One worker connects to one ABB RobotStudio app instance via its own named memory map
/// (<c>abbRobotStudio.sharedMemoryName</c> + <c>.MutexObject</c>). Every ProcessAsync cycle:
/// take the mutex, publish the cycle counter, drain queued robot→controller writes, read
/// all output signals into the <see cref="SignalStore"/>.
/// </summary>
public sealed class AbbRobotStudioWorker : WorkerBase
{
    private readonly InterfaceConfig _config;
    private readonly SignalStore _store;
    private readonly ILogger<AbbRobotStudioWorker> _logger;

    private MemoryMappedFile? _file;
    private MemoryMappedViewAccessor? _accessor;
    private Mutex? _mutex;
    private AbbShmLayout? _layout;
    private ushort _cycleCounter;
    private readonly Dictionary<string, AbbShmLayout.Entry> _readEntries = new(); // published controller → web
    private readonly Dictionary<string, AbbShmLayout.Entry> _writeEntries = new(); // consumed web → robot
    private readonly ConcurrentDictionary<string, object?> _pendingWrites = new(); // store notifications → drained per cycle
    private bool _writeGateWarned; // log the AllowWebToPlc veto once

    public AbbRobotStudioWorker(InterfaceConfig config, SignalStore store, ILogger<AbbRobotStudioWorker> logger)
        : base(logger)
    {
        _config = config;
        _store = store;
        _logger = logger;
    }

    /// <summary>Opens the named map (Windows-only in .NET); tests hand in a map they created.</summary>
    internal Func<string, long, MemoryMappedFile> OpenMap { get; set; } = (name, size) => MemoryMappedFile.CreateOrOpen(name, size);

    protected override int ReconnectDelaySec => _config.ReconnectDelaySec;
    public override string WorkerName => "abbrobotstudio:" + _config.Id;

    /// <summary>The master gate verdict for this connection (AllowWebToPlc).</summary>
    internal bool ShouldWriteToPlc => _config.AllowWebToPlc && HasWriteSeat;
    public override object? StatusDetails => _config.AbbRobotStudio is { } a
        ? new { shmName = a.SharedMemoryName, cycleCounter = (int)_cycleCounter, readSignals = _readEntries.Count, writeSignals = _writeEntries.Count }
        : null;

    protected override Task ConnectAsync(CancellationToken ct)
    {
        var settings = _config.AbbRobotStudio
                       ?? throw new Exception($"Worker {WorkerName} is not configured for abbRobotStudio protocol.");
        if (string.IsNullOrWhiteSpace(settings.SharedMemoryName))
            throw new Exception($"Worker {WorkerName} has no 'abbRobotStudio.sharedMemoryName' configured.");

        var layout = CompileSignals(settings);
        if (layout.Entries.Count == 0)
            _logger.LogWarning("Worker {Worker} has no signals — the ABB app publishes nothing usable.", WorkerName);

        try
        {
            _mutex = new Mutex(true, layout.MutexName, out bool createdOwnership);
            if (!createdOwnership && !TryAcquire(_mutex, TimeSpan.FromSeconds(5)))
                throw new Exception($"Mutex '{layout.MutexName}' is owned by another process — is another interface already connected to this ABB app?");

            _file = OpenMap(settings.SharedMemoryName, layout.TotalSize);
            _accessor = _file.CreateViewAccessor();
            layout.WriteHeader(_accessor, (uint)Math.Max(1, _config.UpdateCycleMs));
            _mutex.ReleaseMutex();
        }
        catch (Exception ex)
        {
            SafeTeardown();
            throw new Exception($"Could not create shared memory '{settings.SharedMemoryName}': {ex.Message}", ex);
        }

        _layout = layout;
        _cycleCounter = 0;
        _logger.LogInformation(
            "Connected {Worker}: memory map '{Shm}' ({Size} bytes, {Read} published, {Write} consumed signals).",
            WorkerName, settings.SharedMemoryName, layout.TotalSize, _readEntries.Count, _writeEntries.Count);
        return Task.CompletedTask;
    }

    /// <summary>The exact compilation ConnectAsync performs — exposed for unit tests.</summary>
    internal AbbShmLayout CompileSignalsForTest() => CompileSignals(_config.AbbRobotStudio ?? new AbbRobotStudioSettings());

    /// <summary>Number of queued robot→controller writes — exposed for lifecycle tests.</summary>
    internal int PendingWriteCount => _pendingWrites.Count;

    /// <summary>
    /// Exact drain ProcessAsync performs — exposed for lifecycle tests so the
    /// pending-queue policy (drop when !ShouldWriteToPlc, drain otherwise) is exercised
    /// without a live memory map.
    /// </summary>
    internal void FlushWritesForTest(Action<AbbShmLayout.Entry, object?> write)
    {
        if (_pendingWrites.IsEmpty) return;
        if (!ShouldWriteToPlc) { _pendingWrites.Clear(); return; }
        DrainWrites(write);
    }

    private AbbShmLayout CompileSignals(AbbRobotStudioSettings settings)
    {
        _readEntries.Clear();
        _writeEntries.Clear();
        _pendingWrites.Clear();
        ClearStoreSubscriptions();

        var signals = new List<(string Name, AbbShmLayout.SignalKind Kind, bool IsInput)>();
        var storeNames = new List<(string StoreName, string StoreType)>(); // parallel to signals, index-aligned
        foreach (var s in _config.Signals)
        {
            string typeStr = SignalDirection.HasDirection(s.Type) ? s.Type : "out:" + KindName(s.DataType);
            var kind = KindOf(typeStr);
            if (kind is null)
            {
                // Event / string-like signals have no place in the shared-memory map.
                _logger.LogWarning("Worker {Worker}: skipping signal '{Signal}' — not a BOOL/INT/REAL value.", WorkerName, s.Name);
                continue;
            }

            string memberName = string.IsNullOrWhiteSpace(s.ProtocolAddress) ? s.Name : s.ProtocolAddress.Trim();
            bool isInput = SignalDirection.IsInput(typeStr);
            signals.Add((memberName, kind.Value, isInput));
            storeNames.Add((s.Name, typeStr));
            _store.Register(s.Name, typeStr, SignalValues.Default(typeStr), logChange: false);
        }

        var layout = AbbShmLayout.Build(settings.SharedMemoryName, signals);
        for (int i = 0; i < layout.Entries.Count; i++)
        {
            var entry = layout.Entries[i];
            var (storeName, _) = storeNames[i];
            if (entry.IsInput)
            {
                _writeEntries[storeName] = entry;
                StoreUnsubscribes.Add(_store.Subscribe(storeName, v => _pendingWrites[storeName] = v));
                // Seed with the store's initial write so a signal is published
                // even before any change arrives.
                if (_store.TryGetInitialWrite(storeName, out var initWrite) && initWrite is not null)
                    _pendingWrites.TryAdd(storeName, initWrite);
            }
            else
            {
                _readEntries[storeName] = entry;
            }
        }
        return layout;
    }

    private static string KindName(string? dataType) => dataType?.Trim().ToUpperInvariant() switch
    {
        SignalValues.KindBool => SignalValues.KindBool,
        SignalValues.Int or SignalValues.Dint or SignalValues.Uint => SignalValues.Int,
        _ => SignalValues.KindReal,
    };

    private static AbbShmLayout.SignalKind? KindOf(string type)
    {
        if (type.Contains(SignalValues.KindBool, StringComparison.OrdinalIgnoreCase)) return AbbShmLayout.SignalKind.Bool;
        if (type.Contains(SignalValues.KindReal, StringComparison.OrdinalIgnoreCase) || type.Contains(SignalDirection.Number, StringComparison.OrdinalIgnoreCase)) return AbbShmLayout.SignalKind.Real;
        if (type.Contains(SignalValues.Int, StringComparison.OrdinalIgnoreCase)) return AbbShmLayout.SignalKind.Int;
        return null;
    }

    protected override async Task ProcessAsync(CancellationToken ct)
    {
        // Snapshot the shared-memory handles locally: DisconnectAsync may null the fields
        // from the connection task while this cycle is mid-flight.
        var accessor = _accessor;
        var layout = _layout;
        var mutex = _mutex;
        if (accessor is null || layout is null || mutex is null)
            throw new Exception($"Worker {WorkerName} shared memory not open.");

        if (!TryAcquire(mutex, TimeSpan.FromSeconds(2)))
        {
            _logger.LogWarning("PLC {Worker}: mutex busy — skipping this cycle.", WorkerName);
            await Task.Delay(Math.Max(5, _config.UpdateCycleMs), ct);
            return;
        }

        try
        {
            _cycleCounter++;
            AbbShmLayout.WriteCycleCounter(accessor, _cycleCounter);

            FlushWrites(accessor, layout);

            // One batch per cycle.
            if (_readEntries.Count > 0)
            {
                var values = new Dictionary<string, object?>(_readEntries.Count);
                foreach (var kvp in _readEntries)
                    values[kvp.Key] = layout.ReadValue(accessor, kvp.Value);
                _store.SetMany(values);
            }
        }
        finally
        {
            mutex.ReleaseMutex();
        }

        await Task.Delay(Math.Max(5, _config.UpdateCycleMs), ct);
    }

    private void FlushWrites(MemoryMappedViewAccessor accessor, AbbShmLayout layout)
    {
        if (_pendingWrites.IsEmpty) return;

        if (!ShouldWriteToPlc)
        {
            // Master gate closed: keep the simulated robot strictly read-only. Drop the
            // queued web → robot writes instead of letting them pile up unbounded.
            _pendingWrites.Clear();
            if (!_writeGateWarned)
            {
                _writeGateWarned = true;
                _logger.LogWarning("PLC {Worker}: AllowWebToPlc is off (or no write seat claimed) — discarding web→robot writes for this connection.", WorkerName);
            }
            return;
        }
        DrainWrites((entry, value) => layout.WriteValue(accessor, entry, value));
    }

    private void DrainWrites(Action<AbbShmLayout.Entry, object?> emit)
    {
        var keys = _pendingWrites.Keys.ToArray();
        foreach (var key in keys)
        {
            if (!HasWriteSeat) return; // seat vanished mid-drain: stop, the rest stays queued
            if (_pendingWrites.TryRemove(key, out var value) && _writeEntries.TryGetValue(key, out var entry))
                emit(entry, value);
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
        try { return mutex.WaitOne(timeout); }
        catch (AbandonedMutexException) { return true; }
    }

    private void SafeTeardown()
    {
        try { _accessor?.Dispose(); } catch { }
        try { _file?.Dispose(); } catch { }
        try { _mutex?.Dispose(); } catch { }
        _accessor = null;
        _file = null;
        _mutex = null;
        _layout = null;
    }
}

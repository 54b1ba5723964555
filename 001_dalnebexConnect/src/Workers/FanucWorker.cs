/*
 * Bridges a FANUC robot connection to the shared SignalStore. ConnectAsync compiles the configured
 * signals into read, write and axis maps, then opens a FanucCommunication that asks for every
 * distinct read and write wire name. Each ProcessAsync cycle first pushes queued writes into the
 * connection's BoolValues/IntValues, then refreshes signals (and axes when any are mapped) and
 * hands all values to the store in one SetMany batch. Store subscriptions fill _pendingWrites,
 * which is emptied without writing when AllowWebToPlc is off or no write seat is held.
 * DisconnectAsync drops subscriptions, the queue and the connection; refresh failures leave
 * ProcessAsync as exceptions.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using dalnebex.Connect.Config;
using dalnebex.Connect.Core;
using dalnebex.Connect.Protocols.Fanuc;

namespace dalnebex.Connect.Workers;

/// <summary>
/// Fanuc client worker. Every FANUC io tag in the configuration becomes a
/// server signal. Reads refresh bool/int values and axis positions; pending
/// writes are pushed to the robot's value collections.
/// </summary>
public sealed class FanucWorker : WorkerBase
{
    private readonly InterfaceConfig _config;
    private readonly SignalStore _store;
    private readonly ILogger<FanucWorker> _logger;

    protected override int ReconnectDelaySec => _config.ReconnectDelaySec;

    private FanucCommunication? _fanuc;
    /// <summary>
    /// Keyed by the normalized robot wire name; the tuple holds the store signal name and whether
    /// the value comes from BoolValues rather than IntValues. Two signals on one wire name leave
    /// only the last.
    /// </summary>
    private readonly Dictionary<string, (string SignalName, bool IsBool)> _readSignals = new();
    private readonly Dictionary<string, string> _writeSignals = new(); // signal name -> wire (robot) name
    /// <summary>
    /// A second signal naming the same axis index replaces the first.
    /// </summary>
    private readonly Dictionary<int, string> _axisSignals = new();     // axis index -> signal name
    /// <summary>
    /// Keyed by signal name, so several store changes between cycles collapse to the latest value.
    /// </summary>
    private readonly ConcurrentDictionary<string, object> _pendingWrites = new();
    // The dropped-writes warning is logged only once.
    private bool _writeGateWarned;

    public FanucWorker(InterfaceConfig config, SignalStore store, ILogger<FanucWorker> logger) : base(logger)
    {
        _config = config;
        _store = store;
        _logger = logger;
    }

    public override string WorkerName => $"Fanuc {_config.Id}";

    /// <summary>
    /// Effective write gate: AllowWebToPlc is the runtime switch, combined
    /// with the write seat.
    /// </summary>
    internal bool ShouldWriteToPlc => _config.AllowWebToPlc && HasWriteSeat;

    public override object? StatusDetails => _config.Fanuc is { } fd
        ? new
        {
            address = fd.Address,
            port = fd.Port,
            readSignals = _readSignals.Count,
            writeSignals = _writeSignals.Count,
            axisSignals = _axisSignals.Count
        }
        : null;

    /// <summary>Compiles the signals and opens the robot connection.</summary>
    protected override Task ConnectAsync(CancellationToken ct)
    {
        var settings = _config.Fanuc ?? throw new Exception($"{WorkerName}: missing Fanuc settings");
        if (string.IsNullOrWhiteSpace(settings.Address))
            throw new Exception($"{WorkerName}: no robot address configured");

        CompileSignals(settings);

        // Distinct keeps a wire name used for both reading and writing from being requested twice;
        // axis data is not in this list and comes from UpdateAxis.
        _fanuc = new FanucCommunication(settings.Address, settings.Port)
        {
            Signals = _readSignals.Keys.Concat(_writeSignals.Values).Distinct().ToList()
        };
        _fanuc.OnDebugMessage += msg => _logger.LogDebug("{Worker}: {Message}", WorkerName, msg);

        if (!_fanuc.Connect())
            throw new Exception(
                $"FOCAS connect to {settings.Address}:{settings.Port} failed (Fwlib32 loaded, Data* signals configured, robot console free?)");

        _logger.LogInformation("{Worker} initialized: {Address}:{Port}, {Read} read / {Write} write / {Axis} axis signals",
            WorkerName, settings.Address, settings.Port, _readSignals.Count, _writeSignals.Count, _axisSignals.Count);
        return Task.CompletedTask;
    }

    // ----- test seams (no robot needed) -----
    internal void CompileSignalsForTest() => CompileSignals(_config.Fanuc ?? new FanucSettings());

    internal int PendingWriteCount => _pendingWrites.Count;

    internal void FlushWritesForTest(Action<string, object> write)
    {
        // Same mode gate as FlushWrites(): a read-only session is a no-op.
        if (_pendingWrites.IsEmpty) return;
        // Mirrors FlushWrites' gate but without the one-time warning.
        if (!ShouldWriteToPlc)
        {
            _pendingWrites.Clear();
            return;
        }
        DrainWrites(write);
    }

    // ----- compilation: configured signals -> server signals + transport lists -----
    private void CompileSignals(FanucSettings settings)
    {
        // Recompiling on every connect starts from empty maps and drops old subscriptions, so
        // reconnects do not stack duplicate subscriptions or replay stale writes.
        _readSignals.Clear(); _writeSignals.Clear(); _axisSignals.Clear(); _pendingWrites.Clear();
        ClearStoreSubscriptions();

        var issues = new List<SignalIssue>();
        foreach (var sig in _config.Signals)
        {
            // The protocol address (raw tag name) selects the FANUC type.
            var nameKey = sig.ProtocolAddress?.Trim() ?? "";
            // Axis tags are checked first; they are registered as float outputs defaulting to 0
            // and never enter the read or write maps.
            if (FanucSignalName.TryParseAxis(nameKey, out var axisIdx))
            {
                _store.Register(sig.Name, "output", 0.0f, false);
                _axisSignals[axisIdx] = sig.Name;
                continue;
            }

            var wire = FanucSignalName.WireType(nameKey);
            if (wire is null)
            {
                _logger.LogWarning(
                    "{Worker}: signal {Name} ('{Tag}') has no recognized FANUC io tag (DataBi/Bo/Bl/Di/Do/Dl) — ignored",
                    WorkerName, sig.Name, sig.ProtocolAddress);
                issues.Add(new SignalIssue(sig.Name, SignalIssueReason.InvalidAddress, $"'{sig.ProtocolAddress}' is not a FANUC io tag"));
                continue;
            }

            // An explicit direction in the signal's Type overrides the type derived from the tag
            // name.
            var profileName = SignalDirection.HasDirection(sig.Type) ? sig.Type : wire;
            _store.Register(sig.Name, profileName, SignalValues.Default(profileName), false);

            var normalized = FanucSignalName.Normalize(nameKey);
            // Writable or input profiles go robot-ward: every store change is queued, and the
            // initial write is seeded with TryAdd so it cannot replace a value the subscription
            // has already queued.
            if (profileName.Contains("writable", StringComparison.OrdinalIgnoreCase) || SignalDirection.IsInput(profileName))
            {
                _writeSignals[sig.Name] = normalized; // server signal -> robot Data name
                StoreUnsubscribes.Add(_store.Subscribe(sig.Name, v => _pendingWrites[sig.Name] = v));
                if (_store.TryGetInitialWrite(sig.Name, out var initial) && initial is not null)
                    _pendingWrites.TryAdd(sig.Name, initial);
            }
            else
            {
                // Any profile without "bool" in its name is read from IntValues.
                _readSignals[normalized] = (sig.Name, profileName.Contains("bool", StringComparison.OrdinalIgnoreCase));
            }
        }

        AxisSignals.RegisterDefaults(_store, _config.Id, settings.AxisCount, _axisSignals);
        // Issues are published once, after every signal has been examined.
        SetSignalIssues(issues);
    }

    // ----- loop: pull robot data -> normalized values; drain pending writes -----
    protected override async Task ProcessAsync(CancellationToken ct)
    {
        var fanuc = _fanuc ?? throw new Exception($"{WorkerName}: instance not initialized");

        // Queued writes go out before this cycle's refresh.
        FlushWrites(fanuc);

        try
        {
            fanuc.UpdateSignals();
        }
        catch (Exception ex)
        {
            throw new Exception($"Fanuc signal refresh failed: {ex.Message}", ex);
        }

        var batch = new Dictionary<string, object>();
        // A wire name absent from its collection is skipped, so the store keeps that signal's
        // previous value.
        foreach (var (wireName, (signalName, isBool)) in _readSignals)
        {
            if (isBool)
            {
                if (fanuc.BoolValues.TryGetValue(wireName, out var b)) batch[signalName] = b;
            }
            else if (fanuc.IntValues.TryGetValue(wireName, out var i))
            {
                batch[signalName] = i;
            }
        }

        if (_axisSignals.Count > 0)
        {
            try
            {
                fanuc.UpdateAxis();
            }
            catch (Exception ex)
            {
                throw new Exception($"Fanuc axis refresh failed: {ex.Message}", ex);
            }
            var pos = fanuc.DrivesPos;
            if (pos is not null)
            {
                // pos.Length bounds how many mapped axes can receive a position.
                AxisSignals.Publish(batch, _axisSignals, pos.Length, i => pos[i]);
            }
        }

        if (batch.Count > 0)
            _store.SetMany(batch);

        // Floors the delay at 10 ms; an UpdateCycleMs of 0 still waits 10 ms between cycles.
        await Task.Delay(Math.Max(10, _config.UpdateCycleMs), ct);
    }

    private void FlushWrites(FanucCommunication fanuc)
    {
        if (_pendingWrites.IsEmpty) return;
        if (!ShouldWriteToPlc)
        {
            _pendingWrites.Clear();
            // Warns once per worker instance; the flag is never reset.
            if (!_writeGateWarned)
            {
                _writeGateWarned = true;
                _logger.LogWarning(
                    "{Worker}: dropping pending writes (AllowWebToPlc disabled or no write seat)",
                    WorkerName);
            }
            return;
        }
        DrainWrites((wire, value) =>
        {
            // Non-bool values pass through Convert.ToInt32, so 3.6 becomes 4; a value it cannot
            // convert throws out of FlushWrites and ProcessAsync.
            if (value is bool b) fanuc.BoolValues[wire] = b;
            else fanuc.IntValues[wire] = Convert.ToInt32(value);
        });
    }

    /// <summary>
    /// Drains the write queue through emit, stopping as soon as no write seat
    /// is held. Testable without a robot connection.
    /// </summary>
    private void DrainWrites(Action<string, object> emit)
    {
        // Keys are snapshotted, so writes queued during the drain wait for the next cycle;
        // TryRemove skips keys already taken, and names with no write mapping are simply
        // discarded.
        foreach (var name in _pendingWrites.Keys.ToArray())
        {
            // The seat is rechecked per entry; entries not yet reached stay queued.
            if (!HasWriteSeat) break; // last session closed: stop draining
            if (!_pendingWrites.TryRemove(name, out var value)) continue;
            if (_writeSignals.TryGetValue(name, out var wire))
                emit(wire, value);
        }
    }

    /// <summary>Releases the robot connection.</summary>
    protected override Task DisconnectAsync()
    {
        ClearStoreSubscriptions();
        _pendingWrites.Clear();
        if (_fanuc is not null)
        {
            // Errors from Disconnect are swallowed; clearing _fanuc makes ProcessAsync throw "not
            // initialized" until the next connect.
            try { _fanuc.Disconnect(); } catch { /* handle already freed */ }
            _fanuc = null;
        }
        return Task.CompletedTask;
    }
}

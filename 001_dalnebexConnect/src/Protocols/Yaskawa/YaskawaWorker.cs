/*
 * Connects to a Yaskawa controller through an SDK client, polls the configured signals each cycle
 * into a SignalStore, and sends web writes back to the controller. ConnectAsync disposes any old
 * client, checks the settings, and sorts the signals into a read list, a write map and an axis
 * map. It then opens a new client under a fresh generation. ProcessAsync runs ExchangeAsync, which
 * reads axes, status, I/O bytes and variables, publishes them under the generation lock, and then
 * flushes queued writes. Connect, reads and writes go through CallAsync, which runs one call at a
 * time and bumps the generation on any failure so that late results are dropped. Connect and
 * disconnect are serialized by _lifecycle.
 */
#nullable disable
using System.Collections.Concurrent;
using Microsoft.Extensions.Logging;
using dalnebex.Connect.Config;
using dalnebex.Connect.Core;
using dalnebex.Connect.Workers;

namespace dalnebex.Connect.Protocols.Yaskawa;

public sealed class YaskawaWorker : WorkerBase
{
    private readonly InterfaceConfig _config;
    private readonly SignalStore _store;
    private readonly Func<IYaskawaClient> _factory;
    private readonly IdentifiedWriter _writer;
    /// <summary>
    /// Allows one SDK call at a time; DrainAndDisposeAsync also waits on it before disposing the
    /// client.
    /// </summary>
    private readonly SemaphoreSlim _sdk = new(1, 1);
    private readonly SemaphoreSlim _lifecycle = new(1, 1);
    /// <summary>
    /// Guards every compare-then-change of _generation, the license-state write and publishing, so
    /// a stale exchange cannot publish after an invalidation.
    /// </summary>
    private readonly object _generationLock = new();
    private readonly List<(string Tag, YaskawaAddress Address)> _reads = [];
    private readonly Dictionary<string, YaskawaAddress> _writes = new(StringComparer.Ordinal);
    /// <summary>
    /// Zero-based axis index mapped to tag name; the index is the address number minus 1.
    /// </summary>
    private readonly Dictionary<int, string> _axes = [];
    /// <summary>
    /// Holds only the latest value per write tag, so several store updates between flushes collapse
    /// into one write.
    /// </summary>
    private readonly ConcurrentDictionary<string, object> _pending = new(StringComparer.Ordinal);
    /// <summary>
    /// Last known value of each I/O byte used for writes, refreshed from the controller before
    /// every group write.
    /// </summary>
    private readonly Dictionary<int, byte> _ioShadow = [];
    private string _licenseState = YaskawaLicenseStates.Missing;
    private IYaskawaClient _client;
    /// <summary>
    /// Bumped on connect, on dispose, and on any failed or timed-out call; an operation whose
    /// captured value differs is treated as stale.
    /// </summary>
    private long _generation;
    private string _axisError;
    private string _writeRejection;

    public override string WorkerName => "Yaskawa:" + _config.Id;
    protected override int ReconnectDelaySec => _config.ReconnectDelaySec;
    /// <summary>
    /// TimeoutMs plus one second, with TimeoutMs floored at 1: 3000 gives 4000 ms, and 0 gives 1001
    /// ms.
    /// </summary>
    protected override TimeSpan ConnectTimeout => TimeSpan.FromMilliseconds(Math.Max(1, Settings.TimeoutMs) + 1_000);
    /// <summary>
    /// Falls back to default settings so property reads never hit null; SettingsError still rejects
    /// a missing section.
    /// </summary>
    private YaskawaSettings Settings => _config.Yaskawa ?? new YaskawaSettings();

    public override object StatusDetails => new
    {
        Settings.Address,
        Settings.Port,
        ResolvedAxes = _axes.Count,
        AxisError = _axisError ?? Settings.AxisCalibrationError,
        LicenseState = _licenseState,
        WriteRejection = _writeRejection,
        Generation = Interlocked.Read(ref _generation)
    };

    public YaskawaWorker(InterfaceConfig config, SignalStore store, ILogger<YaskawaWorker> logger)
        : this(config, store, logger, () => new YaskawaClient())
    {
    }

    internal YaskawaWorker(InterfaceConfig config, SignalStore store, ILogger<YaskawaWorker> logger,
        Func<IYaskawaClient> factory) : base(logger)
    {
        _config = config;
        _store = store;
        _factory = factory;
        _writer = new IdentifiedWriter(store, "YaskawaWorker:" + config.Id);
    }

    /// <summary>
    /// Returns the first problem found, or null when connecting may proceed.
    /// </summary>
    private string SettingsError()
    {
        if (_config.Yaskawa == null)
            return "Settings.Yaskawa is required";
        if (string.IsNullOrWhiteSpace(Settings.Address))
            return "Yaskawa.Address must not be empty";
        if (Settings.Port < 1 || Settings.Port > 65535)
            return "Yaskawa.Port must be 1..65535";
        if (Settings.TimeoutMs <= 0)
            return "Yaskawa.TimeoutMs must be positive";
        return null;
    }

    private long InvalidateGeneration()
    {
        lock (_generationLock)
            return Interlocked.Increment(ref _generation);
    }

    /// <summary>
    /// Runs an SDK action on the thread pool for one generation. The semaphore is released inside
    /// the task, so a call that times out keeps blocking later calls and disposal until the SDK
    /// actually returns.
    /// </summary>
    private async Task<T> CallAsync<T>(Func<T> action, long generation, CancellationToken ct)
    {
        await _sdk.WaitAsync(ct);
        if (generation != Interlocked.Read(ref _generation) || ct.IsCancellationRequested)
        {
            _sdk.Release();
            throw new OperationCanceledException("stale Yaskawa SDK operation", ct);
        }
        var task = Task.Run(() =>
        {
            try
            {
                ct.ThrowIfCancellationRequested();
                if (generation != Interlocked.Read(ref _generation))
                    throw new OperationCanceledException("stale Yaskawa SDK operation", ct);
                return action();
            }
            finally
            {
                _sdk.Release();
            }
        }, CancellationToken.None);
        // Observes the exception of a task the caller may have abandoned after a timeout.
        _ = task.ContinueWith(t => _ = t.Exception, CancellationToken.None,
            TaskContinuationOptions.OnlyOnFaulted | TaskContinuationOptions.ExecuteSynchronously,
            TaskScheduler.Default);
        try
        {
            // On timeout this throws while the action keeps running in the background.
            var result = await task.WaitAsync(TimeSpan.FromMilliseconds(Settings.TimeoutMs), ct);
            ct.ThrowIfCancellationRequested();
            if (generation != Interlocked.Read(ref _generation))
                throw new OperationCanceledException("stale Yaskawa SDK operation", ct);
            return result;
        }
        catch
        {
            // A timeout, cancellation, stale result or SDK exception invalidates the generation,
            // but only if no one else already has. Results from this generation are then not
            // published.
            lock (_generationLock)
                if (_generation == generation)
                    Interlocked.Increment(ref _generation);
            throw;
        }
    }

    protected override async Task ConnectAsync(CancellationToken ct)
    {
        await _lifecycle.WaitAsync(ct);
        try
        {
            // Drains the previous client first, so a reconnect never keeps two clients alive.
            await DrainAndDisposeAsync();
            var error = SettingsError();
            if (error != null)
                throw new WorkerConfigurationException(error);
            ct.ThrowIfCancellationRequested();
            CompileSignals();
            // Everything captured under an older generation is discarded from here on.
            var generation = InvalidateGeneration();
            await CallAsync(() =>
            {
                // The factory runs on the pool thread while the SDK semaphore is held.
                _client = _factory();
                try
                {
                    _client.Connect(Settings);
                }
                finally
                {
                    // The license state is written under the generation lock.
                    var state = _client.LicenseState;
                    // The state is taken even when Connect throws, but it is kept only if this
                    // connection has not already been invalidated, for example by a timeout.
                    lock (_generationLock)
                        if (_generation == generation)
                            _licenseState = state;
                }

                return true;
            }, generation, ct);
        }
        finally
        {
            _lifecycle.Release();
        }
    }

    /// <summary>
    /// Each configured signal ends in exactly one place: the issue list, the axis map, the write
    /// map with a store subscription, or the read list.
    /// </summary>
    private void CompileSignals()
    {
        ClearStoreSubscriptions();
        _reads.Clear();
        _writes.Clear();
        _axes.Clear();
        _pending.Clear();
        _ioShadow.Clear();
        _axisError = Settings.AxisCalibrationError;
        _writeRejection = null;
        var issues = new List<SignalIssue>();
        foreach (var s in _config.Signals)
        {
            if (!YaskawaSignalName.TryParse(s.ProtocolAddress, out var address, out var ex))
            {
                issues.Add(new SignalIssue(s.Name, "Yaskawa-Adresse", ex));
                continue;
            }

            if (!address.TryResolveType(s.Type, out var canonical))
            {
                issues.Add(new SignalIssue(s.Name, "Typ-Vertrag",
                    $"{address.Normalized}: configured {address.WireType}, contract requires {canonical}"));
                continue;
            }

            // Axis numbers are one-based; a calibration error or a number above AxisCount rejects
            // the signal.
            if (address.Kind == YaskawaAddressKind.Axis && (_axisError != null || address.Number > Settings.AxisCount))
            {
                issues.Add(new SignalIssue(s.Name, "unresolved axis number", _axisError ?? "axis is outside AxisCount"));
                continue;
            }

            _store.Register(s.Name, canonical, SignalValues.Default(canonical));
            if (address.Kind == YaskawaAddressKind.Axis)
                _axes[address.Number - 1] = s.Name;
            else if (canonical.StartsWith(CodeKeys.Rw, StringComparison.OrdinalIgnoreCase))
            {
                _writes[s.Name] = address;
                var tag = s.Name;
                // The callback only queues the value or records a rejection; the SDK write happens
                // later on the worker task.
                StoreUnsubscribes.Add(_store.Subscribe(tag, value =>
                {
                    if (_config.AllowWebToPlc && HasWriteSeat)
                        _pending[tag] = value;
                    else
                        _writeRejection = "web writes are disabled";
                }));
                // TryAdd keeps any value the subscription has already queued, instead of
                // overwriting it with the initial one.
                if (_config.AllowWebToPlc && HasWriteSeat && _store.TryGetInitialWrite(tag, out var initial) && initial != null)
                    _pending.TryAdd(tag, initial);
            }
            else
                _reads.Add((s.Name, address));
        }
        // Axis defaults are registered only when no calibration error is known.
        if (_axisError == null)
            AxisSignals.RegisterDefaults(_store, _config.Id, Settings.AxisCount, _axes);
        SetSignalIssues(issues);
        SetBoundReadTags(_reads.Count + _axes.Count);
    }

    protected override async Task ProcessAsync(CancellationToken ct)
    {
        await ExchangeAsync(ct);
        // Waits at least 1 ms, even when UpdateCycleMs is zero or negative.
        await Task.Delay(Math.Max(1, _config.UpdateCycleMs), ct);
    }

    private async Task ExchangeAsync(CancellationToken ct)
    {
        // Captured once, so a reconnect or failure during this exchange suppresses its publish and
        // its writes.
        var generation = Interlocked.Read(ref _generation);
        var client = _client ?? throw new InvalidOperationException("SDK resources are not valid");
        var values = new Dictionary<string, object>(StringComparer.Ordinal);
        if (_axes.Count > 0)
        {
            var pulses = await CallAsync(client.ReadJointPulses, generation, ct);
            // Each joint's pulses are divided by that joint's PulsesPerDegree: 9000 pulses at 100
            // per degree publishes 90.0.
            AxisSignals.Publish(values, _axes, pulses.Length,
                index => (float)(pulses[index] / Settings.PulsesPerDegree[index]));
        }

        object status = null;
        var ioCache = new Dictionary<int, byte>();
        foreach (var (tag, address) in _reads)
        {
            switch (address.Kind)
            {
                case YaskawaAddressKind.Status:
                    // Status is read at most once per exchange, on the first Status tag.
                    status ??= await CallAsync(client.ReadStatus, generation, ct);
                    values[tag] = ((YaskawaStatus)status).Get(address.Status);
                    break;
                case YaskawaAddressKind.Io:
                {
                    // Several bit tags on one I/O byte share a single read per exchange.
                    if (!ioCache.TryGetValue(address.Number, out var b))
                    {
                        var io = await CallAsync(() => client.ReadIo(address.Number, 1), generation, ct);
                        if (io.Length != 1)
                            throw new IOException("Yaskawa I/O read length mismatch");
                        ioCache[address.Number] = b = io[0];
                    }
                    // Bit test: a byte of 0b0000_0100 with Bit 2 yields true.
                    values[tag] = (b & (1 << address.Bit)) != 0;
                    break;
                }
                case YaskawaAddressKind.Variable:
                {
                    var variable = address;
                    values[tag] = await CallAsync(() => client.ReadVariable(variable.VariableType, variable.Number), generation, ct);
                    break;
                }
            }
        }
        // Holding the same lock as InvalidateGeneration means an invalidated exchange can never
        // publish half-way.
        lock (_generationLock)
        {
            ct.ThrowIfCancellationRequested();
            if (generation != _generation)
                return;
            _writer.Publish(values);
            foreach (var tag in values.Keys)
                MarkTagValid(tag);
            if (values.Count > 0)
                ReportReadProgress();
        }
        // Writes go out after reads, under the generation captured at the start.
        await FlushWritesAsync(client, generation, ct);
    }

    // Pending writes become SDK calls on the worker task only, and only while
    // web writes are allowed and the write seat is held.
    private async Task FlushWritesAsync(IYaskawaClient client, long generation, CancellationToken ct)
    {
        var writes = new List<(YaskawaAddress, object)>();
        // Each key is removed as it is taken, so values that arrive during the flush wait for the
        // next cycle. A tag without a write address is dropped.
        foreach (var key in _pending.Keys.ToArray())
        {
            if (_pending.TryRemove(key, out var value) && _writes.TryGetValue(key, out var address))
                writes.Add((address, value));
        }
        // Writes that were drained are discarded, not requeued, when permission or the seat is
        // missing.
        if (!_config.AllowWebToPlc || !HasWriteSeat)
        {
            if (writes.Count > 0)
                _writeRejection = "web writes are disabled";
            return;
        }

        foreach (var pair in writes.Where(w => w.Item1.Kind == YaskawaAddressKind.Io)
                     .GroupBy(w => 2701 + (w.Item1.Number - 2701) / 2 * 2))
        {
            var firstByte = pair.Key;
            // Read-modify-write: bits not being written keep the controller's current values.
            byte[] current = await CallAsync(() => client.ReadIo(firstByte, 2), generation, ct);
            if (current.Length != 2)
                throw new IOException("Yaskawa I/O write read length mismatch");
            _ioShadow[firstByte] = current[0];
            _ioShadow[firstByte + 1] = current[1];
            foreach (var (address, value) in pair)
            {
                var mask = 1 << address.Bit;
                // Sets or clears one bit; several writes to the same byte add up before the pair
                // is sent.
                _ioShadow[address.Number] = (byte)(Convert.ToBoolean(value)
                    ? _ioShadow[address.Number] | mask
                    : _ioShadow[address.Number] & ~mask);
            }
            var payload = new[] { _ioShadow[firstByte], _ioShadow[firstByte + 1] };
            await CallAsync(() =>
            {
                // Seat and permission are re-checked at the call site.
                if (_config.AllowWebToPlc && HasWriteSeat)
                    client.WriteNetworkInput(checked((ushort)(firstByte - 2700)), payload);
                return true;
            }, generation, ct);
        }
        // Variable writes follow the I/O writes, one SDK call each.
        foreach (var (address, value) in writes.Where(w => w.Item1.Kind == YaskawaAddressKind.Variable))
            await CallAsync(() =>
            {
                if (_config.AllowWebToPlc && HasWriteSeat)
                    client.WriteVariable(address.VariableType, address.Number, value);
                return true;
            }, generation, ct);
    }

    private async Task DrainAndDisposeAsync()
    {
        // Bumping first makes in-flight and queued calls see a stale generation.
        InvalidateGeneration(); // Queued stale readings write nothing.
        ClearStoreSubscriptions();
        _pending.Clear();
        // No token here, so disposal waits even for a call that already timed out.
        await _sdk.WaitAsync(); // The final call has returned.
        try
        {
            var old = _client;
            _client = null;
            if (old != null)
                await Task.Run(old.Dispose);
        }
        finally
        {
            _sdk.Release();
        }
    }

    protected override async Task DisconnectAsync()
    {
        await _lifecycle.WaitAsync();
        try { await DrainAndDisposeAsync(); }
        finally { _lifecycle.Release(); }
    }

    internal void CompileSignalsForTest() => CompileSignals();
    internal Task ConnectForTest(CancellationToken ct = default) => ConnectAsync(ct);
    internal Task ExchangeForTest(CancellationToken ct = default) => ExchangeAsync(ct);
    internal Task DisconnectForTest() => DisconnectAsync();

    /// <summary>
    /// Stamps each stored value with this worker's identity, one Set call per entry.
    /// </summary>
    private sealed class IdentifiedWriter(SignalStore store, string identity)
    {
        public void Publish(IReadOnlyDictionary<string, object> batch)
        {
            foreach (var (name, value) in batch)
                store.Set(name, value, identity);
        }
    }
}

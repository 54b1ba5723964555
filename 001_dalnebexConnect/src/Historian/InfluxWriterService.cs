/*
 * Records live signal values into an InfluxDB historian. A hosted background loop runs one session
 * per configuration state: it checks the Historian license feature, snapshots and validates the
 * InfluxDB settings, resolves a project, pings the server, and subscribes to every recorded
 * signal. Accepted values pass through a SignalSampler into a bounded channel, and a single
 * consumer batches them, writes them as line protocol and periodically enqueues heartbeats.
 * License, config and signal-store events bump a generation counter and cancel the running
 * session, so the loop restarts with fresh settings. SignalSampler decides per signal whether a
 * value is worth writing, using minimum and maximum intervals and a percent deadband.
 */
using System.Globalization;
using System.Net.Http;
using System.Threading.Channels;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using dalnebex.Connect.Config;
using dalnebex.Connect.Core;
using dalnebex.Connect.Licensing;

namespace dalnebex.Connect.Historian;

public sealed class InfluxWriterService : BackgroundService
{
    private readonly LicenseService? _license;
    private readonly IInfluxHttpClient _influx;
    private readonly ConfigStore _configStore;
    private readonly SignalStore _signalStore;
    private readonly IConfiguration _configuration;
    private readonly IClock _clock;
    private readonly HistorianStatus _status;
    private readonly ILogger<InfluxWriterService> _logger;
    /// <summary>
    /// Serializes rebuilding and disposing subscriptions so the unsubscribe list below is never
    /// iterated and cleared from two places at once.
    /// </summary>
    private readonly SemaphoreSlim _subLock = new(1, 1);
    /// <summary>
    /// Holds the callbacks returned by SignalStore.Subscribe; invoking one removes that
    /// subscription.
    /// </summary>
    private readonly List<Action> _unsubscribe = new();
    /// <summary>
    /// Guards _sessionCancellation, which OnConfigurationChanged may cancel from any thread while
    /// ExecuteAsync swaps it.
    /// </summary>
    private readonly object _sessionLock = new();
    private CancellationTokenSource? _sessionCancellation;
    /// <summary>
    /// Survives across ConsumeAsync calls within one session, so samples already read from the
    /// channel are retried after a failed write instead of lost; reset to null at session start.
    /// </summary>
    private List<HistorianSample>? _pendingBatch;
    /// <summary>
    /// Incremented by every change event; ExecuteAsync compares it before and after publishing a
    /// session token to catch events that fired in between.
    /// </summary>
    private long _configurationGeneration;

    public InfluxWriterService(
        IInfluxHttpClient influx,
        ConfigStore configStore,
        SignalStore signalStore,
        IConfiguration configuration,
        IClock clock,
        HistorianStatus status,
        ILogger<InfluxWriterService> logger,
        LicenseService? license = null)
    {
        _license = license;
        _influx = influx;
        _configStore = configStore;
        _signalStore = signalStore;
        _configuration = configuration;
        _clock = clock;
        _status = status;
        _logger = logger;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // Handlers are attached before the first session so a change during startup still cancels
        // it; the outer finally detaches them.
        if (_license is not null) _license.StateChanged += OnConfigurationChanged;
        _configStore.ConfigChanged += OnConfigurationChanged;
        _signalStore.Cleared += OnConfigurationChanged;
        try
        {
            while (!stoppingToken.IsCancellationRequested)
            {
                // If an event fires after this read but before the token is published,
                // OnConfigurationChanged finds no source to cancel; the generation mismatch then
                // cancels the new session at once and the loop restarts.
                var generation = Interlocked.Read(ref _configurationGeneration);
                using var sessionToken = CancellationTokenSource.CreateLinkedTokenSource(stoppingToken);
                lock (_sessionLock) _sessionCancellation = sessionToken;
                if (generation != Interlocked.Read(ref _configurationGeneration)) sessionToken.Cancel();
                // Cancellation of the session token (config change or stop) is swallowed and the
                // loop repeats; on stop the while condition ends it.
                try { await RunConfigurationAsync(sessionToken.Token, stoppingToken); }
                catch (OperationCanceledException) when (sessionToken.IsCancellationRequested) { }
                catch (Exception ex)
                {
                    _status.RecordError(ex);
                    _logger.LogError(ex, "Influx-Writer-Session fehlgeschlagen");
                    // The one-second pause keeps a session that fails immediately from spinning in
                    // a tight restart loop.
                    try { await Task.Delay(TimeSpan.FromSeconds(1), stoppingToken); }
                    catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested) { }
                }
                finally
                {
                    // Clears the reference only if it is still this session's source, then the
                    // using disposes it.
                    lock (_sessionLock) if (ReferenceEquals(_sessionCancellation, sessionToken)) _sessionCancellation = null;
                }
            }
        }
        finally
        {
            if (_license is not null) _license.StateChanged -= OnConfigurationChanged;
            _configStore.ConfigChanged -= OnConfigurationChanged;
            _signalStore.Cleared -= OnConfigurationChanged;
            await DisposeSubscriptionsAsync();
        }
    }

    /// <summary>
    /// Each disabled branch parks on an infinite delay until the session token is cancelled, so the
    /// service idles until a change event or stop; the resulting OperationCanceledException is
    /// swallowed by ExecuteAsync.
    /// </summary>
    private async Task RunConfigurationAsync(CancellationToken sessionToken, CancellationToken stoppingToken)
    {
        if (!LicenseFeatureGate.IsImplemented(_license, LicenseFeature.Historian))
        {
            _status.SetDisabled("Historian License not active: " + LicenseFeatureGate.Message(LicenseFeature.Historian));
            await Task.Delay(Timeout.InfiniteTimeSpan, sessionToken);
            return;
        }
        // A copy, so later edits to the live config object cannot change limits in the middle of a
        // session.
        var config = SnapshotConfig(_configStore.Config.InfluxDb);
        if (config is null || !config.Enabled)
        {
            _status.SetDisabled("InfluxDB disabled");
            await Task.Delay(Timeout.InfiniteTimeSpan, sessionToken);
            return;
        }
        if (!TryValidate(config, out var validationError))
        {
            _status.SetDisabled(validationError);
            await Task.Delay(Timeout.InfiniteTimeSpan, sessionToken);
            return;
        }

        string project;
        try { project = HistorianProjectResolver.Resolve(config, _configuration, _logger); }
        catch (ArgumentException ex)
        {
            _status.SetDisabled(ex.Message);
            await Task.Delay(Timeout.InfiniteTimeSpan, sessionToken);
            return;
        }
        _status.SetEnabled(BucketResolver.Raw(project));
        // A new sampler per session, so interval and deadband state starts fresh after every
        // configuration change.
        var sampler = new SignalSampler(config.FloatDeadbandPercent, TimeSpan.FromMilliseconds(config.MinIntervalMs), TimeSpan.FromMilliseconds(config.MaxIntervalMs), _clock);
        // DropOldest discards the oldest queued sample when full and reports it through the
        // callback below, so producers never block. Only one consumer reads at a time, but
        // subscription callbacks and heartbeats write concurrently.
        var channelOptions = new BoundedChannelOptions(config.ChannelCapacity)
        {
            FullMode = BoundedChannelFullMode.DropOldest,
            SingleReader = true,
            SingleWriter = false,
            AllowSynchronousContinuations = false
        };
        var channel = Channel.CreateBounded<HistorianSample>(channelOptions, _ =>
        {
            _status.IncrementDropped();
            _status.RefreshDroppedCount();
        });
        // After a write failure the loop pings again but does not resubscribe, so values keep
        // queuing in the channel during the backoff.
        var subscribed = false;
        _pendingBatch = null;
        var backoff = TimeSpan.FromSeconds(1);
        try
        {
            while (!sessionToken.IsCancellationRequested)
            {
                try
                {
                    await _influx.PingAsync(config, project, sessionToken);
                    _status.SetConnected();
                    // A successful ping resets the backoff, so only consecutive failures lengthen
                    // it.
                    backoff = TimeSpan.FromSeconds(1);
                    if (!subscribed)
                    {
                        await RebuildSubscriptionsAsync(config, sampler, channel.Writer, writeInitialSnapshot: true, sessionToken);
                        subscribed = true;
                    }
                    await ConsumeAsync(channel.Reader, channel.Writer, sampler, config, project, sessionToken);
                }
                catch (OperationCanceledException) when (sessionToken.IsCancellationRequested)
                {
                    break;
                }
                catch (Exception ex)
                {
                    _status.RecordError(ex);
                    _logger.LogWarning(ex, "InfluxDB-Write fehlgeschlagen; erneuter Versuch in {BackoffSeconds}s", backoff.TotalSeconds);
                    await Task.Delay(backoff, sessionToken);
                    // Doubling capped at 60 seconds gives 1, 2, 4, 8, 16, 32, 60, 60 and so on.
                    backoff = TimeSpan.FromSeconds(Math.Min(60, backoff.TotalSeconds * 2));
                }
            }
        }
        finally
        {
            // Unsubscribing first stops new samples, completing the writer makes TryRead end at
            // the tail, and the drain then gets at most two seconds.
            await DisposeSubscriptionsAsync();
            channel.Writer.TryComplete();
            // If stop is already requested, linking to it would cancel the drain immediately, so
            // only the two-second timeout applies; otherwise a stop arriving during the drain also
            // aborts it.
            using var drain = CancellationTokenSource.CreateLinkedTokenSource(stoppingToken.IsCancellationRequested ? CancellationToken.None : stoppingToken);
            drain.CancelAfter(TimeSpan.FromSeconds(2));
            try { await FlushRemainingAsync(channel.Reader, config, project, drain.Token); }
            catch (Exception ex) when (ex is OperationCanceledException or HttpRequestException) { _logger.LogWarning("InfluxDB-Endabfluss fehlgeschlagen: {Message}", ex.Message); }
        }
    }

    /// <summary>
    /// Each pass prefers, in order: flushing a full batch, enqueuing heartbeats, flushing a partial
    /// batch whose interval elapsed, and otherwise waiting for data or the nearer deadline.
    /// </summary>
    private async Task ConsumeAsync(ChannelReader<HistorianSample> reader, ChannelWriter<HistorianSample> writer, SignalSampler sampler, InfluxDbConfig config, string project, CancellationToken ct)
    {
        var batch = _pendingBatch ??= new List<HistorianSample>(config.BatchSize);
        var flushInterval = TimeSpan.FromMilliseconds(config.FlushIntervalMs);
        // Half of MaxIntervalMs clamped to 10–1000 ms: 5000 gives 1000, 300 gives 150, 10 gives
        // 10.
        var heartbeatInterval = TimeSpan.FromMilliseconds(Math.Max(10, Math.Min(config.MaxIntervalMs / 2, 1000)));
        var flushDue = DateTimeOffset.UtcNow + flushInterval;
        var heartbeatDue = DateTimeOffset.UtcNow + heartbeatInterval;
        while (!ct.IsCancellationRequested)
        {
            while (batch.Count < config.BatchSize && reader.TryRead(out var sample)) batch.Add(sample);
            if (batch.Count >= config.BatchSize)
            {
                await FlushBatchAsync(batch, config, project, ct);
                // Cleared only after a successful write; if FlushBatchAsync throws, the samples
                // stay in _pendingBatch for the next attempt.
                batch.Clear();
                flushDue = DateTimeOffset.UtcNow + flushInterval;
                continue;
            }
            var now = DateTimeOffset.UtcNow;
            if (now >= heartbeatDue)
            {
                // Heartbeats go through the sampler, so they only produce samples for signals
                // whose max interval has elapsed or whose value changed, keeping unchanged series
                // alive.
                EnqueueHeartbeats(sampler, writer);
                heartbeatDue = now + heartbeatInterval;
                continue;
            }
            if (batch.Count > 0 && now >= flushDue)
            {
                await FlushBatchAsync(batch, config, project, ct);
                batch.Clear();
                flushDue = now + flushInterval;
                continue;
            }
            var waitUntil = heartbeatDue;
            // The flush deadline only matters when something is buffered; otherwise the wait runs
            // to the next heartbeat.
            if (batch.Count > 0 && flushDue < waitUntil) waitUntil = flushDue;
            var wait = waitUntil - now;
            if (wait < TimeSpan.Zero) wait = TimeSpan.Zero;
            // Wakes early when data arrives; WhenAny does not throw on cancellation, so the loop
            // condition handles it.
            await Task.WhenAny(reader.WaitToReadAsync(ct).AsTask(), Task.Delay(wait, ct));
        }
    }

    /// <summary>
    /// Drops old subscriptions, clears recorded flags and sampler state, then subscribes to each
    /// distinct recorded name; duplicates keep the first entry in interface-then-topic order.
    /// </summary>
    private async Task RebuildSubscriptionsAsync(InfluxDbConfig config, SignalSampler sampler, ChannelWriter<HistorianSample> writer, bool writeInitialSnapshot, CancellationToken ct)
    {
        await _subLock.WaitAsync(ct);
        try
        {
            foreach (var unsubscribe in _unsubscribe) unsubscribe();
            _unsubscribe.Clear();
            foreach (var name in _signalStore.GetRecordedSignalNames()) _signalStore.SetRecorded(name, false);
            sampler.Clear();
            var signals = EnumerateSignals(_configStore.Config)
                .Where(signal => signal.Record && !string.IsNullOrWhiteSpace(signal.Name))
                .GroupBy(signal => signal.Name, StringComparer.Ordinal)
                .Select(group => group.First())
                .ToArray();
            if (signals.Length > 5000) _logger.LogWarning("Influxdb recording signals: {Count} signals requested, only the configured limit will be used", signals.Length);
            foreach (var signal in signals)
            {
                _signalStore.SetRecorded(signal.Name, true);
                var name = signal.Name;
                // The callback captures this signal's name and configured type and runs on
                // whatever thread the signal store raises it.
                _unsubscribe.Add(_signalStore.Subscribe(name, value => TryEnqueue(name, signal.Type, value, sampler, writer)));
                if (writeInitialSnapshot)
                {
                    // Pushing the current value at once starts the series without waiting for the
                    // next change.
                    var current = _signalStore.Get(name);
                    if (current is not null) TryEnqueue(name, signal.Type, current, sampler, writer);
                }
            }
        }
        finally { _subLock.Release(); }
    }

    private async Task DisposeSubscriptionsAsync()
    {
        await _subLock.WaitAsync();
        try
        {
            foreach (var unsubscribe in _unsubscribe) unsubscribe();
            _unsubscribe.Clear();
            // Recorded flags are cleared here only when the Historian license is inactive.
            if (!LicenseFeatureGate.IsImplemented(_license, LicenseFeature.Historian))
                foreach (var name in _signalStore.GetRecordedSignalNames()) _signalStore.SetRecorded(name, false);
        }
        finally { _subLock.Release(); }
    }

    private void EnqueueHeartbeats(SignalSampler sampler, ChannelWriter<HistorianSample> writer)
    {
        foreach (var name in _signalStore.GetRecordedSignalNames())
        {
            var value = _signalStore.Get(name);
            // The store's type is used here; an unknown type becomes an empty string, so
            // SignalType falls back to the runtime value type.
            if (value is not null) TryEnqueue(name, _signalStore.GetType(name) ?? string.Empty, value, sampler, writer);
        }
    }

    private void TryEnqueue(string name, string configuredType, object value, SignalSampler sampler, ChannelWriter<HistorianSample> writer)
    {
        // Checked per value, so losing the license stops enqueuing even before the session
        // restarts.
        if (!LicenseFeatureGate.IsImplemented(_license, LicenseFeature.Historian)) return;
        if (!sampler.ShouldWrite(name, value)) return;
        try
        {
            var number = Convert.ToDouble(value, CultureInfo.InvariantCulture);
            // The TryWrite result is not checked; with DropOldest it only fails once the writer is
            // completed.
            writer.TryWrite(new HistorianSample(name, SignalType(configuredType, value), number, _clock.UtcNow));
        }
        catch (Exception ex) when (ex is FormatException or InvalidCastException or OverflowException)
        {
            _logger.LogWarning("Signal {Signal} ({Type}) kann nicht nach InfluxDB geschrieben werden", name, value.GetType().Name);
        }
    }

    /// <summary>
    /// Full batches go out as they fill, then the remainder: BatchSize 500 with 1200 queued yields
    /// writes of 500, 500 and 200.
    /// </summary>
    private async Task FlushRemainingAsync(ChannelReader<HistorianSample> reader, InfluxDbConfig config, string project, CancellationToken ct)
    {
        var batch = new List<HistorianSample>(config.BatchSize);
        while (reader.TryRead(out var sample))
        {
            batch.Add(sample);
            if (batch.Count >= config.BatchSize)
            {
                await FlushBatchAsync(batch, config, project, ct);
                batch.Clear();
            }
        }
        if (batch.Count > 0) await FlushBatchAsync(batch, config, project, ct);
    }

    private async Task FlushBatchAsync(IReadOnlyList<HistorianSample> batch, InfluxDbConfig config, string project, CancellationToken ct)
    {
        // Without the license this returns without writing, and the caller clears the batch as if
        // it had been sent.
        if (!LicenseFeatureGate.IsImplemented(_license, LicenseFeature.Historian)) return;
        ct.ThrowIfCancellationRequested();
        await _influx.WriteLineProtocolAsync(HistorianLineProtocol.Format(batch, project), config, project, ct);
        // Recorded only after the write returns; a throwing write leaves the status untouched.
        _status.RecordWrite(_clock.UtcNow);
    }

    private void OnConfigurationChanged()
    {
        // Incrementing before cancelling pairs with the generation check in ExecuteAsync, so a
        // change is never missed even when no session token is published yet.
        Interlocked.Increment(ref _configurationGeneration);
        lock (_sessionLock)
        {
            _sessionCancellation?.Cancel();
        }
    }

    private static IEnumerable<SignalConfig> EnumerateSignals(ConnectConfig config)
        => config.Interfaces.SelectMany(iface => iface.Signals.Concat(iface.Topics.SelectMany(topic => topic.Signals)));

    private static string SignalType(string configuredType, object value)
    {
        // Configured type wins over the runtime type and is a case-insensitive substring match:
        // "Boolean" gives bool, "UInt16" gives integer, "float" gives number.
        if (configuredType.Contains("bool", StringComparison.OrdinalIgnoreCase) || value is bool) return "bool";
        if (configuredType.Contains("int", StringComparison.OrdinalIgnoreCase) || value is sbyte or byte or short or ushort or int or uint or long or ulong) return "integer";
        return "number";
    }

    private static bool TryValidate(InfluxDbConfig config, out string reason)
    {
        // Only absolute http or https URLs pass; an organization is required and all limits must
        // be positive except MinIntervalMs, which may be zero.
        if (!Uri.TryCreate(config.Url, UriKind.Absolute, out var uri) || uri.Scheme is not ("http" or "https"))
        {
            reason = "invalid InfluxDB URL";
            return false;
        }
        if (string.IsNullOrWhiteSpace(config.Org)) { reason = "missing InfluxDB organization"; return false; }
        if (config.ChannelCapacity <= 0 || config.BatchSize <= 0 || config.FlushIntervalMs <= 0 || config.MinIntervalMs < 0 || config.MaxIntervalMs <= 0)
        {
            reason = "invalid Influx sampling limits";
            return false;
        }
        reason = string.Empty;
        return true;
    }

    private static InfluxDbConfig? SnapshotConfig(InfluxDbConfig? source) => source is null ? null : new InfluxDbConfig
    {
        Enabled = source.Enabled,
        Url = source.Url,
        Token = source.Token,
        Org = source.Org,
        Project = source.Project,
        ChannelCapacity = source.ChannelCapacity,
        BatchSize = source.BatchSize,
        FlushIntervalMs = source.FlushIntervalMs,
        FloatDeadbandPercent = source.FloatDeadbandPercent,
        MinIntervalMs = source.MinIntervalMs,
        MaxIntervalMs = source.MaxIntervalMs
    };
}

/// <summary>
/// Wall-clock IClock used outside tests.
/// </summary>
public sealed class SystemClock : IClock
{
    public DateTimeOffset UtcNow => DateTimeOffset.UtcNow;
}

/// <summary>
/// Keeps per-signal state in a concurrent map plus a per-entry lock, because subscription callbacks
/// and heartbeats call ShouldWrite from different threads.
/// </summary>
public sealed class SignalSampler
{
    private readonly double _deadbandPercent;
    private readonly TimeSpan _minInterval;
    private readonly TimeSpan _maxInterval;
    private readonly IClock _clock;
    private readonly System.Collections.Concurrent.ConcurrentDictionary<string, SampleState> _states = new(StringComparer.Ordinal);

    public SignalSampler(double deadbandPercent, TimeSpan minInterval, TimeSpan maxInterval, IClock clock)
    {
        // Negative deadband and minimum clamp to zero; a non-positive maximum becomes 1 ms.
        _deadbandPercent = Math.Max(0, deadbandPercent);
        _minInterval = minInterval < TimeSpan.Zero ? TimeSpan.Zero : minInterval;
        _maxInterval = maxInterval <= TimeSpan.Zero ? TimeSpan.FromMilliseconds(1) : maxInterval;
        _clock = clock;
    }

    public bool ShouldWrite(string name, object value) => ShouldWrite(name, value, _clock.UtcNow);

    /// <summary>
    /// The first value is always accepted; an elapsed max interval forces a write even if
    /// unchanged; below the min interval even a change is rejected. With min 100 ms, max 5000 ms
    /// and 1% deadband, last 50.0 at t=0: 50.3 at 200 ms is rejected (0.3 ≤ 0.5), 51 at 300 ms is
    /// accepted, then anything at 5300 ms or later is forced.
    /// </summary>
    public bool ShouldWrite(string name, object value, DateTimeOffset now)
    {
        var state = _states.GetOrAdd(name, _ => new SampleState());
        lock (state.Sync)
        {
            if (!state.HasValue) return Accept(state, value, now);
            var elapsed = now - state.LastWrite;
            if (elapsed >= _maxInterval) return Accept(state, value, now);
            if (elapsed < _minInterval) return false;
            if (!HasMeaningfulChange(state.LastValue, value)) return false;
            return Accept(state, value, now);
        }
    }

    public void Clear() => _states.Clear();

    private bool HasMeaningfulChange(object? previous, object current)
    {
        if (previous is null) return true;
        // Booleans and integers compare exactly with Equals, so a boxed int 1 and long 1 count as
        // a change because their types differ.
        if (previous is bool || current is bool || IsIntegral(previous) || IsIntegral(current)) return !Equals(previous, current);
        if (TryDouble(previous, out var previousNumber) && TryDouble(current, out var currentNumber))
        {
            if (double.IsNaN(previousNumber) || double.IsNaN(currentNumber)) return !(double.IsNaN(previousNumber) && double.IsNaN(currentNumber));
            // The tolerance is relative to the previous value, so from 0 any nonzero change is
            // written. Two NaNs count as unchanged, while NaN versus a number counts as a change.
            var tolerance = Math.Abs(previousNumber) * (_deadbandPercent / 100);
            return Math.Abs(currentNumber - previousNumber) > tolerance;
        }
        // Non-numeric values such as strings are written only when they differ by Equals.
        return !Equals(previous, current);
    }

    private static bool Accept(SampleState state, object value, DateTimeOffset now)
    {
        state.HasValue = true;
        state.LastValue = value;
        state.LastWrite = now;
        return true;
    }

    private static bool TryDouble(object value, out double number)
    {
        try { number = Convert.ToDouble(value, CultureInfo.InvariantCulture); return true; }
        catch (Exception) when (value is not null) { number = 0; return false; }
    }

    /// <summary>
    /// Matches the eight integer type codes from SByte to UInt64, excluding Char and Decimal.
    /// </summary>
    private static bool IsIntegral(object value)
        => Type.GetTypeCode(value.GetType()) is >= TypeCode.SByte and <= TypeCode.UInt64;

    /// <summary>
    /// Mutable fields are read and written only while holding Sync.
    /// </summary>
    private sealed class SampleState
    {
        public bool HasValue;
        public object? LastValue;
        public DateTimeOffset LastWrite;
        public readonly object Sync = new();
    }
}

using System;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using dalnebex.Connect.Workers;

namespace dalnebex.Connect.Core;

/// <summary>
/// Broadcasts a <c>config</c> message to every connected Streaming client whenever the shared
/// <see cref="ConfigStore"/> applies a change.
///
/// <para>Understands two kinds of config:</para>
/// <list type="bullet">
/// <item><c>viewer</c> — viewer preferences. Debounced: changes arrive in bursts, so one
/// message is sent per burst.</item>
/// <item><c>settings</c> — install settings. Revision-stamped and sent immediately, in order,
/// without waiting behind a viewer burst.</item>
/// </list>
/// </summary>
public sealed class ConfigChangeNotifier : BackgroundService
{
    /// <summary>Default trailing-edge debounce window for config broadcasts.</summary>
    internal static readonly TimeSpan DefaultDebounce = TimeSpan.FromMilliseconds(250);

    /// <summary>Default upper bound on total added latency under a config-write storm.</summary>
    internal static readonly TimeSpan DefaultMaxWait = TimeSpan.FromMilliseconds(750);

    /// <summary>
    /// Default upper bound on each bridge call: one second above the bridge's own broadcast
    /// timeout (<see cref="WebViewerBridge.BroadcastSendTimeout"/>), so a call that can no longer
    /// return does not park the send loop forever.
    /// </summary>
    internal static readonly TimeSpan DefaultSendTimeout =
        WebViewerBridge.BroadcastSendTimeout + TimeSpan.FromSeconds(1);

    /// <summary>
    /// One <c>settings</c> broadcast. Carries the revision and the payload together, so both
    /// are stamped at the same moment.
    /// </summary>
    public sealed record SettingsMessage(
        [property: JsonPropertyName("type")] string Type,
        [property: JsonPropertyName("settingsRevision")] long SettingsRevision,
        [property: JsonPropertyName("performance")] string Performance);

    /// <summary>
    /// Unbounded, so a settings write is never dropped and every revision reaches the send loop.
    /// </summary>
    private readonly Channel<SettingsMessage> _settings = Channel.CreateUnbounded<SettingsMessage>();
    private Func<SettingsMessage, CancellationToken, Task> _sendSettings;

    /// <summary>
    /// Install-settings revision. Seeded from the wall clock and advanced monotonically per
    /// broadcast.
    /// </summary>
    private long _settingsRevision;

    private readonly ConfigStore _store;
    private readonly Func<ConfigMessage, CancellationToken, Task> _send;
    private readonly ILogger<ConfigChangeNotifier> _logger;
    private readonly TimeProvider _time;
    private readonly Channel<bool> _signal;
    private readonly object _burstGate;
    private DateTimeOffset? _burstFirst;
    private DateTimeOffset _burstLast;

    private void OnSettingsChanged()
    {
        // The revision climbs by at least one per broadcast and never falls behind the
        // wall clock, so a restarted process stamps above anything it stamped before.
        // The payload is captured together with the revision.
        lock (_burstGate)
        {
            // Example: with the previous revision at 5,000,001 and a clock reading of 5,000 ms
            // (scaled to 5,000,000), the next revision is 5,000,002. A reading of 5,001 ms would
            // jump it to 5,001,000.
            _settingsRevision = Math.Max(
                _settingsRevision + 1,
                DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() * 1000);

            // Written inside the lock, so messages enter the channel in revision order and are
            // sent in that order.
            _settings.Writer.TryWrite(new SettingsMessage(
                ConfigApplier.TypeSettings, _settingsRevision, _store.Config.Performance.ToString()));
        }
    }

    /// <summary>
    /// Sends install-settings updates immediately, in order, with no coalescing.
    /// </summary>
    private async Task SendSettingsAsync(CancellationToken ct)
    {
        try
        {
            await foreach (SettingsMessage message in _settings.Reader.ReadAllAsync(ct))
            {
                try
                {
                    if (_sendSettings is not null)
                    {
                        // A send that outlasts SendTimeout throws TimeoutException, which is
                        // logged below. The loop then takes the next message, so one stuck send
                        // does not hold back later revisions.
                        await _sendSettings(message, ct).WaitAsync(SendTimeout, _time, ct);
                    }
                }
                catch (OperationCanceledException)
                {
                    // Rethrown so cancellation reaches the outer handler and ends the loop,
                    // instead of being logged as a failed send.
                    throw;
                }
                catch (Exception ex)
                {
                    _logger.LogWarning(ex, "Settings broadcast failed");
                }
            }
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // Shutdown.
        }
    }

    /// <param name="debounce">Trailing-edge settle window after the last write of a burst.</param>
    /// <param name="maxWait">Upper bound on added latency — first write plus this caps the send.</param>
    /// <param name="time">Clock seam for tests; null uses <see cref="TimeProvider.System"/>.</param>
    /// <param name="sendTimeout">Per-send cap; defaults to <see cref="DefaultSendTimeout"/>.</param>
    /// <param name="sendSettings">
    /// Bridge call for <c>settings</c> broadcasts. When null, a settings write still claims its
    /// revision but nothing is sent.
    /// </param>
    internal ConfigChangeNotifier(
        ConfigStore store,
        Func<ConfigMessage, CancellationToken, Task> send,
        ILogger<ConfigChangeNotifier> logger,
        TimeSpan debounce,
        TimeSpan maxWait,
        TimeProvider time = null,
        TimeSpan? sendTimeout = null,
        Func<SettingsMessage, CancellationToken, Task> sendSettings = null)
    {
        _store = store;
        _sendSettings = sendSettings;
        // Scaled by 1000, so up to 1000 broadcasts per millisecond fit before the counter runs
        // ahead of the clock. A 2,000 ms reading seeds 2,000,000.
        _settingsRevision = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() * 1000;
        _store.SettingsChanged += OnSettingsChanged;
        _send = send;
        _logger = logger;
        _time = time ?? TimeProvider.System;
        Debounce = debounce;
        MaxWait = maxWait;
        SendTimeout = sendTimeout ?? DefaultSendTimeout;

        // One slot, and DropWrite: a full slot already guarantees the loop wakes, and
        // whatever the loop folds in next is read from the store at that moment — so a
        // dropped signal loses nothing.
        _signal = Channel.CreateBounded<bool>(new BoundedChannelOptions(1)
        {
            FullMode = BoundedChannelFullMode.DropWrite,
        });

        _burstGate = new object();
        _store.ConfigChanged += OnConfigChanged;
    }

    /// <summary>The store's instance identifier, stamped on every config message.</summary>
    public string Instance => _store.Instance;

    /// <summary>Trailing-edge settle window after the last write of a burst.</summary>
    public TimeSpan Debounce { get; }

    /// <summary>Upper bound on added latency under a storm (first write + this caps the send).</summary>
    public TimeSpan MaxWait { get; }

    /// <summary>Per-send cap on each bridge call; see <see cref="DefaultSendTimeout"/>.</summary>
    public TimeSpan SendTimeout { get; }

    /// <summary>Current store revision.</summary>
    public long Revision => _store.Revision;

    private void OnConfigChanged()
    {
        DateTimeOffset now = _time.GetUtcNow();

        lock (_burstGate)
        {
            // Only a burst's first write sets its start. Later writes move just the trailing edge,
            // so MaxWait counts from the first write.
            DateTimeOffset first = _burstFirst ?? now;
            if (_burstFirst is null)
            {
                _burstFirst = first;
            }

            _burstLast = now;
        }

        _signal.Writer.TryWrite(true);
    }

    /// <summary>
    /// Deadline at which the current burst must be sent: the trailing edge
    /// (last write + debounce) capped by the leading bound (first write + maxWait).
    /// Null when no burst is pending.
    /// </summary>
    private DateTimeOffset? BurstDeadline()
    {
        lock (_burstGate)
        {
            if (_burstFirst is not { } first)
            {
                return null;
            }

            DateTimeOffset trailing = _burstLast + Debounce;
            DateTimeOffset leading = first + MaxWait;
            // Example: first write at 0 ms, last at 600 ms, debounce 250 and maxWait 750 give
            // trailing 850 and leading 750, so the burst goes out at 750 ms.
            return trailing < leading ? trailing : leading;
        }
    }

    /// <summary>
    /// Two independent loops, so a settings message never waits behind a viewer burst's debounce.
    /// </summary>
    protected override Task ExecuteAsync(CancellationToken stoppingToken) =>
        Task.WhenAll(SendConfigAsync(stoppingToken), SendSettingsAsync(stoppingToken));

    private async Task SendConfigAsync(CancellationToken stoppingToken)
    {
        try
        {
            while (await _signal.Reader.WaitToReadAsync(stoppingToken).ConfigureAwait(false))
            {
                // Consumes the wake-up, so the next WaitToReadAsync blocks until a fresh write
                // arrives.
                _signal.Reader.TryRead(out _);

                // Wait out the burst: every shortfall against the current deadline just
                // goes back to sleep, so a write that lands mid-wait extends the burst.
                while (BurstDeadline() is { } deadline)
                {
                    TimeSpan remaining = deadline - _time.GetUtcNow();
                    if (remaining <= TimeSpan.Zero)
                    {
                        break;
                    }

                    await Task.Delay(remaining, _time, stoppingToken).ConfigureAwait(false);
                }

                lock (_burstGate)
                {
                    // A write that lands after the signal was read but before the burst was
                    // cleared leaves a signal with nothing pending. That write already went out
                    // with the previous send.
                    if (_burstFirst is null)
                    {
                        continue;
                    }

                    // Cleared before sending, so a write during the send opens a new burst and
                    // triggers another send.
                    _burstFirst = null;
                }

                // Revision is read at send time, so the message covers every write folded into
                // this burst.
                try
                {
                    // Capped: a parked bridge call here would hold the burst and every viewer's
                    // config behind it.
                    await _send(new ConfigMessage { Instance = Instance, Revision = Revision }, stoppingToken)
                        .WaitAsync(SendTimeout, _time, stoppingToken)
                        .ConfigureAwait(false);
                }
                catch (TimeoutException)
                {
                    _logger.LogWarning("Config broadcast exceeded {Seconds}s; a later change resends", SendTimeout);
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    // No clients, bridge restarting — the next change resends.
                    _logger.LogDebug(ex, "Config broadcast send failed");
                }
            }
        }
        catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
        {
            // Shutdown.
        }
    }

    public override void Dispose()
    {
        _store.ConfigChanged -= OnConfigChanged;
        _store.SettingsChanged -= OnSettingsChanged;
        base.Dispose();
    }
}

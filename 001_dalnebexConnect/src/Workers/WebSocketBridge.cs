/*
 * Serves viewer WebSockets. Each connection gets a Client stored under a running id, and its text
 * messages are read until close and dispatched to init/import, subscribe, data writes, initial
 * values, clock and the request handlers. A background loop ticks every 10 ms; whenever the
 * store's version or admitted count has changed, it sends each client the snapshot values that
 * differ from what that client is recorded as holding. Each Client guards its known values and
 * subscription set with a lock, and serializes its own sends with a semaphore, so answers,
 * publishes and broadcasts to one socket never overlap.
 */
using System.Collections.Concurrent;
using System.Net.WebSockets;
using System.Text;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using dalnebex.Connect.Core;

namespace dalnebex.Connect.Workers;

/// <summary>
/// The viewer signal socket (<see cref="Api.ConnectPaths.WebSocket"/>, dalnebex.WEB protocol, <see cref="WsProtocol"/>):
/// answers <c>init</c>/<c>import</c> with the signal catalogue and values, takes <c>subscribe</c> and viewer
/// <c>data</c> writes (stored with origin <see cref="ViewerOriginPrefix"/> + session), answers <c>clock</c>, and
/// publishes changed store values to every client that did not write them itself.
/// </summary>
public sealed partial class WebSocketBridge : BackgroundService
{
    /// <summary>Origin prefix of store writes made by a viewer session.</summary>
    public const string ViewerOriginPrefix = "viewer:";

    /// <summary>
    /// Longer session ids are cut to 128 characters. An incoming message above 4 MiB (4,194,304
    /// bytes) closes the socket with MessageTooBig.
    /// </summary>
    private const int MaxSessionIdLength = 128;
    private const int MaxFrameBytes = 4 * 1024 * 1024;
    /// <summary>
    /// 10 ms allows at most 100 publish passes per second.
    /// </summary>
    private static readonly TimeSpan PublishInterval = TimeSpan.FromMilliseconds(10);

    private readonly SignalStore _store;
    private readonly ILogger<WebSocketBridge> _logger;
    /// <summary>
    /// Keyed by connection id, not by session: several sockets of one session each get their own
    /// entry.
    /// </summary>
    private readonly ConcurrentDictionary<long, Client> _clients = new();
    private long _nextClientId;

    public WebSocketBridge(SignalStore store, ILogger<WebSocketBridge> logger, ConfigStore? config = null,
        Licensing.LicenseService? license = null, WorkerManager? workers = null, Api.DiscoveryResultCache? discovery = null)
    {
        _store = store;
        _logger = logger;
        _config = config;
        _license = license;
        _workers = workers;
        _discovery = discovery;
    }

    public int ClientCount => _clients.Count;

    /// <summary>A viewer session id as used for origins and lease owners: trimmed, printable, capped; null when empty.</summary>
    public static string? NormalizeSessionId(string? sessionId)
    {
        if (string.IsNullOrWhiteSpace(sessionId)) return null;
        // Keeps only characters 0x21 to 0x7E, so spaces, control and non-ASCII characters are
        // removed. For example, " a b\t" becomes "ab", and "é" alone becomes empty and so null.
        var text = new string(sessionId.Trim().Where(c => c > ' ' && c < 0x7f).ToArray());
        if (text.Length > MaxSessionIdLength) text = text[..MaxSessionIdLength];
        return text.Length == 0 ? null : text;
    }

    /// <summary>The normalized session ids of the connected viewers.</summary>
    public IReadOnlyCollection<string> ConnectedSessionIds()
        => _clients.Values.Select(c => c.SessionId).OfType<string>().Distinct(StringComparer.Ordinal).ToList();

    /// <summary>Tells every viewer that the active model changed (file name, URL, revision).</summary>
    public Task NotifyModelChangedAsync(ModelDescriptor descriptor, CancellationToken ct)
        => BroadcastAsync(new WsMessage
        {
            Type = "model.changed",
            Model = descriptor.Name,
            ModelUrl = descriptor.Url,
            Revision = string.IsNullOrEmpty(descriptor.Revision) ? null : descriptor.Revision,
        }, ct);

    /// <summary>Sends one message to every connected viewer.</summary>
    public async Task BroadcastAsync(WsMessage message, CancellationToken ct)
    {
        // Serialized through WsProtocol; the same bytes go to each client, and sockets that fail
        // or are disposed are skipped.
        var payload = Encoding.UTF8.GetBytes(WsProtocol.Serialize(message));
        foreach (var client in _clients.Values)
        {
            try { await client.SendAsync(payload, ct).ConfigureAwait(false); }
            catch (Exception ex) when (ex is WebSocketException or ObjectDisposedException) { }
        }
    }

    /// <summary>Serves one viewer socket until it closes.</summary>
    public async Task HandleClientAsync(WebSocket socket, string? sessionId, CancellationToken ct)
    {
        // A missing or fully unprintable session id gets a fresh 32-hex-digit GUID, so such a
        // socket is a session of its own.
        var client = new Client(socket, NormalizeSessionId(sessionId) ?? Guid.NewGuid().ToString("N"));
        // Interlocked keeps ids unique when sockets connect concurrently.
        var id = Interlocked.Increment(ref _nextClientId);
        _clients[id] = client;
        try
        {
            while (!ct.IsCancellationRequested && socket.State == WebSocketState.Open)
            {
                var text = await ReceiveAsync(socket, ct).ConfigureAwait(false);
                // Null means the peer closed or the message was too large. Text that WsProtocol
                // cannot parse is skipped and the loop keeps reading.
                if (text is null) break;
                if (WsProtocol.Parse(text) is { } message)
                    await OnMessageAsync(client, message, ct).ConfigureAwait(false);
            }
        }
        catch (Exception ex) when (ex is WebSocketException or OperationCanceledException) { }
        finally
        {
            // Removal comes before OnClosedAsync, so its check for other sockets of the same
            // session does not count this one.
            _clients.TryRemove(id, out _);
            await OnClosedAsync(client).ConfigureAwait(false);
        }
    }

    private async Task OnMessageAsync(Client client, WsMessage message, CancellationToken ct)
    {
        switch (WsProtocol.Classify(message))
        {
            case MessageAction.Init:
            case MessageAction.ImportRequest:
                // A message without a name keeps the client's previous name.
                client.Name = message.Name ?? client.Name;
                var values = _store.GetAll().ToDictionary(p => p.Key, p => (object?)p.Value, StringComparer.Ordinal);
                // The whole snapshot is recorded as known before the answer is sent, so the
                // publish loop does not resend these values until they change.
                client.Remember(values);
                await client.SendAsync(WsProtocol.BuildImportAnswer(_store.GetAllTypes(), values,
                    _store.GetUninitializedNames()), ct).ConfigureAwait(false);
                break;
            case MessageAction.Subscribe:
                // A null list clears the filter so the client gets every signal; a list replaces
                // any earlier set.
                client.Subscribe(message.Subscribe);
                var current = new Dictionary<string, object?>(StringComparer.Ordinal);
                // Unregistered names are skipped; current values of registered ones are sent at
                // once and recorded as known.
                foreach (var name in message.Subscribe ?? new List<string>())
                    if (_store.IsRegistered(name)) current[name] = _store.Get(name);
                client.Remember(current);
                if (current.Count > 0)
                    await client.SendAsync(WsProtocol.BuildDataMessage(current, Now()), ct).ConfigureAwait(false);
                break;
            case MessageAction.Data:
                // Entries with null values are dropped, and JSON primitives are unwrapped to plain
                // values before storing.
                if (message.Signals is not { Count: > 0 } signals) break;
                var writes = signals.Where(p => p.Value is not null)
                    .ToDictionary(p => p.Key, p => Unwrap(p.Value!), StringComparer.Ordinal);
                var origin = ViewerOriginPrefix + client.SessionId;
                client.Remember(writes!); // before the store publishes the change: the writer is never sent its own value
                var result = _store.SetMany(writes, origin);
                _logger.LogDebug("viewer {Origin} wrote {Count} signals: {Result}", origin, writes.Count, result);
                break;
            case MessageAction.InitValues:
                // For each name TryInitialize returns, the store's value after initialization is
                // recorded as known to this viewer.
                if (message.Signals is { Count: > 0 } initial)
                    client.Remember(_store.TryInitialize(initial.Where(p => p.Value is not null)
                        .ToDictionary(p => p.Key, p => Unwrap(p.Value!), StringComparer.Ordinal))
                        .ToDictionary(n => n, n => (object?)_store.Get(n), StringComparer.Ordinal));
                break;
            case MessageAction.ResyncBegin:
            case MessageAction.ResyncEnd:
            case MessageAction.LeaseActivate:
            case MessageAction.LeaseRelease:
            case MessageAction.ConfigGet:
            case MessageAction.ConfigSet:
            case MessageAction.DiscoverRequest:
                await OnRequestAsync(client, message, ct).ConfigureAwait(false);
                break;
            case MessageAction.Clock:
                // Echoes the type and request id, with server time in Unix milliseconds.
                await client.SendAsync(new WsMessage { Type = message.Type, RequestId = message.RequestId, Timestamp = Now() }, ct)
                    .ConfigureAwait(false);
                break;
        }
    }

    /// <summary>Publishes changed store values to the viewers every publish interval.</summary>
    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        (long, int) seen = (-1, -1);
        using var timer = new PeriodicTimer(PublishInterval);
        try
        {
            while (await timer.WaitForNextTickAsync(stoppingToken).ConfigureAwait(false))
            {
                // With no clients the tick is skipped and seen stays unchanged.
                if (_clients.IsEmpty) continue;
                // Version and admitted count are compared as a pair: after (42, 7), another (42,
                // 7) sends nothing, while (42, 8) triggers a pass.
                var version = (_store.Version, _store.AdmittedCount);
                if (version == seen) continue;
                seen = version;
                var snapshot = _store.GetAll();
                foreach (var client in _clients.Values)
                {
                    // Diff also records the values it returns, so each change goes to a client
                    // once; clients whose diff is empty get no message.
                    var changed = client.Diff(snapshot);
                    if (changed.Count == 0) continue;
                    try
                    {
                        await client.SendAsync(WsProtocol.BuildDataMessage(changed, Now()), stoppingToken).ConfigureAwait(false);
                    }
                    catch (Exception ex) when (ex is WebSocketException or ObjectDisposedException) { }
                }
            }
        }
        catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested) { }
    }

    private static long Now() => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

    // Newtonsoft hands numbers/bools as boxed primitives and nested values as JTokens.
    private static object Unwrap(object value)
        => value is Newtonsoft.Json.Linq.JValue jvalue ? jvalue.Value ?? string.Empty : value;

    private static async Task<string?> ReceiveAsync(WebSocket socket, CancellationToken ct)
    {
        // A 16 KiB buffer is reused for each chunk, and chunks are appended to the stream until
        // the end of the message.
        var buffer = new byte[16 * 1024];
        using var frame = new MemoryStream();
        while (true)
        {
            var result = await socket.ReceiveAsync(buffer, ct).ConfigureAwait(false);
            if (result.MessageType == WebSocketMessageType.Close)
            {
                // The close handshake is answered only when the peer started it; either way null
                // ends the client loop.
                if (socket.State == WebSocketState.CloseReceived)
                    await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, null, CancellationToken.None).ConfigureAwait(false);
                return null;
            }
            frame.Write(buffer, 0, result.Count);
            // Checked after each chunk, so a message is refused once its assembled length passes 4
            // MiB.
            if (frame.Length > MaxFrameBytes)
            {
                await socket.CloseOutputAsync(WebSocketCloseStatus.MessageTooBig, "frame too large", CancellationToken.None)
                    .ConfigureAwait(false);
                return null;
            }
            // GetBuffer avoids a copy, and frame.Length bounds the valid bytes.
            if (result.EndOfMessage) return Encoding.UTF8.GetString(frame.GetBuffer(), 0, (int)frame.Length);
        }
    }

    private sealed class Client(WebSocket socket, string? sessionId)
    {
        /// <summary>
        /// Lets one send at a time reach the socket, since a WebSocket allows only one outstanding
        /// send.
        /// </summary>
        private readonly SemaphoreSlim _send = new(1, 1);
        private readonly object _gate = new();
        /// <summary>
        /// Last value this viewer holds for each signal, written by Remember and Diff and cleared
        /// by Forget.
        /// </summary>
        private readonly Dictionary<string, object?> _known = new(StringComparer.Ordinal);
        private HashSet<string>? _subscribed;

        public string? SessionId { get; } = sessionId;
        public string? Name { get; set; }

        /// <summary>Forgets what this viewer holds, so the next publish sends it every value again.</summary>
        public void Forget()
        {
            lock (_gate) _known.Clear();
        }

        public void Subscribe(IEnumerable<string>? names)
        {
            lock (_gate) _subscribed = names is null ? null : new HashSet<string>(names, StringComparer.Ordinal);
        }

        /// <summary>Records values this viewer already holds (sent to it or written by it).</summary>
        public void Remember(IReadOnlyDictionary<string, object?> values)
        {
            lock (_gate)
                foreach (var (name, value) in values) _known[name] = value;
        }

        /// <summary>The values of the snapshot that this viewer does not hold yet.</summary>
        public Dictionary<string, object?> Diff(Dictionary<string, object> snapshot)
        {
            var changed = new Dictionary<string, object?>(StringComparer.Ordinal);
            lock (_gate)
            {
                foreach (var (name, value) in snapshot)
                {
                    // Unsubscribed names are skipped without touching _known.
                    if (_subscribed is not null && !_subscribed.Contains(name)) continue;
                    // Uses object.Equals on boxed values, so boxed 3.0 equals 3.0, but an int 3
                    // and a double 3.0 count as different and are resent.
                    if (_known.TryGetValue(name, out var known) && Equals(known, value)) continue;
                    _known[name] = value;
                    changed[name] = value;
                }
            }
            return changed;
        }

        public Task SendAsync(WsMessage message, CancellationToken ct)
            => SendAsync(Encoding.UTF8.GetBytes(WsProtocol.Serialize(message)), ct);

        public async Task SendAsync(byte[] payload, CancellationToken ct)
        {
            await _send.WaitAsync(ct).ConfigureAwait(false);
            try
            {
                // When the socket is no longer open, the send is skipped without an error.
                if (socket.State == WebSocketState.Open)
                    await socket.SendAsync(payload, WebSocketMessageType.Text, true, ct).ConfigureAwait(false);
            }
            finally { _send.Release(); }
        }
    }
}

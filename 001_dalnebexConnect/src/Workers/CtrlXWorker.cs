using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Collections.Immutable;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Security;
using System.Net.WebSockets;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using dalnebex.Connect.Api;
using dalnebex.Connect.Config;
using dalnebex.Connect.Core;

namespace dalnebex.Connect.Workers;

/// <summary>
/// Worker that exchanges data with a Bosch Rexroth ctrlX OS device.
/// Supports both SSL (HTTPS/WSS) and plain (HTTP/WS) connections.
///
/// SSL mode uses the ctrlX bridge pattern: authenticate via HTTPS REST,
/// then connect via WebSocket with the bearer token in the URL query.
///
/// Plain mode connects directly: ws://address:port/ (e.g. port 80).
///
/// Exposes <see cref="IDiscoveryCapable"/> so the admin panel can import signals.
/// Discovery sends a WebSocket init_message followed by a browse_opcua request
/// and returns the device's OPC UA signal list. The init step is required by
/// the ctrlX bridge before any browse / read / subscribe request is accepted.
/// </summary>
public sealed class CtrlXWorker : WorkerBase, IDiscoveryCapable
{
    private readonly InterfaceConfig _config;
    private readonly SignalStore _store;
    private readonly ILogger<CtrlXWorker> _logger;

    // Owns the live socket, the serialized send gate and the receive loop.
    private readonly WebSocketPump _pump = new();

    // Proactive token refresh schedule (~80% of the bearer lifetime).
    private readonly TokenRefreshSchedule _tokenSchedule = new();

    /// <summary>
    /// One compiled read signal: the local SignalStore name plus the data type it is stored as.
    /// The id key stays the bare wire address, so inbound matching and the change-only
    /// subscribe_data wire payload are untouched.
    /// </summary>
    internal readonly record struct ReadSignal(string LocalName, string LocalType);

    /// <summary>
    /// Keyed by wire address, because inbound frames name signals by address. If two signals share
    /// an address, the later one wins and the earlier is never updated.
    /// </summary>
    private readonly Dictionary<string, ReadSignal> _readSignals = new();
    /// <summary>
    /// Keyed by local signal name and mapping to the wire address, because store callbacks report
    /// local names.
    /// </summary>
    private readonly Dictionary<string, string> _writeWireNames = new();

    private static readonly TimeSpan HttpTimeout = TimeSpan.FromSeconds(10);

    /// <summary>
    /// UTC time of the last successful handshake; null while disconnected.
    /// </summary>
    private DateTime? _connectedSince;
    private string? _lastUrl;
    /// <summary>
    /// Nothing here resets this flag, so the suppressed-write warning is logged once per worker
    /// instance.
    /// </summary>
    private bool _writeGateWarned;
    protected override int ReconnectDelaySec => _config.ReconnectDelaySec;

    public override string WorkerName => "CtrlX-" + _config.Id;

    public string InterfaceId => _config.Id;

    /// <summary>
    /// True only when the interface opted in for Web→PLC writes AND a write seat
    /// has been claimed. A passive monitor holds no write seat, so it can never
    /// write even with AllowWebToPlc enabled.
    /// </summary>
    internal bool ShouldWriteToPlc => _config.AllowWebToPlc && HasWriteSeat;

    // The init→browse discovery exchange needs longer than the default 10 s.
    protected override TimeSpan ConnectTimeout => TimeSpan.FromSeconds(20);

    public override object? StatusDetails
    {
        get
        {
            // Without a ctrlX section there is nothing to report. The url shown has its query
            // stripped, so the token never appears.
            var cx = _config.CtrlX;
            if (cx == null) return null;
            var scheme = cx.UseSsl ? "wss" : "ws";
            return new { scheme, url = _lastUrl, since = _connectedSince };
        }
    }

    public CtrlXWorker(
        InterfaceConfig config,
        SignalStore store,
        ILogger<CtrlXWorker> logger) : base(logger)
    {
        _config = config;
        _store = store;
        _logger = logger;
    }

    protected override async Task ConnectAsync(CancellationToken ct)
    {
        // A missing section or blank address fails the attempt before any network traffic.
        var ctr = _config.CtrlX
            ?? throw new Exception($"CtrlX-{_config.Id}: interface has no ctrlX section in project JSON");

        if (string.IsNullOrWhiteSpace(ctr.Address))
            throw new Exception($"CtrlX-{_config.Id}: ctrlX.address is empty");

        string? token = null;

        // SSL mode: authenticate via HTTPS REST to get a bearer token.
        if (ctr.UseSsl)
        {
            using var handler = new HttpClientHandler
            {
                ServerCertificateCustomValidationCallback = (_, _, _, _) => true
            };
            using var http = new HttpClient(handler) { Timeout = HttpTimeout };
            // The HttpClient and handler are using declarations scoped to this block, so they are
            // disposed once the token is obtained. The socket does not depend on them.
            var (bearer, refreshAt) = await AuthenticateAsync(http,
                baseUrl: "https://" + ctr.Address,
                username: ctr.Username ?? "",
                password: ctr.Password ?? "",
                fallbackTtlMinutes: ctr.TokenTtlMinutes,
                ct: ct).ConfigureAwait(false);
            token = bearer;
            // Arm from the lifetime we just learned, before the token is used —
            // the refresh countdown runs from the original authentication.
            _tokenSchedule.Arm(refreshAt);
        }
        else
        {
            // Plain mode: no token needed.
            _tokenSchedule.Disarm();
        }

        var url = BuildWsUrl(ctr, token);
        // Only the query-free URL is kept. It feeds the log, the status details and the connect
        // error, so the bearer token in "?token=" never reaches them.
        _lastUrl = StripQuery(url);

        // Open the socket.
        var ws = new ClientWebSocket();
        ws.Options.RemoteCertificateValidationCallback = (_, _, _, _) => true;

        try
        {
            await ws.ConnectAsync(new Uri(url), ct).ConfigureAwait(false);
        }
        catch (Exception connectEx)
        {
            // The socket was never attached to the pump, so it is disposed here. A fresh
            // ClientWebSocket is created on every attempt because one cannot connect twice.
            ws.Dispose();
            throw new Exception(
                $"ws connect to {_lastUrl} failed: {connectEx.Message} " +
                "Restart the server if this follows a signal discovery import " +
                "(discovery closes its connection and the bridge stops accepting new ones).",
                connectEx);
        }

        // Only expose the socket once the handshake succeeded, so readers see
        // a fully connected client.
        _pump.Attach(ws);

        // Set only after the handshake, so StatusDetails never reports a connect time for a failed
        // attempt.
        _connectedSince = DateTime.UtcNow;
        ClearFault();

        // Compile signal names once so we know which remotes to subscribe to.
        CompileSignals();

        // Receive loop runs independently; faults surface in ProcessAsync.
        _pump.StartReceiveLoop(DispatchIncoming, Fault, _logger, WorkerName, "ctrlX bridge closed the connection");

        // The ctrlX bridge rejects any request on a fresh connection until an
        // init_message has been exchanged, so send it before the rest. Without
        // it every browse_opcua / read_data comes back NOT_INITIALIZED and the
        // import (or subscription) silently fails.
        await SendAsync(WsProtocol.BuildInitMessage("init_" + _config.Id), ct).ConfigureAwait(false);

        // Sent after init and before subscribe. Null means no interval is configured, and the
        // device default applies.
        var publishInterval = BuildPublishIntervalMessage(ctr);
        if (publishInterval != null)
            await SendAsync(publishInterval, ct).ConfigureAwait(false);

        // Subscribe for incoming data if we have any subscribed names.
        if (_readSignals.Count > 0)
        {
            // Subscribes by wire address, the same key DispatchIncoming matches on.
            var subMsg = WsProtocol.BuildSubscribeMessage(_readSignals.Keys.ToList());
            await SendAsync(subMsg, ct).ConfigureAwait(false);
        }

        // Push initial values for write signals so the PLC has valid data immediately.
        foreach (var localName in _writeWireNames.Keys)
        {
            // Initial values go through SendWriteAsync, so the write-seat gate applies to them
            // too. A missing or null initial value sends nothing.
            if (_store.TryGetInitialWrite(localName, out var initialValue) && initialValue != null)
                await SendWriteAsync(localName, initialValue).ConfigureAwait(false);
        }

        _logger.LogInformation(
            "[{Name}] CONNECT -> {Url} scheme={Scheme} reads={R} writes={W}",
            WorkerName, _lastUrl, ctr.UseSsl ? "wss" : "ws",
            _readSignals.Count, _writeWireNames.Count);
    }

    internal void CompileSignalsForTest() => CompileSignals();

    internal static WsMessage? BuildPublishIntervalMessage(CtrlXSettings settings)
    {
        // No configured interval gives null. Values below 1 are raised to 1, so 0 or -5 becomes 1
        // ms.
        if (settings.PublishIntervalMs is not int interval) return null;
        return new WsMessage
        {
            Type = "data_change_config",
            Config = new Dictionary<string, object>
            {
                ["publish_interval_ms"] = Math.Max(1, interval)
            }
        };
    }

    private void CompileSignals()
    {
        // Runs on every connect. Clearing old store subscriptions first keeps a reconnect from
        // stacking a second write handler on each input signal.
        _readSignals.Clear();
        _writeWireNames.Clear();
        ClearStoreSubscriptions();

        foreach (var sig in _config.Signals)
        {
            var dataType = SignalDirection.ResolveOpaqueAddress(sig.Type, sig.DataType);

            // Ensure the local signal exists in the store with a baseline value.
            _store.Register(sig.Name, dataType, SignalValues.Default(dataType));

            // Registration above comes first, so a signal without an address still exists in the
            // store with its default value. It just isn't wired to the device.
            if (string.IsNullOrWhiteSpace(sig.ProtocolAddress))
            {
                _logger.LogWarning("[{Name}] signal {Sig} has no protocolAddress, skipping",
                    WorkerName, sig.Name);
                continue;
            }

            // Direction is fixed by the PLC-side block input: an input is always written, an
            // output is always read. The project's Type may be stale or missing — trust this.
            if (SignalDirection.IsInput(dataType))
            {
                _writeWireNames[sig.Name] = sig.ProtocolAddress;
                // The lambda captures this iteration's sig. The unsubscribe handle goes to
                // StoreUnsubscribes, so ClearStoreSubscriptions can detach it.
                StoreUnsubscribes.Add(_store.Subscribe(sig.Name, v => SendWriteAsync(sig.Name, v)));
            }
            else
            {
                _readSignals[sig.ProtocolAddress] = new ReadSignal(sig.Name, dataType);
            }
        }
    }

    private async Task SendWriteAsync(string localName, object value)
    {
        // When no write operation can begin, the value is dropped, not queued. The using block
        // ends the operation on every return path.
        using var operation = BeginWriteOperation();
        if (operation == null) return;
        if (!_writeWireNames.TryGetValue(localName, out var wireName)) return;

        // Gated writes are dropped, not buffered. Regaining a seat does not replay them.
        if (!ShouldWriteToPlc)
        {
            if (!_writeGateWarned)
            {
                _writeGateWarned = true;
                _logger.LogWarning("[{Name}] write suppressed — interface has no active write seat (monitor or grace expired)", WorkerName);
            }
            return;
        }

        try
        {
            var dataMsg = WsProtocol.BuildDataMessage(new Dictionary<string, object> { [wireName] = value });
            // Sends use CancellationToken.None, and failures are only logged. A failing initial
            // push therefore does not abort ConnectAsync, and a store callback never surfaces the
            // exception.
            await SendAsync(dataMsg, CancellationToken.None).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "[{Name}] send write failed for {Name}", WorkerName, localName);
        }
    }

    private Task SendAsync(WsMessage msg, CancellationToken ct) =>
        _pump.SendTextAsync(WsProtocol.Serialize(msg), ct);

    // Used only by the short-lived DiscoverAsync socket: that socket is not
    // pump-owned (_pump.Socket stays null), so it uses the static WebSocketPump.SendRawAsync helper.
    private static Task SendRawAsync(ClientWebSocket ws, WsMessage msg, CancellationToken ct) =>
        WebSocketPump.SendRawAsync(ws, WsProtocol.Serialize(msg), ct);

    private void DispatchIncoming(string json)
    {
        var msg = WsProtocol.Parse(json);
        // Checked before the empty-signals test because the init reply carries no signals.
        if (msg?.Type == "init_message_return")
        {
            // Bridge acknowledged our init_message — log the outcome once so a
            // rejected init is diagnosable instead of silently leaving the
            // connection in NOT_INITIALIZED.
            if (msg.Success == false)
                _logger.LogWarning("[{Name}] init_message rejected: {Message}", WorkerName, msg.Message);
            else
                _logger.LogInformation("[{Name}] init_message acknowledged: {Message}",
                    WorkerName, msg.Message);
            return;
        }
        if (msg?.Signals == null || msg.Signals.Count == 0) return;
        // Only read and subscription data update the store. Other frame types are ignored even if
        // they carry signals.
        if (msg.Type != "single_read_data" && msg.Type != "single_subscription_data")
            return;

        var updates = new Dictionary<string, object>();
        foreach (var (remoteName, rawValue) in msg.Signals)
        {
            // Addresses with no compiled read signal are ignored.
            if (_readSignals.TryGetValue(remoteName, out var signal))
                updates[signal.LocalName] = ConvertIncoming(rawValue, signal.LocalType);
        }
        // One SetMany per frame, and none when nothing matched.
        if (updates.Count > 0)
            _store.SetMany(updates);
    }

    /// <summary>
    /// Coerces a raw wire value (number/bool/string) to the typed CLR value the signal holds.
    /// ctrlX sends floats as <see cref="double"/> and integers as <see cref="long"/>; the store's
    /// typed reads must see the exact type their <c>(string, X)</c> pipeline port expects, so this
    /// is deliberately strict — an unrecognised scalar is a contract violation (fail-fast).
    /// </summary>
    internal static object ConvertIncoming(object raw, string localType) =>
        SignalValues.Coerce(raw, localType);

    protected override async Task ProcessAsync(CancellationToken ct)
    {
        // Faults raised by the receive loop are rethrown here, on the supervisor's path.
        ThrowIfFaulted();
        if (!_pump.IsOpen)
        {
            throw new Exception($"CtrlX-{_config.Id}: socket not open (state={_pump.Socket?.State.ToString() ?? "null"})");
        }

        // The token check runs once per CheckInterval. Plain mode never arms the schedule, so it
        // is never due.
        MaybeRequestTokenRefresh();

        // Sleep a bit; all actual work happens in receive loop and store changes.
        await Task.Delay(TokenRefreshSchedule.CheckInterval, ct).ConfigureAwait(false);
    }

    // Reconnect-then-refresh: when the bearer nears expiry, tear the session
    // down cleanly and let the supervisor bring it back up with a fresh token.
    private void MaybeRequestTokenRefresh()
    {
        if (!_tokenSchedule.IsDue) return;

        _logger.LogInformation("[{Name}] bearer nearing expiry — reconnecting", WorkerName);
        RequestRestart();
    }

    protected override async Task DisconnectAsync()
    {
        // Store subscriptions are detached before the socket closes, so a store change during
        // shutdown does not send on a closing socket. Clearing the fault lets the next connect
        // start unfaulted.
        ClearStoreSubscriptions();
        await _pump.CloseAsync().ConfigureAwait(false);
        ClearFault();
        _tokenSchedule.Disarm();
        _connectedSince = null;
    }

    // -------------------------------------------------------------------
    // Discovery
    // -------------------------------------------------------------------

    /// <summary>
    /// Connects to the configured ctrlX device, requests its OPC UA signal list,
    /// and returns it as a list of discovered signals for import into SignalManager.
    ///
    /// <para>
    /// The wire flow is: send <c>init_message</c>, then send the <c>browse_opcua</c>
    /// request and wait for its <c>browse_opcua_return</c> "import" response. The
    /// init step is mandatory — without it the bridge rejects browse with
    /// NOT_INITIALIZED and the import returns nothing even when the device is up.
    /// </para>
    ///
    /// <para>
    /// Both messages share one connection (bridge rejects subsequent <c>init_message</c>
    /// requests on the same client once it has been initialized), and the socket is
    /// always closed in a finally block so the next discovery call can reconnect cleanly.
    /// </para>
    /// </summary>
    public async Task<List<DiscoveredSignal>> DiscoverAsync(CancellationToken ct)
    {
        // Discovery uses its own socket, separate from the pump. The token expiry is discarded
        // because that socket lives only for one browse.
        var ctr = _config.CtrlX
            ?? throw new Exception($"CtrlX-{_config.Id}: interface has no ctrlX section in project JSON");

        if (string.IsNullOrWhiteSpace(ctr.Address))
            throw new Exception($"CtrlX-{_config.Id}: ctrlX.address is empty");

        // Authenticate / build URL exactly the same way ConnectAsync does.
        string? token = null;
        if (ctr.UseSsl)
        {
            using var handler = new HttpClientHandler
            {
                ServerCertificateCustomValidationCallback = (_, _, _, _) => true
            };
            using var http = new HttpClient(handler) { Timeout = HttpTimeout };
            var (bearer, _) = await AuthenticateAsync(http,
                baseUrl: "https://" + ctr.Address,
                username: ctr.Username ?? "",
                password: ctr.Password ?? "",
                fallbackTtlMinutes: ctr.TokenTtlMinutes,
                ct: ct).ConfigureAwait(false);
            token = bearer;
        }

        var url = BuildWsUrl(ctr, token);

        var ws = new ClientWebSocket();
        try
        {
            ws.Options.RemoteCertificateValidationCallback = (_, _, _, _) => true;
            try
            {
                await ws.ConnectAsync(new Uri(url), ct).ConfigureAwait(false);
            }
            catch (Exception connectEx)
            {
                throw new Exception(
                    $"ws connect to {StripQuery(url)} failed: {connectEx.Message} " +
                    "Restart the server if this follows a signal discovery import " +
                    "(discovery closes its connection and the bridge stops accepting new ones).",
                    connectEx);
            }

            // The bridge requires an init_message before it accepts any
            // browse/read request on this connection. Without it the bridge
            // replies NOT_INITIALIZED and the import returns nothing even
            // though the device is fine.
            await SendRawAsync(ws, WsProtocol.BuildInitMessage("init_" + Guid.NewGuid().ToString("N")), ct).ConfigureAwait(false);

            await SendRawAsync(ws, WsProtocol.BuildImportRequest(), ct).ConfigureAwait(false);

            // Wait for the browse response. The bridge may also push other
            // unsolicited frames (e.g. init_message_return, data updates) on
            // the same wire, so we loop until we see a browse_opcua_return.
            while (!ct.IsCancellationRequested)
            {
                var json = await WebSocketPump.ReceiveTextMessageAsync(ws, ct).ConfigureAwait(false);
                // A closed connection before the browse reply ends the loop, and the call returns
                // an empty list.
                if (json == null) break; // connection closed

                var msg = WsProtocol.Parse(json);
                if (msg?.Type != "browse_opcua_return") continue;

                // Missing maps count as empty. An address with a type but no value gets a null
                // CurrentValue.
                var types   = msg.SignalTypes ?? new Dictionary<string, string>();
                var values  = msg.Signals     ?? new Dictionary<string, object>();

                var discovered = new List<DiscoveredSignal>(types.Count);
                // The type map drives the result, so an address present only in the value map is
                // not returned.
                foreach (var (address, dtype) in types)
                {
                    values.TryGetValue(address, out var currentValue);
                    discovered.Add(ToDiscoveredSignal(address, dtype, currentValue));
                }
                return discovered;
            }

            // Reached on cancellation or close without a browse reply.
            return new List<DiscoveredSignal>();
        }
        finally
        {
            // finally required so the next discovery call can reconnect instead of
            // seeing InvalidOperationException("Connect may only be called once")
            // from ClientWebSocket.
            ws?.Dispose();
        }
    }

    /// <summary>
    /// Maps a ctrlX OPC UA address (e.g. <c>sym://Gateway-1/PLC/gvl.sTimerPreset_IN</c> or
    /// <c>data.value/Application.Clock.bOut</c>) to the shared <see cref="DiscoveredSignal"/>
    /// shape used by the import pipeline. The full address is used as both
    /// <see cref="DiscoveredSignal.Name"/> and <see cref="DiscoveredSignal.SymbolKey"/>
    /// so it round-trips back as <c>SignalConfig.ProtocolAddress</c> at runtime.
    /// </summary>
    internal static DiscoveredSignal ToDiscoveredSignal(string wireName, string dataType, object? currentValue)
    {
        return new DiscoveredSignal
        {
            Name            = wireName,
            DisplayName     = DiscoveryContract.LastSegment(wireName, '/'),
            DataType        = dataType,
            Direction       = SignalDirection.Unknown,
            BrowsePath      = wireName,
            CurrentValue    = currentValue,
            SymbolKey       = wireName,
            ProtocolAddress = wireName
        };
    }

    // -------------------------------------------------------------------
    // Authentication
    // -------------------------------------------------------------------

    /// <summary>
    /// Authenticates against the ctrlX REST API on the given host. Returns the
    /// bearer token and its expiry (UTC). Base URLs are parameterized for
    /// testability: runtime passes "https://addr", tests pass the
    /// in-process device's address.
    /// </summary>
    internal static async Task<(string Token, DateTime ExpiresAtUtc)> AuthenticateAsync(
        HttpClient client, string baseUrl, string username, string password,
        int fallbackTtlMinutes, CancellationToken ct)
    {
        // Credentials are sent as JSON fields "name" and "password". A blank username or password
        // is still posted.
        var body = JsonConvert.SerializeObject(new { name = username, password = password });
        using var content = new StringContent(body, System.Text.Encoding.UTF8, "application/json");
        using var response = await client.PostAsync(baseUrl + "/identity-manager/api/v2/auth/token", content, ct)
            .ConfigureAwait(false);

        // A non-success status throws with the status code only. The response body is not read.
        if (!response.IsSuccessStatusCode)
            throw new Exception($"ctrlX auth failed: HTTP {(int)response.StatusCode}");

        var json = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
        CtrlXTokenResponse? tok;
        try
        {
            tok = JsonConvert.DeserializeObject<CtrlXTokenResponse>(json);
        }
        catch (JsonException)
        {
            // A "null" body deserializes to null without throwing and is caught by the
            // access_token check below.
            throw new Exception($"ctrlX auth: invalid response body (HTTP {(int)response.StatusCode})");
        }

        if (string.IsNullOrEmpty(tok?.AccessToken))
            throw new Exception($"ctrlX auth: response missing access_token (HTTP {(int)response.StatusCode})");

        // Trust the server's expires_in; fall back to the configured guess.
        var ttl = tok.ExpiresIn is > 0
            ? TimeSpan.FromSeconds(tok.ExpiresIn.Value)
            : TimeSpan.FromMinutes(Math.Max(1, fallbackTtlMinutes));

        // Expiry is measured from when the response is read, not from when the server issued the
        // token.
        return (tok.AccessToken, DateTime.UtcNow + ttl);
    }

    // -------------------------------------------------------------------
    // URL helpers
    // -------------------------------------------------------------------

    /// <summary>
    /// Builds the WebSocket URL based on SSL or plain mode.
    /// SSL mode uses the ctrlX bridge path with the bearer token passed as
    /// a query parameter. Plain mode connects directly.
    /// </summary>
    internal static string BuildWsUrl(CtrlXSettings settings, string? accessToken)
    {
        // Plain mode uses DirectPort and ignores BridgePath and the token.
        if (!settings.UseSsl)
        {
            // Plain mode: ws://address:port/ (e.g. ws://192.168.0.1:80/)
            return $"ws://{settings.Address}:{settings.DirectPort}/";
        }

        var path = NormalizePath(settings.BridgePath);
        // With no token, no query is appended.
        var tokenQuery = string.IsNullOrEmpty(accessToken)
            ? ""
            : "?token=" + Uri.EscapeDataString(accessToken);

        return $"wss://{settings.Address}{path}{tokenQuery}";
    }

    private static string NormalizePath(string? path)
    {
        // Empty or "auto" (any case) becomes "/". "bridge" becomes "/bridge".
        if (string.IsNullOrEmpty(path) || path.Equals("auto", StringComparison.OrdinalIgnoreCase)) return "/";
        if (!path.StartsWith('/')) return "/" + path;
        return path;
    }

    private static string StripQuery(string url)
    {
        var idx = url.IndexOf('?');
        return idx >= 0 ? url[..idx] : url;
    }

    // -------------------------------------------------------------------
    // Token response DTO (SSL only)
    // -------------------------------------------------------------------

    private sealed class CtrlXTokenResponse
    {
        /// <summary>
        /// Maps the snake_case fields of the auth reply. ExpiresIn is nullable, so a missing field
        /// stays null and triggers the fallback lifetime.
        /// </summary>
        [JsonProperty("access_token")]
        public string? AccessToken { get; set; }

        [JsonProperty("expires_in")]
        public int? ExpiresIn { get; set; }
    }
}

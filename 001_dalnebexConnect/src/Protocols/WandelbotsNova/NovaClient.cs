using System;
using System.Buffers;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.WebSockets;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using dalnebex.Connect.Config;

namespace dalnebex.Connect.Protocols.WandelbotsNova;

/// <summary>Motion group as the cell API reports it.</summary>
internal sealed record NovaMotionGroup(
    string MotionGroup,
    string Controller,
    string? Name,
    string? Model);

/// <summary>I/O point declaration as the cell API reports it.</summary>
internal sealed record NovaIoDescription(
    string Id,
    string? Name,
    string? Type,
    string? ValueType)
{
    public bool IsInput => string.Equals(Type, "Input", StringComparison.OrdinalIgnoreCase);
    public bool IsOutput => string.Equals(Type, "Output", StringComparison.OrdinalIgnoreCase);

    /// <summary>Wire kind derived from the value type, or <c>null</c> for unknown types.</summary>
    public string? Kind => ValueType?.ToUpperInvariant() switch
    {
        "BOOL" => NovaIoKind.Bool,
        "INTEGER" => NovaIoKind.Int,
        "REAL" or "FLOAT" => NovaIoKind.Number,
        _ => null
    };
}

/// <summary>Outbound I/O assignment (boolean, integer or numeric).</summary>
internal readonly record struct NovaIoWrite(string Io, object Value);

/// <summary>Non-2xx response carrying the status code.</summary>
internal sealed class NovaHttpException : Exception
{
    public NovaHttpException(HttpStatusCode status, string message) : base(message)
    {
        Status = status;
    }

    public HttpStatusCode Status { get; }
    public bool IsAuthError => Status is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden;
}

/// <summary>
/// Stateless HTTP + WebSocket client for the Wandelbots Nova cell API (v2).
/// Request/response methods for commands (motion groups, IO read/write, runner control),
/// WebSocket streams for the high-rate state and IO feedback.
/// </summary>
internal sealed class NovaClient : IDisposable
{
    private const string ApiBasePath = "/api/v2/cells/";

    private readonly HttpClient _http;
    private readonly string _apiBase;   // <server>/api/v2/cells/<cell>
    private readonly string _wsBase;    // same, with ws(s) scheme
    private readonly AuthenticationHeaderValue? _auth;
    private readonly int _timeoutMs;

    public NovaClient(WandelbotsNovaSettings settings)
    {
        // Build the base from the raw string - this keeps any path prefix for reverse-proxied deployments.
        var server = settings.Server.Trim().TrimEnd('/');
        var serverUri = new Uri(server, UriKind.Absolute);
        var cell = EscapeSegment(settings.Cell.Trim());

        _apiBase = server + ApiBasePath + cell;

        var ws = new UriBuilder(serverUri)
        {
            Scheme = serverUri.Scheme == Uri.UriSchemeHttps ? "wss" : "ws"
        };
        if (serverUri.IsDefaultPort) ws.Port = -1;
        _wsBase = ws.Uri.ToString().TrimEnd('/') + ApiBasePath + cell;

        _timeoutMs = Math.Max(50, settings.ResponseTimeoutMs);
        (_auth, AuthMode) = BuildAuth(settings);

        _http = new HttpClient(new SocketsHttpHandler
        {
            PooledConnectionIdleTimeout = TimeSpan.FromSeconds(30),
            ConnectTimeout = TimeSpan.FromMilliseconds(_timeoutMs)
        })
        {
            // All calls carry their own cancellation (_timeoutMs / WebSocket lifetime).
            Timeout = Timeout.InfiniteTimeSpan
        };
    }

    /// <summary>Auth mode in use: "token", "basic" or "none" (for diagnostics).</summary>
    public string AuthMode { get; }

    public string ApiBase => _apiBase;

    internal static (AuthenticationHeaderValue? Auth, string Mode) BuildAuth(WandelbotsNovaSettings settings)
    {
        if (!string.IsNullOrEmpty(settings.Token))
            return (new AuthenticationHeaderValue("Bearer", settings.Token), "token");
        if (!string.IsNullOrEmpty(settings.Username))
        {
            var raw = System.Text.Encoding.UTF8.GetBytes(settings.Username + ":" + settings.Password);
            return (new AuthenticationHeaderValue("Basic", Convert.ToBase64String(raw)), "basic");
        }
        return (null, "none");
    }

    /// <summary>Percent-encodes one URI path segment (names may contain dashes, spaces …).</summary>
    internal static string EscapeSegment(string segment)
        => Uri.EscapeDataString(segment);

    // ----- request/response -----

    /// <summary>Motion groups of the configured cell (includes optional name/model).</summary>
    public async Task<List<NovaMotionGroup>> GetMotionGroupsAsync(CancellationToken ct)
    {
        var body = await SendAsync(HttpMethod.Get, "motion-groups", null, _timeoutMs, ct).ConfigureAwait(false);
        return NovaJson.ParseMotionGroups(body);
    }

    /// <summary>I/O descriptions of one controller.</summary>
    public async Task<List<NovaIoDescription>> GetIoDescriptionsAsync(string controller, CancellationToken ct)
    {
        var body = await SendAsync(HttpMethod.Get,
                $"controllers/{EscapeSegment(controller)}/ios?filter_setup_ios=false", null, _timeoutMs, ct)
            .ConfigureAwait(false);
        return NovaJson.ParseIoDescriptions(body);
    }

    /// <summary>Writes values to the ios of one controller.</summary>
    public Task PutIoValuesAsync(string controller, IReadOnlyList<NovaIoWrite> values, CancellationToken ct)
        => SendAsync(HttpMethod.Put, $"controllers/{EscapeSegment(controller)}/ios",
            NovaJson.BuildIoValues(values), _timeoutMs, ct);

    /// <summary>Stops the running program.</summary>
    public Task StopRunnersAsync(CancellationToken ct)
        => SendAsync(HttpMethod.Post, "wandelscript/stop", null, _timeoutMs, ct);

    /// <summary>Starts <paramref name="code"/> on the runner and returns its state.
    /// No timeout cap: the caller's cancellation remains the only limit.</summary>
    public async Task<string?> ExecuteAsync(string code, CancellationToken ct)
    {
        var body = await SendAsync(HttpMethod.Post, "wandelscript/execute", NovaJson.BuildExecute(code),
            Timeout.Infinite, ct).ConfigureAwait(false);
        return NovaJson.ParseExecuteState(body);
    }

    private async Task<string?> SendAsync(HttpMethod method, string path, byte[]? json, int timeoutMs,
        CancellationToken ct)
    {
        using var request = new HttpRequestMessage(method, _apiBase + "/" + path);
        request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue(NovaJson.ContentType));
        if (_auth is not null) request.Headers.Authorization = _auth;
        if (json is not null)
        {
            request.Content = new ByteArrayContent(json);
            request.Content.Headers.ContentType = new MediaTypeHeaderValue(NovaJson.ContentType) { CharSet = "utf-8" };
        }

        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
        if (timeoutMs != Timeout.Infinite) timeout.CancelAfter(timeoutMs);
        try
        {
            using var response = await _http.SendAsync(request,
                HttpCompletionOption.ResponseContentRead, timeout.Token).ConfigureAwait(false);
            var content = await response.Content.ReadAsStringAsync(timeout.Token).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
                throw new NovaHttpException(response.StatusCode, DescribeError(method, path, response.StatusCode, content));
            return content;
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested && timeout.IsCancellationRequested)
        {
            throw new TimeoutException($"Nova {_apiBase}: {method} {path} didn't answer within {timeoutMs} ms");
        }
        catch (HttpRequestException ex)
        {
            throw new HttpRequestException($"Nova {_apiBase} not reachable: {ex.Message}", ex, ex.StatusCode);
        }
    }

    private string DescribeError(HttpMethod method, string path, HttpStatusCode status, string? body)
    {
        var detail = NovaJson.ErrorText(body);
        return status is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden
            ? $"Nova: authentication failed ({(int)status} {AuthMode}) for {method} {path} - check Token or Username/Password on the Wandelbots connection"
            : $"Nova: {(int)status} for {method} {path}" + (detail is not null ? ": " + detail : "");
    }

    // ----- websocket streams -----

    /// <summary>Opens a motion-group state stream at the requested response rate.</summary>
    public Task<ClientWebSocket> OpenStateStreamAsync(string motionGroup, int responseRateMs, CancellationToken ct)
        => OpenAsync($"{_wsBase}/motion-groups/{EscapeSegment(motionGroup)}/state-stream" +
                     $"?response_rate={responseRateMs.ToString(CultureInfo.InvariantCulture)}", ct);

    /// <summary>Opens an event-driven IO stream (publish_on_change) for named ios.</summary>
    public Task<ClientWebSocket> OpenIoStreamAsync(string controller, IEnumerable<string> ios, CancellationToken ct)
        => OpenAsync($"{_wsBase}/controllers/{EscapeSegment(controller)}/ios?response_rate=0&publish_on_change=true&" +
                     string.Join("&", ios.Select(io => "ios=" + Uri.EscapeDataString(io))), ct);

    private async Task<ClientWebSocket> OpenAsync(string url, CancellationToken ct)
    {
        var ws = new ClientWebSocket();
        ws.Options.SetRequestHeader("Accept", NovaJson.ContentType);
        if (_auth is not null) ws.Options.SetRequestHeader("Authorization", _auth.ToString());

        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
        timeout.CancelAfter(_timeoutMs);
        try
        {
            await ws.ConnectAsync(new Uri(url), timeout.Token).ConfigureAwait(false);
            return ws;
        }
        catch (Exception ex) when (ex is not OperationCanceledException || !ct.IsCancellationRequested)
        {
            ws.Dispose();
            var reason = ex is OperationCanceledException
                ? $"no answer within {_timeoutMs} ms"
                : ex.Message;
            throw new Exception($"Nova stream {StripQuery(url)}: {reason}", ex);
        }
    }

    private static string StripQuery(string url) => url.Split('?')[0];

    /// <summary>
    /// Receives one complete (reassembled) text message using <paramref name="buffer"/>.
    /// Returns a <c>null</c> message on a normal close, and a <c>null</c> message with
    /// <c>Oversized</c> set if the message exceeds <paramref name="max"/> bytes.
    /// </summary>
    internal static async Task<(byte[]? Message, bool Oversized)> ReceiveMessageAsync(
        WebSocket ws, byte[] buffer, int max, CancellationToken ct)
    {
        ArrayBufferWriter<byte> acc = new(Math.Min(max, buffer.Length));
        WebSocketReceiveResult result;
        do
        {
            result = await ws.ReceiveAsync(new ArraySegment<byte>(buffer), ct).ConfigureAwait(false);
            if (result.MessageType == WebSocketMessageType.Close) return (null, false);
            if (acc.WrittenCount + result.Count > max)
            {
                // Best-effort protocol close.
                try
                {
                    using var closeCts = new CancellationTokenSource(TimeSpan.FromSeconds(1));
                    await ws.CloseOutputAsync(WebSocketCloseStatus.MessageTooBig,
                        $"message exceeds {max} bytes", closeCts.Token).ConfigureAwait(false);
                }
                catch { /* the close frame is best-effort */ }
                return (null, true);
            }
            acc.Write(buffer.AsSpan(0, result.Count));
        } while (!result.EndOfMessage);
        return (acc.WrittenSpan.ToArray(), false);
    }

    internal static async Task CloseAsync(ClientWebSocket? ws, int timeoutMs)
    {
        if (ws is null) return;
        try
        {
            if (ws.State == WebSocketState.Open)
            {
                using var closeCts = new CancellationTokenSource(timeoutMs);
                await ws.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "client closing",
                    closeCts.Token).ConfigureAwait(false);
            }
        }
        catch { /* peer may already be gone */ }
        try { ws.Abort(); } catch { /* already disposed */ }
        ws.Dispose();
    }

    public void Dispose()
    {
        _http.Dispose();
    }
}

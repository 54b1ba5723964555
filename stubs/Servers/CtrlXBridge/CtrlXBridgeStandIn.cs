// Stand-in for a Bosch Rexroth ctrlX OS device running the ctrlX bridge app, as the ctrlx worker (CtrlXWorker) talks
// to it: the identity manager's token endpoint (POST /identity-manager/api/v2/auth/token, {name,password} ->
// {access_token,token_type,expires_in}) and the bridge WebSocket (wss on the bridge path with ?token=…, or plain ws).
// The bridge answers from a variable image (address -> type, value): init -> init_message_return (once per
// connection; anything else before it is NOT_INITIALIZED), data_change_config -> publish interval, subscribe ->
// single_read_data with the current values and then single_subscription_data with each change, data -> writes into
// the image (coerced to the variable's type), import -> browse_opcua_return with every variable's type and value.
// It listens on 127.0.0.1 on a free port (or the port a test names to come back after a loss).
using System.Collections.Concurrent;
using System.Globalization;
using System.Net;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace dalnebex.Stubs.Servers.CtrlXBridge;

/// <summary>
/// Keeps one variable image under gate, each variable stamped with a rising version that Define,
/// Set and a bridge data message all bump. Each accepted WebSocket gets a Session that reads
/// messages in a loop while its publisher task wakes every publish interval (50 ms until
/// data_change_config sets another) and sends subscribed variables whose version passed the one
/// last sent. Subscribing records the current version, so only later changes are published. Bridge
/// writes go through Coerce, which stores an int variable's whole number as a long and rejects a
/// fraction or a value of another kind.
/// </summary>
public sealed class CtrlXBridgeStandIn : IAsyncDisposable
{
    public const string TokenPath = "/identity-manager/api/v2/auth/token";

    private sealed class Variable(string type, object? value)
    {
        public string Type { get; } = type;
        public object? Value { get; set; } = value;
        public long Version { get; set; }
    }

    private readonly object gate = new();
    private readonly Dictionary<string, Variable> image = new(StringComparer.Ordinal);
    private readonly ConcurrentDictionary<string, DateTime> tokens = new(StringComparer.Ordinal);
    private readonly ConcurrentDictionary<WebSocket, byte> sockets = new();
    private readonly ConcurrentQueue<JsonObject> received = new();
    private long version;
    private WebApplication? app;
    private int tokensIssued;
    private int sessions;

    /// <summary>True: HTTPS token endpoint and wss bridge that demands a valid token; false: plain ws, no token.</summary>
    public bool Tls { get; init; }
    public string Username { get; init; } = "boschrexroth";
    public string Password { get; init; } = "boschrexroth";
    /// <summary>expires_in of an issued token, in seconds.</summary>
    public int TokenLifetimeSec { get; init; } = 3600;
    /// <summary>The path the bridge WebSocket is served on.</summary>
    public string BridgePath { get; init; } = "/";

    public int Port { get; private set; }
    public int TokensIssued => Volatile.Read(ref tokensIssued);
    /// <summary>WebSocket sessions accepted so far.</summary>
    public int Sessions => Volatile.Read(ref sessions);
    /// <summary>Every message the bridge received, in order.</summary>
    public IReadOnlyList<JsonObject> Received => received.ToArray();

    /// <summary>Adds (or replaces) a variable of the image.</summary>
    public void Define(string address, string type, object? value)
    {
        lock (gate) image[address] = new Variable(type, Coerce(value, type, out _)) { Version = ++version };
    }

    public object? Get(string address)
    {
        lock (gate) return image.TryGetValue(address, out var v) ? v.Value : null;
    }

    /// <summary>A device-side change: subscribers receive it at the next publish interval.</summary>
    public void Set(string address, object? value)
    {
        lock (gate)
        {
            var v = image[address];
            v.Value = Coerce(value, v.Type, out _);
            v.Version = ++version;
        }
    }

    public async Task StartAsync(int port = 0)
    {
        var builder = WebApplication.CreateBuilder(new WebApplicationOptions { Args = [] });
        builder.Logging.ClearProviders();
        var certificate = Tls ? SelfSigned() : null;
        builder.WebHost.ConfigureKestrel(k => k.Listen(IPAddress.Loopback, port, l =>
        {
            if (certificate != null) l.UseHttps(certificate);
        }));
        app = builder.Build();
        app.UseWebSockets();
        app.MapPost(TokenPath, (Func<HttpContext, Task<IResult>>)IssueTokenAsync);   // typed so the IResult is executed
        app.Map("/{**path}", ServeBridgeAsync);
        await app.StartAsync();
        var address = app.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()!.Addresses.First();
        Port = new Uri(address).Port;
    }

    /// <summary>The device goes away: every bridge connection is cut and the server stops.</summary>
    public async ValueTask DisposeAsync()
    {
        foreach (var socket in sockets.Keys) socket.Abort();
        if (app is null) return;
        await app.StopAsync();
        await app.DisposeAsync();
        app = null;
    }

    private async Task<IResult> IssueTokenAsync(HttpContext context)
    {
        JsonNode? body;
        try { body = await JsonNode.ParseAsync(context.Request.Body); }
        catch (JsonException) { return Results.BadRequest(new { message = "invalid json" }); }
        var name = body?["name"]?.GetValue<string>();
        var password = body?["password"]?.GetValue<string>();
        if (name != Username || password != Password)
            return Results.Json(new { message = "invalid credentials" }, statusCode: StatusCodes.Status401Unauthorized);
        var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(24));
        tokens[token] = DateTime.UtcNow.AddSeconds(TokenLifetimeSec);
        Interlocked.Increment(ref tokensIssued);
        return Results.Json(new { access_token = token, token_type = "Bearer", expires_in = TokenLifetimeSec });
    }

    private async Task ServeBridgeAsync(HttpContext context)
    {
        if (!context.WebSockets.IsWebSocketRequest || context.Request.Path != BridgePath)
        {
            context.Response.StatusCode = StatusCodes.Status404NotFound;
            return;
        }
        if (Tls)
        {
            var token = context.Request.Query["token"].ToString();
            if (!tokens.TryGetValue(token, out var expiry) || expiry <= DateTime.UtcNow)
            {
                context.Response.StatusCode = StatusCodes.Status401Unauthorized;
                return;
            }
        }
        using var socket = await context.WebSockets.AcceptWebSocketAsync();
        Interlocked.Increment(ref sessions);
        sockets[socket] = 0;
        try
        {
            await new Session(this, socket).RunAsync(context.RequestAborted);
        }
        catch (Exception) when (socket.State != WebSocketState.Open)
        {
            // The peer went away.
        }
        finally
        {
            sockets.TryRemove(socket, out _);
        }
    }

    /// <summary>One bridge connection: its init state, subscriptions and publish interval.</summary>
    private sealed class Session(CtrlXBridgeStandIn bridge, WebSocket socket)
    {
        private readonly SemaphoreSlim sendLock = new(1, 1);
        private readonly Dictionary<string, long> subscribed = new(StringComparer.Ordinal);
        private bool initialized;
        private int publishIntervalMs = 50;

        public async Task RunAsync(CancellationToken aborted)
        {
            using var stop = CancellationTokenSource.CreateLinkedTokenSource(aborted);
            var publisher = PublishAsync(stop.Token);
            try
            {
                while (socket.State == WebSocketState.Open)
                {
                    var text = await ReceiveAsync(stop.Token);
                    if (text == null) break;
                    if (JsonNode.Parse(text) is not JsonObject message) continue;
                    bridge.received.Enqueue(message);
                    await HandleAsync(message, stop.Token);
                }
            }
            finally
            {
                stop.Cancel();
                try { await publisher; } catch (OperationCanceledException) { }
                if (socket.State == WebSocketState.CloseReceived)
                    await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "", CancellationToken.None);
            }
        }

        private async Task HandleAsync(JsonObject message, CancellationToken ct)
        {
            var type = message["type"]?.GetValue<string>() ?? "";
            if (type == "init")
            {
                var name = message["name"]?.GetValue<string>();
                var answer = initialized ? (false, "ALREADY_INITIALIZED")
                    : string.IsNullOrEmpty(name) ? (false, "NAME_REQUIRED")
                    : (true, "initialized " + name);
                initialized |= answer.Item1;
                await SendAsync(new JsonObject { ["type"] = "init_message_return", ["success"] = answer.Item1, ["message"] = answer.Item2 }, ct);
                return;
            }
            var returnType = type == "import" ? "browse_opcua_return" : type + "_return";
            if (!initialized)
            {
                await SendAsync(new JsonObject { ["type"] = returnType, ["success"] = false, ["message"] = "NOT_INITIALIZED" }, ct);
                return;
            }
            switch (type)
            {
                case "data_change_config":
                    var interval = message["config"]?["publish_interval_ms"]?.GetValue<int>() ?? 0;
                    if (interval > 0) Volatile.Write(ref publishIntervalMs, interval);
                    await SendAsync(new JsonObject { ["type"] = returnType, ["success"] = interval > 0 }, ct);
                    break;
                case "subscribe":
                    await SubscribeAsync(message["subscribe"] as JsonArray ?? [], ct);
                    break;
                case "data":
                    await WriteAsync(message["signals"] as JsonObject ?? [], ct);
                    break;
                case "import":
                    var types = new JsonObject();
                    var values = new JsonObject();
                    lock (bridge.gate)
                    {
                        foreach (var (address, variable) in bridge.image)
                        {
                            types[address] = variable.Type;
                            values[address] = JsonValue.Create(variable.Value);
                        }
                    }
                    await SendAsync(new JsonObject { ["type"] = returnType, ["success"] = true, ["signalTypes"] = types, ["signals"] = values }, ct);
                    break;
                default:
                    await SendAsync(new JsonObject { ["type"] = "error", ["success"] = false, ["message"] = "UNKNOWN_TYPE " + type }, ct);
                    break;
            }
        }

        private async Task SubscribeAsync(JsonArray names, CancellationToken ct)
        {
            var current = new JsonObject();
            var unknown = new List<string>();
            lock (bridge.gate)
            {
                foreach (var name in names.Select(n => n?.GetValue<string>() ?? ""))
                {
                    if (!bridge.image.TryGetValue(name, out var variable)) { unknown.Add(name); continue; }
                    lock (subscribed) subscribed[name] = variable.Version;
                    current[name] = JsonValue.Create(variable.Value);
                }
            }
            await SendAsync(new JsonObject
            {
                ["type"] = "subscribe_return", ["success"] = unknown.Count == 0,
                ["message"] = unknown.Count == 0 ? "subscribed" : "UNKNOWN_NODE " + string.Join(", ", unknown)
            }, ct);
            if (current.Count > 0)
                await SendAsync(new JsonObject { ["type"] = "single_read_data", ["signals"] = current }, ct);
        }

        private async Task WriteAsync(JsonObject signals, CancellationToken ct)
        {
            var rejected = new List<string>();
            lock (bridge.gate)
            {
                foreach (var (address, node) in signals)
                {
                    if (!bridge.image.TryGetValue(address, out var variable)) { rejected.Add(address + ": unknown node"); continue; }
                    var value = Coerce(Plain(node), variable.Type, out var error);
                    if (error != null) { rejected.Add(address + ": " + error); continue; }
                    variable.Value = value;
                    variable.Version = ++bridge.version;
                }
            }
            await SendAsync(new JsonObject
            {
                ["type"] = "data_return", ["success"] = rejected.Count == 0,
                ["message"] = rejected.Count == 0 ? "written" : string.Join("; ", rejected)
            }, ct);
        }

        private async Task PublishAsync(CancellationToken ct)
        {
            while (!ct.IsCancellationRequested)
            {
                await Task.Delay(Volatile.Read(ref publishIntervalMs), ct);
                var changed = new JsonObject();
                lock (bridge.gate)
                lock (subscribed)
                {
                    foreach (var name in subscribed.Keys.ToList())
                    {
                        var variable = bridge.image[name];
                        if (variable.Version <= subscribed[name]) continue;
                        subscribed[name] = variable.Version;
                        changed[name] = JsonValue.Create(variable.Value);
                    }
                }
                if (changed.Count > 0)
                    await SendAsync(new JsonObject { ["type"] = "single_subscription_data", ["signals"] = changed }, ct);
            }
        }

        private async Task SendAsync(JsonObject message, CancellationToken ct)
        {
            await sendLock.WaitAsync(ct);
            try
            {
                if (socket.State == WebSocketState.Open)
                    await socket.SendAsync(Encoding.UTF8.GetBytes(message.ToJsonString()), WebSocketMessageType.Text, true, ct);
            }
            finally { sendLock.Release(); }
        }

        private async Task<string?> ReceiveAsync(CancellationToken ct)
        {
            var buffer = new byte[8192];
            using var text = new MemoryStream();
            while (true)
            {
                var result = await socket.ReceiveAsync(buffer, ct);
                if (result.MessageType == WebSocketMessageType.Close) return null;
                text.Write(buffer, 0, result.Count);
                if (result.EndOfMessage) return Encoding.UTF8.GetString(text.ToArray());
            }
        }
    }

    private static object? Plain(JsonNode? node) => node?.GetValueKind() switch
    {
        JsonValueKind.True => true,
        JsonValueKind.False => false,
        JsonValueKind.Number => node.GetValue<JsonElement>().GetDouble(),
        JsonValueKind.String => node.GetValue<string>(),
        _ => null,
    };

    /// <summary>Coerces a value to a variable type: bool, int (whole numbers), float/real/double, string.</summary>
    private static object? Coerce(object? value, string type, out string? error)
    {
        error = null;
        var kind = type.ToLowerInvariant();
        switch (value)
        {
            case null:
                error = "no value";
                return null;
            case bool b when kind.Contains("bool"):
                return b;
            case string s when kind.Contains("string") || kind.Contains("text"):
                return s;
            case IConvertible c when value is not bool and not string && (kind.Contains("float") || kind.Contains("real") || kind.Contains("double")):
                return c.ToDouble(CultureInfo.InvariantCulture);
            case IConvertible c when value is not bool and not string && kind.Contains("int"):
                var d = c.ToDouble(CultureInfo.InvariantCulture);
                if (d != Math.Floor(d)) { error = "not a whole number"; return null; }
                return (long)d;
            default:
                error = $"{value.GetType().Name} does not fit {type}";
                return null;
        }
    }

    private static X509Certificate2 SelfSigned()
    {
        using var key = RSA.Create(2048);
        var request = new CertificateRequest("CN=127.0.0.1", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        using var certificate = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddMinutes(-5), DateTimeOffset.UtcNow.AddDays(1));
        return X509CertificateLoader.LoadPkcs12(certificate.Export(X509ContentType.Pfx), null);
    }
}

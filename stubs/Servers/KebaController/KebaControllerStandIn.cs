// Stand-in for a KEBA controller's web interface as the keba worker (KebaWorker) talks to it: the login
// (POST /rest/v2/auth, {Username,Password} -> {EffectiveToken,Lifetime}; tokens expire after their lifetime), the
// variable browse (GET /rest/v2/variables/{path}?recursive=true with "Authorization: Token …" -> {Data:[{Name,Type,
// Value}]}, computed from the variable image under the dotted path; '/' in the URL path is a '.' level) and the
// WebSocket command channel (/rest/v2/ws?token=…): {Request,Cmd,Args} commands ctp (create topic), atp (add variables
// to a topic), stp (subscribe: publish {Topic,Data:[{Name,Value}]} every CycleTime ms, OnChange variables only when
// they changed), utp (unsubscribe) and wrv (write variables into the image, coerced to their type); every command is
// answered {Request,Status} with 200, 400 (bad command/value), 404 (unknown topic/variable) or 409 (topic exists).
// It listens on 127.0.0.1 on a free port (or the port a test names to come back after a loss).
using System.Collections.Concurrent;
using System.Globalization;
using System.Net;
using System.Net.WebSockets;
using System.Security.Cryptography;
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

namespace dalnebex.Stubs.Servers.KebaController;

public sealed class KebaControllerStandIn : IAsyncDisposable
{
    private sealed class Variable(string type, object? value)
    {
        public string Type { get; } = type;
        public object? Value { get; set; } = value;
        public long Version { get; set; }
    }

    private readonly object gate = new();
    private readonly SortedDictionary<string, Variable> image = new(StringComparer.Ordinal);
    private readonly ConcurrentDictionary<string, DateTime> tokens = new(StringComparer.Ordinal);
    private readonly ConcurrentDictionary<WebSocket, byte> sockets = new();
    private readonly ConcurrentQueue<JsonObject> received = new();
    private long version;
    private WebApplication? app;
    private int tokensIssued;
    private int sessions;

    public string Username { get; init; } = "Admin";
    public string Password { get; init; } = "secret";
    /// <summary>Lifetime of an issued token, in seconds.</summary>
    public int TokenLifetimeSec { get; init; } = 3600;

    public int Port { get; private set; }
    public int TokensIssued => Volatile.Read(ref tokensIssued);
    /// <summary>WebSocket sessions accepted so far.</summary>
    public int Sessions => Volatile.Read(ref sessions);
    /// <summary>Every command the controller received, in order.</summary>
    public IReadOnlyList<JsonObject> Received => received.ToArray();
    /// <summary>Every answer status the controller sent, by command, in order.</summary>
    public IReadOnlyList<(string Cmd, int Status)> Answers
    {
        get { lock (answers) return answers.ToArray(); }
    }
    private readonly List<(string Cmd, int Status)> answers = new();

    /// <summary>Adds (or replaces) a variable of the image. Types: BOOL, SINT..ULINT/BYTE..LWORD, REAL, LREAL,
    /// STRING, or any other word (a structure or array node, browsed but not readable in a topic).</summary>
    public void Define(string name, string type, object? value)
    {
        lock (gate) image[name] = new Variable(type, Coerce(value, type, out _)) { Version = ++version };
    }

    public object? Get(string name)
    {
        lock (gate) return image.TryGetValue(name, out var v) ? v.Value : null;
    }

    /// <summary>A controller-side change: topics carrying it publish it at their next cycle.</summary>
    public void Set(string name, object? value)
    {
        lock (gate)
        {
            var v = image[name];
            v.Value = Coerce(value, v.Type, out _);
            v.Version = ++version;
        }
    }

    public async Task StartAsync(int port = 0)
    {
        var builder = WebApplication.CreateBuilder(new WebApplicationOptions { Args = [] });
        builder.Logging.ClearProviders();
        builder.WebHost.ConfigureKestrel(k => k.Listen(IPAddress.Loopback, port));
        app = builder.Build();
        app.UseWebSockets();
        app.MapPost("/rest/v2/auth", (Func<HttpContext, Task<IResult>>)LoginAsync);
        app.MapGet("/rest/v2/variables/{**path}", (Func<HttpContext, string?, IResult>)Browse);
        app.Map("/rest/v2/ws", ServeWebSocketAsync);
        await app.StartAsync();
        var address = app.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()!.Addresses.First();
        Port = new Uri(address).Port;
    }

    /// <summary>The controller goes away: every WebSocket is cut and the server stops.</summary>
    public async ValueTask DisposeAsync()
    {
        foreach (var socket in sockets.Keys) socket.Abort();
        if (app is null) return;
        await app.StopAsync();
        await app.DisposeAsync();
        app = null;
    }

    private bool TokenValid(string? token) =>
        !string.IsNullOrEmpty(token) && tokens.TryGetValue(token, out var expiry) && expiry > DateTime.UtcNow;

    private async Task<IResult> LoginAsync(HttpContext context)
    {
        JsonNode? body;
        try { body = await JsonNode.ParseAsync(context.Request.Body); }
        catch (JsonException) { return Results.BadRequest(new { Message = "invalid json" }); }
        if (body?["Username"]?.GetValue<string>() != Username || body?["Password"]?.GetValue<string>() != Password)
            return Results.Json(new { Message = "invalid credentials" }, statusCode: StatusCodes.Status401Unauthorized);
        var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(24));
        tokens[token] = DateTime.UtcNow.AddSeconds(TokenLifetimeSec);
        Interlocked.Increment(ref tokensIssued);
        return Results.Json(new { EffectiveToken = token, Lifetime = TokenLifetimeSec });
    }

    private IResult Browse(HttpContext context, string? path)
    {
        var auth = context.Request.Headers.Authorization.ToString();
        if (!auth.StartsWith("Token ", StringComparison.Ordinal) || !TokenValid(auth["Token ".Length..]))
            return Results.StatusCode(StatusCodes.Status401Unauthorized);
        var prefix = string.Join('.', (path ?? "").Split('/', StringSplitOptions.RemoveEmptyEntries));
        var recursive = string.Equals(context.Request.Query["recursive"], "true", StringComparison.OrdinalIgnoreCase);
        int depth = prefix.Length == 0 ? 0 : prefix.Split('.').Length;
        var data = new JsonArray();
        lock (gate)
        {
            var under = image.Where(kv => prefix.Length == 0 || kv.Key == prefix || kv.Key.StartsWith(prefix + ".", StringComparison.Ordinal)).ToList();
            if (under.Count == 0) return Results.Json(new { Message = "no such node: " + prefix }, statusCode: StatusCodes.Status404NotFound);
            foreach (var (name, v) in under)
            {
                if (!recursive && name.Split('.').Length > depth + 1) continue;
                data.Add(new JsonObject { ["Name"] = name, ["Type"] = v.Type, ["Value"] = JsonValue(v.Value) });
            }
        }
        return Results.Content(new JsonObject { ["Data"] = data }.ToJsonString(), "application/json");
    }

    private async Task ServeWebSocketAsync(HttpContext context)
    {
        if (!context.WebSockets.IsWebSocketRequest)
        {
            context.Response.StatusCode = StatusCodes.Status400BadRequest;
            return;
        }
        if (!TokenValid(context.Request.Query["token"].ToString()))
        {
            context.Response.StatusCode = StatusCodes.Status401Unauthorized;
            return;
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

    /// <summary>One WebSocket connection: its topics, their variables and publish cycles.</summary>
    private sealed class Session(KebaControllerStandIn controller, WebSocket socket)
    {
        private sealed class Topic
        {
            public readonly Dictionary<string, (bool OnChange, long SentVersion)> Vars = new(StringComparer.Ordinal);
            public CancellationTokenSource? Publisher;
        }

        private readonly SemaphoreSlim sendLock = new(1, 1);
        private readonly Dictionary<string, Topic> topics = new(StringComparer.Ordinal);

        public async Task RunAsync(CancellationToken aborted)
        {
            try
            {
                while (socket.State == WebSocketState.Open)
                {
                    var text = await ReceiveAsync(aborted);
                    if (text == null) break;
                    JsonObject? message;
                    try { message = JsonNode.Parse(text) as JsonObject; }
                    catch (JsonException) { message = null; }
                    if (message == null)
                    {
                        await SendAsync(new JsonObject { ["Status"] = 400 }, aborted);
                        continue;
                    }
                    controller.received.Enqueue(message);
                    var cmd = message["Cmd"]?.GetValue<string>() ?? "";
                    int status = Handle(cmd, message["Args"] as JsonObject);
                    lock (controller.answers) controller.answers.Add((cmd, status));
                    await SendAsync(new JsonObject { ["Request"] = message["Request"]?.DeepClone(), ["Status"] = status }, aborted);
                }
            }
            finally
            {
                lock (topics) foreach (var t in topics.Values) t.Publisher?.Cancel();
                if (socket.State == WebSocketState.CloseReceived)
                    await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "", CancellationToken.None);
            }
        }

        private int Handle(string cmd, JsonObject? args)
        {
            var name = args?["Name"]?.GetValue<string>();
            if (string.IsNullOrEmpty(name) && cmd != "wrv") return 400;
            lock (topics)
            {
                switch (cmd)
                {
                    case "ctp":
                        if (topics.ContainsKey(name!)) return 409;
                        topics[name!] = new Topic();
                        return 200;
                    case "atp":
                    {
                        if (!topics.TryGetValue(name!, out var topic)) return 404;
                        int status = 200;
                        foreach (var v in args?["Vars"] as JsonArray ?? [])
                        {
                            var varName = v?["Name"]?.GetValue<string>() ?? "";
                            if (!controller.Readable(varName)) { status = 404; continue; }
                            topic.Vars[varName] = (v?["OnChange"]?.GetValue<bool>() ?? false, -1);
                        }
                        return status;
                    }
                    case "stp":
                    {
                        if (!topics.TryGetValue(name!, out var topic)) return 404;
                        int cycle = args?["CycleTime"]?.GetValue<int>() ?? 0;
                        if (cycle <= 0) return 400;
                        topic.Publisher?.Cancel();
                        topic.Publisher = new CancellationTokenSource();
                        _ = PublishAsync(name!, topic, cycle, topic.Publisher.Token);
                        return 200;
                    }
                    case "utp":
                    {
                        if (!topics.TryGetValue(name!, out var topic)) return 404;
                        topic.Publisher?.Cancel();
                        topic.Publisher = null;
                        return 200;
                    }
                    case "wrv":
                        return controller.Write(args?["Vars"] as JsonArray);
                    default:
                        return 400;
                }
            }
        }

        /// <summary>Every cycle: the topic's variables (OnChange ones only when their version moved) as one Data message.</summary>
        private async Task PublishAsync(string name, Topic topic, int cycleMs, CancellationToken ct)
        {
            try
            {
                while (!ct.IsCancellationRequested && socket.State == WebSocketState.Open)
                {
                    var data = new JsonArray();
                    lock (topics)
                    lock (controller.gate)
                    {
                        foreach (var (varName, (onChange, sent)) in topic.Vars.ToList())
                        {
                            var v = controller.image[varName];
                            if (onChange && v.Version == sent) continue;
                            topic.Vars[varName] = (onChange, v.Version);
                            data.Add(new JsonObject { ["Name"] = varName, ["Value"] = JsonValue(v.Value) });
                        }
                    }
                    if (data.Count > 0) await SendAsync(new JsonObject { ["Topic"] = name, ["Data"] = data }, ct);
                    await Task.Delay(cycleMs, ct);
                }
            }
            catch (OperationCanceledException) { }
            catch (WebSocketException) { }
        }

        private async Task SendAsync(JsonObject message, CancellationToken ct)
        {
            var bytes = Encoding.UTF8.GetBytes(message.ToJsonString());
            await sendLock.WaitAsync(ct);
            try
            {
                if (socket.State == WebSocketState.Open)
                    await socket.SendAsync(bytes, WebSocketMessageType.Text, true, ct);
            }
            finally
            {
                sendLock.Release();
            }
        }

        private async Task<string?> ReceiveAsync(CancellationToken ct)
        {
            var buffer = new byte[8192];
            using var ms = new MemoryStream();
            while (true)
            {
                var result = await socket.ReceiveAsync(buffer, ct);
                if (result.MessageType == WebSocketMessageType.Close) return null;
                ms.Write(buffer, 0, result.Count);
                if (result.EndOfMessage) return Encoding.UTF8.GetString(ms.ToArray());
            }
        }
    }

    private bool Readable(string name)
    {
        lock (gate) return image.TryGetValue(name, out var v) && Family(v.Type) != null;
    }

    /// <summary>Writes all variables or none: 404 for an unknown or non-scalar one, 400 for a value of the wrong type.</summary>
    private int Write(JsonArray? vars)
    {
        if (vars == null || vars.Count == 0) return 400;
        lock (gate)
        {
            var staged = new List<(Variable Var, object? Value)>();
            foreach (var v in vars)
            {
                var name = v?["Name"]?.GetValue<string>() ?? "";
                if (!image.TryGetValue(name, out var variable) || Family(variable.Type) == null) return 404;
                var value = Coerce(v?["Value"], variable.Type, out bool ok);
                if (!ok) return 400;
                staged.Add((variable, value));
            }
            foreach (var (variable, value) in staged)
            {
                variable.Value = value;
                variable.Version = ++version;
            }
        }
        return 200;
    }

    private static string? Family(string type) => type.Trim().ToUpperInvariant() switch
    {
        "BOOL" => "bool",
        "SINT" or "INT" or "DINT" or "LINT" or "USINT" or "UINT" or "UDINT" or "ULINT" or "BYTE" or "WORD" or "DWORD" or "LWORD" => "int",
        "REAL" or "LREAL" => "real",
        "STRING" or "WSTRING" => "string",
        _ => null,
    };

    /// <summary>The value in the variable's type (bool, long, double, string); ok=false when it does not fit.</summary>
    private static object? Coerce(object? value, string type, out bool ok)
    {
        ok = true;
        if (value is JsonNode node) value = node.GetValueKind() switch
        {
            JsonValueKind.True => true,
            JsonValueKind.False => false,
            JsonValueKind.Number => node.GetValue<JsonElement>().GetDouble(),
            JsonValueKind.String => node.GetValue<string>(),
            _ => node.ToJsonString(),
        };
        try
        {
            switch (Family(type))
            {
                case "bool":
                    if (value is bool b) return b;
                    if (value is string) { ok = false; return false; }
                    return Convert.ToDouble(value, CultureInfo.InvariantCulture) != 0;
                case "int":
                    if (value is bool or string) { ok = false; return 0L; }
                    var d = Convert.ToDouble(value, CultureInfo.InvariantCulture);
                    if (d != Math.Floor(d)) { ok = false; return 0L; }
                    return (long)d;
                case "real":
                    if (value is bool or string) { ok = false; return 0.0; }
                    return Convert.ToDouble(value, CultureInfo.InvariantCulture);
                case "string":
                    return Convert.ToString(value, CultureInfo.InvariantCulture) ?? "";
                default:
                    return value;   // structure / array node: kept as given
            }
        }
        catch (Exception e) when (e is FormatException or InvalidCastException or OverflowException)
        {
            ok = false;
            return null;
        }
    }

    private static JsonNode? JsonValue(object? value) => value switch
    {
        null => null,
        bool b => b,
        long l => l,
        double d => d,
        string s => s,
        _ => JsonNode.Parse(JsonSerializer.Serialize(value)),
    };
}

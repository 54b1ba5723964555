// Stand-in for a ctrlX CORE's Data Layer REST API: the identity manager's token endpoint, node read/write/browse
// and the event (SSE) subscriptions, over an in-memory node image. HTTPS on 127.0.0.1 and a free port with a
// self-signed certificate (the client must allow untrusted certificates).
using System.Collections.Concurrent;
using System.Net;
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
using Microsoft.AspNetCore.Http.Features;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace dalnebex.Stubs.Servers.CtrlXDataLayer;

/// <summary>A ctrlX CORE Data Layer on loopback. Nodes are set up with <see cref="SetNode"/>; every answer is
/// computed from the request and the node image.</summary>
public sealed class CtrlXDataLayerStandIn : IAsyncDisposable
{
    /// <summary>
    /// Routes every request through HandleAsync, which matches the raw target path: first the token
    /// path, then nodes (read, PUT write, :browse), stateless event streams and named subscriptions
    /// under ApiBase, each of which needs a bearer token that is still in tokens and unexpired.
    /// Every node write bumps the node's version, and StreamAsync sends a node only when its
    /// version differs from the one that stream last sent. Each stream registers its token and
    /// cancellation source in streams, so Offline, RevokeTokens and DisposeAsync can end it. A PUT
    /// must name the node's own type and pass Fits, which checks the JSON kind and, for integer
    /// types, a whole value within range.
    /// </summary>
    private const string TokenPath = "/identity-manager/api/v2/auth/token";
    private const string ApiBase = "/automation/api/v2/";

    private sealed class Node
    {
        public required string Type;
        public JsonNode? Value;
        public long Version;
    }

    private sealed record Subscription(string Id, IReadOnlyList<string> Nodes, int PublishIntervalMs, int KeepaliveIntervalMs, string Token)
    {
        public readonly CancellationTokenSource Closed = new();
    }

    private readonly ConcurrentDictionary<string, Node> nodes = new(StringComparer.Ordinal);
    private readonly ConcurrentDictionary<string, DateTime> tokens = new(StringComparer.Ordinal);
    private readonly ConcurrentDictionary<string, Subscription> subscriptions = new(StringComparer.Ordinal);
    private readonly ConcurrentDictionary<int, (string Token, CancellationTokenSource Cts)> streams = new();
    private readonly byte[] signingKey = RandomNumberGenerator.GetBytes(32);
    private WebApplication? app;
    private int streamIds, logins, writes;
    private volatile bool offline;

    public string Username { get; init; } = "boschrexroth";
    public string Password { get; init; } = "boschrexroth";
    /// <summary>Lifetime of an issued token (its JWT <c>exp</c>).</summary>
    public TimeSpan TokenLifetime { get; set; } = TimeSpan.FromHours(1);
    public int Port { get; private set; }
    public int Logins => Volatile.Read(ref logins);
    public int Writes => Volatile.Read(ref writes);
    public int OpenStreams => streams.Count;
    public IReadOnlyCollection<string> SubscriptionIds => subscriptions.Keys.ToArray();

    /// <summary>While true the device is unreachable: open streams break and every request is cut off.</summary>
    public bool Offline
    {
        get => offline;
        set
        {
            offline = value;
            if (value) CloseStreams(_ => true);
        }
    }

    public static async Task<CtrlXDataLayerStandIn> StartAsync(Action<CtrlXDataLayerStandIn>? setup = null)
    {
        var standIn = new CtrlXDataLayerStandIn();
        setup?.Invoke(standIn);
        await standIn.StartCoreAsync();
        return standIn;
    }

    /// <summary>Creates or overwrites a node of the given Data Layer type (bool8, int8..int64, uint8..uint64,
    /// float32, float64, string).</summary>
    public void SetNode(string path, string type, object? value)
    {
        var node = nodes.GetOrAdd(path, _ => new Node { Type = type });
        lock (node)
        {
            node.Type = type;
            node.Value = JsonSerializer.SerializeToNode(value);
            node.Version++;
        }
    }

    public object? GetValue(string path)
    {
        if (!nodes.TryGetValue(path, out var node)) return null;
        lock (node)
        {
            if (node.Value is not JsonValue v) return null;
            return node.Type switch
            {
                "bool8" => v.GetValue<bool>(),
                "float32" or "float64" => v.GetValue<double>(),
                "string" => v.GetValue<string>(),
                _ => v.GetValue<long>(),
            };
        }
    }

    /// <summary>Invalidates every issued token (as a controller restart or a session purge does); streams opened
    /// with them end.</summary>
    public void RevokeTokens()
    {
        var revoked = tokens.Keys.ToHashSet(StringComparer.Ordinal);
        tokens.Clear();
        CloseStreams(token => revoked.Contains(token));
    }

    private void CloseStreams(Func<string, bool> which)
    {
        foreach (var (_, stream) in streams)
            if (which(stream.Token))
                try { stream.Cts.Cancel(); } catch (ObjectDisposedException) { }
    }

    private async Task StartCoreAsync()
    {
        var certificate = CreateCertificate();
        var builder = WebApplication.CreateSlimBuilder();
        builder.Logging.ClearProviders();
        builder.WebHost.ConfigureKestrel(k => k.Listen(IPAddress.Loopback, 0, l => l.UseHttps(certificate)));
        app = builder.Build();
        app.Run(HandleAsync);
        await app.StartAsync();
        var address = app.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()!.Addresses.First();
        Port = new Uri(address).Port;
    }

    private static X509Certificate2 CreateCertificate()
    {
        using var rsa = RSA.Create(2048);
        var request = new CertificateRequest("CN=ctrlx-core-standin", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        var san = new SubjectAlternativeNameBuilder();
        san.AddIpAddress(IPAddress.Loopback);
        request.CertificateExtensions.Add(san.Build());
        using var cert = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(1));
        return X509CertificateLoader.LoadPkcs12(cert.Export(X509ContentType.Pfx), null);
    }

    private async Task HandleAsync(HttpContext context)
    {
        if (offline)
        {
            context.Abort();
            return;
        }
        var raw = context.Features.Get<IHttpRequestFeature>()!.RawTarget;
        var query = raw.IndexOf('?');
        var path = query < 0 ? raw : raw[..query];
        var method = context.Request.Method;

        if (path == TokenPath)
        {
            if (method == HttpMethods.Post) await LoginAsync(context);
            else if (method == HttpMethods.Delete)
            {
                if (Bearer(context) is { } t) tokens.TryRemove(t, out _);
                context.Response.StatusCode = 204;
            }
            else context.Response.StatusCode = 405;
            return;
        }
        if (!path.StartsWith(ApiBase, StringComparison.Ordinal))
        {
            await Problem(context, 404, "no such endpoint");
            return;
        }
        var token = Bearer(context);
        if (token is null || !tokens.TryGetValue(token, out var expiry) || expiry <= DateTime.UtcNow)
        {
            await Problem(context, 401, "Unauthorized");
            return;
        }
        var rest = path[ApiBase.Length..];
        if (rest.StartsWith("nodes/", StringComparison.Ordinal) || rest == "nodes")
        {
            await NodesAsync(context, method, rest.Length > 6 ? rest[6..] : "");
            return;
        }
        if (rest.StartsWith("events/stateless/nodes/", StringComparison.Ordinal) && method == HttpMethods.Get)
        {
            var list = rest["events/stateless/nodes/".Length..].Split(',').Select(DecodePath).ToList();
            var interval = int.TryParse(context.Request.Query["publishInterval"], out var ms) ? ms : 1000;
            await StreamAsync(context, new Subscription("", list, interval, 60000, token));
            return;
        }
        if (rest.StartsWith("events/", StringComparison.Ordinal) || rest == "events")
        {
            var id = Uri.UnescapeDataString(rest.Length > 7 ? rest[7..] : "");
            if (id.Length == 0 && method == HttpMethods.Post) await CreateSubscriptionAsync(context, token);
            else if (id.Length > 0 && method == HttpMethods.Get)
            {
                if (subscriptions.TryGetValue(id, out var subscription)) await StreamAsync(context, subscription with { Token = token });
                else await Problem(context, 404, "no subscription " + id);
            }
            else if (id.Length > 0 && method == HttpMethods.Delete)
            {
                if (subscriptions.TryRemove(id, out var gone))
                {
                    gone.Closed.Cancel();
                    context.Response.StatusCode = 204;
                }
                else await Problem(context, 404, "no subscription " + id);
            }
            else context.Response.StatusCode = 405;
            return;
        }
        await Problem(context, 404, "no such endpoint");
    }

    private async Task LoginAsync(HttpContext context)
    {
        JsonNode? body;
        try { body = await JsonNode.ParseAsync(context.Request.Body); }
        catch (JsonException) { body = null; }
        var name = body?["name"]?.GetValue<string>();
        var password = body?["password"]?.GetValue<string>();
        if (name != Username || password != Password)
        {
            await Problem(context, 401, "Invalid credentials");
            return;
        }
        var exp = DateTimeOffset.UtcNow + TokenLifetime;
        var token = IssueJwt(name, exp);
        tokens[token] = exp.UtcDateTime;
        Interlocked.Increment(ref logins);
        context.Response.StatusCode = 201;
        await context.Response.WriteAsJsonAsync(new JsonObject { ["access_token"] = token, ["token_type"] = "Bearer" });
    }

    private string IssueJwt(string name, DateTimeOffset exp)
    {
        static string B64(byte[] b) => Convert.ToBase64String(b).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        var header = B64(Encoding.UTF8.GetBytes("{\"alg\":\"HS256\",\"typ\":\"JWT\"}"));
        var payload = B64(Encoding.UTF8.GetBytes(new JsonObject
        {
            ["name"] = name, ["exp"] = exp.ToUnixTimeSeconds(), ["jti"] = Guid.NewGuid().ToString("N"),
        }.ToJsonString()));
        var signature = B64(HMACSHA256.HashData(signingKey, Encoding.ASCII.GetBytes(header + "." + payload)));
        return header + "." + payload + "." + signature;
    }

    private async Task NodesAsync(HttpContext context, string method, string encoded)
    {
        string? kind = null;
        var colon = encoded.LastIndexOf(':');
        if (colon >= 0)
        {
            kind = Uri.UnescapeDataString(encoded[(colon + 1)..]);
            encoded = encoded[..colon];
        }
        var path = DecodePath(encoded);
        if (kind == "browse" && method == HttpMethods.Get)
        {
            var prefix = path.Length == 0 ? "" : path + "/";
            var children = nodes.Keys.Where(k => k.StartsWith(prefix, StringComparison.Ordinal) && k.Length > prefix.Length)
                .Select(k => k[prefix.Length..].Split('/')[0]).Distinct(StringComparer.Ordinal).Order(StringComparer.Ordinal).ToList();
            if (children.Count == 0 && !nodes.ContainsKey(path))
            {
                await Problem(context, 404, "node not found: " + path);
                return;
            }
            await context.Response.WriteAsJsonAsync(new JsonObject { ["type"] = "arstring", ["value"] = new JsonArray(children.Select(c => (JsonNode?)c).ToArray()) });
            return;
        }
        if (kind != null)
        {
            await Problem(context, 400, "unknown request kind: " + kind);
            return;
        }
        if (!nodes.TryGetValue(path, out var node))
        {
            await Problem(context, 404, "node not found: " + path);
            return;
        }
        if (method == HttpMethods.Get)
        {
            await context.Response.WriteAsJsonAsync(Frame(path, node));
            return;
        }
        if (method != HttpMethods.Put)
        {
            context.Response.StatusCode = 405;
            return;
        }
        JsonNode? body;
        try { body = await JsonNode.ParseAsync(context.Request.Body); }
        catch (JsonException) { body = null; }
        var type = body?["type"]?.GetValue<string>();
        var value = body?["value"];
        string nodeType;
        lock (node) nodeType = node.Type;
        if (type != nodeType)
        {
            await Problem(context, 400, $"DL_TYPE_MISMATCH: node {path} is {nodeType}, the request says {type}");
            return;
        }
        if (!Fits(nodeType, value))
        {
            await Problem(context, 400, $"DL_INVALID_VALUE: {value?.ToJsonString() ?? "null"} is no {nodeType}");
            return;
        }
        lock (node)
        {
            node.Value = value!.DeepClone();
            node.Version++;
        }
        Interlocked.Increment(ref writes);
        await context.Response.WriteAsJsonAsync(Frame(path, node));
    }

    /// <summary>Whether a JSON value can be held by a node of the Data Layer type.</summary>
    private static bool Fits(string type, JsonNode? value)
    {
        if (value is not JsonValue v) return false;
        var kind = v.GetValueKind();
        if (type == "bool8") return kind is JsonValueKind.True or JsonValueKind.False;
        if (type == "string") return kind == JsonValueKind.String;
        if (kind != JsonValueKind.Number) return false;
        if (type is "float32" or "float64") return true;
        if (!decimal.TryParse(v.ToJsonString(), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var d)
            || d != decimal.Truncate(d)) return false;
        var (min, max) = type switch
        {
            "int8" => (sbyte.MinValue, sbyte.MaxValue),
            "int16" => (short.MinValue, short.MaxValue),
            "int32" => (int.MinValue, int.MaxValue),
            "int64" => (long.MinValue, long.MaxValue),
            "uint8" => (0m, byte.MaxValue),
            "uint16" => (0m, ushort.MaxValue),
            "uint32" => (0m, uint.MaxValue),
            "uint64" => (0m, ulong.MaxValue),
            _ => (1m, 0m),
        };
        return d >= min && d <= max;
    }

    private async Task CreateSubscriptionAsync(HttpContext context, string token)
    {
        JsonNode? body;
        try { body = await JsonNode.ParseAsync(context.Request.Body); }
        catch (JsonException) { body = null; }
        var browser = body?["browser"];
        var id = browser?["id"]?.GetValue<string>();
        var list = (body?["readValues"] as JsonArray)?.Select(n => n?.GetValue<string>() ?? "").ToList();
        if (string.IsNullOrEmpty(id) || list is null)
        {
            await Problem(context, 400, "a subscription needs browser.id and readValues");
            return;
        }
        var publish = browser!["publishIntervalMs"]?.GetValue<int>() ?? 1000;
        var keepalive = browser["keepaliveIntervalMs"]?.GetValue<int>() ?? 60000;
        var subscription = new Subscription(id, list, Math.Max(10, publish), Math.Max(100, keepalive), token);
        if (!subscriptions.TryAdd(id, subscription))
        {
            await Problem(context, 409, "subscription exists: " + id);
            return;
        }
        context.Response.StatusCode = 201;
        await context.Response.WriteAsJsonAsync(new JsonObject { ["id"] = id, ["nodes"] = list.Count });
    }

    /// <summary>Sends each watched node's value on open and on every change (checked each publish interval),
    /// an error frame for an unknown node, and a keepalive frame when the keepalive interval passes quietly.</summary>
    private async Task StreamAsync(HttpContext context, Subscription subscription)
    {
        var streamId = Interlocked.Increment(ref streamIds);
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(context.RequestAborted, subscription.Closed.Token);
        streams[streamId] = (subscription.Token, cts);
        if (offline || !tokens.ContainsKey(subscription.Token)) cts.Cancel();   // cut off or revoked while the request was on its way
        try
        {
            context.Response.ContentType = "text/event-stream";
            context.Response.Headers.CacheControl = "no-cache";
            await context.Response.Body.FlushAsync(cts.Token);
            var sent = new Dictionary<string, long>(StringComparer.Ordinal);
            var lastFrame = DateTime.UtcNow;
            while (!cts.IsCancellationRequested)
            {
                var text = new StringBuilder();
                foreach (var path in subscription.Nodes)
                {
                    if (!nodes.TryGetValue(path, out var node))
                    {
                        if (sent.TryAdd(path, -1))
                            text.Append("event: error\ndata: ").Append(new JsonObject { ["node"] = path, ["title"] = "node not found" }.ToJsonString()).Append("\n\n");
                        continue;
                    }
                    JsonObject frame;
                    lock (node)
                    {
                        if (sent.TryGetValue(path, out var version) && version == node.Version) continue;
                        sent[path] = node.Version;
                        frame = Frame(path, node);
                    }
                    frame["timestamp"] = DateTime.UtcNow.ToFileTimeUtc();
                    text.Append("event: nodes\ndata: ").Append(frame.ToJsonString()).Append("\n\n");
                }
                if (text.Length == 0 && DateTime.UtcNow - lastFrame >= TimeSpan.FromMilliseconds(subscription.KeepaliveIntervalMs))
                    text.Append("event: keepalive\ndata: {}\n\n");
                if (text.Length > 0)
                {
                    await context.Response.WriteAsync(text.ToString(), cts.Token);
                    await context.Response.Body.FlushAsync(cts.Token);
                    lastFrame = DateTime.UtcNow;
                }
                await Task.Delay(subscription.PublishIntervalMs, cts.Token);
            }
        }
        catch (OperationCanceledException) { }
        catch (IOException) { }
        finally
        {
            streams.TryRemove(streamId, out _);
            if (offline) context.Abort();
        }
    }

    private static JsonObject Frame(string path, Node node)
    {
        lock (node) return new JsonObject { ["node"] = path, ["type"] = node.Type, ["value"] = node.Value?.DeepClone() };
    }

    private static string DecodePath(string encoded) =>
        string.Join('/', encoded.Split('/').Select(Uri.UnescapeDataString));

    private static string? Bearer(HttpContext context)
    {
        var header = context.Request.Headers.Authorization.ToString();
        return header.StartsWith("Bearer ", StringComparison.Ordinal) ? header[7..] : null;
    }

    private static async Task Problem(HttpContext context, int status, string title)
    {
        context.Response.StatusCode = status;
        await context.Response.WriteAsJsonAsync(new JsonObject { ["type"] = "about:blank", ["title"] = title, ["status"] = status });
    }

    public async ValueTask DisposeAsync()
    {
        if (app is null) return;
        CloseStreams(_ => true);
        await app.StopAsync();
        await app.DisposeAsync();
        app = null;
    }
}

// Stand-in for a rosbridge_server (rosbridge v2 JSON protocol over WebSocket) in front of a small ROS graph, as the ros
// worker (RosWorker) talks to it. It keeps a topic table (topic -> type, publisher and subscriber node names, the last
// message): subscribe/unsubscribe register the connection, advertise/unadvertise add a publisher, publish stores the
// message and relays it to every subscribed connection (publishing an unadvertised topic is answered with a status
// "error"). call_service answers the rosapi services (/rosapi/topics, /rosapi/publishers, /rosapi/subscribers,
// /rosapi/message_details) from that table and its typedef table, and std_srvs/srv/SetBool and std_srvs/srv/Trigger
// services from its state: SetBool stores `data` under the service name; a Trigger service guarded by a SetBool
// service succeeds only while that flag is true and counts its calls. An unknown service gets result false with a
// text. Outgoing messages longer than FragmentSize are sent as rosbridge "fragment" ops. Listens on 127.0.0.1.
using System.Collections.Concurrent;
using System.Net;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace dalnebex.Stubs.Servers.Rosbridge;

/// <summary>
/// Serves the rosbridge v2 JSON ops over one WebSocket per client. The topic, service, flag and
/// typedef tables are kept under gate, and each Session handles its own client's ops. Unlike
/// rosbridge_server, call_service reaches no live ROS graph. It answers only the rosapi queries
/// built in here and the std_srvs SetBool, Trigger and Empty services registered through
/// DefineService.
/// </summary>
public sealed class RosbridgeStandIn : IAsyncDisposable
{
    private sealed class TopicEntry(string type)
    {
        public string Type { get; set; } = type;
        public HashSet<string> Publishers { get; } = new(StringComparer.Ordinal);
        public HashSet<string> Subscribers { get; } = new(StringComparer.Ordinal);
        public JsonObject? Last { get; set; }
    }

    private sealed record ServiceEntry(string Type, string? GuardedBy);

    private readonly object gate = new();
    private readonly Dictionary<string, TopicEntry> topics = new(StringComparer.Ordinal);
    private readonly Dictionary<string, ServiceEntry> services = new(StringComparer.Ordinal);
    private readonly Dictionary<string, bool> flags = new(StringComparer.Ordinal);
    private readonly Dictionary<string, int> calls = new(StringComparer.Ordinal);
    private readonly Dictionary<string, JsonObject> typedefs = new(StringComparer.Ordinal);
    private readonly ConcurrentDictionary<Session, byte> sessions = new();
    private readonly ConcurrentQueue<JsonObject> received = new();
    private WebApplication? app;
    private int sessionCount;
    private long fragmentIds;

    public int Port { get; private set; }
    public string Url => $"ws://127.0.0.1:{Port}";
    /// <summary>Outgoing messages longer than this many characters go out as fragments; 0 = never.</summary>
    public int FragmentSize { get; set; }
    /// <summary>Delay before a std_srvs service answers (lets a caller see its busy state).</summary>
    public TimeSpan ServiceDelay { get; set; }
    public int Sessions => Volatile.Read(ref sessionCount);
    public IReadOnlyList<JsonObject> Received => received.ToArray();
    public int FragmentsSent;

    public RosbridgeStandIn()
    {
        DefineType("std_msgs/Float64", ("data", "float64", -1));
        DefineType("std_msgs/Int32", ("data", "int32", -1));
        DefineType("std_msgs/Bool", ("data", "bool", -1));
        DefineType("std_msgs/String", ("data", "string", -1));
        DefineType("builtin_interfaces/Time", ("sec", "int32", -1), ("nanosec", "uint32", -1));
        DefineType("std_msgs/Header", ("stamp", "builtin_interfaces/Time", -1), ("frame_id", "string", -1));
        DefineType("geometry_msgs/Point", ("x", "float64", -1), ("y", "float64", -1), ("z", "float64", -1));
        DefineType("geometry_msgs/Quaternion", ("x", "float64", -1), ("y", "float64", -1), ("z", "float64", -1), ("w", "float64", -1));
        DefineType("geometry_msgs/Pose", ("position", "geometry_msgs/Point", -1), ("orientation", "geometry_msgs/Quaternion", -1));
        DefineType("sensor_msgs/JointState", ("header", "std_msgs/Header", -1), ("name", "string", 0),
            ("position", "float64", 0), ("velocity", "float64", 0), ("effort", "float64", 0));
    }

    /// <summary>A type of the typedef table /rosapi/message_details answers from (fields: name, type, arraylen -1/0/n).</summary>
    public void DefineType(string type, params (string Name, string Type, int ArrayLen)[] fields)
    {
        lock (gate)
            typedefs[type] = new JsonObject
            {
                ["type"] = type,
                ["fieldnames"] = new JsonArray(fields.Select(f => (JsonNode)f.Name).ToArray()),
                ["fieldtypes"] = new JsonArray(fields.Select(f => (JsonNode)f.Type).ToArray()),
                ["fieldarraylen"] = new JsonArray(fields.Select(f => (JsonNode)f.ArrayLen).ToArray()),
                ["examples"] = new JsonArray(fields.Select(f => (JsonNode)"").ToArray()),
                ["constnames"] = new JsonArray(),
                ["constvalues"] = new JsonArray(),
            };
    }

    /// <summary>A topic of the ROS graph with its type and the nodes publishing/subscribing it.</summary>
    public void DefineTopic(string topic, string type, string? publisher = null, string? subscriber = null)
    {
        lock (gate)
        {
            var entry = Topic(topic, type);
            if (publisher != null) entry.Publishers.Add(publisher);
            if (subscriber != null) entry.Subscribers.Add(subscriber);
        }
    }

    /// <summary>A std_srvs/srv/SetBool or std_srvs/srv/Trigger service; a Trigger may be guarded by a SetBool's flag.</summary>
    public void DefineService(string service, string type, string? guardedBy = null)
    {
        lock (gate) services[service] = new ServiceEntry(type, guardedBy);
    }

    public bool Flag(string service) { lock (gate) return flags.GetValueOrDefault(service); }
    public int Calls(string service) { lock (gate) return calls.GetValueOrDefault(service); }
    public JsonObject? Last(string topic) { lock (gate) return topics.TryGetValue(topic, out var t) ? t.Last?.DeepClone().AsObject() : null; }

    /// <summary>A ROS node publishes on a topic: stored and relayed to every subscribed connection.</summary>
    public Task PublishAsync(string topic, JsonObject msg) => RelayAsync(topic, msg, null);

    /// <summary>Sends a raw frame (e.g. a status) to every connection.</summary>
    public async Task BroadcastAsync(JsonObject frame)
    {
        foreach (var s in sessions.Keys) await s.SendAsync(frame, CancellationToken.None);
    }

    public async Task StartAsync(int port = 0)
    {
        var builder = WebApplication.CreateBuilder(new WebApplicationOptions { Args = [] });
        builder.Logging.ClearProviders();
        builder.WebHost.ConfigureKestrel(k => k.Listen(IPAddress.Loopback, port));
        app = builder.Build();
        app.UseWebSockets();
        app.Map("/{**path}", ServeAsync);
        await app.StartAsync();
        var address = app.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()!.Addresses.First();
        Port = new Uri(address).Port;
    }

    public async ValueTask DisposeAsync()
    {
        foreach (var s in sessions.Keys) s.Socket.Abort();
        if (app is null) return;
        await app.StopAsync();
        await app.DisposeAsync();
        app = null;
    }

    private TopicEntry Topic(string topic, string? type)
    {
        if (!topics.TryGetValue(topic, out var entry)) topics[topic] = entry = new TopicEntry(type ?? "");
        else if (!string.IsNullOrEmpty(type)) entry.Type = type;
        return entry;
    }

    private async Task ServeAsync(HttpContext context)
    {
        if (!context.WebSockets.IsWebSocketRequest) { context.Response.StatusCode = 400; return; }
        using var socket = await context.WebSockets.AcceptWebSocketAsync();
        var session = new Session(this, socket, "/rosbridge_client_" + Interlocked.Increment(ref sessionCount));
        sessions[session] = 0;
        try { await session.RunAsync(context.RequestAborted); }
        catch (Exception) when (socket.State != WebSocketState.Open) { }
        catch (OperationCanceledException) { }
        finally
        {
            sessions.TryRemove(session, out _);
            lock (gate)
                foreach (var t in topics.Values) { t.Subscribers.Remove(session.Node); t.Publishers.Remove(session.Node); }
        }
    }

    private async Task RelayAsync(string topic, JsonObject msg, Session? from)
    {
        lock (gate) Topic(topic, null).Last = msg.DeepClone().AsObject();
        var frame = new JsonObject { ["op"] = "publish", ["topic"] = topic, ["msg"] = msg.DeepClone() };
        foreach (var s in sessions.Keys)
            if (s.IsSubscribed(topic)) await s.SendAsync(frame, CancellationToken.None);
    }

    private async Task<(bool Result, JsonNode? Values)> CallAsync(string service, JsonObject? args)
    {
        JsonObject? typedef;
        lock (gate)
        {
            switch (service)
            {
                case "/rosapi/topics":
                    return (true, new JsonObject
                    {
                        ["topics"] = new JsonArray(topics.Keys.Order().Select(k => (JsonNode)k).ToArray()),
                        ["types"] = new JsonArray(topics.OrderBy(p => p.Key).Select(p => (JsonNode)p.Value.Type).ToArray()),
                    });
                case "/rosapi/publishers":
                case "/rosapi/subscribers":
                    var name = (string?)args?["topic"] ?? "";
                    var pub = service.EndsWith("publishers", StringComparison.Ordinal);
                    var nodes = topics.TryGetValue(name, out var t) ? (pub ? t.Publishers : t.Subscribers).Order().ToArray() : [];
                    return (true, new JsonObject { [pub ? "publishers" : "subscribers"] = new JsonArray(nodes.Select(n => (JsonNode)n).ToArray()) });
                case "/rosapi/message_details":
                    var type = Normalize((string?)args?["type"] ?? "");
                    var defs = new JsonArray();
                    var pending = new Stack<string>([type]);
                    var seen = new HashSet<string>(StringComparer.Ordinal);
                    while (pending.TryPop(out var next))
                    {
                        if (!seen.Add(next) || !typedefs.TryGetValue(next, out typedef)) continue;
                        defs.Add(typedef.DeepClone());
                        foreach (var f in typedef["fieldtypes"]!.AsArray()) if (((string)f!).Contains('/')) pending.Push((string)f!);
                    }
                    return defs.Count == 0 ? (false, $"Type {type} is not known") : (true, new JsonObject { ["typedefs"] = defs });
            }
        }
        ServiceEntry? entry;
        lock (gate) services.TryGetValue(service, out entry);
        if (entry is null) return (false, $"Service {service} does not exist");
        if (ServiceDelay > TimeSpan.Zero) await Task.Delay(ServiceDelay);
        lock (gate)
        {
            calls[service] = calls.GetValueOrDefault(service) + 1;
            switch (Normalize(entry.Type))
            {
                case "std_srvs/SetBool":
                    if (args?["data"] is not JsonValue v || !v.TryGetValue<bool>(out var data))
                        return (false, "SetBool request has no boolean data");
                    flags[service] = data;
                    return (true, new JsonObject { ["success"] = true, ["message"] = data ? "enabled" : "disabled" });
                case "std_srvs/Trigger":
                    var ok = entry.GuardedBy is null || flags.GetValueOrDefault(entry.GuardedBy);
                    return (true, new JsonObject
                    {
                        ["success"] = ok,
                        ["message"] = ok ? $"triggered {calls[service]}" : $"{entry.GuardedBy} is not enabled",
                    });
                case "std_srvs/Empty":
                    return (true, new JsonObject());
                default:
                    return (false, $"Service type {entry.Type} is not supported");
            }
        }
    }

    private static string Normalize(string type)
    {
        var parts = type.Split('/');
        return parts.Length == 3 && parts[1] is "msg" or "srv" ? parts[0] + "/" + parts[2] : type;
    }

    private sealed class Session(RosbridgeStandIn server, WebSocket socket, string node)
    {
        private readonly SemaphoreSlim sendLock = new(1, 1);
        private readonly HashSet<string> subscribed = new(StringComparer.Ordinal);
        private readonly HashSet<string> advertised = new(StringComparer.Ordinal);

        public WebSocket Socket => socket;
        public string Node => node;
        public bool IsSubscribed(string topic) { lock (subscribed) return subscribed.Contains(topic); }

        public async Task RunAsync(CancellationToken ct)
        {
            while (await ReceiveAsync(ct) is { } text)
            {
                if (JsonNode.Parse(text) is not JsonObject m) continue;
                server.received.Enqueue(m);
                await HandleAsync(m, ct);
            }
        }

        private async Task HandleAsync(JsonObject m, CancellationToken ct)
        {
            var topic = (string?)m["topic"];
            // An incoming "fragment" op matches no case and is never reassembled, unlike
            // rosbridge_server, which joins fragments back into the whole message.
            switch ((string?)m["op"])
            {
                // Any topic's last stored message is replayed to a new subscriber here, while
                // rosbridge_server only forwards what ROS delivers, so it replays only latched
                // topics. The subscribe fields throttle_rate, queue_length, compression and
                // fragment_size are ignored.
                case "subscribe" when topic != null:
                    lock (subscribed) subscribed.Add(topic);
                    JsonObject? last;
                    lock (server.gate)
                    {
                        var entry = server.Topic(topic, (string?)m["type"]);
                        entry.Subscribers.Add(node);
                        last = entry.Last?.DeepClone().AsObject();
                    }
                    // Latched: a new subscriber gets the topic's last message.
                    if (last != null) await SendAsync(new JsonObject { ["op"] = "publish", ["topic"] = topic, ["msg"] = last }, ct);
                    break;
                case "unsubscribe" when topic != null:
                    lock (subscribed) subscribed.Remove(topic);
                    lock (server.gate) server.Topic(topic, null).Subscribers.Remove(node);
                    break;
                case "advertise" when topic != null:
                    lock (advertised) advertised.Add(topic);
                    lock (server.gate) server.Topic(topic, (string?)m["type"]).Publishers.Add(node);
                    break;
                case "unadvertise" when topic != null:
                    lock (advertised) advertised.Remove(topic);
                    lock (server.gate) server.Topic(topic, null).Publishers.Remove(node);
                    break;
                case "publish" when topic != null && m["msg"] is JsonObject msg:
                    bool known;
                    lock (advertised) known = advertised.Contains(topic);
                    if (!known)
                    {
                        await SendAsync(new JsonObject
                        {
                            ["op"] = "status", ["level"] = "error", ["id"] = (string?)m["id"],
                            ["msg"] = $"publish: topic {topic} was not advertised by this client",
                        }, ct);
                        break;
                    }
                    await server.RelayAsync(topic, msg, this);
                    break;
                case "call_service":
                    var service = (string?)m["service"] ?? "";
                    var id = (string?)m["id"];
                    _ = Task.Run(async () =>
                    {
                        var (result, values) = await server.CallAsync(service, m["args"] as JsonObject);
                        var reply = new JsonObject { ["op"] = "service_response", ["service"] = service, ["values"] = values, ["result"] = result };
                        if (id != null) reply["id"] = id;
                        await SendAsync(reply, CancellationToken.None);
                    }, CancellationToken.None);
                    break;
            }
        }

        public async Task SendAsync(JsonObject frame, CancellationToken ct)
        {
            var text = frame.ToJsonString();
            var size = server.FragmentSize;
            var parts = new List<string>();
            // Fragmenting here follows the server-wide FragmentSize for every outgoing frame,
            // whereas rosbridge_server fragments only when the client asks with fragment_size on
            // its subscribe or call_service.
            if (size > 0 && text.Length > size)
            {
                var id = "fragment_" + Interlocked.Increment(ref server.fragmentIds);
                int total = (text.Length + size - 1) / size;
                for (int i = 0; i < total; i++)
                    parts.Add(new JsonObject
                    {
                        ["op"] = "fragment", ["id"] = id, ["data"] = text.Substring(i * size, Math.Min(size, text.Length - i * size)),
                        ["num"] = i, ["total"] = total,
                    }.ToJsonString());
                Interlocked.Add(ref server.FragmentsSent, total);
            }
            else parts.Add(text);
            await sendLock.WaitAsync(ct);
            try
            {
                foreach (var part in parts)
                    if (socket.State == WebSocketState.Open)
                        await socket.SendAsync(Encoding.UTF8.GetBytes(part), WebSocketMessageType.Text, true, ct);
            }
            catch (WebSocketException) { }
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
}

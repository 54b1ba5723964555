// Stand-in for the remote side of a `webSocket` (WebSocket realtime) interface in client mode: a WebXR /
// remote-control server that the gateway connects out to. Plain ws on 127.0.0.1, one path, JSON frames.
using System.Collections.Concurrent;
using System.Net.WebSockets;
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

namespace dalnebex.Stubs.Servers;

/// <summary>
/// Holds a signal table (name → type, value). A connected gateway's <c>init</c> name and <c>subscribe</c> list are
/// recorded, its <c>signals</c> frames update the table, an <c>import_request</c> is answered with the table
/// (<c>import_answer</c> with <c>signals</c> and <c>signalTypes</c>), and <see cref="PushAsync"/> sends the named
/// entries of the table to every connected gateway as a <c>signals</c> frame.
/// </summary>
public sealed class WebSocketRealtimePeer : IAsyncDisposable
{
    private WebApplication? app;
    private readonly ConcurrentDictionary<Guid, (WebSocket Socket, SemaphoreSlim Lock)> sockets = new();
    private readonly ConcurrentDictionary<string, (string Type, JsonNode? Value)> table = new(StringComparer.Ordinal);
    private readonly ConcurrentQueue<JsonObject> received = new();

    public int Port { get; private set; }
    public string Path { get; private set; } = "/";
    public string? ClientName { get; private set; }
    public IReadOnlyList<string>? Subscribed { get; private set; }
    public string? ApiKeyHeader { get; private set; }
    public int Connections => sockets.Count;
    public IReadOnlyCollection<JsonObject> Received => received.ToArray();

    public static async Task<WebSocketRealtimePeer> StartAsync(string path = "/rt", int port = 0)
    {
        var peer = new WebSocketRealtimePeer { Path = path };
        var builder = WebApplication.CreateSlimBuilder();
        builder.WebHost.UseUrls($"http://127.0.0.1:{port}");
        builder.Logging.ClearProviders();
        var app = builder.Build();
        app.UseWebSockets();
        app.Run(peer.HandleAsync);
        await app.StartAsync();
        var address = app.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()!.Addresses.First();
        peer.Port = new Uri(address).Port;
        peer.app = app;
        return peer;
    }

    public void Set(string name, string type, JsonNode? value) => table[name] = (type, value);

    public JsonNode? Get(string name) => table.TryGetValue(name, out var entry) ? entry.Value : null;

    /// <summary>Sends the named table entries to every connected gateway.</summary>
    public async Task PushAsync(params string[] names)
    {
        var signals = new JsonObject();
        foreach (var name in names)
            signals[name] = table.TryGetValue(name, out var entry) ? entry.Value?.DeepClone() : null;
        await BroadcastAsync(new JsonObject { ["type"] = "signals", ["v"] = 2, ["signals"] = signals });
    }

    private async Task HandleAsync(HttpContext context)
    {
        if (context.Request.Path != Path || !context.WebSockets.IsWebSocketRequest)
        {
            context.Response.StatusCode = StatusCodes.Status404NotFound;
            return;
        }
        ApiKeyHeader = context.Request.Headers["X-Api-Key"].FirstOrDefault();
        using var socket = await context.WebSockets.AcceptWebSocketAsync();
        var id = Guid.NewGuid();
        var sendLock = new SemaphoreSlim(1, 1);
        sockets[id] = (socket, sendLock);
        var buffer = new byte[8192];
        try
        {
            while (true)
            {
                using var message = new MemoryStream();
                WebSocketReceiveResult result;
                do
                {
                    result = await socket.ReceiveAsync(buffer, context.RequestAborted);
                    if (result.MessageType == WebSocketMessageType.Close)
                    {
                        await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "bye", CancellationToken.None);
                        return;
                    }
                    message.Write(buffer, 0, result.Count);
                } while (!result.EndOfMessage);
                if (JsonNode.Parse(message.ToArray()) is JsonObject frame)
                    await OnFrameAsync(frame, socket, sendLock);
            }
        }
        catch (Exception ex) when (ex is WebSocketException or OperationCanceledException) { }
        finally
        {
            sockets.TryRemove(id, out _);
        }
    }

    private async Task OnFrameAsync(JsonObject frame, WebSocket socket, SemaphoreSlim sendLock)
    {
        received.Enqueue(frame);
        switch ((string?)frame["type"])
        {
            case "init":
                ClientName = (string?)frame["name"];
                break;
            case "subscribe":
                Subscribed = frame["subscribe"]?.AsArray().Select(n => (string)n!).ToList();
                break;
            case "signals":
                if (frame["signals"] is JsonObject values)
                    foreach (var (name, value) in values)
                        table[name] = (table.TryGetValue(name, out var old) ? old.Type : "", value?.DeepClone());
                break;
            case "import_request":
                var signals = new JsonObject();
                var types = new JsonObject();
                foreach (var (name, entry) in table.OrderBy(kv => kv.Key, StringComparer.Ordinal))
                {
                    signals[name] = entry.Value?.DeepClone();
                    types[name] = entry.Type;
                }
                await SendAsync(socket, sendLock, new JsonObject
                {
                    ["type"] = "import_answer", ["v"] = 2, ["signals"] = signals, ["signalTypes"] = types,
                });
                break;
        }
    }

    private async Task BroadcastAsync(JsonObject frame)
    {
        foreach (var (socket, sendLock) in sockets.Values)
            await SendAsync(socket, sendLock, frame);
    }

    private static async Task SendAsync(WebSocket socket, SemaphoreSlim sendLock, JsonObject frame)
    {
        var bytes = Encoding.UTF8.GetBytes(frame.ToJsonString());
        await sendLock.WaitAsync();
        try
        {
            if (socket.State == WebSocketState.Open)
                await socket.SendAsync(bytes, WebSocketMessageType.Text, true, CancellationToken.None);
        }
        catch (WebSocketException) { }
        finally
        {
            sendLock.Release();
        }
    }

    public async ValueTask DisposeAsync()
    {
        if (app is null) return;
        foreach (var (socket, _) in sockets.Values)
            socket.Abort();
        await app.StopAsync();
        await app.DisposeAsync();
        app = null;
    }
}

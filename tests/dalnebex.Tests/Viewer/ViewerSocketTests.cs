using System.Diagnostics;
using System.Net.WebSockets;
using System.Text;
using dalnebex.Connect.Core;
using dalnebex.Connect.Workers;
using dalnebex.Tests.Core;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;
using Newtonsoft.Json.Linq;
using Xunit;
using static dalnebex.Tests.Core.Wait;

namespace dalnebex.Tests.Core;

/// <summary>
/// A viewer on <c>/ws</c> (or a peer of another JSON socket, e.g. the multi-user relay): a ClientWebSocket whose
/// received messages are collected in order.
/// </summary>
internal sealed class Viewer : IAsyncDisposable
{
    private readonly ClientWebSocket _socket = new();
    /// <summary>
    /// Locked on every access, because the pump adds messages from its own task while test code
    /// reads them.
    /// </summary>
    private readonly List<JObject> _received = new();
    private Task? _pump;

    /// <summary>
    /// Viewer sockets are /ws, with the session name in the query.
    /// </summary>
    public static Task<Viewer> ConnectAsync(Uri http, string session)
        => OpenAsync(http, "/ws", "session=" + session);

    public static async Task<Viewer> OpenAsync(Uri http, string path, string? query = null)
    {
        var viewer = new Viewer();
        await viewer._socket.ConnectAsync(new UriBuilder(http) { Scheme = "ws", Path = path, Query = query }.Uri, CancellationToken.None);
        // The pump starts at once, so every message is collected in arrival order, whether or not
        // anyone is waiting for it yet.
        viewer._pump = viewer.PumpAsync();
        return viewer;
    }

    /// <summary>
    /// Returns a copy taken under the lock, so callers can enumerate it while the pump keeps
    /// adding.
    /// </summary>
    public IReadOnlyList<JObject> Received { get { lock (_received) return _received.ToList(); } }

    /// <summary>
    /// Each message goes out as one complete text frame. Property names of anonymous objects are
    /// serialised as written.
    /// </summary>
    public Task SendAsync(object message) => _socket.SendAsync(Encoding.UTF8.GetBytes(JObject.FromObject(message).ToString()),
        WebSocketMessageType.Text, true, CancellationToken.None);

    /// <summary>The first message (in arrival order) of <paramref name="type"/> that matches, waited for up to 15 s.</summary>
    public async Task<JObject> NextAsync(string type, Func<JObject, bool>? match = null)
    {
        // Polls every 10 ms and scans from the start each time. Two calls with the same filter
        // return the same message; a later one is reached only with a match that excludes the
        // earlier ones.
        var deadline = Stopwatch.StartNew();
        while (true)
        {
            var found = Received.FirstOrDefault(m => (string?)m["type"] == type && (match is null || match(m)));
            if (found is not null) return found;
            if (deadline.Elapsed > TimeSpan.FromSeconds(15)) throw new TimeoutException("no " + type + " message");
            await Task.Delay(10);
        }
    }

    public Task<JObject> ErrorAsync(string code) => NextAsync("error", m => (string?)m["code"] == code);

    private async Task PumpAsync()
    {
        // A message larger than 64 KiB arrives over several receives and is joined until
        // EndOfMessage.
        var buffer = new byte[64 * 1024];
        try
        {
            while (_socket.State == WebSocketState.Open)
            {
                using var frame = new MemoryStream();
                WebSocketReceiveResult result;
                do
                {
                    result = await _socket.ReceiveAsync(buffer, CancellationToken.None);
                    // A close frame ends the pump, and any partly received message is dropped.
                    if (result.MessageType == WebSocketMessageType.Close) return;
                    frame.Write(buffer, 0, result.Count);
                } while (!result.EndOfMessage);
                // Every message must be a JSON object. A parse failure faults the pump task, and
                // that surfaces when DisposeAsync awaits it.
                var message = JObject.Parse(Encoding.UTF8.GetString(frame.ToArray()));
                lock (_received) _received.Add(message);
            }
        }
        catch (WebSocketException) { }
    }

    public async ValueTask DisposeAsync()
    {
        try
        {
            if (_socket.State == WebSocketState.Open)
                await _socket.CloseAsync(WebSocketCloseStatus.NormalClosure, null, CancellationToken.None);
        }
        catch (WebSocketException) { }
        // The pump is awaited before the socket is disposed, so its pending receive ends through
        // the close handshake.
        if (_pump is not null) await _pump;
        _socket.Dispose();
    }
}

/// <summary>
/// The viewer socket <c>/ws</c> (WebSocketBridge). Through the composed host: init, clock,
/// config get, discover, the lease and viewer writes refused without a licence, config changes broadcast. Behind the
/// licence check (the bridge over a SignalStore with a signal limit, as the test seam gives it, mapped the way
/// Program maps it): data both ways, the writer not echoed, resync, the document lease between sessions.
/// </summary>
[Collection(GatewayCollection.Name)]
public class ViewerSocketTests
{

    [Fact]
    public async Task Viewer_socket_through_the_composed_host()
    {
        await using var host = await GatewayHost.StartAsync();
        await using var a = await Viewer.ConnectAsync(host.Client.BaseAddress!, "a");
        await using var b = await Viewer.ConnectAsync(host.Client.BaseAddress!, "b");

        await a.SendAsync(new { type = "init", name = "viewer a" });
        var answer = await a.NextAsync("import.answer");
        Assert.True((bool)answer["capabilities"]!["lease"]!);
        Assert.Empty((JObject)answer["signals"]!);

        await a.SendAsync(new { type = "clock", requestId = "c1" });
        // Matching on requestId keeps an earlier clock answer from being taken for this one.
        Assert.True((long)(await a.NextAsync("clock", m => (string?)m["requestId"] == "c1"))["timestamp"]! > 0);

        await a.SendAsync(new { type = "config.get", requestId = "g1" });
        Assert.NotNull((await a.NextAsync("config.get.answer"))["config"]!["interfaces"]);

        await a.SendAsync(new { type = "discover", requestId = "d1", interfaceId = "plc1" });
        Assert.Contains("plc1", (string)(await a.NextAsync("discover.answer"))["message"]!);

        // No licence: the lease is refused, and a viewer write is not admitted into the store.
        await a.SendAsync(new { type = "document.lease.request", requestId = "l1", projectId = "p", documentId = "d" });
        Assert.Equal("license-required", (string)(await a.NextAsync("document.lease.answer"))["reason"]!);
        await a.SendAsync(new { type = "data", signals = new { Lamp = true } });
        // The c2 answer is sent after the data frame on the same socket; the test treats it as the
        // point by which the write was handled.
        await a.SendAsync(new { type = "clock", requestId = "c2" });
        await a.NextAsync("clock", m => (string?)m["requestId"] == "c2");
        Assert.False(host.Service<SignalStore>().IsRegistered("Lamp"));
        Assert.Null(host.Service<SignalStore>().Get("Lamp"));

        // A configuration change reaches every viewer as a config message.
        var revision = host.Service<ConfigStore>().Revision;
        var response = await host.Client.PostAsync("/api/interfaces", new StringContent(
            """{"id":"udp1","type":"udp","enabled":false}""", Encoding.UTF8, "application/json"));
        Assert.True(response.IsSuccessStatusCode, await response.Content.ReadAsStringAsync());
        // b never sent init, yet it also receives the config.
        foreach (var viewer in new[] { a, b })
        {
            var config = await viewer.NextAsync("config");
            Assert.Equal(host.Service<ConfigStore>().Instance, (string)config["instance"]!);
            Assert.True((long)config["revision"]! > revision);
        }
        // and an install-settings change as a settings message.
        await host.Service<ConfigStore>().UpdateSettingsAsync(c => c.Performance = dalnebex.Connect.Config.PerformanceLevel.Low);
        Assert.Equal("Low", (string)(await b.NextAsync("settings"))["performance"]!);
    }

    [Fact]
    public async Task Viewer_data_both_ways_behind_the_licence_check()
    {
        await using var gateway = await TestGateway.StartAsync();
        var store = gateway.Store;
        // Registered with its type, so the init answer lists Speed as float.
        store.Register("Speed", "float", 0.0, initialized: true);
        var origins = new List<string>();
        // Records the origin of each Lamp change; a viewer's write carries "viewer:" plus its
        // session name.
        store.SubscribeWithOrigin("Lamp", (_, origin) => { lock (origins) origins.Add(origin); });

        await using var a = await Viewer.ConnectAsync(gateway.Address, "a");
        await using var b = await Viewer.ConnectAsync(gateway.Address, "b");
        await a.SendAsync(new { type = "init" });
        await b.SendAsync(new { type = "init" });
        Assert.Equal("float", (string)(await a.NextAsync("import.answer"))["signalTypes"]!["Speed"]!);
        await b.NextAsync("import.answer");

        // Viewer a writes: the store takes it with a's origin, b receives it.
        await a.SendAsync(new { type = "data", signals = new { Lamp = true } });
        // Waits on the subscription rather than on Get, so the origin has been recorded as well.
        await Until(() => { lock (origins) return origins.Count > 0; }, "Lamp in the store");
        Assert.Equal(true, store.Get("Lamp"));
        lock (origins) Assert.Equal(["viewer:a"], origins);
        // Other data messages may reach b first, so only one carrying Lamp is taken.
        Assert.True((bool)(await b.NextAsync("data", m => m["signals"]!["Lamp"] is not null))["signals"]!["Lamp"]!);

        // A store-side change reaches both; by then a has never been sent its own write back.
        store.Set("Speed", 2.5, "worker");
        await a.NextAsync("data", m => m["signals"]!["Speed"] is not null);
        await b.NextAsync("data", m => m["signals"]!["Speed"] is not null);
        Assert.DoesNotContain(a.Received, m => (string?)m["type"] == "data" && m["signals"]!["Lamp"] is not null);

        // Resync: the viewer's held values are forgotten; the answer names the store's signals and the values
        // the viewer did not write itself come again.
        await a.SendAsync(new { type = "resync-begin", resyncId = "r1" });
        await a.SendAsync(new { type = "data", signals = new { Lamp = false } });
        await a.SendAsync(new { type = "resync-end", resyncId = "r1" });
        var resync = await a.NextAsync("resync");
        // Lamp is listed because a's earlier write put it into the store.
        Assert.Equal(["Lamp", "Speed"], resync["signals"]!.Values<string>());
        store.Set("Speed", 3.0, "worker");
        // Matched on the value 3.0, because the earlier Speed 2.5 message also carries Speed.
        await a.NextAsync("data", m => (double?)m["signals"]!["Speed"] == 3.0);
        // The store's Lamp becomes false through the write sent inside the resync window.
        await Until(() => store.Get("Lamp") is false, "Lamp reset");
        // Even after the resync, a is never sent Lamp, which it wrote itself.
        Assert.DoesNotContain(a.Received, m => (string?)m["type"] == "data" && m["signals"]!["Lamp"] is not null);
    }
}

/// <summary>
/// The viewer socket behind the licence check: the bridge and the /ws mapping of Program, over a SignalStore from its
/// test constructor (signal limit 1000) and a ConfigStore without a licence service, on a free loopback port.
/// </summary>
internal sealed class TestGateway : IAsyncDisposable
{
    private readonly WebApplication _app;
    private readonly string _root;

    private TestGateway(WebApplication app, string root, Uri address)
    {
        _app = app;
        _root = root;
        Address = address;
    }

    public Uri Address { get; }
    public SignalStore Store => _app.Services.GetRequiredService<SignalStore>();
    public ConfigStore Config => _app.Services.GetRequiredService<ConfigStore>();

    public static async Task<TestGateway> StartAsync()
    {
        var root = Directory.CreateTempSubdirectory("dalnebex-ws-").FullName;
        var builder = WebApplication.CreateBuilder();
        // Port 0 takes a free port; the bound address is read back after start.
        builder.WebHost.UseUrls("http://127.0.0.1:0");
        // The signal limit is given as a function that always returns 1000.
        var store = new SignalStore(NullLogger<SignalStore>.Instance, () => 1000);
        var config = new ConfigStore(NullLogger<ConfigStore>.Instance, Path.Combine(root, "connect-config.json"));
        // Loaded from a file in a fresh temporary folder, before the bridge and app are built.
        await config.LoadAsync();
        builder.Services.AddSingleton(store);
        builder.Services.AddSingleton(config);
        // One bridge instance serves both the /ws mapping and, through the factory below, the
        // hosted service, so both share its state.
        builder.Services.AddSingleton(new WebSocketBridge(store, NullLogger<WebSocketBridge>.Instance, config));
        builder.Services.AddHostedService(sp => sp.GetRequiredService<WebSocketBridge>());
        var app = builder.Build();
        // The WebSocket middleware has to come before the mapping, or upgrade requests on /ws are
        // not accepted.
        app.UseWebSockets();
        app.MapViewerSocket();
        await app.StartAsync();
        var address = app.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()!.Addresses.First();
        return new TestGateway(app, root, new Uri(address));
    }

    public async ValueTask DisposeAsync()
    {
        await _app.StopAsync();
        await _app.DisposeAsync();
        // Removing the temporary folder is best effort; an IOException is ignored.
        try { Directory.Delete(_root, true); } catch (IOException) { }
    }
}

/*
 * Drives CtrlXWorker end to end against a CtrlXBridgeStandIn listening on a loopback port. Each
 * network test starts the bridge with four defined variables and builds the worker from an
 * interface JSON that Create points at that bridge. It then runs the worker until Connected and
 * checks the SignalStore values and the messages the bridge recorded. RunAsync returns a
 * disposable that stops the worker, and because await-using disposes in reverse order, the worker
 * stops before the bridge does. Until polls a condition every 20 ms and throws TimeoutException
 * past its limit. UrlAndMessageRules checks the static helpers without any network.
 */
using System.Diagnostics;
using dalnebex.Connect.Config;
using dalnebex.Connect.Core;
using dalnebex.Connect.Workers;
using dalnebex.Stubs.Servers.CtrlXBridge;
using Microsoft.Extensions.Logging.Abstractions;
using Newtonsoft.Json;
using Xunit;

namespace dalnebex.Tests.Workers;

/// <summary>The <c>ctrlx</c> jobs against the ctrlX bridge stand-in (token endpoint + bridge WebSocket) on a free loopback port.</summary>
public class CtrlXWorkerTests
{
    /// <summary>
    /// Default limit for every Until poll and for the token that Stopper hands to StopAsync; the
    /// refresh test passes 25 s instead because its refresh lands about 10 s in.
    /// </summary>
    private static readonly TimeSpan Deadline = TimeSpan.FromSeconds(10);

    /// <summary>
    /// Symbol keys shared by StartBridgeAsync, which defines them on the bridge, and by the signal
    /// snippets and assertions below.
    /// </summary>
    private const string Temp = "sym://Gateway-1/PLC/gvl.rTemp";
    private const string Run = "sym://Gateway-1/PLC/gvl.bRun";
    private const string Count = "sym://Gateway-1/PLC/gvl.iCount";
    private const string SetSpeed = "sym://Gateway-1/PLC/gvl.rSetSpeed_IN";

    [Fact]
    public async Task PlainBridge_InitThenSubscribedValuesArriveUnderTheConfiguredNamesAndTypes()
    {
        await using var bridge = await StartBridgeAsync();
        // Temp gives its type through Type while Run and Count use DataType, so both forms are
        // read; Loose has no ProtocolAddress.
        var (worker, store) = Create(bridge, """
            { "CtrlX": { "PublishIntervalMs": 20 },
              "Signals": [ { "Name": "Temp",  "Type": "OutReal", "ProtocolAddress": "sym://Gateway-1/PLC/gvl.rTemp" },
                           { "Name": "Run",   "DataType": "Bool",  "ProtocolAddress": "sym://Gateway-1/PLC/gvl.bRun" },
                           { "Name": "Count", "DataType": "Int",   "ProtocolAddress": "sym://Gateway-1/PLC/gvl.iCount" },
                           { "Name": "Loose", "DataType": "Int" } ] }
            """);
        // The discard still holds the Stopper, so the worker is stopped when the method ends,
        // before the bridge is disposed.
        await using var _ = await RunAsync(worker);

        // Starting values come from the Define calls in StartBridgeAsync; the double 21.5 must
        // arrive as float 21.5f for an OutReal signal.
        await Until(() => Equals(store.Get("Temp"), 21.5f) && Equals(store.Get("Run"), true) && Equals(store.Get("Count"), 7));
        // A change on the bridge must be pushed through the subscription without the worker asking
        // again.
        bridge.Set(Temp, 22.25);
        bridge.Set(Count, 8);
        await Until(() => Equals(store.Get("Temp"), 22.25f) && Equals(store.Get("Count"), 8));

        Assert.Contains("real", store.GetType("Temp"), StringComparison.OrdinalIgnoreCase);
        Assert.Contains("bool", store.GetType("Run"), StringComparison.OrdinalIgnoreCase);
        Assert.Contains("int", store.GetType("Count"), StringComparison.OrdinalIgnoreCase);
        Assert.Equal(0, store.Get("Loose"));                                   // no protocolAddress: registered, never subscribed

        // Received lists the JSON messages the worker sent, in order: init, then the publish
        // interval, then one subscribe that names only the signals with an address, in any order.
        var sent = bridge.Received;
        Assert.Equal(["init", "data_change_config", "subscribe"], sent.Take(3).Select(m => (string)m["type"]!));
        // The init name carries the interface Id "ct" that Create sets.
        Assert.Equal("init_ct", (string)sent[0]["name"]!);
        Assert.Equal(20, (int)sent[1]["config"]!["publish_interval_ms"]!);
        Assert.Equal(new[] { Temp, Run, Count }.Order(), sent[2]["subscribe"]!.AsArray().Select(n => (string)n!).Order());
        // StatusDetails is read by reflection through Prop; a plain bridge yields the ws scheme
        // and a DirectPort URL with no token query.
        Assert.Equal("ws", Prop(worker.StatusDetails, "scheme"));
        Assert.Equal($"ws://127.0.0.1:{bridge.Port}/", Prop(worker.StatusDetails, "url"));
    }

    [Fact]
    public async Task TokenBridge_StoreWriteReachesTheDeviceOnlyWithAllowWebToPlcAndASeat()
    {
        // Tls puts the bridge behind a token endpoint; Create then carries the port in Address,
        // and this BridgePath has a leading slash while the config's has none.
        await using var bridge = await StartBridgeAsync(new CtrlXBridgeStandIn { Tls = true, BridgePath = "/ctrlx-bridge" });
        var (worker, store) = Create(bridge, """
            { "AllowWebToPlc": true,
              "CtrlX": { "BridgePath": "ctrlx-bridge", "Username": "boschrexroth", "Password": "boschrexroth" },
              "Signals": [ { "Name": "SetSpeed", "Type": "InReal", "ProtocolAddress": "sym://Gateway-1/PLC/gvl.rSetSpeed_IN" } ] }
            """);
        // The gate is read when a write happens, so flipping seat between the two Set calls
        // decides which value leaves the store.
        var seat = false;
        worker.WriteSeatGate = () => seat;
        await using var _ = await RunAsync(worker);
        // Exactly one token is fetched before the socket opens.
        Assert.Equal(1, bridge.TokensIssued);

        store.Set("SetSpeed", 1.5f);                                           // no seat: stays local
        seat = true;
        store.Set("SetSpeed", 2.25f);

        // Only the second value reaches the device; a single data message shows the 1.5 write
        // never went out.
        await Until(() => Equals(bridge.Get(SetSpeed), 2.25));
        Assert.Single(bridge.Received, m => (string)m["type"]! == "data");
        Assert.DoesNotContain(bridge.Received, m => (string)m["type"]! == "subscribe");  // nothing to read
    }

    [Fact]
    public async Task WrongCredentials_FailTheConnectWithTheAuthStatusAndOpenNoSocket()
    {
        await using var bridge = await StartBridgeAsync(new CtrlXBridgeStandIn { Tls = true });
        var (worker, _) = Create(bridge, """
            { "CtrlX": { "Username": "boschrexroth", "Password": "wrong" },
              "Signals": [ { "Name": "Temp", "Type": "OutReal", "ProtocolAddress": "sym://Gateway-1/PLC/gvl.rTemp" } ] }
            """);
        // StartAsync is called directly instead of through RunAsync, because Connected is never
        // reached here.
        await worker.StartAsync(CancellationToken.None);
        try
        {
            await Until(() => worker.Status == WorkerStatus.Error);
            // The 401 from the token endpoint becomes LastError with Status Error, and Sessions 0
            // shows no WebSocket was opened after the failed auth.
            Assert.Equal("ctrlX auth failed: HTTP 401", worker.LastError);
            Assert.Equal(0, bridge.Sessions);
        }
        finally
        {
            await worker.StopAsync(CancellationToken.None);
        }
    }

    [Fact]
    public async Task TokenNearExpiry_ReconnectsWithAFreshTokenAndResubscribes()
    {
        // A 61 s token is due for refresh at once, held off by the 10 s floor between refreshes.
        await using var bridge = await StartBridgeAsync(new CtrlXBridgeStandIn { Tls = true, TokenLifetimeSec = 61 });
        var (worker, store) = Create(bridge, """
            { "CtrlX": { "Username": "boschrexroth", "Password": "boschrexroth", "PublishIntervalMs": 20 },
              "Signals": [ { "Name": "Temp", "Type": "OutReal", "ProtocolAddress": "sym://Gateway-1/PLC/gvl.rTemp" } ] }
            """);
        await using var _ = await RunAsync(worker);
        // Started only once RunAsync saw Connected, which is after the first token was issued, so
        // it can lag the refresh floor's own clock.
        var first = Stopwatch.StartNew();

        // A second token together with a second session shows the worker reconnected instead of
        // reusing the old socket.
        await Until(() => bridge.TokensIssued == 2 && bridge.Sessions == 2, TimeSpan.FromSeconds(25));
        // 8 s rather than the 10 s floor leaves slack for the time between the first token and
        // this stopwatch starting.
        Assert.True(first.Elapsed >= TimeSpan.FromSeconds(8), $"refreshed after {first.Elapsed}, before the refresh floor");
        await Until(() => worker.Status == WorkerStatus.Connected);
        bridge.Set(Temp, 30.5);
        await Until(() => Equals(store.Get("Temp"), 30.5f));
        // Two init messages show the new session repeated the handshake, and the fresh Temp value
        // shows it subscribed again.
        Assert.Equal(2, bridge.Received.Count(m => (string)m["type"]! == "init"));
    }

    [Fact]
    public async Task LostBridge_ReportsTheCloseAndReconnectsAfterTheBackoff()
    {
        // Not await-using: the test disposes this bridge itself mid-run and then reuses its Port.
        var bridge = await StartBridgeAsync();
        var (worker, store) = Create(bridge, """
            { "ReconnectDelaySec": 1, "CtrlX": { "PublishIntervalMs": 20 },
              "Signals": [ { "Name": "Temp", "Type": "OutReal", "ProtocolAddress": "sym://Gateway-1/PLC/gvl.rTemp" } ] }
            """);
        await using var _ = await RunAsync(worker);
        await Until(() => Equals(store.Get("Temp"), 21.5f));

        // Closing the bridge drops the socket under the worker, which must turn this into Error
        // with the close message.
        await bridge.DisposeAsync();
        await Until(() => worker.Status == WorkerStatus.Error);
        var lost = Stopwatch.StartNew();
        Assert.Equal("ctrlX bridge closed the connection", worker.LastError);

        // A new bridge on the same port also starts Temp at 21.5, so setting 40.5 separates its
        // data from the old session's.
        await using var again = await StartBridgeAsync(port: bridge.Port);
        again.Set(Temp, 40.5);
        await Until(() => worker.Status == WorkerStatus.Connected && Equals(store.Get("Temp"), 40.5f));
        // 900 ms rather than 1 s leaves slack for the polling delay before lost started.
        Assert.True(lost.Elapsed >= TimeSpan.FromMilliseconds(900), $"reconnected {lost.Elapsed} after the loss, within the 1 s back-off");
    }

    [Fact]
    public async Task Discovery_InitThenBrowseReturnsEveryVariableWithTypeAndValue()
    {
        await using var bridge = await StartBridgeAsync();
        // No signals are configured; DiscoverAsync browses the bridge without StartAsync.
        var (worker, _) = Create(bridge, """{ "Signals": [] }""");

        using var cts = new CancellationTokenSource(Deadline);
        // Keyed by Name, which for a discovered signal is the full symbol address.
        var found = (await worker.DiscoverAsync(cts.Token)).ToDictionary(s => s.Name);

        Assert.Equal(new[] { Temp, Run, Count, SetSpeed }.Order(), found.Keys.Order());
        var temp = found[Temp];
        // DisplayName is the last path segment; the address serves as both ProtocolAddress and
        // SymbolKey, and browsing leaves the direction Unknown.
        Assert.Equal("gvl.rTemp", temp.DisplayName);
        Assert.Equal("real", temp.DataType);
        Assert.Equal(21.5, Convert.ToDouble(temp.CurrentValue));
        Assert.Equal(Temp, temp.ProtocolAddress);
        Assert.Equal(Temp, temp.SymbolKey);
        Assert.Equal(SignalDirection.Unknown, temp.Direction);
        Assert.Equal(true, found[Run].CurrentValue);
        // Discovery sends exactly init and import, with no subscribe.
        Assert.Equal(["init", "import"], bridge.Received.Select(m => (string)m["type"]!));
    }

    [Fact]
    public void UrlAndMessageRules()
    {
        // Without UseSsl the URL is built from Address and DirectPort, and the token argument is
        // dropped.
        var plain = new CtrlXSettings { Address = "10.0.0.5", DirectPort = 8081 };
        Assert.Equal("ws://10.0.0.5:8081/", CtrlXWorker.BuildWsUrl(plain, "ignored"));

        var ssl = new CtrlXSettings { Address = "plc.local", UseSsl = true };
        // With SSL the token is URL-encoded into the query: "+" becomes %2B and "=" becomes %3D.
        Assert.Equal("wss://plc.local/?token=a%2Bb%3D", CtrlXWorker.BuildWsUrl(ssl, "a+b="));   // "auto" is the bridge root
        ssl.BridgePath = "bridge/ws";
        // A null token adds no query, and BridgePath gains a leading slash.
        Assert.Equal("wss://plc.local/bridge/ws", CtrlXWorker.BuildWsUrl(ssl, null));
        // A port inside Address is kept, and a path that already starts with a slash is not
        // doubled.
        Assert.Equal("wss://plc.local:8443/bridge?token=t", CtrlXWorker.BuildWsUrl(new CtrlXSettings { Address = "plc.local:8443", UseSsl = true, BridgePath = "/bridge" }, "t"));

        // With the settings' default PublishIntervalMs no data_change_config message is built.
        Assert.Null(CtrlXWorker.BuildPublishIntervalMessage(plain));
        var interval = CtrlXWorker.BuildPublishIntervalMessage(new CtrlXSettings { PublishIntervalMs = 0 })!;
        Assert.Equal("data_change_config", interval.Type);
        Assert.Equal("""{"publish_interval_ms":1}""", JsonConvert.SerializeObject(interval.Config));   // clamped to 1 ms

        // ConvertIncoming maps the bridge's JSON values by signal type, regardless of case: a
        // double becomes float for OutReal, a long becomes int for Outint.
        Assert.Equal(3.5f, CtrlXWorker.ConvertIncoming(3.5, "OutReal"));
        Assert.Equal(4, CtrlXWorker.ConvertIncoming(4L, "Outint"));
        Assert.Equal(true, CtrlXWorker.ConvertIncoming(true, "Outbool"));
        // A slash-separated address still yields its last segment as DisplayName when the value is
        // null.
        Assert.Equal("x", CtrlXWorker.ToDiscoveredSignal("data.value/Application.Clock/x", "string", null).DisplayName);
    }

    // ---- helpers ----

    private static object Prop(object? o, string name) => o!.GetType().GetProperty(name)!.GetValue(o)!;

    /// <summary>
    /// Defines all four variables before StartAsync so every session and discovery sees them; port
    /// 0 picks a free port, and a given port reopens one that a disposed bridge held.
    /// </summary>
    private static async Task<CtrlXBridgeStandIn> StartBridgeAsync(CtrlXBridgeStandIn? bridge = null, int port = 0)
    {
        bridge ??= new CtrlXBridgeStandIn();
        bridge.Define(Temp, "real", 21.5);
        bridge.Define(Run, "bool", true);
        bridge.Define(Count, "int", 7);
        bridge.Define(SetSpeed, "real", 0.0);
        await bridge.StartAsync(port);
        return bridge;
    }

    /// <summary>Builds the ctrlX interface as the configuration file holds it and the worker as WorkerManager.CreateWorker does.</summary>
    private static (CtrlXWorker Worker, SignalStore Store) Create(CtrlXBridgeStandIn bridge, string iface)
    {
        // Parsed as a JObject so Id, Type and the connection fields can be added or overwritten
        // before binding.
        var json = Newtonsoft.Json.Linq.JObject.Parse(iface);
        json["Id"] = "ct";
        json["Type"] = "ctrlx";
        var ctrlX = (Newtonsoft.Json.Linq.JObject?)json["CtrlX"] ?? new Newtonsoft.Json.Linq.JObject();
        ctrlX["UseSsl"] = bridge.Tls;
        // With TLS the port travels inside Address; a plain bridge is reached on the bare host
        // through DirectPort.
        ctrlX["Address"] = bridge.Tls ? $"127.0.0.1:{bridge.Port}" : "127.0.0.1";
        if (!bridge.Tls) ctrlX["DirectPort"] = bridge.Port;
        json["CtrlX"] = ctrlX;
        // ObjectCreationHandling.Replace makes collections read from JSON replace the defaults
        // instead of being appended to them.
        var root = JsonConvert.DeserializeObject<ConnectConfig>($$"""{ "Interfaces": [ {{json}} ] }""",
            new JsonSerializerSettings { ObjectCreationHandling = ObjectCreationHandling.Replace })!;
        var config = root.Interfaces[0];
        // Type is compared upper-cased, so the lower-case "ctrlx" set above must match
        // InterfaceType.CtrlX.
        Assert.Equal(InterfaceType.CtrlX, config.Type.ToUpperInvariant());

        var store = new SignalStore(NullLogger<SignalStore>.Instance, () => 1000);
        return (new CtrlXWorker(config, store, NullLogger<CtrlXWorker>.Instance), store);
    }

    private static async Task<IAsyncDisposable> RunAsync(CtrlXWorker worker)
    {
        await worker.StartAsync(CancellationToken.None);
        // Returns only after Connected, so each caller starts with the handshake done.
        await Until(() => worker.Status == WorkerStatus.Connected);
        return new Stopper(worker);
    }

    private sealed class Stopper(CtrlXWorker worker) : IAsyncDisposable
    {
        public async ValueTask DisposeAsync()
        {
            // StopAsync gets a token that cancels after Deadline.
            using var cts = new CancellationTokenSource(Deadline);
            await worker.StopAsync(cts.Token);
        }
    }

    private static async Task Until(Func<bool> condition, TimeSpan? within = null)
    {
        // The end time is fixed up front, so each check runs against one absolute limit, and a
        // condition met on the first check never waits.
        var end = DateTime.UtcNow + (within ?? Deadline);
        while (!condition())
        {
            if (DateTime.UtcNow > end) throw new TimeoutException("condition not met in time");
            await Task.Delay(20);
        }
    }
}

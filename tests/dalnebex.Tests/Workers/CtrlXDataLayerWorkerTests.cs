using System.Diagnostics;
using System.Text;
using dalnebex.Connect.Config;
using dalnebex.Connect.Core;
using dalnebex.Connect.Protocols.CtrlXDataLayer;
using dalnebex.Connect.Workers;
using dalnebex.Stubs.Servers.CtrlXDataLayer;
using Microsoft.Extensions.Logging.Abstractions;
using Newtonsoft.Json;
using Xunit;
using static dalnebex.Tests.Core.Wait;

namespace dalnebex.Tests.Workers;

/// <summary>The <c>ctrlx-datalayer</c> job: CtrlXDataLayerWorker against the loopback Data Layer REST+SSE stand-in.</summary>
public class CtrlXDataLayerWorkerTests
{
    /// <summary>The interface as the configuration file holds it, read the way ConfigStore reads it.</summary>
    private static InterfaceConfig Interface(CtrlXDataLayerStandIn device, string signals, bool allowWebToPlc = false,
        string extra = "") =>
        JsonConvert.DeserializeObject<InterfaceConfig>($$"""
            {"id":"dl1","type":"ctrlx-datalayer","enabled":true,"allowWebToPlc":{{(allowWebToPlc ? "true" : "false")}},
             "updateCycleMs":10,"reconnectDelaySec":1,
             "ctrlXDataLayer":{"address":"127.0.0.1","port":{{device.Port}},"username":"{{device.Username}}",
               "password":"{{device.Password}}","allowUntrustedCertificate":true,"publishIntervalMs":20,
               "keepaliveIntervalMs":1000,"maxSubscriptionNodes":2{{extra}}},
             "signals":[{{signals}}]}
            """, new JsonSerializerSettings { ObjectCreationHandling = ObjectCreationHandling.Replace })!;

    /// <summary>
    /// The write seat is always granted, so only allowWebToPlc decides whether writes go out.
    /// </summary>
    private static (CtrlXDataLayerWorker Worker, SignalStore Store) Create(InterfaceConfig config)
    {
        var store = new SignalStore(NullLogger<SignalStore>.Instance, () => 1000);
        var worker = new CtrlXDataLayerWorker(config, store, NullLogger<CtrlXDataLayerWorker>.Instance) { WriteSeatGate = () => true };
        return (worker, store);
    }

    /// <summary>
    /// The finally block stops the worker even when the body throws. Callers can then check cleanup
    /// after Run returns.
    /// </summary>
    private static async Task Run(CtrlXDataLayerWorker worker, Func<Task> body)
    {
        await worker.StartAsync(CancellationToken.None);
        try { await body(); }
        finally { await worker.StopAsync(CancellationToken.None); }
    }

    /// <summary>
    /// Five nodes of five different Data Layer types, including an indexed array element.
    /// </summary>
    private static Task<CtrlXDataLayerStandIn> Device() => CtrlXDataLayerStandIn.StartAsync(d =>
    {
        d.SetNode("plc/app/Application/sym/PLC_PRG/bRun", "bool8", true);
        d.SetNode("plc/app/Application/sym/PLC_PRG/iCount", "int32", -7);
        d.SetNode("plc/app/Application/sym/PLC_PRG/fSpeed", "float64", 1.5);
        d.SetNode("plc/app/Application/sym/PLC_PRG/sMode", "string", "auto");
        d.SetNode("plc/app/Application/sym/PLC_PRG/aPos[1]", "int16", 3);
    });

    /// <summary>
    /// count uses a leading slash and still resolves. speed has only a dataType, and the worker
    /// derives its type family from it.
    /// </summary>
    private const string ReadSignals = """
        {"name":"run","protocolAddress":"plc/app/Application/sym/PLC_PRG/bRun","type":"Outbool"},
        {"name":"count","protocolAddress":"/plc/app/Application/sym/PLC_PRG/iCount","type":"Outint"},
        {"name":"speed","protocolAddress":"plc/app/Application/sym/PLC_PRG/fSpeed","dataType":"float64"},
        {"name":"mode","protocolAddress":"plc/app/Application/sym/PLC_PRG/sMode","type":"Outstring"},
        {"name":"pos1","protocolAddress":"plc/app/Application/sym/PLC_PRG/aPos[1]","type":"Outint"}
        """;

    [Fact]
    public async Task Read_NodeValuesArriveThroughTheSubscriptionsUnderTheirNamesAndTypes()
    {
        await using var device = await Device();
        var (worker, store) = Create(Interface(device, ReadSignals));
        await Run(worker, async () =>
        {
            await Until(() => worker.Status == WorkerStatus.Connected, "connect");
            // All values are expected to be in the store as soon as the status reads Connected.
            Assert.Equal(3, store.Get("pos1"));
            Assert.Equal("auto", store.Get("mode"));
            Assert.Equal(true, store.Get("run"));
            Assert.Equal(-7, store.Get("count"));
            // The float64 1.5 is stored as the float 1.5f.
            Assert.Equal(1.5f, store.Get("speed"));
            Assert.Equal("Outfloat", store.GetType("speed"));   // the Data Layer type names the family
            // Five nodes, at most two per subscription.
            await Until(() => device.SubscriptionIds.Count == 3 && device.OpenStreams == 3, "three streams");

            device.SetNode("plc/app/Application/sym/PLC_PRG/iCount", "int32", 123456);
            device.SetNode("plc/app/Application/sym/PLC_PRG/fSpeed", "float64", -2.25);
            device.SetNode("plc/app/Application/sym/PLC_PRG/bRun", "bool8", false);
            await Until(() => Equals(store.Get("count"), 123456) && Equals(store.Get("speed"), -2.25f)
                && Equals(store.Get("run"), false), "changed values over SSE");
            Assert.Empty(worker.SignalIssues);
        });
        // Checked after Run has stopped the worker: stopping removes the subscriptions on the
        // device.
        await Until(() => device.SubscriptionIds.Count == 0, "subscriptions deleted on stop");
    }

    [Fact]
    public async Task Read_PolledSignalsAreReadOverRestWithoutASubscription()
    {
        await using var device = await Device();
        // count is polled every 20 ms, and mode turns subscription off. Neither should open a
        // subscription.
        var (worker, store) = Create(Interface(device, """
            {"name":"count","protocolAddress":"plc/app/Application/sym/PLC_PRG/iCount","type":"Outint","pollValue":true,"pollCycleMs":20},
            {"name":"mode","protocolAddress":"plc/app/Application/sym/PLC_PRG/sMode","type":"Outstring","subscribeValue":false}
            """));
        await Run(worker, async () =>
        {
            await Until(() => Equals(store.Get("count"), -7) && Equals(store.Get("mode"), "auto"), "first values");
            device.SetNode("plc/app/Application/sym/PLC_PRG/iCount", "int32", 99);
            device.SetNode("plc/app/Application/sym/PLC_PRG/sMode", "string", "manual");
            await Until(() => Equals(store.Get("count"), 99) && Equals(store.Get("mode"), "manual"), "polled values");
            Assert.Empty(device.SubscriptionIds);
            Assert.Equal(0, device.OpenStreams);
        });
    }

    /// <summary>
    /// setCount has no dataType, so it takes the int family's default. setRun and setSmall name
    /// their Data Layer types.
    /// </summary>
    private const string WriteSignals = """
        {"name":"setCount","protocolAddress":"plc/app/Application/sym/PLC_PRG/iSet","type":"Inint"},
        {"name":"setSpeed","protocolAddress":"plc/app/Application/sym/PLC_PRG/fSet","type":"Infloat"},
        {"name":"setRun","protocolAddress":"plc/app/Application/sym/PLC_PRG/bSet","type":"Inbool","dataType":"bool8"},
        {"name":"setSmall","protocolAddress":"plc/app/Application/sym/PLC_PRG/wSet","type":"Inint","dataType":"uint16"}
        """;

    /// <summary>
    /// Seeds each target node with the type the worker is expected to send.
    /// </summary>
    private static void WriteNodes(CtrlXDataLayerStandIn d)
    {
        d.SetNode("plc/app/Application/sym/PLC_PRG/iSet", "int64", 0);
        d.SetNode("plc/app/Application/sym/PLC_PRG/fSet", "float64", 0.0);
        d.SetNode("plc/app/Application/sym/PLC_PRG/bSet", "bool8", false);
        d.SetNode("plc/app/Application/sym/PLC_PRG/wSet", "uint16", 0);
    }

    [Fact]
    public async Task Write_StoreWritesReachTheNodesWithTheirDataLayerTypes()
    {
        await using var device = await CtrlXDataLayerStandIn.StartAsync(WriteNodes);
        var (worker, store) = Create(Interface(device, WriteSignals, allowWebToPlc: true));
        await Run(worker, async () =>
        {
            await Until(() => worker.Status == WorkerStatus.Connected, "connect");
            store.Set("setCount", 42);
            store.Set("setSpeed", 2.5f);
            store.Set("setRun", true);
            // 65535 is the uint16 maximum and must arrive unchanged.
            store.Set("setSmall", 65535);
            await Until(() => Equals(device.GetValue("plc/app/Application/sym/PLC_PRG/iSet"), 42L)
                && Equals(device.GetValue("plc/app/Application/sym/PLC_PRG/fSet"), 2.5)
                && Equals(device.GetValue("plc/app/Application/sym/PLC_PRG/bSet"), true)
                && Equals(device.GetValue("plc/app/Application/sym/PLC_PRG/wSet"), 65535L), "writes on the device");
            Assert.Empty(worker.SignalIssues);
        });
    }

    [Fact]
    public async Task Write_WithoutAllowWebToPlcNothingReachesTheDevice()
    {
        await using var device = await CtrlXDataLayerStandIn.StartAsync(d =>
        {
            WriteNodes(d);
            d.SetNode("beat", "int32", 0);
        });
        // An output node named beat is added so the test can tell when process passes have run.
        var (worker, store) = Create(Interface(device, WriteSignals + """,{"name":"beat","protocolAddress":"beat","type":"Outint"}"""));
        await Run(worker, async () =>
        {
            await Until(() => worker.Status == WorkerStatus.Connected, "connect");
            store.Set("setCount", 42);
            // Several process passes: the beat comes back only after the writes have been looked at.
            for (var i = 1; i <= 3; i++)
            {
                device.SetNode("beat", "int32", i);
                // Each new beat value proves another pass has run while setCount sat in the store.
                await Until(() => Equals(store.Get("beat"), i), "beat " + i);
            }
            // No write request arrived, and iSet still holds its seeded 0.
            Assert.Equal(0, device.Writes);
            Assert.Equal(0L, device.GetValue("plc/app/Application/sym/PLC_PRG/iSet"));
        });
    }

    [Fact]
    public async Task BadAddresses_BecomeSignalIssuesWhileTheRestRuns()
    {
        await using var device = await CtrlXDataLayerStandIn.StartAsync(d =>
        {
            WriteNodes(d);
            d.SetNode("plc/app/Application/sym/PLC_PRG/iNarrow", "int32", 0);
            d.SetNode("plc/app/Application/sym/PLC_PRG/iCount", "int32", 5);
        });
        // Covers an address absent on the device, an empty address, an Inint aimed at an int32
        // node, and a good write.
        var (worker, store) = Create(Interface(device, """
            {"name":"count","protocolAddress":"plc/app/Application/sym/PLC_PRG/iCount","type":"Outint"},
            {"name":"ghost","protocolAddress":"plc/app/Application/sym/PLC_PRG/nope","type":"Outint"},
            {"name":"empty","protocolAddress":"","type":"Outint"},
            {"name":"narrow","protocolAddress":"plc/app/Application/sym/PLC_PRG/iNarrow","type":"Inint"},
            {"name":"setCount","protocolAddress":"plc/app/Application/sym/PLC_PRG/iSet","type":"Inint"}
            """, allowWebToPlc: true));
        await Run(worker, async () =>
        {
            await Until(() => worker.Status == WorkerStatus.Connected, "connect");
            Assert.Equal(5, store.Get("count"));
            var issues = worker.SignalIssues.ToDictionary(i => i.Signal);
            // A missing node counts as AddressInvalid, and an empty address as ConfigError.
            Assert.Equal(SignalIssueKind.AddressInvalid, issues["ghost"].Kind);
            Assert.Equal(SignalIssueKind.ConfigError, issues["empty"].Kind);
            await Until(() => device.OpenStreams == 1, "one stream");
            Assert.Single(device.SubscriptionIds);   // only the good node is subscribed

            // int64 (the int family's default) into an int32 node: the controller refuses it, the link stays.
            store.Set("narrow", 7);
            // Queued beside the refused write, to show one refusal does not block others.
            store.Set("setCount", 8);
            await Until(() => worker.SignalIssues.Any(i => i.Signal == "narrow"), "write refusal issue");
            await Until(() => Equals(device.GetValue("plc/app/Application/sym/PLC_PRG/iSet"), 8L), "the good write");
            Assert.Equal(SignalIssueKind.WriteError, worker.SignalIssues.Single(i => i.Signal == "narrow").Kind);
            // The refusal only adds an issue: the link stays up and there is no second login.
            Assert.Equal(WorkerStatus.Connected, worker.Status);
            Assert.Equal(1, device.Logins);
        });
    }

    [Fact]
    public async Task LostDevice_ErrorsThenReconnectsAfterTheBackoff()
    {
        await using var device = await Device();
        var (worker, store) = Create(Interface(device, ReadSignals));
        await Run(worker, async () =>
        {
            await Until(() => Equals(store.Get("count"), -7) && device.OpenStreams == 3, "first value and the streams");
            device.Offline = true;
            var lost = Stopwatch.StartNew();
            await Until(() => worker.Status == WorkerStatus.Error, "error after loss");
            // Changed while offline, so seeing 77 proves a fresh read after reconnecting.
            device.SetNode("plc/app/Application/sym/PLC_PRG/iCount", "int32", 77);
            device.Offline = false;
            await Until(() => Equals(store.Get("count"), 77), "value after the reconnect");
            // reconnectDelaySec is 1, so the value cannot return in under a second.
            Assert.True(lost.Elapsed >= TimeSpan.FromSeconds(1), "reconnected without a back-off: " + lost.Elapsed);
            await Until(() => worker.Status == WorkerStatus.Connected, "connected again");
            // One login at the start and one after the reconnect.
            Assert.Equal(2, device.Logins);
        });
    }

    [Fact]
    public async Task RevokedToken_LogsInAgainAndResubscribes()
    {
        await using var device = await Device();
        var (worker, store) = Create(Interface(device, ReadSignals));
        await Run(worker, async () =>
        {
            await Until(() => Equals(store.Get("count"), -7), "first value");
            // Tokens are revoked, and the worker must log in again and resubscribe.
            device.RevokeTokens();
            await Until(() => device.Logins == 2, "second login", 15);
            device.SetNode("plc/app/Application/sym/PLC_PRG/iCount", "int32", 5);
            await Until(() => Equals(store.Get("count"), 5), "value after the re-login", 15);
        });
    }

    [Fact]
    public async Task Discover_BrowsesBelowTheRootsAndListsTheScalarLeaves()
    {
        // arr holds an array type, so it should not be listed as a scalar leaf.
        await using var device = await CtrlXDataLayerStandIn.StartAsync(d =>
        {
            d.SetNode("plc/app/Application/sym/PLC_PRG/bRun", "bool8", true);
            d.SetNode("plc/app/Application/sym/PLC_PRG/fSpeed", "float64", 1.0);
            d.SetNode("plc/app/Application/sym/PLC_PRG/arr", "arint16", new[] { 1, 2 });
            d.SetNode("motion/axs/X/state/values/actual/pos", "float64", 0.5);
        });
        var (worker, _) = Create(Interface(device, ""));
        var all = await worker.DiscoverAsync(CancellationToken.None);
        // With no browse roots set, discovery covers both the plc and motion trees.
        Assert.Equal(new[] { "motion/axs/X/state/values/actual/pos", "plc/app/Application/sym/PLC_PRG/bRun", "plc/app/Application/sym/PLC_PRG/fSpeed" },
            all.Select(s => s.ProtocolAddress).Order(StringComparer.Ordinal));
        var run = all.Single(s => s.Name.EndsWith("bRun"));
        // The display name is the last path segment, and the Data Layer type is kept as DataType.
        Assert.Equal(("bRun", "bool8", SignalDirection.Read), (run.DisplayName, run.DataType, run.Direction));

        // A root given with a leading slash still limits discovery to that subtree.
        var (rooted, _) = Create(Interface(device, "", extra: ""","browseRootPaths":["/motion"]"""));
        Assert.Equal(new[] { "motion/axs/X/state/values/actual/pos" }, (await rooted.DiscoverAsync(CancellationToken.None)).Select(s => s.ProtocolAddress));
    }

    [Fact]
    public void NodePathAndSseFraming_Rules()
    {
        // Each segment is escaped on its own: '/' stays, brackets, quotes, blanks and ':' do not.
        Assert.Equal("plc/app/a%5B1%5D/%22x%20y%22/n%3Am", CtrlXNodePath.EncodePath("plc/app/a[1]/\"x y\"/n:m"));
        // The URL is the base, then /automation/api/v2/nodes/, then the encoded path, then ":" and
        // the action.
        Assert.Equal("https://h:8443/automation/api/v2/nodes/a/b%5B0%5D:browse", CtrlXNodePath.NodeUrl("https://h:8443", "a/b[0]", "browse"));
        // Port 443 is left out of the base URL.
        Assert.Equal("https://h/identity-manager/api/v2/auth/token",
            CtrlXNodePath.AuthTokenUrl(CtrlXNodePath.BaseUrl(new CtrlXDataLayerSettings { Address = "h", Port = 443 })));

        // A block joins multi-line data, ignores comments and takes one leading blank off a value.
        var ev = CtrlXSseParser.ParseBlock(new[] { ":keepalive", "event: nodes", "id:7", "data: {\"node\":\"a/b\",", "data: \"value\":1.5}" })!.Value;
        // The two data lines are joined with "\n", and the ":keepalive" comment line is dropped.
        Assert.Equal(("nodes", "7", "{\"node\":\"a/b\",\n\"value\":1.5}"), (ev.Event, ev.Id, ev.Data));
        // A block with nothing but a comment yields no event.
        Assert.Null(CtrlXSseParser.ParseBlock(new[] { ": only a comment" }));
        var update = CtrlXSseParser.ParseNodeUpdate(ev.Data)!.Value;
        Assert.Equal(("a/b", 1.5), (update.Node, update.Value));
        // JSON without a node, or text that is not JSON, yields null.
        Assert.Null(CtrlXSseParser.ParseNodeUpdate("{\"value\":1}"));
        Assert.Null(CtrlXSseParser.ParseNodeUpdate("not json"));

        // Chunks of at most N nodes, each subscription carrying its browser id and the trigger rule.
        var chunks = CtrlXSubscriptionBody.Chunk(new[] { "a", "b", "c", "d", "e" }, 2);
        // Five nodes with a limit of 2 give chunks of 2, 2 and 1.
        Assert.Equal(new[] { 2, 2, 1 }, chunks.Select(c => c.Count));
        var body = CtrlXSubscriptionBody.Build(new CtrlXDataLayerSettings { PublishIntervalMs = 50 }, CtrlXSubscriptionBody.SubscriptionId("dl1", 3, 1), chunks[2]);
        // The subscription id joins the interface id and both numbers with underscores.
        Assert.Equal("dl1_3_1", (string)body["browser"]!["id"]!);
        Assert.Equal(50, (int)body["browser"]!["publishIntervalMs"]!);
        Assert.Equal("e", (string)body["readValues"]![0]!);
    }

    [Fact]
    public void TypeMapAndTokenExpiry_Rules()
    {
        // A blank or null dataType takes the family default, and a bool signal maps to boolean
        // even when the dataType says "word". A named dataType is lowercased, so "UInt16" becomes
        // uint16.
        Assert.Equal("int64", CtrlXDataLayerTypeMap.WireToDataLayerType("Inint", ""));
        Assert.Equal("float64", CtrlXDataLayerTypeMap.WireToDataLayerType("Infloat", null));
        Assert.Equal("boolean", CtrlXDataLayerTypeMap.WireToDataLayerType("Inbool", "word"));
        Assert.Equal("uint16", CtrlXDataLayerTypeMap.WireToDataLayerType("Inint", "UInt16"));
        Assert.True(CtrlXDataLayerTypeMap.IsSupported("Infloat", "float32"));
        Assert.True(CtrlXDataLayerTypeMap.IsSupported("Inbool", "bool8"));
        // The string family and array types cannot be written.
        Assert.False(CtrlXDataLayerTypeMap.IsSupported("Instring", ""));
        Assert.False(CtrlXDataLayerTypeMap.IsSupported("Inint", "arint16"));

        // Base64url without padding, the encoding JWT segments use.
        static string B64(string s) => Convert.ToBase64String(Encoding.UTF8.GetBytes(s)).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        var exp = DateTimeOffset.UtcNow.AddMinutes(20).ToUnixTimeSeconds();
        // An unsigned token that expires 20 minutes from now.
        var token = B64("{\"alg\":\"none\"}") + "." + B64("{\"exp\":" + exp + "}") + ".x";
        // The expiry is the token's exp minus 30 seconds.
        Assert.Equal(DateTimeOffset.FromUnixTimeSeconds(exp).UtcDateTime.AddSeconds(-30), CtrlXDataLayerClient.DecodeJwtExpiry(token, 10));
        // A token that is not a JWT falls back to now plus the given minutes, here 10.
        var fallback = CtrlXDataLayerClient.DecodeJwtExpiry("opaque", 10) - DateTime.UtcNow;
        Assert.InRange(fallback.TotalMinutes, 9.9, 10.1);
    }
}

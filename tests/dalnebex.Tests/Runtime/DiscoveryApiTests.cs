/*
 * Exercises the gateway's discovery routes: browsing a connected Festo worker's variables,
 * importing a Festo variable list as typed candidates, and binding candidates into the
 * configuration. The composed GatewayHost holds no licence, so no worker runs on its own; the
 * first test registers and starts one by hand and then sees bind refused with a limit of 0. The
 * second builds the same routes over a WorkerManager without a licence check, so a bind succeeds
 * and the restarted worker fills the signal. The last two tests pin down DiscoveryResultCache
 * address resolution and the import route's refusals.
 */
using System.Net;
using System.Text;
using System.Text.Json;
using dalnebex.Connect.Api;
using dalnebex.Connect.Core;
using dalnebex.Connect.Protocols.Festo;
using dalnebex.Connect.Protocols.TwinCat;
using dalnebex.Connect.Workers;
using dalnebex.Tests.Core;
using dalnebex.Tests.Workers;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Newtonsoft.Json;
using Xunit;
using static dalnebex.Tests.Core.Wait;

namespace dalnebex.Tests.Runtime;

/// <summary>Discovery (browse, Festo variable-list import, bind) through the composed host and behind the licence check.</summary>
[Collection(GatewayCollection.Name)]
public class DiscoveryApiTests
{
    /// <summary>
    /// Prefix of every device variable path and of every expected address, so browsed, imported and
    /// bound paths are compared as full strings.
    /// </summary>
    private const string Root = "Arp.Plc.Eclr/";

    /// <summary>
    /// Wraps a JSON literal as a UTF-8 application/json body, the form used for bind and for the
    /// JSON import case.
    /// </summary>
    private static StringContent Json(string json) => new(json, Encoding.UTF8, "application/json");

    /// <summary>
    /// Parses the whole body as JSON, so every route checked with it must answer with a JSON body,
    /// errors included.
    /// </summary>
    private static async Task<JsonElement> ReadAsync(HttpResponseMessage response) =>
        JsonDocument.Parse(await response.Content.ReadAsStringAsync()).RootElement;

    private static RscDeviceStandIn Device()
    {
        var device = new RscDeviceStandIn();
        device.Add(Root + "V1.Pressure", "REAL", 2.5f);
        device.Add(Root + "V1.Count", "DINT", 70000);
        device.Add(Root + "V1.Raw", "TIME", 0);   // no signal kind: not offered
        return device;
    }

    /// <summary>
    /// A single enabled festo interface aimed at the device's own loopback port, with an empty
    /// signal list, so any signal found on the interface later was added by bind.
    /// </summary>
    private static string FestoConfig(RscDeviceStandIn device) => JsonConvert.SerializeObject(new
    {
        interfaces = new[]
        {
            new
            {
                id = "festo1", type = "festo", enabled = true, updateCycleMs = 20, reconnectDelaySec = 1,
                festo = new { host = "127.0.0.1", port = device.Port, username = "admin", password = "s3cret", useSubscription = false, connectionTimeoutSeconds = 3 },
                signals = Array.Empty<object>(),
            },
        },
    });

    [Fact]
    public async Task Discovery_BrowsesARunningWorker_ImportsAFestoList_AndTheUnlicensedHostRefusesTheBind()
    {
        await using var device = Device();
        // Each test gets its own temp root; the config goes to config/connect-config.json under
        // it, the layout every GatewayHost.StartAsync call here is given.
        var root = Directory.CreateTempSubdirectory("dalnebex-").FullName;
        Directory.CreateDirectory(Path.Combine(root, "config"));
        await File.WriteAllTextAsync(Path.Combine(root, "config", "connect-config.json"), FestoConfig(device));
        await using var host = await GatewayHost.StartAsync(root);

        // No licence: no worker runs, so there is nothing to browse.
        Assert.Equal(HttpStatusCode.NotFound, (await host.Client.PostAsync("/api/interfaces/festo1/discover", null)).StatusCode);

        // Behind the check: a festo worker registered in the host's manager, against the RSC stand-in.
        var iface = host.Service<ConfigStore>().Config.Interfaces.Single(i => i.Id == "festo1");
        // The gate delegate always answers true. RegisterWorkerForTest puts the worker under
        // festo1 in the manager the routes consult, which is why the discover call that gave 404
        // above can now succeed.
        var worker = new FestoWorker(iface, host.Service<SignalStore>(), NullLogger<FestoWorker>.Instance) { WriteSeatGate = () => true };
        Assert.True(host.Service<WorkerManager>().RegisterWorkerForTest("festo1", worker));
        // The worker is started by the test, so the finally block stops it even when an assertion
        // fails.
        await worker.StartAsync(CancellationToken.None);
        try
        {
            // Polls until the worker reports Connected, so the browse runs against a live
            // connection to the device.
            await Until(() => worker.Status == WorkerStatus.Connected, "the festo connect");
            var browse = await host.Client.PostAsync("/api/interfaces/festo1/discover", null);
            Assert.Equal(HttpStatusCode.OK, browse.StatusCode);
            var found = await ReadAsync(browse);
            // Two of the three device variables come back, the TIME one left out; ordering the
            // addresses makes the check independent of the route's listing order.
            Assert.Equal(2, found.GetProperty("count").GetInt32());
            Assert.Equal([Root + "V1.Count", Root + "V1.Pressure"],
                found.GetProperty("signals").EnumerateArray().Select(s => s.GetProperty("protocolAddress").GetString()).Order());

            // Import of a Festo variable list: typed candidates, shared leaf labels reported.
            var import = await host.Client.PostAsync("/api/interfaces/festo1/import?prefix=L1.",
                new StringContent("name;type\n" + Root + "V2.Speed;REAL\n" + Root + "V3.Speed;INT\n" + Root + "V3.Raw;TIME\n", Encoding.UTF8, "text/plain"));
            // The body opens with a name;type header and lists three variables. The TIME one is
            // dropped again, L1. is put before each full path to form the name, and V2.Speed and
            // V3.Speed share the leaf Speed, reported as the first collision.
            Assert.Equal(HttpStatusCode.OK, import.StatusCode);
            var imported = await ReadAsync(import);
            Assert.Equal(["L1." + Root + "V2.Speed", "L1." + Root + "V3.Speed"],
                imported.GetProperty("signals").EnumerateArray().Select(s => s.GetProperty("name").GetString()));
            Assert.Equal("Speed", imported.GetProperty("collisions")[0].GetProperty("label").GetString());

            // Bind: the address resolves, but the unlicensed host admits no signal.
            var bind = await host.Client.PostAsync("/api/interfaces/festo1/discover/bind",
                Json($$"""[{"signalName":"Speed2","type":"Outfloat","protocolAddress":"{{Root}}V2.Speed","dataType":"real"}]"""));
            // Refused with 400 although the address is one the browse returned; the body reports a
            // limit of 0 and the signal list stays empty, so nothing was saved.
            Assert.Equal(HttpStatusCode.BadRequest, bind.StatusCode);
            Assert.Equal(0, (await ReadAsync(bind)).GetProperty("limit").GetInt32());
            Assert.Empty(host.Service<ConfigStore>().Config.Interfaces.Single(i => i.Id == "festo1").Signals);
        }
        finally { await worker.StopAsync(CancellationToken.None); }
    }

    /// <summary>
    /// Behind the licence check: the discovery routes over a <see cref="WorkerManager"/> built as Program builds it but
    /// without a LicenseService, a ConfigStore without one and a SignalStore with a limit.
    /// </summary>
    [Fact]
    public async Task Bind_PutsTheBrowsedSignalIntoTheConfigurationAndTheStore_AndTheRestartedWorkerFillsIt()
    {
        await using var device = Device();
        var root = Directory.CreateTempSubdirectory("dalnebex-").FullName;
        // ConfigStore is handed the file path directly here, so the file sits in root rather than
        // under root/config.
        var configPath = Path.Combine(root, "connect-config.json");
        await File.WriteAllTextAsync(configPath, FestoConfig(device));
        var builder = WebApplication.CreateBuilder();
        // Port 0 lets the server pick a free port; the address actually bound is read back after
        // start to build the client.
        builder.WebHost.UseUrls("http://127.0.0.1:0");
        builder.Logging.ClearProviders();
        var configStore = new ConfigStore(NullLogger<ConfigStore>.Instance, configPath);
        await configStore.LoadAsync();
        // The delegate gives the SignalStore a limit of 1000, where the unlicensed host reported
        // 0.
        var signalStore = new SignalStore(NullLogger<SignalStore>.Instance, () => 1000);
        builder.Services.AddSingleton(configStore);
        builder.Services.AddSingleton(signalStore);
        // One WorkerManager singleton, and the hosted service resolves that same instance, so the
        // routes and the host's start and stop share one manager and its workers.
        builder.Services.AddSingleton(sp => new WorkerManager(configStore, signalStore, new TcpRouterService(),
            sp.GetRequiredService<ILoggerFactory>(), sp.GetRequiredService<ILogger<WorkerManager>>()));
        builder.Services.AddHostedService(sp => sp.GetRequiredService<WorkerManager>());
        builder.Services.AddSingleton(new DiscoveryResultCache());
        await using var app = builder.Build();
        app.MapDiscoveryEndpoints();
        await app.StartAsync();
        using var client = new HttpClient { BaseAddress = new Uri(app.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()!.Addresses.First()) };
        try
        {
            var manager = app.Services.GetRequiredService<WorkerManager>();
            // Here the manager starts the worker from the config file; the test only waits for it.
            await Until(() => manager.GetInterfaceStatus("festo1")?.Status == WorkerStatus.Connected, "the configured festo worker");
            // The browse records the interface's variables in the DiscoveryResultCache that bind
            // resolves the given address against.
            Assert.Equal(HttpStatusCode.OK, (await client.PostAsync("/api/interfaces/festo1/discover", null)).StatusCode);

            var bind = await client.PostAsync("/api/interfaces/festo1/discover/bind",
                Json($$"""[{"signalName":"Pressure","type":"Outfloat","protocolAddress":"{{Root}}V1.Pressure","dataType":"real"}]"""));
            Assert.Equal(HttpStatusCode.OK, bind.StatusCode);
            // The single bound signal shows up in the in-memory configuration, in the file on disk
            // and as a registered name in the SignalStore.
            Assert.Equal(1, (await ReadAsync(bind)).GetProperty("imported").GetInt32());
            var signal = Assert.Single(configStore.Config.Interfaces.Single(i => i.Id == "festo1").Signals);
            Assert.Equal(("Pressure", Root + "V1.Pressure"), (signal.Name, signal.ProtocolAddress));
            Assert.Contains("Pressure", await File.ReadAllTextAsync(configPath));
            Assert.True(signalStore.IsRegistered("Pressure"));

            // The changed interface is restarted and its new signal carries the device value.
            await Until(() => Equals(signalStore.Get("Pressure"), 2.5f), "the bound signal's device value");
        }
        finally { await app.StopAsync(); }
    }

    /// <summary>The address resolution bind rests on: a label with several distinct targets or none cannot be saved.</summary>
    [Fact]
    public async Task Bind_AmbiguousOrMissingAddressIs422_AndAnExactAddressResolvesToItself()
    {
        // Cache seeded directly for opc1: two entries share the browse path Line/Motor with
        // different addresses, one has no address, and Fan also carries a SymbolKey.
        var cache = new DiscoveryResultCache();
        cache.Remember("opc1",
        [
            new DiscoveredSignal { Name = "ns=2;s=Motor", BrowsePath = "Line/Motor", ProtocolAddress = "ns=2;s=Motor" },
            new DiscoveredSignal { Name = "ns=3;s=Motor", BrowsePath = "Line/Motor", ProtocolAddress = "ns=3;s=Motor" },
            new DiscoveredSignal { Name = "Ghost", BrowsePath = "Line/Ghost", ProtocolAddress = null },
            new DiscoveredSignal { Name = "ns=2;s=Fan", BrowsePath = "Line/Fan", SymbolKey = "FanKey", ProtocolAddress = "ns=2;s=Fan" },
        ]);
        // Line/Motor has two distinct targets and yields AmbiguousCode with both as candidates;
        // Line/Ghost has none and yields MissingCode.
        Assert.Equal((DiscoveryResultCache.AmbiguousCode, 2), (cache.ResolveAddress("opc1", "Line/Motor").Code, cache.ResolveAddress("opc1", "Line/Motor").Candidates!.Count));
        Assert.Equal(DiscoveryResultCache.MissingCode, cache.ResolveAddress("opc1", "Line/Ghost").Code);
        // A unique browse path and a SymbolKey both resolve to the entry's address with no code;
        // an exact address resolves to itself even where its browse path is ambiguous.
        Assert.Equal(("ns=2;s=Fan", null), (cache.ResolveAddress("opc1", "Line/Fan").Address, cache.ResolveAddress("opc1", "Line/Fan").Code));
        Assert.Equal("ns=2;s=Fan", cache.ResolveAddress("opc1", "FanKey").Address);
        Assert.Equal(("ns=3;s=Motor", null), (cache.ResolveAddress("opc1", "ns=3;s=Motor").Address, cache.ResolveAddress("opc1", "ns=3;s=Motor").Code));
        // For an interface with nothing remembered, the input comes back unchanged as the address.
        Assert.Equal(("Other", null), (cache.ResolveAddress("other", "Other").Address, cache.ResolveAddress("other", "Other").Code));

        // Through the host: the route answers 422 and names every failing binding.
        await using var host = await GatewayHost.StartAsync();
        // Here c's address is an empty string rather than null, and it still counts as missing.
        host.Service<DiscoveryResultCache>().Remember("opc1",
        [
            new DiscoveredSignal { Name = "a", BrowsePath = "Line/Motor", ProtocolAddress = "ns=2;s=Motor" },
            new DiscoveredSignal { Name = "b", BrowsePath = "Line/Motor", ProtocolAddress = "ns=3;s=Motor" },
            new DiscoveredSignal { Name = "c", BrowsePath = "Line/Ghost", ProtocolAddress = "" },
        ]);
        var bind = await host.Client.PostAsync("/api/interfaces/opc1/discover/bind", Json("""
            [{"signalName":"Motor","type":"Outint","protocolAddress":"Line/Motor"},
             {"signalName":"Ghost","type":"Outint","protocolAddress":"Line/Ghost"}]
            """));
        // Both bindings fail, so the whole request answers 422; the top-level code is the first
        // failure's, and failures holds one entry per binding in request order.
        Assert.Equal(HttpStatusCode.UnprocessableEntity, bind.StatusCode);
        var body = await ReadAsync(bind);
        Assert.Equal(DiscoveryResultCache.AmbiguousCode, body.GetProperty("code").GetString());
        Assert.Equal([DiscoveryResultCache.AmbiguousCode, DiscoveryResultCache.MissingCode],
            body.GetProperty("failures").EnumerateArray().Select(f => f.GetProperty("code").GetString()));
    }

    /// <summary>The import's refusals: unknown interface, a non-Festo interface, a non-text body, a malformed line.</summary>
    [Fact]
    public async Task Import_RefusesUnknownOrNonFestoInterfacesNonTextBodiesAndMalformedLines()
    {
        var root = Directory.CreateTempSubdirectory("dalnebex-").FullName;
        Directory.CreateDirectory(Path.Combine(root, "config"));
        // Both interfaces are disabled, so these checks run without any worker.
        await File.WriteAllTextAsync(Path.Combine(root, "config", "connect-config.json"), """
            {"interfaces":[{"id":"festo1","type":"festo","enabled":false,"signals":[]},{"id":"udp1","type":"udp","enabled":false,"signals":[]}]}
            """);
        await using var host = await GatewayHost.StartAsync(root);
        StringContent Text(string text) => new(text, Encoding.UTF8, "text/plain");
        // none is not configured (404); udp1 exists but is not a festo interface (400).
        Assert.Equal(HttpStatusCode.NotFound, (await host.Client.PostAsync("/api/interfaces/none/import", Text("a REAL"))).StatusCode);
        Assert.Equal(HttpStatusCode.BadRequest, (await host.Client.PostAsync("/api/interfaces/udp1/import", Text("a REAL"))).StatusCode);
        Assert.Equal(HttpStatusCode.UnsupportedMediaType, (await host.Client.PostAsync("/api/interfaces/festo1/import",
            new ByteArrayContent([1, 2, 3]) { Headers = { ContentType = new("application/octet-stream") } })).StatusCode);
        var malformed = await host.Client.PostAsync("/api/interfaces/festo1/import", Text("a REAL\nlonely\n"));
        Assert.Equal(HttpStatusCode.BadRequest, malformed.StatusCode);
        Assert.Contains("Line 2", (await ReadAsync(malformed)).GetProperty("error").GetString());
        // The JSON form lists path and type pairs; one path given twice with different types is
        // refused with 400.
        var json = await host.Client.PostAsync("/api/interfaces/festo1/import",
            Json("""{"variables":[{"path":"P/V1.Ok","type":"BOOL"},{"path":"P/V1.Ok","type":"INT"}]}"""));
        Assert.Equal(HttpStatusCode.BadRequest, json.StatusCode);
    }
}

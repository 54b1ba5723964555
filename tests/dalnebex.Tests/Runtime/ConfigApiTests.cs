/*
 * Drives the gateway's configuration HTTP API through a GatewayHost started for each test. It
 * covers whole-config read and write under an If-Match of instance:revision, mirrors, mappings and
 * the interface-type preset catalog. It also covers adding, updating and deleting interfaces with
 * their refusal codes, restart, resync and the performance level. S7Cell supplies an s71 interface
 * served by an in-memory S7 CPU registered under a loopback address of its own, and writes a
 * gateway folder whose config file holds it. The host starts no worker without a licence, so tests
 * needing a live worker either register one built by S7Cell.StartWorkerAsync or run a
 * WorkerManager directly. The closing tests check If-Match parsing and that every preset key
 * deserializes strictly into InterfaceConfig.
 */
using System.Net;
using System.Text;
using System.Text.Json;
using dalnebex.Connect.Api;
using dalnebex.Connect.Config;
using dalnebex.Connect.Core;
using dalnebex.Connect.Protocols.TwinCat;
using dalnebex.Connect.Workers;
using dalnebex.Tests.Core;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging.Abstractions;
using Newtonsoft.Json;
using Sharp7;
using Xunit;
using static dalnebex.Tests.Core.Wait;

namespace dalnebex.Tests.Runtime;

/// <summary>
/// An s71 interface against the in-memory Sharp7 CPU stand-in under a loopback address of its own, with
/// the worker created as <c>WorkerManager.CreateWorker</c> does (behind the licence check).
/// </summary>
internal sealed class S7Cell : IDisposable
{
    /// <summary>
    /// Shared by every cell in the process. Interlocked.Increment keeps cells constructed at the
    /// same time from drawing the same number.
    /// </summary>
    private static int _nextHost;

    public S7Cell()
    {
        Address = "127.0.9." + (Interlocked.Increment(ref _nextHost) % 250 + 1);
        // Data block 1 has 64 bytes, and its INT at byte 0 is set to 42; InterfaceJson maps the
        // Level signal to DB1.DBW0.
        Cpu = new S7MemoryPlc(areaSize: 1024);
        Cpu.AddDataBlock(1, 64);
        S7.SetIntAt(Cpu.DataBlock(1)!, 0, 42);
        // The interface's IpAddress is this Address, which ties a worker for it to this CPU.
        // Dispose unregisters the address when the test's using block ends.
        S7MemoryPlc.Register(Address, Cpu);
    }

    public string Address { get; }
    public S7MemoryPlc Cpu { get; }

    /// <summary>The interface as the configuration file holds it: one read and one write signal.</summary>
    public string InterfaceJson(bool enabled = true) => $$"""
        {"Id":"s7a","Type":"s71","Enabled":{{(enabled ? "true" : "false")}},"IpAddress":"{{Address}}","Rack":0,"Slot":1,"UpdateCycleMs":20,"ReconnectDelaySec":1,"AllowWebToPlc":true,
         "Signals":[{"Name":"Level","ProtocolAddress":"DB1.DBW0","DataType":"INT","Type":"Outint"},
                    {"Name":"Speed","ProtocolAddress":"DB1.DBW2","DataType":"INT","Type":"Inputint"}]}
        """;

    /// <summary>Writes connect-config.json holding this cell's interface (and more) into a fresh gateway folder.</summary>
    public string WriteGatewayFolder(bool enabled = true, params string[] moreInterfaces)
    {
        // Each call gets a new folder with the dalnebex- prefix, so hosts in different tests never
        // share a config file.
        var root = Directory.CreateTempSubdirectory("dalnebex-").FullName;
        Directory.CreateDirectory(Path.Combine(root, "config"));
        // Interfaces holds this cell's interface first, then each string from moreInterfaces in
        // order, joined by commas: one extra interface yields [s7a, extra].
        File.WriteAllText(Path.Combine(root, "config", ConfigStore.ConfigFileName),
            "{\"Interfaces\":[" + string.Join(",", moreInterfaces.Prepend(InterfaceJson(enabled))) + "]}");
        return root;
    }

    /// <summary>Starts an S7Worker for the configured interface on a store with room for its signals.</summary>
    public static async Task<(S7Worker Worker, SignalStore Store)> StartWorkerAsync(InterfaceConfig configured)
    {
        // A JSON round trip gives the worker its own InterfaceConfig, not the object held by the
        // ConfigStore. Replace keeps initialised collections from being merged with the copied
        // items.
        var copy = JsonConvert.DeserializeObject<InterfaceConfig>(JsonConvert.SerializeObject(configured),
            new JsonSerializerSettings { ObjectCreationHandling = ObjectCreationHandling.Replace })!;
        // The store's limit delegate returns 1000, well above the cell's two signals.
        var store = new SignalStore(NullLogger<SignalStore>.Instance, () => 1000);
        var worker = new S7Worker(copy, store, NullLogger<S7Worker>.Instance) { WriteSeatGate = () => true };
        await worker.StartAsync(CancellationToken.None);
        return (worker, store);
    }

    public void Dispose() => S7MemoryPlc.Unregister(Address);
}

/// <summary>Configuration read and write, the interface-type catalog and the interface operations, through the composed host.</summary>
[Collection(GatewayCollection.Name)]
public class ConfigApiTests
{
    private static StringContent Json(string json) => new(json, Encoding.UTF8, "application/json");

    private static async Task<JsonElement> ReadAsync(HttpResponseMessage response) =>
        JsonDocument.Parse(await response.Content.ReadAsStringAsync()).RootElement;

    /// <summary>
    /// TryAddWithoutValidation lets malformed values such as v3 reach the server unchanged, where
    /// strict header parsing would reject them. This way the server's own If-Match parsing is what
    /// gets tested.
    /// </summary>
    private static async Task<HttpResponseMessage> SendAsync(GatewayHost host, HttpMethod method, string path, string? body = null, string? ifMatch = null)
    {
        var request = new HttpRequestMessage(method, path);
        if (body != null) request.Content = Json(body);
        if (ifMatch != null) request.Headers.TryAddWithoutValidation("If-Match", ifMatch);
        return await host.Client.SendAsync(request);
    }

    /// <summary>
    /// Single throws unless the header appears exactly once, so a missing or duplicated header
    /// fails the test.
    /// </summary>
    private static string Header(HttpResponseMessage response, string name) => response.Headers.GetValues(name).Single();

    // ---- job 2: configuration read and write ----------------------------------------------------------

    [Fact]
    public async Task Config_ReadWithItsRevision_PutUnderIfMatch_MirrorsAndMappings()
    {
        await using var host = await GatewayHost.StartAsync();
        var read = await host.Client.GetAsync("/api/config");
        Assert.Equal(HttpStatusCode.OK, read.StatusCode);
        // The precondition is instance:revision taken from the two response headers of the read.
        // It is sent in quotes below, in entity-tag form.
        var ifMatch = Header(read, ConfigEndpoints.InstanceHeader) + ":" + Header(read, ConfigEndpoints.RevisionHeader);

        // Replaces the whole configuration with two disabled interfaces, one mirror from line to
        // tc for every signal, and no mappings.
        var put = await SendAsync(host, HttpMethod.Put, "/api/config", """
            {"interfaces":[{"id":"line","type":"mqtt","enabled":false,"brokerUrl":"mqtt://127.0.0.1:1883","signals":[]},
                           {"id":"tc","type":"twincat","enabled":false}],
             "mirrors":[{"sourceInterfaceId":"line","targetInterfaceId":"tc","signalPattern":"*"}],"mappings":[]}
            """, "\"" + ifMatch + "\"");
        Assert.Equal(HttpStatusCode.OK, put.StatusCode);
        var revision = (await ReadAsync(put)).GetProperty("revision").GetInt64();
        // An accepted write raises the revision by exactly one: a read at revision r gives r+1
        // from the PUT.
        Assert.Equal(long.Parse(Header(read, ConfigEndpoints.RevisionHeader)) + 1, revision);

        // The same precondition is stale now; a malformed one is refused; neither changes anything.
        var stale = await SendAsync(host, HttpMethod.Put, "/api/config", """{"interfaces":[]}""", ifMatch);
        Assert.Equal(HttpStatusCode.Conflict, stale.StatusCode);
        Assert.Equal("revision.mismatch", (await ReadAsync(stale)).GetProperty("error").GetString());
        // v3 is not in instance:revision form, so it fails parsing with 400 rather than the 409 a
        // stale revision gets.
        var malformed = await SendAsync(host, HttpMethod.Put, "/api/config", """{"interfaces":[]}""", "v3");
        Assert.Equal(HttpStatusCode.BadRequest, malformed.StatusCode);

        var config = await host.Client.GetAsync("/api/config");
        // Re-reading shows the two refused writes left the revision and interface list exactly as
        // the accepted PUT set them.
        Assert.Equal(revision.ToString(), Header(config, ConfigEndpoints.RevisionHeader));
        var view = await ReadAsync(config);
        Assert.Equal(["line", "tc"], view.GetProperty("interfaces").EnumerateArray().Select(i => i.GetProperty("id").GetString()));

        // Mirrors: the stored rule got an id; an invalid rule is refused.
        var mirror = Assert.Single((await ReadAsync(await host.Client.GetAsync("/api/config/mirrors"))).EnumerateArray());
        Assert.False(string.IsNullOrEmpty(mirror.GetProperty("id").GetString()));
        // A mirror whose target is not a configured interface is refused with 400.
        var badMirror = await SendAsync(host, HttpMethod.Put, "/api/config/mirrors", """[{"sourceInterfaceId":"line","targetInterfaceId":"nope"}]""");
        Assert.Equal(HttpStatusCode.BadRequest, badMirror.StatusCode);

        // Mappings: written under If-Match, read back.
        var mappings = await SendAsync(host, HttpMethod.Put, "/api/config/mappings",
            """[{"sourceSignal":"A","destSignal":"B"}]""", host.Service<ConfigStore>().Instance + ":" + revision);
        // This If-Match is unquoted and built from the store's Instance and the PUT's revision,
        // showing the bare form is accepted too.
        Assert.Equal(HttpStatusCode.OK, mappings.StatusCode);
        var mapped = Assert.Single((await ReadAsync(await host.Client.GetAsync("/api/config/mappings"))).EnumerateArray());
        Assert.Equal("B", mapped.GetProperty("destSignal").GetString());
        // The mappings write raises the revision once more, to r+2 from the first read.
        Assert.Equal(revision + 1, host.Service<ConfigStore>().Revision);
        // The config file on disk is rewritten too, with PascalCase property names and a space
        // after each colon.
        Assert.Contains("\"DestSignal\": \"B\"", await File.ReadAllTextAsync(host.ConfigPath));
    }

    [Fact]
    public async Task InterfaceTypes_EveryPresetIsAStrictPatchThatSetsWhatTheWorkerReads()
    {
        await using var host = await GatewayHost.StartAsync();
        // No AllowedInterfaceTypes argument is given here, so the served list has one entry per
        // catalog entry.
        var types = (await ReadAsync(await host.Client.GetAsync("/api/interface-types"))).GetProperty("types").EnumerateArray().ToList();
        Assert.Equal(InterfaceTypeEndpoints.Catalog.Count, types.Count);

        // A client creates each preset as an interface and patches the preset's defaults onto it.
        var ops = types.SelectMany((t, i) => new object[]
        {
            new { op = "config.createInterface", @interface = new { id = "p" + i, type = t.GetProperty("type").GetString(), enabled = false } },
            new { op = "interface.patch", interfaceId = "p" + i, patch = t.GetProperty("defaults") },
        });
        // One POST carries every op in order: for preset i, create p{i} disabled with the preset's
        // type, then patch its defaults onto it. The status assert prints the body if it is not
        // 200.
        var applied = await host.Client.PostAsync("/api/config/ops", Json(System.Text.Json.JsonSerializer.Serialize(new { ops })));
        var body = await ReadAsync(applied);
        Assert.True(applied.StatusCode == HttpStatusCode.OK, body.ToString());
        Assert.Equal("applied", body.GetProperty("status").GetString());

        // Spot checks that patched defaults reached the fields a worker reads; Preset takes the
        // first configured interface of each type.
        var configured = host.Service<ConfigStore>().Config.Interfaces;
        InterfaceConfig Preset(string type) => configured.First(i => i.Type == type);
        Assert.Equal("mqtt://localhost:1883", Preset("mqtt").BrokerUrl);
        Assert.Equal("opc.tcp://localhost:4840", Preset("opcua").Endpoint);
        Assert.Equal("127.0.0.1", Preset("s71").IpAddress);
        Assert.Equal("", Preset("modbus-server").Modbus!.Host);
        // Every configured interface yields a worker from CreateWorker, and the s71 worker's
        // preflight check returns null.
        Assert.All(configured, i => Assert.NotNull(host.Service<WorkerManager>().CreateWorker(i)));
        Assert.Null(host.Service<WorkerManager>().CreateWorker(Preset("s71"))!.PreflightConfigurationError());
    }

    // ---- job 4: interfaces ------------------------------------------------------------------------------

    [Fact]
    public async Task Interfaces_AddUpdateAllowWebToPlcDelete_WithCollisionAllowListAndSignalLimitRefusals()
    {
        // The cell is declared before the host, so the host is disposed first and the CPU stays
        // registered while the host runs.
        using var cell = new S7Cell();
        // s7a is disabled: with no licence the signal limit is 0, and enabled signals would refuse every add.
        await using var host = await GatewayHost.StartAsync(cell.WriteGatewayFolder(enabled: false),
            ["--AllowedInterfaceTypes:0=s71", "--AllowedInterfaceTypes:1=mqtt"]);
        var store = host.Service<ConfigStore>();

        // Only the admitted types are offered.
        var offered = (await ReadAsync(await host.Client.GetAsync("/api/interface-types"))).GetProperty("types").EnumerateArray()
            .Select(t => t.GetProperty("type").GetString()).Distinct().Order();
        // Distinct and Order reduce the offered presets to their set of types, which the two
        // --AllowedInterfaceTypes arguments limit to mqtt and s71.
        Assert.Equal(["mqtt", "s71"], offered);

        // A successful add answers 201 with a Location for the new id, and the list shows it after
        // s7a from the file.
        var added = await SendAsync(host, HttpMethod.Post, "/api/interfaces", """{"id":"m1","type":"mqtt","enabled":false,"brokerUrl":"mqtt://127.0.0.1:1883"}""");
        Assert.Equal(HttpStatusCode.Created, added.StatusCode);
        Assert.Equal("/api/interfaces/m1", added.Headers.Location!.ToString());
        Assert.Equal(["s7a", "m1"], (await ReadAsync(await host.Client.GetAsync("/api/interfaces"))).EnumerateArray().Select(i => i.GetProperty("id").GetString()));

        // Asserts the status and returns the error code. The code is read from error or, when that
        // is absent, from Error, since the refusals do not share one body shape.
        async Task<string?> Refused(HttpMethod method, string path, string json, HttpStatusCode expected)
        {
            var response = await SendAsync(host, method, path, json);
            Assert.Equal(expected, response.StatusCode);
            var error = await ReadAsync(response);
            return (error.TryGetProperty("error", out var e) ? e : error.GetProperty("Error")).GetString();
        }
        // Re-adding the existing id m1 is refused with 409.
        Assert.Equal("pending-mirror-target-retirement", await Refused(HttpMethod.Post, "/api/interfaces", """{"id":"m1","type":"mqtt","enabled":false}""", HttpStatusCode.Conflict));
        // m2 brings a signal named Level, which s7a already uses, so it collides even though s7a
        // is disabled.
        Assert.Equal("signal-name-collision", await Refused(HttpMethod.Post, "/api/interfaces", """{"id":"m2","type":"mqtt","enabled":false,"signals":[{"name":"Level","type":"Outint"}]}""", HttpStatusCode.Conflict));
        // modbus is outside the admitted types, so adding it is a 400.
        Assert.Equal("InterfaceTypeNotAllowed", await Refused(HttpMethod.Post, "/api/interfaces", """{"id":"mb","type":"modbus","enabled":false}""", HttpStatusCode.BadRequest));
        // No licence: the signal limit is 0, so any interface carrying signals is refused.
        Assert.Equal("signal-limit-exceeded", await Refused(HttpMethod.Post, "/api/interfaces", """{"id":"m3","type":"mqtt","enabled":true,"signals":[{"name":"X","type":"Outint"}]}""", HttpStatusCode.BadRequest));
        // Updating an unknown id is a 404.
        Assert.Equal("not-found", await Refused(HttpMethod.Put, "/api/interfaces/nope", """{"type":"mqtt","enabled":false}""", HttpStatusCode.NotFound));
        // None of the refused requests left an interface behind in the store.
        Assert.DoesNotContain(store.Config.Interfaces, i => i.Id is "m2" or "mb" or "m3" or "nope");

        // The PUT body replaces m1's settings; the id comes from the path.
        var updated = await SendAsync(host, HttpMethod.Put, "/api/interfaces/m1", """{"type":"mqtt","enabled":false,"brokerUrl":"mqtt://127.0.0.1:1884"}""");
        Assert.Equal(HttpStatusCode.OK, updated.StatusCode);
        Assert.Equal("mqtt://127.0.0.1:1884", store.Config.Interfaces.Single(i => i.Id == "m1").BrokerUrl);

        // allow-web-to-plc needs the just-audited interface revision.
        var audited = WriteGateStats.ConfigRevision(store.Config.Interfaces.Single(i => i.Id == "m1"));
        // Revision 0 does not match m1's value from WriteGateStats.ConfigRevision, so it is
        // refused with 409. The freshly computed value is then accepted.
        Assert.Equal("config-revision-mismatch", await Refused(HttpMethod.Put, "/api/interfaces/m1/allow-web-to-plc", """{"allow":true,"revision":"0"}""", HttpStatusCode.Conflict));
        var allowed = await SendAsync(host, HttpMethod.Put, "/api/interfaces/m1/allow-web-to-plc", $$"""{"allow":true,"revision":"{{audited}}"}""");
        Assert.Equal(HttpStatusCode.OK, allowed.StatusCode);
        Assert.True(store.Config.Interfaces.Single(i => i.Id == "m1").AllowWebToPlc);

        // Deleting m1 removes it from the store and from the file on disk.
        Assert.Equal(HttpStatusCode.OK, (await host.Client.DeleteAsync("/api/interfaces/m1")).StatusCode);
        Assert.DoesNotContain(store.Config.Interfaces, i => i.Id == "m1");
        Assert.DoesNotContain("\"m1\"", await File.ReadAllTextAsync(host.ConfigPath));
    }

    [Fact]
    public async Task Interfaces_RestartRefusedWithoutLicence_ResyncOfARunningWorker_PerformanceLevel()
    {
        using var cell = new S7Cell();
        // s7a is enabled here, but with no licence the host runs no worker for it: restart is 409
        // license-invalid and resync reports not-connected.
        await using var host = await GatewayHost.StartAsync(cell.WriteGatewayFolder());
        var restart = await host.Client.PostAsync("/api/interfaces/s7a/restart", null);
        Assert.Equal(HttpStatusCode.Conflict, restart.StatusCode);
        Assert.Equal("license-invalid", (await ReadAsync(restart)).GetProperty("message").GetString());
        // Restart of an unknown id is a 404, not the licence refusal.
        Assert.Equal(HttpStatusCode.NotFound, (await host.Client.PostAsync("/api/interfaces/nope/restart", null)).StatusCode);
        Assert.Equal("not-connected", (await ReadAsync(await host.Client.PostAsync("/api/interfaces/s7a/resync", null))).GetProperty("error").GetString());

        // Behind the licence check: the worker runs in the host's own manager.
        var (worker, _) = await S7Cell.StartWorkerAsync(host.Service<ConfigStore>().Config.Interfaces.Single());
        // The worker is built from the store's own interface and registered under the same id, so
        // the interface routes find it.
        Assert.True(host.Service<WorkerManager>().RegisterWorkerForTest("s7a", worker));
        await Wait.Until(() => worker.Status == WorkerStatus.Connected, "the S7 connect");

        // Resync of one interface answers with the ids it pushed. The global resync only reports
        // that it was requested, so its pass is awaited through ResyncCount.
        var resync = await host.Client.PostAsync("/api/interfaces/s7a/resync", null);
        Assert.Equal(HttpStatusCode.OK, resync.StatusCode);
        Assert.Equal(["s7a"], (await ReadAsync(resync)).GetProperty("pushed").EnumerateArray().Select(p => p.GetString()));
        var all = await ReadAsync(await host.Client.PostAsync("/api/config/resync", null));
        Assert.Equal("resync-requested", all.GetProperty("status").GetString());
        await Wait.Until(() => worker.WriteHealth.ResyncCount >= 1, "the resync pass");

        // The level is matched by name: Low is stored as PerformanceLevel.Low, and an unknown name
        // such as Turbo is a 400.
        var level = await SendAsync(host, HttpMethod.Put, "/api/config/performance", """{"performance":"Low"}""");
        Assert.Equal("Low", (await ReadAsync(level)).GetProperty("performance").GetString());
        Assert.Equal(PerformanceLevel.Low, host.Service<ConfigStore>().Config.Performance);
        Assert.Equal(HttpStatusCode.BadRequest, (await SendAsync(host, HttpMethod.Put, "/api/config/performance", """{"performance":"Turbo"}""")).StatusCode);
    }

    [Fact]
    public async Task Restart_BehindTheLicenceCheck_ReplacesTheRunningWorker()
    {
        using var cell = new S7Cell();
        var root = cell.WriteGatewayFolder();
        // No GatewayHost is used here. ConfigStore and WorkerManager are built directly over the
        // cell's folder, and manager.StartAsync brings up the enabled s7a worker itself.
        var config = new ConfigStore(NullLogger<ConfigStore>.Instance, Path.Combine(root, "config", ConfigStore.ConfigFileName));
        await config.LoadAsync();
        var manager = new WorkerManager(config, new SignalStore(NullLogger<SignalStore>.Instance, () => 1000), new TcpRouterService(),
            NullLoggerFactory.Instance, NullLogger<WorkerManager>.Instance, writeGateStats: new WriteGateStats());
        await manager.StartAsync(CancellationToken.None);
        try
        {
            await Wait.Until(() => manager.GetInterfaceStatus("s7a")?.Status == WorkerStatus.Connected, "the first worker");
            var first = manager.GetWorker("s7a");

            // The unknown id nope is left out of Restarted rather than failing the call, and no
            // interface is reported as quiesced.
            var result = await manager.TryRestartInterfacesAsync(["s7a", "nope"], true);
            Assert.Equal(["s7a"], result.Restarted);
            Assert.Empty(result.Quiesced);
            // NotSame shows the restart put a new worker object in place instead of reconnecting
            // the old one.
            Assert.NotSame(first, manager.GetWorker("s7a"));
            await Wait.Until(() => manager.GetInterfaceStatus("s7a")?.Status == WorkerStatus.Connected, "the restarted worker");
            // A write resync with null as the first argument returns the ids it requested, here
            // only s7a.
            Assert.Equal(["s7a"], manager.RequestWriteResync(null, "test"));
        }
        finally { await manager.StopAsync(CancellationToken.None); }
    }

    // ---- rules ------------------------------------------------------------------------------------------

    [Theory]
    [InlineData(null, null, null)]
    [InlineData("*", null, null)]
    [InlineData("inst:7", "inst", 7L)]
    [InlineData("W/\"inst:7\"", "inst", 7L)]
    [InlineData("name:hash:12", "name:hash", 12L)]
    public void IfMatch_ParsesInstanceAndRevision_WildcardAndAbsenceOptOut(string? header, string? instance, long? revision)
    {
        // The value splits at its last colon: name:hash:12 gives instance name:hash and revision
        // 12. A W/ prefix and quotes are removed, and * or a missing header yields no precondition
        // and no error.
        var http = new DefaultHttpContext();
        if (header != null) http.Request.Headers["If-Match"] = header;
        var precondition = ConfigIfMatch.Read(http.Request, out var error);
        Assert.Null(error);
        Assert.Equal(instance, precondition?.Instance);
        Assert.Equal(revision, precondition?.Revision);
    }

    [Theory]
    [InlineData("7")]
    [InlineData("inst:")]
    [InlineData("inst:-1")]
    public void IfMatch_Malformed_IsRefused(string header)
    {
        // A bare number, an empty revision or a negative revision gives a null precondition
        // together with an error.
        var http = new DefaultHttpContext();
        http.Request.Headers["If-Match"] = header;
        Assert.Null(ConfigIfMatch.Read(http.Request, out var error));
        Assert.NotNull(error);
    }

    [Fact]
    public void Catalog_PresetKeys_AreInterfaceSettings()
    {
        // MissingMemberHandling.Error makes deserialization throw on any key InterfaceConfig has
        // no member for, so each preset default must name a real interface setting.
        var strict = new JsonSerializerSettings { MissingMemberHandling = MissingMemberHandling.Error };
        Assert.All(InterfaceTypeEndpoints.Catalog, entry =>
            JsonConvert.DeserializeObject<InterfaceConfig>(JsonConvert.SerializeObject(entry.Defaults), strict));
    }
}

/*
 * Reads GET /api/status from the composed host and checks its top-level fields and its
 * per-interface entries. In the first test the same host is queried twice: before a worker runs,
 * s7a is Disabled with no read health; after a worker is registered in the host's WorkerManager
 * and has completed a read, s7a reports Connected with health counts. The other tests check the
 * active profile after one is created and activated, and an interface whose type is left out of
 * the allowed-types list.
 */
using System.Net;
using System.Text;
using System.Text.Json;
using dalnebex.Connect.Core;
using dalnebex.Connect.Workers;
using dalnebex.Tests.Core;
using Xunit;

namespace dalnebex.Tests.Runtime;

/// <summary>GET /api/status through the composed host, with a worker running behind the licence check.</summary>
[Collection(GatewayCollection.Name)]
public class StatusApiTests
{
    /// <summary>
    /// Parses the status body and returns its root element.
    /// </summary>
    private static async Task<JsonElement> StatusAsync(GatewayHost host) =>
        JsonDocument.Parse(await host.Client.GetStringAsync("/api/status")).RootElement;

    /// <summary>
    /// Single makes the test fail if the id is missing or appears more than once.
    /// </summary>
    private static JsonElement Interface(JsonElement status, string id) =>
        status.GetProperty("interfaces").EnumerateArray().Single(i => i.GetProperty("id").GetString() == id);

    [Fact]
    public async Task Status_InstanceProfileSeatsAndTheHealthOfARunningWorker()
    {
        using var cell = new S7Cell();
        // The gateway folder holds the s7a interface from S7Cell and a disabled MQTT interface m1.
        await using var host = await GatewayHost.StartAsync(cell.WriteGatewayFolder(true,
            """{"Id":"m1","Type":"mqtt","Enabled":false,"BrokerUrl":"mqtt://127.0.0.1:1883"}"""));
        var store = host.Service<ConfigStore>();

        // No licence: no worker runs, the configured interfaces are listed.
        var idle = await StatusAsync(host);
        Assert.Equal(store.Instance, idle.GetProperty("instance").GetString());
        Assert.Equal(store.Revision, idle.GetProperty("configRevision").GetInt64());
        Assert.True(idle.GetProperty("writeSeats").GetProperty("supported").GetBoolean());
        Assert.Equal("Disabled", Interface(idle, "s7a").GetProperty("status").GetString());
        Assert.Equal(JsonValueKind.Null, Interface(idle, "s7a").GetProperty("readHealth").ValueKind);

        // Behind the licence check: the worker runs in the host's own manager.
        var (worker, signals) = await S7Cell.StartWorkerAsync(store.Config.Interfaces.Single(i => i.Id == "s7a"));
        // The status is read only after Level shows 42, so the read-health counts reflect at least
        // one completed read.
        Assert.True(host.Service<WorkerManager>().RegisterWorkerForTest("s7a", worker));
        await Wait.Until(() => Equals(signals.Get("Level"), 42), "the first read");

        var running = await StatusAsync(host);
        var s7 = Interface(running, "s7a");
        Assert.Equal("Connected", s7.GetProperty("status").GetString());
        Assert.Equal("s71", s7.GetProperty("type").GetString());
        // The per-interface revision must equal what WriteGateStats.ConfigRevision computes from
        // that interface's configuration.
        Assert.Equal(WriteGateStats.ConfigRevision(store.Config.Interfaces.Single(i => i.Id == "s7a")), s7.GetProperty("configRevision").GetString());
        var read = s7.GetProperty("readHealth");
        Assert.Equal(1, read.GetProperty("boundReadTags").GetInt32());
        Assert.Equal(1, read.GetProperty("tagsWithValidValue").GetInt32());
        Assert.Equal(JsonValueKind.Object, s7.GetProperty("writeHealth").ValueKind);
        Assert.Equal("Disabled", Interface(running, "m1").GetProperty("status").GetString());
    }

    [Fact]
    public async Task Status_ShowsTheActiveProfile()
    {
        await using var host = await GatewayHost.StartAsync();
        // A profile must exist before it can be activated, so it is created first and then
        // activated.
        Assert.Equal(HttpStatusCode.OK, (await host.Client.PostAsync("/api/profiles",
            new StringContent("""{"name":"line-a","model":"cell.dalnebex"}""", Encoding.UTF8, "application/json"))).StatusCode);
        Assert.Equal(HttpStatusCode.OK, (await host.Client.PostAsync("/api/profiles/line-a/activate", null)).StatusCode);
        var status = await StatusAsync(host);
        Assert.Equal("line-a", status.GetProperty("activeProfile").GetString());
        Assert.Equal("cell.dalnebex", status.GetProperty("profileModel").GetString());
    }

    [Fact]
    public async Task Status_AnInterfaceOutsideTheAllowList_IsMarkedNotAllowed()
    {
        using var cell = new S7Cell();
        // Only mqtt is allowed through the command-line setting, so the s7 interface is marked
        // NotAllowedInDelivery. Its error text starts with the type name "s71".
        await using var host = await GatewayHost.StartAsync(cell.WriteGatewayFolder(false), ["--AllowedInterfaceTypes:0=mqtt"]);
        var s7 = Interface(await StatusAsync(host), "s7a");
        Assert.Equal("NotAllowedInDelivery", s7.GetProperty("status").GetString());
        Assert.StartsWith("s71 ", s7.GetProperty("error").GetString());
    }
}

/*
 * Runs the gateway end to end over HTTP. Each test starts a host through GatewayHost, which points
 * the configuration, data and licence folders at a temporary folder and binds a free loopback
 * port; it then calls routes with the host's HttpClient and checks status codes and JSON answers.
 * The hosts set process-wide environment variables, so the collection runs one test at a time. The
 * configuration test keeps one folder across a stop and a second start to show that applied
 * changes are persisted.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using dalnebex.Connect.Core;
using Xunit;

namespace dalnebex.Tests.Core;

/// <summary>The start's jobs, through the host that <c>Program</c> composes.</summary>
[Collection(GatewayCollection.Name)]
public class GatewayJobTests
{
    private static StringContent Json(string json) => new(json, Encoding.UTF8, "application/json");

    /// <summary>
    /// Reads the whole body and parses it; a body that is not JSON throws here, so a route
    /// answering with anything else fails the test at this call.
    /// </summary>
    private static async Task<JsonElement> ReadAsync(HttpResponseMessage response) =>
        JsonDocument.Parse(await response.Content.ReadAsStringAsync()).RootElement;

    [Fact]
    public async Task Start_LogsWhereTheConfigurationLivesAndStopsCleanly()
    {
        var host = await GatewayHost.StartAsync();
        // The try keeps the stop in the finally, so the host stops even when the log assertion
        // fails.
        try
        {
            // The snapshot is taken right after StartAsync returns, so the start must already have
            // logged the configuration file's full path by then.
            var logged = host.Service<LogBuffer>().Snapshot().Select(e => e.Message).ToList();
            Assert.Contains(logged, m => m.Contains(host.ConfigPath));
        }
        finally
        {
            var stop = host.StopAsync();
            // Racing the stop against a 30-second delay turns a hanging shutdown into a failed
            // assertion instead of a stuck test run.
            Assert.Same(stop, await Task.WhenAny(stop, Task.Delay(TimeSpan.FromSeconds(30))));
            // Awaiting the finished task again rethrows any exception raised while stopping.
            await stop;
        }
    }

    [Fact]
    public async Task ConfigOps_AppliesWithIfMatch_RefusesStaleAndMalformed_AndPersistsAcrossRestart()
    {
        // The folder is made here rather than by StartAsync so that the second host can start over
        // the same files; only the restarted host's disposal deletes it.
        var root = Directory.CreateTempSubdirectory("dalnebex-").FullName;
        var host = await GatewayHost.StartAsync(root);
        {
            var store = host.Service<ConfigStore>();
            // The precondition is the store's instance and revision joined by a colon, taken
            // before any change, so it matches the current state exactly once.
            var ifMatch = store.Instance + ":" + store.Revision;
            var add = new HttpRequestMessage(HttpMethod.Post, "/api/config/ops")
            {
                Content = Json("""{"ops":[{"op":"config.createInterface","interface":{"id":"press1","type":"mqtt","enabled":false,"brokerUrl":"mqtt://127.0.0.1:1883"}}]}"""),
            };
            // TryAddWithoutValidation is used because this value is not a quoted entity tag, which
            // the typed If-Match header would refuse to parse.
            add.Headers.TryAddWithoutValidation("If-Match", ifMatch);
            var applied = await host.Client.SendAsync(add);
            Assert.Equal(HttpStatusCode.OK, applied.StatusCode);
            Assert.Equal("applied", (await ReadAsync(applied)).GetProperty("status").GetString());

            // The same precondition again is stale now.
            var stale = new HttpRequestMessage(HttpMethod.Post, "/api/config/ops")
            {
                Content = Json("""{"ops":[{"op":"interface.remove","interfaceId":"press1"}]}"""),
            };
            stale.Headers.TryAddWithoutValidation("If-Match", ifMatch);
            // The first apply moved the revision on, so the same value no longer matches and the
            // removal is answered with 409; press1 therefore stays in the file checked below.
            Assert.Equal(HttpStatusCode.Conflict, (await host.Client.SendAsync(stale)).StatusCode);

            // Sent with no If-Match header; an unknown op name must still be refused with 400 and
            // the error code ops.rejected.
            var malformed = await host.Client.PostAsync("/api/config/ops", Json("""{"ops":[{"op":"no.such.op"}]}"""));
            Assert.Equal(HttpStatusCode.BadRequest, malformed.StatusCode);
            Assert.Equal("ops.rejected", (await ReadAsync(malformed)).GetProperty("error").GetString());

            Assert.Contains("press1", await File.ReadAllTextAsync(host.ConfigPath));
            // StopAsync rather than disposal, because disposal would delete the folder the restart
            // needs.
            await host.StopAsync();
        }

        // The new host reads the saved configuration from the same folder; the await using deletes
        // that folder when the test ends.
        await using var restarted = await GatewayHost.StartAsync(root);
        Assert.Contains(restarted.Service<ConfigStore>().Config.Interfaces, i => i.Id == "press1");
    }

    [Fact]
    public async Task Profiles_CreateListUpdateActivateDelete()
    {
        await using var host = await GatewayHost.StartAsync();
        Assert.Equal(HttpStatusCode.OK, (await host.Client.PostAsync("/api/profiles", Json("""{"name":"line-a","model":"cell.dalnebex"}"""))).StatusCode);
        // A second profile with the same model is refused with 409, while further down a second
        // profile with another model is accepted.
        Assert.Equal(HttpStatusCode.Conflict, (await host.Client.PostAsync("/api/profiles", Json("""{"name":"line-b","model":"cell.dalnebex"}"""))).StatusCode);
        // The PUT addresses the profile by its old name and changes both name and model; the list
        // below must then hold exactly one profile with the new values.
        Assert.Equal(HttpStatusCode.OK, (await host.Client.PutAsync("/api/profiles/line-a", Json("""{"name":"line-1","model":"press.dalnebex"}"""))).StatusCode);

        var listed = await ReadAsync(await host.Client.GetAsync("/api/profiles"));
        var profile = Assert.Single(listed.GetProperty("profiles").EnumerateArray());
        Assert.Equal("line-1", profile.GetProperty("name").GetString());
        Assert.Equal("press.dalnebex", profile.GetProperty("model").GetString());

        var activated = await host.Client.PostAsync("/api/profiles/line-1/activate", null);
        Assert.Equal(HttpStatusCode.OK, activated.StatusCode);
        Assert.Equal("line-1", (await ReadAsync(activated)).GetProperty("activeProfile").GetString());
        // Activating a name that no profile has is answered with 404.
        Assert.Equal(HttpStatusCode.NotFound, (await host.Client.PostAsync("/api/profiles/nope/activate", null)).StatusCode);

        Assert.Equal(HttpStatusCode.OK, (await host.Client.DeleteAsync("/api/profiles/line-1")).StatusCode);
        Assert.Empty((await ReadAsync(await host.Client.GetAsync("/api/profiles"))).GetProperty("profiles").EnumerateArray());

        // A rename onto another profile's name is refused: names stay unique.
        Assert.Equal(HttpStatusCode.OK, (await host.Client.PostAsync("/api/profiles", Json("""{"name":"line-a","model":"cell.dalnebex"}"""))).StatusCode);
        Assert.Equal(HttpStatusCode.OK, (await host.Client.PostAsync("/api/profiles", Json("""{"name":"line-b","model":"press.dalnebex"}"""))).StatusCode);
        // The rename is refused although the case differs from line-a, so the uniqueness check
        // shown here ignores case.
        Assert.Equal(HttpStatusCode.Conflict, (await host.Client.PutAsync("/api/profiles/line-b", Json("""{"name":"LINE-A"}"""))).StatusCode);
    }

    [Fact]
    public async Task Logs_ServesRecentEntriesFilteredByLevel()
    {
        await using var host = await GatewayHost.StartAsync();
        var all = await ReadAsync(await host.Client.GetAsync("/logs"));
        // A started host has logged at least one entry, so the latest sequence number is above
        // zero.
        Assert.True(all.GetProperty("latestSeq").GetInt64() > 0);
        Assert.Contains(all.GetProperty("entries").EnumerateArray(),
            e => e.GetProperty("message").GetString()!.Contains("connect-config.json"));

        var errorsOnly = await ReadAsync(await host.Client.GetAsync("/logs?level=Error"));
        // Every returned entry must rank at or above Error by LogBuffer.LevelRank; an empty list
        // also passes this check.
        Assert.All(errorsOnly.GetProperty("entries").EnumerateArray(),
            e => Assert.True(LogBuffer.LevelRank(e.GetProperty("level").GetString()) >= LogBuffer.LevelRank("Error")));
    }

    [Fact]
    public async Task ThirdPartyNotices_ServesTheEmbeddedText()
    {
        await using var host = await GatewayHost.StartAsync();
        var response = await host.Client.GetAsync("/third-party-notices");
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        Assert.Equal("text/plain", response.Content.Headers.ContentType!.MediaType);
        // The notices text must be served as text/plain and name a bundled library.
        Assert.Contains("Newtonsoft.Json", await response.Content.ReadAsStringAsync());
    }
}

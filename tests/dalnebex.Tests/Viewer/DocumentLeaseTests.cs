/*
 * Tests the document lease from two sides: HTTP requests against the composed host that
 * GatewayHost starts, and /ws viewer sessions against a TestGateway behind the licence check. The
 * HTTP tests post to the active-document route and check the status and the JSON "code" field.
 * They also take a lease straight from the ActiveDocumentLease service and send configuration
 * writes with no header, a wrong header and the granted lease id. The socket test drives two
 * viewer sessions through lease requests, config.set and release, then waits for the lease to end
 * with its socket.
 */
using System.Diagnostics;
using System.Net;
using System.Text;
using System.Text.Json;
using dalnebex.Connect.Api;
using dalnebex.Connect.Core;
using Newtonsoft.Json.Linq;
using Xunit;

namespace dalnebex.Tests.Core;

/// <summary>
/// The active-document switch (<c>/project/active-document</c>) and document leases on
/// configuration writes (DocumentLeaseMiddleware) through the composed host; the lease between viewer sessions on
/// <c>/ws</c> behind the licence check.
/// </summary>
[Collection(GatewayCollection.Name)]
public class DocumentLeaseTests
{
    private static StringContent Json(string json) => new(json, Encoding.UTF8, "application/json");

    /// <summary>
    /// GetProperty throws when the body has no "code" property, so a response without one fails the
    /// test instead of yielding null.
    /// </summary>
    private static async Task<string> CodeOf(HttpResponseMessage response) =>
        JsonDocument.Parse(await response.Content.ReadAsStringAsync()).RootElement.GetProperty("code").GetString()!;

    [Fact]
    public async Task Active_document_switch_through_the_composed_host()
    {
        // The manifest goes into a "project" subfolder that is passed with --project, so the host
        // starts with project p1 holding document d1.
        var root = Directory.CreateTempSubdirectory("dalnebex-").FullName;
        var project = Directory.CreateDirectory(Path.Combine(root, "project")).FullName;
        File.WriteAllText(Path.Combine(project, ProjectManifest.FileName),
            """{"id":"p1","documents":[{"id":"d1","path":"cell.dalnebex","name":"Cell"}]}""");
        await using var host = await GatewayHost.StartAsync(root, ["--project", project]);

        var switched = await host.Client.PostAsync(ActiveDocumentEndpoints.ActiveDocumentRoute,
            Json("""{"projectId":"p1","id":"d1"}"""));
        Assert.Equal(HttpStatusCode.OK, switched.StatusCode);
        var body = JsonDocument.Parse(await switched.Content.ReadAsStringAsync()).RootElement;
        Assert.True(body.GetProperty("ok").GetBoolean());
        Assert.Equal(JsonValueKind.Null, body.GetProperty("connectRef").ValueKind);

        // Document d1 exists, but under p1; sending p2 shows the switch checks projectId against
        // the loaded project and answers 409 with the mismatch code.
        var mismatch = await host.Client.PostAsync(ActiveDocumentEndpoints.ActiveDocumentRoute,
            Json("""{"projectId":"p2","id":"d1"}"""));
        Assert.Equal(HttpStatusCode.Conflict, mismatch.StatusCode);
        Assert.Equal(ActiveDocumentEndpoints.ProjectMismatchCode, await CodeOf(mismatch));
    }

    [Fact]
    public async Task Active_document_without_a_project_is_a_conflict()
    {
        // No --project argument, so no project is loaded; the switch then answers 409 with
        // NoProjectCode rather than looking up the document.
        await using var host = await GatewayHost.StartAsync();
        var response = await host.Client.PostAsync(ActiveDocumentEndpoints.ActiveDocumentRoute, Json("""{"id":"d1"}"""));
        Assert.Equal(HttpStatusCode.Conflict, response.StatusCode);
        Assert.Equal(ActiveDocumentEndpoints.NoProjectCode, await CodeOf(response));
    }

    [Fact]
    public async Task Configuration_writes_need_the_active_lease()
    {
        // The 404 comes from routing, which shows the middleware let the write through while no
        // lease was held.
        await using var host = await GatewayHost.StartAsync();
        // No lease: configuration writes pass the middleware (the route itself is mapped nowhere).
        Assert.Equal(HttpStatusCode.NotFound, (await host.Client.PutAsync("/api/configuration", Json("{}"))).StatusCode);

        // Behind the licence check: a viewer session holds the lease.
        var lease = host.Service<ActiveDocumentLease>();
        // Session "a" takes the lease for p1/d1 with stub callbacks: a check that returns true,
        // two no-op tasks and one returning null.
        var held = await lease.ActivateAsync("a", new DocumentKey("p1", "d1"), () => true,
            () => Task.CompletedTask, () => Task.CompletedTask, () => null);
        Assert.True(held.Ok);

        // Four writes under /api/configuration covering PUT, POST, DELETE with a trailing slash
        // and PATCH. Each is sent three times: without a header, with a wrong lease id, and with
        // the held lease id.
        foreach (var (method, path) in new[] { (HttpMethod.Put, "/api/configuration"), (HttpMethod.Post, "/api/configuration/components/x"),
                     (HttpMethod.Delete, "/api/configuration/ui/tabs/t1/"), (HttpMethod.Patch, "/api/configuration/facets/f/signals") })
        {
            // Without the lease header the middleware answers 409 with code document_changed.
            var refused = await host.Client.SendAsync(new HttpRequestMessage(method, path) { Content = Json("{}") });
            Assert.Equal(HttpStatusCode.Conflict, refused.StatusCode);
            Assert.Equal("document_changed", await CodeOf(refused));

            var stale = new HttpRequestMessage(method, path) { Content = Json("{}") };
            stale.Headers.Add(DocumentLeaseMiddleware.Header, "not-the-lease");
            Assert.Equal(HttpStatusCode.Conflict, (await host.Client.SendAsync(stale)).StatusCode);

            var leased = new HttpRequestMessage(method, path) { Content = Json("{}") };
            leased.Headers.Add(DocumentLeaseMiddleware.Header, held.LeaseId);
            // The correct lease id passes the middleware, but the route may still answer 404, so
            // the test only asserts that the answer is not a conflict.
            Assert.NotEqual(HttpStatusCode.Conflict, (await host.Client.SendAsync(leased)).StatusCode);
        }
        // Reads and other routes are not configuration writes.
        Assert.Equal(HttpStatusCode.NotFound, (await host.Client.GetAsync("/api/configuration")).StatusCode);
        // /api/config is outside the /api/configuration prefix and succeeds even while a lease is
        // held.
        Assert.True((await host.Client.GetAsync("/api/config")).IsSuccessStatusCode);
    }

    [Fact]
    public async Task Viewer_lease_conflicts_behind_the_licence_check()
    {
        await using var gateway = await TestGateway.StartAsync();
        await using var b = await Viewer.ConnectAsync(gateway.Address, "b");
        var leaseId = "";
        await using (var a = await Viewer.ConnectAsync(gateway.Address, "a"))
        {
            // Viewer a takes the lease on p1/d1.
            await a.SendAsync(new { type = "document.lease.request", requestId = "1", projectId = "p1", documentId = "d1" });
            var granted = await a.NextAsync("document.lease.answer");
            Assert.True((bool)granted["ok"]!);
            leaseId = (string)granted["leaseId"]!;

            // b asks for a different document, d2, and is still refused with write-seat-held, its
            // answer naming d1. One lease is held across documents, not one per document.
            await b.SendAsync(new { type = "document.lease.request", requestId = "2", projectId = "p1", documentId = "d2" });
            var refused = await b.NextAsync("document.lease.answer");
            Assert.False((bool)refused["ok"]!);
            Assert.Equal("write-seat-held", (string)refused["reason"]!);
            Assert.Equal("d1", (string)refused["webDocument"]!["documentId"]!);

            // config.set runs under the lease: the holder writes, the other session does not.
            var config = JObject.Parse("""{"interfaces":[{"id":"udp1","type":"udp","enabled":false}]}""");
            // config.set from b carries no leaseId and is refused. a's config.set with the lease
            // id succeeds and replaces the interfaces with the single udp1.
            await b.SendAsync(new { type = "config.set", requestId = "3", config });
            var denied = await b.NextAsync("config.result");
            Assert.False((bool)denied["success"]!);
            await a.SendAsync(new { type = "config.set", requestId = "4", leaseId, config });
            Assert.True((bool)(await a.NextAsync("config.result"))["success"]!);
            Assert.Equal("udp1", Assert.Single(gateway.Config.Config.Interfaces).Id);

            // b sends a's lease id in a release and gets lease-not-found. The predicate matches
            // the answer to request 5, so the earlier document.lease.answer in b's stream cannot
            // satisfy this wait.
            await b.SendAsync(new { type = "document.lease.release", requestId = "5", leaseId });
            Assert.Equal("lease-not-found", (string)(await b.NextAsync("document.lease.answer", m => (string?)m["requestId"] == "5"))["reason"]!);
        }
        // The lease ends with its session's socket.
        var deadline = Stopwatch.StartNew();
        // After a's socket closes, the gateway drops the lease on its own time, so this polls
        // every 10 ms for up to 15 s.
        while (gateway.Config.DocumentLease.Current is not null)
        {
            Assert.True(deadline.Elapsed < TimeSpan.FromSeconds(15), "lease not released");
            await Task.Delay(10);
        }
        // With the lease gone, b's request for d2 is granted.
        await b.SendAsync(new { type = "document.lease.request", requestId = "6", projectId = "p1", documentId = "d2" });
        Assert.True((bool)(await b.NextAsync("document.lease.answer", m => (string?)m["requestId"] == "6"))["ok"]!);
    }
}

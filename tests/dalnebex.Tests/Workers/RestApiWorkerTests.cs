/*
 * Drives RestApiWorker against a loopback REST PLC device started per test, and builds each
 * interface config from JSON with Newtonsoft the same way the configuration loader does. Each test
 * starts the worker, waits for Connected where a connection is expected, and calls ForwardGetAsync
 * with /bridge/{id}/... paths. The checks cover both the response handed back and the device's
 * Seen log of upstream requests. That log is how the tests confirm token headers, redirect targets
 * and that a refused call never left the worker. Run always stops the worker in a finally block,
 * so a failed assertion does not leave it running.
 */
using System.Net;
using System.Text.Json;
using dalnebex.Connect.Config;
using dalnebex.Connect.Protocols.RestApi;
using dalnebex.Connect.Workers;
using dalnebex.Stubs.Servers.RestPlc;
using Microsoft.Extensions.Logging.Abstractions;
using Newtonsoft.Json;
using Xunit;
using static dalnebex.Tests.Core.Wait;

namespace dalnebex.Tests.Workers;

/// <summary>The <c>codesys</c> job (REST-API interface): RestApiWorker, as the bridge calls it, against the loopback
/// REST PLC stand-in. The worker moves no signals (WorkerManager gives it no SignalStore); it serves the bridge's GETs.</summary>
public class RestApiWorkerTests
{
    /// <summary>The interface as the configuration file holds it, read the way ConfigStore reads it.</summary>
    private static InterfaceConfig Interface(string baseUrl, string extra = "", string id = "rest1") =>
        JsonConvert.DeserializeObject<InterfaceConfig>($$"""
            {"id":"{{id}}","type":"codesys","enabled":true,"reconnectDelaySec":1,
             "restApi":{"baseUrl":"{{baseUrl}}","timeoutSec":5{{extra}} } }
            """, new JsonSerializerSettings { ObjectCreationHandling = ObjectCreationHandling.Replace })!;

    /// <summary>
    /// Returns a JSON fragment that begins with a comma, so it can be spliced into the restApi
    /// object through Interface's extra parameter. The token URL comes from the running device, and
    /// the default secret is the one an auth device accepts, so passing any other value makes the
    /// token request fail.
    /// </summary>
    private static string OAuth(RestPlcStandIn device, string secret = "s3cret") =>
        $$""","auth":{"kind":"OAuth2ClientCredentials","tokenUrl":"{{device.TokenUrl}}","clientId":"gateway","clientSecret":"{{secret}}","scope":"plc:read"}""";

    /// <summary>
    /// Each device starts with a bool, a negative int, a string and a two-line file that the tests
    /// read back. With auth set, the device only issues tokens for the client id, secret and scope
    /// that OAuth sends by default.
    /// </summary>
    private static Task<RestPlcStandIn> Device(bool auth = false) => RestPlcStandIn.StartAsync(() =>
    {
        var d = auth ? new RestPlcStandIn { ClientId = "gateway", ClientSecret = "s3cret", RequiredScope = "plc:read" } : new RestPlcStandIn();
        d.SetVariable("bRun", true);
        d.SetVariable("iCount", -7);
        d.SetVariable("sMode", "auto");
        d.SetVariable("log.txt", "line 1\nline 2");
        return d;
    });

    /// <summary>
    /// Tests that expect the connect to fail pass connected: false, so they do not wait for a
    /// Connected status that never comes. The worker is stopped even when the body throws.
    /// </summary>
    private static async Task Run(RestApiWorker worker, Func<Task> body, bool connected = true)
    {
        await worker.StartAsync(CancellationToken.None);
        try
        {
            if (connected) await Until(() => worker.Status == WorkerStatus.Connected, "connect");
            await body();
        }
        finally { await worker.StopAsync(CancellationToken.None); }
    }

    private static RestApiWorker Create(InterfaceConfig config) => new(config, NullLogger<RestApiWorker>.Instance);

    /// <summary>
    /// A null result from ForwardGetAsync means the worker refused to forward, and this helper
    /// treats that as a failure. Refusal cases therefore call ForwardGetAsync directly. The body is
    /// read once as a string, and the raw response is returned as well for header checks.
    /// </summary>
    private static async Task<(HttpStatusCode Status, string? Type, string Body, HttpResponseMessage Response)> Get(
        RestApiWorker worker, string rawPath, string? query = null)
    {
        var response = await worker.ForwardGetAsync(rawPath, query, CancellationToken.None);
        Assert.NotNull(response);
        return (response!.StatusCode, response.Content.Headers.ContentType?.MediaType, await response.Content.ReadAsStringAsync(), response);
    }

    [Fact]
    public async Task Job_BridgeGetsReadTheConfiguredResourcesBelowTheBaseUrl()
    {
        await using var device = await Device();
        var worker = Create(Interface(device.BaseUrl));
        await Run(worker, async () =>
        {
            // The bridge prefix and interface id are stripped and the rest is appended to the base
            // URL, so this call reaches the device's variables/iCount resource.
            var one = await Get(worker, "/bridge/rest1/variables/iCount");
            Assert.Equal(HttpStatusCode.OK, one.Status);
            Assert.Equal("application/json", one.Type);
            Assert.Equal(-7, JsonDocument.Parse(one.Body).RootElement.GetProperty("value").GetInt32());

            // Changing the value on the device between calls shows that each GET reads the current
            // value from the device.
            device.SetVariable("iCount", 42);
            // The query is passed separately from the path and must reach the device unchanged, as
            // the Seen check below confirms.
            var many = await Get(worker, "/bridge/rest1/variables", "?names=iCount,sMode,bRun");
            using (var doc = JsonDocument.Parse(many.Body))
            {
                Assert.Equal(42, doc.RootElement.GetProperty("iCount").GetInt32());
                Assert.Equal("auto", doc.RootElement.GetProperty("sMode").GetString());
                Assert.True(doc.RootElement.GetProperty("bRun").GetBoolean());
            }
            // Headers the device sets come through to the caller.
            Assert.Equal("998", many.Response.Headers.GetValues("X-RateLimit-Remaining").Single());
            // With no auth block configured, the upstream request carries no Authorization header.
            Assert.Contains(device.Seen, s => s.Target == "/api/v1/variables?names=iCount,sMode,bRun" && s.Authorization is null);

            // An unknown resource is the controller's answer, passed on as it is.
            var missing = await Get(worker, "/bridge/rest1/variables/nope");
            Assert.Equal(HttpStatusCode.NotFound, missing.Status);
            Assert.Contains("no_such_variable", missing.Body);
        });
    }

    [Fact]
    public async Task Job_OAuthTokenAtConnectOnTheBaseHostOnly_RenewedAfterA401AndBeforeExpiry()
    {
        await using var device = await Device(auth: true);
        // The allow list adds localhost as a redirect target. The base URL's own host needs no
        // entry.
        var worker = Create(Interface(device.BaseUrl, OAuth(device) + ""","allow":["localhost"]"""));
        await Run(worker, async () =>
        {
            // The token is fetched during connect, so exactly one token request has happened by
            // the time Connected is observed and before any forwarded GET.
            Assert.Equal(1, device.TokenRequests);
            var read = await Get(worker, "/bridge/rest1/variables/sMode");
            Assert.Equal(HttpStatusCode.OK, read.Status);
            // The bearer token is sent to the base host.
            Assert.StartsWith("Bearer ", device.Seen.Last().Authorization);

            // The controller forgets its tokens: one 401, one new token, the same request again.
            device.RevokeTokens();
            read = await Get(worker, "/bridge/rest1/variables/bRun");
            Assert.Equal(HttpStatusCode.OK, read.Status);
            // The count rising from 1 to 2 together with an OK answer shows that the 401 led to
            // one token refresh and one retry, rather than an error returned to the caller.
            Assert.Equal(2, device.TokenRequests);

            // A redirect to an allowed storage host is followed, without the token.
            var file = await Get(worker, "/bridge/rest1/files/log.txt");
            // The file resource redirects to /storage/ on localhost, and the Seen check shows that
            // the redirected request goes without the token.
            Assert.Equal(HttpStatusCode.OK, file.Status);
            Assert.Equal("text/plain", file.Type);
            Assert.Equal("line 1\nline 2", file.Body);
            Assert.Contains(device.Seen, s => s.Target == "/storage/log.txt" && s.Authorization is null);
        });

        // Short-lived tokens are renewed at half-life, not in a loop.
        await using var shortLived = await Device(auth: true);
        // With a 2 second lifetime, renewal at half-life comes about once a second. The connect
        // plus two renewals therefore fit well within the 6 second wait, while a renewal loop
        // would push the count far past 4.
        shortLived.TokenLifetime = TimeSpan.FromSeconds(2);
        worker = Create(Interface(shortLived.BaseUrl, OAuth(shortLived)));
        await Run(worker, async () =>
        {
            await Until(() => shortLived.TokenRequests >= 3, "two renewals", 6);
            // The range allows one extra renewal from timing jitter but rejects continuous
            // renewal.
            Assert.InRange(shortLived.TokenRequests, 3, 4);
            Assert.Equal(HttpStatusCode.OK, (await Get(worker, "/bridge/rest1/variables/bRun")).Status);
        });
    }

    [Fact]
    public async Task Job_ForwardsReadsOnly_RedirectsOffTheAllowlistAndPathsOutsideTheBridgeAreNotForwarded()
    {
        await using var device = await Device();
        var worker = Create(Interface(device.BaseUrl));
        await Run(worker, async () =>
        {
            // "localhost" is not the base host and not on the (empty) allowlist.
            Assert.Null(await worker.ForwardGetAsync("/bridge/rest1/files/log.txt", null, CancellationToken.None));
            // The id other is not this worker's interface, so nothing is forwarded.
            Assert.Null(await worker.ForwardGetAsync("/bridge/other/variables/bRun", null, CancellationToken.None));
            // Encoded dot segments would climb out of the base path to the token endpoint, and the
            // worker refuses them before sending anything.
            Assert.Null(await worker.ForwardGetAsync("/bridge/rest1/%2e%2e/%2e%2e/oauth/token", null, CancellationToken.None));
            Assert.DoesNotContain(device.Seen, s => s.Target.StartsWith("/storage/") || s.Target.StartsWith("/oauth/"));
            // Every upstream request is a GET: the stand-in would answer anything else with 405.
            Assert.All(device.Seen, s => Assert.StartsWith("/api/v1/files/", s.Target));
        });
    }

    [Fact]
    public async Task Errors_RefusedCredentialsRetryWithBackoff_BadConfigIsNotRetried_LostOrOversizedUpstreamThrows()
    {
        await using var device = await Device(auth: true);
        // With a wrong secret the token endpoint answers 401 at connect. The worker reports Error
        // with that status and asks again after its back-off.
        var refused = Create(Interface(device.BaseUrl, OAuth(device, secret: "wrong")));
        await Run(refused, async () =>
        {
            await Until(() => refused.Status == WorkerStatus.Error && refused.LastError!.Contains("401"), "token refused");
            await Until(() => device.TokenRequests >= 2, "retry after the back-off", 5);
        }, connected: false);

        // An ftp base URL fails the configuration check, and LastError names the baseUrl setting.
        var bad = Create(Interface("ftp://127.0.0.1/x"));
        await Run(bad, async () =>
        {
            await Until(() => bad.Status == WorkerStatus.Error, "configuration error");
            Assert.Contains("baseUrl", bad.LastError);
        }, connected: false);

        await using var open = await Device();
        // A value of 1 MiB plus 10 characters puts the JSON body just over the maxResponseMb limit
        // of 1, so the read throws instead of returning a truncated body.
        open.SetVariable("big", new string('x', 1024 * 1024 + 10));
        var worker = Create(Interface(open.BaseUrl, ""","maxResponseMb":1"""));
        await Run(worker, async () =>
        {
            var ex = await Assert.ThrowsAsync<HttpRequestException>(() => worker.ForwardGetAsync("/bridge/rest1/variables/big", null, CancellationToken.None));
            Assert.Contains("exceeds the limit", ex.Message);
            // When the device is offline the GET throws rather than returning an error response.
            // Turning the device back on shows the same worker recovers without a restart.
            open.Offline = true;
            await Assert.ThrowsAsync<HttpRequestException>(() => worker.ForwardGetAsync("/bridge/rest1/variables/bRun", null, CancellationToken.None));
            open.Offline = false;
            Assert.Equal(HttpStatusCode.OK, (await Get(worker, "/bridge/rest1/variables/bRun")).Status);
            var details = JsonConvert.SerializeObject(worker.StatusDetails);
            // Three requests have been forwarded so far: the oversized one, the offline one and
            // the last one. The first two failed, hence 3 requests and 2 failures in
            // StatusDetails.
            Assert.Contains("\"requests\":3", details);
            Assert.Contains("\"failures\":2", details);
        });
    }

    [Fact]
    public async Task Address_BridgePathResolvesBelowTheBaseUrlOnly()
    {
        var worker = Create(Interface("http://127.0.0.1:1/api/v1", id: "my plc"));
        await Run(worker, () =>
        {
            // The id is matched in decoded form, so my%20plc matches the id my plc. The remainder
            // keeps its encoding, so a%20b stays a%20b, and the query follows the base path.
            Assert.True(worker.TryResolveBridgePath("/bridge/my%20plc/variables/a%20b", "?x=1", out var target, out _));
            Assert.Equal("http://127.0.0.1:1/api/v1/variables/a%20b?x=1", target.AbsoluteUri);
            // A path that holds only the id resolves to the base URL with a trailing slash. A
            // query given without a leading ? gets one added.
            Assert.True(worker.TryResolveBridgePath("/bridge/my plc", "x=1", out target, out _));
            Assert.Equal("http://127.0.0.1:1/api/v1/?x=1", target.AbsoluteUri);
            // The id must end at a segment boundary, and my plcX is a different id.
            Assert.False(worker.TryResolveBridgePath("/bridge/my%20plcX/variables", null, out _, out _));
            // TryResolve takes the part after the id. It refuses dot segments in any encoding,
            // encoded slashes and backslashes, a raw backslash and an encoded line feed.
            foreach (var path in new[] { "../x", "a/%2E%2E/b", "a%2F..%2Fb", "a%5C..%5Cb", "a\\b", "a/%0A" })
                Assert.False(worker.TryResolve(path, null, out _, out _), path);
            return Task.CompletedTask;
        });

        // An allow entry can be a wildcard subdomain pattern, a host with a port, or a full URL.
        var allow = Create(Interface("http://127.0.0.1:1/", ""","allow":["*.example.com","files.local:8080","https://cdn.test/x"]"""));
        Assert.Null(allow.PreflightConfigurationError());
        await Run(allow, () =>
        {
            // The base host is allowed on any port and path.
            Assert.True(allow.IsAllowedHost(new Uri("http://127.0.0.1:9/other")));
            // The pattern *.example.com also covers nested subdomains.
            Assert.True(allow.IsAllowedHost(new Uri("https://a.b.example.com/")));
            // The port in files.local:8080 does not narrow the entry, because files.local on the
            // default port is allowed too.
            Assert.True(allow.IsAllowedHost(new Uri("http://files.local/")));
            // For a URL entry only the host counts, not its path.
            Assert.True(allow.IsAllowedHost(new Uri("https://cdn.test/")));
            // A host that only begins with the pattern's domain text is refused.
            Assert.False(allow.IsAllowedHost(new Uri("https://example.com.evil/")));
            // Non-HTTP schemes are refused even on an allowed host.
            Assert.False(allow.IsAllowedHost(new Uri("ftp://a.example.com/")));
            return Task.CompletedTask;
        });

        // PreflightConfigurationError returns null for a good config, as checked above. Otherwise
        // it returns a message naming the faulty setting: a missing restApi block, an invalid
        // token URL, a missing client id, or a malformed allow entry.
        Assert.Contains("no restApi settings", Create(JsonConvert.DeserializeObject<InterfaceConfig>("""{"id":"r","type":"codesys"}""")!).PreflightConfigurationError());
        Assert.Contains("tokenUrl", Create(Interface("http://h/", ""","auth":{"tokenUrl":"nope"}""")).PreflightConfigurationError());
        Assert.Contains("clientId", Create(Interface("http://h/", ""","auth":{"tokenUrl":"http://h/t"}""")).PreflightConfigurationError());
        Assert.Contains("allow entry", Create(Interface("http://h/", ""","allow":["bad host"]""")).PreflightConfigurationError());
    }
}

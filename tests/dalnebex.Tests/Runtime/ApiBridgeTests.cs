/*
 * Exercises the gateway host's /bridge/{interfaceId}/… GET route end to end. It starts a REST PLC
 * device and builds RestApiWorker instances from JSON interface configs, starting two of them
 * until Connected. All workers are registered by id in the host's own WorkerManager, and requests
 * then go through the host's HTTP client. The single test checks forwarded answers, added response
 * headers and the timing log line. It also checks each refusal the bridge returns for unknown,
 * non-REST, unconnected, unforwardable and unreachable targets. The two workers the test started
 * are stopped in a finally block, since the host did not start them.
 */
using System.Diagnostics;
using System.Net;
using System.Text.Json;
using dalnebex.Connect.Config;
using dalnebex.Connect.Core;
using dalnebex.Connect.Protocols.RestApi;
using dalnebex.Connect.Workers;
using dalnebex.Stubs.Servers.RestPlc;
using dalnebex.Tests.Core;
using Microsoft.Extensions.Logging.Abstractions;
using Newtonsoft.Json;
using Xunit;
using static dalnebex.Tests.Core.Wait;

namespace dalnebex.Tests.Runtime;

/// <summary>Job 9: GET /bridge/{interfaceId}/… through the composed host, forwarded to a <c>codesys</c> RestApiWorker
/// that runs against the REST PLC stand-in. The host starts no worker without a licence; behind that check the worker
/// is registered in the host's WorkerManager through its test seam.</summary>
[Collection(GatewayCollection.Name)]
public class ApiBridgeTests
{
    /// <summary>
    /// Builds a codesys InterfaceConfig from JSON text. extra is spliced inside the restApi object
    /// right after timeoutSec, so it must begin with a comma: ,"allow":["localhost"] yields restApi
    /// with baseUrl, timeoutSec 5 and allow [localhost]. ObjectCreationHandling.Replace makes
    /// collections read from the JSON replace any the class initialises, instead of being added to
    /// them.
    /// </summary>
    private static InterfaceConfig Interface(string id, string baseUrl, string extra = "") =>
        JsonConvert.DeserializeObject<InterfaceConfig>($$"""
            {"id":"{{id}}","type":"codesys","enabled":true,"reconnectDelaySec":1,
             "restApi":{"baseUrl":"{{baseUrl}}","timeoutSec":5{{extra}} } }
            """, new JsonSerializerSettings { ObjectCreationHandling = ObjectCreationHandling.Replace })!;

    /// <summary>
    /// Parses the body as JSON and returns its top-level error string. A body that is not JSON or
    /// has no error property throws, which fails the test.
    /// </summary>
    private static async Task<string> ErrorOf(HttpResponseMessage response) =>
        JsonDocument.Parse(await response.Content.ReadAsStringAsync()).RootElement.GetProperty("error").GetString()!;

    /// <summary>A running worker that is not a REST-API worker.</summary>
    private sealed class IdleWorker() : WorkerBase(NullLogger.Instance)
    {
        public override string WorkerName => "Idle";
        protected override Task ConnectAsync(CancellationToken ct) => Task.CompletedTask;
        /// <summary>
        /// Waits only for cancellation, so once started this worker idles in its processing step
        /// and never touches a device.
        /// </summary>
        protected override Task ProcessAsync(CancellationToken ct) => Task.Delay(Timeout.Infinite, ct);
        protected override Task DisconnectAsync() => Task.CompletedTask;
    }

    /// <summary>
    /// Waits for Connected before returning, so later bridge requests never meet a worker that is
    /// still connecting.
    /// </summary>
    private static async Task<RestApiWorker> StartWorker(InterfaceConfig config)
    {
        var worker = new RestApiWorker(config, NullLogger<RestApiWorker>.Instance);
        await worker.StartAsync(CancellationToken.None);
        await Until(() => worker.Status == WorkerStatus.Connected, "REST worker connected");
        return worker;
    }

    [Fact]
    public async Task Job_BridgeGetIsForwardedToTheCodesysWorker_AndRefusedWhereItMayNot()
    {
        // The device holds iCount as the integer -7 and log.txt as two lines of text, which the
        // variables and files routes below return.
        await using var device = await RestPlcStandIn.StartAsync(() =>
        {
            var d = new RestPlcStandIn();
            d.SetVariable("iCount", -7);
            d.SetVariable("log.txt", "line 1\nline 2");
            return d;
        });
        await using var host = await GatewayHost.StartAsync();
        // The manager comes from the host's own services, so the workers registered below are the
        // ones the bridge route looks up by id.
        var workers = host.Service<WorkerManager>();
        Assert.Null(workers.GetWorker("rest1")); // no licence: the host starts no worker itself

        // rest1 has no allow-list and rest2 allows localhost. rest3 is built but never started,
        // and udp1 is a worker of another class. Each one drives a branch checked below.
        var rest = await StartWorker(Interface("rest1", device.BaseUrl));
        var allowing = await StartWorker(Interface("rest2", device.BaseUrl, ""","allow":["localhost"]"""));
        var idle = new RestApiWorker(Interface("rest3", device.BaseUrl), NullLogger<RestApiWorker>.Instance);
        var other = new IdleWorker();
        try
        {
            Assert.True(workers.RegisterWorkerForTest("rest1", rest));
            Assert.True(workers.RegisterWorkerForTest("rest2", allowing));
            Assert.True(workers.RegisterWorkerForTest("rest3", idle));
            Assert.True(workers.RegisterWorkerForTest("udp1", other));

            // A single-variable read goes upstream as /api/v1/variables/iCount, as seen in
            // device.Seen, and comes back as 200 with the JSON value -7.
            var one = await host.Client.GetAsync("/bridge/rest1/variables/iCount");
            Assert.Equal(HttpStatusCode.OK, one.StatusCode);
            Assert.Equal("application/json", one.Content.Headers.ContentType?.MediaType);
            Assert.Equal(-7, JsonDocument.Parse(await one.Content.ReadAsStringAsync()).RootElement.GetProperty("value").GetInt32());
            // The response also carries headers set on the gateway side: a rate limit of 1000 and
            // a positive numeric X-Connect-Ai-Proof.
            Assert.Equal("1000", one.Headers.GetValues("X-RateLimit-Limit").Single());
            Assert.True(long.Parse(one.Headers.GetValues("X-Connect-Ai-Proof").Single()) > 0);
            // UseApiBridgeHeaders: nothing forwarded may sniff or run.
            Assert.Equal("nosniff", one.Headers.GetValues("X-Content-Type-Options").Single());
            Assert.Equal("default-src 'none'; frame-ancestors 'self'", one.Headers.GetValues("Content-Security-Policy").Single());
            Assert.Contains(device.Seen, s => s.Target == "/api/v1/variables/iCount");
            // The timing line is polled rather than checked once, because the log entry may reach
            // LogBuffer after the response has been read.
            await Until(() => host.Service<LogBuffer>().Snapshot().Any(e => e.Message.StartsWith("Bridge rest1 /bridge/rest1/variables/iCount -> 200 in ")), "timing log line");

            // The query string is passed through: names=iCount returns an object keyed by variable
            // name.
            var query = await host.Client.GetStringAsync("/bridge/rest1/variables?names=iCount");
            Assert.Equal(-7, JsonDocument.Parse(query).RootElement.GetProperty("iCount").GetInt32());

            // The upstream's own 404 is passed on as it is.
            Assert.Equal(HttpStatusCode.NotFound, (await host.Client.GetAsync("/bridge/rest1/variables/nope")).StatusCode);

            // A redirect to a host on the allow-list is followed; without the entry it is not forwarded.
            var file = await host.Client.GetAsync("/bridge/rest2/files/log.txt");
            Assert.Equal(HttpStatusCode.OK, file.StatusCode);
            Assert.Equal("line 1\nline 2", await file.Content.ReadAsStringAsync());
            // The same file read through rest1, which has no allow-list entry, is refused with the
            // gateway's own error code in a JSON body.
            var offList = await host.Client.GetAsync("/bridge/rest1/files/log.txt");
            Assert.Equal(HttpStatusCode.NotFound, offList.StatusCode);
            Assert.Equal("bridge-path-not-forwarded", await ErrorOf(offList));

            // An id with no registered worker gets 404 bridge-interface-not-found, and the nosniff
            // header is set on this refusal as well.
            var unknown = await host.Client.GetAsync("/bridge/nope/variables/iCount");
            Assert.Equal(HttpStatusCode.NotFound, unknown.StatusCode);
            Assert.Equal("bridge-interface-not-found", await ErrorOf(unknown));
            Assert.Equal("nosniff", unknown.Headers.GetValues("X-Content-Type-Options").Single());

            // A registered worker that is not a RestApiWorker gets the same code as an unknown id,
            // so a client cannot tell the two cases apart.
            var notRest = await host.Client.GetAsync("/bridge/udp1/variables/iCount");
            Assert.Equal(HttpStatusCode.NotFound, notRest.StatusCode);
            Assert.Equal("bridge-interface-not-found", await ErrorOf(notRest));

            // rest3 is registered but was never started, so its Status is not Connected and the
            // bridge answers 503 instead of forwarding.
            var notConnected = await host.Client.GetAsync("/bridge/rest3/variables/iCount");
            Assert.Equal(HttpStatusCode.ServiceUnavailable, notConnected.StatusCode);
            Assert.Equal("bridge-interface-not-connected", await ErrorOf(notConnected));

            // The request count is taken before the encoded ../ path is sent. An unchanged count
            // afterwards shows the bridge refused the path without sending anything upstream.
            var seen = device.Seen.Count;
            var badPath = await host.Client.GetAsync("/bridge/rest1/variables/..%2F..%2Foauth/token");
            Assert.Equal(HttpStatusCode.NotFound, badPath.StatusCode);
            Assert.Equal("bridge-path-not-forwarded", await ErrorOf(badPath));
            Assert.Equal(seen, device.Seen.Count);

            // With the device offline the upstream call fails, and the bridge maps that failure to
            // 502. This check runs last because nothing after it needs the device.
            device.Offline = true;
            var unreachable = await host.Client.GetAsync("/bridge/rest1/variables/iCount");
            Assert.Equal(HttpStatusCode.BadGateway, unreachable.StatusCode);
            Assert.Equal("bridge-upstream-unreachable", await ErrorOf(unreachable));
        }
        finally
        {
            // Only rest and allowing were started; rest3 and udp1 were never started and are not
            // stopped here.
            await rest.StopAsync(CancellationToken.None);
            await allowing.StopAsync(CancellationToken.None);
        }
    }
}

/*
 * Tests the loop-latency probe over HTTP. The first test uses the composed GatewayHost, where the
 * probe reports idle and refuses the Probe.Out/Probe.In pair as unknown. The other tests use
 * ProbeGateway, a hand-built WebApplication with a SignalStore holding that pair, a ConfigStore on
 * a temp file, the WebSocketBridge as a hosted service and a LoopProbe, with /ws and the probe
 * endpoints mapped. Runs start with a POST and are followed by polling GET until they complete or
 * abort. Echo plays the viewer that copies each Out value onto In, which is what a run measures.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using dalnebex.Connect.Api;
using dalnebex.Connect.Core;
using dalnebex.Connect.Diagnostics;
using dalnebex.Connect.Protocols.TwinCat;
using dalnebex.Connect.Workers;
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
/// The loop-latency probe <c>/diagnostics/loop-probe</c>. Through the composed host: the idle status
/// and the refusals (no signals can be admitted without a licence). Behind the licence check (a SignalStore with a
/// signal limit, the /ws bridge, and the LoopProbe built by its public constructor as Program builds it): a /ws viewer
/// that echoes Out onto In is measured, then the start and abort rules.
/// </summary>
[Collection(GatewayCollection.Name)]
public class LoopProbeTests
{
    /// <summary>
    /// ProbeGateway registers Out as PLCOutputBool and In as PLCInputBool, both false and
    /// initialized.
    /// </summary>
    private const string Out = "Probe.Out";
    private const string In = "Probe.In";

    [Fact]
    public async Task Loop_probe_through_the_composed_host_answers_idle_and_refuses_unknown_signals()
    {
        await using var host = await GatewayHost.StartAsync();
        var idle = await host.Client.GetFromJsonAsync<JsonElement>("/diagnostics/loop-probe");
        Assert.Equal("idle", idle.GetProperty("state").GetString());

        // A viewer is connected, so the refusal is about the pair, which the composed host answers
        // as signal-unknown.
        await using var viewer = await Viewer.ConnectAsync(host.Client.BaseAddress!, "a");
        var response = await host.Client.PostAsJsonAsync("/diagnostics/loop-probe", new { outSignal = Out, inSignal = In, samples = 10 });
        Assert.Equal(HttpStatusCode.BadRequest, response.StatusCode);
        Assert.Equal("signal-unknown", (await response.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("error").GetString());
    }

    [Fact]
    public async Task Loop_probe_measures_a_viewer_that_echoes_out_onto_in()
    {
        await using var gateway = await ProbeGateway.StartAsync();
        await using var viewer = await Viewer.ConnectAsync(gateway.Address, "a");
        using var echo = new CancellationTokenSource();
        // Echo is not awaited here; it runs alongside the probe until its token is cancelled.
        var echoing = Echo(viewer, echo.Token);

        var response = await gateway.Client.PostAsJsonAsync("/diagnostics/loop-probe",
            new { outSignal = Out, inSignal = In, samples = 10, pauseMs = 0, timeoutMs = 2000 });
        // Start answers 202 Accepted and the run continues in the background, so its result is
        // read by polling.
        Assert.Equal(HttpStatusCode.Accepted, response.StatusCode);
        var status = await gateway.WaitFinishedAsync();
        // The echo stops only after the run has finished. It is awaited so that no send outlives
        // the viewer's disposal at the end of the test.
        echo.Cancel();
        await echoing;

        // 10 samples requested, 10 completed, no timeouts.
        Assert.Equal(("completed", 10, 10, 0), (status.GetProperty("state").GetString(), status.GetProperty("completed").GetInt32(),
            status.GetProperty("samples").GetInt32(), status.GetProperty("timeouts").GetInt32()));
        Assert.True(status.GetProperty("meanMs").GetDouble() > 0);
        Assert.Equal(false, gateway.Store.Get(Out)); // Out restored to its initial value
    }

    [Fact]
    public async Task Loop_probe_start_and_abort_rules()
    {
        await using var gateway = await ProbeGateway.StartAsync();
        // Plain has the role-less type Bool and Speed is a float input; they trigger the role and
        // type refusals below.
        gateway.Store.Register("Plain", "Bool", false, initialized: true);
        gateway.Store.Register("Speed", "PLCInputFloat", 0.0, initialized: true);

        async Task<(HttpStatusCode, string?)> Start(object body)
        {
            var r = await gateway.Client.PostAsJsonAsync("/diagnostics/loop-probe", body);
            var json = await r.Content.ReadFromJsonAsync<JsonElement>();
            return (r.StatusCode, json.TryGetProperty("error", out var e) ? e.GetString() : null);
        }

        // Using the same signal for both ends is invalid-request. So is samples = 5, while 10 is
        // accepted in the other runs.
        Assert.Equal((HttpStatusCode.BadRequest, "invalid-request"), await Start(new { outSignal = Out, inSignal = Out }));
        Assert.Equal((HttpStatusCode.BadRequest, "invalid-request"), await Start(new { outSignal = Out, inSignal = In, samples = 5 }));
        Assert.Equal((HttpStatusCode.BadRequest, "signal-not-bool"), await Start(new { outSignal = Out, inSignal = "Speed" }));
        Assert.Equal((HttpStatusCode.BadRequest, "signal-invalid-role"), await Start(new { outSignal = "Plain", inSignal = In }));
        // No viewer was connected for any of these calls, so the signal checks above are answered
        // before the viewer check.
        Assert.Equal((HttpStatusCode.BadRequest, "no-viewer"), await Start(new { outSignal = Out, inSignal = In }));

        await using (var a = await Viewer.ConnectAsync(gateway.Address, "a"))
        await using (var b = await Viewer.ConnectAsync(gateway.Address, "b"))
        {
            // Until waits for the bridge to report both sessions, so multiple-viewers is asserted
            // against the state the probe sees.
            await Until(() => gateway.Bridge.ConnectedSessionIds().Count == 2, "two viewers");
            Assert.Equal((HttpStatusCode.BadRequest, "multiple-viewers"), await Start(new { outSignal = Out, inSignal = In }));
        }
        // Waiting for zero sessions makes the next block start with exactly one viewer.
        await Until(() => gateway.Bridge.ConnectedSessionIds().Count == 0, "viewers gone");

        // A viewer that never answers: the start sync holds (In already equals Out), the first edge times out, the
        // resync fails and the run aborts; a second start meanwhile is a conflict.
        await using (var silent = await Viewer.ConnectAsync(gateway.Address, "s"))
        {
            await Until(() => gateway.Bridge.ConnectedSessionIds().Count == 1, "one viewer");
            // A 500 ms timeout keeps the aborted run short. A second start while it runs answers
            // 409 with loop-probe-running.
            Assert.Equal((HttpStatusCode.Accepted, null), await Start(new { outSignal = Out, inSignal = In, samples = 10, timeoutMs = 500 }));
            Assert.Equal((HttpStatusCode.Conflict, "loop-probe-running"), await Start(new { outSignal = Out, inSignal = In }));
            var status = await gateway.WaitFinishedAsync();
            Assert.Equal(("aborted", 1), (status.GetProperty("state").GetString(), status.GetProperty("timeouts").GetInt32()));
            Assert.Contains("did not follow", status.GetProperty("reason").GetString());
        }

        // The answering viewer disconnects mid-run: aborted with that reason, Out restored.
        var quitter = await Viewer.ConnectAsync(gateway.Address, "q");
        await Until(() => gateway.Bridge.ConnectedSessionIds().Count == 1, "one viewer");
        // With a 60 s timeout, only the disconnect can end the run inside WaitFinishedAsync's 15 s
        // limit.
        Assert.Equal((HttpStatusCode.Accepted, null), await Start(new { outSignal = Out, inSignal = In, samples = 10, timeoutMs = 60000 }));
        await quitter.DisposeAsync();
        var quit = await gateway.WaitFinishedAsync();
        Assert.Equal(("aborted", "the answering viewer disconnected"), (quit.GetProperty("state").GetString(), quit.GetProperty("reason").GetString()));
        // After the abort Out is back to false, its registered initial value.
        Assert.Equal(false, gateway.Store.Get(Out));
    }

    /// <summary>Echoes every Out value the viewer receives back as its In write.</summary>
    private static async Task Echo(Viewer viewer, CancellationToken ct)
    {
        // seen indexes into viewer.Received, so each received message is handled once across
        // passes.
        var seen = 0;
        try
        {
            while (!ct.IsCancellationRequested)
            {
                var received = viewer.Received;
                // Only "data" messages carrying a bool under signals.Probe.Out are answered, by
                // sending a data message that writes that value to Probe.In.
                for (; seen < received.Count; seen++)
                    if ((string?)received[seen]["type"] == "data" && received[seen]["signals"]?[Out] is JValue { Value: bool value })
                        await viewer.SendAsync(new JObject { ["type"] = "data", ["signals"] = new JObject { [In] = value } });
                // Cancelling the token makes this delay throw OperationCanceledException, which
                // the catch below swallows to end the loop quietly.
                await Task.Delay(1, ct);
            }
        }
        catch (OperationCanceledException) { }
    }

    /// <summary>
    /// The probe behind the licence check: store (signal limit 1000) with the pair registered, config without a
    /// licence service, the /ws bridge, the LoopProbe as Program registers it, the endpoints as Program maps them.
    /// </summary>
    private sealed class ProbeGateway : IAsyncDisposable
    {
        private readonly WebApplication _app;
        private readonly string _root;

        private ProbeGateway(WebApplication app, string root, Uri address)
        {
            _app = app;
            _root = root;
            Address = address;
            Client = new HttpClient { BaseAddress = address };
        }

        public Uri Address { get; }
        public HttpClient Client { get; }
        /// <summary>
        /// Store and Bridge resolve from the app's container, which holds the instances that
        /// StartAsync registered.
        /// </summary>
        public SignalStore Store => _app.Services.GetRequiredService<SignalStore>();
        public WebSocketBridge Bridge => _app.Services.GetRequiredService<WebSocketBridge>();

        /// <summary>
        /// Polls the status every 10 ms and returns the first one whose state is completed or
        /// aborted. After 15 s it throws a TimeoutException that includes the last status.
        /// </summary>
        public async Task<JsonElement> WaitFinishedAsync()
        {
            var deadline = Stopwatch.StartNew();
            while (true)
            {
                var status = await Client.GetFromJsonAsync<JsonElement>("/diagnostics/loop-probe");
                if (status.GetProperty("state").GetString() is "completed" or "aborted") return status;
                if (deadline.Elapsed > TimeSpan.FromSeconds(15)) throw new TimeoutException("loop probe still " + status);
                await Task.Delay(10);
            }
        }

        public static async Task<ProbeGateway> StartAsync()
        {
            // The temp root holds the config file and is deleted in DisposeAsync.
            var root = Directory.CreateTempSubdirectory("dalnebex-probe-").FullName;
            var builder = WebApplication.CreateBuilder();
            // Port 0 lets the server choose a free port; the real address is read back once the
            // app has started.
            builder.WebHost.UseUrls("http://127.0.0.1:0");
            // The second argument returns the signal limit, 1000.
            var store = new SignalStore(NullLogger<SignalStore>.Instance, () => 1000);
            store.Register(Out, "PLCOutputBool", false, initialized: true);
            store.Register(In, "PLCInputBool", false, initialized: true);
            var config = new ConfigStore(NullLogger<ConfigStore>.Instance, Path.Combine(root, "connect-config.json"));
            // The config is loaded before it is passed to the bridge, the worker manager and the
            // probe.
            await config.LoadAsync();
            var bridge = new WebSocketBridge(store, NullLogger<WebSocketBridge>.Instance, config);
            // The WorkerManager is not registered in the container; only the LoopProbe receives
            // it.
            var workers = new WorkerManager(config, store, new TcpRouterService(), NullLoggerFactory.Instance,
                NullLogger<WorkerManager>.Instance);
            builder.Services.AddSingleton(store);
            builder.Services.AddSingleton(config);
            builder.Services.AddSingleton(bridge);
            // The hosted service resolves the registered bridge singleton, so the bridge serving
            // /ws is the one the probe holds.
            builder.Services.AddHostedService(sp => sp.GetRequiredService<WebSocketBridge>());
            builder.Services.AddSingleton(_ => new WebViewerBridge());
            builder.Services.AddSingleton(sp => new LoopProbe(store, config, bridge, sp.GetRequiredService<WebViewerBridge>(),
                workers, NullLogger<LoopProbe>.Instance));
            var app = builder.Build();
            // WebSockets middleware is added before the viewer socket is mapped, so /ws upgrade
            // requests reach it.
            app.UseWebSockets();
            app.MapViewerSocket();
            app.MapLoopProbeEndpoints();
            await app.StartAsync();
            // Reads the bound address, including the chosen port, from the server's address
            // feature.
            var address = app.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()!.Addresses.First();
            return new ProbeGateway(app, root, new Uri(address));
        }

        /// <summary>
        /// Disposes the client, then stops and disposes the app, then deletes the temp root; an
        /// IOException during the delete is ignored.
        /// </summary>
        public async ValueTask DisposeAsync()
        {
            Client.Dispose();
            await _app.StopAsync();
            await _app.DisposeAsync();
            try { Directory.Delete(_root, true); } catch (IOException) { }
        }
    }
}

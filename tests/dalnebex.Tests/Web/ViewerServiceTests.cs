using dalnebex.Tests.Core;
using System.Diagnostics;
using System.Net;
using System.Net.Http.Json;
using System.Net.WebSockets;
using System.Text.Json;
using dalnebex.Connect.Api;
using dalnebex.Connect.Api.Mcp;
using dalnebex.Connect.Cli;
using dalnebex.Connect.Workers;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using dalnebex.Connect.Config;
using dalnebex.Connect.Core;
using Xunit;
using static dalnebex.Tests.Core.Wait;

namespace dalnebex.Tests.Core;

/// <summary>
/// The viewer service: the kiosk supervisor as Program creates it, run against the kiosk browser stand-in
/// (stubs/Servers/KioskBrowser/KioskBrowser.py, started by the real python binary; the script path is put in
/// front of the Chrome arguments), its endpoints and CLI verbs through the composed host.
/// </summary>
[Collection(GatewayCollection.Name)]
public sealed class ViewerServiceTests
{
    // ---- the kiosk supervisor against the stand-in (Linux: setsid, /proc, process groups) ----

    [Fact]
    public async Task Supervisor_StartsTheKioskInItsOwnGroup_RestartsItAfterAnExit_AndStopKillsTheGroup()
    {
        // The supervisor relies on setsid, /proc and process groups, so on other systems the test
        // passes without running.
        if (!OperatingSystem.IsLinux()) return;
        using var kiosk = new Kiosk();
        await using var supervisor = kiosk.Supervisor();

        // The project 'Cell 1' reaches the launch URL percent-encoded as Cell%201, and the token
        // rides in the fragment after the query.
        Assert.True(await supervisor.TryStartOnRequestAsync(new ViewerServiceStartOptions("Cell 1", "line.dalnebex", "high")));
        var first = await kiosk.WaitForLaunchAsync(null);
        Assert.Equal(ViewerServiceState.Running, supervisor.Status.State);
        Assert.Equal(first.Pid, supervisor.Status.Pid);
        // A pid equal to the pgid shows the browser was started as leader of a new process group,
        // which later lets the whole group be killed at once.
        Assert.Equal(first.Pid, first.Pgid); // setsid: the browser leads its own process group
        Assert.StartsWith($"http://127.0.0.1:{kiosk.Port}/?dalnebex-viewer-service=1&project=Cell%201&document=line.dalnebex",
            first.Url);
        Assert.Contains("&performance=high#dalnebex-viewer-service-token=", first.Url);
        // The browser's home lies under the data folder's .viewer-service directory.
        Assert.EndsWith(Path.Combine(".viewer-service", ".browser-home"), first.Home);
        // The pid file records that group so a later supervisor can find and kill it.
        var pidFile = JsonDocument.Parse(File.ReadAllText(supervisor.PidFilePath)).RootElement;
        Assert.Equal(first.Pid, pidFile.GetProperty("pgid").GetInt32());

        // The page redeems its launch token once for a session; status reports of its generation count.
        Assert.True(supervisor.TryAttest(first.Token, out var session));
        // A launch token redeems only once, so the second attempt fails.
        Assert.False(supervisor.TryAttest(first.Token, out _));
        Assert.True(supervisor.IsServiceSession(session));
        // Status reports count only when they carry the current generation.
        Assert.True(supervisor.ReportStatus(supervisor.Generation, true, 1.5, 60, "webgpu"));
        Assert.True(supervisor.Status.Ready);

        // The browser exits: back-off (2 s), then the next generation with a fresh token.
        kiosk.Exit();
        await Until(() => supervisor.Status.State == ViewerServiceState.Backoff, "restarting");
        Assert.Equal(ViewerServiceReasons.BrowserExited, supervisor.Status.Reason);
        var second = await kiosk.WaitForLaunchAsync(first.Pid);
        // The relaunch counts one restart and moves to generation 2.
        await Until(() => supervisor.Status is { State: ViewerServiceState.Running, Restarts: 1, Generation: 2 }, "relaunched");
        // The session redeemed by the first browser stops counting once its generation is
        // replaced.
        Assert.False(supervisor.IsServiceSession(session));
        // The first browser's child is gone too, showing its group was cleaned up and not just the
        // leader.
        Assert.False(Alive(first.Child));

        // Stop kills the current group, reports Disabled and removes the pid file.
        await supervisor.StopOnRequestAsync();
        Assert.Equal(ViewerServiceState.Disabled, supervisor.Status.State);
        Assert.False(Alive(second.Pid));
        Assert.False(Alive(second.Child));
        Assert.False(File.Exists(supervisor.PidFilePath));
    }

    [Fact]
    public async Task Supervisor_ReadoptsThePidFileOfAnEarlierGateway_AndKillsThatProcessGroup()
    {
        if (!OperatingSystem.IsLinux()) return;
        using var kiosk = new Kiosk();
        // Left running on purpose to act as a gateway that crashed; it is only disposed in the
        // finally block.
        var earlier = kiosk.Supervisor(); // the gateway that "crashed": never stopped
        try
        {
            Assert.True(await earlier.TryStartOnRequestAsync(new ViewerServiceStartOptions("P")));
            var orphan = await kiosk.WaitForLaunchAsync(null);

            await using var later = kiosk.Supervisor();
            // The second supervisor shares the data folder, so it reads the earlier pid file,
            // kills that group and launches its own browser.
            Assert.True(await later.TryStartOnRequestAsync(new ViewerServiceStartOptions("P")));
            var fresh = await kiosk.WaitForLaunchAsync(orphan.Pid);
            Assert.Equal(ViewerServiceState.Running, later.Status.State);
            Assert.False(Alive(orphan.Pid));
            Assert.False(Alive(orphan.Child));
            Assert.True(Alive(fresh.Pid));
        }
        finally
        {
            // Errors from disposing the earlier supervisor are swallowed so that cleanup cannot
            // mask the assertions above.
            try { await earlier.DisposeAsync(); } catch { }
        }
    }

    [Fact]
    public async Task ServiceAndSimulationCalls_ReachTheAttestedKioskOverItsSocket()
    {
        if (!OperatingSystem.IsLinux()) return;
        using var kiosk = new Kiosk();
        await using var supervisor = kiosk.Supervisor();
        // The composed app serves the bridge socket and viewer-service endpoints around this
        // supervisor on a free port.
        await using var app = await kiosk.StartAppAsync(supervisor);
        var url = app.Urls.First();
        using var client = new HttpClient { BaseAddress = new Uri(url) };

        Assert.True(await supervisor.TryStartOnRequestAsync(new ViewerServiceStartOptions("P")));
        var launch = await kiosk.WaitForLaunchAsync(null);
        Assert.True(supervisor.TryAttest(launch.Token, out var session));

        // The kiosk page: opens the bridge socket with its session and answers the service tool calls.
        var (socket, page) = await Kiosk.PlayPageAsync(url, session!, (name, uri, _) => new { ok = true, name, uri });
        using var pageSocket = socket;
        JsonElement answer = default;
        // Polled because the endpoint may answer non-OK before the page's socket is being served;
        // .Result is used since the predicate is synchronous.
        await Until(() =>
        {
            using var response = client.PostAsJsonAsync("/api/internal/viewer-service/simulation/call", new { action = "pause" }).Result;
            if (response.StatusCode != HttpStatusCode.OK) return false;
            answer = response.Content.ReadFromJsonAsync<JsonElement>().Result;
            return true;
        }, "the kiosk socket to be served");
        // A simulation action travels as a service tool call named after the action and addressed
        // to the service tool URI.
        Assert.Equal(("pause", WebViewerBridge.ServiceToolUri), (answer.GetProperty("name").GetString(), answer.GetProperty("uri").GetString()));

        // A call fenced with the current generation passes through to the page.
        using (var call = await client.PostAsJsonAsync("/api/internal/viewer-service/call",
                   new { name = "status", arguments = new { }, gen = supervisor.Generation }))
        {
            Assert.Equal(HttpStatusCode.OK, call.StatusCode);
            Assert.Equal("status", (await call.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("name").GetString());
        }
        // A generation that does not match is refused with 409 Conflict and the fence message.
        using (var stale = await client.PostAsJsonAsync("/api/internal/viewer-service/call",
                   new { name = "status", arguments = new { }, gen = supervisor.Generation + 1 }))
        {
            Assert.Equal(HttpStatusCode.Conflict, stale.StatusCode);
            Assert.Contains(WebViewerBridge.StaleGenerationFenceMessage, await stale.Content.ReadAsStringAsync());
        }
        // Closing the socket ends the page loop, so awaiting the page task surfaces any exception
        // thrown while answering.
        await socket.CloseAsync(WebSocketCloseStatus.NormalClosure, null, CancellationToken.None);
        await page;
        await app.StopAsync();
    }

    // ---- rules the supervisor rests on ----

    [Fact]
    public async Task Rules_BackoffGrowsTwoFiveFifteenSixty_AndStaysAtSixty()
    {
        if (!OperatingSystem.IsLinux()) return;
        using var kiosk = new Kiosk();
        var delays = new List<TimeSpan>();
        // The delay hook records each requested back-off and returns at once, so five restarts
        // take no real waiting.
        await using var supervisor = kiosk.Supervisor(delay: (d, _) => { lock (delays) delays.Add(d); return Task.CompletedTask; });
        Assert.True(await supervisor.TryStartOnRequestAsync(new ViewerServiceStartOptions("P")));
        int? previous = null;
        for (var exit = 1; exit <= 5; exit++)
        {
            // Each round waits for a launch from a pid other than the previous one, ends it, and
            // waits until its back-off is recorded, so list position matches the exit number.
            previous = (await kiosk.WaitForLaunchAsync(previous)).Pid;
            kiosk.Exit();
            await Until(() => { lock (delays) return delays.Count == exit; }, $"back-off {exit}");
        }
        await kiosk.WaitForLaunchAsync(previous);
        // Back-off grows 2, 5, 15 and 60 seconds, and the fifth exit stays at the 60 s cap.
        Assert.Equal(new[] { 2, 5, 15, 60, 60 }, delays.Select(d => (int)d.TotalSeconds));
    }

    [Fact]
    public async Task Rules_PidFileOfAnotherBootIsDropped_OneNamingAForeignGroupFailsCleanup()
    {
        if (!OperatingSystem.IsLinux()) return;
        using var kiosk = new Kiosk();
        await using var supervisor = kiosk.Supervisor();
        // The pid file's folder is created by hand because no start has created it yet.
        Directory.CreateDirectory(Path.GetDirectoryName(supervisor.PidFilePath)!);
        var proc = new LinuxProcFs();

        // Our own process group is never killed: the start fails with cleanup_failed.
        File.WriteAllText(supervisor.PidFilePath, JsonSerializer.Serialize(new ViewerServicePid(Environment.ProcessId,
            DateTimeOffset.UtcNow, kiosk.Python, supervisor.ProfilePath, proc.BootId(), proc.CurrentPgid, 1), JsonSerializerOptions.Web));
        Assert.False(await supervisor.TryStartOnRequestAsync(new ViewerServiceStartOptions("P")));
        Assert.Equal((ViewerServiceState.Failed, ViewerServiceReasons.CleanupFailed), (supervisor.Status.State, supervisor.Status.Reason));
        Assert.True(File.Exists(supervisor.PidFilePath));

        // A pid file from before a reboot names nothing that still runs: it is dropped and the kiosk starts.
        File.WriteAllText(supervisor.PidFilePath, JsonSerializer.Serialize(new ViewerServicePid(Environment.ProcessId,
            DateTimeOffset.UtcNow, kiosk.Python, supervisor.ProfilePath, "another-boot", proc.CurrentPgid, 1), JsonSerializerOptions.Web));
        await supervisor.StopOnRequestAsync();
        Assert.True(await supervisor.TryStartOnRequestAsync(new ViewerServiceStartOptions("P")));
        await kiosk.WaitForLaunchAsync(null);
    }

    [Fact]
    public async Task Rules_StartNeedsAProjectAndAKnownPerformance_AndANativeBrowser()
    {
        if (!OperatingSystem.IsLinux()) return;
        using var kiosk = new Kiosk();
        await using var supervisor = kiosk.Supervisor();
        // Without options there is no project, so the start throws and leaves ProjectRequired as
        // the reason.
        await Assert.ThrowsAsync<ArgumentException>(() => supervisor.TryStartOnRequestAsync());
        Assert.Equal(ViewerServiceReasons.ProjectRequired, supervisor.Status.Reason);
        await Assert.ThrowsAsync<ArgumentException>(() => supervisor.TryStartOnRequestAsync(new("P", Performance: "ultra")));
        Assert.Equal(ViewerServiceReasons.InvalidPerformance, supervisor.Status.Reason);

        kiosk.Config.BrowserPath = kiosk.Script; // a script is a wrapper, not the browser itself
        Assert.False(await supervisor.TryStartOnRequestAsync(new("P")));
        Assert.Equal(ViewerBrowserConstants.ScriptWrapperFailure, supervisor.Status.Reason);
        kiosk.Config.BrowserPath = Path.Combine(kiosk.Root, "no-chrome");
        Assert.False(await supervisor.TryStartOnRequestAsync(new("P")));
        Assert.Equal(ViewerBrowserConstants.NoBrowserFailure, supervisor.Status.Reason);

        // With the sandbox off, the browser's arguments carry the whole fence and the one service address.
        Assert.True(ViewerBrowserArguments.FenceComplete(
            ViewerBrowserArguments.Build(true, kiosk.Root, $"http://127.0.0.1:{kiosk.Port}/", true, kiosk.Port), kiosk.Port));
    }

    // ---- endpoints and CLI through the composed host ----

    [Fact]
    public async Task Endpoints_AndCli_ThroughTheComposedHost()
    {
        var root = Directory.CreateTempSubdirectory("dalnebex-").FullName;
        Directory.CreateDirectory(Path.Combine(root, "config"));
        var noBrowser = Path.Combine(root, "no-chrome");
        // A nonexistent browser path in the config makes every start in this host fail with the
        // no-browser reason.
        File.WriteAllText(Path.Combine(root, "config", ConfigStore.ConfigFileName),
            JsonSerializer.Serialize(new { ViewerService = new { BrowserPath = noBrowser } }));
        await using var host = await GatewayHost.StartAsync(root);
        var client = host.Client;

        // A fresh host reports Disabled before any start.
        var status = await client.GetFromJsonAsync<JsonElement>("/api/internal/viewer-service/status");
        Assert.Equal(ViewerServiceState.Disabled, status.GetProperty("state").GetString());

        using (var missing = await client.PostAsJsonAsync("/api/internal/viewer-service/status", new { action = "start" }))
        {
            Assert.Equal(HttpStatusCode.BadRequest, missing.StatusCode);
            Assert.Equal(ViewerServiceReasons.ProjectRequired, (await missing.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("detail").GetString());
        }
        // A start that finds no browser still answers 200; the failure is carried in the state and
        // reason fields.
        using (var started = await client.PostAsJsonAsync("/api/internal/viewer-service/status", new { action = "start", project = "P" }))
        {
            Assert.Equal(HttpStatusCode.OK, started.StatusCode);
            var body = await started.Content.ReadFromJsonAsync<JsonElement>();
            Assert.Equal((ViewerServiceState.Failed, ViewerBrowserConstants.NoBrowserFailure),
                (body.GetProperty("state").GetString(), body.GetProperty("reason").GetString()));
        }
        using (var unknown = await client.PostAsJsonAsync("/api/internal/viewer-service/status", new { action = "dance" }))
            Assert.Equal(HttpStatusCode.BadRequest, unknown.StatusCode);

        // Calls to the kiosk tab need a running kiosk; a gen must be one integer.
        using (var simulation = await client.PostAsJsonAsync("/api/internal/viewer-service/simulation/call", new { action = "pause" }))
        {
            // Kiosk calls need a running kiosk; with none, the simulation endpoint answers 409
            // with viewer_service_not_running.
            Assert.Equal(HttpStatusCode.Conflict, simulation.StatusCode);
            Assert.Equal("viewer_service_not_running", (await simulation.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("error").GetString());
        }
        using (var badAction = await client.PostAsJsonAsync("/api/internal/viewer-service/simulation/call", new { action = "fly" }))
            Assert.Equal(HttpStatusCode.BadRequest, badAction.StatusCode);
        // A gen given as a string is rejected, because it must be one JSON integer.
        using (var badGen = await client.PostAsJsonAsync("/api/internal/viewer-service/call", new { name = "status", gen = "1" }))
            Assert.Contains("gen must be one integer", await badGen.Content.ReadAsStringAsync());
        using (var noKiosk = await client.PostAsJsonAsync("/api/internal/viewer-service/call", new { name = "status", arguments = new { } }))
            Assert.Equal(HttpStatusCode.Conflict, noKiosk.StatusCode);

        // Attestation is behind the licence (none here).
        using (var attest = await client.PostAsJsonAsync("/api/internal/viewer-service/attest", new { token = "t" }))
            Assert.Equal(HttpStatusCode.Forbidden, attest.StatusCode);

        // The kiosk's socket: the bridge socket with a session query; an unknown session is refused.
        using (var socket = new ClientWebSocket { Options = { CollectHttpResponseDetails = true } })
        {
            // The bridge socket URI carries a session query that names no attested session, so the
            // upgrade is refused with 403.
            var uri = new Uri(client.BaseAddress!.ToString().Replace("http://", "ws://").TrimEnd('/') +
                BridgeAuth.WebSocketPath + "?" + ViewerServiceSupervisor.ClientQueryProperty + "=bogus");
            await Assert.ThrowsAsync<WebSocketException>(() => socket.ConnectAsync(uri, CancellationToken.None));
            Assert.Equal(HttpStatusCode.Forbidden, socket.HttpStatusCode);
        }

        // CLI verbs: start reports the failure reason as exit code, stop ends stopped.
        var url = client.BaseAddress!.ToString().TrimEnd('/');
        var output = new StringWriter();
        // This launcher throws and counts its calls; Starts staying at 0 shows the CLI used the
        // running gateway at --urls instead of launching one.
        var launcher = new RefusingLauncher();
        // The CLI waits up to 15 s for readiness, then exits with the code mapped from the failure
        // reason, which is 10 for no browser.
        Assert.Equal(ViewerServiceExitCodes.FromReason(ViewerBrowserConstants.NoBrowserFailure), await ViewerServiceCli.RunMainAsync(
            ["--viewer-service-start", "--project", "P", "--wait-ready", "15", "--urls", url], output, launcher));
        Assert.Equal(10, ViewerServiceExitCodes.FromReason(ViewerBrowserConstants.NoBrowserFailure));
        Assert.Contains("No Chrome or Chromium browser was found", output.ToString());
        Assert.Equal(0, await ViewerServiceCli.RunMainAsync(["--stop-viewer-service", "--urls", url], output, launcher));
        // Stop prints the final state on its last line.
        Assert.EndsWith(ViewerServiceState.Disabled + Environment.NewLine, output.ToString());
        Assert.Equal(0, launcher.Starts);
    }

    [Fact]
    public async Task Rules_CliParsingAndExitCodes()
    {
        // The verb is accepted in both word orders, --start-viewer-service and
        // --viewer-service-start.
        Assert.True(ViewerServiceCliOptions.IsInvocation(["--start-viewer-service", "--project", "P"]));
        Assert.False(ViewerServiceCliOptions.IsInvocation(["--urls", "http://127.0.0.1:5100"]));

        // Arguments that match no viewer-service option, here --port 5200, pass through as gateway
        // arguments, and the gateway address is read from them.
        var options = ViewerServiceCliOptions.Parse(["--start-viewer-service", "--project=P", "--performance", "low",
            "--trust-project-code", "--wait-ready", "2.5", "--port", "5200"]);
        Assert.False(options.Stop);
        Assert.Equal(new ViewerServiceStartOptions("P", null, "low", true), options.Start);
        Assert.Equal(TimeSpan.FromSeconds(2.5), options.WaitReady);
        Assert.Equal(new[] { "--port", "5200" }, options.GatewayArguments);
        Assert.Equal(new Uri("http://127.0.0.1:5200/"), ViewerServiceCli.GatewayAddress(options.GatewayArguments));
        // With no port argument, the address defaults to port 5100 on loopback.
        Assert.Equal(new Uri("http://127.0.0.1:5100/"), ViewerServiceCli.GatewayAddress([]));

        foreach (var wrong in new[]
        {
            new[] { "--viewer-service-start" },                                        // no project
            ["--viewer-service-start", "--viewer-service-stop", "--project", "P"],      // both verbs
            ["--viewer-service-stop", "--project", "P"],                                // stop takes no options
            ["--viewer-service-start", "--project", "P", "--performance", "ultra"],
            ["--viewer-service-start", "--project", "P", "--wait-ready", "-1"],
            ["--viewer-service-start", "--project", "P", "--colour", "red"],
            ["--viewer-service-start=1", "--project", "P"],
        })
        {
            Assert.Throws<ArgumentException>(() => ViewerServiceCliOptions.Parse(wrong));
            var output = new StringWriter();
            // Every rejected command line ends with exit code 13 and a printed message.
            Assert.Equal(13, await ViewerServiceCli.RunMainAsync(wrong, output, new RefusingLauncher()));
            Assert.NotEmpty(output.ToString());
        }

        Assert.Equal(11, ViewerServiceExitCodes.FromReason(ViewerServiceReasons.BrowserConflict));
        Assert.Equal(15, ViewerServiceExitCodes.FromReason(ViewerServiceReasons.BrowserExited));
        Assert.Equal(16, ViewerServiceExitCodes.FromReason(ViewerServiceReasons.HttpUnreachable));
        Assert.Equal(19, ViewerServiceExitCodes.FromReason(ViewerServiceReasons.CleanupFailed));
        // A reason with no mapping gives exit code 1.
        Assert.Equal(1, ViewerServiceExitCodes.FromReason("something_else"));
    }

    // ---- helpers ----

    private static bool Alive(int pid)
    {
        // A process counts as alive only while /proc still has a stat entry for it and it is not a
        // zombie ('Z'), so an exited but unreaped process counts as dead.
        var stat = new LinuxProcFs().ReadStat(pid);
        return stat is { State: not 'Z' };
    }

    internal sealed class RefusingLauncher : IDetachedGatewayLauncher
    {
        public int Starts;

        public IDetachedGatewayProcess Start(IReadOnlyList<string> gatewayArguments)
        {
            Starts++;
            throw new InvalidOperationException("no detached gateway in tests");
        }
    }

    internal sealed record Launch(int Pid, int Pgid, int Child, string Url, string Home)
    {
        /// <summary>
        /// The token is everything after the 31-character fragment marker, so a URL ending
        /// '#dalnebex-viewer-service-token=abc' gives 'abc'.
        /// </summary>
        public string Token => Url[(Url.IndexOf("#dalnebex-viewer-service-token=", StringComparison.Ordinal) + 31)..];
    }

    /// <summary>A data folder, the stand-in and the real python binary that runs it.</summary>
    internal sealed class Kiosk : IDisposable
    {
        public Kiosk()
        {
            // Each Kiosk gets its own temp data folder, which Dispose removes.
            Root = Directory.CreateTempSubdirectory("dalnebex-kiosk-").FullName;
            Script = StubFiles.Find("Servers", "KioskBrowser", "KioskBrowser.py");
            // The python3 path is resolved with realpath, so BrowserPath names the interpreter
            // file itself and not a symlink.
            using var probe = Process.Start(new ProcessStartInfo("python3", ["-c", "import os,sys;print(os.path.realpath(sys.executable))"])
                { RedirectStandardOutput = true })!;
            Python = probe.StandardOutput.ReadToEnd().Trim();
            probe.WaitForExit();
            // The config object stays mutable so a test can switch BrowserPath between starts, as
            // the native-browser rule test does.
            Config = new ViewerServiceConfig { BrowserPath = Python };
        }

        public string Root { get; }
        public string Script { get; }
        public string Python { get; }
        /// <summary>
        /// This fixed port only builds the origin and launch URL; StartAppAsync binds its own free
        /// port.
        /// </summary>
        public int Port { get; } = 45123;
        public ViewerServiceConfig Config { get; }
        public ViewerServiceOptions Options => new() { DataRoot = Root, Origin = new Uri($"http://127.0.0.1:{Port}") };
        private string Profile => Path.Combine(Root, ".viewer-service", "profile");

        /// <summary>The supervisor with Program's hooks; only the argument vector gets the script in front.</summary>
        public ViewerServiceSupervisor Supervisor(Func<TimeSpan, CancellationToken, Task>? delay = null) => new(
            Options,
            new ViewerProcessLauncher(),
            () => Config,
            () => true,
            new ViewerServiceHooks
            {
                Delay = delay ?? Task.Delay,
                WatchdogDelay = Task.Delay,
                FileExists = File.Exists,
                ProcFs = new LinuxProcFs(),
                BrowserFileSystem = new PhysicalViewerBrowserFileSystem(),
                ManagedPolicyJson = () => [],
                TransformBrowserArguments = arguments => [Script, .. arguments],
            });

        /// <summary>Waits for a stand-in other than <paramref name="previousPid"/> to record its launch.</summary>
        public async Task<Launch> WaitForLaunchAsync(int? previousPid)
        {
            var file = Path.Combine(Profile, "kiosk.json");
            Launch? launch = null;
            await Until(() =>
            {
                try
                {
                    var root = JsonDocument.Parse(File.ReadAllText(file)).RootElement;
                    launch = new Launch(root.GetProperty("pid").GetInt32(), root.GetProperty("pgid").GetInt32(),
                        root.GetProperty("child").GetInt32(), root.GetProperty("url").GetString()!, root.GetProperty("home").GetString()!);
                    // With previousPid null, any pid counts as new; otherwise the launch must come
                    // from a different process.
                    return launch.Pid != previousPid;
                }
                catch (Exception ex) when (ex is IOException or JsonException) { return false; }
            }, "the kiosk stand-in");
            return launch!;
        }

        /// <summary>
        /// The gateway's viewer-service group as Program maps it (bridge socket, viewer-service endpoints, the
        /// <c>/health</c> identity the CLIs probe) around <paramref name="supervisor"/>, on a free loopback port.
        /// Composed here because the kiosk's attestation is behind the licence.
        /// </summary>
        public async Task<WebApplication> StartAppAsync(ViewerServiceSupervisor supervisor)
        {
            var builder = WebApplication.CreateBuilder();
            builder.WebHost.UseUrls("http://127.0.0.1:0");
            builder.Logging.ClearProviders();
            // The app resolves the very supervisor the test drives, so endpoint calls see its
            // state.
            builder.Services.AddSingleton(supervisor);
            builder.Services.AddSingleton(Options);
            // Only to bind the attest route's parameters (no licence: attestation stays refused).
            builder.Services.AddSingleton(new dalnebex.Connect.Licensing.LicenseService(new dalnebex.Connect.Licensing.LicenseStore(
                NullLogger<dalnebex.Connect.Licensing.LicenseStore>.Instance, directory: Path.Combine(Root, "license")),
                NullLogger<dalnebex.Connect.Licensing.LicenseService>.Instance));
            builder.Services.AddSingleton(new WebViewerBridge());
            builder.Services.AddSingleton(new GatewayTools(new SignalStore(NullLogger<SignalStore>.Instance, () => 1000),
                new ConfigStore(NullLogger<ConfigStore>.Instance, Path.Combine(Root, "connect-config.json"))));
            var app = builder.Build();
            app.UseWebSockets();
            app.MapBrowserBridge();
            app.MapViewerServiceEndpoints();
            app.MapGet("/health", () => Microsoft.AspNetCore.Http.Results.Json(new { instance = "kiosk-test", version = "0" }));
            await app.StartAsync();
            return app;
        }

        /// <summary>
        /// Plays the kiosk page: opens the bridge socket with its <paramref name="session"/> and answers each service
        /// tool call with <paramref name="answer"/>(name, uri, arguments) as the JSON-RPC result; an
        /// <see cref="InvalidOperationException"/> it throws is the page's refusal (a JSON-RPC error).
        /// </summary>
        public static async Task<(ClientWebSocket Socket, Task Page)> PlayPageAsync(string url, string session,
            Func<string, string, JsonElement, object> answer)
        {
            var socket = new ClientWebSocket();
            await socket.ConnectAsync(new Uri(url.Replace("http://", "ws://").TrimEnd('/') + BridgeAuth.WebSocketPath + "?" +
                ViewerServiceSupervisor.ClientQueryProperty + "=" + session), CancellationToken.None);
            var page = Task.Run(async () =>
            {
                // A 2 MiB buffer collects one whole message across frames before it is parsed.
                var buffer = new byte[2 * 1024 * 1024];
                while (socket.State == WebSocketState.Open)
                {
                    var count = 0;
                    WebSocketReceiveResult frame;
                    do
                    {
                        frame = await socket.ReceiveAsync(new ArraySegment<byte>(buffer, count, buffer.Length - count), CancellationToken.None);
                        count += frame.Count;
                    } while (!frame.EndOfMessage && frame.MessageType != WebSocketMessageType.Close);
                    // A close frame ends the page task.
                    if (frame.MessageType == WebSocketMessageType.Close) return;
                    var call = JsonDocument.Parse(buffer.AsMemory(0, count)).RootElement;
                    var arguments = call.GetProperty("params").GetProperty("arguments");
                    object reply;
                    try
                    {
                        // The reply reuses the call's id; params.arguments holds the tool name
                        // and, if present, an inner arguments object that is passed on.
                        reply = new { jsonrpc = "2.0", id = call.GetProperty("id").GetInt64(),
                            result = answer(arguments.GetProperty("name").GetString()!, call.GetProperty("params").GetProperty("uri").GetString()!,
                                arguments.TryGetProperty("arguments", out var inner) ? inner : default) };
                    }
                    catch (InvalidOperationException refusal)
                    {
                        // A refusal becomes JSON-RPC error code -32000 carrying the exception
                        // message.
                        reply = new { jsonrpc = "2.0", id = call.GetProperty("id").GetInt64(), error = new { code = -32000, message = refusal.Message } };
                    }
                    await socket.SendAsync(JsonSerializer.SerializeToUtf8Bytes(reply), WebSocketMessageType.Text, true, CancellationToken.None);
                }
            });
            return (socket, page);
        }

        public void Exit() => File.WriteAllText(Path.Combine(Profile, "exit"), "0");

        public void Dispose()
        {
            // Errors while deleting the temp folder are ignored so they never fail a test.
            try { Directory.Delete(Root, true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
        }
    }
}

/*
 * Tests the dev-server supervision behind /api/web. Each gateway host is started in dev mode on a
 * temporary web project, with a stub npm script copied into a fresh folder placed first on PATH.
 * Commands are POSTed to /api/web as an action plus an optional fingerprint. The "app" object
 * returned by GET /api/web reports state, ownership and dependency, and WaitForState polls it. The
 * tests cover the dependency-fingerprint gate, proxying of page requests, adopting a server
 * already listening on the port, refusal outside dev mode, and the command line built by
 * DevServerSupervisor.BuildLaunch. WebProject changes the process-wide PATH and restores it on
 * dispose; each test disposes it after the host.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Text.Json;
using dalnebex.Connect.Core;
using dalnebex.Tests.Core;
using Xunit;

namespace dalnebex.Tests.Web;

/// <summary>The dev server behind /api/web and the dev reverse proxy, against the npm/Vite stand-in
/// (stubs/Servers/ViteDevServer/npm) found first on PATH.</summary>
[Collection(GatewayCollection.Name)]
public sealed class DevServerTests
{
    [Fact]
    public async Task Dev_mode_starts_the_dev_server_after_the_fingerprint_acknowledgement_and_proxies_to_it()
    {
        using var web = new WebProject(recordedFingerprint: "0000000000000000-nolock");
        // Autostart is off, so the dev server starts only on a start command. Because a
        // fingerprint is recorded in the project, the host reports the dependency as "mismatch"
        // against the fingerprint it computes itself.
        await using var host = await GatewayHost.StartAsync(extraArgs:
            ["--Web:Mode=dev", "--Web:DevRoot=" + web.Root, "--Web:DevPort=" + web.Port, "--DevServerAutostart=false"]);
        Assert.Equal(WebHostMode.Dev, host.Service<WebHostSelection>().Mode);

        var status = await App(host);
        Assert.Equal("stopped", status.GetProperty("state").GetString());
        var dependency = status.GetProperty("dependency");
        Assert.Equal("mismatch", dependency.GetProperty("state").GetString());
        // The fingerprint read here is the one the host computed. Sending it back with start is
        // the acknowledgement the gate waits for.
        var fingerprint = dependency.GetProperty("fingerprint").GetString()!;

        // Without the acknowledgement the gate refuses; a stale fingerprint is a conflict.
        Assert.Equal(HttpStatusCode.OK, (await Command(host, "start")).StatusCode);
        // A start without a fingerprint is accepted with 200, but the supervisor then settles in
        // "failed". A fingerprint that differs from the computed one is rejected up front with 409
        // and dependency_mismatch.
        await WaitForState(host, "failed");
        var stale = await Command(host, "start", "ffffffffffffffff-nolock");
        Assert.Equal(HttpStatusCode.Conflict, stale.StatusCode);
        Assert.Contains("dependency_mismatch", await stale.Content.ReadAsStringAsync());

        // With the matching fingerprint, the server is started by the host, reaches "ready" with
        // ownership "own", and the acknowledgement is recorded.
        Assert.Equal(HttpStatusCode.OK, (await Command(host, "start", fingerprint)).StatusCode);
        status = await WaitForState(host, "ready");
        Assert.Equal("own", status.GetProperty("ownership").GetString());
        Assert.True(status.GetProperty("dependency").GetProperty("acknowledged").GetBoolean());

        // Paths outside the API, query string included, are forwarded unchanged to the dev server,
        // whose reply echoes the project folder name, the method and the path. /api/status is
        // still served by the gateway itself as JSON.
        var page = await host.Client.GetStringAsync("/plant/line-2?x=1");
        Assert.Contains("vite dev server for " + Path.GetFileName(web.Root) + ": GET /plant/line-2?x=1", page);
        Assert.StartsWith("{", await host.Client.GetStringAsync("/api/status"));

        Assert.Equal(HttpStatusCode.OK, (await Command(host, "restart")).StatusCode);
        await WaitForState(host, "ready");
        Assert.Equal(HttpStatusCode.OK, (await Command(host, "stop")).StatusCode);
        Assert.Equal("stopped", (await App(host)).GetProperty("state").GetString());
        // Once stopped, the proxy has no server to forward to and answers 502. An unknown action
        // such as "reboot" gets 400.
        Assert.Equal(HttpStatusCode.BadGateway, (await host.Client.GetAsync("/plant")).StatusCode);
        Assert.Equal(HttpStatusCode.BadRequest, (await Command(host, "reboot")).StatusCode);
    }

    [Fact]
    public async Task A_running_server_of_this_workspace_is_adopted_and_not_stopped_by_the_console()
    {
        // No fingerprint file is written, so no acknowledgement is needed. The server is started
        // before the host, so the host finds the port already answering.
        using var web = new WebProject(recordedFingerprint: null);
        using var external = web.StartStandIn();
        try
        {
            await using var host = await GatewayHost.StartAsync(extraArgs:
                ["--Web:Mode=dev", "--Web:DevRoot=" + web.Root, "--Web:DevPort=" + web.Port]);

            var status = await WaitForState(host, "ready");
            Assert.Equal("external", status.GetProperty("ownership").GetString());
            // Because the host did not start this process, stop is refused with 409
            // external_dev_server. Proxying still works, and the process keeps running.
            var stop = await Command(host, "stop");
            Assert.Equal(HttpStatusCode.Conflict, stop.StatusCode);
            Assert.Contains("external_dev_server", await stop.Content.ReadAsStringAsync());
            Assert.Contains("GET /app", await host.Client.GetStringAsync("/app"));
            Assert.False(external.HasExited);
        }
        finally
        {
            // The test started this process itself, so it kills it even when an assertion above
            // has failed.
            external.Kill();
        }
    }

    [Fact]
    public async Task Outside_dev_mode_app_commands_are_refused()
    {
        // With Mode=off, "app" is JSON null and any app command is refused with 409.
        await using var host = await GatewayHost.StartAsync(extraArgs: ["--Web:Mode=off"]);
        var body = await host.Client.GetFromJsonAsync<JsonElement>("/api/web");
        Assert.Equal(JsonValueKind.Null, body.GetProperty("app").ValueKind);
        var start = await Command(host, "start");
        Assert.Equal(HttpStatusCode.Conflict, start.StatusCode);
    }

    // Launch rules.
    [Fact]
    public void Launch_runs_npm_dev_on_the_port_in_its_own_process_group_with_the_hmr_port()
    {
        var options = new DevServerOptions { WebRoot = "/w/web", Port = 5999, ConnectPort = 5100 };
        // When a setsid path is given, setsid is the executable and npm becomes its first
        // argument; without it, npm is run directly. The port follows "--port", and ConnectPort is
        // passed through the HMR client-port environment variable. On Windows the launch goes
        // through cmd.exe /d /c, with the npm path quoted inside an outer quote.
        var posix = DevServerSupervisor.BuildLaunch(options, "/usr/bin/npm", isWindows: false, setsid: "/usr/bin/setsid");
        Assert.Equal("/usr/bin/setsid", posix.FileName);
        Assert.Equal(["/usr/bin/npm", "run", "dev", "--", "--port", "5999", "--strictPort", "--clearScreen", "false", "--host"], posix.Arguments);
        Assert.Equal("5100", posix.Environment[DevServerSupervisor.HmrClientPortVariable]);
        Assert.Equal("/w/web", posix.WorkingDirectory);
        Assert.Equal("/usr/bin/npm", DevServerSupervisor.BuildLaunch(options, "/usr/bin/npm", false, null).FileName);
        var windows = DevServerSupervisor.BuildLaunch(options, @"C:\node\npm.cmd", isWindows: true, setsid: null);
        Assert.Equal("cmd.exe", windows.FileName);
        Assert.StartsWith("/d /c \"\"C:\\node\\npm.cmd\" run dev", windows.RawArguments);
    }

    private static async Task<HttpResponseMessage> Command(GatewayHost host, string action, string? fingerprint = null) =>
        await host.Client.PostAsJsonAsync("/api/web", new { action, fingerprint });

    private static async Task<JsonElement> App(GatewayHost host) =>
        (await host.Client.GetFromJsonAsync<JsonElement>("/api/web")).GetProperty("app");

    private static async Task<JsonElement> WaitForState(GatewayHost host, string state)
    {
        // Polls every 100 ms for up to 20 s. On timeout, the assertion fails with the whole app
        // object as its message, so the last state seen is reported.
        var deadline = DateTime.UtcNow.AddSeconds(20);
        while (true)
        {
            var app = await App(host);
            if (app.GetProperty("state").GetString() == state || DateTime.UtcNow > deadline)
            {
                Assert.True(state == app.GetProperty("state").GetString(), app.ToString());
                return app;
            }
            await Task.Delay(100);
        }
    }

    /// <summary>A web project folder with node_modules, and the npm stand-in first on PATH.</summary>
    private sealed class WebProject : IDisposable
    {
        /// <summary>
        /// PATH is read when the field is initialised, before the constructor changes it, so that
        /// Dispose can put it back.
        /// </summary>
        private readonly string? _path = Environment.GetEnvironmentVariable("PATH");
        private readonly string _bin;

        public WebProject(string? recordedFingerprint)
        {
            // Root is a folder named dalnebex-web inside a fresh temporary folder. The proxied
            // page echoes this name, and Dispose deletes the parent folder.
            Root = Path.Combine(Directory.CreateTempSubdirectory("dalnebex-web-").FullName, "dalnebex-web");
            Directory.CreateDirectory(Path.Combine(Root, "node_modules"));
            File.WriteAllText(Path.Combine(Root, "package.json"), "{\"name\":\"dalnebex-web\",\"scripts\":{\"dev\":\"vite\"}}");
            if (recordedFingerprint is not null)
            {
                Directory.CreateDirectory(Path.Combine(Root, ".runtime"));
                // This file is where the recorded fingerprint goes, which the dev-mode test
                // expects the host to report as "mismatch".
                File.WriteAllText(Path.Combine(Root, ".runtime", "dependencies.json"), JsonSerializer.Serialize(new { fingerprint = recordedFingerprint }));
            }
            _bin = Directory.CreateTempSubdirectory("dalnebex-npm-").FullName;
            Npm = Path.Combine(_bin, "npm");
            File.Copy(StubFiles.Find("Servers", "ViteDevServer", "npm"), Npm);
            File.SetUnixFileMode(Npm, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
            // Prepending the stub folder makes the supervisor, and StartStandIn, find this npm
            // before any installed one.
            Environment.SetEnvironmentVariable("PATH", _bin + Path.PathSeparator + _path);
            // Binding to port 0 lets the OS pick a free loopback port. The listener is disposed at
            // the end of the constructor, leaving that port for the dev server.
            using var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            Port = ((IPEndPoint)listener.LocalEndpoint).Port;
        }

        public string Root { get; }
        public string Npm { get; }
        public int Port { get; }

        /// <summary>
        /// Launches the stub npm with the same run dev arguments the supervisor uses. It then polls
        /// the root URL every 100 ms for up to 15 s and returns the process once a request
        /// succeeds.
        /// </summary>
        public Process StartStandIn()
        {
            var info = new ProcessStartInfo(Npm) { WorkingDirectory = Root };
            foreach (var argument in new[] { "run", "dev", "--", "--port", Port.ToString() }) info.ArgumentList.Add(argument);
            var process = Process.Start(info)!;
            var deadline = DateTime.UtcNow.AddSeconds(15);
            using var client = new HttpClient();
            while (DateTime.UtcNow < deadline)
            {
                try { client.GetStringAsync($"http://127.0.0.1:{Port}/").GetAwaiter().GetResult(); return process; }
                catch (HttpRequestException) { Thread.Sleep(100); }
            }
            throw new TimeoutException("The npm stand-in did not answer.");
        }

        public void Dispose()
        {
            // Restores PATH, then removes the npm folder and the project's parent folder. An
            // IOException during deletion is ignored.
            Environment.SetEnvironmentVariable("PATH", _path);
            try { Directory.Delete(_bin, true); Directory.Delete(Path.GetDirectoryName(Root)!, true); } catch (IOException) { }
        }

    }
}

/*
 * Tests the update path from the offer through to install and recovery. UpdateHostTests checks the
 * composed host: updates are reported unsupported, /health carries the release's semver and build,
 * and helper mode in Program.Main refuses. UpdateServiceTests builds UpdateService and
 * UpdateExecutor over a temporary root and a local feed server, publishes one manifest per
 * channel, applies the offered candidate and polls UpdateJobStore until the job ends.
 * UpdateHelperTests runs UpdateHelper.ExecuteAsync with a coordinator that launches a python3
 * health server, and runs UpdateRecovery over jobs and files left behind.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text.Json;
using dalnebex.Connect.Core;
using dalnebex.Connect.Update;
using dalnebex.Stubs.Servers.UpdateFeed;
using dalnebex.Tests.Core;
using Microsoft.Extensions.Logging.Abstractions;
using Xunit;

namespace dalnebex.Tests.Update;

[Collection(GatewayCollection.Name)]
public sealed class UpdateHostTests
{
    [Fact]
    public async Task Composed_host_answers_unsupported_on_linux_reports_its_release_on_health_and_the_helper_refuses()
    {
        await using var feed = await UpdateFeedStandIn.StartAsync();
        await using var host = await GatewayHost.StartAsync(extraArgs: [$"--Update:BaseUrl={feed.BaseUri}"]);

        using var status = JsonDocument.Parse(await host.Client.GetStringAsync("/api/update/status"));
        Assert.False(status.RootElement.GetProperty("updateSupported").GetBoolean());
        Assert.Equal("unsupported", status.RootElement.GetProperty("reason").GetString());
        var apply = await host.Client.PostAsJsonAsync("/api/update/apply",
            new { candidate = new { channel = "stable", semver = "9.0.0", sha256 = new string('a', 64), url = feed.BaseUri + "files/x.exe" } });
        Assert.Equal("unsupported", JsonDocument.Parse(await apply.Content.ReadAsStringAsync()).RootElement.GetProperty("error").GetString());

        using var health = JsonDocument.Parse(await host.Client.GetStringAsync("/health"));
        var release = host.Service<ReleaseIdentity>();
        Assert.True(health.RootElement.TryGetProperty("instance", out _));
        // Health reports the same semver and build as the ReleaseIdentity registered in the host.
        Assert.Equal(release.Semver, health.RootElement.GetProperty("backblueConnect").GetProperty("semver").GetString());
        Assert.Equal(release.Build, health.RootElement.GetProperty("backblueConnect").GetProperty("build").GetInt32());

        var jobPath = Path.Combine(host.Root, "job.json");
        // Runs Program.Main in helper mode; this test writes no job file at that path, and the
        // result is ExitRefused.
        Assert.Equal(UpdateHelper.ExitRefused, await dalnebex.Connect.Program.Main([UpdateHelper.Argument, jobPath]));
    }
}

/// <summary>
/// xUnit makes a new instance for each test, so every test gets its own temporary root and its own
/// feed, started in InitializeAsync.
/// </summary>
public sealed class UpdateServiceTests : IAsyncLifetime
{
    /// <summary>
    /// Fixed bytes served as the build; the manifest carries their SHA-256 and their length is the
    /// expected offer size.
    /// </summary>
    private static readonly byte[] Package = "MZ package of 9.0.0"u8.ToArray();
    private readonly string root = Directory.CreateTempSubdirectory("dalnebex-update-").FullName;
    private UpdateFeedStandIn feed = null!;

    public async Task InitializeAsync() => feed = await UpdateFeedStandIn.StartAsync();

    public async Task DisposeAsync()
    {
        await feed.DisposeAsync();
        try { Directory.Delete(root, true); } catch (IOException) { }
    }

    /// <summary>
    /// Accepts any file, so hash handling and placement can be tested without a signed binary.
    /// </summary>
    private sealed class TrustingVerifier : IAuthenticodeVerifier
    {
        public bool IsAvailable => true;
        public SignatureVerdict Verify(string filePath) => SignatureVerdict.Trusted();
    }

    /// <summary>UpdateService and UpdateExecutor as Program composes them, with the Windows seams set.</summary>
    private (UpdateService Service, UpdateJobStore Store, string Exe) Create(IAuthenticodeVerifier verifier, string configuredChannel = "")
    {
        // The executable holds the text "1.0.0", so a test can tell whether it was replaced.
        var exe = Path.Combine(root, "bin", "dalnebex.Connect.exe");
        Directory.CreateDirectory(Path.GetDirectoryName(exe)!);
        File.WriteAllText(exe, "1.0.0");
        // Updates are forced to count as supported, and the directory-replace check always passes,
        // so the service offers and applies builds.
        var environment = new UpdateEnvironment(false, exe, Path.Combine(root, "data"), platformSupported: true, directoryReplaceProbe: _ => true);
        var store = new UpdateJobStore(NullLogger<UpdateJobStore>.Instance, environment.JobPath);
        var options = new UpdateOptions(feed.BaseUri);
        var config = new ConfigStore(NullLogger<ConfigStore>.Instance, Path.Combine(root, "config", ConfigStore.ConfigFileName));
        config.Config.Update.Channel = configuredChannel;
        var executor = new UpdateExecutor(environment, store, () => new HttpClient(), verifier, NullLogger<UpdateExecutor>.Instance);
        var service = new UpdateService(environment, () => new ManifestClient(new HttpClient(), options), store, config, new ConnectListener(5100),
            executor, new ReleaseIdentity("1.0.0", 5, "stable"), NullLogger<UpdateService>.Instance);
        return (service, store, exe);
    }

    /// <summary>
    /// url registers the content on the feed and returns its address. sha256 is the upper-case hex
    /// hash of the content unless sha overrides it, and a null build is written as null.
    /// </summary>
    private string Manifest(string semver, byte[] content, int? build = null, bool unsigned = false, string? sha = null) => JsonSerializer.Serialize(new
    {
        semver, build, build_date = "2026-12-01", unsigned,
        url = feed.AddFile($"connect-{semver}.exe", content),
        sha256 = sha ?? Convert.ToHexString(SHA256.HashData(content)),
    });

    /// <summary>
    /// Polls every 50 ms for up to 15 s. The pattern needs a job that is non-null and terminal;
    /// otherwise it times out.
    /// </summary>
    private static async Task<UpdateJob> WaitForTerminalAsync(UpdateJobStore store)
    {
        var deadline = DateTime.UtcNow.AddSeconds(15);
        while (DateTime.UtcNow < deadline)
        {
            if (await store.ReadAsync() is { IsTerminal: true } job) return job;
            await Task.Delay(50);
        }
        throw new TimeoutException("the update job did not finish");
    }

    [Fact]
    public async Task Apply_downloads_verifies_and_places_the_build_beside_the_executable()
    {
        feed.PublishManifest("stable", Manifest("9.0.0", Package, build: 7));
        var (service, store, exe) = Create(new TrustingVerifier());

        // The offer's size comes from the manifest's file, so it must equal the package's byte
        // count.
        var status = await service.GetStatusAsync(CancellationToken.None);
        Assert.True(status.UpdateSupported);
        Assert.Equal("available", status.State);
        var offer = status.Channels["stable"];
        Assert.True(offer.IsNewer);
        Assert.Equal(Package.Length, offer.SizeBytes);

        var result = await service.ApplyAsync(offer.Candidate, CancellationToken.None);
        Assert.True(result.Accepted, result.Reason);
        var job = await WaitForTerminalAsync(store);

        // Downloaded is the final state here: the build sits beside the executable as
        // dalnebex.Connect_update-9.0.0.exe, and the executable itself still reads "1.0.0".
        Assert.Equal(UpdateStates.Downloaded, job.State);
        var staged = Path.Combine(Path.GetDirectoryName(exe)!, "dalnebex.Connect_update-9.0.0.exe");
        Assert.Equal(staged, job.ArtifactPath);
        Assert.Equal(Package, File.ReadAllBytes(staged));
        Assert.Equal("1.0.0", File.ReadAllText(exe));
    }

    /// <summary>
    /// Cases against 1.0.0 build 5 on stable: 1.0.1 is newer; 1.0.0 build 5 is current; build 6 of
    /// the same version is newer; 0.9.0 is a downgrade; a beta build is a channel switch; an
    /// unsigned or unparseable manifest gives no offer. With "dev" configured, dev is selected, but
    /// its offer is still a switch.
    /// </summary>
    [Theory]
    [InlineData("stable", "1.0.1", null, false, "", "newer")]
    [InlineData("stable", "1.0.0", 5, false, "", "current")]
    [InlineData("stable", "1.0.0", 6, false, "", "newer")]
    [InlineData("stable", "0.9.0", null, false, "", "downgrade")]
    [InlineData("beta", "2.0.0-beta.1", null, false, "", "switch")]
    [InlineData("stable", "2.0.0", null, true, "", "none")]
    [InlineData("stable", "not-a-version", null, false, "", "none")]
    [InlineData("dev", "3.0.0", null, false, "dev", "switch")]
    public async Task Each_channel_is_offered_by_its_manifest(string channel, string semver, int? build, bool unsigned, string configured, string expected)
    {
        feed.PublishManifest(channel, Manifest(semver, Package, build, unsigned));
        var (service, _, _) = Create(new TrustingVerifier(), configured);

        var status = await service.GetStatusAsync(CancellationToken.None);

        Assert.Equal(configured == "" ? "stable" : configured, status.SelectedChannel);
        var offered = status.Channels.TryGetValue(channel, out var offer)
            ? offer.IsNewer ? "newer" : offer.IsCurrent ? "current" : offer.IsDowngrade ? "downgrade" : offer.IsChannelSwitch ? "switch" : "other"
            : "none";
        Assert.Equal(expected, offered);
        // Filtering out the published channel and appending it once gives exactly one key only
        // when no other channel appears.
        Assert.Single(status.Channels.Keys.Where(key => key != channel).Append(channel));
    }

    [Theory]
    [InlineData(true, "checksum-mismatch")]
    [InlineData(false, "signature-unverifiable")]
    public async Task A_build_failing_its_hash_or_signature_is_refused_and_not_placed(bool wrongHash, string reason)
    {
        // A hash of other bytes makes the download fail its checksum. Otherwise the real verifier
        // is used, and it cannot verify the signature.
        var sha = wrongHash ? Convert.ToHexString(SHA256.HashData("something else"u8.ToArray())) : null;
        feed.PublishManifest("stable", Manifest("9.0.0", Package, sha: sha));
        // The verifier the program registers: on Linux it answers signature-unverifiable.
        var (service, store, exe) = Create(wrongHash ? new TrustingVerifier() : new AuthenticodeVerifier());

        var offer = (await service.GetStatusAsync(CancellationToken.None)).Channels["stable"];
        Assert.True((await service.ApplyAsync(offer.Candidate, CancellationToken.None)).Accepted);
        var job = await WaitForTerminalAsync(store);

        Assert.Equal((UpdateStates.Failed, reason), (job.State, job.Reason));
        // A refused build leaves only the original executable in bin and no .exe file in
        // data/updates.
        Assert.Single(Directory.GetFiles(Path.GetDirectoryName(exe)!));
        Assert.Empty(Directory.GetFiles(Path.Combine(root, "data", "updates"), "*.exe*"));
    }

    [Fact]
    public async Task A_manifest_republished_unsigned_after_the_offer_is_not_applied()
    {
        feed.PublishManifest("stable", Manifest("9.0.0", Package));
        var (service, _, _) = Create(new TrustingVerifier());
        var offer = (await service.GetStatusAsync(CancellationToken.None)).Channels["stable"];
        // The offer was made from a signed manifest; republishing it unsigned makes ApplyAsync
        // refuse, so the manifest is read again at apply time.
        feed.PublishManifest("stable", Manifest("9.0.0", Package, unsigned: true));
        Assert.False((await service.ApplyAsync(offer.Candidate, CancellationToken.None)).Accepted);
    }
}

public sealed class UpdateHelperTests : IDisposable
{
    private readonly string root = Directory.CreateTempSubdirectory("dalnebex-helper-").FullName;

    public void Dispose()
    {
        try { Directory.Delete(root, true); } catch (IOException) { }
    }

    /// <summary>"Starts the executable": a python3 process answering /health with the version written in the file at ExePath; "crash" exits.</summary>
    private sealed class ScriptCoordinator(int port) : IRestartCoordinator, IDisposable
    {
        /// <summary>
        /// Reads the version from the file named by the first argument and exits with 1 if it is
        /// "crash". Otherwise it serves /health JSON with that semver and build 7 on the port given
        /// as the second argument.
        /// </summary>
        private const string Script = """
            import http.server, json, sys
            version = open(sys.argv[1]).read().strip()
            if version == "crash": sys.exit(1)
            class H(http.server.BaseHTTPRequestHandler):
                def do_GET(self):
                    body = json.dumps({"backblueConnect": {"semver": version, "build": 7}}).encode()
                    self.send_response(200); self.send_header("Content-Length", str(len(body))); self.end_headers(); self.wfile.write(body)
                def log_message(self, *args): pass
            http.server.HTTPServer(("127.0.0.1", int(sys.argv[2])), H).serve_forever()
            """;
        private readonly List<Process> started = new();
        public List<string> Versions { get; } = new();
        public bool IsSupported => true;

        public Process Start(RestartRequest request)
        {
            // Records the file's content at the moment of start, so the test can see which build
            // was launched, and in what order.
            Versions.Add(File.ReadAllText(request.ExePath));
            // Needs python3 on the path. The working directory comes from the request, as a real
            // restart would use it.
            var info = new ProcessStartInfo("python3") { UseShellExecute = false, WorkingDirectory = request.WorkingDirectory };
            foreach (var argument in new[] { "-c", Script, request.ExePath, port.ToString() }) info.ArgumentList.Add(argument);
            var process = Process.Start(info)!;
            // Keeps a separate Process object for the same id, so Dispose can still kill it after
            // the caller disposes the one returned.
            started.Add(Process.GetProcessById(process.Id));
            return process;
        }

        public bool ScheduleDetachedRestart(RestartRequest request, TimeSpan delay) => false;

        public void Dispose()
        {
            // Kills each started process tree and waits for it to end; processes that have already
            // exited are ignored.
            foreach (var process in started)
                try { process.Kill(true); process.WaitForExit(5000); } catch (InvalidOperationException) { }
        }
    }

    /// <summary>
    /// Healthy case: the staged "9.0.0" is launched once, reports, and stays in place. Crash case:
    /// the candidate exits without reporting, so the backup "1.0.0" is restored and launched,
    /// giving the order crash, 1.0.0. Both cases remove the backup and staged files.
    /// </summary>
    [Theory]
    [InlineData("9.0.0", UpdateHelper.ExitSuccess, "9.0.0", "succeeded", new[] { "9.0.0" })]
    [InlineData("crash", UpdateHelper.ExitRolledBack, "1.0.0", "rolled-back", new[] { "crash", "1.0.0" })]
    public async Task Helper_keeps_a_healthy_candidate_and_rolls_back_one_that_never_reports(
        string stagedContent, int exitCode, string exeAfter, string state, string[] startedVersions)
    {
        var port = FreePort();
        var exe = Path.Combine(root, "dalnebex.Connect");
        File.WriteAllText(exe, "1.0.0");
        File.WriteAllText(exe + "_update-9.0.0", stagedContent);
        var store = new UpdateJobStore(NullLogger<UpdateJobStore>.Instance, Path.Combine(root, "updates", "job.json"));
        // A job in the Staging state names the executable, no arguments, the root as working
        // directory, and the health URL on the chosen port.
        var job = new UpdateJob("j1", UpdateStates.Staging, null, new UpdateCandidate("stable", "9.0.0", 7, new string('a', 64), "http://127.0.0.1/x"),
            exe, [], root, 0, null!, null, null, $"http://127.0.0.1:{port}/health", DateTimeOffset.UtcNow, DateTimeOffset.UtcNow)
        { StagedPath = exe + "_update-9.0.0", BackupPath = exe + ".backup" };
        await store.WriteAsync(job);
        using var coordinator = new ScriptCoordinator(port);
        using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(2) };
        // Short poll and stability intervals keep the test fast; the 15 s health timeout is what
        // ends the crash case.
        var timings = new UpdateHelper.HelperTimings
        {
            HealthTimeout = TimeSpan.FromSeconds(15), HealthStabilityWindow = TimeSpan.FromMilliseconds(300), PollInterval = TimeSpan.FromMilliseconds(100),
        };

        var exit = await UpdateHelper.ExecuteAsync(
            new UpdateHelper.HelperContext(job, store, new UpdateInstanceGuard(() => []), coordinator, new UpdateHealthProbe(http), timings), CancellationToken.None);

        Assert.Equal(exitCode, exit);
        Assert.Equal(exeAfter, File.ReadAllText(exe));
        Assert.Equal(state, (await store.ReadAsync())!.State);
        Assert.Equal(startedVersions, coordinator.Versions);
        Assert.False(File.Exists(exe + ".backup"));
        Assert.False(File.Exists(exe + "_update-9.0.0"));
    }

    /// <summary>
    /// A job left in Restarting. Only the staged file, or neither file: rejected as
    /// install-interrupted. A backup with 9.0.0 running, which matches the candidate: succeeded. A
    /// backup with 1.0.0 still running: rolled back with health-timeout.
    /// </summary>
    [Theory]
    [InlineData(true, false, "9.0.0", "rejected", "install-interrupted")]
    [InlineData(false, true, "9.0.0", "succeeded", null)]
    [InlineData(false, true, "1.0.0", "rolled-back", "health-timeout")]
    [InlineData(false, false, "1.0.0", "rejected", "install-interrupted")]
    public async Task Recovery_on_start_concludes_an_interrupted_job_and_cleans_up(bool staged, bool backup, string running, string state, string? reason)
    {
        var exe = Path.Combine(root, "dalnebex.Connect");
        var environment = new UpdateEnvironment(false, exe, Path.Combine(root, "data"));
        var store = new UpdateJobStore(NullLogger<UpdateJobStore>.Instance, environment.JobPath);
        var job = new UpdateJob("j1", UpdateStates.Restarting, null, new UpdateCandidate("stable", "9.0.0", null, new string('a', 64), "http://127.0.0.1/x"),
            exe, [], root, 0, null!, null, null, "http://127.0.0.1:1/health", DateTimeOffset.UtcNow, DateTimeOffset.UtcNow)
        { StagedPath = exe + "_update-9.0.0", BackupPath = exe + ".backup" };
        if (staged) File.WriteAllText(job.StagedPath, "new");
        if (backup) File.WriteAllText(job.BackupPath, "old");
        await store.WriteAsync(job);
        // A partial download left in the updates directory must also be removed by recovery.
        File.WriteAllText(Path.Combine(environment.UpdatesDirectory, "connect.exe.download"), "partial");

        var outcome = await new UpdateRecovery(environment, store, new ReleaseIdentity(running, 0, "stable"), NullLogger<UpdateRecovery>.Instance)
            .RunOnceAsync();

        // Every case acts and finishes, and afterwards no job file, no root file and no update
        // file remains.
        Assert.Equal((true, state, reason, true), (outcome.Acted, outcome.State, outcome.Reason, outcome.Done));
        Assert.False(File.Exists(store.FilePath));
        Assert.Empty(Directory.GetFiles(root));
        Assert.Empty(Directory.GetFiles(environment.UpdatesDirectory));
    }

    /// <summary>
    /// Binds TCP port 0 on loopback and returns the port the system assigned; it is released when
    /// the listener is disposed.
    /// </summary>
    private static int FreePort()
    {
        using var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        return ((IPEndPoint)listener.LocalEndpoint).Port;
    }
}

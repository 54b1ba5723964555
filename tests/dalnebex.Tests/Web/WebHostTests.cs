/*
 * Tests how the gateway picks and serves its web HMI. Integration tests start a GatewayHost in
 * embedded, localbuild and off modes, then probe both HMI routes and /api/status over HTTP. Theory
 * tests call WebHostModeResolver directly, with an in-memory configuration and fake probes built
 * by Setup, so no host is started. The embedded test plants its archive through a static seam on
 * Program, which is shared state, so it must clear the seam whatever the outcome.
 */
using System.IO.Compression;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using dalnebex.Connect.Core;
using dalnebex.Tests.Core;
using Microsoft.Extensions.Configuration;
using Xunit;

namespace dalnebex.Tests.Web;

/// <summary>
/// xUnit runs the tests of one collection one after another, so hosts started here never overlap
/// with other tests in GatewayCollection.
/// </summary>
[Collection(GatewayCollection.Name)]
public sealed class WebHostTests
{
    [Fact]
    public async Task Embedded_mode_serves_the_extracted_hmi_with_spa_fallback_beside_the_api()
    {
        // leaveOpen keeps the stream usable after the archive is disposed. The archive must be
        // disposed before ToArray, because disposing writes the zip's closing records.
        var zip = new MemoryStream();
        using (var archive = new ZipArchive(zip, ZipArchiveMode.Create, leaveOpen: true))
        {
            Write(archive, "index.html", "<html>embedded shell</html>");
            Write(archive, "assets/app-1a2b.js", "console.log('app');");
        }
        // Each call returns a new stream over a copy of the bytes, so every read starts at
        // position 0 however often the host asks.
        dalnebex.Connect.Program.EmbeddedHmiArchiveForTest = () => new MemoryStream(zip.ToArray());
        try
        {
            await using var host = await GatewayHost.StartAsync(extraArgs: ["--Web:Mode=embedded"]);
            Assert.Equal(WebHostMode.Embedded, host.Service<WebHostSelection>().Mode);
            Assert.Contains("embedded shell", await host.Client.GetStringAsync("/"));
            Assert.Equal("console.log('app');", await host.Client.GetStringAsync("/assets/app-1a2b.js"));
            // /plant/line-2 is not an entry in the archive, yet the shell comes back: unknown page
            // paths fall back to index.html.
            Assert.Contains("embedded shell", await host.Client.GetStringAsync("/plant/line-2"));
            // The API keeps answering JSON beside the served HMI.
            Assert.StartsWith("{", await host.Client.GetStringAsync("/api/status"));
            // A file named .extracted anywhere below data/hmi under the host root shows that the
            // archive was unpacked to disk.
            Assert.True(Directory.EnumerateFiles(Path.Combine(host.Root, "data", "hmi"), ".extracted", SearchOption.AllDirectories).Any());
        }
        finally
        {
            // Cleared in finally so that a failed assert cannot leak this archive into later
            // hosts.
            dalnebex.Connect.Program.EmbeddedHmiArchiveForTest = null;
        }
    }

    [Fact]
    public async Task Localbuild_mode_serves_hash_verified_files_with_spa_fallback_and_refuses_altered_ones()
    {
        // The temp directory becomes the host root, so the build folder below data/delivery/builds
        // sits inside the host's own data tree.
        var root = Directory.CreateTempSubdirectory("dalnebex-").FullName;
        var target = Path.Combine(root, "delivery-target");
        var generation = Guid.NewGuid().ToString("D");
        var build = Path.Combine(root, "data", "delivery", "builds", generation);
        // Each file is written with identical text into both target/client and the build folder,
        // and its hash is taken from that text.
        var files = new Dictionary<string, string>
        {
            ["index.html"] = "<html><script src=\"/assets/app.js\"></script>local build</html>",
            ["assets/app.js"] = "console.log('local');",
            ["assets/app.css"] = "body{}",
            ["logo.txt"] = "logo",
        };
        var entries = new List<object>();
        foreach (var (name, text) in files)
        {
            foreach (var folder in new[] { Path.Combine(target, "client"), build })
            {
                Directory.CreateDirectory(Path.Combine(folder, "assets"));
                File.WriteAllText(Path.Combine(folder, name), text);
            }
            // Each manifest entry is prefixed with client/ and carries the lowercase hex SHA-256
            // of the file's UTF-8 bytes.
            entries.Add(new { path = "client/" + name, hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(text))).ToLowerInvariant(), revision = "abc1234" });
        }
        // These two build copies are changed after hashing, so they no longer match the manifest;
        // the target copies keep the original text.
        File.WriteAllText(Path.Combine(build, "logo.txt"), "altered");
        File.WriteAllText(Path.Combine(build, "assets", "app.css"), "body{color:red}");
        // The manifest names the same generation as the build folder, both as transaction and as
        // buildGeneration.
        File.WriteAllText(Path.Combine(target, ".rv-sync-manifest.json"), JsonSerializer.Serialize(new
        {
            version = 1, transaction = generation, buildGeneration = generation, files = entries,
        }));

        await using var host = await GatewayHost.StartAsync(root, ["--Web:Mode=localbuild", "--Web:LocalBuildTarget=" + target]);
        var selection = host.Service<WebHostSelection>();
        Assert.Equal(WebHostMode.LocalBuild, selection.Mode);
        Assert.Contains("local build", await host.Client.GetStringAsync("/"));
        // The scripts the page names under /assets/ are served, cached for good; an altered asset is not.
        using var script = await host.Client.GetAsync("/assets/app.js");
        // One tuple compare checks the body, the public flag and a 365-day max-age together.
        Assert.Equal(("console.log('local');", true, TimeSpan.FromDays(365)),
            (await script.Content.ReadAsStringAsync(), script.Headers.CacheControl!.Public, script.Headers.CacheControl.MaxAge));
        // app.css is refused although its target copy is untouched, so the hash check applies to
        // the altered build copy.
        Assert.Equal(HttpStatusCode.NotFound, (await host.Client.GetAsync("/assets/app.css")).StatusCode);
        // The Accept header is set explicitly because this fallback is asserted only for requests
        // that ask for HTML.
        using var deepLink = new HttpRequestMessage(HttpMethod.Get, "/plant/line-2");
        deepLink.Headers.Accept.ParseAdd("text/html");
        Assert.Contains("local build", await (await host.Client.SendAsync(deepLink)).Content.ReadAsStringAsync());
        Assert.Equal(HttpStatusCode.NotFound, (await host.Client.GetAsync("/logo.txt")).StatusCode);
        // A file that does not exist gets a 404, not the page.
        Assert.Equal(HttpStatusCode.NotFound, (await host.Client.GetAsync("/missing.js")).StatusCode);
        Assert.StartsWith("{", await host.Client.GetStringAsync("/api/status"));
    }

    [Fact]
    public async Task Off_mode_serves_no_hmi_but_the_api()
    {
        // The setting "off" resolves to ApiOnly.
        await using var host = await GatewayHost.StartAsync(extraArgs: ["--Web:Mode=off"]);
        Assert.Equal(WebHostMode.ApiOnly, host.Service<WebHostSelection>().Mode);
        Assert.Equal(HttpStatusCode.NotFound, (await host.Client.GetAsync("/")).StatusCode);
        Assert.Equal(HttpStatusCode.OK, (await host.Client.GetAsync("/api/status")).StatusCode);
    }

    // Mode resolution rules (pure, through the probes).
    [Theory]
    [InlineData(null, true, true, true, null, WebHostMode.Dev)]
    [InlineData("auto", false, true, true, null, WebHostMode.Embedded)]
    [InlineData("auto", true, true, false, null, WebHostMode.Embedded)]
    [InlineData("auto", false, false, false, "https://hmi.example/app", WebHostMode.Remote)]
    [InlineData("auto", false, false, false, "http://127.0.0.1:9/app", WebHostMode.ApiOnly)]
    [InlineData("OFF", true, true, true, null, WebHostMode.ApiOnly)]
    [InlineData("remote", true, true, true, "https://hmi.example/app", WebHostMode.Remote)]
    [InlineData("embedded", false, true, false, null, WebHostMode.Embedded)]
    [InlineData("dev", true, false, false, null, WebHostMode.Dev)]
    [InlineData("localbuild", false, true, false, null, WebHostMode.Embedded)]
    [InlineData("local-build", false, false, false, null, WebHostMode.Remote)]
    public void Mode_resolution(string? mode, bool npm, bool embedded, bool nodeModules, string? url, WebHostMode expected)
    {
        // Setup turns each row into settings and probe answers. Per the rows, "localbuild" falls
        // back to Embedded and "local-build" falls back to Remote.
        var (configuration, probes) = Setup(mode, npm, embedded, nodeModules, url);
        var selection = WebHostModeResolver.Resolve(configuration, null, probes);
        Assert.Equal(expected, selection.Mode);
        // Any mode beginning with "local" must come back with a notice beside its fallback mode.
        if (mode?.StartsWith("local") == true)
            Assert.NotNull(selection.Notice);
        // Dev mode reports the Web:DevRoot path as its root.
        if (expected == WebHostMode.Dev)
            Assert.Equal(Path.GetFullPath("/work/web"), selection.DevRoot);
    }

    [Theory]
    [InlineData("dev", false, true)]
    [InlineData("embedded", true, false)]
    [InlineData("remote", true, true)]
    [InlineData("sometimes", true, true)]
    public void Modes_that_cannot_be_met_refuse_to_start(string mode, bool npm, bool embedded)
    {
        // Each row fails a different way: dev without npm, embedded without an archive, remote
        // without a URL, and an unknown mode name.
        var (configuration, probes) = Setup(mode, npm, embedded, true, null);
        Assert.Throws<InvalidOperationException>(() => WebHostModeResolver.Resolve(configuration, null, probes));
    }

    [Fact]
    public void Dev_port_comes_from_the_environment_before_the_setting()
    {
        // The extra pair sets Web:DevPort to 6000. Because the environment probe returns null, the
        // setting decides.
        var (configuration, probes) = Setup("dev", true, false, true, null, ("Web:DevPort", "6000"));
        Assert.Equal(6000, WebHostModeResolver.Resolve(configuration, null, probes).DevPort);
        // The environment now answers 6100 while the configuration still holds 6000, and the
        // environment wins.
        probes = new WebHostProbes { GetEnvironmentVariable = n => n == WebHostModeResolver.DevPortEnvironmentVariable ? "6100" : null };
        Assert.Equal(6100, WebHostModeResolver.ResolveDevPort(configuration, probes));
        // With neither source set, the resolver's default is used.
        Assert.Equal(WebHostModeResolver.DefaultDevPort, WebHostModeResolver.ResolveDevPort(new ConfigurationBuilder().Build(), new WebHostProbes { GetEnvironmentVariable = _ => null }));
    }

    /// <summary>
    /// package.json exists only in the web root, and node_modules exists only when the flag is set.
    /// npm resolves to a fixed path or null, and every environment variable reads as null.
    /// </summary>
    private static (IConfiguration, WebHostProbes) Setup(string? mode, bool npm, bool embedded, bool nodeModules, string? url,
        params (string Key, string Value)[] more)
    {
        // GetFullPath makes the path absolute on the running OS, so it compares equal to what the
        // resolver reports as DevRoot.
        var web = Path.GetFullPath("/work/web");
        var values = new Dictionary<string, string?> { ["Web:Mode"] = mode, ["Web:DevRoot"] = web, ["WebUrl"] = url };
        // Extra pairs are applied after the base keys, so they can override them.
        foreach (var (key, value) in more) values[key] = value;
        var configuration = new ConfigurationBuilder().AddInMemoryCollection(values).Build();
        var probes = new WebHostProbes
        {
            EmbeddedHmiAvailable = () => embedded,
            ResolveNpm = () => npm ? "/usr/bin/npm" : null,
            FileExists = path => path == Path.Combine(web, "package.json"),
            DirectoryExists = path => nodeModules && path == Path.Combine(web, "node_modules"),
            GetEnvironmentVariable = _ => null,
        };
        return (configuration, probes);
    }

    private static void Write(ZipArchive archive, string name, string text)
    {
        // Disposing the writer closes the entry stream. ZipArchive in Create mode allows only one
        // open entry at a time.
        using var writer = new StreamWriter(archive.CreateEntry(name).Open());
        writer.Write(text);
    }
}

/*
 * Covers the gateway's news ticker, its first-run welcome and its offer to upgrade an installed
 * copy. The news tests publish items on a local portal server, point the host at it with
 * --License:PortalBaseUrl, read /api/news and post ids to /api/news/seen. Seen ids are kept in
 * data/news-seen-ids.json, so a second host on the same root hides them too. The first-run and
 * upgrade tests call Program's static methods directly, passing a writer, an answer callback and a
 * process-start callback.
 */
using System.Diagnostics;
using System.Net;
using System.Text;
using System.Text.Json;
using dalnebex.Connect.Core;
using dalnebex.Stubs.Servers.PortalNews;
using dalnebex.Tests.Core;
using Xunit;

namespace dalnebex.Tests.Update;

[Collection(GatewayCollection.Name)]
public sealed class NewsAndFirstRunTests
{
    [Fact]
    public async Task News_ticker_shows_the_portals_unseen_items_and_keeps_the_seen_ids_across_a_restart()
    {
        await using var portal = await PortalNewsStandIn.StartAsync();
        // n1 and n2 started a day ago. "old" carries a second date two days in the past, and the
        // test expects it to be left out of the ticker.
        portal.Publish("n1", "Release", "New drivers", "https://example.org/n1", DateTimeOffset.UtcNow.AddDays(-1));
        portal.Publish("n2", "Webinar", "Join us", null, DateTimeOffset.UtcNow.AddDays(-1));
        portal.Publish("old", "Expired", "Gone", null, DateTimeOffset.UtcNow.AddDays(-9), DateTimeOffset.UtcNow.AddDays(-2));
        string[] args = ["--License:PortalBaseUrl=" + portal.BaseUri];
        var host = await GatewayHost.StartAsync(extraArgs: args);
        // Sorted before comparing, so the order the API returns is not part of the assertion.
        Assert.Equal(["n1", "n2"], (await Ids(host)).Order());
        // An id the portal never delivered is accepted with 204, but the stored file later holds
        // only n1, so undelivered ids are not kept.
        Assert.Equal(HttpStatusCode.NoContent, (await Seen(host, """{"ids":["n1","never-delivered"]}""")).StatusCode);
        Assert.Equal(["n2"], await Ids(host));
        // The host is stopped by hand rather than disposed, so the second host can reuse host.Root
        // and read the stored ids.
        await host.StopAsync();

        await using var again = await GatewayHost.StartAsync(host.Root, args);
        Assert.Equal(["n2"], await Ids(again));
        Assert.Equal(["n1"], JsonSerializer.Deserialize<string[]>(File.ReadAllText(Path.Combine(again.Root, "data", "news-seen-ids.json"))));
    }

    [Fact]
    public async Task News_routes_refuse_bad_seen_requests_and_degrade_to_an_empty_ticker()
    {
        await using var portal = await PortalNewsStandIn.StartAsync();
        portal.Publish("n1", "Release", "New drivers", null, DateTimeOffset.UtcNow.AddDays(-1));
        // With NewsEgressAllowed=false the ticker is empty, even though the portal has an item to
        // offer.
        await using (var consentless = await GatewayHost.StartAsync(extraArgs: ["--License:PortalBaseUrl=" + portal.BaseUri, "--NewsEgressAllowed=false"]))
            Assert.Empty(await Ids(consentless));

        // No portal at that address: the ticker is empty, not broken.
        await using var host = await GatewayHost.StartAsync(extraArgs: ["--License:PortalBaseUrl=http://127.0.0.1:9/"]);
        Assert.Empty(await Ids(host));
        // The seen route answers 415 to a non-JSON content type and 400 to a null id list or an
        // empty id.
        Assert.Equal(HttpStatusCode.UnsupportedMediaType, (await Seen(host, """{"ids":["n1"]}""", "text/plain")).StatusCode);
        Assert.Equal(HttpStatusCode.BadRequest, (await Seen(host, """{"ids":null}""")).StatusCode);
        Assert.Equal(HttpStatusCode.BadRequest, (await Seen(host, """{"ids":[""]}""")).StatusCode);
        var foreign = new HttpRequestMessage(HttpMethod.Post, "/api/news/seen") { Content = new StringContent("""{"ids":["n1"]}""", Encoding.UTF8, "application/json") };
        foreign.Headers.Add("Origin", "http://evil.example");
        // A request whose Origin header names another site is refused with 403.
        Assert.Equal(HttpStatusCode.Forbidden, (await host.Client.SendAsync(foreign)).StatusCode);
    }

    [Fact]
    public async Task First_start_prints_the_welcome_once_and_remembers_it()
    {
        await using var host = await GatewayHost.StartAsync();
        var output = new StringWriter();
        // The answer callback always agrees. The first call prints the headline and the data
        // directory and writes FirstRunCompleted into the config file; the second call prints
        // nothing.
        await dalnebex.Connect.Program.ShowFirstRunAsync(host.App, output, _ => true);
        Assert.StartsWith(FirstRunPlan.Headline, output.ToString());
        Assert.Contains(Path.Combine(host.Root, "data"), output.ToString());
        Assert.Contains("\"FirstRunCompleted\": true", File.ReadAllText(host.ConfigPath));

        var second = new StringWriter();
        await dalnebex.Connect.Program.ShowFirstRunAsync(host.App, second, _ => true);
        Assert.Empty(second.ToString());
    }

    [Fact]
    public void An_older_installed_copy_is_replaced_and_started_only_when_the_user_agrees()
    {
        // Two copies side by side: download/ holds the running copy, and the directory built from
        // local/ holds the installed one.
        var root = Directory.CreateTempSubdirectory("dalnebex-install-").FullName;
        try
        {
            var running = Path.Combine(root, "download", "dalnebex.Connect.exe");
            Directory.CreateDirectory(Path.GetDirectoryName(running)!);
            File.WriteAllText(running, "running copy");
            var installed = FirstRunPlan.InstallDirectory(Path.Combine(root, "local"));
            Directory.CreateDirectory(installed);
            var installedExe = Path.Combine(installed, ApplicationIdentity.ServerExecutableName);
            // The installed copy carries the gateway assembly's file version (1.0.0.0).
            File.Copy(typeof(dalnebex.Connect.Program).Assembly.Location, installedExe);
            var started = new List<ProcessStartInfo>();
            // Calls the upgrade offer with fixed arguments, the given running version and answer.
            // The start callback records the ProcessStartInfo and returns null instead of starting
            // anything. The result is null when nothing was done and 0 once the copy was replaced
            // and started.
            int? Offer(Version version, bool answer) => dalnebex.Connect.Program.OfferInstallUpgrade(["--urls", "http://127.0.0.1:0"],
                TextWriter.Null, _ => answer, running, version, Path.Combine(root, "local"), info => { started.Add(info); return null; });

            // The running version equals the installed file's version, so nothing is offered.
            Assert.Null(Offer(new Version(1, 0, 0, 0), true));   // same version: nothing to gain
            Assert.Null(Offer(new Version(2, 0), false));        // declined
            Assert.NotEqual("running copy", File.ReadAllText(installedExe));
            Assert.Empty(started);

            // Newer and accepted: the installed file is overwritten with the running copy's bytes
            // and started once, with the same arguments passed through.
            Assert.Equal(0, Offer(new Version(2, 0), true));
            Assert.Equal("running copy", File.ReadAllText(installedExe));
            Assert.Equal(installedExe, Assert.Single(started).FileName);
            Assert.Equal(["--urls", "http://127.0.0.1:0"], started[0].ArgumentList);
        }
        finally
        {
            // Runs even when an assertion fails, so the temporary tree does not outlive the test.
            Directory.Delete(root, true);
        }
    }

    /// <summary>
    /// Reads the id of each entry in the "items" array of /api/news, in the order returned.
    /// </summary>
    private static async Task<string[]> Ids(GatewayHost host)
    {
        using var document = JsonDocument.Parse(await host.Client.GetStringAsync("/api/news"));
        return document.RootElement.GetProperty("items").EnumerateArray().Select(item => item.GetProperty("id").GetString()!).ToArray();
    }

    /// <summary>
    /// Posts the body as-is; contentType lets a test send a media type the route refuses.
    /// </summary>
    private static Task<HttpResponseMessage> Seen(GatewayHost host, string body, string contentType = "application/json") =>
        host.Client.PostAsync("/api/news/seen", new StringContent(body, Encoding.UTF8, contentType));
}

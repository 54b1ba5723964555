/*
 * Checks the tray's text rules by feeding TrayStatusInput and LicenseStatus values into
 * WebTrayText and LicenseTrayStatus and comparing the text, level and health they return. The
 * first test takes its inputs from a started GatewayHost and also listens to StepConversionService
 * events. The second builds its inputs by hand against a fixed clock, so the expiry wording is
 * predictable.
 */
using dalnebex.Connect.Core;
using dalnebex.Connect.Licensing;
using dalnebex.Tests.Core;
using Microsoft.Extensions.Logging.Abstractions;
using Xunit;

namespace dalnebex.Tests.Web;

/// <summary>
/// What the Windows tray shows (its WinForms menu runs on Windows only): the licence line, the web lines and the
/// health headline, computed from the composed host's services as TrayIcon computes them; and the STEP conversion
/// events it counts.
/// </summary>
[Collection(GatewayCollection.Name)]
public sealed class TrayRulesTests
{
    [Fact]
    public async Task Tray_lines_of_an_unlicensed_gateway_and_the_conversion_events()
    {
        // The host starts with no licence installed, so the licence line below is expected to read
        // Unlicensed at the Red level.
        await using var host = await GatewayHost.StartAsync();
        var web = host.Service<WebRuntimeInfo>();
        var license = LicenseTrayStatus.Describe(host.Service<LicenseService>().GetStatus(0), DateTimeOffset.UtcNow)!.Value;
        Assert.Equal(("Unlicensed", LicenseTrayLevel.Red), (license.Text, license.Level));

        // The headline takes its licence health and text from the caller, so the Broken licence
        // here outranks a running web host and its text becomes the headline.
        var headline = WebTrayText.ForHeadline(new TrayStatusInput
        {
            Mode = web.Mode, ConnectPort = web.ConnectPort, ViewerUrl = web.ViewerUrl, WebRunning = true,
            LicenseHealth = TrayHealth.Broken, LicenseText = license.Text,
        });
        Assert.Equal(("Unlicensed", TrayHealth.Broken), (headline.Text, headline.Health));
        var data = WebTrayText.ForPath(web.Paths().Single(p => p.Key == "dataRoot"));
        Assert.Equal((web.Layout.DataRoot, false), (data.ClickTarget, data.Warning));

        // A conversion without a converter: the tray hears it start and end unsuccessfully.
        using var throttle = new CadConversionThrottle(new StepImportOptions());
        // With null in the converter slot, the submission is still accepted but the conversion
        // itself cannot succeed.
        var conversion = new StepConversionService(Path.Combine(host.Root, "step"), null, throttle, NullLogger.Instance);
        var events = new List<string>();
        var finished = new TaskCompletionSource<bool>();
        conversion.ConversionStarted += () => events.Add("started");
        conversion.ConversionFinished += finished.SetResult;
        var submitted = await conversion.SubmitAsync(new MemoryStream("ISO-10303-21;"u8.ToArray()), "medium", 0.1, 0.5, ".step",
            new CadLimit(1024, default), CancellationToken.None);
        Assert.Equal(StepSubmitStatus.Accepted, submitted.Status);
        // Waits up to 15 s for the finish and expects false, meaning the run ended without
        // success.
        Assert.False(await finished.Task.WaitAsync(TimeSpan.FromSeconds(15)));
        Assert.Equal(["started"], events);
    }

    [Fact]
    public void Rules_worst_finding_leads_the_headline_and_licence_lines_follow_state()
    {
        var ok = WebTrayText.ForHeadline(new TrayStatusInput { Mode = WebHostMode.Embedded, ConnectPort = 5100, WebRunning = true });
        Assert.Equal(("Connect running on port 5100", TrayHealth.Ok), (ok.Text, ok.Health));
        // Three findings at once: the web host is down, the licence needs attention, and
        // interfaces exist but no signal has arrived.
        var mixed = WebTrayText.ForHeadline(new TrayStatusInput
        {
            Mode = WebHostMode.Embedded, WebRunning = false, InterfacesConfigured = true, SignalCount = 0,
            LicenseHealth = TrayHealth.Attention, LicenseText = "Grace period - please renew",
        });
        // The worst finding leads, so the unreachable viewer (Broken) outranks the licence's
        // Attention.
        Assert.Equal(("Viewer not reachable", TrayHealth.Broken), (mixed.Text, mixed.Health));
        // The tooltip lists every finding, one per line, starting with the headline.
        Assert.Equal("Viewer not reachable\nGrace period - please renew\nNo signals yet", mixed.Tooltip);
        Assert.Equal(TrayHealth.Ok, WebTrayText.ForHeadline(new TrayStatusInput { Mode = WebHostMode.ApiOnly }).Health);

        var now = new DateTimeOffset(2026, 12, 1, 0, 0, 0, TimeSpan.Zero);
        // Builds a status from the few fields the licence line reads; the 100 and 7 show up as '7
        // / 100 signals' in the active case.
        LicenseStatus Status(string state, DateTimeOffset? expires = null, string? error = null, string source = "local",
            string? lease = null, bool allowed = true) =>
            new(state, allowed, 100, 7, now, null, null, expires, error, [], new("none", null, now, null), 0, 0,
                LicenseSource: source, LeaseServer: "ls", LeaseState: lease);
        // Nine and a half days remaining is shown as 10 days and turns the line Amber.
        Assert.Equal(("Licensed - annual expires in 10 days", LicenseTrayLevel.Amber),
            Describe(Status("grace", now.AddDays(9.5))));
        Assert.Equal(("Licensed - annual until 2027-06-01", LicenseTrayLevel.Green), Describe(Status("grace", now.AddMonths(6))));
        Assert.Equal(("7 / 100 signals", LicenseTrayLevel.Green), Describe(Status("active")));
        Assert.Equal(("Degraded - seat limit", LicenseTrayLevel.Amber), Describe(Status("degraded", error: "product_SEAT_LIMIT")));
        Assert.Equal(LicenseTrayLevel.Amber, Describe(Status("active", source: "server", lease: "stale")).Level);
        Assert.Equal(LicenseTrayLevel.Red, Describe(Status("active", source: "server", lease: "lost", allowed: false)).Level);
        (string Text, LicenseTrayLevel Level) Describe(LicenseStatus status) =>
            LicenseTrayStatus.Describe(status, now) is { } d ? (d.Text, d.Level) : default;
    }
}

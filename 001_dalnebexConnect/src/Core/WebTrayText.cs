using System;
using System.Collections.Generic;
using System.Linq;

namespace dalnebex.Connect.Core;

/// <summary>What the tray's health headline is computed from.</summary>
public sealed record TrayStatusInput
{
    public WebHostMode Mode { get; init; }
    public int ConnectPort { get; init; }
    public string? ViewerUrl { get; init; }
    public bool WebRunning { get; init; }
    public DevServerStatus? DevServer { get; init; }
    public TrayHealth LicenseHealth { get; init; }
    public string? LicenseText { get; init; }
    public bool InterfacesConfigured { get; init; }
    public int SignalCount { get; init; }
    public int ProjectOfferCount { get; init; }
}

/// <summary>
/// The texts of the tray's web lines, kept apart from the WinForms menu so the rules read the same on every
/// platform: each line carries its tooltip and where a click leads.
/// </summary>
public static class WebTrayText
{
    /// <summary>Where "Documentation" leads.</summary>
    public const string DocumentationUrl = Licensing.LicenseActivationOptions.DefaultPortalBaseUrl + "/docs/connect";

    public static WebTrayLine ForDocumentation() =>
        new("Documentation", "Opens the dalnebex Connect documentation in the browser.", DocumentationUrl);

    public static WebTrayLine ForDevRootPicker() =>
        new("Pick web project folder…",
            $"Choose a {WebProjectOfferPlanner.PackageName} checkout (its package.json folder) for the dev server.");

    public static WebTrayLine ForViewer(WebHostMode mode, string? viewerUrl) => viewerUrl is null
        ? new($"Viewer: {WebRuntimeInfo.ModeLabelOf(mode)} (no viewer address)")
        : new($"Viewer: {WebRuntimeInfo.ModeLabelOf(mode)} - open {viewerUrl}", viewerUrl, viewerUrl);

    /// <summary>A resolved folder: "Label: path", shortened; a missing one says why.</summary>
    public static WebTrayLine ForPath(WebRuntimePath entry)
    {
        // An entry with no path, or with a reason, becomes an "unavailable" line. It is marked as
        // a warning unless unavailability is normal for it.
        if (string.IsNullOrEmpty(entry.Path) || entry.UnavailableReason is not null)
            return new($"{entry.Label}: {entry.UnavailableSummary ?? "not available"}",
                entry.UnavailableReason ?? entry.Note, entry.Path, Warning: !entry.UnavailableIsNormal);
        // The label shows the shortened path; the tooltip shows the full path, with the note on a
        // second line.
        var tooltip = entry.Note is null ? entry.Path : entry.Path + "\n" + entry.Note;
        return new($"{entry.Label}: {WebRuntimeInfo.Shorten(entry.Path)}", tooltip, entry.Path);
    }

    public static string UnavailableMessage(WebRuntimePath entry) =>
        $"{entry.Label} is not available" + (entry.UnavailableReason is null ? "." : $": {entry.UnavailableReason}");

    /// <summary>The dev-server address line; none outside dev mode.</summary>
    public static WebTrayLine? ForDevServer(WebHostMode mode, DevServerStatus? status, int connectPort)
    {
        // Only dev mode with a known status gets this line.
        if (mode != WebHostMode.Dev || status is null) return null;
        var address = $"http://localhost:{status.Port}";
        // A state that is not ready is shown lowercased, for example "Dev server: failed". The
        // line still carries the address.
        return status.State == DevServerState.Ready
            ? new($"Dev server: {address} - copy address", $"Served through Connect on port {connectPort}.", address)
            : new($"Dev server: {status.State.ToString().ToLowerInvariant()}", status.Message, address, Warning: true);
    }

    /// <summary>Exit says when it also ends the dev server Connect started.</summary>
    public static WebTrayLine ForExit(DevServerStatus? devStatus) =>
        devStatus is { Ownership: DevServerOwnership.Own, State: not DevServerState.Stopped }
            ? new("Exit (stops the dev server too)", $"The dev server on port {devStatus.Port} was started by Connect.")
            : new("Exit");

    /// <summary>
    /// Meant for a non-empty list. With zero offers the plural branch would read "0 dev servers".
    /// </summary>
    public static (string Title, string Message) ForProjectOfferBalloon(IReadOnlyList<WebProjectOffer> offers) =>
        offers.Count == 1
            ? ("Web project found", $"The dev server on port {offers[0].DevPort} serves {offers[0].ProjectRoot}. "
                + "Open the tray menu to follow it.")
            : ("Web projects found", $"{offers.Count} dev servers serve a web project. Open the tray menu to pick one.");

    /// <summary>
    /// A conflict line names both the configured root and the offered one.
    /// </summary>
    public static WebTrayLine ForProjectOffer(WebProjectOffer offer) => offer.IsConflict
        ? new($"Switch to the project of dev server :{offer.DevPort}",
            $"Replaces {offer.ConfiguredProjectRoot}\nwith {offer.ProjectRoot}", offer.ProjectRoot, Warning: true)
        : new($"Use the project of dev server :{offer.DevPort}", offer.ProjectRoot, offer.ProjectRoot);

    public static WebTrayLine ForDeliveredReset(string configuredRoot) =>
        new("Use delivered web version", $"Forgets the configured folder {configuredRoot}.");

    public static WebTrayLine ForRecentDevRoot(WebDevRootEntry entry, bool current) =>
        new(WebRuntimeInfo.Shorten(entry.WebRoot) + (current ? " (current)" : ""),
            $"{entry.WebRoot}\ndev server port {entry.DevPort}", entry.WebRoot);

    public static string ForDevRootConfirmation(WebDevRootPick pick, int devPort) =>
        $"Serve the web project\n\n  {pick.WebRoot}\n\nwith the dev server on port {devPort}?\n\n"
        + (pick.Kind == WebDevRootKind.Workspace ? $"The workspace {pick.SettingValue} is stored. " : "")
        + "This updates only local installation settings. Connect restarts afterward.";

    /// <summary>The headline: the worst of web, dev server, licence and signals wins, with its text.</summary>
    public static (string Text, string? Tooltip, TrayHealth Health) ForHeadline(TrayStatusInput input)
    {
        var findings = new List<(TrayHealth Health, string Text)>();
        // ApiOnly serves no viewer, so a web host that is not running is not a finding there.
        if (input.Mode != WebHostMode.ApiOnly && !input.WebRunning)
            findings.Add((TrayHealth.Broken, "Viewer not reachable"));
        if (input.Mode == WebHostMode.Dev && input.DevServer is { State: DevServerState.Failed })
            findings.Add((TrayHealth.Broken, "Dev server failed"));
        if (input.LicenseHealth != TrayHealth.Ok)
            findings.Add((input.LicenseHealth, input.LicenseText ?? "Licence needs attention"));
        if (input.InterfacesConfigured && input.SignalCount == 0)
            findings.Add((TrayHealth.Attention, "No signals yet"));
        if (input.ProjectOfferCount > 0)
            findings.Add((TrayHealth.Attention, input.ProjectOfferCount == 1 ? "Web project found" : $"{input.ProjectOfferCount} web projects found"));
        // With nothing to report, the tooltip is the viewer address, which may be null.
        if (findings.Count == 0)
            return ($"Connect running on port {input.ConnectPort}", input.ViewerUrl, TrayHealth.Ok);
        // Max assumes that a higher TrayHealth value means worse. On a tie the first finding added
        // wins, so the order of the checks above sets priority. For example, a Broken licence and
        // an unreachable viewer make "Viewer not reachable" the headline. The tooltip lists every
        // finding.
        var worst = findings.Max(f => f.Health);
        return (findings.First(f => f.Health == worst).Text, string.Join("\n", findings.Select(f => f.Text)), worst);
    }
}

/*
 * Turns a first-run choice and an optional bootstrap result into a decision on whether to download
 * a local build and which web host mode to use. It also records that choice in a JSON settings
 * file or undoes it. Save and Remove both edit the file through WebProjectRootSetting.Mutate. Save
 * writes the _0155 marker next to the browser setting so that Remove later clears only a browser
 * setting Save wrote itself, and leaves a value set any other way in place.
 */
using System.Text.Json.Nodes;

namespace dalnebex.Connect.Core;

/// <summary>
/// Decide sets Download to true only together with LocalBuild mode, and Message carries the text
/// for the chosen outcome.
/// </summary>
public sealed record CustomerSetupDecision(bool Download, WebHostMode Mode, string Message);

public static class CustomerSetupPlan
{
    public const string HostedViewer = "https://hosted-viewer.example";

    /// <summary>
    /// Developer and Community return before result is looked at. For other choices the checks run
    /// in order: a missing result or a status other than _00DB stays Remote and uses the status
    /// text as the message when there is one. A _00DB license status without Commercial also stays
    /// Remote. Only after those does CanDownload select LocalBuild with Download set.
    /// </summary>
    public static CustomerSetupDecision Decide(FirstRunChoice choice, dalnebex.Connect.Licensing.CustomerBootstrapResult? result = null)
    {
        switch (choice)
        {
            case FirstRunChoice.Developer:
                return new(false, WebHostMode.Remote, CustomerSetupStrings._00D8);
            case FirstRunChoice.Community:
                return new(false, WebHostMode.Remote, CustomerSetupStrings._0030);
        }

        if (result?.Status != CustomerSetupStrings._00DB)
            return new(false, WebHostMode.Remote, result?.Status ?? CustomerSetupStrings._00E2);
        if (result.LicenseStatus == CustomerSetupStrings._00DB && !result.Commercial)
            return new(false, WebHostMode.Remote, CustomerSetupStrings._00DC);
        if (result.CanDownload)
            return new(true, WebHostMode.LocalBuild, CustomerSetupStrings._00ED);
        // A result that passed the status checks but cannot download still falls back to Remote.
        return new(false, WebHostMode.Remote, CustomerSetupStrings._00F0);
    }

    /// <summary>True when the user has already chosen customer build access.</summary>
    public static bool IsCustomer(string? settingsPath)
    {
        try
        {
            // A missing file, malformed JSON, a non-object node or a non-string _00F7 value that
            // makes GetValue throw all end as false through the catch.
            return settingsPath is not null && System.IO.File.Exists(settingsPath)
                && System.Text.Json.Nodes.JsonNode.Parse(System.IO.File.ReadAllText(settingsPath)) is JsonObject root
                && root[CustomerSetupStrings._00F2] is JsonObject packageRoot
                && packageRoot[CustomerSetupStrings._00F7]?.GetValue<string>() == CustomerSetupStrings._00F2;
        }
        catch
        {
            return false;
        }
    }

    public static string? Save(string? settingsPath, FirstRunChoice choice, string? target = null)
    {
        // Community is saved by removing any stored choice, and every value other than Customer is
        // rejected.
        if (choice == FirstRunChoice.Community)
            return Remove(settingsPath);
        if (choice != FirstRunChoice.Customer)
            throw new ArgumentException(CustomerSetupStrings._00FE, nameof(choice));

        return WebProjectRootSetting.Mutate(settingsPath, root =>
        {
            // Reuses the existing _00F2 object so its other keys survive, or creates one when it
            // is absent or not an object.
            var package = root[CustomerSetupStrings._00F2] as JsonObject ?? [];
            root[CustomerSetupStrings._00F2] = package;
            package[CustomerSetupStrings._00F7] = choice.ToString();
            // The target is stored as an absolute path, and a null target clears a previously
            // stored one.
            if (target != null)
                package[CustomerSetupStrings._0105] = System.IO.Path.GetFullPath(target);
            else
                package.Remove(CustomerSetupStrings._0105);
            var browser = root[CustomerSetupStrings._010F] as JsonObject ?? [];
            root[CustomerSetupStrings._010F] = browser;
            // With a target the browser choice becomes Persistent; without one the user is asked.
            browser[CustomerSetupStrings._014F] = target != null
                ? OpenBrowserOutcome.Persistent
                : OpenBrowserOutcome.Ask;
            // This marker lets Remove recognise the browser setting as one written here.
            root[CustomerSetupStrings._0155] = CustomerSetupStrings._0148;
        });
    }

    public static string? Remove(string? settingsPath)
    {
        return WebProjectRootSetting.Mutate(settingsPath, root =>
        {
            if (root[CustomerSetupStrings._00F2] is JsonObject package)
            {
                package.Remove(CustomerSetupStrings._00F7);
                package.Remove(CustomerSetupStrings._0105);
                // An emptied _00F2 object is dropped rather than left as {}.
                if (package.Count == 0) root.Remove(CustomerSetupStrings._00F2);
            }
            if (root[CustomerSetupStrings._010F] is JsonObject browser)
            {
                var mode = browser[CustomerSetupStrings._014F]?.GetValue<string>();
                // The setting is cleared only while it still holds one of the two values Save
                // writes and the marker is present, so a value set elsewhere is kept.
                if ((mode == OpenBrowserOutcome.Ask || mode == OpenBrowserOutcome.Persistent) &&
                    root[CustomerSetupStrings._0155]?.GetValue<string>() == CustomerSetupStrings._0148)
                {
                    browser.Remove(CustomerSetupStrings._014F);
                    root.Remove(CustomerSetupStrings._0155);
                    if (browser.Count == 0) root.Remove(CustomerSetupStrings._010F);
                }
            }
        });
    }
}

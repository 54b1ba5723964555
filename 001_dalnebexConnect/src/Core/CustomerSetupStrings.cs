namespace dalnebex.Connect.Core;

/// <summary>Settings keys and messages of the first-run customer setup.</summary>
public static partial class CustomerSetupStrings
{
    // Web-project settings JSON.
    public const string _00F2 = "Customer";
    public const string _00F7 = "choice";
    public const string _0105 = "target";
    public const string _010F = "browser";
    public const string _014F = "open";
    public const string _0155 = "browserSetBy";
    public const string _0148 = "customer-setup";

    // Customer bootstrap status that means "key accepted".
    public const string _00DB = Licensing.CustomerBootstrapStatus.Ok;

    // Messages.
    public const string _00D8 = "Developer setup: the web project is served by its own development server.";
    public const string _0030 = "Viewer setup: the hosted viewer is used; nothing is downloaded.";
    public const string _00E2 = "The customer key could not be checked; the hosted viewer is used.";
    public const string _00DC = "The license is active but has no commercial entitlement; the hosted viewer is used.";
    public const string _00ED = "Customer build access confirmed; the local build will be downloaded.";
    public const string _00F0 = "No customer build is available for this key; the hosted viewer is used.";
    public const string _00FE = "Only the customer choice is saved as a setting.";
}

/// <summary>How the browser is opened at start.</summary>
public static class OpenBrowserOutcome
{
    public const string Ask = "ask";
    public const string Persistent = "persistent";
}

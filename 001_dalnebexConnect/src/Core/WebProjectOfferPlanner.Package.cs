namespace dalnebex.Connect.Core;

public static partial class WebProjectOfferPlanner
{
    /// <summary>npm package name of the web project ("dalnebex-web"); a workspace holds it in a folder of that name.</summary>
    public const string PackageName = WebDevRootPicker.PackageName;
}

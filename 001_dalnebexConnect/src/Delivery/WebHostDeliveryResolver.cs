namespace dalnebex.Connect.Delivery;

/// <summary>Configuration of the delivered (local build / remote) HMI sources.</summary>
public static class WebHostDeliveryResolver
{
    /// <summary>Configuration key of the selected local delivery target directory.</summary>
    public const string LocalBuildTargetKey = "Web:LocalBuildTarget";

    /// <summary>The hosted HMI used when no local build is usable and nothing is embedded.</summary>
    public const string DefaultRemoteUrl = "https://webui.example";
}

namespace dalnebex.Connect.Licensing;

public sealed partial class LicenseActivationClient
{
    /// <summary>The local registration/activation state file is unreadable; the request is refused (400).</summary>
    public const string PortalStateFileCorrupt = "portal-state-corrupt";
}

namespace dalnebex.Connect.Protocols.Festo.Rsc;

/// <summary>Names of the RSC service provider and the services the gateway resolves on it.</summary>
internal static class RscServiceNames
{
    /// <summary>The service named by the connect-time version detection probe.</summary>
    public const string Version = "Version";

    /// <summary>The provider that hosts every service below.</summary>
    public const string Provider = Strings.Access;

    /// <summary>
    /// VariableBrowse uses the lowercase "access", a different string from the "Access" provider
    /// name.
    /// </summary>
    public const string PasswordAuthentication = "passwordAuthentication";
    public const string DataAccess = "dataAccess";
    public const string Subscription = "subscription";
    /// <summary>Variable browsing runs on the access service (see <see cref="RscConnection.InvokeBrowseUnderLockAsync{T}"/>).</summary>
    public const string VariableBrowse = Strings.access;
    /// <summary>Device identification, read by the idle keep-alive probe.</summary>
    public const string DeviceIdentification = Strings.deviceIdentification;
}

namespace dalnebex.Connect.Licensing;

/// <summary>Texts and wire paths of the gateway's licence-server client.</summary>
public static class Branding
{
    /// <summary>Base path of the entitlement and seat routes (<c>entitlement</c>, <c>seats/acquire|heartbeat|release</c>).</summary>
    public const string EntitlementSeatsPath = "/license-server/lease/";
    public const string LicenseServerUnreachable = "The license server is unreachable.";
    public const string ServersideDisabled = "The connection to the license server was stopped.";
    /// <summary>Local holder id of the gateway's own server seat.</summary>
    public const string ServerAccessKey = "server:access";
}

namespace dalnebex.Connect.Licensing;

/// <summary>Texts and wire paths of the gateway's licence-server client.</summary>
public static class Branding
{
    /// <summary>Base path of the licence server's entitlement and seat routes (<c>entitlement</c>, <c>lease</c>, <c>lease/heartbeat|release</c>).</summary>
    public const string EntitlementSeatsPath = "/v1/";
    /// <summary>
    /// User-facing texts for a licence server that cannot be reached and for a client connection to
    /// it that was stopped.
    /// </summary>
    public const string LicenseServerUnreachable = "The license server is unreachable.";
    public const string ServersideDisabled = "The connection to the license server was stopped.";
    /// <summary>Local holder id of the gateway's own server seat.</summary>
    public const string ServerAccessKey = "server:access";
}

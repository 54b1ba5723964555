/*
 * Collects the RSC provider and service names and the fixed message texts of RscConnection as
 * constants, so RscServiceNames and the connection code share one spelling of each.
 */
namespace dalnebex.Connect.Protocols.Festo.Rsc;

/// <summary>Messages and service names of <see cref="RscConnection"/>.</summary>
internal static class Strings
{
    // RSC provider and service names
    public const string Access = "Access";
    /// <summary>
    /// RscServiceNames exposes this as DeviceIdentification, the service the idle keep-alive probe
    /// reads.
    /// </summary>
    public const string deviceIdentification = "deviceIdentification";
    /// <summary>
    /// Differs from Access only in case: Access names the provider, while this lowercase name is
    /// the service RscServiceNames.VariableBrowse resolves, so the two constants are not
    /// interchangeable.
    /// </summary>
    public const string access = "access";

    public const string TlsNegotiationDefersThereforeNoNegotiatedProtocolObserv =
        "TLS negotiation defers, therefore no negotiated protocol observed yet";
    public const string TlsNegotiationDefersThereforeNoCipherSuite =
        "TLS negotiation defers, therefore no cipher suite";
    public const string ControllerNegotiatedUnsupportedRscProtocolVersionBeneath =
        "The controller negotiated an unsupported RSC protocol version (beneath 3 or above 4).";
    public const string BothTheConnectHandshakeLifetimeCancelsExpireTheConn =
        "Both the connect and the handshake ran within one connect budget, and its expiry cancelled the connection.";
    public const string TheTransportOrTlsHandshakeFailedDuringConnecting =
        "The transport or TLS handshake failed during connecting.";
    public const string TimedOutWaitingForTheExclusiveConnectionToTheConnectedDevice =
        "Timed out waiting for the exclusive connection to the connected device.";
    /// <summary>
    /// Unlike the exclusive-connection wait above, this and the next two timeout messages report
    /// that the connection was also reset.
    /// </summary>
    public const string TimedOutWaitingForTheConnectedDeviceAndTheConnectionWasReset =
        "Timed out waiting for the connected device, and the connection was reset.";
    public const string TimedOutSendingTheRequestAndTheConnectionWasReset =
        "Timed out sending the request, and the connection was reset.";
    public const string TimedOutWaitingForResponseAndTheConnectionWasReset =
        "Timed out waiting for the response, and the connection was reset.";
    public const string TransportFailureInvalidatedTheConnectedDeviceConnection =
        "A transport failure invalidated the connection to the connected device.";
    public const string InvokeConfirmationCorrelationDoesNotMatchTheRequest =
        "The invoke confirmation's correlation does not match the request.";
    public const string ControllerReturnedAZeroHandleForTheRequestedServiceProvider =
        "The controller returned a zero handle for the requested service provider.";
    public const string ControllerReturnedZeroHandlesForTheRequestedService =
        "The controller returned zero handles for the requested service.";
    /// <summary>
    /// A zero token from an Access login is reported with this text, since PlcnextRscClient hands
    /// the login token to the connection to secure the calls that follow.
    /// </summary>
    public const string ControllerReturnedAZeroSecurityTokenForAnAccessLogin =
        "The controller returned a zero security token for an Access login.";
    public const string TheRetainedConnectionIsNoLongerUsable =
        "The retained connection is no longer usable.";
}

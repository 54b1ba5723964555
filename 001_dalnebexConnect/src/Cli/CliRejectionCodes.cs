/*
 * Holds the machine codes of CLI rejections as string constants, each value being its member name
 * in upper snake case, e.g. DeviceLimitReached is "DEVICE_LIMIT_REACHED".
 */
namespace dalnebex.Connect.Cli;

/// <summary>Machine codes of CLI rejections (<see cref="CliResult.FromError"/>), as the service and portal send them.</summary>
public static class CliRejectionCodes
{
    public const string TokenRequiredOrInvalid = "TOKEN_REQUIRED_OR_INVALID";
    public const string DeviceLimitReached = "DEVICE_LIMIT_REACHED";
    public const string DemoUnauthorized = "DEMO_UNAUTHORIZED";
    public const string DemoStockLocked = "DEMO_STOCK_LOCKED";
    public const string DemoLimitReached = "DEMO_LIMIT_REACHED";
    public const string StartFirst = "START_FIRST";
    public const string InstallationClaimExpired = "INSTALLATION_CLAIM_EXPIRED";
    public const string PortalFingerprintVerificationUnavailable = "PORTAL_FINGERPRINT_VERIFICATION_UNAVAILABLE";
    public const string LicensedSeatsExhausted = "LICENSED_SEATS_EXHAUSTED";
    public const string CliServiceStartFailed = "CLI_SERVICE_START_FAILED";
    public const string ServiceContractMismatch = "SERVICE_CONTRACT_MISMATCH";
    public const string ServiceStartInProgress = "SERVICE_START_IN_PROGRESS";
    /// <summary>
    /// The customer CLI uses this code when `admin require-pro` gets a key that the portal accepts
    /// but that has no commercial entitlement; that result exits with Unlicensed.
    /// </summary>
    public const string LicenseRequiredForProEvents = "LICENSE_REQUIRED_FOR_PRO_EVENTS";
    public const string LicenseCapabilitiesInvalid = "LICENSE_CAPABILITIES_INVALID";
    public const string LocalLicenseWriteFailed = "LOCAL_LICENSE_WRITE_FAILED";
}

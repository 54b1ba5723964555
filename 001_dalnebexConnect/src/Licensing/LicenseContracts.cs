/*
 * Licensing contracts: product, type and state enums, activation failures and lock modes, plus
 * seams over hardware identifiers, the clock, directory ownership, entitlement updates, runtime
 * file security and disk serials.
 */
namespace dalnebex.Connect.Licensing;

public enum ConnectLicenseProduct { Legacy, WebCommercial, ConnectInterface, Unknown }

public enum ConnectLicenseType { Community, Annual, Lifetime }

/// <summary>
/// InsufficientComponents is the only fingerprint error defined.
/// </summary>
public enum HardwareFingerprintError { InsufficientComponents }

/// <summary>
/// None is first, so a default LicenseActivationFailure means no failure.
/// </summary>
public enum LicenseActivationFailure
{
    None,
    FingerprintUnavailable,
    PortalUnreachable,
    PortalRejected,
    InvalidToken,
    StoreUnavailable,
    StoreBusy,
    LicenseChangedConcurrently
}

public enum LicenseDirectoryLockMode { Exclusive, Shared }

public enum LicenseRegistrationPortalFailure { None, Unreachable, InvalidResponse }

public enum LicenseState { Unlicensed, PendingRegistration, LicensedCommunity, LicensedAnnual, LicensedLifetime, Degraded, Expired }

public enum LicenseStoreInitializationKind { Imported, Unchanged, Busy, Failed }

public interface IHardwareInfoProvider
{
    string GetCpuId();
    string GetMotherboardSerial();
    string GetSystemDiskSignature();
}

public interface ILicenseClock
{
    DateTimeOffset UtcNow { get; }
}

public interface ILicenseDirectoryOwnership
{
    /// <summary>
    /// User ids are unsigned, so they compare directly with GetOwnerUserId results as uint.
    /// </summary>
    uint EffectiveUserId { get; }
    uint GetOwnerUserId(string directory);
}

public interface ILicenseEntitlementSource
{
    bool IsRemote { get; }
    LicenseEntitlement Current { get; }
    /// <summary>
    /// Changed passes no data, so the new entitlement can only be read through Current.
    /// </summary>
    event Action Changed;
}

public interface ILicenseRuntimeFileSecurity
{
    bool Windows { get; }
    bool Privileged { get; }
    string ProcessOwner { get; }
    string DirectoryOwner(string path);
    bool IsPrivilegedOwnerProcess(int pid, string owner);
    LicenseRuntimeAccess InspectDirectory(string path);
    /// <summary>
    /// InspectFile takes the open FileStream as well as its path.
    /// </summary>
    LicenseRuntimeAccess InspectFile(FileStream file, string path);
    void CreateDirectory(string path);
    FileStream CreateFile(string path);
}

public interface ISystemDiskSerialProvider
{
    string GetMappedSystemDiskSerial();
    IEnumerable<string> GetPhysicalDiskSerials();
}

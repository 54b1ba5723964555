namespace dalnebex.Connect.Licensing;

/// <summary>Describes the result of a license Portal operation without any Portal response text.</summary>
public sealed record LicenseRegistrationPortalResult(bool IsSuccess, LicenseRegistrationPortalFailure Failure)
{
    /// <summary>Creates a successful Portal operation result.</summary>
    public static LicenseRegistrationPortalResult Success() =>
        new(true, LicenseRegistrationPortalFailure.None);

    /// <summary>Creates a failed Portal operation result.</summary>
    public static LicenseRegistrationPortalResult Failed(LicenseRegistrationPortalFailure failure) =>
        new(false, failure);
}

namespace dalnebex.Connect.Licensing;

/// <summary>Describes the result of a Portal status query.</summary>
public sealed record LicenseRegistrationPortalStatus(
    bool IsSuccess,
    LicenseRegistrationPortalFailure Failure,
    string? Status,
    string? Token)
{
    /// <summary>Creates a successful Portal status result.</summary>
    public static LicenseRegistrationPortalStatus Success(string status, string token) =>
        new(true, LicenseRegistrationPortalFailure.None, status, token);

    /// <summary>Creates a failed Portal status result.</summary>
    public static LicenseRegistrationPortalStatus Failed(LicenseRegistrationPortalFailure failure) =>
        new(false, failure, null, null);
}

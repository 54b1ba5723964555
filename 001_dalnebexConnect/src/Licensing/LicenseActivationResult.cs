using System.Collections.Generic;

namespace dalnebex.Connect.Licensing;

/// <summary>
/// Result of a license activation attempt. On failure, Failure/ErrorCode/Devices mirror the
/// server's ActivateErrorResponse so the UI can show "what / why" and manage seats.
/// </summary>
/// <param name="IsSuccess">True when the license is now active (stored).</param>
/// <param name="Failure">Classified failure kind; None on success.</param>
/// <param name="ErrorCode">Server error code (e.g. "SEAT_LIMIT_REACHED"); null when unavailable.</param>
/// <param name="Devices">Present on device/seat conflicts — the currently activated machines.</param>
public sealed record LicenseActivationResult(
    bool IsSuccess,
    LicenseActivationFailure Failure,
    string? ErrorCode,
    IReadOnlyList<LicenseSeatHolder>? Devices = null)
{
    /// <summary>Successful activation.</summary>
    public static LicenseActivationResult Success() =>
        new(true, LicenseActivationFailure.None, null);

    /// <summary>Failed activation with a classified cause.</summary>
    public static LicenseActivationResult Failed(
        LicenseActivationFailure failure, string? errorCode,
        IReadOnlyList<LicenseSeatHolder>? devices = null) =>
        new(false, failure, errorCode, devices);
}

/*
 * Immutable records that carry a license status snapshot, registration progress and the result of
 * starting a registration; the status record embeds a registration status, and the start result
 * returns one too.
 */
using System;
using System.Collections.Generic;
using dalnebex.Connect.Core;

namespace dalnebex.Connect.Licensing;

public sealed partial record LicenseStatus(
    string State,
    bool GatewayAllowed,
    int MaxSignals,
    int AdmittedSignals,
    DateTimeOffset EffectiveNow,
    string? LicenseType,
    string? LicenseId,
    DateTimeOffset? ExpiresAt,
    string? Error,
    IReadOnlyList<string> OverLimitSignals,
    LicenseRegistrationStatus Registration,
    long CadMaxBytes,
    long JtMaxBytes,
    string? LicenseKeyMasked = null,
    string? Product = null,
    LicenseFeatures? Features = null,
    string? Warning = null,
    WriteSeatInfo? WriteSeats = null,
    string LicenseSource = "local",
    string? LeaseServer = null,
    string? LeaseState = null,
    DateTimeOffset? LeaseDeadline = null)
{
    /// <summary>
    /// Computed on each read, so plugData is true exactly when WriteSeats is non-null.
    /// </summary>
    public object Capabilities => new { plugData = WriteSeats is not null };
}

/// <summary>
/// Error is nullable but StartedAt is required, so every registration status carries a start time.
/// </summary>
public sealed record LicenseRegistrationStatus(
    string Status,
    string? Email,
    DateTimeOffset StartedAt,
    string? Error);

public sealed record LicenseRegistrationStartResult(
    bool IsAccepted,
    bool StartedNew,
    string? ErrorCode,
    LicenseRegistrationStatus Registration);

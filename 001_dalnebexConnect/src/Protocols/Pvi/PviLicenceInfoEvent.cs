namespace dalnebex.Connect.Protocols.Pvi;

/// <summary>
///     Carries the most recently polled licence info summary.
/// </summary>
public sealed record PviLicenceInfoEvent(
    int ErrorCode,
    PviLicenceState State,
    string LicenceName,
    string Info
) : PviEvent((string)null);

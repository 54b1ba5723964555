/*
 * Carries a customer bootstrap response: status, license fields, repositories and an optional
 * retry delay.
 */
using System.Text.Json.Serialization;

namespace dalnebex.Connect.Licensing;

public sealed record CustomerBootstrapResult(
    string Status,
    string? LicenseStatus = null,
    bool Commercial = false,
    DateTimeOffset? PaidUntil = null,
    IReadOnlyList<CustomerRepo>? Repos = null,
    TimeSpan? RetryAfter = null)
{
    /// <summary>
    /// Null or empty Repos makes this false, even when Status is Ok and Commercial is set.
    /// </summary>
    public bool CanDownload => Status == CustomerBootstrapStatus.Ok && Commercial && Repos is { Count: > 0 };
}

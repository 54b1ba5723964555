using System;

namespace dalnebex.Connect.Workers;

/// <summary>
/// The single source of truth for a long-lived client's credential-refresh timing:
/// when the token should be renewed, whether that renewal is due, and how often to
/// look.
/// </summary>
internal sealed class TokenRefreshSchedule
{
    /// <summary>Renew this long before the token actually expires, so a slow request
    /// can never leave the client holding a dying credential.</summary>
    public static readonly TimeSpan Margin = TimeSpan.FromSeconds(60);

    /// <summary>How often a worker should consult <see cref="IsDue"/>. No rule arms
    /// a refresh sooner than <see cref="MinInterval"/> away, so a tighter check is
    /// pure wakeup overhead without any latency gain.</summary>
    public static readonly TimeSpan CheckInterval = TimeSpan.FromSeconds(5);

    /// <summary>Floor between two refreshes, however short a lifetime the provider
    /// reports: without it, a credential that comes back already inside the margin
    /// re-arms to "due" the instant a refresh completes.</summary>
    public static readonly TimeSpan MinInterval = TimeSpan.FromSeconds(10);

    /// <summary>
    /// Null means disarmed, and IsDue then stays false.
    /// </summary>
    private DateTime? _refreshAtUtc;

    /// <summary>
    /// Arms the schedule off a known expiry: refresh <see cref="Margin"/> ahead of
    /// it, but never sooner than <see cref="MinInterval"/> from now.
    /// </summary>
    public void Arm(DateTime expiryUtc)
    {
        var earliest = DateTime.UtcNow + MinInterval;
        // expiryUtc must be UTC, because it is compared against UtcNow and DateTime comparison
        // ignores Kind.
        var target = expiryUtc - Margin;
        // With expiry 300 s away, the refresh falls at 240 s. With expiry 30 s away, the target
        // would be -30 s, so it clamps to 10 s.
        _refreshAtUtc = target < earliest ? earliest : target;
    }

    /// <summary>True when armed and the scheduled moment has arrived.</summary>
    public bool IsDue => _refreshAtUtc is { } at && DateTime.UtcNow >= at;

    public void Disarm() => _refreshAtUtc = null;
}

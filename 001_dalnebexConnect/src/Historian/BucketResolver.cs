using System;

namespace dalnebex.Connect.Historian;

/// <summary>
/// Bucket naming and retention policy:
///   raw  — full resolution, kept for 7 days.
///   1m   — minute aggregates, kept for 365 days.
///   1h   — hourly aggregates, kept for 10 years.
/// </summary>
public static class BucketResolver
{
    public static readonly TimeSpan RawRetention = TimeSpan.FromDays(7);
    public static readonly TimeSpan OneMinuteRetention = TimeSpan.FromDays(365);
    public static readonly TimeSpan FullRetention = TimeSpan.FromDays(3650);

    public static string Raw(string project) => project + "-raw";
    public static string OneMinute(string project) => project + "-1m";
    public static string OneHour(string project) => project + "-1h";

    /// <summary>
    /// Picks the bucket whose retention still covers the requested window —
    /// short windows are answered at full resolution, longer ones from the
    /// progressively compacted aggregates.
    /// </summary>
    public static string Resolve(string project, DateTimeOffset from, DateTimeOffset now)
    {
        var age = now - from;
        // The bounds are inclusive, so a window exactly 7 days old still reads raw. A future start
        // also reads raw.
        if (age <= RawRetention) return Raw(project);
        if (age <= OneMinuteRetention) return OneMinute(project);
        return OneHour(project);
    }

    /// <summary>
    /// Returns the requested bin width, widened where needed so the span
    /// holds at most maxPoints bins (default 5000).
    /// </summary>
    public static TimeSpan ResolveWindow(DateTimeOffset from, DateTimeOffset to, TimeSpan? requested, int maxPoints = 5000)
    {
        var span = to - from;
        // Example: a 7-day span over 5000 points gives a minimum of 120.96 s. The floor of one
        // tick covers zero or negative spans.
        var minWindow = TimeSpan.FromTicks(Math.Max(1,
            (long)Math.Ceiling((double)span.Ticks / maxPoints)));

        // A null or narrower request falls back to minWindow, so the caller can only widen bins,
        // never exceed maxPoints.
        return requested is { } r && r > minWindow ? r : minWindow;
    }

    /// <summary>
    /// Any name without a -raw or -1m suffix gets the 10-year retention.
    /// </summary>
    public static TimeSpan RetentionFor(string bucket) => bucket switch
    {
        var _ when bucket.EndsWith("-raw", StringComparison.Ordinal) => RawRetention,
        var _ when bucket.EndsWith("-1m", StringComparison.Ordinal) => OneMinuteRetention,
        _ => FullRetention
    };
}

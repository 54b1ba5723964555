namespace dalnebex.Connect.Protocols.Pvi;

/// <summary>
/// Compact counters of a PVI browse pass.
/// </summary>
public sealed record PviBrowseSummary(int Leaves, int Variables, int Tasks, bool Truncated,
    int TruncatedArrays, int Unsupported, int Skipped, long DurationMs, string? Note);

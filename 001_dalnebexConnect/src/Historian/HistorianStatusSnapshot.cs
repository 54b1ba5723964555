namespace dalnebex.Connect.Historian;

/// <summary>
/// Immutable projection of the current historian state.
/// </summary>
/// <param name="Enabled">Whether historian persistence is configured on.</param>
/// <param name="Connected">Whether the most recent indicator observed a reachable InfluxDB backend.</param>
/// <param name="Bucket">Resolved current-run project bucket, or <c>null</c> while disabled.</param>
/// <param name="LastWriteUtc">Timestamp of the last successfully written point.</param>
/// <param name="DroppedPoints">Dropped points since startup.</param>
/// <param name="AuthError">Whether InfluxDB explicitly rejected the configured credentials.</param>
/// <param name="DisabledReason">Reason writes were disabled or degraded.</param>
public sealed record HistorianStatusSnapshot(
    bool Enabled,
    bool Connected,
    string? Bucket,
    DateTimeOffset? LastWriteUtc,
    long DroppedPoints,
    bool AuthError,
    string? DisabledReason);

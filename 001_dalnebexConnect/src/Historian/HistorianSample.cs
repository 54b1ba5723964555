namespace dalnebex.Connect.Historian;

/// <summary>
/// Fully validated scalar sample ready for line-protocol formatting.
/// </summary>
internal sealed record HistorianSample(
    string Signal,
    string SignalType,
    double Value,
    DateTimeOffset Timestamp);

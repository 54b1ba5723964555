using dalnebex.Connect.Config;

namespace dalnebex.Connect.Historian;

/// <summary>
/// Wire-neutral, validated read window over one run's project bucket.
/// </summary>
/// <param name="Signals">Typed signal names.</param>
/// <param name="From">Inclusive UTC window start.</param>
/// <param name="To">Exclusive UTC window end.</param>
/// <param name="Window">Aggregate bucket width.</param>
/// <param name="Project">Project segment used when resolving the bucket.</param>
/// <param name="Bucket">Resolved explicit bucket or <c>null</c> for the fixed-format bucket.</param>
/// <param name="Config">Configuration snapshot used to construct client credentials and org.</param>
public sealed record HistorianQueryPlan(
    IReadOnlyList<string> Signals,
    DateTimeOffset From,
    DateTimeOffset To,
    TimeSpan Window,
    string Project,
    string? Bucket,
    InfluxDbConfig Config);

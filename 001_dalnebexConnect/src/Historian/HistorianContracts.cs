/*
 * Historian contracts: a clock seam; a query service that reports status, lists signals, plans a
 * query over a time range and runs that plan; and an InfluxDB HTTP client for ping, line-protocol
 * writes and Flux queries.
 */
using dalnebex.Connect.Config;

namespace dalnebex.Connect.Historian;

public interface IClock
{
    DateTimeOffset UtcNow { get; }
}

public interface IHistorianQueryService
{
    HistorianStatusSnapshot GetStatus();
    Task<IReadOnlyList<HistorianSignalInfo>> GetSignalsAsync(CancellationToken ct = default);
    HistorianQueryPlan CreatePlan(IReadOnlyList<string> signals, DateTimeOffset from, DateTimeOffset to, TimeSpan? requestedWindow = null);
    Task<IReadOnlyList<HistorianSeries>> QueryAsync(HistorianQueryPlan plan, CancellationToken ct = default);
}

public interface IInfluxHttpClient
{
    Task PingAsync(InfluxDbConfig config, string project, CancellationToken ct = default);
    Task WriteLineProtocolAsync(string lineProtocol, InfluxDbConfig config, string project, CancellationToken ct = default);
    Task<string> QueryFluxAsync(string flux, InfluxDbConfig config, CancellationToken ct = default);
}

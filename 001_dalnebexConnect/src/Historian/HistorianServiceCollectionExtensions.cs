using Microsoft.Extensions.DependencyInjection;

namespace dalnebex.Connect.Historian;

/// <summary>The historian's services as the host composes them: the writer (hosted) and the reader share one status,
/// clock and InfluxDB transport. Needs ConfigStore and SignalStore; a registered LicenseService gates both.</summary>
public static class HistorianServiceCollectionExtensions
{
    public static IServiceCollection AddHistorian(this IServiceCollection services)
    {
        // One shared instance, so the writer's SetConnected and RecordError calls show up in the
        // reader's GetStatus.
        services.AddSingleton<HistorianStatus>();
        services.AddSingleton<IClock, SystemClock>();
        // A typed client: the HTTP client factory supplies the HttpClient passed to
        // InfluxHttpClient's constructor.
        services.AddHttpClient<IInfluxHttpClient, InfluxHttpClient>();
        services.AddSingleton<IHistorianQueryService, HistorianQueryService>();
        services.AddHostedService<InfluxWriterService>();
        return services;
    }
}

namespace dalnebex.Connect.Core;

using global::dalnebex.Connect.Config;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

/// <summary>
/// Service lifetime I/O: autostarts the viewer once the service host has started (start
/// failures log a warning) and drains the supervisor on host shutdown.
/// </summary>
public sealed class ViewerServiceLifetime : IHostedService
{
    private readonly ViewerServiceSupervisor supervisor;
    private readonly ConfigStore config;
    private readonly IHostApplicationLifetime lifetime;
    private readonly ILogger<ViewerServiceLifetime> logger;
    private readonly IConfiguration configuration;
    private IDisposable? _started;
    private Task? _startup;

    /// <summary>
    /// Initializes a new instance of the <see cref="ViewerServiceLifetime"/> class.
    /// </summary>
    public ViewerServiceLifetime(
        ViewerServiceSupervisor supervisor,
        ConfigStore config,
        IHostApplicationLifetime lifetime,
        ILogger<ViewerServiceLifetime> logger,
        IConfiguration configuration)
    {
        this.supervisor = supervisor;
        this.config = config;
        this.lifetime = lifetime;
        this.logger = logger;
        this.configuration = configuration;
    }

    /// <summary>Starts the optional kiosk.</summary>
    public Task StartAsync(CancellationToken cancellationToken)
    {
        // Autostart waits for ApplicationStarted, so StartAsync returns at once and never delays
        // host startup.
        _started = lifetime.ApplicationStarted.Register(() =>
        {
            // Testing mode disables viewer autostart.
            if (configuration.GetValue<bool>(ViewerServiceConstants.TestingConfigurationKey))
            {
                return;
            }

            // A missing ViewerService section falls back to a default ViewerServiceConfig.
            if (!(config.Config.ViewerService ?? new ViewerServiceConfig()).EnableAutostart)
            {
                return;
            }

            // The start runs off the callback thread. The task is kept so StopAsync can wait for
            // it.
            _startup = Task.Run(async () =>
            {
                try
                {
                    // The ApplicationStopping token lets host shutdown cancel a start that is
                    // still in progress.
                    await supervisor.StartOnRequestAsync(null, lifetime.ApplicationStopping);
                    if (supervisor.Status.State == ViewerServiceConstants.StateCrashLooping)
                    {
                        // Suppression must be an explicit event in the log.
                        logger.LogWarning("Viewer autostart suppressed: crash loop detected");
                    }
                }
                catch (OperationCanceledException) when (lifetime.ApplicationStopping.IsCancellationRequested)
                {
                    // Host stopped mid-start; the stop path kills whatever was spawned.
                }
                catch (ArgumentException)
                {
                    // Only ArgumentException is logged here. Any other exception faults _startup
                    // and is rethrown when StopAsync awaits it.
                    logger.LogWarning("Viewer autostart failed — see viewer status for the reason");
                }
            });
        });
        return Task.CompletedTask;
    }

    /// <summary>Stops the optional kiosk.</summary>
    public async Task StopAsync(CancellationToken cancellationToken)
    {
        // Unregistering first stops the callback from firing, and so starting the viewer, once
        // shutdown has begun.
        _started?.Dispose();
        if (_startup != null)
        {
            // Waiting for an in-flight start first means the supervisor is stopped only after it
            // has finished starting.
            await _startup;
        }

        await supervisor.StopOnRequestAsync(cancellationToken);
    }
}

/*
 * Runs as a hosted background loop that calls the lease service's sweep on a ten-second periodic
 * timer until the host stops. A failed sweep is logged and the loop carries on to the next tick.
 */
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace dalnebex.Connect.LicenseServer;

/// <summary>
///     Sweeps expired leases every ten seconds.
/// </summary>
public sealed class LeaseSweeper : BackgroundService
{
    private readonly LeaseService leases;
    private readonly ILogger<LeaseSweeper> logger;
    private readonly PeriodicTimer timer;

    public LeaseSweeper(LeaseService leases, TimeProvider time, ILogger<LeaseSweeper> logger)
    {
        this.leases = leases;
        this.logger = logger;
        // The timer follows the injected TimeProvider, so a test clock can fire ticks without real
        // waiting.
        timer = new PeriodicTimer(TimeSpan.FromSeconds(10), time);
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        try
        {
            // The loop ends when WaitForNextTickAsync returns false after the timer is disposed.
            // Cancellation throws instead, and the throw is swallowed below only when
            // stoppingToken caused it.
            while (await timer.WaitForNextTickAsync(stoppingToken).ConfigureAwait(false))
            {
                try
                {
                    await leases.SweepAsync().ConfigureAwait(false);
                }
                catch (LeaseServerException)
                {
                    // One failed sweep must not stop sweeping.
                    logger.LogWarning("Lease sweep failed — retrying next tick.");
                }
            }
        }
        catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
        {
        }
    }

    public override void Dispose()
    {
        timer.Dispose();
        base.Dispose();
    }
}

using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace dalnebex.Connect.Protocols.PlcSimAdvanced;

/// <summary>
/// Graceful-stop safety net for the process-wide Siemens runtime session. Every normal binding releases
/// its own subscription at <c>Dispose</c>; on host stop this shuts the session down if it is idle.
/// </summary>
public sealed class PlcSimAdvSessionHost : IHostedService
{
    private readonly ILogger<PlcSimAdvSessionHost> _logger;

    public PlcSimAdvSessionHost(ILogger<PlcSimAdvSessionHost> logger) => _logger = logger;

    public Task StartAsync(CancellationToken cancellationToken) => Task.CompletedTask;

    /// <summary>
    /// Runs only on a graceful host stop, never on a crash or a killed process.
    /// </summary>
    public Task StopAsync(CancellationToken cancellationToken)
    {
        // Bindings that have not been disposed yet still hold the session.
        SiemensApiSession.ShutdownIfIdle(_logger);
        return Task.CompletedTask;
    }
}

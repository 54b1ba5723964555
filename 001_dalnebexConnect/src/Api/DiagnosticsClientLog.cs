namespace dalnebex.Connect.Api;

/// <summary>Limits of the browser's client diagnostics log intake.</summary>
public static class DiagnosticsClientLog
{
    /// <summary>Client log posts accepted per second (<see cref="DiagnosticsClientLogRateLimiter"/>).</summary>
    public const int RequestLimit = 20;
}

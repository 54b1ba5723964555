namespace dalnebex.Connect.Config;

/// <summary>
/// PVI plugin settings: connection, station, polling and browse limits for the
/// controller runtime reached through the PVI services.
/// </summary>
public sealed class PviSettings
{
    /// <summary>Wire protocol variant.</summary>
    public PviConnectionType ConnectionType { get; set; }

    /// <summary>Controller host.</summary>
    public string Host { get; set; } = "";

    /// <summary>Communication timeout in milliseconds.</summary>
    public int CommunicationTimeoutMs { get; set; } = 1500;

    /// <summary>null = use the default port.</summary>
    public int? Port { get; set; }

    /// <summary>Source station number.</summary>
    public int SourceStation { get; set; } = 1;

    /// <summary>Destination station number.</summary>
    public int DestinationStation { get; set; } = 2;

    /// <summary>Refresh time in milliseconds.</summary>
    public int RefreshTimeMs { get; set; } = 100;

    /// <summary>Username for CPU authentication. Empty for non-auth scenarios.</summary>
    public string? UserName { get; set; }

    /// <summary>Password for CPU authentication. Empty for non-auth scenarios.</summary>
    public string? Password { get; set; }

    /// <summary>0 = OS-assigned ephemeral local port.</summary>
    public int LocalPort { get; set; } = 0;

    /// <summary>How often to poll the CPU runtime state on connected PLCs, in seconds. 0 disables polling.</summary>
    public int CpuStatePollSeconds { get; set; } = 2;

    /// <summary>How often to re-poll the license on connected PLCs, in seconds. 0 disables re-polling.</summary>
    public int LicensePollSeconds { get; set; } = 60;

    /// <summary>Hard cap on tag subtree-walk size during browse (defends against subscribing to an entire PLC).</summary>
    public int MaxBrowseVariables { get; set; } = 5000;

    /// <summary>
    /// Override for the API URL path. Empty = use the canonical path.
    /// </summary>
    public string? ApiPathOverride { get; set; }
}

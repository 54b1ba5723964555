namespace dalnebex.Connect.Config;

/// <summary>
/// WinmodY200 plugin settings - shared memory + named mutex IPC for OMP cutting head
/// laser simulation. These must match the shared memory layout in WinmodY200.Agent.
///
/// KeepAliveSeconds controls Alive mode behaviour: the shared memory is rewritten
/// after idle silence to keep the WinmodY200 application's watchdog satisfied.
/// </summary>
public sealed class WinmodY200Settings
{
    /// <summary>
    /// Local\ names are per-session; the WinmodY200 side must open the same names in the same
    /// session.
    /// </summary>
    public string SharedMemoryName { get; set; } = "Local\\WinmodY200_SharedMemory";

    public string MutexName { get; set; } = "Local\\WinmodY200_Mutex";

    /// <summary>
    /// Wait of up to 1000 ms for the named mutex.
    /// </summary>
    public int MutexTimeoutMs { get; set; } = 1000;

    /// <summary>Seconds without a write before the application re-sends the last known values (Alive mode). Zero = disabled.</summary>
    public int KeepAliveSeconds { get; set; } = 0;

    /// <summary>
    /// Path to a .lst signal mapping file.
    /// </summary>
    public string SignalList { get; set; } = "";
}

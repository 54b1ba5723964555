namespace dalnebex.Connect.Config;

/// <summary>
/// Shared Memory Plugin Settings
/// </summary>
public sealed class SharedMemorySettings
{
    public bool UseGlobalNamespace { get; set; } = false;
    /// <summary>
    /// Both sides must open the same mapping name.
    /// </summary>
    public string SharedMemoryName { get; set; } = "dalnebexConnect";
}

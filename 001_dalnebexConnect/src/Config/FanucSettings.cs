namespace dalnebex.Connect.Config;

/// <summary>
/// Fanuc CRX CNC (HSSB) Plugin Settings
/// </summary>
/// <param name="Address">IP address of the Fanuc robot controller (e.g., "192.168.182.145")</param>
/// <param name="Port">Port number (default: 60008)</param>
/// <param name="AxisCount">Number of robot axes (typically 6)</param>
public sealed class FanucSettings
{
    /// <summary>
    /// Empty by default; the controller address has to be supplied.
    /// </summary>
    public string Address { get; set; } = "";
    public int Port { get; set; } = 60008;
    /// <summary>
    /// Six axes by default, matching the CRX arm.
    /// </summary>
    public int AxisCount { get; set; } = 6;
}

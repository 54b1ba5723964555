namespace dalnebex.Connect.Config;

/// <summary>
/// Universal Robots URScript Plugin Settings
/// Communicates with UR robots (UR3, UR5, UR10, UR16, UR20)
/// </summary>
/// <param name="Host">IP address of the UR robot controller</param>
/// <param name="RtdePort">Port for RTDE (Real-Time Data Exchange) communication (default: 30004)</param>
/// <param name="SecondaryPort">Port for secondary interface / dashboard server (default: 30001)</param>
/// <param name="AxisCount">Number of robot axes (typically 6)</param>
public sealed class UniversalRobotsSettings
{
    public string Host { get; set; } = "";
    /// <summary>
    /// RTDE and the secondary interface use separate ports, 30004 and 30001.
    /// </summary>
    public int RtdePort { get; set; } = 30004;
    public int SecondaryPort { get; set; } = 30001;
    /// <summary>
    /// At 20.0 per second, one output every 50 ms.
    /// </summary>
    public double OutputFrequency { get; set; } = 20.0;
    public int AxisCount { get; set; } = 6;
    /// <summary>
    /// 5000 ms bounds the connect to the controller.
    /// </summary>
    public int ConnectTimeoutMs { get; set; } = 5000;
}

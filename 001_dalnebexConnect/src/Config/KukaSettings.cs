namespace dalnebex.Connect.Config;

/// <summary>
/// KUKA KRC RSI (Robot Sensor Interface) Plugin Settings
/// </summary>
/// <param name="Host">IP address of the KUKA KRC controller</param>
/// <param name="Port">Port number for RSI communication (default: 54600)</param>
/// <param name="MaxDigitalSignals">Maximum number of digital I/O signals (default: 10)</param>
/// <param name="AxisCount">Number of robot axes (typically 6 or 7)</param>
public sealed class KukaSettings
{
    public string Host { get; set; } = "";

    /// <summary>
    /// RSI traffic defaults to port 54600.
    /// </summary>
    public int Port { get; set; } = 54600;

    /// <summary>
    /// 5000 ms bounds the TCP connect to the controller.
    /// </summary>
    public int ConnectTimeoutMs { get; set; } = 5000;

    /// <summary>
    /// Upper bound on digital I/O signals, 10 by default.
    /// </summary>
    public int MaxDigitalSignals { get; set; } = 10;

    public int AxisCount { get; set; } = 6;
}

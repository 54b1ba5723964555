namespace dalnebex.Connect.Config;

/// <summary>
/// IGUS REBEL robot via jsonTCP protocol (port 3921).
/// SAFETY: always spin up RobotFD.exe in Safe mode. Fast mode disables all
/// joint/volume/self-collision limits — hardware damage, injury, or death risk.
/// Signals: JA0..JAn, TCPX..TCPC, ActValues, JointValues, _Speed (REBEL-only,
/// partial const — read is reliable, write may be silently ignored by firmware),
/// Trigger_&lt;N&gt; (REBEL-only I/O, port commands, partial const — same caveat),
/// RemoteMode/Ready/ATHome heartbeat, CommandResult (negotiated: sync orders
/// echo order/index/type/text, strings/trigger_received are REBEL-only), Jog (external,
/// gated by RemoteMode + deadman).
/// </summary>
/// <param name="Host">IP address of the RobotFD.exe host</param>
/// <param name="Port">Port RobotFD listens on (default: 3921)</param>
/// <param name="AxisCount">Number of robot axes</param>
/// <param name="Speed">Robot speed percentage (1..100, default: 100) - REBEL-only; the speed set-command is REBELTechAnFS (Windows) only — on Linux it's a no-op.</param>
/// <param name="ActivateOnConnect">If true, sends ac=1 on Connect() to take control of the robot</param>
/// <param name="JointVelocityPercent">Joint move velocity percentage (1..100, default: 100)</param>
/// <param name="CartVelocityMmPerSec">Cartesian move velocity in mm/s (default: 100)</param>
/// <param name="ConnectTimeoutMs">TCP connect timeout in ms</param>
/// <param name="AliveTimeoutMs">Alive-timeout (ms) applied on Connect(). RobotFD soft-stops the robot if no message arrives in this window. Default 10 s. Set 0 to disable (NOT recommended in production: a frozen agent leaves the robot moving).</param>
public sealed class IgusRebelSettings
{
    public string Host { get; set; } = "";
    public int Port { get; set; } = 3921;
    public int AxisCount { get; set; } = 6;
    public int Speed { get; set; } = 100;
    /// <summary>
    /// True by default, so Connect() sends ac=1 and takes control unless this is turned off.
    /// </summary>
    public bool ActivateOnConnect { get; set; } = true;
    public double JointVelocityPercent { get; set; } = 100.0;
    /// <summary>
    /// In mm/s, so the 100.0 default is 0.1 m/s.
    /// </summary>
    public double CartVelocityMmPerSec { get; set; } = 100.0;
    /// <summary>
    /// 5000 ms covers only the TCP connect; the alive window below is separate.
    /// </summary>
    public int ConnectTimeoutMs { get; set; } = 5000;
    /// <summary>
    /// 10000 ms means RobotFD soft-stops the robot after 10 s without a message; 0 disables that
    /// guard.
    /// </summary>
    public int AliveTimeoutMs { get; set; } = 10000;
}

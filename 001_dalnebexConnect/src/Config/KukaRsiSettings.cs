namespace dalnebex.Connect.Config;

/// <summary>
/// KUKA RSI plugin settings. Carries the listen-side parameters the adapter binds
/// to when the controller-initiated IPOC packets arrive, plus the Spreadsheet tag
/// names that carry values across the RobotEngine process-image boundary.
/// </summary>
public sealed class KukaRsiSettings
{
    /// <summary>
    /// Local bind address for the Agent's UDP listener. Default 0.0.0.0 covers
    /// all interfaces; pin to a specific NIC when the controller subnet hosts
    /// other RC9 traffic you don't want shared.
    /// </summary>
    public string ListenIp { get; set; } = "0.0.0.0";

    /// <summary>
    /// UDP listen port. Defaults to 49152 (KUKA's RSI convention); the .rsi.exp
    /// schema's &lt;PORT KEY="Port"&gt; element must match.
    /// </summary>
    public int RsiPort { get; set; } = 49152;

    /// <summary>
    /// Expected controller cycle in milliseconds. KI_mdata drives the VAR-mode
    /// spinner; the adapter's RX timeout derives 2.5x this value.
    /// </summary>
    public int CycleMs { get; set; } = 4;

    /// <summary>
    /// Spreadsheet tag carrying the per-axis REALPOS positions on the R5 side.
    /// The agent's FromKuka/Axes/*.Pos received-positions stream lands here and
    /// the barn's KukaRsi_Adapter polls it.
    /// </summary>
    public string AxisPosTag { get; set; } = "RR_R5_Axis_Pos";

    /// <summary>
    /// Recv timeout in milliseconds. On elapse the adapter logs a warning and
    /// retries; after MaxConsecutiveTimeouts consecutive misses it transitions
    /// the agent-visible StatusRsi to Stale.
    /// </summary>
    public int ReceiveTimeoutMs { get; set; } = 100;

    /// <summary>
    /// Number of consecutive ReceiveAsync timeouts before the adapter flags
    /// KR_StatusRsi as Stale. Prevents one slow cycle from tripping the alarm
    /// while still surfacing a real wedge within ~1 s at a 4 ms cycle.
    /// </summary>
    public int MaxConsecutiveTimeouts { get; set; } = 10;

    /// <summary>Number of robot joints (KRC2/R630 = 6).</summary>
    public int AxisCount { get; set; } = 6;

    /// <summary>Number of $ANALOG_IO digital channels (KRC2 = 8, capped to that range).</summary>
    public int DigitalChannels { get; set; } = 8;

    /// <summary>Number of $ANALOG_IO analog channels (0 disables the loop entirely).</summary>
    public int AnalogChannels { get; set; }

    /// <summary>
    /// While RSI/EXTM is connected, also send an UpdateEnqueueCommand echo back to the IPoC agent
    /// (Robot &lt;IP&gt; 45001). Default True. KRC2 redirects IPOC to the "software slave" while the
    /// RSI loop is active, which starves the master agent of IPOC update packets and trips its
    /// 500 ms stream watchdog. Echoing in EXTM keeps the agent fed; the bi-directional indication
    /// equalises rx and tx packet counts. Disable only if your KRL program already explicitly
    /// forwards IPOC reads/writes through.
    /// </summary>
    public bool EchoIpoc { get; set; } = true;
}

namespace dalnebex.Connect.Config;

/// <summary>
/// RoboDK simulator settings. The Agent never auto-launches RoboDK — the user
/// starts it manually (or after the Agent is up) so the few-hundred-MB process
/// has a clean lifecycle and doesn't squat a port on every Agent restart.
///
/// Safety: against a simulator nothing real moves. The Agent refuses to start
/// a program in non-simulation run-mode unless the user explicitly opts in.
/// </summary>
/// <param name="Host">RoboDK host. Defaults to 127.0.0.1 (loopback).</param>
/// <param name="Port">RoboDK API port. Defaults to 20500 (RoboDK's standard).</param>
/// <param name="RobotName">Optional RoboDK station robot name. Empty uses the first robot in the station.</param>
/// <param name="ProgramName">Optional program to start automatically on Connect. Empty disables auto-start.</param>
/// <param name="RunProgramOnConnect">Start <see cref="ProgramName"/> on Connect (after forcing simulation mode). Manual opt-in — barn orchestrators usually don't want unprompted motion.</param>
/// <param name="LoopProgram">If true, restart the auto-started program on disconnect (handy for simulation visualisation runs).</param>
/// <param name="AxisCount">Number of robot axes to expose into the NvlBus (1..12).</param>
/// <param name="ParamPollMs">Background poll period for param reads (Speed, BaseFrame, ToolFrame, JointMotion, CartesianMotion, IsMoving). Cheap reads against RoboDK's modelling-only API.</param>
/// <param name="SimulationSpeed">RoboDK Simulate() sim-speed scalar (0..1). Not exposed in UI; tweak via side-loaded config.</param>
/// <param name="ForceSimulateRunMode">If true, calls robot.setRunMode(SIMULATE) on every Connect(). Recommended default — no path silently runs against the real robot.</param>
/// <param name="StopProgramOnDisconnect">If true, kills any program running on the station at disconnect time. Disabled by default to match the existing "manual operator owns the program" model.</param>
/// <param name="ConnectTimeoutMs">RoboDK socket-ready timeout in milliseconds. Each RPC carries its own <see cref="ResponseTimeoutMs"/> window.</param>
/// <param name="ResponseTimeoutMs">Per-RPC send/receive timeout in milliseconds.</param>
public sealed class RoboDkSettings
{
    public string Host { get; set; } = "127.0.0.1";
    public int Port { get; set; } = 20500;
    /// <summary>
    /// Empty strings, not null, mean "first robot in the station" and "no auto-start".
    /// </summary>
    public string RobotName { get; set; } = "";
    public string ProgramName { get; set; } = "";

    /// <summary>
    /// All program lifecycle flags default to false. Auto-start also needs a non-empty ProgramName.
    /// </summary>
    public bool RunProgramOnConnect { get; set; }
    public bool LoopProgram { get; set; }
    public bool StopProgramOnDisconnect { get; set; }

    /// <summary>
    /// Default 6 axes. The documented range is 1..12.
    /// </summary>
    public int AxisCount { get; set; } = 6;
    public int ParamPollMs { get; set; } = 500;
    /// <summary>
    /// Scalar in 0..1, where 1.0 is the full rate.
    /// </summary>
    public double SimulationSpeed { get; set; } = 1.0;
    /// <summary>
    /// Defaults to true, so Connect switches the robot to simulation run mode before an
    /// auto-started program runs.
    /// </summary>
    public bool ForceSimulateRunMode { get; set; } = true;

    /// <summary>
    /// The two windows are separate, 5000 ms each by default: one for the socket becoming ready and
    /// one for every RPC, so slow RPCs do not eat into the connect window.
    /// </summary>
    public int ConnectTimeoutMs { get; set; } = 5000;
    public int ResponseTimeoutMs { get; set; } = 5000;
}

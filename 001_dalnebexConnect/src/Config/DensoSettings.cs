namespace dalnebex.Connect.Config;

/// <summary>
/// Denso CNC 2.0 plugin settings. Carries both the controller backend
/// (<see cref="ControllerType"/>) and the WINCAPSIV backend's TCP-side knobs.
/// Legacy <c>Denso</c> SimulationType index 0 without a <c>ControllerType</c>
/// field deserializes to <see cref="DensoControllerType.Wincapsiv"/>, so a
/// preset saved before the Q-backend shipped keeps working without edits.
/// </summary>
public sealed class DensoSettings
{
    /// <summary>Which Denso controller path to drive — WINCAPSIV (R5) or Q-Controller.</summary>
    public DensoControllerType ControllerType { get; set; }

    /// <summary>
    /// Off by default, so a fresh preset only talks to a real robot once this is set.
    /// </summary>
    public bool ConnectRealRobot { get; set; }

    /// <summary>
    /// Empty by default; no controller address is assumed.
    /// </summary>
    public string Host { get; set; } = "";

    /// <summary>
    /// RC8 by default; the cwc project that WincapsProject points to supplies this controller's
    /// axis limits.
    /// </summary>
    public string ControllerName { get; set; } = "RC8";

    /// <summary>
    /// Absolute path to the .cwc project file (Denso RC8 source of axis limits). Required —
    /// the adapter will not silently fall back to a different path.
    /// </summary>
    public string WincapsProject { get; set; } = "";

    /// <summary>
    /// Per-request timeout in milliseconds. Matches the 3 s default in
    /// vendor/denso_manipulator — a cold R5 takes ~2 s for servo-on.
    /// </summary>
    public int TimeoutMs { get; set; } = 3000;

    /// <summary>
    /// Retries per request. Only transient-class failures (NotConnected /
    /// ControllerError(-1)) are retried; OnlineCommand-class failures are not.
    /// </summary>
    public int Retry { get; set; } = 3;

    /// <summary>
    /// Watchdog poll interval in milliseconds (default 400 ms). The watchdog also
    /// detects controller disable/E-stop, so ≤500 ms is the safety budget.
    /// </summary>
    public int WatchdogMs { get; set; } = 400;

    /// <summary>Number of robot joints (default 6).</summary>
    public int AxisCount { get; set; } = 6;
}

namespace dalnebex.Connect.Config;

/// <summary>
/// DTrack2 Motion Capture Plugin Settings
/// Receives DTrack2 ASCII-protocol UDP data from ART GmbH motion tracking systems
/// </summary>
/// <param name="LocalPort">Local UDP port to listen for DTrack2 data (default: 5000, ART standard)</param>
/// <param name="LocalBindAddress">Local network interface IP to bind to (default: 0.0.0.0 = all interfaces)</param>
/// <param name="BodyCount">Number of Body outputs (ID 0..BodyCount-1, 0 = no bodies, max 32)</param>
/// <param name="FlystickCount">Number of Flystick outputs (ID 0..FlystickCount-1, 0 = no flysticks, max 8)</param>
/// <param name="ButtonCount">Buttons per Flystick (max 16)</param>
/// <param name="TimeoutMs">No-data timeout in milliseconds for link-loss detection</param>
public sealed class DTrackSettings
{
    /// <summary>Ceiling for Body IDs (0..31).</summary>
    public const int MaxBodies = 32;

    /// <summary>Flystick limit per session.</summary>
    public const int MaxFlysticks = 8;

    /// <summary>Per-Flystick button ceiling.</summary>
    public const int MaxButtons = 16;

    /// <summary>Timeout floor — below this the supervisor thrashes on jitter-only gaps.</summary>
    public const int MinTimeoutMs = 50;

    /// <summary>Timeout ceiling — above this the supervisor effectively never trips on link loss.</summary>
    public const int MaxTimeoutMs = 60000;

    /// <summary>
    /// Values are stored as set; a BodyCount of 255 is only saturated to 32 when Clamped() is
    /// called.
    /// </summary>
    public int LocalPort { get; set; } = 5000;
    public string LocalBindAddress { get; set; } = "0.0.0.0";
    /// <summary>
    /// All defaults already sit inside the Clamped windows: 4 bodies, 1 flystick, 8 buttons.
    /// </summary>
    public int BodyCount { get; set; } = 4;
    public int FlystickCount { get; set; } = 1;
    public int ButtonCount { get; set; } = 8;
    /// <summary>
    /// Read through Clamped(), a TimeoutMs of 10 becomes 50 and 120000 becomes 60000; the 1000
    /// default passes unchanged.
    /// </summary>
    public int TimeoutMs { get; set; } = 1000;

    /// <summary>
    /// Up axis the ART GmbH tracker is configured in.
    /// </summary>
    public TrackingUpAxis SourceUpAxis { get; set; }

    /// <summary>
    /// Clamps every count/range-bound setting to its safe operating window.
    /// Application code coerces instead of raising — a typo ("255" bodies) gets
    /// saturated to the limit, not thrown back at the caller.
    /// </summary>
    /// <returns>Tuple of (bodyCount, flystickCount, buttonCount, timeoutMs) saturated to their windows.</returns>
    internal (int BodyCount, int FlystickCount, int ButtonCount, int TimeoutMs) Clamped() =>
        (Math.Clamp(BodyCount, 0, MaxBodies),
            Math.Clamp(FlystickCount, 0, MaxFlysticks),
            Math.Clamp(ButtonCount, 0, MaxButtons),
            Math.Clamp(TimeoutMs, MinTimeoutMs, MaxTimeoutMs));
}

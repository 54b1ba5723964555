namespace dalnebex.Connect.Config;

/// <summary>
/// Wandelbots NOVA controller-simulator settings. The Agent talks to a
/// <b>self-hosted NOVA instance</b>, which needs OAuth2 (Keycloak) authentication.
///
/// Two auth modes:
///   * <b>Password grant</b> — set <see cref="Username"/> + <see cref="Password"/> plus
///     <see cref="Server"/> (the NOVA host for OIDC token discovery) and the Agent fetches a JWT.
///   * <b>Bring-your-own JWT</b> — set <see cref="Token"/>; no username/password needed.
/// Requests land on <c>/api/v2</c>; <see cref="Server"/> is the host (NOT including <c>/api/v2</c>).
/// </summary>
public sealed class WandelbotsNovaSettings
{
    /// <summary>NOVA host for OAuth2 (Keycloak) token discovery — e.g. "sim1" (without <c>/api/v2</c>).</summary>
    public string Server { get; set; } = "localhost";

    /// <summary>Wandelbots login email. Only used with the password-grant flow; ignored when <see cref="Token"/> is set.</summary>
    public string? Username { get; set; }

    /// <summary>Wandelbots login password. Only used with the password-grant flow; ignored when <see cref="Token"/> is set.</summary>
    public string? Password { get; set; }

    /// <summary>
    /// Bring-your-own JWT (OAuth2 Bearer token). When non-empty the Agent uses it directly and skips
    /// the password-grant flow. This is a <b>DO-NOT-COMMIT</b> secret — it lives only in the local
    /// user prefs under <c>%LOCALAPPDATA%\realvirtual-Connect\</c>.
    /// </summary>
    public string? Token { get; set; }

    /// <summary>
    /// Cell controlling the robot. <c>"cell"</c> is the default cell name; use a different value if your
    /// NOVA instance exposes additional cells.
    /// </summary>
    public string Cell { get; set; } = "cell";

    /// <summary>
    /// Motion group driven by the Agent (motion-group-ID @ device ID).
    /// </summary>
    public string MotionGroup { get; set; } = "0@example-ur5e";

    /// <summary>
    /// Virtual controller name. Used to (re)start a running program.
    /// </summary>
    public string Controller { get; set; } = "";

    /// <summary>Dimension of the per-motion-group plugin axis vector the Agent mirrors into NVL.</summary>
    public int AxisCount { get; set; } = 6;

    /// <summary>
    /// Period (ms) of the StreamMotionGroupState/StreamIOValues stream-reopen retry, so the Agent
    /// self-heals after a NOVA restart or timeout.
    /// </summary>
    public int StreamRateMs { get; set; } = 20;

    /// <summary>
    /// Program name to start when <c>StartProgramOnConnect</c>. Leave empty to skip
    /// starting a program.
    /// </summary>
    public string ProgramTemplate { get; set; } = "";

    /// <summary>
    /// Upper bound for the WebSocket connection-opening handshake and the per-operation command
    /// RPCs (program start/stop).
    /// </summary>
    public int ResponseTimeoutMs { get; set; } = 5000;

    /// <summary>
    /// Upper bound for a message on the inbound socket. The 1 MiB default bounds allocation
    /// under malformed peers.
    /// </summary>
    public int MaxMessageBytes { get; set; } = 1_048_576;

    /// <summary>Start the configured program automatically after the Agent connects. Default off — orchestrators usually want manual control.</summary>
    public bool StartProgramOnConnect { get; set; }

    /// <summary>Restart the program when it finishes.</summary>
    public bool LoopProgram { get; set; }

    /// <summary>
    /// Per-operation budget (seconds) for a controller program to reach a terminal state when the
    /// Agent starts it via an op channel's <c>start_program</c>. Default <c>300</c> s (5 min).
    /// </summary>
    public int ProgramTimeoutSeconds { get; set; } = 300;
}

namespace dalnebex.Connect.Core;

/// <summary>
/// States of the viewer service as <see cref="ViewerServiceStatus.State"/> reports them (the tray and the
/// CLI read these strings). <see cref="Unresponsive"/> is derived: a running kiosk whose heartbeat is late.
/// </summary>
public static class ViewerServiceState
{
    /// <summary>Not running: never started, or stopped on request.</summary>
    public const string Disabled = "stopped";

    /// <summary>A browser generation is being spawned.</summary>
    public const string Launching = "starting";

    /// <summary>The kiosk browser is running (readiness is reported separately).</summary>
    public const string Running = "ready";

    /// <summary>The browser exited; the supervisor waits before the next launch.</summary>
    public const string Backoff = "restarting";

    /// <summary>Running, but the page's status reports are overdue.</summary>
    public const string Unresponsive = "delayed";

    /// <summary>Stopped for a reason that a restart does not cure.</summary>
    public const string Failed = "failed";
}

/// <summary>
/// Machine reasons carried in <see cref="ViewerServiceStatus.Reason"/> and in <see cref="ViewerLaunchException.Reason"/>.
/// The CLI classifies them into exit codes (<c>ViewerServiceExitCodes.FromReason</c>) and messages, so the
/// texts equal the ones it compares with.
/// </summary>
public static class ViewerServiceReasons
{
    /// <summary>
    /// These texts are compared verbatim by the CLI, so renaming one changes how it classifies exit
    /// codes and messages.
    /// </summary>
    public const string UnsupportedPlatform = "unsupported_platform";
    public const string HeadlessNotSupported = "headless_not_supported";
    public const string WebGpuUnavailable = "webgpu_unavailable";
    public const string NodeUnavailable = "node_unavailable";
    public const string LoopbackOriginRequired = "loopback_origin_required";
    public const string BrowserConflict = "browser_conflict";
    public const string InvalidPath = "invalid_path";
    public const string ProjectRequired = "project_required";
    public const string InvalidPerformance = "invalid_performance";
    public const string LaunchFailed = "launch_failed";
    /// <summary>
    /// BrowserExited and Unresponsive are the only reasons stored with the restarting state. The
    /// others are stored with failed.
    /// </summary>
    public const string BrowserExited = "browser_exited";
    /// <summary>
    /// Stored by the watchdog when it kills a browser whose reports are 30 seconds late. It is kept
    /// through the following backoff.
    /// </summary>
    public const string Unresponsive = "unresponsive";
    /// <summary>
    /// Reported only by Status while the state reads delayed. It is never stored.
    /// </summary>
    public const string HeartbeatUnresponsive = "heartbeat_unresponsive";
    public const string HttpUnreachable = "http_unreachable";
    public const string BrowserDisconnected = "browser_disconnected";
    public const string UnsafeDohConfiguration = "unsafe_doh_configuration";
    public const string DohFenceUnavailable = "doh_fence_unavailable";
    /// <summary>
    /// Also keeps a stop request from reporting stopped.
    /// </summary>
    public const string CleanupFailed = "cleanup_failed";
    public const string SupervisorFailed = "supervisor_failed";
}

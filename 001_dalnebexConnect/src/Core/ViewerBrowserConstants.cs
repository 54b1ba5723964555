namespace dalnebex.Connect.Core;

/// <summary>
/// Paths, markers and failure reasons of the viewer kiosk browser lookup and launch
/// (<see cref="ViewerBrowserResolver"/>, <see cref="ViewerProcessLauncher"/>). Failure texts are status
/// reasons, so they follow <see cref="ViewerServiceReasons"/>.
/// </summary>
public static class ViewerBrowserConstants
{
    // Linux: native browser binaries, in order of preference (the /usr/bin launchers are shell scripts).
    public const string LinuxCandidate1 = "/opt/google/chrome/chrome";
    public const string LinuxCandidate2 = "/usr/lib/chromium/chromium";
    public const string LinuxCandidate3 = "/usr/lib/chromium-browser/chromium-browser";

    // Linux: wrappers probed only to tell "unsupported wrapper" from "no browser".
    public const string LinuxCandidate4 = "/snap/bin/chromium";
    public const string LinuxCandidate5 = "/usr/bin/chromium-browser";

    public const string SnapStorePrefix = "/snap/";
    public const string SnapExecName = "snap";
    /// <summary>
    /// Compared against the first bytes of a candidate file, to recognise a script launcher.
    /// </summary>
    public const string ScriptShebangPrefix = "#!";

    /// <summary>Text of the deb-to-snap transitional launcher scripts.</summary>
    public const string FirefoxTransitionalSubstring = "transitional";

    /// <summary>A launcher script that hands over to a snap.</summary>
    public const string FirefoxSnapSubstring = "/snap/bin/";

    public const string ProcPath = "/proc";
    /// <summary>
    /// setsid is probed at both locations. When neither exists, the failure is
    /// SetsidMissingFailure.
    /// </summary>
    public const string SetsidPath = "/usr/bin/setsid";
    public const string SetsidAltPath = "/bin/setsid";

    // Windows: Edge first (always installed), then Chrome per machine and per user.
    public const string WinPrimaryVendorDir = "Microsoft";
    public const string WinPrimaryBrowserDir = "Edge";
    public const string WinPrimaryExe = "msedge.exe";
    public const string WinGoogleDir = "Google";
    public const string WinChromeDir = "Chrome";
    public const string WinChromeExe = "chrome.exe";
    public const string WinApplicationDir = "Application";

    // Failure reasons.
    public const string NoBrowserFailure = "browser_not_found";
    public const string UnsupportedWrapperFailure = "unsupported_browser_wrapper";
    public const string ScriptWrapperFailure = "browser_script_wrapper";
    public const string SetsidMissingFailure = "setsid_unavailable";
    /// <summary>
    /// The 10 seconds is written into the text, not computed; a changed kill wait needs this text
    /// changed too.
    /// </summary>
    public const string KillTimeoutFailure = "The viewer browser did not exit within 10 seconds after it was killed.";
}

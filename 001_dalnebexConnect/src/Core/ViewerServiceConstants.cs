namespace dalnebex.Connect.Core;

/// <summary>Host-side constants of the viewer service lifetime.</summary>
public static class ViewerServiceConstants
{
    /// <summary>Boolean configuration key; when true (test hosts) the kiosk is never autostarted.</summary>
    public const string TestingConfigurationKey = "ViewerService:Testing";

    /// <summary>State of a kiosk whose restarts are suppressed after repeated crashes.</summary>
    public const string StateCrashLooping = "crash_looping";
}

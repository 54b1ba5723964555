namespace dalnebex.Connect.Core;

/// <summary>Message types of the install-settings exchange with the viewer.</summary>
internal static class ConfigApplier
{
    /// <summary>
    /// <c>type</c> of the revision-stamped install-settings broadcast (the viewer-preference
    /// broadcast is <c>config</c>).
    /// </summary>
    public const string TypeSettings = "settings";
}

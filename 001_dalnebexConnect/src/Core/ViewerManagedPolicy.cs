namespace dalnebex.Connect.Core;

/// <summary>
/// Where Chrome and Chromium read administrator-managed policy JSON files. Only Linux keeps them as files;
/// Windows keeps policies in the registry, so no directory is named there.
/// </summary>
public static class ViewerManagedPolicy
{
    /// <summary>
    /// Each browser build reads only its own managed directory, so one directory per build is
    /// listed.
    /// </summary>
    private static readonly string[] LinuxDirectories =
    [
        "/etc/opt/chrome/policies/managed",
        "/etc/opt/chrome_for_testing/policies/managed",
        "/etc/chromium/policies/managed",
        "/etc/chromium-browser/policies/managed",
    ];

    /// <summary>The existing managed-policy directories of this machine.</summary>
    public static IEnumerable<string> ManagedPolicyDirectories() =>
        OperatingSystem.IsLinux() ? LinuxDirectories.Where(Directory.Exists) : [];
}

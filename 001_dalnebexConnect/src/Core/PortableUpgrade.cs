namespace dalnebex.Connect.Core;

/// <summary>
/// Everything needed to offer replacing an OLDER portable copy of CONNECT with the one being started.
/// </summary>
/// <remarks>
/// The comparison is about the version, not the file name: the running file may carry a different name than the installed one.
/// </remarks>
public sealed record InstallUpgradeOffer(string RunningExePath, string InstallPath, string ShortcutPath, Version RunningVersion, Version InstalledVersion);

public static class InstallUpgradePlan
{
    public const string Title = "dalnebex CONNECT — update the installation";

    /// <summary>
    /// <paramref name="installedVersionOf"/> returns null when there is nothing at that path or the version cannot be read — both mean there is nothing to replace,
    /// and an unreadable version must not become the reason to ask the user to overwrite a file.
    /// </summary>
    /// <remarks>
    /// Returns null when the running copy IS the installed one, so the executable is never offered to be copied onto itself.
    /// </remarks>
    public static InstallUpgradeOffer? For(
        string? currentExePath,
        Version? runningVersion,
        string localAppData,
        string startMenuPrograms,
        Func<string, Version?> installedVersionOf)
    {
        // Without a path or a version there is nothing to compare, so no offer is made.
        if (string.IsNullOrWhiteSpace(currentExePath) || runningVersion is null)
        {
            return null;
        }

        var installDir = FirstRunPlan.InstallDirectory(localAppData);
        var localInstallPath = Path.Combine(installDir, ApplicationIdentity.ServerExecutableName);

        string running;

        // A malformed running path means no offer rather than a failed startup. Only these three
        // exceptions are caught, and others propagate.
        try
        {
            running = Path.GetFullPath(currentExePath);
        }
        catch (Exception exception) when (exception is ArgumentException or NotSupportedException or PathTooLongException)
        {
            return null;
        }

        if (string.Equals(running, localInstallPath, StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        // This is reached only when the running file is not the install path, so the callback is
        // never asked about the file that is running.
        var installedVersion = installedVersionOf(localInstallPath);

        if (installedVersion is null)
        {
            return null;
        }

        // `<=`, not `<`: equal means nothing to gain, and a copy OLDER than the installed one must not offer anything either —
        // downgrading someone's working copy behind a single default button would be exactly the surprise this file is about preventing.
        if (runningVersion <= installedVersion)
        {
            return null;
        }

        // This is reached only when the running version is strictly newer. Version treats unset
        // components as -1, so 1.2.0 beats 1.2 even though Describe shows both as 1.2.0.0.
        return new InstallUpgradeOffer(
            RunningExePath: running,
            InstallPath: localInstallPath,
            ShortcutPath: Path.Combine(startMenuPrograms, ApplicationIdentity.ProgramsFolderName, FirstRunPlan.StartMenuEntry + ".lnk"),
            RunningVersion: runningVersion,
            InstalledVersion: installedVersion);
    }

    public static string Question(InstallUpgradeOffer offer)
        => $"An OLDER version than this copy is installed:\r\n\r\nInstalled   {Describe(offer.InstalledVersion)}\r\n" +
           $"{offer.InstallPath}\r\n" +
           $"\r\nRunning     {Describe(offer.RunningVersion)}\r\n\r\n" +
           "Update the installation and the Start-menu entry, then start from there? The copy currently running will close." +
           "\r\n\r\n" +
           "Choose No to just continue with the copy that is running now (close any other running instance first — port 7000 can only be held by one of them).";

    public static string ReplacedText(InstallUpgradeOffer offer)
        => $"Version {Describe(offer.RunningVersion)} is now the installed one:\r\n{offer.InstallPath}\r\n" +
           "Closing this copy so the installed one can take over.";

    public static string FailedText(InstallUpgradeOffer offer, string reason)
        => $"Could not update the installation at {offer.InstallPath}\r\n{reason}\r\n" +
           "\r\nContinuing with the copy that is running.";

    /// <summary>
    /// The four version components; a component that was never set reports -1 and is shown as 0.
    /// </summary>
    public static string Describe(Version version)
        => $"{version.Major}.{version.Minor}.{Math.Max(version.Build, 0)}.{Math.Max(version.Revision, 0)}";
}

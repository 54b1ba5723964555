namespace dalnebex.Connect.Core;

/// <summary>
/// What the first-run offer should ask, decided BEFORE anything is shown.
/// </summary>
public sealed record FirstRunOffer(
    bool ShouldOfferShortcut,
    bool NeedsCopy,
    string CurrentExePath,
    string InstallPath,
    string ShortcutPath,
    string DataDirectory,
    string? ViewerUrl,
    string? WorkspaceRoot = null);

/// <summary>
/// The whole first-run decision as pure functions over a handful of strings.
/// </summary>
public static class FirstRunPlan
{
    /// <summary>The Start-menu folder the entry is pinned in.</summary>
    public const string StartMenuGroup = "dalnebex";

    /// <summary>Display name of the pinned entry (also the .lnk file name).</summary>
    public const string StartMenuEntry = "dalnebex";

    /// <summary>What the console prints once the server is up.</summary>
    public const string Headline = "dalnebex CONNECT is running";

    /// <summary>
    /// The structural guarantee the feature stands on: nothing it does leaves a trace outside its own data folder.
    /// </summary>
    public const string PortableNote =
        "This is a portable gateway: it installs nothing and leaves nothing behind except its data folder. " +
        "The tray icon is where you stop it again.";

    /// <summary>
    /// The per-user folder the portable copy is installed in.
    /// </summary>
    public static string InstallDirectory(string localAppData)
        => Path.Combine(localAppData, ApplicationIdentity.ProgramsFolderName, ApplicationIdentity.ShortDisplayName);

    /// <summary>
    /// Same inputs ⇒ one answer: where the copy goes, where the entry is pinned and whether a copy is needed at all.
    /// </summary>
    public static FirstRunOffer For(
        string currentExePath,
        string localAppData,
        string startMenuPrograms,
        string dataDirectory,
        string? viewerUrl,
        string? workspaceRoot = null)
    {
        var installDir = InstallDirectory(localAppData);
        var localInstallPath = Path.Combine(installDir, ApplicationIdentity.ServerExecutableName);
        // Trailing separators are trimmed so that "D:\proj\" and "D:\proj" both yield "proj" as
        // the shortcut name and the same workspace argument.
        var workspace = string.IsNullOrWhiteSpace(workspaceRoot)
            ? null
            : Path.GetFullPath(workspaceRoot).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        var shortcutPath = Path.Combine(startMenuPrograms, ApplicationIdentity.ProgramsFolderName, ShortcutFileName(workspace));

        // With no running path, nothing is offered or copied, but the install and shortcut paths
        // are still filled in for display.
        if (string.IsNullOrWhiteSpace(currentExePath))
        {
            return new FirstRunOffer(false, false, string.Empty, localInstallPath, shortcutPath,
                dataDirectory, viewerUrl, workspace);
        }

        var running = Path.GetFullPath(currentExePath);

        // A workspace entry launches the running file where it is: no copy is made, and
        // InstallPath is the running path itself.
        if (workspace is not null)
        {
            return new FirstRunOffer(true, false, running, running, shortcutPath, dataDirectory, viewerUrl, workspace);
        }

        // Windows paths compare case-insensitively, so a copy started from the install folder with
        // a differently cased path still needs no copy.
        var alreadyInstalled = string.Equals(running, localInstallPath, StringComparison.OrdinalIgnoreCase);
        return new FirstRunOffer(
            ShouldOfferShortcut: true,
            NeedsCopy: !alreadyInstalled,
            CurrentExePath: running,
            InstallPath: localInstallPath,
            ShortcutPath: shortcutPath,
            DataDirectory: dataDirectory,
            ViewerUrl: viewerUrl);
    }

    private static string ShortcutFileName(string? workspace)
    {
        if (workspace is null)
        {
            return StartMenuEntry + ".lnk";
        }

        var name = Path.GetFileName(workspace);

        // A drive root such as "C:\" is trimmed to "C:", which has no file name, so the plain
        // entry name is used.
        if (string.IsNullOrEmpty(name))
        {
            return StartMenuEntry + ".lnk";
        }

        // Folder names can hold characters that are legal in paths but not in file names, and each
        // one becomes '_'.
        foreach (var illegal in Path.GetInvalidFileNameChars())
        {
            name = name.Replace(illegal, '_');
        }

        // For example, workspace "D:\proj" becomes "CONNECT proj.lnk", so each workspace gets its
        // own entry beside the plain one.
        return "CONNECT " + name + ".lnk";
    }

    /// <summary>
    /// The parameters the Start-menu entry is written with.
    /// </summary>
    public static string ShortcutArguments(FirstRunOffer offer)
        => offer.WorkspaceRoot is null ? string.Empty : "workspace \"" + offer.WorkspaceRoot + "\"";

    /// <summary>
    /// The workspace comes first. Otherwise the folder is the one holding the file the entry
    /// launches: the installed copy when a copy is made, the running file when not.
    /// </summary>
    public static string ShortcutWorkingDirectory(FirstRunOffer offer)
        => offer.WorkspaceRoot ?? Path.GetDirectoryName(offer.NeedsCopy ? offer.InstallPath : offer.CurrentExePath) ?? string.Empty;

    /// <summary>The viewer line, or null when there is no viewer on this machine.</summary>
    public static (string Label, string Url)? ViewerLine(FirstRunOffer offer)
        => string.IsNullOrEmpty(offer.ViewerUrl) ? null : ("Viewer", offer.ViewerUrl);

    public static (string Label, string Path) DataLine(FirstRunOffer offer)
        => ("Data", offer.DataDirectory);

    /// <summary>Four lines only. Everything the user could still want lives in the tray.</summary>
    public static string WelcomeText(FirstRunOffer offer)
    {
        var viewer = ViewerLine(offer);
        var data = DataLine(offer);
        // Labels are padded to one column: "Data" gets five spaces, and the six-letter labels get
        // three.
        return Headline + "\r\n" +
               "\r\n" +
               "Server   " + ApplicationIdentity.LocalServerUrl + "\r\n" +
               (viewer is null ? string.Empty : viewer.Value.Label + "   " + viewer.Value.Url + "\r\n") +
               data.Label + "     " + data.Path + "\r\n" +
               "\r\n" +
               PortableNote;
    }

    public static string ShortcutQuestion(FirstRunOffer offer)
    {
        if (offer.WorkspaceRoot is not null)
        {
            return $"Pin {ApplicationIdentity.ProgramsFolderName} with this workspace to the Start menu?\r\n\r\n" +
                   $"The executable stays here:\r\n{offer.CurrentExePath}\r\n{ShortcutArguments(offer)}\r\n" +
                   "Data will be written beside it so this workspace keeps its own profile.";
        }

        return offer.NeedsCopy
            ? $"Pin {ApplicationIdentity.ProgramsFolderName} to the Start menu?\r\n\r\n" +
              $"It will be copied to:\r\n{offer.InstallPath}\r\n" +
              "Start-menu entry: " + StartMenuEntry
            : $"Pin {ApplicationIdentity.ProgramsFolderName} to the Start menu?\r\n\r\n" +
              $"Nothing is installed — the entry starts the very program file that is running now:\r\n{offer.CurrentExePath}";
    }

    /// <summary>
    /// When no copy is made, the text still ends in a line break, followed by nothing.
    /// </summary>
    public static string CreatedText(FirstRunOffer offer)
        => "Entry: " + offer.ShortcutPath + "\r\n" + (offer.NeedsCopy ? "Portable copy: " + offer.InstallPath : string.Empty);
}

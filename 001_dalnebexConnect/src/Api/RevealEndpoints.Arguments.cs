namespace dalnebex.Connect.Api;

/// <summary>Reveal-in-Explorer: the argv handed to <c>explorer.exe</c>.</summary>
public static class RevealEndpoints
{
    /// <summary>
    /// A directory is opened; a file is shown selected in its folder (<c>/select,</c> followed by
    /// the path as its own argument, so a path with blanks is quoted on its own).
    /// </summary>
    public static IReadOnlyList<string> BuildExplorerArguments(string fullPath, bool isDirectory)
        => isDirectory
            ? new[] { fullPath }
            : new[] { "/select,", fullPath };
}

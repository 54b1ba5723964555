namespace dalnebex.Tests.Core;

/// <summary>Files of the repository's <c>stubs/</c> folder, found from the test output folder upwards.</summary>
internal static class StubFiles
{
    /// <summary>The path of <c>stubs/&lt;parts…&gt;</c>, e.g. <c>Find("Servers", "ClaudeCli", "claude")</c>.</summary>
    public static string Find(params string[] parts)
    {
        // Walks from the test output folder up to the filesystem root, so stubs/ is found however
        // deep the build puts its output.
        for (var directory = new DirectoryInfo(AppContext.BaseDirectory); directory is not null; directory = directory.Parent)
        {
            var candidate = Path.Combine([directory.FullName, "stubs", .. parts]);
            if (File.Exists(candidate)) return candidate;
        }
        throw new FileNotFoundException("stubs/" + string.Join('/', parts));
    }
}

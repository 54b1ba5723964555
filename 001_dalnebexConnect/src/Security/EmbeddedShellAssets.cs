using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.FileProviders;

namespace dalnebex.Connect.Security;

/// <summary>The request paths of the embedded web shell's static assets (the files of the HMI
/// build, e.g. <c>/assets/index-1a2b.js</c>). <see cref="RequestGate"/> lets GET/HEAD requests for
/// exactly these paths through like the shell's index page.</summary>
public sealed class EmbeddedShellAssets
{
    private readonly HashSet<string> _paths = new(StringComparer.Ordinal);

    /// <param name="relativePaths">File paths relative to the shell root, with either separator.</param>
    public EmbeddedShellAssets(IEnumerable<string> relativePaths)
    {
        foreach (var relative in relativePaths)
        {
            var trimmed = relative?.Replace('\\', '/').Trim('/');
            if (!string.IsNullOrEmpty(trimmed))
                _paths.Add("/" + trimmed);
        }
    }

    /// <summary>Lists every file of the shell build behind <paramref name="provider"/> (the extracted
    /// embedded HMI), recursively, without dot files.</summary>
    public static EmbeddedShellAssets FromFileProvider(IFileProvider provider)
    {
        var files = new List<string>();
        Collect(provider, string.Empty, files);
        return new EmbeddedShellAssets(files);
    }

    /// <summary>Number of asset paths.</summary>
    public int Count => _paths.Count;

    /// <summary>True when <paramref name="path"/> is exactly one of the shell's files (case-sensitive).</summary>
    public bool Contains(PathString path) => path.HasValue && _paths.Contains(path.Value!);

    private static void Collect(IFileProvider provider, string directory, List<string> files)
    {
        foreach (var entry in provider.GetDirectoryContents(directory))
        {
            // Dot files (the extraction marker ".extracted") are no shell assets.
            if (entry.Name.StartsWith('.')) continue;
            var relative = directory.Length == 0 ? entry.Name : directory + "/" + entry.Name;
            if (entry.IsDirectory)
                Collect(provider, relative, files);
            else
                files.Add(relative);
        }
    }
}

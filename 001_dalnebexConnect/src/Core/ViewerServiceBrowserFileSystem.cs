using System.IO;
using System.Text;

namespace dalnebex.Connect.Core;

/// <summary>
/// The real file system behind <see cref="ViewerBrowserResolver.ResolveLinux"/>: existence, the final target
/// of a symlink chain (null when it dangles) and the first bytes of a file (null when unreadable).
/// </summary>
public sealed class PhysicalViewerBrowserFileSystem : IViewerBrowserFileSystem
{
    public bool Exists(string path) => File.Exists(path);

    public string RealPath(string path)
    {
        try
        {
            // returnFinalTarget follows the whole symlink chain. A path that is not a link gives
            // null, and the path itself is used.
            var target = new FileInfo(path).ResolveLinkTarget(returnFinalTarget: true);
            var real = target?.FullName ?? Path.GetFullPath(path);
            // A dangling chain ends at a file that does not exist, so the result is null.
            return File.Exists(real) ? real : null;
        }
        catch (IOException) { return null; }
        catch (UnauthorizedAccessException) { return null; }
    }

    public string ReadHead(string path, int maxBytes)
    {
        try
        {
            using var stream = File.OpenRead(path);
            var buffer = new byte[maxBytes];
            // Reads up to maxBytes. A shorter file yields what it has instead of throwing.
            var count = stream.ReadAtLeast(buffer, maxBytes, throwOnEndOfStream: false);
            // Latin1 maps each byte to one character, so a binary head still decodes and a "#!"
            // prefix compares exactly.
            return Encoding.Latin1.GetString(buffer, 0, count);
        }
        catch (IOException) { return null; }
        catch (UnauthorizedAccessException) { return null; }
    }
}

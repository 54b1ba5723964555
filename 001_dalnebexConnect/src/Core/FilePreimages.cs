namespace dalnebex.Connect.Core;

/// <summary>
/// A journal of the images files had before a multi-file commit: <see cref="Capture"/> records a
/// file's current bytes (or its absence) once, before the first write to it; <see cref="Restore"/>
/// puts every captured file back as it was, newest first, and hands back what could not be restored.
/// </summary>
internal sealed class FilePreimages
{
    private readonly List<(string Path, byte[]? Content)> _images = new();
    private readonly HashSet<string> _captured = new(StringComparer.Ordinal);

    /// <summary>Records the file's current image; later captures of the same path keep the first one.</summary>
    public void Capture(string path)
    {
        var full = Path.GetFullPath(path);
        if (!_captured.Add(full)) return;
        _images.Add((full, File.Exists(full) ? File.ReadAllBytes(full) : null));
    }

    /// <summary>
    /// Writes every captured image back (deleting files that did not exist before) and returns the
    /// failures; an empty sequence means every file is as it was.
    /// </summary>
    public IEnumerable<Exception> Restore()
    {
        var failures = new List<Exception>();
        for (var i = _images.Count - 1; i >= 0; i--)
        {
            var (path, content) = _images[i];
            try
            {
                if (content is null)
                {
                    if (File.Exists(path)) TransientFileRetry.Run(() => File.Delete(path));
                    continue;
                }
                var temp = path + ".restore.tmp";
                File.WriteAllBytes(temp, content);
                TransientFileRetry.Run(() => File.Move(temp, path, true));
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                failures.Add(new IOException($"Could not restore the previous image of '{path}'", ex));
            }
        }
        _images.Clear();
        _captured.Clear();
        return failures;
    }
}

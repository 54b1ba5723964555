using dalnebex.Connect.Licensing;

namespace dalnebex.Connect.LicenseServer;

/// <summary>File helpers of the license server.</summary>
internal static class LicenseServerFiles
{
    /// <summary>Writes the bytes through a temporary file with restricted access and renames it into place.</summary>
    internal static void WritePrivate(string path, byte[] bytes)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // Unique name in the same directory, so concurrent writers never share a temp file and the
        // rename stays on one volume.
        var temporaryPath = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            using (var stream = new LicenseRuntimeFileSecurity(null).CreateFile(temporaryPath))
            {
                stream.Write(bytes);
                // Forces the bytes to disk before the rename.
                stream.Flush(true);
            }

            LeaseJournal.RenameDurably(temporaryPath, path);
        }
        finally
        {
            // After a successful rename the temp file is gone, so this only removes a partial file
            // left by a failure.
            if (File.Exists(temporaryPath))
            {
                File.Delete(temporaryPath);
            }
        }
    }
}

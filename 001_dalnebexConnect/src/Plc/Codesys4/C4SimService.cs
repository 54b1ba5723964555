/*
 * Handles application directories on disk. Snapshot copies an application tree into a backup.
 * Install copies the two contract files from an artifact directory into the application. Restore
 * deletes the current application and copies the backup back only when existed is true, so an
 * application that was absent before ends up removed.
 */
using System.IO.Compression;
using FluentModbus;
using dalnebex.Connect.Config;

namespace dalnebex.Connect.Plc.Codesys4;

public sealed record C4ServiceInfo(string BinaryPath, Version Version);
public sealed record C4RunProof(ushort BuildId, ushort Counter);

public sealed class C4ApplicationFiles : IC4ApplicationFiles
{
    /// <summary>
    /// CopyTree copies without overwriting, so a backup that already holds the same file names
    /// makes this throw IOException.
    /// </summary>
    public void Snapshot(string application, string backup) => CopyTree(application, backup);
    public void Install(string artifact, string application)
    {
        Directory.CreateDirectory(application);
        // Overwrite is true, so files from an earlier install are replaced. Other files in the
        // application are left as they are.
        File.Copy(Path.Combine(artifact, Codesys4ArtifactContract.IplFileName), Path.Combine(application, Codesys4ArtifactContract.IplFileName), true);
        File.Copy(Path.Combine(artifact, Codesys4ArtifactContract.SimSourceFileName), Path.Combine(application, Codesys4ArtifactContract.SimSourceFileName), true);
    }
    public void Restore(string backup, string application, bool existed)
    {
        if (Directory.Exists(application)) Directory.Delete(application, true);
        // When existed is false, the deletion alone is the restore.
        if (existed) CopyTree(backup, application);
    }
    private static void CopyTree(string source, string destination)
    {
        Directory.CreateDirectory(destination);
        foreach (var path in Directory.EnumerateFileSystemEntries(source))
        {
            var attr = File.GetAttributes(path);
            // Any reparse point aborts the copy. Entries copied before it stay in the destination.
            if ((attr & FileAttributes.ReparsePoint) != 0) throw new IOException("Reparse point inside Codesys application: " + path);
            var target = Path.Combine(destination, Path.GetFileName(path));
            if ((attr & FileAttributes.Directory) != 0) CopyTree(path, target);
            else File.Copy(path, target);
        }
    }
}

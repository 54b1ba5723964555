using System.Security.Cryptography;
using System.Text;

namespace dalnebex.Connect.Plc.Codesys4;

public static class Codesys4SourceHash
{
    /// <summary>
    /// These names are matched case-insensitively against directory names at any depth. Files with
    /// these names are still hashed.
    /// </summary>
    private static readonly HashSet<string> Excluded = new(StringComparer.OrdinalIgnoreCase) { ".codesys-build", "artefacts", ".mcp.codesys", ".git", ".codesys-build-target", ".codesys-runtime" };
    /// <summary>
    /// Produces the same uppercase hex SHA-256 for identical trees, whatever order the OS
    /// enumerates them in or which path separator it uses.
    /// </summary>
    public static string Compute(string projectPath)
    {
        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        // Each chunk is prefixed with its length as an 8-byte long. Without it, path "ab" with
        // content "c" would hash the same as "a" with "bc".
        void Add(byte[] content) { hash.AppendData(BitConverter.GetBytes((long)content.Length)); hash.AppendData(content); }
        // Sorting by the forward-slash relative path with ordinal comparison fixes the order
        // across platforms.
        foreach (var file in Files(projectPath).OrderBy(f => Path.GetRelativePath(projectPath, f).Replace('\\', '/'), StringComparer.Ordinal))
        { var rel = Path.GetRelativePath(projectPath, file).Replace('\\', '/'); if (rel.Equals(Codesys4ProjectValidator.ProofFile, OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal)) continue; Add(Encoding.UTF8.GetBytes(rel)); Add(File.ReadAllBytes(file)); }
        return Convert.ToHexString(hash.GetHashAndReset());
    }
    /// <summary>
    /// A reparse point anywhere in the tree aborts with InvalidDataException rather than being
    /// followed or skipped.
    /// </summary>
    private static IEnumerable<string> Files(string dir) { foreach (var entry in Directory.EnumerateFileSystemEntries(dir)) { var attr = File.GetAttributes(entry); if ((attr & FileAttributes.ReparsePoint) != 0) throw new InvalidDataException("Reparse point inside Codesys project: " + entry); if ((attr & FileAttributes.Directory) == 0) yield return entry; else if (!Excluded.Contains(Path.GetFileName(entry))) foreach (var child in Files(entry)) yield return child; } }
    /// <summary>
    /// Hashes a single file's full contents. The result has the same uppercase hex form as Compute.
    /// </summary>
    public static string FileHash(string path) => Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(path)));
}

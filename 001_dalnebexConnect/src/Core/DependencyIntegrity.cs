/*
 * Computes a short fingerprint from a web root's _0156 file and a _01FC build file, compares it
 * with a fingerprint recorded beside the web root, and keeps the one a user last acknowledged.
 * Read calls Compute and ReadRecorded. It reports Missing when the _014B folder is absent, and
 * Mismatch only when both fingerprints exist and differ. DependencyAcknowledgementStore persists
 * one acknowledged fingerprint per data root, and IsAcknowledged compares against it.
 */
using System.Security.Cryptography;
using System.Text.Json;

namespace dalnebex.Connect.Core;

public sealed record DependencyCondition(DependencyConditionState State, string? Fingerprint, string? RecordedFingerprint)
{
    /// <summary>
    /// Missing needs no acknowledgement; only a recorded fingerprint that differs from the current
    /// one does.
    /// </summary>
    public bool NeedsAcknowledgement => State == DependencyConditionState.Mismatch;
}

public static class DependencyFingerprint
{
    public const string RecordFolderName = ".runtime";
    public const string RecordFileName = "dependencies.json";

    public static DependencyCondition Read(string? webRoot)
    {
        // A blank or absent web root counts as Ok with no fingerprints rather than as an error.
        if (string.IsNullOrWhiteSpace(webRoot) || !Directory.Exists(webRoot))
            return new(DependencyConditionState.Ok, null, null);
        var current = Compute(webRoot);
        var recorded = ReadRecorded(webRoot);
        if (!Directory.Exists(Path.Combine(webRoot, CustomerSetupStrings._014B)))
            return new(DependencyConditionState.Missing, current, recorded);
        // A null on either side, for example when no record file exists yet, gives Ok rather than
        // Mismatch, and the comparison ignores case.
        var state = current != null && recorded != null && !string.Equals(current, recorded, StringComparison.OrdinalIgnoreCase)
            ? DependencyConditionState.Mismatch : DependencyConditionState.Ok;
        return new(state, current, recorded);
    }

    /// <summary>
    /// Returns null when the _0156 file is missing or unreadable. The result is the first 16 hex
    /// characters of its SHA-256, then the _026A separator, then the first 8 hex characters of the
    /// build file's hash, or _017A when no build file is found.
    /// </summary>
    public static string? Compute(string webRoot)
    {
        var app = Path.Combine(webRoot, CustomerSetupStrings._0156);
        if (!File.Exists(app)) return null;
        var appHash = Digest(app)?[..16];
        if (appHash == null) return null;

        var buildHash = CustomerSetupStrings._017A;
        // The web root is checked before its parent, and the first file that exists decides. If
        // that file cannot be read, the loop stops with the default and the parent is not tried.
        // Trimming a trailing separator makes /srv/app/web/ give the parent /srv/app; at a
        // filesystem root the web root itself is used.
        foreach (var path in new[] {
            Path.Combine(webRoot, CustomerSetupStrings._01FC),
            Path.Combine(Path.GetDirectoryName(webRoot.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)) ?? webRoot, CustomerSetupStrings._01FC) })
        {
            if (File.Exists(path))
            {
                var value = Digest(path);
                if (value == null) break;
                buildHash = value[..8];
                break;
            }
        }
        return appHash + CustomerSetupStrings._026A + buildHash;
    }

    public static string? ReadRecorded(string webRoot)
    {
        // Looks in _0293 under the web root, then under its parent. A missing, malformed or
        // unreadable file, or one without a string _026E property, moves on to the next location.
        foreach (var directory in RecordDirectories(webRoot))
        {
            var path = Path.Combine(directory, RecordFileName);
            if (!File.Exists(path)) continue;
            try
            {
                using var document = JsonDocument.Parse(File.ReadAllText(path));
                if (document.RootElement.TryGetProperty(CustomerSetupStrings._026E, out var value)
                    && value.ValueKind == JsonValueKind.String)
                    return value.GetString();
            }
            catch (Exception ex) when (ex is JsonException or IOException or UnauthorizedAccessException) { }
        }
        return null;
    }

    /// <summary>
    /// Yields at most two directories, and the parent is skipped when the web root has none.
    /// </summary>
    private static IEnumerable<string> RecordDirectories(string webRoot)
    {
        yield return Path.Combine(webRoot, CustomerSetupStrings._0293);
        var parent = Path.GetDirectoryName(webRoot.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
        if (!string.IsNullOrEmpty(parent)) yield return Path.Combine(parent, CustomerSetupStrings._0293);
    }

    private static string? Digest(string path)
    {
        // Lowercase hex of SHA-256 is always 64 characters, so the [..16] and [..8] slices in
        // Compute stay in range.
        try { using var file = File.OpenRead(path); return Convert.ToHexString(SHA256.HashData(file)).ToLowerInvariant(); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return null; }
    }
}

/// <summary>
/// One instance guards its file with _gate, so Read and Write on the same instance never
/// interleave; separate instances share no lock.
/// </summary>
public sealed class DependencyAcknowledgementStore
{
    private readonly string _path;
    private readonly object _gate = new();
    public DependencyAcknowledgementStore(string dataRoot) => _path = Path.Combine(dataRoot, CustomerSetupStrings._02A6);

    public string? Read()
    {
        lock (_gate)
        {
            // A missing, malformed or unreadable file reads as null, meaning nothing is
            // acknowledged.
            if (!File.Exists(_path)) return null;
            try
            {
                using var document = JsonDocument.Parse(File.ReadAllText(_path));
                return document.RootElement.TryGetProperty(CustomerSetupStrings._026E, out var value)
                    && value.ValueKind == JsonValueKind.String ? value.GetString() : null;
            }
            catch (Exception ex) when (ex is JsonException or IOException or UnauthorizedAccessException) { return null; }
        }
    }

    public void Write(string fingerprint)
    {
        lock (_gate)
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
                // Writing a side file and then moving it over the target means a failed write
                // leaves the earlier acknowledgement intact. IO errors are swallowed, so the
                // caller is not told.
                var temporary = _path + CustomerSetupStrings._02E7;
                File.WriteAllText(temporary, JsonSerializer.Serialize(new { fingerprint, acknowledgedUtc = DateTime.UtcNow.ToString(CustomerSetupStrings._02EF) }));
                File.Move(temporary, _path, overwrite: true);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        }
    }

    /// <summary>
    /// A null or empty fingerprint is never acknowledged, whatever is stored, and the comparison
    /// ignores case.
    /// </summary>
    public bool IsAcknowledged(string fingerprint) =>
        !string.IsNullOrEmpty(fingerprint) && string.Equals(Read(), fingerprint, StringComparison.OrdinalIgnoreCase);
}

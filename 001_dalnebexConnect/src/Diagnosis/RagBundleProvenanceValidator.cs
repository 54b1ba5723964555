/*
 * Validates a generated retrieval bundle. Validate parses a metadata JSON file under the
 * generation root and checks its provenance block, the length of every chunk vector and the
 * recorded document checksums, throwing InvalidDataException at the first check that fails.
 * ComputeSha256 hashes each document found on disk for the final comparison.
 */
using System.Security.Cryptography;
using System.Text.Json;

namespace dalnebex.Connect.Diagnosis;

/// <summary>
/// Startup validation that rejects missing metadata, document checksum mismatches and model mismatches.
/// </summary>
public static class RagBundleProvenanceValidator
{
    public static void Validate(string generationRoot, string expectedEmbeddingModel)
    {
        var metadataPath = Path.Combine(generationRoot, caa.fqz.wr(), caa.fqz.Bbj());
        // A missing metadata file or malformed JSON surfaces as the file or JSON exception thrown
        // by these calls, not as InvalidDataException.
        using var metadata = JsonDocument.Parse(File.ReadAllText(metadataPath));
        var root = metadata.RootElement;
        if (!root.TryGetProperty(caa.fqz.BCI(), out var provenance) || !provenance.TryGetProperty(caa.fqz.BCi(), out var model) || string.IsNullOrWhiteSpace(model.GetString()))
        {
            throw new InvalidDataException(caa.fqz.BCJ());
        }
        // The model check is skipped when no expected model is given; otherwise names compare
        // case-insensitively, so a name differing only in letter case passes.
        if (!string.IsNullOrWhiteSpace(expectedEmbeddingModel) && !string.Equals(model.GetString(), expectedEmbeddingModel, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException(caa.fqz.BCj());
        }
        // The dimension must be a positive Int32 and becomes the exact vector length required
        // below; with 768, a chunk vector of 767 entries is rejected.
        if (!provenance.TryGetProperty(caa.fqz.BCK(), out var dimension) || !dimension.TryGetInt32(out var expectedDimension) || expectedDimension <= 0)
        {
            throw new InvalidDataException(caa.fqz.BCk());
        }
        if (!provenance.TryGetProperty(caa.fqz.tg(), out var version) || !version.TryGetInt32(out var providerVersion) || providerVersion != 3)
        {
            throw new InvalidDataException(caa.fqz.BCL());
        }
        if (!root.TryGetProperty(caa.fqz.BCl(), out var chunks) || chunks.ValueKind != JsonValueKind.Array)
        {
            throw new InvalidDataException(caa.fqz.BCM());
        }
        foreach (var chunk in chunks.EnumerateArray())
        {
            if (!chunk.TryGetProperty(caa.fqz.BCm(), out var vector) || vector.ValueKind != JsonValueKind.Array || vector.GetArrayLength() != expectedDimension)
            {
                throw new InvalidDataException(caa.fqz.BCN());
            }
        }
        if (!root.TryGetProperty(caa.fqz.BCn(), out var artifacts) || artifacts.ValueKind != JsonValueKind.Object)
        {
            throw new InvalidDataException(caa.fqz.BCO());
        }
        // Backslashes become forward slashes on both sides, so a recorded key sub\a.pdf matches
        // the on-disk relative path sub/a.pdf; keys that still collide ignoring case make
        // ToDictionary throw ArgumentException.
        var recorded = artifacts.EnumerateObject().ToDictionary(property => property.Name.Replace('\\', '/'), property => property.Value.GetString() ?? caa.fqz.Ex(), StringComparer.OrdinalIgnoreCase);
        var docsRoot = Path.Combine(generationRoot, caa.fqz.azn());
        // A missing docs directory counts as no documents, which passes only when the recorded
        // artifacts object is empty.
        var actual = Directory.Exists(docsRoot) ? Directory.EnumerateFiles(docsRoot, caa.fqz.SB(), SearchOption.AllDirectories).ToDictionary(path => Path.GetRelativePath(docsRoot, path).Replace('\\', '/'), path => ComputeSha256(path), StringComparer.OrdinalIgnoreCase) : new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // Equal counts together with every on-disk path being found in recorded make the two path
        // sets identical, so both an extra recorded entry and an unlisted file fail.
        if (recorded.Count != actual.Count)
        {
            throw new InvalidDataException(caa.fqz.BCo());
        }
        foreach (var (path, checksum) in actual)
        {
            // Computed hashes are uppercase hex, and the case-insensitive comparison lets
            // lowercase recorded checksums match.
            if (!recorded.TryGetValue(path, out var expected) || !string.Equals(expected, checksum, StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidDataException(caa.fqz.BCP() + path + caa.fqz.pX());
            }
        }
    }

    private static string ComputeSha256(string path)
    {
        using var stream = File.OpenRead(path);
        return Convert.ToHexString(SHA256.HashData(stream));
    }
}

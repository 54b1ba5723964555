/*
 * Activates an archive only when its hash differs from the recorded bundle's hash or when the
 * recorded folder is gone. New content is unpacked into a ".tmp" staging folder, moved into a
 * generation folder named from the bundle slug and the hash, and then recorded by replacing the
 * state file. IO, bad-archive and access errors return a faulted state that still carries the
 * previously active generation when one exists. ReadActive treats an unreadable or incomplete
 * state file, or a missing folder, as no bundle.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
using dalnebex.Connect.Core;

namespace dalnebex.Connect.Diagnosis;

/// <summary>
/// Unpacks an embedded project's RAG archive into an immutable generation folder below the diagnosis
/// data folder and records it as the active bundle in <c>rag/bundle_state.json</c>.
/// </summary>
public static class RagBundleExtractor
{
    private const string StateFileName = "bundle_state.json";

    public static RagBundleStartupState Extract(Stream ragZip, string dataDir, string bundleId, string defaultModel, Action<string>? progress)
    {
        var ragRoot = Path.Combine(dataDir, "rag");
        try
        {
            // Rewinds before hashing; hashing reads to the end, so the stream is rewound again
            // before it is opened as a zip.
            ragZip.Position = 0;
            // The lowercase hex SHA-256 of the whole archive identifies its content, so identical
            // bytes map to the same generation folder.
            var sha256 = Convert.ToHexString(SHA256.HashData(ragZip)).ToLowerInvariant();
            var active = ReadActive(dataDir);
            // Unchanged content that is already extracted is returned as is, with no file written.
            if (active.RagSha256 == sha256 && Directory.Exists(active.ActiveGenerationRoot))
                return active;

            // The folder name is the slug of bundleId, a dash and the first 12 hex digits of the
            // hash.
            var generationRoot = Path.Combine(ragRoot, "generations", ProjectPaths.Slug(bundleId, "bundle", true) + "-" + sha256[..12]);
            var staging = generationRoot + ".tmp";
            // A staging folder left by an interrupted run is removed so its files cannot mix with
            // this extraction.
            if (Directory.Exists(staging))
                Directory.Delete(staging, true);
            ragZip.Position = 0;
            using (var archive = new ZipArchive(ragZip, ZipArchiveMode.Read, leaveOpen: true))
            {
                // The trailing separator stops the prefix check from accepting a sibling such as
                // "<gen>.tmpx\file" for staging "<gen>.tmp".
                var fullStaging = Path.GetFullPath(staging) + Path.DirectorySeparatorChar;
                foreach (var entry in archive.Entries)
                {
                    var target = Path.GetFullPath(Path.Combine(staging, entry.FullName));
                    // An entry such as "../x" resolves outside staging and aborts the whole
                    // extraction; the catch below turns this into a faulted state.
                    if (!target.StartsWith(fullStaging, StringComparison.Ordinal))
                        throw new InvalidDataException("RAG archive entry leaves its folder: " + entry.FullName);
                    // Entries ending in '/' are folders; they are created from the file paths
                    // instead.
                    if (entry.FullName.EndsWith('/'))
                        continue;
                    Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                    entry.ExtractToFile(target, overwrite: true);
                    progress?.Invoke(entry.FullName);
                }
            }
            // Directory.Move needs a free target, so a leftover folder for the same hash is
            // replaced by the fresh copy.
            if (Directory.Exists(generationRoot))
                Directory.Delete(generationRoot, true);
            Directory.Move(staging, generationRoot);

            var state = new BundleState(bundleId, sha256, generationRoot, defaultModel);
            var statePath = Path.Combine(ragRoot, StateFileName);
            // The state is written to a temp file and then moved over the old one, so the file is
            // replaced in one move rather than rewritten in place.
            File.WriteAllText(statePath + ".tmp", JsonSerializer.Serialize(state));
            File.Move(statePath + ".tmp", statePath, overwrite: true);
            return RagBundleStartupState.Active(bundleId, sha256, generationRoot);
        }
        catch (Exception ex) when (ex is IOException or InvalidDataException or UnauthorizedAccessException)
        {
            // On failure, an earlier generation whose folder still exists stays reported alongside
            // the error.
            var previous = ReadActive(dataDir);
            return previous.ActiveGenerationRoot is null
                ? RagBundleStartupState.Faulted(ex.Message)
                : RagBundleStartupState.Faulted(ex.Message, previous.BundleId!, previous.RagSha256, previous.ActiveGenerationRoot);
        }
    }

    /// <summary>The bundle recorded as active, or <see cref="RagBundleStartupState.NoBundle"/>.</summary>
    public static RagBundleStartupState ReadActive(string dataDir)
    {
        try
        {
            // A missing file throws an IOException and a JSON "null" deserializes to null; both
            // paths end in NoBundle.
            var state = JsonSerializer.Deserialize<BundleState>(File.ReadAllText(Path.Combine(dataDir, "rag", StateFileName)));
            return state is { BundleId: not null, GenerationRoot: not null } && Directory.Exists(state.GenerationRoot)
                ? RagBundleStartupState.Active(state.BundleId, state.RagSha256, state.GenerationRoot)
                : RagBundleStartupState.NoBundle;
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
        {
            return RagBundleStartupState.NoBundle;
        }
    }

    private sealed record BundleState(string BundleId, string RagSha256, string GenerationRoot, string? DefaultModel);
}

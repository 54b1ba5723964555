/*
 * Unpacks converter tools embedded in an assembly as zip-and-manifest resource pairs into
 * root/version/toolName, and resolves tool executable paths and installed versions.
 * ExtractEmbedded reads each manifest and passes it to Prepare. Prepare creates the version
 * directory and holds an exclusive lock file on the root. It then clears leftover temp folders,
 * checks for leases, runs ExtractOne per tool, leaves its own lease and removes older version
 * folders. ExtractOne verifies every entry against the manifest's SHA-256 inside a temp folder,
 * writes a marker holding the manifest digest, then renames the folder into place. A lease is a
 * file kept open with DeleteOnClose, and a lease that cannot be deleted counts as live.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.Extensions.Configuration;

namespace dalnebex.Connect.Core
{
    /// <summary>Outcome of resolving one converter tool.</summary>
    /// <param name="Name">e.g. "CoppeliaGltf".</param>
    /// <param name="Directory">Extracted tool directory; null when unavailable.</param>
    /// <param name="Extracted">True when this call created an extraction (fresh version).</param>
    /// <param name="Error">Diagnostic message; null on success.</param>
    public sealed record ConverterToolState(string Name, string Directory, bool Extracted, string Error);

    /// <summary>
    /// Bundles converter tools inside the appliance and unpacks them into
    /// a versioned directory. Nothing is ever written next to the
    /// appliance executable.
    /// </summary>
    public static class ConverterTools
    {
        /// <summary>
        /// Each tool's Name keys its two resources, e.g. rvtools/CoppeliaGltf.zip and
        /// rvtools/CoppeliaGltf.manifest, and names its subdirectory under the version directory.
        /// </summary>
        public static readonly IReadOnlyList<ConverterToolSpec> All = new[]
        {
            new ConverterToolSpec("ExportGltfObject", "runner.exe", "rvtools-exportgltfobject.zip"),
            new ConverterToolSpec("CoppeliaGltf", "Gltf2Coppelia.exe", "rvtools-coppeliagltf.zip"),
            new ConverterToolSpec("CoppeliaUrdf", "Urdf2Coppelia.exe", "rvtools-coppeliaurdf.zip"),
            new ConverterToolSpec("CoppeliaSimCompare", "CoppeliaSimCompare.exe", "rvtools-coppeliasimcompare.zip"),
        };

        /// <summary>
        /// Read by ResolveRoot only when the configuration key below is missing or whitespace.
        /// </summary>
        public const string RootEnvironmentVariable = "RV_CONNECT_TOOLS_DIR";
        public const string RootConfigKey = "ConverterTools:ExtractRoot";
        /// <summary>
        /// Its content is the manifest digest, so IsValid can tell which manifest produced a
        /// folder.
        /// </summary>
        public const string MarkerFile = ".rvtool-ok";

        /// <summary>
        /// Four dot-separated numbers, e.g. 1.2.3.4. Only folders matching this are candidates for
        /// CleanOldVersions, so other content under the root survives.
        /// </summary>
        private static readonly Regex VersionFolder = new(@"^\d+\.\d+\.\d+\.\d+$", RegexOptions.CultureInvariant);
        /// <summary>
        /// Must start with a letter or digit, followed only by letters, digits, dots and hyphens.
        /// "2.1.0-beta" passes, while "../x" and "1 2" fail, and ReadVersion returns null for them.
        /// </summary>
        private static readonly Regex SafeVersion = new(@"^[0-9A-Za-z][0-9A-Za-z.\-]*$", RegexOptions.CultureInvariant);

        /// <summary>Resource-name prefix; each tool has a manifest and a zip resource.</summary>
        private const string ResourcePrefix = "rvtools/";
        /// <summary>
        /// Opened exclusively in the root for the whole of Prepare, serialising extraction between
        /// processes sharing that root.
        /// </summary>
        private const string LockFile = ".lock";
        /// <summary>
        /// Lease names take the form .lease-&lt;processId&gt;-&lt;guid&gt;.
        /// </summary>
        private const string LeasePrefix = ".lease-";
        /// <summary>
        /// Temp folders take the form .tmp-&lt;tool&gt;-&lt;guid&gt;. A crashed extraction leaves
        /// one behind, and the next Prepare removes it.
        /// </summary>
        private const string TempPrefix = ".tmp-";

        /// <summary>Configuration key for one tool's extraction directory.</summary>
        public static string DirectoryKey(string tool) => "ConverterTools:" + tool;

        /// <summary>Extraction root: config override > env override > LocalApplicationData.</summary>
        public static string ResolveRoot(IConfiguration configuration)
        {
            // A null configuration is tolerated and falls through to the environment variable,
            // then the default.
            var configured = configuration?[RootConfigKey];
            if (!string.IsNullOrWhiteSpace(configured))
                return Path.GetFullPath(configured);
            var env = Environment.GetEnvironmentVariable(RootEnvironmentVariable);
            if (!string.IsNullOrWhiteSpace(env))
                return Path.GetFullPath(env);
            // Default example: <LocalApplicationData>/dalnebex.Connect/Packages.
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "dalnebex.Connect", "Packages");
        }

        /// <summary>
        /// Executable path for one tool: the configured tool directory,
        /// else the Packages folder below the app base directory.
        /// </summary>
        public static string ResolveBundledExe(IConfiguration configuration, string tool, string exe)
        {
            // Independent of the extraction root. With no key for CoppeliaGltf, the result is
            // <AppContext.BaseDirectory>/Packages/CoppeliaGltf/Gltf2Coppelia.exe. A configured
            // directory is combined with the exe without being normalised.
            var configured = configuration?[DirectoryKey(tool)];
            if (string.IsNullOrWhiteSpace(configured))
                return Path.Combine(AppContext.BaseDirectory, "Packages", tool, exe);
            return Path.Combine(configured, exe);
        }

        /// <summary>True when the assembly carries at least one tool's zip resource.</summary>
        public static bool HasEmbeddedTools(Assembly assembly) =>
            All.Any(t => assembly.GetManifestResourceInfo(ResourcePrefix + t.Name + ".zip") != null);

        /// <summary>
        /// Unpacks the embedded converter tools into the versioned extraction root.
        /// Never throws: a tool that fails to resolve has Directory = null and Error set,
        /// while the others still resolve.
        /// </summary>
        public static IReadOnlyList<ConverterToolState> ExtractEmbedded(Assembly assembly, string root, string version, Action<string> log = null, TimeSpan? lockTimeout = null)
        {
            // When no tool zip is embedded, the result is empty and no directory, lock or lease is
            // created.
            var needed = All.Where(t => assembly.GetManifestResourceInfo(ResourcePrefix + t.Name + ".zip") != null).ToList();
            if (needed.Count == 0)
                return Array.Empty<ConverterToolState>();

            var sources = new List<(string Name, Func<Stream> OpenZip, string ManifestText)>();
            foreach (var tool in needed)
            {
                using var manifestStream = assembly.GetManifestResourceStream(ResourcePrefix + tool.Name + ".manifest");
                // A tool with a zip but no manifest is skipped, so the result can hold fewer
                // states than there are embedded zips.
                if (manifestStream == null) continue;
                using var reader = new StreamReader(manifestStream, Encoding.UTF8);
                var manifestText = reader.ReadToEnd();
                var captured = tool.Name;
                // The manifest is read eagerly because its stream is disposed at the end of this
                // iteration. The zip opener is lazy, so the archive is only opened when ExtractOne
                // actually extracts. The copied name keeps each closure bound to its own tool.
                sources.Add((captured, () => assembly.GetManifestResourceStream(ResourcePrefix + captured + ".zip"), manifestText));
            }
            return Prepare(root, version, sources, log, lockTimeout, takeLease: true);
        }

        /// <summary>
        /// Testable core: prepares each source under root/&lt;version&gt;, under the root lock.
        /// takeLease controls whether this process leaves a lease on the version directory.
        /// </summary>
        internal static IReadOnlyList<ConverterToolState> Prepare(string root, string version, IReadOnlyList<(string Name, Func<Stream> OpenZip, string ManifestText)> sources, Action<string> log = null, TimeSpan? lockTimeout = null, bool takeLease = true)
        {
            var results = new List<ConverterToolState>();
            string versionDir;
            try
            {
                // The version string is combined as given, so it names the folder exactly.
                versionDir = Path.Combine(Path.GetFullPath(root), version);
                Directory.CreateDirectory(versionDir);
            }
            catch (Exception e)
            {
                // Failure here means nothing else runs, and every source gets the same error
                // state.
                return sources.Select(s => new ConverterToolState(s.Name, null, false, "ConverterTools cannot create extraction root: " + e.Message)).ToList();
            }

            // Default wait is two minutes. The lock stays held until Prepare returns, so lease
            // checks, extraction, leasing and cleanup all run inside it.
            using var gate = AcquireRootLock(Path.GetFullPath(root), lockTimeout ?? TimeSpan.FromMinutes(2));
            if (gate == null)
                return sources.Select(s => new ConverterToolState(s.Name, null, false, "ConverterTools could not acquire the extraction lock on time.")).ToList();

            // Safe to delete here because any process extracting into this root would hold the
            // same lock.
            RemoveStaleTemps(versionDir);
            // Computed once for all tools. It also deletes lease files whose owners are gone, so
            // only held leases count.
            var foreignLeaseAlive = HasLiveLease(versionDir);
            foreach (var source in sources)
            {
                var state = ExtractOne(versionDir, source.Name, source.OpenZip, source.ManifestText, foreignLeaseAlive);
                if (state.Error != null) log?.Invoke($"{source.Name}: converter tool unavailable: {state.Error}");
                else if (state.Extracted) log?.Invoke($"{source.Name}: converter tool extracted to {state.Directory}");
                results.Add(state);
            }
            // Taken after extraction, so another process's CleanOldVersions sees this version as
            // live and skips it.
            if (takeLease)
                TakeLease(versionDir);
            // Runs under the lock; the current version is excluded by name.
            CleanOldVersions(Path.GetFullPath(root), version, log);
            return results;
        }

        /// <summary>
        /// Extracts one tool atomically under the root lock: temp directory
        /// with per-file SHA-256 verification, a completion marker binding
        /// the manifest digest, then an atomic directory rename. Never
        /// throws; a corrupt temp is deleted and a race-loser reuses a
        /// valid target.
        /// </summary>
        internal static ConverterToolState ExtractOne(string versionDir, string name, Func<Stream> openZip, string manifestText, bool foreignLeaseAlive)
        {
            var target = Path.Combine(versionDir, name);
            Dictionary<string, string> manifest;
            string digest;
            try
            {
                manifest = ParseManifest(manifestText);
                // The digest is built from the parsed manifest with keys lower-cased and hashes
                // upper-cased, so reformatting the manifest text without changing content keeps
                // existing extractions valid.
                digest = Digest(manifest);
            }
            catch (Exception e)
            {
                return new ConverterToolState(name, null, false, "ConverterTools manifest invalid: " + e.Message);
            }
            // Fast path: a valid existing target is returned with Extracted false and the zip is
            // never opened.
            if (IsValid(target, manifest, digest))
                return new ConverterToolState(name, target, false, null);

            // Invalid target whose foreign lease is still alive: the owner is
            // mid-extraction outside this lock; never reclaim its target.
            if (Directory.Exists(target))
            {
                // This flag covers any live lease in the version directory, not one tied to this
                // tool.
                if (foreignLeaseAlive)
                    return new ConverterToolState(name, null, false, "ConverterTools target is owned by another live process.");
                try
                {
                    // The invalid target must be removed because Directory.Move below needs the
                    // destination to be absent.
                    Directory.Delete(target, true);
                }
                catch (Exception e)
                {
                    return new ConverterToolState(name, null, false, "ConverterTools could not replace target: " + e.Message);
                }
            }

            // A GUID suffix gives each attempt its own temp folder.
            var temp = Path.Combine(versionDir, TempPrefix + name + "-" + Guid.NewGuid().ToString("N"));
            try
            {
                Directory.CreateDirectory(temp);
                // The trailing separator keeps the prefix check exact. Without it, a temp folder
                // ".tmp-x" would also accept paths under a sibling ".tmp-xy".
                var fullTemp = Path.GetFullPath(temp) + Path.DirectorySeparatorChar;
                // Case-insensitive, matching the manifest's comparer, so the completeness check
                // below compares paths the same way.
                var written = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                using (var zipStream = openZip())
                using (var archive = new ZipArchive(zipStream, ZipArchiveMode.Read))
                {
                    foreach (var entry in archive.Entries)
                    {
                        var entryName = entry.FullName.Replace('\\', '/');
                        if (entryName.EndsWith('/')) continue; // directory entries: files create missing dirs
                        // Every file entry must be a safe relative path listed in the manifest, so
                        // one unexpected file fails the whole tool.
                        if (!IsSafeRelativePath(entryName))
                            throw new InvalidDataException("unsafe archive entry: " + entryName);
                        if (!manifest.TryGetValue(entryName, out var expected))
                            throw new InvalidDataException("archive entry not in manifest: " + entryName);
                        // Resolved again after combining with temp, as a second containment check
                        // that does not rely on the string test alone.
                        var full = Path.GetFullPath(Path.Combine(temp, entryName));
                        if (!full.StartsWith(fullTemp, StringComparison.OrdinalIgnoreCase))
                            throw new InvalidDataException("archive entry escapes extraction root: " + entryName);
                        Directory.CreateDirectory(Path.GetDirectoryName(full)!);
                        using var entryStream = entry.Open();
                        using var output = new FileStream(full, FileMode.Create, FileAccess.Write, FileShare.None);
                        using var hasher = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
                        var buffer = new byte[81920];
                        int read;
                        // One pass both hashes and writes, so the checked hash covers exactly the
                        // bytes on disk.
                        while ((read = entryStream.Read(buffer, 0, buffer.Length)) > 0)
                        {
                            hasher.AppendData(buffer, 0, read);
                            output.Write(buffer, 0, read);
                        }
                        string hash = Convert.ToHexString(hasher.GetHashAndReset());
                        // A mismatch throws, and the catch below deletes the partial temp folder.
                        if (!string.Equals(hash, expected, StringComparison.OrdinalIgnoreCase))
                            throw new InvalidDataException("checksum mismatch for " + entryName);
                        written.Add(entryName);
                    }
                }
                // The reverse check: every manifest path must have appeared in the archive.
                var missing = manifest.Keys.Where(k => !written.Contains(k)).ToList();
                if (missing.Count > 0)
                    throw new InvalidDataException("archive missing manifest entries: " + missing.Count + " (first " + missing[0] + ")");
                // The marker is written last, so a folder with a marker had all files verified
                // before it was moved.
                File.WriteAllText(Path.Combine(temp, MarkerFile), digest);
                // The rename inside the same version directory exposes the target only when
                // complete.
                Directory.Move(temp, target);
                return new ConverterToolState(name, target, true, null);
            }
            catch (Exception e)
            {
                TryDeleteDirectory(temp);
                // If another process produced a valid target meanwhile, for instance making the
                // Move fail because the target exists, that target is reused.
                if (IsValid(target, manifest, digest)) // race loser: reuse the winner's target
                    return new ConverterToolState(name, target, false, null);
                return new ConverterToolState(name, null, false, e.Message);
            }
        }

        /// <summary>Installed version: for CoppeliaGltf the resourcepack.json "version" when that file exists, else rvtool.version; null when absent/unsafe.</summary>
        public static string ReadVersion(string exePath, string tool)
        {
            try
            {
                // Any failure below, including malformed JSON or I/O errors, yields null through
                // the catch.
                if (string.IsNullOrWhiteSpace(exePath)) return null;
                var dir = Path.GetDirectoryName(exePath);
                if (string.IsNullOrEmpty(dir)) return null;
                string version = null;
                var manifest = Path.Combine(dir, "resourcepack.json");
                var marker = Path.Combine(dir, "rvtool.version");
                // For CoppeliaGltf with resourcepack.json present, only the JSON "version" string
                // is used. rvtool.version is not consulted even when the property is absent.
                if (tool == "CoppeliaGltf" && File.Exists(manifest))
                {
                    using var doc = JsonDocument.Parse(File.ReadAllText(manifest));
                    if (doc.RootElement.TryGetProperty("version", out var prop) && prop.ValueKind == JsonValueKind.String)
                        version = prop.GetString();
                }
                else if (File.Exists(marker))
                {
                    // The first non-blank line is used, with a leading tool name stripped
                    // case-insensitively, e.g. "CoppeliaUrdf 1.4.2" gives "1.4.2".
                    version = File.ReadLines(marker).FirstOrDefault(l => !string.IsNullOrWhiteSpace(l))?.Trim();
                    if (version != null && version.StartsWith(tool + " ", StringComparison.OrdinalIgnoreCase))
                        version = version.Substring(tool.Length + 1).Trim();
                }
                // A value that fails SafeVersion is discarded rather than returned.
                return version != null && SafeVersion.IsMatch(version) ? version : null;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>Parses "sha256  relative/path" lines; throws on invalid or conflicting lines.</summary>
        internal static Dictionary<string, string> ParseManifest(string text)
        {
            var manifest = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // Splitting on '\n' and trimming each line also removes '\r', so CRLF manifests parse
            // the same way.
            foreach (var raw in text.Split('\n'))
            {
                var line = raw.Trim();
                if (line.Length == 0) continue;
                int split = line.IndexOf(' ');
                // The first space must sit at index 64, so a line must start with exactly 64 hex
                // characters. Two spaces, as in "hash  path", still parse because the remainder is
                // trimmed.
                if (split != 64 || !Regex.IsMatch(line.Substring(0, 64), "^[0-9A-Fa-f]{64}$"))
                    throw new InvalidDataException("invalid manifest line: " + line);
                string relative = line.Substring(split + 1).Trim().Replace('\\', '/');
                if (!IsSafeRelativePath(relative))
                    throw new InvalidDataException("unsafe manifest path: " + relative);
                // Duplicates are detected case-insensitively: "bin/A.dll" and "BIN/a.dll" collide.
                if (!manifest.TryAdd(relative, line.Substring(0, 64).ToUpperInvariant()))
                    throw new InvalidDataException("duplicate manifest path: " + relative);
            }
            // An empty manifest throws, so no tool can validate with zero files.
            if (manifest.Count == 0)
                throw new InvalidDataException("manifest has no entries");
            return manifest;
        }

        /// <summary>
        /// Canonical form: entries sorted by lower-cased path (ordinal), each rendered as "HASH
        /// path", joined by '\n'. For example, {"b.txt": H2, "A.exe": H1} becomes "H1 a.exe\nH2
        /// b.txt", and the result is upper-case hex SHA-256.
        /// </summary>
        internal static string Digest(Dictionary<string, string> manifest)
        {
            var canonical = string.Join("\n", manifest
                .OrderBy(kv => kv.Key.ToLowerInvariant(), StringComparer.Ordinal)
                .Select(kv => kv.Value + " " + kv.Key.ToLowerInvariant()));
            return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(canonical)));
        }

        private static bool IsValid(string target, Dictionary<string, string> manifest, string digest)
        {
            try
            {
                var markerPath = Path.Combine(target, MarkerFile);
                // The marker must exist and, trimmed, equal the digest exactly; it is compared as
                // written, with ordinal case.
                if (!File.Exists(markerPath) || File.ReadAllText(markerPath).Trim() != digest)
                    return false;
                // Only the existence of each listed file is checked, not its hash; extra files are
                // allowed.
                return manifest.Keys.All(rel => File.Exists(Path.Combine(target, rel)));
            }
            catch
            {
                return false;
            }
        }

        internal static bool IsSafeRelativePath(string rel)
        {
            // Rejects empty, rooted, colon-bearing and backslash paths.
            if (rel.Length == 0 || rel.StartsWith('/') || rel.Contains(':') || rel.Contains('\\'))
                return false;
            // Every segment must be non-empty and not "." or "..": "bin/tool.exe" passes, while
            // "a//b", "dir/" and "bin/../x" fail.
            return rel.Split('/').All(seg => seg.Length > 0 && seg != "." && seg != "..");
        }

        private static FileStream AcquireRootLock(string root, TimeSpan timeout)
        {
            var lockPath = Path.Combine(root, LockFile);
            var deadline = DateTime.UtcNow + timeout;
            while (true)
            {
                try
                {
                    // OpenOrCreate means the lock file persists; exclusivity comes from
                    // FileShare.None while the stream is open.
                    return new FileStream(lockPath, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
                }
                catch (IOException) when (DateTime.UtcNow < deadline)
                {
                    // Only IOException is retried, polling every 100 ms until the deadline.
                    System.Threading.Thread.Sleep(100);
                }
                catch (IOException)
                {
                    // On timeout Prepare receives null and reports every tool as unavailable.
                    return null; // timed out: degrade instead of throwing
                }
            }
        }

        /// <summary>
        /// Static, so lease streams stay open for the process lifetime. Each stream's DeleteOnClose
        /// removes its file on disposal.
        /// </summary>
        private static readonly List<FileStream> HeldLeases = new();

        /// <summary>
        /// Lease held for the process lifetime with DeleteOnClose, so a normal exit removes it without lock races.
        /// Accumulates per version dir; degrades silently on failure.
        /// </summary>
        private static void TakeLease(string versionDir)
        {
            try
            {
                // The process ID plus a GUID keeps repeated leases from colliding, and CreateNew
                // never reuses an existing file.
                var path = Path.Combine(versionDir, LeasePrefix + Environment.ProcessId + "-" + Guid.NewGuid().ToString("N"));
                var stream = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None, 1, FileOptions.DeleteOnClose);
                lock (HeldLeases)
                    HeldLeases.Add(stream);
            }
            catch
            {
                /* lease is best effort */
            }
        }

        internal static bool HasLiveLease(string versionDir)
        {
            bool busy = false;
            // Each lease file is probed by deleting it. Success removes a stale lease; failure
            // means an open handle still holds it. A missing directory yields false.
            foreach (var lease in SafeEnumerateFiles(versionDir, LeasePrefix + "*"))
            {
                try
                {
                    File.Delete(lease);
                }
                catch (IOException)
                {
                    busy = true; // some process still holds it
                }
                catch (UnauthorizedAccessException)
                {
                    busy = true;
                }
            }
            return busy;
        }

        internal static void CleanOldVersions(string root, string currentVersion, Action<string> log)
        {
            IEnumerable<string> dirs;
            try
            {
                // Materialised first so that deleting folders does not disturb enumeration; if
                // listing fails, nothing is cleaned.
                dirs = Directory.EnumerateDirectories(root).ToList();
            }
            catch
            {
                return;
            }
            foreach (var dir in dirs)
            {
                var name = Path.GetFileName(dir);
                if (string.Equals(name, currentVersion, StringComparison.OrdinalIgnoreCase)) continue;
                if (!VersionFolder.IsMatch(name)) continue; // only versioned appliance folders
                // This also deletes stale leases in the old folder before the folder itself is
                // removed.
                if (HasLiveLease(dir)) continue;
                // TryDeleteDirectory also returns true when the folder has already vanished, so
                // the log can name a folder removed elsewhere.
                if (TryDeleteDirectory(dir))
                    log?.Invoke("converter tools: removed old extraction " + name);
            }
        }

        private static void RemoveStaleTemps(string versionDir)
        {
            try
            {
                // A snapshot list is taken before deleting; failures are ignored and retried on
                // the next Prepare.
                foreach (var temp in Directory.EnumerateDirectories(versionDir, TempPrefix + "*").ToList())
                    TryDeleteDirectory(temp);
            }
            catch
            {
                /* best effort */
            }
        }

        private static IEnumerable<string> SafeEnumerateFiles(string dir, string pattern)
        {
            try
            {
                // ToList forces enumeration here, so errors are caught rather than surfacing
                // lazily in the caller's loop.
                return Directory.Exists(dir) ? Directory.EnumerateFiles(dir, pattern).ToList() : Enumerable.Empty<string>();
            }
            catch
            {
                return Enumerable.Empty<string>();
            }
        }

        private static bool TryDeleteDirectory(string dir)
        {
            try
            {
                // An already-absent directory counts as success.
                if (Directory.Exists(dir))
                    Directory.Delete(dir, true);
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>Releases the process-lifetime leases (tests only).</summary>
        internal static void ReleaseLeasesForTests()
        {
            // Disposing each stream triggers DeleteOnClose, removing the lease files so later
            // lease checks see them gone.
            lock (HeldLeases)
            {
                foreach (var stream in HeldLeases)
                    stream.Dispose();
                HeldLeases.Clear();
            }
        }
    }
}

using System.Text;
using dalnebex.Connect.Config;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace dalnebex.Connect.Core;

/// <summary>
/// The data-folder layer of the connect project format, as the Web API uses it:
///
///   * resolving references against the project root (with rejection),
///   * reading the manifest and discovering every profile the data folder holds,
///   * the connect files themselves — per-profile interface profiles, the shared
///     credential sidecar, and the migration bindings — written atomically, so a
///     concurrent reader never sees a torn file.
///
/// Not thread-safe by itself.
/// </summary>
public sealed partial class ProjectConnectStore
{
    /// <summary>The convention subdirectory next to the project.</summary>
    public const string ConnectFolder = "connect";
    /// <summary>Per-profile file suffix.</summary>
    public const string ProfileSuffix = ".connect.json";
    public const string ProfileSchema = "rv-connect-config/1.0";
    /// <summary>The migration-bindings file, relative to the project root.</summary>
    public const string MigrationBindingsFile = "connect/migration-bindings.json";

    private readonly ILogger _logger;
    private const string ThumbnailFolder = "thumbnails";
    /// <summary>
    /// A depth cap that goes well past any sane layout while refusing a runaway
    /// walk through an unexpected tree.
    /// </summary>
    private const int MaxWalkDepth = 32;

    public string ProjectRoot { get; }

    public ProjectManifest Manifest { get; private set; }

    public ProjectConnectStore(string projectRoot, ProjectManifest manifest, ILogger logger)
    {
        // The root is canonicalized once so every Resolve and ToReference works from the same
        // base.
        ProjectRoot = ProjectReference.Canonicalize(projectRoot);
        Manifest = manifest;
        _logger = logger;
    }

    /// <summary>Re-reads the manifest from disk.</summary>
    public void Reload(Action<string>? logWarning = null)
    {
        Manifest = ProjectManifest.Load(ProjectRoot, logWarning);
    }

    // ------------------------------------------------------------------
    // References
    // ------------------------------------------------------------------

    /// <summary>Resolve a project-relative reference to an absolute path, or null if rejected.</summary>
    public string? Resolve(string reference, string what)
    {
        // A blank reference is refused without logging. Only real rejections produce a warning.
        if (string.IsNullOrWhiteSpace(reference)) return null;

        if (ProjectReference.TryResolve(ProjectRoot, reference, out var resolved, out var rejection))
            return resolved;

        _logger.LogWarning("Project reference '{Reference}' for {What} was rejected ({Rejection})",
            reference, what, rejection);
        return null;
    }

    /// <summary>An absolute path expressed project-relative, for storing in a manifest.</summary>
    public string ToReference(string fullPath) =>
        Path.GetRelativePath(ProjectRoot, fullPath).Replace('\\', '/');

    // ------------------------------------------------------------------
    // Discovery
    // ------------------------------------------------------------------

    /// <summary>
    /// Every profile the data folder knows about, as project-relative refs: the
    /// manifest's declarations first, then a recursive walk of the project folder
    /// for anything undeclared. Duplicates are dropped case-insensitively.
    /// </summary>
    public IReadOnlyList<string> DiscoverProfileRefs()
    {
        var refs = new List<string>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        // Manifest can be null because Reload stores whatever Load returns. Declared refs come
        // first so they keep their spelling and order ahead of walked files.
        foreach (var reference in Manifest?.ConnectRefs() ?? Array.Empty<string>())
        {
            if (Resolve(reference, "connect profile") != null && seen.Add(reference))
                refs.Add(reference);
        }

        var all = new List<string>();
        WalkProfileFiles(new DirectoryInfo(ProjectRoot), all, 0);
        foreach (var full in all)
        {
            // Walked paths become forward-slash refs so the case-insensitive set can match them
            // against manifest declarations.
            var reference = ToReference(full);
            if (seen.Add(reference)) refs.Add(reference);
        }

        return refs;
    }

    /// <summary>
    /// Collect every profile file below <paramref name="directory"/>.
    /// One level per call so excluded directories can be pruned without
    /// walking them; recursion depth is bounded by <see cref="MaxWalkDepth"/>.
    /// </summary>
    private void WalkProfileFiles(DirectoryInfo directory, List<string> into, int depth)
    {
        // The root is depth 0, so directories down to depth 32 are read and anything deeper is cut
        // off with a warning.
        if (depth > MaxWalkDepth)
        {
            _logger.LogWarning("Connect data walk of {Path} stopped at depth {Depth}; the tree is unexpectedly deep",
                directory.FullName, MaxWalkDepth);
            return;
        }

        // Sorted: the enumeration makes no ordering promise, and the order decides
        // which profile is found first.
        foreach (var file in SafeEnumerate(() => directory.GetFiles("*" + ProfileSuffix, WalkOptions), directory)
                     .OrderBy(static f => f.FullName, StringComparer.Ordinal))
        {
            // Keeps only names that really end with the suffix, compared case-insensitively,
            // whatever the pattern matcher let through.
            if (file.Name.EndsWith(ProfileSuffix, StringComparison.OrdinalIgnoreCase))
                into.Add(file.FullName);
        }

        foreach (var child in SafeEnumerate(
                     () => directory.GetDirectories("*", WalkOptions),
                     directory).OrderBy(static d => d.FullName, StringComparer.Ordinal))
        {
            // Pruning happens before the recursive call, so excluded trees are never listed at
            // all.
            if (IsExcludedFromWalk(child)) continue;
            WalkProfileFiles(child, into, depth + 1);
        }
    }

    /// <summary>
    /// Directories the walk never descends into:
    /// <list type="bullet">
    /// <item>Directories whose name starts with a dot (<c>.git</c>, <c>.vs</c>, ...).</item>
    /// <item><c>thumbnails/</c> at any depth.</item>
    /// <item>Reparse points, and entries whose attributes cannot be read.</item>
    /// </list></summary>
    private bool IsExcludedFromWalk(DirectoryInfo directory)
    {
        if (directory.Name.StartsWith('.'))
        {
            return true;
        }
        if (string.Equals(directory.Name, ThumbnailFolder, StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }
        try
        {
            // Skipping reparse points keeps links from looping the walk or leading it outside the
            // project tree.
            if ((directory.Attributes & FileAttributes.ReparsePoint) != 0)
            {
                _logger.LogDebug("Connect data walk skipped reparse point {Path}", directory.FullName);
                return true;
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            // An unreadable entry cannot be descended into either.
            _logger.LogDebug(ex, "Connect data walk skipped inaccessible directory {Path}", directory.FullName);
            return true;
        }
        return false;
    }

    /// <summary>
    /// Enumerate, treating a directory that vanished or became unreadable between
    /// listing and opening as EMPTY rather than failing the whole walk.
    /// </summary>
    private T[] SafeEnumerate<T>(Func<T[]> enumerate, DirectoryInfo directory)
    {
        try
        {
            // GetFiles and GetDirectories return complete arrays, so every enumeration failure is
            // raised here, inside the catch.
            return enumerate();
        }
        catch (Exception ex) when (ex is UnauthorizedAccessException or DirectoryNotFoundException or PathTooLongException or IOException)
        {
            _logger.LogDebug(ex, "Connect data walk skipped unreadable directory {Path}", directory.FullName);
            return Array.Empty<T>();
        }
    }

    // ------------------------------------------------------------------
    // Profiles
    // ------------------------------------------------------------------

    /// <summary>Read a profile by its reference. Null when rejected, absent or unparseable.</summary>
    public ConnectProfile? ReadProfile(string reference)
    {
        var path = Resolve(reference, "connect profile");
        if (path == null || !File.Exists(path)) return null;

        try
        {
            var json = File.ReadAllText(path);
            var document = JToken.Parse(json);
            // The transform runs on the raw token, before deserialization. WriteProfile applies
            // the matching LowerReferences before saving.
            ProjectSecrets.LiftReferences(document);
            // A JSON null document yields an empty profile rather than null.
            var profile = document.ToObject<ConnectProfile>() ?? new ConnectProfile();
            if (string.IsNullOrWhiteSpace(profile.Name))
                profile.Name = ProfileNameFromReference(reference);
            // The ref is stored so a later WriteProfile goes back to the same file instead of a
            // default location.
            profile.Ref = reference;
            return profile;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            _logger.LogError(ex, "Failed reading connect profile at {Reference}", path);
            return null;
        }
    }

    /// <summary>The resolved path a profile writes to, or null if its ref was rejected.</summary>
    public string? ProfilePath(ConnectProfile profile) =>
        Resolve(profile.Ref ?? DefaultReferenceFor(profile.Name), "connect profile");

    /// <summary>The resolved sidecar path, or null if the ref was rejected.</summary>
    public string? SecretsPath => Resolve(SecretsRef, "connect secrets");

    /// <summary>
    /// Write a profile atomically to its own file. Returns false — and writes
    /// nothing — when the profile's ref was rejected.
    /// </summary>
    public bool WriteProfile(ConnectProfile profile, Action<string>? beforeWrite = null)
    {
        var reference = profile.Ref ?? DefaultReferenceFor(profile.Name);
        var path = Resolve(reference, "connect profile");
        if (path == null)
        {
            _logger.LogWarning("Profile '{Name}' has no usable ref; cannot persist it", profile.Name);
            return false;
        }

        // The ref is assigned only after it resolved, so a rejected profile keeps its old Ref.
        profile.Ref = reference;

        // Only these members are serialized. Ref is left out because the file's own location is
        // the ref.
        var document = JObject.FromObject(new
        {
            profile.Name,
            profile.ConfigRevision,
            profile.Interfaces,
            profile.Mirrors,
            profile.Mappings,
        });
        // The schema marker goes first. LowerReferences runs on the final document, just before it
        // is written.
        document.AddFirst(new JProperty("schema", ProfileSchema));
        ProjectSecrets.LowerReferences(document);

        WriteFileAtomic(path, document.ToString(Formatting.Indented), beforeWrite);
        return true;
    }

    /// <summary>
    /// Remove a profile's file, keeping a backup copy next to it.
    /// </summary>
    public void DeleteProfile(string reference)
    {
        var path = Resolve(reference, "connect profile");
        if (path == null || !File.Exists(path)) return;

        try
        {
            // The backup is made before the delete. If copying throws an IO or access error, the
            // delete is never reached.
            TransientFileRetry.Run(() => File.Copy(path, path + ConnectProfileSettingsSnapshot.FallbackSuffix, true));
            File.Delete(path);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            _logger.LogWarning(ex, "Could not delete connect profile {Path}", path);
        }
    }

    /// <summary>The project-relative ref a new profile takes when it has none yet.</summary>
    public string DefaultReferenceFor(string name) => DefaultReferenceFor(name, null);

    /// <summary>
    /// The ref a new profile takes, relative to a document folder when one is given
    /// so the profile lives next to its document. Without a document folder the
    /// data-folder layout is used. A name that already exists at the folder path
    /// gets a numbered name so the document never aliases another profile's file.
    /// </summary>
    public string DefaultReferenceFor(string name, string? documentFolder)
    {
        var slug = Slug(name);
        var rootReference = ConnectFolder + "/" + slug + ProfileSuffix;

        if (documentFolder == null) return rootReference;

        // An empty or slash-only folder means the project root, giving a bare "slug.connect.json".
        var prefix = documentFolder.Replace('\\', '/').Trim('/');
        var folder = prefix.Length == 0 ? string.Empty : prefix + "/";
        var atFolder = folder + slug + ProfileSuffix;
        var resolved = Resolve(atFolder, "connect profile");
        // A folder that Resolve rejects falls back to the data-folder layout.
        if (resolved == null) return rootReference;
        if (!File.Exists(resolved)) return atFolder; // free at the folder

        // Numbering starts at 2, so "docs/line.connect.json" is followed by
        // "docs/line-2.connect.json", up to -999.
        for (var i = 2; i <= 999; i++)
        {
            var candidate = $"{folder}{slug}-{i}{ProfileSuffix}";
            if (!File.Exists(Path.Combine(ProjectRoot, candidate.Replace('/', Path.DirectorySeparatorChar))))
                return candidate;
        }
        _logger.LogWarning("All '{Name}' names are taken at {Folder}; falling back to the data-folder default {Fallback}",
            name, prefix, rootReference);
        return rootReference;
    }

    /// <summary>
    /// The profile name a reference implies: its file name without the
    /// profile suffix (matched case-insensitively).
    /// </summary>
    internal static string ProfileNameFromReference(string reference)
    {
        // For example, "docs\\Line.CONNECT.json" gives "Line". A name without the suffix is
        // returned whole.
        var name = reference.Replace('\\', '/');
        var slash = name.LastIndexOf('/');
        if (slash >= 0) name = name[(slash + 1)..];
        return name.EndsWith(ProfileSuffix, StringComparison.OrdinalIgnoreCase)
            ? name[..^ProfileSuffix.Length]
            : name;
    }

    private static string Slug(string value) =>
        ProjectPaths.Slug(value, "connect", true);

    // ------------------------------------------------------------------
    // Shared files
    // ------------------------------------------------------------------

    public string SecretsRef => Manifest?.SecretsRef ?? "connect.secrets.json";

    public void WriteSecrets(IReadOnlyDictionary<string, string> secrets, Action<string>? beforeWrite = null)
    {
        var path = Resolve(SecretsRef, "connect secrets");
        if (path == null) return;

        // The schema marker comes first and the keys follow in ordinal order, so equal secrets
        // serialize to identical text and the unchanged write is skipped.
        var document = new JObject { ["schema"] = ProfileSchema };
        foreach (var pair in secrets.OrderBy(p => p.Key, StringComparer.Ordinal))
            document[pair.Key] = pair.Value;

        WriteFileAtomic(path, document.ToString(Formatting.Indented), beforeWrite);
    }

    public IReadOnlyList<MigrationBinding> ReadMigrationBindings()
    {
        var path = Resolve(MigrationBindingsFile, "connect migration bindings");
        if (path == null || !File.Exists(path)) return Array.Empty<MigrationBinding>();

        try
        {
            if (JToken.Parse(File.ReadAllText(path)) is not JObject document)
                return Array.Empty<MigrationBinding>();
            // A missing "bindings" key gives an empty list. Any other shape fails as a
            // JsonException and is logged.
            return document["bindings"]?.ToObject<List<MigrationBinding>>() ?? new List<MigrationBinding>();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            _logger.LogWarning(ex, "Failed reading {Path}", path);
            return Array.Empty<MigrationBinding>();
        }
    }

    public void WriteMigrationBindings(IReadOnlyList<MigrationBinding> bindings)
    {
        var path = Resolve(MigrationBindingsFile, "connect migration bindings");
        if (path == null) return;

        var document = new JObject
        {
            ["schema"] = "rv-migration-bindings/1.0",
            ["bindings"] = JArray.FromObject(bindings),
        };
        WriteFileAtomic(path, document.ToString(Formatting.Indented));
    }

    public void ClearMigrationBindings()
    {
        var path = Resolve(MigrationBindingsFile, "connect migration bindings");
        if (path == null || !File.Exists(path)) return;
        try
        {
            File.Delete(path);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            _logger.LogWarning(ex, "Failed clearing {Path}", path);
        }
    }

    // ------------------------------------------------------------------
    // IO
    // ------------------------------------------------------------------

    /// <summary>
    /// Temp-write then move, so a concurrent reader never sees a torn or empty
    /// connect file. A write whose content equals the file's is skipped; an
    /// existing file is first copied to a backup.
    ///
    /// <paramref name="beforeWrite"/> runs with the destination path after the
    /// content-equal early-out. Never called on a skipped write; not called for
    /// the temp file.
    /// </summary>
    private void WriteFileAtomic(string path, string content, Action<string>? beforeWrite = null)
    {
        // The parent directory is created first so both the temp write and the move have a target
        // folder.
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);

        var exists = File.Exists(path);
        // Skipping an unchanged write also avoids the hook and the backup, and leaves the file's
        // timestamp alone.
        if (exists && FileHoldsContent(path, content)) return;

        // The hook sees the destination path before the backup and the move, while the old content
        // is still in place.
        beforeWrite?.Invoke(path);

        if (exists)
        {
            // The backup is overwritten on every real write, so it always holds the content just
            // replaced.
            TransientFileRetry.Run(() => File.Copy(path, path + ConnectProfileSettingsSnapshot.FallbackSuffix, true));
        }

        var temp = path + ".tmp";
        // File.WriteAllText writes UTF-8 without a BOM, which is the encoding FileHoldsContent
        // compares against. The temp file sits beside the target, so the move stays in one
        // directory.
        File.WriteAllText(temp, content);
        TransientFileRetry.Run(() => File.Move(temp, path, true));
    }

    /// <summary>
    /// Whether the file at <paramref name="path"/> holds EXACTLY
    /// <paramref name="content"/>'s UTF-8 bytes.
    /// </summary>
    private static bool FileHoldsContent(string path, string content)
    {
        try
        {
            // UTF-8 without a BOM, matching what File.WriteAllText produces.
            var desired = new UTF8Encoding(false).GetBytes(content);
            var info = new FileInfo(path);
            // The length check runs first, so a file of a different size is never read.
            return info.Length == desired.Length && File.ReadAllBytes(path).AsSpan().SequenceEqual(desired);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Unreadable means not provably equal: write.
            return false;
        }
    }

    /// <summary>
    /// One level per enumeration, never recursive — that is what lets the walk
    /// prune excluded subtrees without enumerating them. System entries are
    /// skipped; <see cref="IsExcludedFromWalk"/> prunes directories before the
    /// walk recurses.
    /// </summary>
    private static readonly EnumerationOptions WalkOptions = new()
    {
        RecurseSubdirectories = false,
        IgnoreInaccessible = true,
        AttributesToSkip = FileAttributes.System,
    };

    // ------------------------------------------------------------------
    // DTOs
    // ------------------------------------------------------------------

    public sealed record MigrationBinding(string? Model, string? ConnectRef, string? Profile);

}

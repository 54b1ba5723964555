/*
 * Synchronises the repositories that an authorization allows into a target folder, as a journaled
 * transaction that can be rolled back. SyncAsync takes two locks: one per data root and one per
 * target. It then runs Recover to undo an interrupted earlier run and downloads each repo into
 * staging. The top-level entries and project folders of those repos are merged into one tree.
 * Prepare turns that tree and the target's current entries into ordered operations, and Preview
 * lists the affected files. Under the key store lock, the journal is written, each operation backs
 * up and replaces one entry, the manifest is written, and the journal is deleted.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using dalnebex.Connect.Licensing;

namespace dalnebex.Connect.Delivery;

public sealed class RepoSync
{
    public const string ManifestName = ".rv-sync-manifest.json";
    const string JournalName = ".rv-sync-journal.json";
    const string TrashName = ".rv-sync-trash";

    /// <summary>
    /// Web defaults give camelCase property names and case-insensitive reading, so the manifest and
    /// journal files read back with the same shape they were written in.
    /// </summary>
    static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web) { WriteIndented = true };

    /// <summary>
    /// Index is the operation's position in the prepared list and names its backup slot.
    /// HadOriginal tells Recover whether to delete an entry that has no backup, because that entry
    /// was newly created.
    /// </summary>
    sealed record Operation(int Index, string Relative, bool HadOriginal);

    /// <summary>
    /// HadProjectsRoot lets Recover remove the projects folder (caa.fqz.Qf()) if this transaction
    /// created it and it is left empty.
    /// </summary>
    sealed record Journal(string Transaction, List<Operation> Operations, bool HadProjectsRoot);

    string dataRoot;

    CustomerKeyClient keyClient;

    CustomerKeyStore keyStore;

    IRepoDeliverySource deliverySource;

    public RepoSync(string dataRoot, CustomerKeyClient client, CustomerKeyStore keys, IRepoDeliverySource source)
    { this.dataRoot = dataRoot; keyClient = client; keyStore = keys; deliverySource = source; }

    /// <summary>
    /// Called with a step label between the stages of applying a sync, so a test can throw there
    /// and leave a half-finished transaction behind; when unset, the calls do nothing.
    /// </summary>
    internal Action<string> FaultForTest { get; set; }

    public async Task<RepoSyncResult> SyncAsync(string target, string project = null,
        Func<SyncPreview, CancellationToken, Task<bool>> confirm = null,
        CancellationToken token = default, IProgress<string> progress = null)
    {
        // Without a stored key, no refresh or download happens and the result carries no preview.
        if (!keyStore.HasStoredKey) return new RepoSyncResult(caa.fqz.bzH(), null);
        // Trimming the trailing separator gives the containment checks and the lock hash a single
        // form of the same path.
        target = Path.TrimEndingDirectorySeparator(Path.GetFullPath(target));
        DeliveryPaths.NoLinks(target);
        if (project != null) DeliveryPaths.Name(project);
        var cache = Path.Combine(Path.GetFullPath(dataRoot), caa.fqz.BcO());
        // The target and the data root must not contain each other in either direction. Otherwise
        // the cache and staging would sit inside the delivered tree, or the sync would overwrite
        // its own cache.
        if (Contains(target, Path.GetFullPath(dataRoot)) || Contains(Path.GetFullPath(dataRoot), target))
            throw new IOException(caa.fqz.CCI());
        Directory.CreateDirectory(cache);
        DeliveryPaths.NoLinks(cache);
        // FileShare.None holds this file exclusively until the method returns, so a second sync on
        // the same data root fails to open it instead of interleaving.
        using var dataLock = new FileStream(Path.Combine(cache, caa.fqz.CCi()), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
        // Windows paths are uppercased, so differently cased spellings of one folder hash to the
        // same lock name; AuthorityPath uses the same rule.
        var normalized = OperatingSystem.IsWindows() ? target.ToUpperInvariant() : target;
        var identity = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(normalized)));
        var targetLocks = Path.Combine(Path.GetTempPath(), caa.fqz.CCJ());
        Directory.CreateDirectory(targetLocks);
        DeliveryPaths.NoLinks(targetLocks);
        // This lock sits in the temp folder and is keyed only by the target, so syncs with
        // different data roots still cannot write the same target at once.
        using var targetLock = new FileStream(Path.Combine(targetLocks, identity), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
        // Recover must run before the manifest is read, so that an interrupted transaction is
        // settled first and the manifest read reflects that.
        Recover(target, dataRoot); var previous = ReadManifest(target);
        // A non-empty folder with no manifest was not produced by this sync, so it is refused
        // rather than overwritten.
        if (Directory.Exists(target) && previous == null &&
            Directory.EnumerateFileSystemEntries(target).Any())
            throw new IOException(caa.fqz.CCj());
        var authorization = await keyClient.RefreshAsync(token);
        if (!authorization.CanDownload)
            return new RepoSyncResult(authorization.Status == caa.fqz.asI() ? caa.fqz.CCK() : authorization.Status, null);
        // The key revision is captured now so the locked apply step can detect a key change during
        // the download.
        var keyRevision = keyStore.Locked(state => state.Revision, true);
        var transaction = Guid.NewGuid().ToString(caa.fqz.UE());
        var staging = Path.Combine(cache, caa.fqz.CCk(), transaction);
        Directory.CreateDirectory(staging);
        var merged = Path.Combine(staging, caa.fqz.CCL());
        Directory.CreateDirectory(merged);
        var revisions = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var index = 0;
        foreach (var repo in authorization.Repos)
        {
            token.ThrowIfCancellationRequested();
            // Each repo gets its own numbered checkout folder under this transaction's staging
            // folder.
            var checkout = Path.Combine(staging, caa.fqz.Bcr() + index++);
            var revision = await deliverySource.DownloadAsync(repo, checkout, token, progress);
            foreach (var entry in Directory.EnumerateFileSystemEntries(checkout))
            {
                var name = Path.GetFileName(entry);
                if (name == caa.fqz.aSf()) continue;
                // This prefix is reserved for the sync's own files; Prepare and Recover also
                // exclude it.
                if (name.StartsWith(caa.fqz.BDP(), StringComparison.OrdinalIgnoreCase))
                    throw new IOException(caa.fqz.CCl());
                if (name.Equals(caa.fqz.Qf(), StringComparison.OrdinalIgnoreCase))
                {
                    // After a first sync, an ordinary sync leaves projects alone; projects are
                    // then only updated when one is named.
                    if (previous != null && project == null) continue;
                    DeliveryPaths.NoLinks(entry);
                    var projects = project != null
                        ? new[] { Path.Combine(entry, project) }.Where(Directory.Exists)
                        : Directory.EnumerateDirectories(entry);
                    foreach (var item in projects)
                    {
                        DeliveryPaths.Name(Path.GetFileName(item));
                        ValidateProject(item);
                        var destBase = caa.fqz.CCE() + Path.GetFileName(item);
                        var destination = Path.Combine(merged, destBase);
                        // Two repos supplying the same project or top-level name is an error,
                        // never a silent overwrite.
                        if (Directory.Exists(destination)) throw new IOException(caa.fqz.CCM());
                        VerifyFiles(item);
                        DeliveryPaths.Copy(item, destination);
                        // Records which repo revision supplied each merged entry, keyed by the
                        // same relative name that later appears in the operations.
                        revisions[destBase] = revision;
                    }
                    continue;
                }
                DeliveryPaths.Leaf(name);
                var destination2 = Path.Combine(merged, name);
                if (File.Exists(destination2) || Directory.Exists(destination2)) throw new IOException(caa.fqz.CCM());
                VerifyFiles(entry);
                DeliveryPaths.Copy(entry, destination2);
                revisions[name] = revision;
            }
        }
        // A named project must come from at least one repo.
        if (project != null && !Directory.Exists(Path.Combine(merged, caa.fqz.Qf(), project)))
            throw new IOException(caa.fqz.CCm());
        var prepared = Prepare(target, merged, previous, project);
        // Snapshots the project as it is in the target before confirmation; the locked step
        // compares it again to catch edits made while the preview was open.
        var expectation = project == null ? null : ProjectExpectation(target, project);
        var preview = Preview(target, merged, prepared, project) with
        {
            Expectation = project == null ? null :
                Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(expectation + caa.fqz.tN() + ProjectExpectation(merged, project))))
        };
        // Only project syncs ask for confirmation; without a confirm callback, the preview is
        // returned and nothing is applied.
        if (project != null && (confirm == null || !await confirm(preview, token))) return new RepoSyncResult(caa.fqz.CCN(), preview);
        var final = await keyClient.RefreshAsync(token);
        // The repo set must be exactly the same as at the first refresh, checked both ways; any
        // difference aborts before the target is touched.
        if (!final.CanDownload || final.Repos.Any(r => !authorization.Repos.Contains(r)) ||
            authorization.Repos.Any(r => !final.Repos.Contains(r)))
            return new RepoSyncResult(caa.fqz.CCe(), preview);
        token.ThrowIfCancellationRequested();
        // Everything that changes the target runs inside the key store lock, so the key cannot
        // change partway through applying.
        return keyStore.Locked(state =>
        {
            if (state.Key == null || state.Revision != keyRevision) return new RepoSyncResult(caa.fqz.CCe(), preview);
            if (project != null && expectation != ProjectExpectation(target, project)) throw new IOException(caa.fqz.CCF());
            string stampedManifest = null;
            var localManifest = Path.Combine(merged, caa.fqz.BnN());
            if (!Directory.Exists(localManifest)) throw new IOException(caa.fqz.CCf());
            if (Directory.Exists(localManifest))
            {
                LocalBuildFiles.Validate(localManifest);
                stampedManifest = transaction;
                // The local build files are copied into the cache under the transaction id and
                // checked again after the copy; the manifest then records this transaction id for
                // them.
                var accepted = Path.Combine(cache, caa.fqz.Bco(), transaction);
                DeliveryPaths.Copy(localManifest, accepted);
                LocalBuildFiles.Validate(accepted);
            }
            var files = new List<SyncFile>();
            foreach (var operation in prepared)
            {
                var destination = Path.Combine(merged, operation.Relative);
                // An operation whose entry is absent from merged is a removal. Removals add no
                // file records, so revisions is only looked up for names that were copied in.
                if (File.Exists(destination) || Directory.Exists(destination))
                    foreach (var file in File.Exists(destination) ? new[] { destination } : DeliveryPaths.Files(destination))
                    {
                        var relative = Path.GetRelativePath(merged, file).Replace('\\', '/');
                        files.Add(new SyncFile(relative, DeliveryPaths.Hash(file), revisions[operation.Relative.Replace('\\', '/')]));
                    }
            }
            // Earlier project records are kept, except those of the project being replaced. An
            // ordinary later sync does not touch projects, so all their records carry over.
            if (previous != null) files.AddRange(previous.Files.Where(f => f.Path.StartsWith(caa.fqz.CCE(), StringComparison.Ordinal) && (project == null || !f.Path.StartsWith(caa.fqz.CCE() + project + caa.fqz.RJ(), StringComparison.Ordinal))));
            Directory.CreateDirectory(target);
            // The journal goes to both the data root and the target before anything moves. Recover
            // only rolls back when the two copies are identical.
            var journal = new Journal(transaction, prepared, Directory.Exists(Path.Combine(target, caa.fqz.Qf())));
            Write(AuthorityPath(target, dataRoot), journal);
            Write(Path.Combine(target, caa.fqz.BDn()), journal);
            FaultForTest?.Invoke(caa.fqz.CCG());
            foreach (var operation in prepared)
            {
                token.ThrowIfCancellationRequested();
                var destination = Path.Combine(target, operation.Relative);
                var backup = Backup(target, transaction, operation.Index);
                // The old entry is moved aside, so the destination is empty before the copy and
                // can be restored from the backup.
                if (operation.HadOriginal) DeliveryPaths.Move(destination, backup);
                FaultForTest?.Invoke(caa.fqz.CCg());
                var source = Path.Combine(merged, operation.Relative);
                // When merged has no such entry, the original stays only in the backup, which
                // removes it from the target.
                if (File.Exists(source) || Directory.Exists(source)) DeliveryPaths.Copy(source, destination);
                FaultForTest?.Invoke(caa.fqz.CCH());
            }
            FaultForTest?.Invoke(caa.fqz.CCh());
            // The manifest is written only after every copy. A manifest whose transaction matches
            // the journal tells Recover the sync finished.
            Write(Path.Combine(target, caa.fqz.BDm()), new SyncManifest(1, transaction, stampedManifest, files));
            FaultForTest?.Invoke(caa.fqz.BCn());
            File.Delete(Path.Combine(target, caa.fqz.BDn()));
            File.Delete(AuthorityPath(target, dataRoot));
            return new RepoSyncResult(caa.fqz.asI(), preview);
        }, true);
    }

    /// <summary>
    /// Appending the separator stops "/data" from counting as containing "/database"; an exact
    /// match also counts.
    /// </summary>
    static bool Contains(string root, string path)
        => path.Equals(root, StringComparison.OrdinalIgnoreCase) || path.StartsWith(root.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Builds the case-insensitive union of the merged names and the current target names. Reserved
    /// names and the projects root are excluded. The union is sorted ordinally, and project folders
    /// are appended on a first or project sync. Example: merged {b, a} and target {a, c} give a, b,
    /// c with indices 0, 1, 2.
    /// </summary>
    static List<Operation> Prepare(string target, string merged, SyncManifest previous, string project)
    {
        var names = Directory.EnumerateFileSystemEntries(merged).Select(Path.GetFileName).Where(n => !string.Equals(n, caa.fqz.Qf(), StringComparison.OrdinalIgnoreCase)).Cast<string>();
        var current = Directory.Exists(target) ? Directory.EnumerateFileSystemEntries(target).Select(Path.GetFileName).Where(n => n != null && !n.StartsWith(caa.fqz.BDP(), StringComparison.OrdinalIgnoreCase) && !n.Equals(caa.fqz.Qf(), StringComparison.OrdinalIgnoreCase)).Cast<string>() : [];
        var names2 = names.Concat(current).Distinct(StringComparer.OrdinalIgnoreCase).Order(StringComparer.Ordinal).ToList();
        if (previous == null || project != null)
        {
            var projects = Path.Combine(merged, caa.fqz.Qf());
            if (Directory.Exists(projects)) names2.AddRange(Directory.EnumerateDirectories(projects).Select(p => caa.fqz.CCE() + Path.GetFileName(p)));
        }
        return names2.Select((name, i) => {
            var path = Path.Combine(target, name);
            DeliveryPaths.NoLinks(path);
            // An existing project in the target must still be a valid project before it is
            // replaced.
            if (name.StartsWith(caa.fqz.CCE(), StringComparison.Ordinal) && (Directory.Exists(path) || File.Exists(path))) ValidateProject(path);
            return new Operation(i, name, File.Exists(path) || Directory.Exists(path));
        }).ToList();
    }

    /// <summary>
    /// A current file is counted as changed if merged has the same relative path, and as removed
    /// otherwise. Every incoming file is also counted as changed, so new files appear as changed;
    /// Distinct drops the paths added twice.
    /// </summary>
    static SyncPreview Preview(string target, string merged, List<Operation> operations, string project)
    {
        var changed = new List<string>(); var removed = new List<string>();
        foreach (var operation in operations)
        {
            var current = Path.Combine(target, operation.Relative);
            var incoming = Path.Combine(merged, operation.Relative);
            foreach (var file in File.Exists(current) ? new[] { current } : Directory.Exists(current) ? DeliveryPaths.Files(current) : [])
            {
                var relative = Path.GetRelativePath(target, file).Replace('\\', '/');
                if (File.Exists(Path.Combine(merged, relative))) changed.Add(relative); else removed.Add(relative);
            }
            changed.AddRange((File.Exists(incoming) ? new[] { incoming } : Directory.Exists(incoming) ? DeliveryPaths.Files(incoming) : []).Select(f => Path.GetRelativePath(merged, f).Replace('\\', '/')));
        }
        return new SyncPreview(target, project, changed.Distinct().Order(StringComparer.Ordinal).ToArray(), removed.Order(StringComparer.Ordinal).ToArray(), null);
    }

    /// <summary>
    /// Joins each file's relative path and hash into one string; a missing project gives the fixed
    /// value from caa.fqz.BDJ().
    /// </summary>
    static string ProjectExpectation(string target, string project)
    {
        var root = Path.Combine(target, caa.fqz.Qf(), project);
        return Directory.Exists(root)
            ? string.Join(caa.fqz.tN(), DeliveryPaths.Files(root).Select(f => Path.GetRelativePath(root, f) + caa.fqz.QD() + DeliveryPaths.Hash(f)))
            : caa.fqz.BDJ();
    }

    /// <summary>
    /// A project needs a template file whose content parses as a JSON object. Parse failures and
    /// read failures become IOExceptions with different messages.
    /// </summary>
    static void ValidateProject(string path)
    {
        DeliveryPaths.NoLinks(path);
        var template = Path.Combine(path, caa.fqz.BDj());
        DeliveryPaths.NoLinks(template);
        if (!File.Exists(template)) throw new IOException(caa.fqz.BDK());
        try
        {
            using var document = JsonDocument.Parse(File.ReadAllText(template));
            if (document.RootElement.ValueKind != JsonValueKind.Object) throw new JsonException();
        }
        catch (JsonException) { throw new IOException(caa.fqz.BDk()); }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { throw new IOException(caa.fqz.BDL()); }
    }

    /// <summary>
    /// Looks at the first read of up to 128 bytes of each file and rejects any file whose text
    /// starts with the marker from caa.fqz.BDl().
    /// </summary>
    static void VerifyFiles(string path)
    {
        DeliveryPaths.NoLinks(path);
        foreach (var file in File.Exists(path) ? new[] { path } : DeliveryPaths.Files(path))
        {
            using var stream = File.OpenRead(file);
            var buffer = new byte[128];
            var count = stream.Read(buffer);
            if (Encoding.UTF8.GetString(buffer, 0, count).StartsWith(caa.fqz.BDl(), StringComparison.Ordinal))
                throw new IOException(caa.fqz.BDM());
        }
    }
    /// <summary>
    /// Returns null only when no manifest exists. A manifest with a wrong version, no file list or
    /// a malformed transaction id throws, so it is never treated as a fresh folder.
    /// </summary>
    public static SyncManifest ReadManifest(string target)
    {
        var path = Path.Combine(target, caa.fqz.BDm());
        DeliveryPaths.NoLinks(path);
        if (!File.Exists(path)) return null;
        var manifest = JsonSerializer.Deserialize<SyncManifest>(File.ReadAllText(path), Json);
        if (manifest?.Version != 1 || manifest.Files == null || !Guid.TryParseExact(manifest.Transaction, caa.fqz.UE(), out _))
            throw new IOException(caa.fqz.BDN());
        return manifest;
    }

    /// <summary>
    /// When the manifest's transaction matches the journal's, the sync had finished and only the
    /// journal copies are deleted. Otherwise the operations are undone from their backups before
    /// the journal copies are deleted.
    /// </summary>
    public static void Recover(string target, string dataRoot)
    {
        var path = Path.Combine(target, caa.fqz.BDn());
        DeliveryPaths.NoLinks(path);
        if (!File.Exists(path)) return;
        var journal = JsonSerializer.Deserialize<Journal>(File.ReadAllText(path), Json) ?? throw new IOException(caa.fqz.BDO());
        if (!Guid.TryParseExact(journal.Transaction, caa.fqz.UE(), out _) || journal.Operations == null) throw new IOException(caa.fqz.BDO());
        // A missing manifest gives null, which never matches a parsed transaction, so the
        // transaction is rolled back.
        if (ReadManifest(target)?.Transaction != journal.Transaction)
        {
            var authority = AuthorityPath(target, dataRoot);
            DeliveryPaths.NoLinks(authority);
            if (!File.Exists(authority) || File.ReadAllText(authority) != File.ReadAllText(path))
                throw new IOException(caa.fqz.BDo());
            // Operations are undone in reverse order. Each must be a single leaf name or a project
            // under the projects root, must not use the reserved prefix, and must have a
            // non-negative index.
            foreach (var operation in journal.Operations.AsEnumerable().Reverse())
            {
                var parts = operation.Relative.Split('/');
                if (parts.Length == 1) DeliveryPaths.Leaf(parts[0]);
                else if (parts.Length == 2 && parts[0] == caa.fqz.Qf()) DeliveryPaths.Name(parts[1]);
                else throw new IOException(caa.fqz.BDO());
                if (parts[0].StartsWith(caa.fqz.BDP(), StringComparison.OrdinalIgnoreCase) || operation.Index < 0)
                    throw new IOException(caa.fqz.BDO());
                var destination = Path.Combine(target, operation.Relative);
                var backup = Backup(target, journal.Transaction, operation.Index);
                // Restores by copying, so the backup is kept. With no backup and no original, the
                // entry was created by the sync and is deleted.
                if (File.Exists(backup) || Directory.Exists(backup)) { DeliveryPaths.Delete(destination); DeliveryPaths.Copy(backup, destination); }
                else if (!operation.HadOriginal) DeliveryPaths.Delete(destination);
            }
            var projects = Path.Combine(target, caa.fqz.Qf());
            // The projects folder is removed only if the journal says it did not exist before and
            // it is now empty.
            if (!journal.HadProjectsRoot && Directory.Exists(projects) && !Directory.EnumerateFileSystemEntries(projects).Any()) Directory.Delete(projects);
        }
        File.Delete(path);
        File.Delete(AuthorityPath(target, dataRoot));
    }

    /// <summary>
    /// Uses the same normalisation as the target lock, so every spelling of the target maps to one
    /// journal file in the data root's cache.
    /// </summary>
    static string AuthorityPath(string target, string dataRoot)
    {
        var normalized = Path.TrimEndingDirectorySeparator(Path.GetFullPath(target));
        if (OperatingSystem.IsWindows()) normalized = normalized.ToUpperInvariant();
        var identity = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(normalized)));
        return Path.Combine(dataRoot, caa.fqz.BcO(), caa.fqz.BDp(), identity + caa.fqz.auY());
    }

    /// <summary>
    /// Backups live inside the target under a per-transaction folder, one slot per operation index,
    /// formatted with the invariant culture.
    /// </summary>
    static string Backup(string target, string transaction, int index)
        => Path.Combine(target, caa.fqz.BDQ(), transaction, index.ToString(CultureInfo.InvariantCulture));

    /// <summary>
    /// Every journal and manifest is serialised with the shared options and written through
    /// LicenseStore.AtomicWrite.
    /// </summary>
    static void Write<T>(string path, T value) => LicenseStore.AtomicWrite(path, JsonSerializer.Serialize(value, Json));
}

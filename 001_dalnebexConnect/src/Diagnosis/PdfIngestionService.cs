/*
 * Keeps two derived views of a PDF folder in step with the source files: a vector search index of
 * embedded text chunks, and a plain-text mirror with one file per page. SyncVectorIndexAsync loads
 * the index once and hashes every PDF under DocsPath. It drops chunks of vanished files,
 * re-extracts, filters, chunks and embeds only files whose SHA-256 differs, then saves the index
 * and a JSON summary. SyncMirrorAsync compares the same hashes against a manifest to rewrite
 * per-page folders. Each sync has its own semaphore, so index and mirror runs can overlap;
 * GetStatus reads the persisted summary until the index is loaded, then live index data.
 */
using System.Text.Json;
using Microsoft.Extensions.Logging;
using dalnebex.Connect.Core;
using UglyToad.PdfPig;
using UglyToad.PdfPig.DocumentLayoutAnalysis.TextExtractor;

namespace dalnebex.Connect.Diagnosis;

public sealed class PdfIngestionService
{
    /// <summary>
    /// Number of chunk texts per embedding call; a file with 40 chunks takes three calls of 16, 16
    /// and 8.
    /// </summary>
    private const int EmbeddingBatchSize = 16;

    // Pipeline-Stand des CLI-Spiegels – im Manifest gespeichert. Künftige
    // Extraktions-/Filter-Änderungen am Mirror erhöhen diese Zahl; ein
    // veraltetes Manifest (fehlende/ältere Version) löst beim nächsten Lauf
    // einen kompletten Mirror-Neuaufbau aus (alte Mirror-Ordner löschen,
    // vollständiger Re-Run).
    internal const int MirrorPipelineVersion = 1;

    private readonly DiagnosisOptions _options;
    private readonly VectorIndex _index;
    private readonly IEmbeddingProvider _embeddings;
    private readonly ILogger<PdfIngestionService>? _logger;
    private readonly RagBundleStartupState _startupState;
    private readonly string _indexPath;
    private readonly string _summaryPath;
    /// <summary>
    /// Only one index sync runs at a time; a second caller waits for the first instead of skipping.
    /// </summary>
    private readonly SemaphoreSlim _syncGate = new(1, 1);
    private readonly SemaphoreSlim _mirrorGate = new(1, 1);   // eigener Lock – kollidiert nicht mit dem Such-Index-Sync
    /// <summary>
    /// GetStatus copies _loadResult, _lastSuccessfulSyncUtc and _lastSyncError under this lock so
    /// it reports one consistent snapshot.
    /// </summary>
    private readonly object _statusLock = new();
    /// <summary>
    /// Set once the index file has been loaded; GetStatus switches from the persisted summary to
    /// the live index on this flag.
    /// </summary>
    private volatile bool _loaded;
    /// <summary>
    /// True only while a sync holds _syncGate; GetStatus reports it as building in both the cold
    /// and warm branches.
    /// </summary>
    private volatile bool _indexing;
    private VectorIndex.LoadResult _loadResult;
    private DateTime? _lastSuccessfulSyncUtc;
    private string? _lastSyncError;

    private static readonly JsonSerializerOptions SummaryJson = new()
    {
        PropertyNamingPolicy        = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true,
    };

    // Zuletzt persistierter Index-Stand, damit der Status auch vor dem ersten Laden verfügbar ist.
    private sealed record IndexSummary(int Version, int Docs, int Chunks, int Dim, string? EmbeddingModel,
        DateTime? LastSuccessfulSyncUtc);

    // Persistierter Zustand für --claude-cli: welcher PDF-Hash liegt als Mirror
    // vor und wie viele Seiten exportiert sind. Damit spart ein Neustart den
    // gesamten PDF-Text-Extraktions-Lauf, solange sich an der Quelle nichts
    // geändert hat.
    private sealed record MirrorFile(string Sha256, int Pages);
    /// <summary>
    /// Keys are relative PDF paths compared case-insensitively, matching the found dictionary in
    /// SyncMirrorAsync. A manifest without PipelineVersion deserializes it as 0, which differs from
    /// MirrorPipelineVersion and forces a full rebuild.
    /// </summary>
    private sealed class MirrorManifest
    {
        public int PipelineVersion { get; init; }
        public Dictionary<string, MirrorFile> Files { get; init; }
            = new(StringComparer.OrdinalIgnoreCase);
    }
    /// <summary>
    /// Indented output keeps the manifest readable on disk; camel-case names are read back
    /// case-insensitively.
    /// </summary>
    private static readonly JsonSerializerOptions MirrorJson = new()
    {
        PropertyNamingPolicy        = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true,
        WriteIndented               = true,
    };

    public PdfIngestionService(DiagnosisOptions options, VectorIndex index, IEmbeddingProvider embeddings,
        ILogger<PdfIngestionService>? logger = null, RagBundleStartupState? startupState = null)
    {
        _options = options;
        _index   = index;
        _embeddings = embeddings;
        _logger  = logger;
        // Without a startup state the service behaves as if no bundle were present, so the faulted
        // checks in sync and status never fire.
        _startupState = startupState ?? RagBundleStartupState.NoBundle;
        _indexPath   = Path.Combine(options.IndexRuntimeDir, LanguageTexts.Localized(LanguageText.Diagnose_IndexFileName));
        _summaryPath = Path.Combine(options.IndexRuntimeDir, LanguageTexts.Localized(LanguageText.Diagnose_SummaryFileName));

        // Migration: alter Index aus CommentsDir ins Laufzeit-Defaultverzeichnis
        // verschieben (frisch in CommentsDir erstellte Dateien bleiben davon unberührt).
        string legacy = Path.Combine(options.CommentsDir, LanguageTexts.Localized(LanguageText.Diagnose_IndexFileName));
        // Migration failures are only logged, so a locked or unreadable legacy file never stops
        // construction, and the next start tries again.
        try
        {
            if (File.Exists(legacy) && !File.Exists(_indexPath))
            {
                Directory.CreateDirectory(options.IndexRuntimeDir);
                // Moves only when no index exists yet at the runtime location, so an existing
                // runtime index is never overwritten by the legacy copy.
                File.Move(legacy, _indexPath);
                _logger?.LogInformation(LanguageTexts.PdfIngestion_MigratedLegacyIndex);
            }
            else if (File.Exists(legacy))
            {
                // When both files exist the runtime copy wins and the legacy one is discarded.
                File.Delete(legacy);   // bereits migriert
            }
        }
        catch (Exception ex)
        {
            _logger?.LogWarning(ex, LanguageTexts.PdfIngestion_MigrateLegacyFailed);
        }
    }

    /// <summary>
    /// Inkrementelle Synchronisation ohne erzwungenen Index-Build: nicht indizierte
    /// PDFs werden eingebettet, veränderte (Hash) neu, gelöschte entfernt. Bei
    /// Embedding-Modellwechsel (Meta-Vergleich in <see cref="VectorIndex.Load"/>)
    /// wird der Index einmalig neu aufgebaut und gespeichert.
    /// </summary>
    public Task SyncAsync(CancellationToken ct = default) => SyncVectorIndexAsync(ct);

    public async Task SyncVectorIndexAsync(CancellationToken ct = default)
    {
        // Checked before waiting on the gate, so a damaged bundle fails at once and never reaches
        // Load.
        if (_startupState.IsFaulted) throw new InvalidOperationException(LanguageTexts.Diagnose_BundleDamaged + _startupState.Error);
        await _syncGate.WaitAsync(ct);
        // syncOk marks a run that reached the end; runError can still hold a single file's failure
        // from that run, in which case the error is recorded but the last-success time stays
        // unchanged.
        bool syncOk = false;
        string? runError = null;
        _indexing = true;
        try
        {
            bool changed = false;
            // Load runs once per instance; later syncs work on the in-memory index and only
            // compare file hashes.
            if (!_loaded)
            {
                _loadResult = _index.Load(_indexPath);
                _loaded = true;
                // The validation result can force a save even when no file changed.
                var meta = _index.ValidateEmbeddingModel(_options.EmbeddingModel);
                switch (meta)
                {
                    case VectorIndex.MetaValidation.MetaMissing:
                        // Vektoren ohne Modell-Meta: einmalig für das aktuell konfigurierte
                        // Modell taggen und den Index speichern.
                        changed = true;
                        break;
                    case VectorIndex.MetaValidation.Match:
                        break;
                    case VectorIndex.MetaValidation.Mismatch:
                        _logger?.LogWarning(LanguageTexts.PdfIngestion_EmbeddingModelChanged, _options.EmbeddingModel);
                        changed = true;  // Vektoren existieren, aber anderes Modell -> rebuild below
                        break;
                }
            }

            string docsRoot = Path.GetFullPath(_options.DocsPath);
            // A missing docs folder counts as a successful run with nothing to do; indexed files
            // are kept rather than removed here, and the index is saved only if the model tag
            // changed and chunks exist.
            if (!Directory.Exists(docsRoot))
            {
                if (changed && _index.ChunkCount > 0) _index.Save(_indexPath, _options.EmbeddingModel);
                syncOk = true;
                return;
            }

            // 1) Eingelesenes Korpus (Hash je *.pdf) – lesen einmalig vor dem Edit.
            var corpus = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var file in Directory.EnumerateFiles(docsRoot, "*.pdf", SearchOption.AllDirectories))
            {
                // Forward-slash relative paths are the index keys, and CategoryOf splits on '/'.
                string rel = Path.GetRelativePath(docsRoot, file).Replace('\\', '/');
                // Every PDF is hashed on each run, unchanged ones too, because the hash comparison
                // below is how changes are found.
                corpus[rel] = ComputeSha256(file);
            }

            // 2) Entfernte Dateien → Chunks raus.
            foreach (string indexedFile in _index.GetIndexedFiles())
            {
                if (!corpus.ContainsKey(indexedFile))
                {
                    _index.RemoveFile(indexedFile);
                    changed = true;
                    _logger?.LogInformation(LanguageTexts.PdfIngestion_RemovedFromIndex, indexedFile);
                }
            }

            // 3) Neue / geänderte Dateien → embedden + ersetzen.
            foreach (var (rel, sha) in corpus)
            {
                ct.ThrowIfCancellationRequested();
                // A file with no stored hash never matches a hex digest, so new files fall through
                // to extraction.
                if (string.Equals(_index.GetFileHash(rel), sha, StringComparison.Ordinal)) continue;

                string pdfPath = Path.Combine(docsRoot, rel.Replace('/', Path.DirectorySeparatorChar));
                List<DocChunk> built;
                try
                {
                    // An extraction or chunking failure skips the file and keeps its old chunks
                    // and hash, so it is retried on the next run.
                    var pages = FilterPageTexts(ExtractPageTexts(pdfPath), rel);
                    built = PdfChunker.BuildChunks(rel, CategoryOf(rel), pages);
                }
                catch (Exception ex)
                {
                    // Only the message of the last failing file survives in runError.
                    runError = ex.Message;
                    _logger?.LogWarning(ex, LanguageTexts.PdfIngestion_ExtractFailed, rel);
                    continue;
                }

                try
                {
                    // An embedding failure also keeps the old entry; cancellation is rethrown, so
                    // the run stops without saving and without touching status or summary.
                    var withVec = await EmbedChunksAsync(built, ct);
                    // Stores chunks and new hash together, so the next run skips this file unless
                    // its content changes again.
                    _index.SetFileChunks(rel, sha, withVec);
                    changed = true;
                    _logger?.LogInformation(LanguageTexts.PdfIngestion_Indexed, rel, withVec.Count);
                }
                catch (OperationCanceledException)
                {
                    throw;
                }
                catch (Exception ex)
                {
                    runError = ex.Message;
                    _logger?.LogWarning(ex, LanguageTexts.PdfIngestion_EmbedFailed, rel);
                }
            }

            // Saved only when something changed, tagged with the configured embedding model.
            if (changed) _index.Save(_indexPath, _options.EmbeddingModel);
            syncOk = true;
        }
        finally
        {
            _indexing = false;
            // Status and summary are updated only for runs that reached the end; an exception
            // leaves the previous values.
            if (syncOk)
            {
                lock (_statusLock)
                {
                    _lastSyncError = runError;
                    if (runError is null) _lastSuccessfulSyncUtc = DateTime.UtcNow;
                }
                WriteSummary();
            }
            // Released in every case, including cancellation and exceptions, so later syncs can
            // proceed.
            _syncGate.Release();
        }
    }

    /// <summary>
    /// Baut das Claude-CLI-Spiegelverzeichnis aus dem gescannten Korpus auf –
    /// je PDF ein Ordner (relPfad ohne ".pdf") mit einer Datei je Seite,
    /// Inhalt: Kopfzeilen (# SOURCE_FILE / # PROJECT_ROOT = Seitennummer) + gefilterter Seitentext.
    /// Manifest (SHA-256-Hash je Datei) verhindert bei unverändertem
    /// Korpus einen erneuten Extraktionslauf. Seiten,
    /// deren Quelldatei weg ist, werden entfernt.
    /// </summary>
    public async Task<string> SyncMirrorAsync(CancellationToken ct = default)
    {
        // Returns the full mirror root. Example: "manuals/pump.pdf" with three pages becomes
        // folder manuals/pump holding page_0001 to page_0003. A failed extraction is only logged
        // and leaves that document's previous folder and manifest entry; it is not recorded in the
        // status.
        await _mirrorGate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            string mirrorRoot = Path.GetFullPath(_options.ClaudeCliMirrorDir);
            Directory.CreateDirectory(mirrorRoot);
            string manifestPath = Path.Combine(mirrorRoot, LanguageTexts.Localized(LanguageText.Diagnose_MirrorManifestFileName));
            var manifest = LoadMirrorManifest(manifestPath);

            // Altes Pipeline-Stand-Manifest (oder keines – Defaultwert 0): Voll-
            // Neuerstellung. Aeltere Dokumentordner werden geloescht,
            // dann normaler Voll-Lauf. Ausloeser = MirrorPipelineVersion-Bump in einem Release.
            if (manifest.PipelineVersion != MirrorPipelineVersion)
            {
                // Every subfolder of the mirror root is deleted, not only those listed in the
                // manifest.
                foreach (string dir in Directory.EnumerateDirectories(mirrorRoot))
                    Directory.Delete(dir, recursive: true);
                manifest = new MirrorManifest { PipelineVersion = MirrorPipelineVersion };
            }

            // A blank corpus path finds nothing, so the orphan step below removes every mirrored
            // document.
            string? corpusRoot = string.IsNullOrWhiteSpace(_options.ClaudeCliCorpusPath)
                ? null : Path.GetFullPath(_options.ClaudeCliCorpusPath);
            var found = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);   // relPfad -> sha

            if (corpusRoot is not null && Directory.Exists(corpusRoot))
            {
                foreach (string file in Directory.EnumerateFiles(corpusRoot, "*.pdf", SearchOption.AllDirectories))
                {
                    ct.ThrowIfCancellationRequested();
                    string rel = Path.GetRelativePath(corpusRoot, file).Replace('\\', '/');
                    string sha = ComputeSha256(file);
                    // Recorded before extraction, so a file whose extraction fails is not treated
                    // as orphaned and deleted below.
                    found[rel] = sha;

                    // Mirror-Layout: je PDF ein Ordner mit einer Datei je Seite –
                    // dateibasiertes Grep arbeitet dann nur auf EINER Seite je Treffer.
                    // Jede Seite (page_NNNN.md) beginnt mit den Kopfzeilen, die ClaudeCliChatProvider prüft.
                    if (!manifest.Files.TryGetValue(rel, out var prev)
                        || !string.Equals(prev.Sha256, sha, StringComparison.Ordinal)
                        || !Directory.Exists(MirrorDocumentDirectory(mirrorRoot, rel)))
                    {
                        List<string> pages;
                        try
                        {
                            pages = FilterPageTexts(ExtractPageTexts(file), rel);
                        }
                        catch (Exception ex)
                        {
                            _logger?.LogWarning(ex, LanguageTexts.PdfIngestion_ExtractFailed, rel);
                            continue;
                        }
                        string documentDirectory = MirrorDocumentDirectory(mirrorRoot, rel);
                        // Ordner komplett neu anlegen, damit bei weniger Seiten keine Altseiten zurueckbleiben.
                        if (Directory.Exists(documentDirectory)) Directory.Delete(documentDirectory, recursive: true);
                        Directory.CreateDirectory(documentDirectory);
                        // Page numbers are 1-based and zero-padded to four digits so files sort in
                        // page order; i = 0 writes page_0001.
                        for (int i = 0; i < pages.Count; i++)
                        {
                            string file2 = Path.Combine(documentDirectory, $"page_{i + 1:D4}{LanguageTexts.Localized(LanguageText.Diagnose_MirrorPageExtension)}");
                            // Each page starts with two header lines, the relative source path and
                            // the 1-based page number, followed by the filtered page text.
                            string header = $"# SOURCE_FILE: {rel}{Environment.NewLine}# PROJECT_ROOT: {i + 1}{Environment.NewLine}";
                            await File.WriteAllTextAsync(file2, header + pages[i], ct).ConfigureAwait(false);
                        }
                        manifest.Files[rel] = new MirrorFile(sha, pages.Count);
                    }
                }
            }

            // Verwaiste Einträge entfernen (Quell-PDF gelöscht/umbenannt).
            foreach (string rel in manifest.Files.Keys.Where(r => !found.ContainsKey(r)).ToArray())
            {
                string documentDirectory = MirrorDocumentDirectory(mirrorRoot, rel);
                if (Directory.Exists(documentDirectory)) Directory.Delete(documentDirectory, recursive: true);
                manifest.Files.Remove(rel);
            }

            // The manifest is written on every run, even if nothing changed.
            await SaveMirrorManifestAsync(manifestPath, manifest, ct).ConfigureAwait(false);
            return mirrorRoot;
        }
        finally
        {
            _mirrorGate.Release();
        }
    }

    /// <summary>
    /// Anzahl Mirror-Seiten-Dateien – über alle Unterordner (Pro-PDF-Layout).
    /// Mirror nicht vorhanden ergibt 0.
    /// </summary>
    public int GetMirrorPageCount()
    {
        try
        {
            // Counts files with the page extension in all subfolders of the configured path; a
            // missing folder or any IO error gives 0 instead of throwing.
            return Directory.Exists(_options.ClaudeCliMirrorDir)
                ? Directory.EnumerateFiles(_options.ClaudeCliMirrorDir, "*" + LanguageTexts.Localized(LanguageText.Diagnose_MirrorPageExtension), SearchOption.AllDirectories).Count()
                : 0;
        }
        catch { return 0; }
    }

    public DiagnoseIndexStatus GetStatus()
    {
        // A faulted bundle is reported as corrupt with zero counts and the bundle's error text.
        if (_startupState.IsFaulted) return new(LanguageTexts.Diagnose_IndexCorrupt, 0, 0, 0, null, null, _startupState.Error);
        // Read once so the returned state and the chosen branch rest on the same value.
        bool idx = _indexing;
        if (!_loaded)
        {
            // Kalt: zuletzt persistierten Stand aus der Summary lesen, damit der Status
            // nach Neustart nicht "missing" zeigt.
            var prev = ReadSummary();
            // Before the first load the persisted summary stands in for the index; for example, a
            // summary with 120 chunks and no running sync reports ready, and no summary reports
            // missing.
            if (prev is null) return new(idx ? LanguageTexts.Diagnose_IndexBuilding : LanguageTexts.Diagnose_IndexMissing, 0, 0, 0, null, null, null);
            string s = prev.Chunks > 0 ? LanguageTexts.Diagnose_IndexReady : LanguageTexts.Diagnose_IndexEmpty;
            return new(idx ? LanguageTexts.Diagnose_IndexBuilding : s, prev.Docs, prev.Chunks, prev.Dim,
                       prev.EmbeddingModel, prev.LastSuccessfulSyncUtc, null);
        }
        VectorIndex.LoadResult loadResult;
        DateTime? syncUtc;
        string? lastErr;
        lock (_statusLock)
        {
            loadResult = _loadResult;
            syncUtc = _lastSuccessfulSyncUtc;
            lastErr = _lastSyncError;
        }
        int docs = _index.GetIndexedFiles().Count;
        int chunks = _index.ChunkCount;
        // Priority: building, then ready when any chunk exists, then corrupt if the load said so,
        // else empty; a corrupt load that has since been refilled by a sync shows as ready.
        string state = idx
            ? LanguageTexts.Diagnose_IndexBuilding
            : chunks > 0 ? LanguageTexts.Diagnose_IndexReady
                         : loadResult == VectorIndex.LoadResult.Corrupt ? LanguageTexts.Diagnose_IndexCorrupt
                                                                        : LanguageTexts.Diagnose_IndexEmpty;
        return new(state, docs, chunks, _index.Meta?.Dimension ?? 0, _index.Meta?.EmbeddingModel, syncUtc, lastErr);
    }

    /// <summary>
    /// Failures are only logged, so a summary write error never fails a sync that already saved the
    /// index.
    /// </summary>
    private void WriteSummary()
    {
        try
        {
            DateTime? syncUtc;
            lock (_statusLock)
            {
                syncUtc = _lastSuccessfulSyncUtc;
            }
            var summary = new IndexSummary(
                Version: 3, Docs: _index.GetIndexedFiles().Count, Chunks: _index.ChunkCount,
                Dim: _index.Meta?.Dimension ?? 0, EmbeddingModel: _index.Meta?.EmbeddingModel,
                LastSuccessfulSyncUtc: syncUtc);
            Directory.CreateDirectory(_options.IndexRuntimeDir);
            // Written to a temporary file and then moved over the target, so a failed write leaves
            // the previous summary in place.
            string tmp = _summaryPath + ".tmp";
            File.WriteAllText(tmp, JsonSerializer.Serialize(summary, SummaryJson));
            File.Move(tmp, _summaryPath, overwrite: true);
        }
        catch (Exception ex)
        {
            _logger?.LogWarning(ex, LanguageTexts.PdfIngestion_PersistSummaryFailed);
        }
    }

    private IndexSummary? ReadSummary()
    {
        try
        {
            if (!File.Exists(_summaryPath)) return null;
            return JsonSerializer.Deserialize<IndexSummary>(File.ReadAllText(_summaryPath), SummaryJson);
        }
        catch { return null; }   // Datei fehlt / beschädigt -> null = "data not available"
    }

    /// <summary>
    /// Returns copies of the input chunks with Vector set, in input order; vectors[i] must line up
    /// with batch[i]. Empty input makes no calls and returns an empty list, and any provider error
    /// propagates to the caller, where it counts as an embed failure for that file.
    /// </summary>
    private async Task<List<DocChunk>> EmbedChunksAsync(List<DocChunk> chunks, CancellationToken ct)
    {
        if (_embeddings is null)
        {
            // Fail-fast statt fehlender Vektoren.
            throw new InvalidOperationException(LanguageTexts.PdfIngestion_EmbeddingProviderNotWired);
        }
        var result = new List<DocChunk>(chunks.Count);
        for (int offset = 0; offset < chunks.Count; offset += EmbeddingBatchSize)
        {
            // Skip/Take slices the next batch; the last batch holds the remainder, e.g. 8 chunks
            // when 40 are split by 16.
            var batch = chunks.Skip(offset).Take(EmbeddingBatchSize).ToList();
            var vectors = await _embeddings.EmbedAsync(batch.Select(c => c.Text).ToList(), ct);
            for (int i = 0; i < batch.Count; i++)
                result.Add(batch[i] with { Vector = vectors[i] });
        }
        return result;
    }

    /// <summary>
    /// The first path segment is the category: "hydraulics/pump.pdf" gives "hydraulics". A file at
    /// the root (slash = -1) or a path starting with '/' (slash = 0) gets the localized root
    /// category.
    /// </summary>
    internal static string CategoryOf(string relPath)
    {
        int slash = relPath.IndexOf('/');
        return slash > 0 ? relPath[..slash] : LanguageTexts.Diagnose_CategoryRoot;
    }

    /// <summary>
    /// Produces a 64-character uppercase hex digest; both syncs compare these ordinally, so stored
    /// and fresh hashes must come from this same method.
    /// </summary>
    private static string ComputeSha256(string path)
    {
        using var stream = File.OpenRead(path);
        return Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(stream));
    }

    /// <summary>Pro-PDF-Spiegel-Ordner: Mirror-Root / relPfad ohne ".pdf".</summary>
    private static string MirrorDocumentDirectory(string mirrorRoot, string relativePdf)
    {
        // "a/b.pdf" becomes mirrorRoot/a/b with the platform's separators; the fallback keeps the
        // relative path as is if ChangeExtension returns null.
        string noExt = Path.ChangeExtension(relativePdf.Replace('/', Path.DirectorySeparatorChar), null) ?? relativePdf;
        return Path.Combine(mirrorRoot, noExt);
    }

    /// <summary>
    /// A missing or unreadable manifest yields an empty one with PipelineVersion 0, which triggers
    /// the full mirror rebuild in SyncMirrorAsync.
    /// </summary>
    private static MirrorManifest LoadMirrorManifest(string path)
    {
        try
        {
            if (File.Exists(path))
                return JsonSerializer.Deserialize<MirrorManifest>(File.ReadAllText(path), MirrorJson) ?? new();
        }
        catch { /* beschädigtes Manifest = kompletter Neuaufbau */ }
        return new();
    }

    private static async Task SaveMirrorManifestAsync(string path, MirrorManifest manifest, CancellationToken ct)
    {
        // Written to a temporary file and moved over the target, so an interrupted write leaves
        // the previous manifest readable.
        string tmp = path + ".tmp";
        await File.WriteAllTextAsync(tmp, JsonSerializer.Serialize(manifest, MirrorJson), ct).ConfigureAwait(false);
        File.Move(tmp, path, overwrite: true);
    }

    /// <summary>
    /// Returns one string per page in document order, so list index plus one is the page number
    /// used by the mirror file names. A file that cannot be opened throws to the caller.
    /// </summary>
    private static List<string> ExtractPageTexts(string pdfPath)
    {
        var pages = new List<string>();
        using var document = PdfDocument.Open(pdfPath);

        foreach (var page in document.GetPages())
        {
            string text;
            try
            {
                // A per-page failure of the content-order extractor falls back to the page's plain
                // text, so one bad page does not drop the whole document.
                text = ContentOrderTextExtractor.GetText(page, false) ?? string.Empty;
            }
            catch
            {
                // Schadhafte Content-Streams: einfacher Seitentext als Fallback.
                text = page.Text ?? string.Empty;
            }

            pages.Add(text);
        }

        return pages;
    }

    /// <summary>
    /// Seitentexte am Ingestion-Eintrittspunkt filtern (bevor chunken & indexieren).
    /// Verhalten: <see cref="PdfPageNoiseFilter"/>.
    /// </summary>
    private List<string> FilterPageTexts(IReadOnlyList<string> pages, string sourceFile)
    {
        // Keeps one entry per page even if filtering empties it, preserving page numbering; each
        // page is labeled like "dir/file.pdf#p3" for the filter's logging.
        var filtered = new List<string>(pages.Count);
        for (int i = 0; i < pages.Count; i++)
            filtered.Add(PdfPageNoiseFilter.Filter(pages[i], _logger, $"{sourceFile}#p{i + 1}"));
        return filtered;
    }
}

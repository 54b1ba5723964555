using System.Diagnostics;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Extensions.Logging;

namespace dalnebex.Connect.Diagnosis;

/// <summary>
/// Orchestrates the RAG flow: (Re-)Ingestion → Retrieval (vector search, top-K)
/// → LLM answer with inline citations → structured result.
/// </summary>
public sealed class DiagnosisService
{
    /// <summary>Per-request budget for the cloud leg of a comparison run. Taken from the
    /// configured cloud chat timeout: if the leg times out, its error is reported and the
    /// other leg's answer is still returned.</summary>
    internal TimeSpan CloudLegTimeout { get; set; }

    /// <summary>Cap on the normalized <c>machine_context</c>. Longer values are truncated
    /// because the value is embedded verbatim into the query text and the comparison log.</summary>
    internal const int MaxMachineContextChars = 2600;

    /// <summary>Cap on client-named <c>doc_hints</c> — the soft (boosted, never filtered)
    /// relevance boost. Bounded like every client list, because the boost scans every hint
    /// against all candidates.</summary>
    internal const int MaxDocHints = 10;

    private readonly DiagnosisOptions _options;
    private readonly VectorIndex _index;
    private readonly PdfIngestionService _ingestion;
    private readonly IEmbeddingProvider _embeddings;
    private readonly IRerankProvider _rerank;
    private readonly IRagSearchService _ragSearch;
    private readonly ILogger<DiagnosisService>? _logger;
    private readonly IReadOnlyDictionary<string, IDiagnosisChatProvider> _chatProviders;
    private readonly ComparisonLog? _comparisonLog;

    public DiagnosisService(
        HttpClient http,
        DiagnosisOptions options,
        VectorIndex index,
        PdfIngestionService ingestion,
        IEmbeddingProvider embeddings,
        ILogger<DiagnosisService>? logger = null,
        IRerankProvider? rerank = null,
        // Optional file tools for the cloud provider.
        IDiagnosisToolProvider? toolProvider = null)
        : this(
            options,
            index,
            ingestion,
            embeddings,
            [new RequestyChatProvider(http, options, toolProvider: toolProvider)],
            logger,
            rerank,
            comparisonLog: null)
    {
    }

    public DiagnosisService(
        DiagnosisOptions options,
        VectorIndex index,
        PdfIngestionService ingestion,
        IEmbeddingProvider embeddings,
        IEnumerable<IDiagnosisChatProvider> chatProviders,
        ILogger<DiagnosisService>? logger = null,
        IRerankProvider? rerank = null,
        ComparisonLog? comparisonLog = null,
        // Shared implementation of retrieval. When null the service builds the
        // default instance over the same options/index/ingestion/embeddings/rerank.
        IRagSearchService? ragSearch = null)
    {
        _options = options;
        _index = index;
        _ingestion = ingestion;
        _embeddings = embeddings;
        // The same rerank instance also goes into the default RagSearchService below, so retrieval
        // always reranks with the provider held here.
        _rerank = rerank ?? new NoopRerankProvider();
        _ragSearch = ragSearch ?? new RagSearchService(options, index, ingestion, embeddings, _rerank);
        _logger = logger;
        // Keys are compared case-insensitively. ToDictionary throws ArgumentException if two
        // providers share a name under that comparison.
        _chatProviders = chatProviders.ToDictionary(static provider => provider.Name, StringComparer.OrdinalIgnoreCase);
        _comparisonLog = comparisonLog;
        // This timeout is applied only in both mode; a single cloud request has no budget of its
        // own here.
        CloudLegTimeout = TimeSpan.FromSeconds(options.CloudChatTimeoutSeconds);
    }

    public async Task<DiagnoseResult> DiagnoseAsync(DiagnoseRequest request, CancellationToken ct = default)
    {
        // Normalize once, at the service entry point, so every provider and the
        // comparison log see exactly the value the LLM gets. Gated by MachineContext:
        // when off, the field is neither forwarded nor persisted.
        var machineContext = _options.MachineContext
            ? NormalizeMachineContext(request.MachineContext, _options.GlobalContext)
            : null;
        // Every later step sees the normalized value, which is null whenever MachineContext is
        // off.
        request = request with { MachineContext = machineContext };
        var result = await DiagnoseCoreAsync(request, ct).ConfigureAwait(false);
        // Drawing links are added after the comparison log is written, so the logged result lacks
        // the extra drawing sources.
        return LinkMentionedDrawings(result);
    }

    /// <summary>Normalization applied to <c>machine_context</c> before it reaches any provider:
    /// drop control characters (allowing only line breaks), mask nested
    /// <c>&lt;current-machine-context&gt;</c> tags from caller input, and cap
    /// the length at <see cref="MaxMachineContextChars"/>. Null/blank → null.</summary>
    internal static string? NormalizeMachineContext(string? machineContext, bool globalContext)
    {
        if (string.IsNullOrWhiteSpace(machineContext)) return null;
        var sanitized = new StringBuilder(machineContext.Length);
        foreach (var c in machineContext)
            if (c == '\n' || !char.IsControl(c)) sanitized.Append(c);
        var cleaned = sanitized.ToString();
        // Status blocks are removed only when globalContext is false, and before the brackets are
        // rewritten.
        if (!globalContext) cleaned = RemoveMachineStatusBlocks(cleaned);
        // The exact tag is masked first; after the generic replacement below, no '<' or '>' is
        // left.
        cleaned = cleaned
            .Replace(DiagnosisPrompt.MachineContextTag, DiagnosisPrompt.MachineContextTagMasked, StringComparison.Ordinal)
            .Replace('<', '(').Replace('>', ')')
            .Trim();
        // The cap is applied after trimming. A 3000-char value keeps its first 2600 chars, and
        // trailing whitespace can remain.
        if (cleaned.Length > MaxMachineContextChars)
            cleaned = cleaned[..MaxMachineContextChars];
        // Control-character or block removal can leave nothing; that also yields null.
        return cleaned.Length == 0 ? null : cleaned;
    }

    /// <summary>
    /// A line equal to the marker after trimming starts a block that runs through the following
    /// non-blank lines and one blank line. For example, "a", marker, "x", "y", "", "b" becomes
    /// "a\nb".
    /// </summary>
    private static string RemoveMachineStatusBlocks(string value)
    {
        var lines = value.Split('\n');
        var kept = new List<string>(lines.Length);
        for (var i = 0; i < lines.Length; i++)
        {
            if (!string.Equals(lines[i].Trim(), DiagnosisPrompt.MachineStatusMarker, StringComparison.Ordinal))
            {
                kept.Add(lines[i]);
                continue;
            }

            while (i + 1 < lines.Length && !string.IsNullOrWhiteSpace(lines[i + 1])) i++;
            // Only one blank separator is consumed; any further blank lines are kept.
            if (i + 1 < lines.Length && string.IsNullOrWhiteSpace(lines[i + 1])) i++;
        }

        return string.Join('\n', kept);
    }

    private async Task<DiagnoseResult> DiagnoseCoreAsync(DiagnoseRequest request, CancellationToken ct)
    {
        // A non-blank request override wins over the ChatProvider setting. An unknown value throws
        // ArgumentException from NormalizeProviderMode.
        var mode = ResolveProviderMode(request.Provider);
        if (mode == DiagnosisOptions.ProviderCloud)
        {
            return await DiagnoseCloudAsync(request, ct).ConfigureAwait(false);
        }
        if (mode == DiagnosisOptions.ProviderLocal)
        {
            return await DiagnoseCliAsync(request, includeMetrics: true, ct).ConfigureAwait(false);
        }

        // Both: the cloud leg gets its own linked token that is cancelled after
        // CloudLegTimeout, while client cancellation still reaches both legs.
        using var cloudCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // Only the cloud leg is bounded; the CLI leg runs until it finishes or the client cancels.
        cloudCts.CancelAfter(CloudLegTimeout);
        // CaptureAsync is given the client token, not cloudCts, so a cloud-leg timeout is captured
        // as upstream_timeout rather than rethrown.
        var cloudTask = CaptureAsync(() => DiagnoseCloudAsync(request, cloudCts.Token), ct);
        var cliTask = CaptureAsync(() => DiagnoseCliAsync(request, includeMetrics: true, ct), ct);
        // WhenAll faults only on client cancellation, because CaptureAsync turns every other
        // failure into an outcome.
        await Task.WhenAll(cloudTask, cliTask).ConfigureAwait(false);
        var cloud = await cloudTask.ConfigureAwait(false);
        var cli = await cliTask.ConfigureAwait(false);

        DiagnoseResult merged;
        if (cloud.Result is not null)
        {
            // A successful cloud leg is always the primary result. Its duration is the whole leg
            // as timed by CaptureAsync, and the CLI answer or error is attached beside it.
            var primary = cloud.Result with { Provider = DiagnosisOptions.ProviderCloud, DurationMs = cloud.DurationMs };
            merged = cli.Result is null
                ? primary with { ComparisonError = cli.ErrorCode }
                : primary with { Comparison = cli.Result };
        }
        else if (cli.Result is not null)
        {
            // The CLI result already carries Provider and DurationMs from includeMetrics.
            merged = cli.Result with { ComparisonError = cloud.ErrorCode };
        }
        else
        {
            // The cloud leg's DiagnosisUpstreamException is preferred, then the CLI leg's. Any
            // other exception type is replaced by a generic one.
            throw cloud.Exception as DiagnosisUpstreamException
                ?? cli.Exception as DiagnosisUpstreamException
                ?? new DiagnosisUpstreamException("Both RAG providers failed.", null);
        }

        // The comparison log is written only in both mode and only when at least one leg produced
        // a result.
        if (_comparisonLog is not null)
            await _comparisonLog.WriteAsync(request, merged, ct).ConfigureAwait(false);

        return merged;
    }

    /// <summary>Post-processing shared by both providers: attach clickable PDF drawings.</summary>
    private DiagnoseResult LinkMentionedDrawings(DiagnoseResult result)
    {
        // Resolve the indexed-file catalog once and pass it to both sides.
        var indexedFiles = _index.GetIndexedFiles();

        // The catalog is read once and shared by the primary and comparison sides.
        var linked = result with { Sources = AddMentionedDrawingSources(result.Cause, result.Remedy, result.Sources, indexedFiles) };
        if (result.Comparison is not null)
        {
            linked = linked with
            {
                Comparison = result.Comparison with
                {
                    Sources = AddMentionedDrawingSources(
                        result.Comparison.Cause,
                        result.Comparison.Remedy,
                        result.Comparison.Sources,
                        indexedFiles),
                },
            };
        }

        return linked;
    }

    /// <summary>Make manual drawings the model names in its answer clickable even when
    /// retrieval didn't directly rank those files as sources.
    /// Scans the cause + remedy text for 4-digit drawing numbers and adds each one whose
    /// indexed file exists as a source entry — deduped against the caller's sources,
    /// order-preserved (existing sources first), capped at four.</summary>
    internal static IReadOnlyList<DiagnoseSource> AddMentionedDrawingSources(
        string? cause,
        string? remedy,
        IReadOnlyList<DiagnoseSource> sources,
        IReadOnlyList<string> indexedFiles)
    {
        // With an empty catalog, nothing could match, so the caller's list is returned as is.
        if (indexedFiles.Count == 0)
            return sources;

        // Null cause or remedy concatenates as empty. \b blocks longer digit runs, so "12345"
        // yields no match while "A-1234" yields "1234". Distinct keeps the order of first
        // appearance.
        var numbers = Regex.Matches(cause + "\n" + remedy, @"\b\d{4}\b")
            .Select(m => m.Value)
            .Distinct()
            .ToArray();
        if (numbers.Length == 0)
            return sources;

        List<DiagnoseSource>? extra = null;
        foreach (var number in numbers)
        {
            // This is a substring match on the file name without extension, and the first catalog
            // entry wins. For example, "1234" matches "Drawing_1234_rev.pdf".
            var file = indexedFiles.FirstOrDefault(candidate =>
                Path.GetFileNameWithoutExtension(candidate).Contains(number, StringComparison.Ordinal));
            if (file is null)
                continue;

            // Backslashes become '/', so deduplication is an exact string comparison of URLs.
            var url = "/pdf/" + file.Replace('\\', '/');
            if (sources.Any(existing => existing.Url == url))
                continue;
            if (extra is not null && extra.Any(existing => existing.Url == url))
                continue;

            (extra ??= []).Add(new DiagnoseSource(Path.GetFileNameWithoutExtension(file), url));
            // The limit of four counts only added entries; the caller's sources are never dropped
            // or counted.
            if (extra.Count >= 4)
                break;
        }

        // The same list instance is returned when nothing was added.
        return extra is null ? sources : [.. sources, .. extra];
    }

    /// <summary>True when the requested provider can actually answer (the health endpoint uses this).</summary>
    public async Task<bool> IsReadyAsync(string? mode, CancellationToken ct = default)
    {
        // An unknown mode throws before any provider is probed.
        mode = NormalizeProviderMode(mode);
        // "both" is ready when at least one provider works.
        var providerNames = mode == DiagnosisOptions.ProviderBoth
            ? new[] { DiagnosisOptions.ProviderCloud, DiagnosisOptions.ProviderLocal }
            : new[] { mode };
        foreach (var providerName in providerNames)
        {
            // A provider that isn't registered is skipped rather than treated as an error.
            if (!_chatProviders.TryGetValue(providerName, out var provider)) continue;
            // The CLI provider's Status is read only after EnsureReadyAsync has run.
            if (provider is ClaudeCliChatProvider claudeProvider)
                await claudeProvider.EnsureReadyAsync(ct).ConfigureAwait(false);
            // Returns on the first ready provider; in both mode a ready cloud skips the CLI probe.
            if (provider.Status == ChatProviderStatus.Ready) return true;
        }
        return false;
    }

    public static string NormalizeProviderMode(string? mode)
    {
        // Null becomes empty and is rejected. Case and surrounding spaces are ignored, so " Both "
        // gives "both".
        var normalized = (mode ?? string.Empty).Trim().ToLowerInvariant();
        if (normalized is not (DiagnosisOptions.ProviderCloud or DiagnosisOptions.ProviderLocal
            or DiagnosisOptions.ProviderBoth))
            throw new ArgumentException("Unknown RAG provider. Expected 'cloud', 'local' or 'both'.", nameof(mode));
        return normalized;
    }

    private string ResolveProviderMode(string? requestOverride)
    {
        // A blank override falls back to the setting, which must itself be one of the three values
        // or every request throws.
        if (!string.IsNullOrWhiteSpace(requestOverride))
            return NormalizeProviderMode(requestOverride);

        return NormalizeProviderMode(_options.ChatProvider);
    }

    private async Task<DiagnoseResult> DiagnoseCloudAsync(DiagnoseRequest request, CancellationToken ct)
    {
        // Readiness is checked before retrieval, so no embedding call is made while the cloud
        // provider is unavailable.
        if (!_chatProviders.TryGetValue(DiagnosisOptions.ProviderCloud, out var provider)
            || provider.Status != ChatProviderStatus.Ready)
        {
            throw new DiagnosisProviderException(
                DiagnosisUpstreamException.UpstreamNotReady,
                "Cloud RAG provider is not ready. Set [Diagnosis] EmbeddingApiKey and ChatApiKey in dalnebex.Connect.ini.");
        }

        var queryText = BuildQueryText(request);
        var search = await _ragSearch.SearchAsync(queryText, request.DocFilter, request.DocHints, ct)
            .ConfigureAwait(false);
        // An empty index and a search with no hits get different fixed answers. Neither reaches
        // the chat provider, and in both mode both count as a successful leg.
        if (search.IndexEmpty)
            return new DiagnoseResult(string.Empty, DiagnosisPrompt.NoIndexAnswer, [], null, null);
        if (search.Chunks.Count == 0)
            return new DiagnoseResult(string.Empty, DiagnosisPrompt.NoResultsAnswer, [], null, null);

        // No work folder: the retrieved chunks are handed to the provider directly.
        return await provider.AnswerAsync(new DiagnoseChatContext(
            Request: request,
            QueryText: queryText,
            Chunks: search.Chunks,
            MirrorRoot: null), ct).ConfigureAwait(false);
    }

    private async Task<DiagnoseResult> DiagnoseCliAsync(DiagnoseRequest request, bool includeMetrics, CancellationToken ct)
    {
        // A missing provider and one that isn't ready share the same error code but carry
        // different messages.
        if (!_chatProviders.TryGetValue(DiagnosisOptions.ProviderLocal, out var provider))
        {
            throw new DiagnosisProviderException(
                DiagnosisUpstreamException.UpstreamNotReady,
                "Local CLI provider is not configured.");
        }

        if (provider is ClaudeCliChatProvider claudeProvider)
            await claudeProvider.EnsureReadyAsync(ct).ConfigureAwait(false);
        if (provider.Status != ChatProviderStatus.Ready)
        {
            throw new DiagnosisProviderException(
                DiagnosisUpstreamException.UpstreamNotReady,
                "Local CLI RAG provider is not ready. Install/authenticate Claude Code or Codex, or set [Diagnosis] ChatProvider = cloud.");
        }

        // The mirror is synced on every CLI request before it is checked and answered from.
        var workDir = await _ingestion.SyncMirrorAsync(ct).ConfigureAwait(false);
        // A missing folder, or one with no .md file at any depth, yields a fixed answer that
        // counts as a success in both mode.
        if (!Directory.Exists(workDir) || !Directory.EnumerateFiles(workDir, "*.md", SearchOption.AllDirectories).Any())
        {
            return new DiagnoseResult(
                string.Empty,
                "No documents are available for the local provider yet. Run an ingestion first.",
                [],
                null,
                null,
                Provider: includeMetrics ? DiagnosisOptions.ProviderLocal : null);
        }

        var queryText = BuildQueryText(request);
        // This times only the answer call, not the readiness check or the mirror sync.
        var stopwatch = Stopwatch.StartNew();
        // The CLI gets no chunks; it works from the mirror folder instead.
        var result = await provider.AnswerAsync(new DiagnoseChatContext(request, queryText, Array.Empty<DocChunk>(), workDir), ct)
            .ConfigureAwait(false);
        stopwatch.Stop();

        if (!includeMetrics)
            return result;

        return result with
        {
            Provider = DiagnosisOptions.ProviderLocal,
            DurationMs = stopwatch.ElapsedMilliseconds
        };
    }

    /// <summary>Run one provider leg and capture its outcome WITHOUT letting the exception
    /// escape — the both-mode fan-out needs both legs' outcomes even when one of them fails.
    /// Client-initiated cancellation is rethrown; only genuine leg failures — provider errors,
    /// the leg timeout, and unexpected exceptions — are captured.</summary>
    private static async Task<ProviderOutcome> CaptureAsync(
        Func<Task<DiagnoseResult>> action, CancellationToken clientCt)
    {
        var stopwatch = Stopwatch.StartNew();
        try
        {
            var result = await action().ConfigureAwait(false);
            return new ProviderOutcome(result, null, null, stopwatch.ElapsedMilliseconds);
        }
        catch (OperationCanceledException) when (clientCt.IsCancellationRequested)
        {
            // An OperationCanceledException without client cancellation, such as the cloud-leg
            // timeout, falls through to the next handler.
            throw; // the client gave up — nobody is listening for a body.
        }
        catch (Exception ex)
        {
            // Provider errors keep their own code. Timeouts and leg cancellation map to
            // upstream_timeout, and everything else maps to upstream_unexpected.
            var code = ex is DiagnosisProviderException providerEx
                ? providerEx.Code
                : ex is TimeoutException or OperationCanceledException
                    ? DiagnosisUpstreamException.UpstreamTimeout
                    : DiagnosisUpstreamException.UpstreamUnexpected;
            // The exception is kept so DiagnoseCoreAsync can rethrow it when both legs fail.
            return new ProviderOutcome(null, code, ex, stopwatch.ElapsedMilliseconds);
        }
    }

    /// <summary>Build the text we embed for the query: label + error code + doc filter + node path.</summary>
    internal static string BuildQueryText(DiagnoseRequest request)
    {
        // Pieces are joined in a fixed order. For example, label "Jam", error code 42 and node
        // path "Line1/Press" give "Jam | Error 42 | Line1/Press".
        var pieces = new List<string>();
        if (!string.IsNullOrWhiteSpace(request.Label))
            pieces.Add(request.Label.Trim());
        if (request.ErrorCode is { } code)
            pieces.Add($"Error {code}");
        if (!string.IsNullOrWhiteSpace(request.DocFilter))
            pieces.Add(request.DocFilter.Trim());
        if (!string.IsNullOrWhiteSpace(request.NodePath))
            pieces.Add(request.NodePath.Trim());
        // Without any pieces, a fixed phrase is used, so the embedded text is never empty.
        return pieces.Count > 0 ? string.Join(" | ", pieces) : "unspecified machine problem";
    }

    /// <summary>Per-document cap on the candidates: keeps at most
    /// <paramref name="maxPerDoc"/> of the (ordered) candidates from each source
    /// file, preserving order, so one dominant document can't claim the whole top-K.
    /// Non-positive <paramref name="maxPerDoc"/> disables the cap.</summary>
    internal static IReadOnlyList<(DocChunk Chunk, double Score)> CapPerDocument(
        IReadOnlyList<(DocChunk Chunk, double Score)> candidates, int maxPerDoc)
    {
        if (maxPerDoc <= 0) return candidates;

        // Files are counted case-insensitively. With maxPerDoc 2, the files A, A, A, B keep A, A,
        // B.
        var perDoc = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        var kept = new List<(DocChunk Chunk, double Score)>(candidates.Count);
        foreach (var candidate in candidates)
        {
            perDoc.TryGetValue(candidate.Chunk.SourceFile, out var seen);
            if (seen >= maxPerDoc) continue;
            perDoc[candidate.Chunk.SourceFile] = seen + 1;
            kept.Add(candidate);
        }

        // The input instance is returned when nothing was dropped.
        return kept.Count == candidates.Count ? candidates : kept;
    }

    /// <summary>Soft doc-priority boost: adds <paramref name="boost"/>
    /// to the score of every candidate whose source file is among the client-named
    /// <paramref name="docHints"/>, then re-sorts descending. Never a filter — every candidate
    /// stays eligible. Boost 0 / no hints → the input is returned untouched.</summary>
    internal static IReadOnlyList<(DocChunk Chunk, double Score)> ApplyDocHintBoost(
        IReadOnlyList<(DocChunk Chunk, double Score)> candidates,
        IReadOnlyList<string>? docHints,
        double boost)
    {
        // A negative boost is treated like zero.
        if (boost <= 0d || docHints is null || docHints.Count == 0 || candidates.Count == 0)
            return candidates;

        // Dedup + cap: hints arrive from outside, and the match below scans
        // every candidate against every hint.
        var hints = docHints
            .Where(h => !string.IsNullOrWhiteSpace(h))
            .Select(NormalizeDocPath)
            .Where(h => h.Length > 0)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Take(MaxDocHints)
            .ToArray();
        if (hints.Length == 0)
            return candidates;

        // OrderByDescending is stable, so ties keep their prior order. For example, a hinted 0.7
        // with boost 0.2 becomes 0.9 and moves ahead of an unhinted 0.8.
        var boosted = candidates
            .Select(c => IsHinted(c.Chunk.SourceFile, hints) ? (c.Chunk, c.Score + boost) : c)
            .OrderByDescending(c => c.Item2)
            .ToList();
        return boosted;
    }

    private static bool IsHinted(string sourceFile, IReadOnlyList<string> normalizedHints)
    {
        // Both sides pass through NormalizeDocPath and are therefore lowercase, so == is
        // effectively case-insensitive.
        var path = NormalizeDocPath(sourceFile);
        var fileName = Path.GetFileName(path);
        foreach (var hint in normalizedHints)
        {
            // A match is an exact path, either path being a folder-bounded tail of the other, or
            // the same file name. For example, hint "manuals/press.pdf" matches
            // "pdf/Manuals/Press.pdf".
            if (path == hint
                || path.EndsWith("/" + hint, StringComparison.OrdinalIgnoreCase)
                || hint.EndsWith("/" + path, StringComparison.OrdinalIgnoreCase)
                || (fileName.Length > 0 && fileName == Path.GetFileName(hint)))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>Normalizes a source path for comparison: trim, forward slashes,
    /// strip any leading separator.</summary>
    internal static string NormalizeDocPath(string path)
    {
        // The path is also lowercased, and one leading "pdf/" is dropped, so "/pdf/a/b.pdf" and
        // "a/b.pdf" compare equal.
        var normalized = path.Trim().Replace('\\', '/').TrimStart('/').ToLowerInvariant();
        if (normalized.StartsWith("pdf/", StringComparison.Ordinal))
            normalized = normalized[4..];
        return normalized;
    }

    internal static Func<DocChunk, bool>? BuildDocFilter(string? docFilter)
    {
        // Null means no filtering. Otherwise a chunk passes when its category or source file
        // contains the text, or its title starts with it, ignoring case.
        if (string.IsNullOrWhiteSpace(docFilter)) return null;
        var needle = docFilter.Trim();
        return chunk =>
            chunk.Category.Contains(needle, StringComparison.OrdinalIgnoreCase) ||
            chunk.Title.StartsWith(needle, StringComparison.OrdinalIgnoreCase) ||
            chunk.SourceFile.Contains(needle, StringComparison.OrdinalIgnoreCase);
    }

    internal DiagnoseResult ParseLlmAnswer(
        string content,
        string model,
        IReadOnlyList<DocChunk> chunks,
        IReadOnlyList<string>? toolTrace = null)
        => DiagnosisAnswerParser.Parse(content, model, chunks, toolTrace, _logger);

    internal static string ExtractJsonObject(string content) => DiagnosisAnswerParser.ExtractJsonObject(content);

    /// <summary>Outcome of one provider leg: either a result or an error code with its exception.</summary>
    private sealed record ProviderOutcome(DiagnoseResult? Result, string? ErrorCode, Exception? Exception, long DurationMs);
}

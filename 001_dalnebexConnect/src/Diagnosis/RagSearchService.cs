namespace dalnebex.Connect.Diagnosis;

/// <summary>Outcome of one retrieval: whether the index is empty, and the chunks in rank order.</summary>
public sealed record RagSearchResult(bool IndexEmpty, IReadOnlyList<DocChunk> Chunks)
{
    public static readonly RagSearchResult Empty = new(true, Array.Empty<DocChunk>());
}

/// <summary>
/// Shared retrieval for diagnosis, agents and tools: embed the query, take the
/// <see cref="DiagnosisOptions.RetrievalTopK"/> nearest chunks (optionally filtered by the
/// document filter), cap the chunks per document, boost client-named documents, rerank and
/// keep the top <see cref="DiagnosisOptions.TopK"/>.
/// </summary>
public sealed class RagSearchService : IRagSearchService
{
    private readonly DiagnosisOptions _options;
    private readonly VectorIndex _index;
    private readonly PdfIngestionService _ingestion;
    private readonly IEmbeddingProvider _embeddings;
    private readonly IRerankProvider _rerank;

    public RagSearchService(
        DiagnosisOptions options,
        VectorIndex index,
        PdfIngestionService ingestion,
        IEmbeddingProvider embeddings,
        IRerankProvider rerank)
    {
        _options = options;
        _index = index;
        _ingestion = ingestion;
        _embeddings = embeddings;
        _rerank = rerank;
    }

    public async Task<RagSearchResult> SearchAsync(
        string queryText,
        string? docFilter = null,
        IReadOnlyList<string>? docHints = null,
        CancellationToken ct = default)
    {
        // The index is loaded lazily by the first sync; an unloaded index is synced once.
        if (_index.ChunkCount == 0)
        {
            await _ingestion.SyncVectorIndexAsync(ct).ConfigureAwait(false);
        }

        if (_index.ChunkCount == 0)
        {
            return RagSearchResult.Empty;
        }

        var vectors = await _embeddings.EmbedAsync(new[] { queryText }, ct).ConfigureAwait(false);
        if (vectors.Length == 0 || vectors[0].Length == 0)
        {
            return new RagSearchResult(false, Array.Empty<DocChunk>());
        }

        var retrievalTopK = Math.Max(_options.RetrievalTopK, _options.TopK);
        IReadOnlyList<(DocChunk Chunk, double Score)> candidates =
            _index.Search(vectors[0], retrievalTopK, DiagnosisService.BuildDocFilter(docFilter));
        candidates = DiagnosisService.CapPerDocument(candidates, _options.MaxChunksPerDoc);
        candidates = DiagnosisService.ApplyDocHintBoost(candidates, docHints, _options.DocHintBoost);

        var topK = Math.Max(1, _options.TopK);
        IReadOnlyList<(DocChunk, double)> ranked = _rerank.Status == RerankStatus.Ready
            ? await _rerank.RerankAsync(queryText, candidates.Select(static c => (c.Chunk, c.Score)).ToList(),
                Math.Min(topK, Math.Max(1, _options.RerankTopK)), ct).ConfigureAwait(false)
            : candidates.Select(static c => (c.Chunk, c.Score)).Take(topK).ToList();

        return new RagSearchResult(false, ranked.Select(static pair => pair.Item1).ToList());
    }
}

/// <summary>The rerank stage switched off: candidates keep their retrieval order.</summary>
public sealed class NoopRerankProvider : IRerankProvider
{
    public RerankStatus Status => RerankStatus.Disabled;

    public string StatusDetail => "Reranking is switched off.";

    public Task<IReadOnlyList<(DocChunk, double)>> RerankAsync(
        string queryText,
        IReadOnlyList<(DocChunk, double)> candidates,
        int topK,
        CancellationToken ct = default)
    {
        ct.ThrowIfCancellationRequested();
        IReadOnlyList<(DocChunk, double)> kept = candidates.Take(Math.Max(0, topK)).ToList();
        return Task.FromResult(kept);
    }

    public void Dispose()
    {
    }
}

/// <summary>
/// The default rerank stage (<see cref="ChunkReranker.ProviderEmbedding"/>): embeds the query and each candidate's
/// text with the index's embedding provider and orders the candidates by cosine similarity to the query.
/// </summary>
public sealed class EmbeddingRerankProvider : IRerankProvider
{
    private readonly IEmbeddingProvider _embeddings;

    public EmbeddingRerankProvider(IEmbeddingProvider embeddings) => _embeddings = embeddings;

    public RerankStatus Status => RerankStatus.Ready;

    public string StatusDetail => "Reranking by embedding similarity.";

    public async Task<IReadOnlyList<(DocChunk, double)>> RerankAsync(
        string queryText,
        IReadOnlyList<(DocChunk, double)> candidates,
        int topK,
        CancellationToken ct = default)
    {
        if (candidates.Count == 0)
        {
            return candidates;
        }

        var texts = new List<string>(candidates.Count + 1) { queryText };
        texts.AddRange(candidates.Select(static candidate => candidate.Item1.Text));
        var vectors = await _embeddings.EmbedAsync(texts, ct).ConfigureAwait(false);
        if (vectors.Length != texts.Count)
        {
            return candidates.Take(Math.Max(0, topK)).ToList();
        }

        return candidates
            .Select((candidate, i) => (candidate.Item1, Cosine(vectors[0], vectors[i + 1])))
            .OrderByDescending(static pair => pair.Item2)
            .Take(Math.Max(0, topK))
            .ToList();
    }

    private static double Cosine(float[] a, float[] b)
    {
        double dot = 0, na = 0, nb = 0;
        for (var i = 0; i < Math.Min(a.Length, b.Length); i++)
        {
            dot += a[i] * b[i];
            na += a[i] * a[i];
            nb += b[i] * b[i];
        }

        return na == 0 || nb == 0 ? 0 : dot / Math.Sqrt(na * nb);
    }

    public void Dispose()
    {
    }
}

namespace dalnebex.Connect.Diagnosis;

/// <summary>Settings of the chunk reranker: the provider names of CHAT_RERANK_PROVIDER and the model folder.</summary>
public static class ChunkReranker
{
    /// <summary>Rerank by embedding similarity (the default; needs no local model).</summary>
    public const string ProviderEmbedding = "embedding";
    /// <summary>Folder below <c>runtime/models</c> that holds a local cross-encoder model.</summary>
    public const string DefaultModelFolderName = "reranker";
}

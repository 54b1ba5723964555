/*
 * Declares diagnosis contracts: chat providers that answer and report a status, read-only tool
 * listing on top of the agent tool invoker, embedding, RAG search, reranking, alarm comments and
 * signal documentation search.
 */
using dalnebex.Connect.Agents;

namespace dalnebex.Connect.Diagnosis;

public enum ChatProviderStatus { Disabled, Loading, MissingBinary, UnsupportedVersion, Unverified, Unauthenticated, Ready, Faulted }

internal enum ClaudeCliTransportProbeStatus { Ready, MissingBinary, Unauthenticated, UnsupportedPlatform, UnsupportedVersion }

public enum RerankStatus { Disabled, Loading, Ready, Missing, Faulted }

public interface ICommentStore
{
    Task<IReadOnlyList<AlarmComment>> GetCommentsAsync(string errorId, CancellationToken ct = default);
    Task AddCommentAsync(AlarmComment comment, CancellationToken ct = default);
}

public interface IDiagnosisChatProvider
{
    string Name { get; }
    ChatProviderStatus Status { get; }
    string StatusDetail { get; }
    Task<DiagnoseResult> AnswerAsync(DiagnoseChatContext context, CancellationToken ct);
}

/// <summary>
/// InvokeAsync is inherited from IAgentToolInvoker, so the listed read-only tools are invoked by
/// name with JSON arguments.
/// </summary>
public interface IDiagnosisToolProvider : IAgentToolInvoker
{
    ToolSpec[] ListReadOnlyTools();
}

public interface IEmbeddingProvider
{
    Task<float[][]> EmbedAsync(IReadOnlyList<string> texts, CancellationToken ct = default);
}

public interface IRagSearchService
{
    /// <summary>
    /// docFilter, docHints and the token are optional and default to null or default.
    /// </summary>
    Task<RagSearchResult> SearchAsync(string queryText, string? docFilter = null, IReadOnlyList<string>? docHints = null, CancellationToken ct = default);
}

public interface IRerankProvider : IDisposable
{
    RerankStatus Status { get; }
    string StatusDetail { get; }
    /// <summary>
    /// Both the candidates and the results are pairs of a chunk and a double score; topK is passed
    /// in to bound the result.
    /// </summary>
    Task<IReadOnlyList<(DocChunk, double)>> RerankAsync(string queryText, IReadOnlyList<(DocChunk, double)> candidates, int topK, CancellationToken ct = default);
}

public partial interface ISignalDocumentationService
{
    Task<string> SearchAsync(string requested, CancellationToken ct);
}

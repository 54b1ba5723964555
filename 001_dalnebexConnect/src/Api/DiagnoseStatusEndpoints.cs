/*
 * Serves one GET route that reports the diagnosis subsystem's state. It combines the PDF index
 * status, the rerank status, each registered chat provider, the available tools and the configured
 * models. The tool names appear only when options.Tools is on, and they are deduplicated and
 * sorted ordinally so the list is stable from one call to the next.
 */
using System.Linq;
using System.Text.Json.Serialization;
using dalnebex.Connect.Diagnosis;

namespace dalnebex.Connect.Api;

public static class DiagnoseStatusEndpoints
{
    public static void MapDiagnoseStatusEndpoints(this WebApplication app)
    {
        app.MapGet("/api/diagnose/status", (
            DiagnosisOptions options,
            PdfIngestionService ingestion,
            IRerankProvider rerank,
            IEnumerable<IDiagnosisChatProvider> chatProviders,
            IDiagnosisToolProvider toolProvider) =>
        {
            var index = ingestion.GetStatus();
            // Any configured provider other than OpenAi is reported as Requesty.
            var liveProvider = options.ChatProvider == DiagnosisChatProviderName.OpenAi
                ? DiagnosisChatProviderName.OpenAi
                : DiagnosisChatProviderName.Requesty;
            // For example, tools named b, a, b become ["a", "b"].
            var tools = options.Tools
                ? toolProvider.ListReadOnlyTools()
                    .Select(tool => tool.Name)
                    .Distinct(StringComparer.Ordinal)
                    .OrderBy(name => name, StringComparer.Ordinal)
                    .ToArray()
                : Array.Empty<string>();
            // The response reports only whether a Requesty key is set and never includes the key
            // itself.
            return Results.Ok(new
            {
                configured = true,
                enabled = options.Enabled,
                indexState = index.IndexState,
                rerank = rerank.Status.ToString().ToLowerInvariant(),
                embedProvider = new
                {
                    openai = DiagnosisChatProviderName.Requesty,
                    model = rerank.Status == RerankStatus.Ready ? "gpt-5-mini" : "none",
                    live = liveProvider
                },
                chatProviders = chatProviders.Select(provider => new ChatProviderInfo(
                    provider.Name,
                    provider.Status.ToString(),
                    provider.StatusDetail)).ToArray(),
                chatTimeout = options.ChatTimeoutSeconds,
                tools,
                model = options.Model,
                embeddingModel = options.EmbeddingModel,
                docs = index.Docs,
                chunks = index.Chunks,
                dim = index.Dim,
                hasRequestyKey = !string.IsNullOrEmpty(options.RequestyApiKey),
                lastSuccessfulSyncUtc = index.LastSuccessfulSyncUtc,
                lastSyncError = index.LastSyncError
            });
        });
    }

    /// <summary>
    /// Detail is left out of the JSON when null, so providers without a status detail serialize
    /// only Name and Status.
    /// </summary>
    private sealed record ChatProviderInfo(string Name, string Status, [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? Detail);
}

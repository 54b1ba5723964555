using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using dalnebex.Connect.Api;
using dalnebex.Connect.Api.Mcp;
using dalnebex.Connect.Core;
using dalnebex.Connect.Diagnosis;
using dalnebex.Connect.Licensing;
using dalnebex.Connect.Workers;

namespace dalnebex.Connect
{
    public partial class Program
    {
        /// <summary>
        /// Diagnosis (DIAGNOSE_*/CHAT_*/CLAUDE_CLI_* settings): the vector index with PDF ingestion and embeddings,
        /// RAG search with the rerank stage, the cloud (OpenAI-compatible) and local (Claude CLI, page mirror) chat
        /// providers, the diagnosis tools, signal docs and the comparison log. The one registration of these
        /// services; agents and the AI prompt relay call it too, and only the first call registers.
        /// </summary>
        internal static void AddDiagnosis(IServiceCollection services)
        {
            // DiagnosisService is registered last below, so finding it means the whole set is
            // already present. Without this guard a second call would duplicate every
            // registration, including both chat providers.
            if (services.Any(descriptor => descriptor.ServiceType == typeof(DiagnosisService)))
                return;
            // The default is no bundle; DiagnosisOptions and PdfIngestionService both read this
            // state.
            services.AddSingleton(_ => RagBundleStartupState.NoBundle);
            services.AddSingleton(sp => new DiagnosisOptions(sp.GetRequiredService<IConfiguration>(), sp.GetRequiredService<RagBundleStartupState>()));
            services.AddSingleton(_ => new VectorIndex());
            // Each HTTP provider gets its own HttpClient, created once because the provider is a
            // singleton.
            services.AddSingleton<IEmbeddingProvider>(sp => new RequestyEmbeddingProvider(new HttpClient(),
                sp.GetRequiredService<DiagnosisOptions>(), sp.GetRequiredService<ILogger<RequestyEmbeddingProvider>>()));
            services.AddSingleton(sp => new PdfIngestionService(sp.GetRequiredService<DiagnosisOptions>(), sp.GetRequiredService<VectorIndex>(),
                sp.GetRequiredService<IEmbeddingProvider>(), sp.GetRequiredService<ILogger<PdfIngestionService>>(),
                sp.GetRequiredService<RagBundleStartupState>()));
            // The rerank provider is chosen once, on first resolution; a changed setting takes
            // effect only after a restart.
            services.AddSingleton<IRerankProvider>(sp => sp.GetRequiredService<DiagnosisOptions>().RerankProvider == ChunkReranker.ProviderEmbedding
                ? new EmbeddingRerankProvider(sp.GetRequiredService<IEmbeddingProvider>()) : new NoopRerankProvider());
            services.AddSingleton<IRagSearchService>(sp => new RagSearchService(sp.GetRequiredService<DiagnosisOptions>(),
                sp.GetRequiredService<VectorIndex>(), sp.GetRequiredService<PdfIngestionService>(),
                sp.GetRequiredService<IEmbeddingProvider>(), sp.GetRequiredService<IRerankProvider>()));
            services.AddSingleton<ISignalDocumentationService>(sp => new SignalDocumentationService(sp.GetRequiredService<SignalStore>(),
                sp.GetRequiredService<ConfigStore>(), sp.GetRequiredService<VectorIndex>(), sp.GetRequiredService<IEmbeddingProvider>()));
            // This probe is also the one the AI prompt relay's Claude backend uses.
            services.AddSingleton(sp => new ClaudeCliAvailability(sp.GetRequiredService<DiagnosisOptions>()));
            services.AddSingleton<IDiagnosisToolProvider>(sp => new DiagnosisToolProvider(sp.GetRequiredService<GatewayTools>(),
                sp.GetRequiredService<WebToolRegistry>(), sp.GetRequiredService<WebViewerBridge>(), sp.GetRequiredService<SignalStore>(),
                sp.GetRequiredService<ConfigStore>(), sp.GetRequiredService<VectorIndex>(), sp.GetRequiredService<IEmbeddingProvider>(),
                sp.GetRequiredService<DiagnosisOptions>(), sp.GetService<LicenseService>()!,
                sp.GetRequiredService<ILogger<DiagnosisToolProvider>>(), sp.GetRequiredService<ISignalDocumentationService>()));
            // Two chat providers are registered under one type. DiagnosisService receives both
            // through GetServices, in registration order: the cloud provider, then the Claude CLI.
            services.AddSingleton<IDiagnosisChatProvider>(sp => new RequestyChatProvider(new HttpClient(), sp.GetRequiredService<DiagnosisOptions>(),
                sp.GetRequiredService<IDiagnosisToolProvider>(), sp.GetRequiredService<ILogger<RequestyChatProvider>>()));
            services.AddSingleton<IDiagnosisChatProvider>(sp => new ClaudeCliChatProvider(sp.GetRequiredService<DiagnosisOptions>(),
                sp.GetRequiredService<ClaudeCliAvailability>()));
            services.AddSingleton(sp => new ComparisonLog(sp.GetRequiredService<DiagnosisOptions>()));
            services.AddSingleton(sp => new DiagnosisService(sp.GetRequiredService<DiagnosisOptions>(), sp.GetRequiredService<VectorIndex>(),
                sp.GetRequiredService<PdfIngestionService>(), sp.GetRequiredService<IEmbeddingProvider>(),
                sp.GetServices<IDiagnosisChatProvider>(), sp.GetRequiredService<ILogger<DiagnosisService>>(),
                sp.GetRequiredService<IRerankProvider>(), sp.GetRequiredService<ComparisonLog>(), sp.GetRequiredService<IRagSearchService>()));
        }

        /// <summary><c>GET /api/diagnose/status</c> and <c>POST /diagnose</c> (the tray's "Test AI query", like it behind the
        /// AI-assistant licence feature).</summary>
        internal static void MapDiagnosis(WebApplication app)
        {
            app.MapDiagnoseStatusEndpoints();
            // The route is available only when the licence includes the AI-assistant feature.
            app.MapPost("/diagnose", DiagnoseAsync).RequireLicenseFeature(LicenseFeatureKeys.AiAssistant);
        }

        /// <summary>Body of <c>POST /diagnose</c>.</summary>
        internal sealed record DiagnoseQuery(string? Query);

        /// <summary>
        /// Answers <c>{query}</c> with the diagnosis (cause, remedy, sources) and, in the names the tray reads, the
        /// same answer as <c>answerAssertion</c> (cause), <c>nextAction</c> (remedy) and <c>citations</c>
        /// (<c>sourceFile</c>, <c>page</c>, <c>answer</c> = the cited passage).
        /// </summary>
        private static async Task<IResult> DiagnoseAsync(DiagnoseQuery body, DiagnosisService diagnosis, CancellationToken ct)
        {
            // A missing body, a null query and a whitespace-only query all get 400 with
            // query_required.
            if (string.IsNullOrWhiteSpace(body?.Query))
                return Results.BadRequest(new { error = "query_required" });
            DiagnoseResult result;
            try
            {
                // Only the query is set, trimmed. The first field is empty and the other four are
                // null.
                result = await diagnosis.DiagnoseAsync(new DiagnoseRequest(string.Empty, null, null, null, null, body.Query.Trim()), ct);
            }
            catch (DiagnosisProviderException ex)
            {
                // Provider errors mean diagnosis cannot run here, so they return 503 with the
                // exception's own code. Upstream failures return 502. Any other exception
                // propagates.
                return Results.Json(new { error = ex.Code, message = ex.Message }, statusCode: StatusCodes.Status503ServiceUnavailable);
            }
            catch (DiagnosisUpstreamException ex)
            {
                return Results.Json(new { error = "upstream_error", message = ex.Message }, statusCode: StatusCodes.Status502BadGateway);
            }
            // Cause, remedy and sources appear twice, under both field sets, so both kinds of
            // caller read the same result.
            return Results.Json(new
            {
                cause = result.Cause,
                remedy = result.Remedy,
                sources = result.Sources,
                model = result.Model,
                provider = result.Provider,
                answerAssertion = result.Cause,
                nextAction = result.Remedy,
                citations = result.Sources.Select(source => new { sourceFile = source.Title, page = source.Page, answer = source.Snippet }),
            });
        }
    }
}

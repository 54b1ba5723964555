using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using dalnebex.Connect.Agents;
using dalnebex.Connect.Api;
using dalnebex.Connect.Api.Mcp;
using dalnebex.Connect.Core;
using dalnebex.Connect.Diagnosis;
using dalnebex.Connect.Historian;
using dalnebex.Connect.Licensing;

namespace dalnebex.Connect
{
    public partial class Program
    {
        /// <summary>
        /// Agents: options (AGENTS:*), the project's agent folder, definitions and runs, the backend registry with
        /// verification, the egress consent, the read-only tool surface (gateway read tools, rag_search, historian,
        /// signal docs) and the run queue as a hosted service. The retrieval services the tools use are diagnosis's
        /// (<see cref="AddDiagnosis"/>).
        /// </summary>
        internal static void AddAgents(WebApplicationBuilder builder)
        {
            var services = builder.Services;
            // The diagnosis registrations come first because DiagnosisOptions and the retrieval
            // services resolved below come from them. AddDiagnosis returns early when they already
            // exist, so calling it here and from the AI prompt relay registers them once.
            AddDiagnosis(services);
            services.AddSingleton(sp => new AgentOptions(sp.GetRequiredService<IConfiguration>()));
            services.AddSingleton(sp => new AgentProjectContext(sp.GetRequiredService<AgentOptions>(), sp.GetRequiredService<DiagnosisOptions>()));
            services.AddSingleton(sp => new AgentStore(sp.GetRequiredService<AgentOptions>(), sp.GetRequiredService<AgentProjectContext>()));
            services.AddSingleton(sp => new AgentAuditLog(sp.GetRequiredService<AgentProjectContext>()));
            services.AddSingleton<IAgentBackendClientFactory>(_ => new AgentBackendClientFactory());
            services.AddSingleton(sp => new AgentBackendRegistry(sp.GetRequiredService<AgentOptions>(),
                sp.GetRequiredService<IAgentBackendClientFactory>(), sp.GetRequiredService<ILogger<AgentBackendRegistry>>()));
            services.AddSingleton(sp => new AgentBackendVerificationService(sp.GetRequiredService<AgentBackendRegistry>(),
                sp.GetRequiredService<AgentProjectContext>()));
            services.AddSingleton(sp => new AgentEgressConsentService(sp.GetRequiredService<AgentStore>()));
            // GetService rather than GetRequiredService: with no LicenseService registered, the
            // tool receives null instead of failing to resolve.
            services.AddSingleton(sp => new AgentHistorianTool(sp.GetRequiredService<IHistorianQueryService>(), sp.GetRequiredService<SignalStore>(),
                sp.GetRequiredService<AgentProjectContext>(), sp.GetService<LicenseService>()));
            // The historian tool and signal docs are optional here, so the provider can receive
            // null for them.
            services.AddSingleton(sp => new AgentToolProvider(sp.GetRequiredService<GatewayTools>(), sp.GetRequiredService<IRagSearchService>(),
                sp.GetService<AgentHistorianTool>(), sp.GetService<ISignalDocumentationService>()));
            services.AddSingleton(sp => new AgentRunService(sp.GetRequiredService<AgentOptions>(), sp.GetRequiredService<AgentStore>(),
                sp.GetRequiredService<AgentEgressConsentService>(), sp.GetRequiredService<AgentToolProvider>(),
                sp.GetRequiredService<AgentBackendRegistry>(), sp.GetRequiredService<AgentAuditLog>(),
                sp.GetRequiredService<ILogger<AgentRunService>>(), sp.GetService<LicenseService>()));
            // The hosted service is the same singleton the endpoints resolve, so the queue they
            // feed is the one that runs. AddHostedService<AgentRunService>() would build a second,
            // separate instance.
            services.AddHostedService(sp => sp.GetRequiredService<AgentRunService>());
        }

        /// <summary>The agents REST group (licence feature "agents") and the approval-mode flag for Connect's own page.</summary>
        internal static void MapAgents(WebApplication app)
        {
            app.MapAgentEndpoints();
            // The approval endpoints receive the port Connect was configured to listen on.
            app.MapAgentApprovalEndpoints(ConfiguredPort(app.Configuration));
        }
    }
}

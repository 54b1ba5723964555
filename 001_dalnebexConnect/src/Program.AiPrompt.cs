using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using dalnebex.Connect.Api;
using dalnebex.Connect.Diagnosis;
using dalnebex.Connect.Prompts;

namespace dalnebex.Connect
{
    public partial class Program
    {
        /// <summary>Configuration section of <see cref="AiPromptOptions"/> (e.g. <c>--AiPrompt:ClaudePath=…</c>).</summary>
        internal const string AiPromptSection = "AiPrompt";

        /// <summary>The AI prompt relay: options, the Claude and Codex backends, binding tokens and the attachment store.
        /// The Claude CLI probe (<see cref="ClaudeCliAvailability"/>) is diagnosis's (<see cref="AddDiagnosis"/>), the SolidCraft
        /// live link the CAD sync's (<see cref="AddCad"/>).</summary>
        internal static void AddAiPrompt(IServiceCollection services, IConfiguration configuration)
        {
            services.Configure<AiPromptOptions>(configuration.GetSection(AiPromptSection));
            services.AddSingleton<IValidateOptions<AiPromptOptions>, AiPromptOptionsValidator>();
            // ClaudeCliAvailability, resolved for the Claude backend below, is registered here;
            // the call is a no-op when diagnosis was already added.
            AddDiagnosis(services);
            // TryAdd keeps any CodexCliAvailability registered earlier rather than adding a second
            // one.
            services.TryAddSingleton(_ => new CodexCliAvailability());
            // Both backends share the IAiPromptBackend service type. Resolving all of them yields
            // Claude then Codex; resolving a single one yields the last registered, Codex.
            services.AddSingleton<IAiPromptBackend>(sp => new ClaudeAiPromptBackend(sp.GetRequiredService<ClaudeCliAvailability>()));
            services.AddSingleton<IAiPromptBackend>(sp => new CodexAiPromptBackend(sp.GetRequiredService<CodexCliAvailability>()));
            services.AddSingleton(_ => new AiPromptBindingTokens());
            services.AddSingleton(sp => new AiPromptAttachmentStore(sp.GetRequiredService<IOptions<AiPromptOptions>>(),
                sp.GetRequiredService<ILogger<AiPromptAttachmentStore>>()));
        }

        /// <summary>POST run / message and DELETE attachments of the AI prompt relay.</summary>
        internal static void MapAiPrompt(WebApplication app) => app.MapAiPromptEndpoints(ConfiguredPort(app.Configuration));
    }
}

using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using dalnebex.Connect.Api;
using dalnebex.Connect.Api.Mcp;

namespace dalnebex.Connect
{
    public partial class Program
    {
        /// <summary>The MCP server (gateway tools, viewer tools, per-session call policy) and its REST job facade.</summary>
        internal static void AddMcp(WebApplicationBuilder builder)
        {
            // AddAiPrompt runs before this in BuildAsync. The TryAddSingleton below therefore
            // keeps any AiPromptBindingTokens already registered and adds one only when none
            // exists.
            builder.Services.AddConnectMcpServer();
            // The session handler redeems the AI prompt's binding header with these tokens.
            builder.Services.TryAddSingleton(_ => new AiPromptBindingTokens());
        }

        /// <summary>MCP streamable HTTP at the path the AI prompt CLIs are given, and the web commands.</summary>
        internal static void MapMcp(WebApplication app)
        {
            // Created now, not at the first MCP request, so it follows the viewer's catalog and status from the start.
            app.Services.GetRequiredService<McpToolProxy>();
            app.MapMcp(AiPromptMcpUrl.Path);
            app.MapWebCommandEndpoints();
        }
    }
}

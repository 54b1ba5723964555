/*
 * Registers the MCP server with dependency injection: it adds the singleton services used on the
 * tool path, sets the server name, version and instructions, and runs a stateful HTTP transport.
 * Each session handler registers the server with the lifecycle adapter for the session's lifetime.
 * If the request carries a prompt-binding header, the handler redeems it and binds the session
 * before running. McpToolProxy handles both tool listing and tool calls.
 */
using System;
using System.IO;
using System.Reflection;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using ModelContextProtocol.Protocol;
using ModelContextProtocol.Server;

namespace dalnebex.Connect.Api.Mcp
{
    /// <summary>
    /// Wires the MCP SDK into the host.
    /// </summary>
    public static class McpServerSetup
    {
        /// <summary>
        /// Returns the same collection, so further registrations can be chained.
        /// </summary>
        public static IServiceCollection AddConnectMcpServer(this IServiceCollection services)
        {
            services.AddSingleton<GatewayTools>();
            services.AddSingleton<WebToolRegistry>();
            services.AddSingleton<McpCallPolicies>();
            services.AddSingleton<McpToolProxy>();
            services.AddSingleton<WebCommandJobs>();
            services.AddSingleton<McpSessionLifecycleAdapter>();

            services
                .AddMcpServer(options =>
                {
                    // The version is the assembly version when one is set, otherwise the
                    // contract's fallback value.
                    options.ServerInfo = new Implementation
                    {
                        Name = McpProtocolContract.ServerName,
                        Version = typeof(McpServerSetup).Assembly.GetName().Version?.ToString()
                                   ?? McpProtocolContract.FallbackServerVersion
                    };
                    options.ServerInstructions = LoadInstructions();
                })
                .WithHttpTransport(options =>
                {
                    // Stateful mode keeps per-session server state across requests; the handler
                    // below needs a session ID to bind a prompt.
                    options.Stateless = false;
                    options.RunSessionHandler = async (context, server, cancellationToken) =>
                    {
                        var lifecycle = server.Services.GetRequiredService<McpSessionLifecycleAdapter>();
                        // The registration is disposed when this handler exits, after RunAsync
                        // completes or throws.
                        using var registration = lifecycle.Register(server);

                        if (context.Request.Headers.TryGetValue(
                            dalnebex.Connect.Contracts.GatewayIdentityEnvelope.McpPromptBindingHeader,
                            out var prompt))
                        {
                            // If Redeem returns null or the server has no session ID, the log
                            // branch runs and no binding is made.
                            var bindingId = server.Services.GetRequiredService<AiPromptBindingTokens>()
                                .Redeem(prompt.ToString());
                            if (bindingId != null && server.SessionId != null)
                                server.Services.GetRequiredService<McpToolProxy>().BindSession(server.SessionId, bindingId);
                            else
                                server.Services.GetRequiredService<ILogger<McpToolProxy>>().LogInformation(
                                    "MCP prompt context was supplied on an existing session and cannot rebind it");
                        }

                        await server.RunAsync(cancellationToken).ConfigureAwait(false);
                    };
                })
                .WithListToolsHandler((request, _) =>
                {
                    var proxy = request.Services.GetRequiredService<McpToolProxy>();
                    return System.Threading.Tasks.ValueTask.FromResult(proxy.ListTools(request.Server));
                })
                .WithCallToolHandler(async (request, cancellationToken) =>
                {
                    var proxy = request.Services.GetRequiredService<McpToolProxy>();
                    return await proxy.CallToolAsync(request.Server, request.Params, cancellationToken)
                        .ConfigureAwait(false);
                });

            // Applied on top of the SDK options: creates the capability objects if absent and sets
            // ListChanged, so clients are told the tool list can change during a session.
            services.Configure<McpServerOptions>(options =>
            {
                options.Capabilities ??= new ServerCapabilities();
                options.Capabilities.Tools ??= new ToolsCapability();
                options.Capabilities.Tools.ListChanged = true;
            });

            return services;
        }

        private static string LoadInstructions()
        {
            // The resource name is built from the server name. If that resource is absent, a
            // one-line default is used; either way the config-tool instructions are appended.
            using var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream($"{McpProtocolContract.ServerName}.instructions.md");
            if (stream == null) return "dalnebex Control MCP server." + GatewayTools.ConfigToolsInstructions();
            using var reader = new StreamReader(stream, System.Text.Encoding.UTF8);
            return reader.ReadToEnd() + GatewayTools.ConfigToolsInstructions();
        }
    }
}

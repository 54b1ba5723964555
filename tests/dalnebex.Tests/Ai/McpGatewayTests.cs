/*
 * Tests the MCP server and the /command facade. ConnectAsync opens a streamable-HTTP MCP client at
 * AiPromptMcpUrl.Path. The first test uses the composed gateway host, which serves MCP but lists
 * no tools, answers calls with the licence prefix and refuses /command with 403. The rest start
 * Granted: a small host from Program.AddMcp and MapMcp, with a LicenseService fed by
 * GrantedEntitlement and a ConfigStore whose McpAllowWrite each test sets. It also maps the
 * browser bridge, so a BridgeTab can publish viewer tools that MCP proxies to it. The tests cover
 * tool listing, signal reads and writes, the tab proxy, polled jobs behind /command, and
 * per-session call policies registered with McpCallPolicies.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using dalnebex.Connect;
using dalnebex.Connect.Api;
using dalnebex.Connect.Api.Mcp;
using dalnebex.Connect.Core;
using dalnebex.Connect.Licensing;
using dalnebex.Connect.Security;
using dalnebex.Connect.Workers;
using dalnebex.Tests.Core;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using ModelContextProtocol.Client;
using ModelContextProtocol.Protocol;
using Xunit;

namespace dalnebex.Tests.Ai;

/// <summary>MCP server at its path and the /command facade over it.</summary>
[Collection(GatewayCollection.Name)]
public sealed class McpGatewayTests
{
    /// <summary>
    /// The endpoint is the base address combined with the MCP path that AiPromptMcpUrl.Resolve also
    /// builds.
    /// </summary>
    private static Task<McpClient> ConnectAsync(Uri baseAddress) => McpClient.CreateAsync(new HttpClientTransport(
        new HttpClientTransportOptions { Endpoint = new Uri(baseAddress, AiPromptMcpUrl.Path), TransportMode = HttpTransportMode.StreamableHttp }));

    /// <summary>
    /// Joins the text blocks of a result, skipping other content kinds.
    /// </summary>
    private static string Text(CallToolResult result) => string.Join("\n", result.Content.OfType<TextContentBlock>().Select(c => c.Text));

    [Fact]
    public async Task Composed_host_serves_mcp_at_the_cli_path_and_the_licence_gate_refuses()
    {
        await using var host = await GatewayHost.StartAsync();
        var port = host.Client.BaseAddress!.Port;
        // Resolve, given the host's own address and port, must produce the loopback /mcp URL.
        Assert.Equal($"http://127.0.0.1:{port}/mcp", AiPromptMcpUrl.Resolve([host.Client.BaseAddress.ToString()], port));

        await using var client = await ConnectAsync(host.Client.BaseAddress);
        Assert.Equal(McpProtocolContract.ServerName, client.ServerInfo.Name);
        // Without the licence, the server lists no tools. A call still reaches it and comes back
        // as an error result whose text starts with the licence prefix.
        Assert.Empty(await client.ListToolsAsync());
        var refused = await client.CallToolAsync(GatewayTools.SignalsListTool, new Dictionary<string, object?>());
        Assert.True(refused.IsError);
        Assert.StartsWith(UIObjectAccessTools.LicensePrefix, Text(refused));

        var command = await host.Client.PostAsJsonAsync("/command", new { command = "execute", job_id = "j1" });
        Assert.Equal(HttpStatusCode.Forbidden, command.StatusCode);
        Assert.Equal(UIStudioAccess.LicenseRequiredError, (await command.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("error").GetString());
    }

    [Fact]
    public async Task Behind_the_gate_a_client_lists_and_calls_gateway_and_web_tools()
    {
        // allowWrite true lets the signal write tool be listed and called.
        await using var gateway = await Granted.StartAsync(allowWrite: true);
        gateway.Signals.Set("Conveyor.Speed", 12.5);
        await using var client = await ConnectAsync(gateway.BaseAddress);

        var names = (await client.ListToolsAsync()).Select(t => t.Name).ToList();
        // Assert.Subset allows other tools in the listing, but these five must all be there.
        Assert.Subset(names.ToHashSet(), new HashSet<string> { GatewayTools.SignalsReadTool, GatewayTools.SignalWriteTool,
            ToolClassification.Status, ToolClassification.TabList, ToolClassification.CallPending });

        var read = await client.CallToolAsync(GatewayTools.SignalsReadTool, new Dictionary<string, object?> { ["names"] = new[] { "Conveyor.Speed" } });
        Assert.False(read.IsError);
        Assert.Contains("12.5", Text(read));
        var write = await client.CallToolAsync(GatewayTools.SignalWriteTool, new Dictionary<string, object?> { ["name"] = "Conveyor.Speed", ["value"] = 3 });
        Assert.False(write.IsError, Text(write));
        Assert.Equal(3d, Convert.ToDouble(gateway.Signals.Get("Conveyor.Speed")));

        var status = await client.CallToolAsync(ToolClassification.Status, new Dictionary<string, object?>());
        Assert.False(status.IsError, Text(status));
        // No tab is connected here, so status reports browserConnected false and the tab list is
        // empty.
        Assert.False(JsonDocument.Parse(Text(status)).RootElement.GetProperty("gateway").GetProperty("browserConnected").GetBoolean());
        var tabs = JsonDocument.Parse(Text(await client.CallToolAsync(ToolClassification.TabList, new Dictionary<string, object?>()))).RootElement;
        Assert.Equal(0, tabs.GetProperty("tabs").GetArrayLength());
        // CallPending without a call id answers with the id-required message as its text.
        Assert.Equal(ToolMessages.PendingCallIdRequired, Text(await client.CallToolAsync(ToolClassification.CallPending, new Dictionary<string, object?>())));

        // The web command facade goes through the same proxy: no viewer tab has published the job tool.
        var command = await gateway.Http.PostAsJsonAsync("/command", new { command = "execute", job_id = "j1" });
        // 422 names the start-job tool no tab has published. An unknown command gives 400 and an
        // unknown job path gives 404.
        Assert.Equal(HttpStatusCode.UnprocessableEntity, command.StatusCode);
        Assert.Contains("unknown Connect tool: " + McpConnectOwnTools.StartJob, await command.Content.ReadAsStringAsync());
        Assert.Equal(HttpStatusCode.BadRequest, (await gateway.Http.PostAsJsonAsync("/command", new { command = "run", job_id = "j1" })).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await gateway.Http.GetAsync("/command/unknown")).StatusCode);
    }

    [Fact]
    public async Task Viewer_catalog_tools_are_proxied_to_the_tab_and_commands_run_as_polled_jobs()
    {
        await using var gateway = await Granted.StartAsync(allowWrite: false);
        await using var tab = await BridgeTab.ConnectAsync(gateway.BaseAddress, null);
        // The tab says hello as an ai-capable viewer and waits for its status before publishing a
        // catalog.
        await tab.SendAsync(new { type = "hello", tabId = "tab-1", kind = "viewer", ai = true });
        await tab.NextAsync("status");
        var schema = new { type = "object", properties = new { text = new { type = "string" } } };
        // Three tools are published. Only web_echo is listed; the two job tools are unlisted but
        // are still what /command execute and its poll reach.
        await tab.SendAsync(new { type = "catalog", tools = new object[] {
            new { name = "web_echo", description = "echo", inputSchema = schema, readOnlyHint = true, listed = true },
            new { name = McpConnectOwnTools.StartJob, description = "start", inputSchema = schema, readOnlyHint = true, listed = false },
            new { name = McpConnectOwnTools.Status, description = "status", inputSchema = schema, readOnlyHint = true, listed = false } } });
        await tab.SendAsync(new { type = "claim" });
        await using var client = await ConnectAsync(gateway.BaseAddress);
        // The listing is polled because the catalog reaches the MCP side only after the bridge
        // processes it; PollAsync gives up after 15 seconds.
        var echoTool = await PollAsync(async () => (await client.ListToolsAsync()).FirstOrDefault(t => t.Name == "web_echo"));
        // The proxied tool's schema gains the routing target argument alongside its own text
        // property.
        Assert.True(echoTool.ProtocolTool.InputSchema.GetProperty("properties").TryGetProperty(McpRoutingConfiguration.TargetArgument, out _));

        // The tab answers each call from its arguments.
        var answered = new HashSet<long>();
        using var stop = new CancellationTokenSource();
        // A background loop answers calls until stop is cancelled. An exception is swallowed only
        // once cancellation has been requested, so earlier failures still end the loop.
        _ = Task.Run(async () =>
        {
            while (!stop.IsCancellationRequested)
                try { await AnswerAsync(); } catch (Exception) when (stop.IsCancellationRequested) { }
        });

        async Task AnswerAsync()
        {
            // The predicate skips call ids already answered, so the same call is never replied to
            // twice.
            var call = await tab.NextAsync("call", m => !answered.Contains((long)m["id"]!));
            answered.Add((long)call["id"]!);
            var args = call["arguments"]!;
            // web_echo upper-cases its text. StartJob returns a running job whose id is its job_id
            // prefixed with inner-. Any other tool, here the status poll, reports finished for the
            // id it was given.
            var reply = (string?)call["tool"] == "web_echo"
                ? JsonSerializer.Serialize(new { echoed = ((string?)args["text"])?.ToUpperInvariant() })
                : (string?)call["tool"] == McpConnectOwnTools.StartJob
                    ? JsonSerializer.Serialize(new { job_id = "inner-" + (string?)args["job_id"], tool = McpConnectOwnTools.Status, state = "running" })
                    : JsonSerializer.Serialize(new { job_id = (string?)args["job_id"], tool = McpConnectOwnTools.Status, state = "finished" });
            // The reply carries the call id, which is how the gateway matches it to the pending
            // call.
            await tab.SendAsync(new { type = "result", id = (long)call["id"]!, result = reply });
        }

        var echo = await client.CallToolAsync("web_echo", new Dictionary<string, object?> { ["text"] = "abc" });
        Assert.Equal("{\"echoed\":\"ABC\"}", Text(echo));

        // execute with job_id j7 returns 202 and a poll path. Fetching that path yields state
        // finished and job id inner-j7, the id StartJob produced.
        var started = await gateway.Http.PostAsJsonAsync("/command", new { command = "execute", job_id = "j7", @params = new { n = 1 } });
        Assert.Equal(HttpStatusCode.Accepted, started.StatusCode);
        var poll = (await started.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("poll").GetString()!;
        var done = await gateway.Http.GetAsync(poll);
        Assert.Equal(HttpStatusCode.OK, done.StatusCode);
        var result = (await done.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("result");
        Assert.Equal("finished", result.GetProperty("state").GetString());
        Assert.Equal("inner-j7", result.GetProperty("job_id").GetString());
        // Stops the answering loop before the tab is disposed.
        stop.Cancel();
    }

    private static async Task<T> PollAsync<T>(Func<Task<T?>> probe) where T : class
    {
        // Retries every 20 ms until probe returns non-null, and throws TimeoutException once 15
        // seconds have passed.
        var deadline = DateTime.UtcNow.AddSeconds(15);
        while (true)
        {
            if (await probe() is { } found) return found;
            if (DateTime.UtcNow > deadline) throw new TimeoutException("condition not met");
            await Task.Delay(20);
        }
    }

    [Theory]
    [InlineData("write_rule")]
    [InlineData("session_policy")]
    public async Task Writes_and_session_policies_limit_calls(string rule)
    {
        // write_rule turns writes off in config. session_policy leaves them on and denies them for
        // a single session.
        await using var gateway = await Granted.StartAsync(allowWrite: rule != "write_rule");
        gateway.Signals.Set("Valve", false);
        await using var client = await ConnectAsync(gateway.BaseAddress);
        await using var other = await ConnectAsync(gateway.BaseAddress);
        if (rule == "session_policy")
            gateway.App.Services.GetRequiredService<McpCallPolicies>().Register(client.SessionId!, new DenyWrites());

        var names = (await client.ListToolsAsync()).Select(t => t.Name).ToList();
        // With writes off in config, the write tool is not even listed; under the session policy
        // it is listed but refused.
        Assert.Equal(rule != "write_rule", names.Contains(GatewayTools.SignalWriteTool));
        var write = await client.CallToolAsync(GatewayTools.SignalWriteTool, new Dictionary<string, object?> { ["name"] = "Valve", ["value"] = true });
        // Either way the write fails and Valve stays false.
        Assert.True(write.IsError);
        Assert.Equal(false, gateway.Signals.Get("Valve"));
        if (rule == "session_policy")
        {
            // The error text is exactly the policy's reason.
            Assert.Equal(DenyWrites.Reason, Text(write));
            // The policy is the session's own: another session still writes.
            Assert.False((await other.CallToolAsync(GatewayTools.SignalWriteTool, new Dictionary<string, object?> { ["name"] = "Valve", ["value"] = true })).IsError);
            Assert.Equal(true, gateway.Signals.Get("Valve"));
        }
    }

    private sealed class DenyWrites : IMcpCallPolicy
    {
        public const string Reason = "writes are not allowed in this session";
        public McpCallDecision Decide(McpCallContext call)
            => GatewayTools.IsWrite(call.Tool) ? McpCallDecision.Deny(Reason) : McpCallDecision.Allow();
    }

    /// <summary>The licensed entitlement a test host is given through the entitlement seam of LicenseService (no key).</summary>
    private sealed class GrantedEntitlement : ILicenseEntitlementSource
    {
        /// <summary>
        /// A local, fixed lifetime entitlement. Changed ignores subscribers since Current never
        /// changes.
        /// </summary>
        public bool IsRemote => false;
        public LicenseEntitlement Current { get; } = new(LicenseState.LicensedLifetime, "test", "test", null, 1000, 0, 0, default, "test");
        public event Action? Changed { add { } remove { } }
    }

    /// <summary>The MCP group composed with the program's own registrations behind the licence gate.</summary>
    private sealed class Granted : IAsyncDisposable
    {
        public required WebApplication App { get; init; }
        public required Uri BaseAddress { get; init; }
        public required HttpClient Http { get; init; }
        public required string Root { get; init; }
        public SignalStore Signals => App.Services.GetRequiredService<SignalStore>();

        public static async Task<Granted> StartAsync(bool allowWrite)
        {
            var root = Directory.CreateTempSubdirectory("dalnebex-mcp-").FullName;
            var builder = WebApplication.CreateBuilder();
            builder.WebHost.UseUrls("http://127.0.0.1:0");
            builder.Logging.ClearProviders();
            var services = builder.Services;
            // The LicenseService keeps its files under root/license and takes its entitlement from
            // GrantedEntitlement, which opens the licence gate for MCP.
            services.AddSingleton(sp => new LicenseService(new LicenseStore(NullLogger<LicenseStore>.Instance, directory: Path.Combine(root, "license")),
                NullLogger<LicenseService>.Instance, new GrantedEntitlement()));
            services.AddSingleton(sp => new ConfigStore(NullLogger<ConfigStore>.Instance, Path.Combine(root, "connect-config.json")));
            services.AddSingleton(sp => new SignalStore(NullLogger<SignalStore>.Instance, sp.GetRequiredService<LicenseService>()));
            services.AddSingleton(sp => new ConnectListener(sp.GetRequiredService<IServer>()));
            services.AddSingleton(_ => new WebViewerBridge());
            services.AddSingleton(sp => new BridgePairingService(sp.GetRequiredService<ConfigStore>(), NullLogger<BridgePairingService>.Instance));
            services.AddSingleton(sp => new OriginPolicy(sp.GetRequiredService<Microsoft.Extensions.Configuration.IConfiguration>(), sp.GetRequiredService<ConfigStore>(),
                sp.GetRequiredService<BridgePairingService>(), NullLogger<OriginPolicy>.Instance));
            Program.AddMcp(builder);
            var app = builder.Build();
            var config = app.Services.GetRequiredService<ConfigStore>();
            await config.LoadAsync();
            // McpAllowWrite is set on the loaded config directly, after LoadAsync and before the
            // routes are mapped and the app starts.
            config.Config.McpAllowWrite = allowWrite;
            app.UseWebSockets();
            app.MapBrowserBridge();
            Program.MapMcp(app);
            await app.StartAsync();
            // The bound address, with the port the server chose for port 0, serves both the MCP
            // client and the bridge tab.
            var address = new Uri(app.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()!.Addresses.First());
            return new Granted { App = app, BaseAddress = address, Http = new HttpClient { BaseAddress = address }, Root = root };
        }

        public async ValueTask DisposeAsync()
        {
            // The client and app stop before the temp directory is removed; an IOException from
            // the delete is ignored.
            Http.Dispose();
            await App.StopAsync();
            await App.DisposeAsync();
            try { Directory.Delete(Root, true); } catch (IOException) { }
        }
    }
}

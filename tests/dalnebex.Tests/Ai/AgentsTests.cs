/*
 * Tests the agents REST group end to end and tests its parts directly. The composed-host test
 * starts the whole gateway without a licence and checks that the group is refused, while
 * approval-mode answers only a browser's top-level navigation. AgentsCell builds a smaller web app
 * from the program's AddAgents registrations, pointed at a local OpenAI-compatible chat server, so
 * one definition can be saved, its backend verified, consent stored and a run carried through to
 * completion. The theories call the definition validator, the consent service and the tool loop
 * directly, without HTTP. Settings, Definition and Consent supply shared configuration and JSON,
 * and each theory changes one field of them.
 */
using System.Diagnostics;
using System.Net;
using System.Text;
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using dalnebex.Connect.Agents;
using dalnebex.Connect.Api.Mcp;
using dalnebex.Connect.Core;
using dalnebex.Connect.Diagnosis;
using dalnebex.Connect.Historian;
using dalnebex.Stubs.Servers.OpenAiCompatible;
using dalnebex.Tests.Core;
using Xunit;

namespace dalnebex.Tests.Ai;

/// <summary>The agents REST group: definitions, backends, egress consent, runs against the chat stand-in.</summary>
[Collection(GatewayCollection.Name)]
public class AgentsTests
{
    /// <summary>
    /// The chat server demands this API key and the configuration hands the same key to the
    /// loopback backend, so verification and runs only authorise while the two agree.
    /// </summary>
    private const string Key = "stand-in-key";

    private static StringContent Json(string json) => new(json, Encoding.UTF8, "application/json");

    private static async Task<JsonElement> ReadAsync(HttpResponseMessage response) =>
        JsonDocument.Parse(await response.Content.ReadAsStringAsync()).RootElement;

    /// <summary>
    /// Configures one backend, "loopback", over HTTP with tool calling enabled; its key comes
    /// directly from the DELIVERED_API_KEYS entry. A null endpoint falls back to a fixed local
    /// address, for tests that never reach a chat server. COMMENT_DIR under root is where run audit
    /// files are written, under diagnose/projects/demo/agent/runs.
    /// </summary>
    private static Dictionary<string, string?> Settings(string root, string? endpoint) => new()
    {
        ["AGENTS:ENABLED"] = "true",
        ["AGENTS:API_TOKEN"] = "token",
        ["CHAT_PROJECT"] = "demo",
        ["COMMENT_DIR"] = Path.Combine(root, "diagnose"),
        ["AGENTS:DEFAULT_BACKEND"] = "loopback",
        ["AGENTS:BACKENDS:loopback:TRANSPORT"] = "http",
        ["AGENTS:BACKENDS:loopback:MODEL_PROVIDER"] = "openai",
        ["AGENTS:BACKENDS:loopback:KIND"] = "generic",
        ["AGENTS:BACKENDS:loopback:ENDPOINT"] = endpoint ?? "http://127.0.0.1:9/v1",
        ["AGENTS:BACKENDS:loopback:MODEL"] = "stand-in-model",
        ["AGENTS:BACKENDS:loopback:REGION"] = "loopback",
        ["AGENTS:BACKENDS:loopback:API_KEY_ENV"] = "DALNEBEX_TEST_LOOPBACK_KEY",
        ["AGENTS:BACKENDS:loopback:TOOL_CALLING"] = "true",
        ["AGENTS:DELIVERED_API_KEYS:loopback"] = Key,
    };

    /// <summary>
    /// With no arguments this returns a definition the validator accepts; each parameter breaks one
    /// rule at a time. The $$ raw string keeps single braces as literal JSON and interpolates only
    /// the doubled ones.
    /// </summary>
    private static string Definition(string name = "line-check", string tools = """["inspect"]""", string tier = "read-only",
        string trigger = "manual", int maxTurns = 4, int budget = 200000, string schema = "rv-agent/v1", string output = "markdown") => $$"""
        {"schema":"{{schema}}","name":"{{name}}","displayName":"Line check","description":"Checks the line.",
         "instructions":"Use signals_list to look at the live signals, then report.","tools":{{tools}},
         "permissionTier":"{{tier}}","trigger":{"type":"{{trigger}}"},"outputFormat":"{{output}}","maxTurns":{{maxTurns}},
         "maxBudget":{"tokens":{{budget}}},"enabled":true,"agentClass":"report"}
        """;

    /// <summary>
    /// The single entry matches the loopback backend field for field (backend, transport, provider,
    /// model, region), so it admits runs; the consent theory alters one field to get each refusal
    /// code.
    /// </summary>
    private const string Consent = """
        {"schema":"rv-agent-egress-consent/v2","entries":[{"backendId":"loopback","transport":"http","modelProvider":"openai",
         "model":"stand-in-model","region":"loopback","dataClasses":["signals"],"retention":"none","schedulerAllowed":false,
         "acceptedAt":"2026-01-01T00:00:00Z","expiresAt":null,"revoked":false}]}
        """;

    /// <summary>The agents group behind the licence gate: the program's registrations (AddAgents) in a test
    /// application without a LicenseService, against the chat stand-in.</summary>
    private sealed class AgentsCell : IAsyncDisposable
    {
        public required WebApplication App { get; init; }
        public required HttpClient Client { get; init; }
        public required OpenAiCompatibleStandIn Chat { get; init; }
        public required string Root { get; init; }

        /// <summary>
        /// The steps run in a fixed order: the config file is written before ConfigStore is
        /// registered, LoadAsync runs before the endpoints are mapped and the server started, and
        /// the address is read only after StartAsync. The chat server's endpoint is passed into
        /// Settings so that the loopback backend reaches it.
        /// </summary>
        public static async Task<AgentsCell> StartAsync()
        {
            var chat = await OpenAiCompatibleStandIn.StartAsync(apiKey: Key);
            var root = Directory.CreateTempSubdirectory("dalnebex-agents-").FullName;
            var configPath = Path.Combine(root, ConfigStore.ConfigFileName);
            // Gives the config store a file with no interfaces, so the app runs with no
            // connections.
            await File.WriteAllTextAsync(configPath, """{"Interfaces":[]}""");
            var builder = WebApplication.CreateBuilder(new WebApplicationOptions { ContentRootPath = root });
            builder.Logging.ClearProviders();
            // Port 0 lets the operating system choose a free port; the bound address is read back
            // after start.
            builder.WebHost.UseUrls("http://127.0.0.1:0");
            builder.Configuration.AddInMemoryCollection(Settings(root, chat.Endpoint));
            builder.Services.AddSingleton(_ => new ConfigStore(NullLogger<ConfigStore>.Instance, configPath));
            builder.Services.AddSingleton(_ => new SignalStore(NullLogger<SignalStore>.Instance, () => 1000));
            builder.Services.AddSingleton(sp => new GatewayTools(sp.GetRequiredService<SignalStore>(), sp.GetRequiredService<ConfigStore>()));
            builder.Services.AddHistorian();
            dalnebex.Connect.Program.AddAgents(builder);
            var app = builder.Build();
            await app.Services.GetRequiredService<ConfigStore>().LoadAsync();
            app.MapAgentEndpoints();
            await app.StartAsync();
            // The real port is known only once the server has started, so IServerAddressesFeature
            // is queried here and not before.
            var address = app.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()!.Addresses.First();
            return new AgentsCell { App = app, Client = new HttpClient { BaseAddress = new Uri(address) }, Chat = chat, Root = root };
        }

        /// <summary>
        /// Disposal runs in reverse order of setup: the client first, then the app is stopped
        /// before it is disposed, then the chat server. Deleting the temp folder swallows
        /// IOException, so a file still held open does not fail the test.
        /// </summary>
        public async ValueTask DisposeAsync()
        {
            Client.Dispose();
            await App.StopAsync();
            await App.DisposeAsync();
            await Chat.DisposeAsync();
            try { Directory.Delete(Root, true); } catch (IOException) { }
        }
    }

    [Fact]
    public async Task ComposedHost_RefusesTheAgentsGroupWithoutLicence_AndServesApprovalModeToItsOwnPageOnly()
    {
        var root = Directory.CreateTempSubdirectory("dalnebex-").FullName;
        // Each setting becomes a "--KEY=value" command-line argument. No endpoint is given,
        // because this host must refuse before any backend is used.
        await using var host = await GatewayHost.StartAsync(root, Settings(root, null).Select(s => $"--{s.Key}={s.Value}").ToArray());

        var list = await host.Client.GetAsync("/api/agents");
        // Without a licence the agents list is refused with 403, and the body names the agents
        // group.
        Assert.Equal(HttpStatusCode.Forbidden, list.StatusCode);
        Assert.Contains("agents", await list.Content.ReadAsStringAsync());

        // The Sec-Fetch headers mark a top-level browser navigation. Only this request gets 200,
        // with gatewayAllowed false; a plain GET and an OPTIONS request to the same path both get
        // 403.
        var page = new HttpRequestMessage(HttpMethod.Get, "/api/agents/approval-mode");
        page.Headers.Add("Sec-Fetch-Site", "none");
        page.Headers.Add("Sec-Fetch-Mode", "navigate");
        var mode = await host.Client.SendAsync(page);
        Assert.Equal(HttpStatusCode.OK, mode.StatusCode);
        Assert.False((await ReadAsync(mode)).GetProperty("gatewayAllowed").GetBoolean());
        Assert.Equal(HttpStatusCode.Forbidden, (await host.Client.GetAsync("/api/agents/approval-mode")).StatusCode);
        Assert.Equal(HttpStatusCode.Forbidden, (await host.Client.SendAsync(new HttpRequestMessage(HttpMethod.Options, "/api/agents/approval-mode"))).StatusCode);
    }

    [Fact]
    public async Task Agent_IsSavedVerifiedConsentedRunOnceAndCompletes()
    {
        await using var cell = await AgentsCell.StartAsync();
        var client = cell.Client;

        // PUT stores the definition under the name taken from the path; the listing then holds
        // exactly that one agent.
        Assert.Equal(HttpStatusCode.OK, (await client.PutAsync("/api/agents/line-check", Json(Definition()))).StatusCode);
        var listed = await ReadAsync(await client.GetAsync("/api/agents"));
        Assert.Equal("line-check", Assert.Single(listed.EnumerateArray()).GetProperty("name").GetString());

        var backends = await ReadAsync(await client.GetAsync("/api/agents/backends"));
        var loopback = backends.GetProperty("backends").EnumerateArray().Single(b => b.GetProperty("id").GetString() == "loopback");
        Assert.Equal("ready", loopback.GetProperty("readiness").GetString());
        // Besides loopback, three cloud backends are listed, and their configSource values are
        // asserted in listing order.
        Assert.Equal(["EU France", "EU Netherlands", "North America"], backends.GetProperty("backends").EnumerateArray()
            .Where(b => b.GetProperty("id").GetString() is "cloud-eu-france" or "cloud-eu-netherlands" or "cloud-na")
            .Select(b => b.GetProperty("configSource").GetString()));
        Assert.Equal("unverified", loopback.GetProperty("verification").GetProperty("status").GetString());
        // Verification turns the loopback status from unverified to verified. It costs two chat
        // calls, which are counted further down.
        var verify = await client.PostAsync("/api/agents/backends/loopback/verify", null);
        Assert.Equal(HttpStatusCode.OK, verify.StatusCode);
        backends = await ReadAsync(await client.GetAsync("/api/agents/backends"));
        loopback = backends.GetProperty("backends").EnumerateArray().Single(b => b.GetProperty("id").GetString() == "loopback");
        Assert.Equal("verified", loopback.GetProperty("verification").GetProperty("status").GetString());

        // No consent yet: refused before the backend is reached.
        var refused = await client.PostAsync("/api/agents/line-check/run", null);
        Assert.Equal(HttpStatusCode.ServiceUnavailable, refused.StatusCode);
        Assert.Equal("consent_missing", (await ReadAsync(refused)).GetProperty("error").GetString());
        Assert.Equal(HttpStatusCode.NotFound, (await client.GetAsync("/api/agents/consent")).StatusCode);
        // Consent cannot be read until it is saved, which explains the 404 just before the PUT.
        Assert.Equal(HttpStatusCode.OK, (await client.PutAsync("/api/agents/consent", Json(Consent))).StatusCode);

        // Both requests carry the same Idempotency-Key. The first returns 202 with a Location for
        // the run, and the repeat returns 200 with the same runId instead of starting a second
        // run.
        HttpRequestMessage Run() => new(HttpMethod.Post, "/api/agents/line-check/run") { Headers = { { "Idempotency-Key", "shift-1" } } };
        var started = await client.SendAsync(Run());
        Assert.Equal(HttpStatusCode.Accepted, started.StatusCode);
        var runId = (await ReadAsync(started)).GetProperty("runId").GetString()!;
        Assert.Equal("/api/agents/runs/" + runId, started.Headers.Location!.OriginalString);
        var again = await client.SendAsync(Run());
        Assert.True(again.StatusCode == HttpStatusCode.OK, await again.Content.ReadAsStringAsync());
        Assert.Equal(runId, (await ReadAsync(again)).GetProperty("runId").GetString());

        // Polls every 50 ms for up to 20 s until a terminal status appears. If time runs out, the
        // last state read is asserted, so the failure message shows it.
        JsonElement run = default;
        var clock = Stopwatch.StartNew();
        while (clock.Elapsed < TimeSpan.FromSeconds(20))
        {
            run = await ReadAsync(await client.GetAsync("/api/agents/runs/" + runId));
            if (run.GetProperty("status").GetString() is "done" or "failed" or "limit_reached" or "cancelled") break;
            await Task.Delay(50);
        }
        Assert.True(run.GetProperty("status").GetString() == "done", run.ToString());
        Assert.Equal("signals_list", Assert.Single(run.GetProperty("trace").EnumerateArray()).GetProperty("tool").GetString());
        Assert.Contains("signals_list", run.GetProperty("result").GetProperty("markdown").GetString());
        Assert.True(run.GetProperty("totalTokens").GetInt32() > 0);
        Assert.False(run.GetProperty("usageEstimated").GetBoolean());
        var chats = cell.Chat.Requests.Count(r => r.Path.EndsWith("/chat/completions"));
        // Five chat calls in all: 2 for verification plus 3 for the run. Any extra turn or retry
        // changes this count.
        Assert.Equal(2 + 3, chats); // verification: 2 calls; run: tool call, answer after the result, finalisation

        var runs = await ReadAsync(await client.GetAsync("/api/agents/line-check/runs"));
        Assert.Equal(runId, Assert.Single(runs.EnumerateArray()).GetProperty("runId").GetString());
        var audit = await File.ReadAllTextAsync(Path.Combine(cell.Root, "diagnose", "projects", "demo", "agent", "runs", runId + ".jsonl"));
        Assert.Contains("signals_list", audit);
        // Cancelling a finished run still returns 200, while approving it returns 409.
        Assert.Equal(HttpStatusCode.OK, (await client.PostAsync($"/api/agents/runs/{runId}/cancel", null)).StatusCode);
        Assert.Equal(HttpStatusCode.Conflict, (await client.PostAsync($"/api/agents/runs/{runId}/approve", null)).StatusCode);

        // Deleting returns 204; afterwards both reading the definition and starting a run give
        // 404.
        Assert.Equal(HttpStatusCode.NoContent, (await client.DeleteAsync("/api/agents/line-check")).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await client.GetAsync("/api/agents/line-check")).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await client.PostAsync("/api/agents/line-check/run", null)).StatusCode);
    }

    [Theory]
    [InlineData("schema", "schema must be rv-agent/v1")]
    [InlineData("name", "name must be a lowercase slug")]
    [InlineData("write", "write tool requires permissionTier")]
    [InlineData("unknown-tool", "not in the read-only allow-list")]
    [InlineData("trigger", "human-triggered only")]
    [InlineData("turns", "maxTurns must be 1-16")]
    [InlineData("budget", "maxBudget.tokens must be 1024-2000000")]
    [InlineData("output", "output is not supported")]
    public void Definition_IsRejected(string fault, string message)
    {
        // Each case breaks exactly one field; the default branch covers the "output" case with an
        // unsupported html format.
        var json = fault switch
        {
            "schema" => Definition(schema: "rv-agent/v0"),
            "name" => Definition(name: "Line Check"),
            "write" => Definition(tools: """["signal_write"]"""),
            "unknown-tool" => Definition(tools: """["shell"]"""),
            "trigger" => Definition(trigger: "schedule"),
            "turns" => Definition(maxTurns: 17),
            "budget" => Definition(budget: 100),
            _ => Definition(output: "html"),
        };
        var definition = JsonSerializer.Deserialize<AgentDefinition>(json, new JsonSerializerOptions(JsonSerializerDefaults.Web))!;
        Assert.Contains(AgentDefinitionValidator.Validate(definition), e => e.Contains(message));
        // The unchanged definition yields no errors, so each expected message above can only come
        // from the one altered field.
        Assert.Empty(AgentDefinitionValidator.Validate(JsonSerializer.Deserialize<AgentDefinition>(Definition(), new JsonSerializerOptions(JsonSerializerDefaults.Web))!));
    }

    [Theory]
    [InlineData("""{"backendId":"other"}""", "consent_not_granted")]
    [InlineData("""{"model":"another-model"}""", "consent_identity_changed")]
    [InlineData("""{"revoked":true}""", "consent_revoked")]
    [InlineData("""{"expiresAt":"2026-01-02T00:00:00Z"}""", "consent_expired")]
    [InlineData(null, null)]
    public async Task Consent_AdmitsOnlyAMatchingValidEntry(string? change, string? code)
    {
        var root = Directory.CreateTempSubdirectory("dalnebex-consent-").FullName;
        try
        {
            var configuration = new ConfigurationBuilder().AddInMemoryCollection(Settings(root, null)).Build();
            var options = new AgentOptions(configuration);
            var store = new AgentStore(options, new AgentProjectContext(options, new DiagnosisOptions(configuration)));
            var service = new AgentEgressConsentService(store);
            // The change object is merged field by field into the first consent entry. DeepClone
            // is needed because a JsonNode that already has a parent cannot be attached to
            // another. A null change leaves the consent as it is, and admission must succeed.
            var document = System.Text.Json.Nodes.JsonNode.Parse(Consent)!;
            if (change is not null)
                foreach (var (key, value) in System.Text.Json.Nodes.JsonNode.Parse(change)!.AsObject())
                    document["entries"]![0]![key] = value?.DeepClone();
            await service.SaveAsync(document.Deserialize<AgentEgressConsent>(new JsonSerializerOptions(JsonSerializerDefaults.Web))!);
            var definition = JsonSerializer.Deserialize<AgentDefinition>(Definition(), new JsonSerializerOptions(JsonSerializerDefaults.Web))!;
            // This snapshot carries the same identity as the unchanged consent entry, so only the
            // applied change can cause a refusal.
            var backend = new AgentBackendSnapshot("loopback", "http", "openai", "stand-in-model", "loopback");
            // The task is created once and then either awaited directly or passed to ThrowsAsync,
            // which checks the refusal Code.
            var admitted = service.EnsureAdmittedAsync(definition, backend, skipPerRun: false);
            if (code is null)
                await admitted;
            else
                Assert.Equal(code, (await Assert.ThrowsAsync<AgentAdmissionException>(() => admitted)).Code);
        }
        finally
        {
            // Cleanup runs even when an assertion fails; IOException is ignored so a held file
            // does not hide the real result.
            try { Directory.Delete(root, true); } catch (IOException) { }
        }
    }

    /// <summary>
    /// Returns fixed JSON that names the called tool. The final JSON answer is expected to list
    /// that tool first in its sources.
    /// </summary>
    private sealed class EchoTools : IAgentToolInvoker
    {
        public Task<string> InvokeAsync(string name, JsonElement arguments, CancellationToken ct) =>
            Task.FromResult("{\"tool\":\"" + name + "\",\"temperature\":21.5}");
    }

    /// <summary>
    /// With 200000 tokens there is room for a tool turn and the answer. With 1200, the 1000 kept
    /// back for finalisation leaves only 200, and the loop is expected to stop with LimitReached
    /// before any tool turn. With no budget, only MaxTurns limits the loop.
    /// </summary>
    [Theory]
    [InlineData(200000, false, 1)]   // room for the tool turn and the final answer
    [InlineData(1200, true, 0)]      // the reserve for the final answer leaves no room for a tool turn
    [InlineData(null, false, 1)]     // no budget: only the turn limit
    public async Task ToolLoop_StaysWithinItsTokenBudget(int? budget, bool limitReached, int toolTurns)
    {
        await using var chat = await OpenAiCompatibleStandIn.StartAsync(apiKey: Key);
        var loop = new AgentToolLoop(new OpenAiChatCompletionClient(new HttpClient(), new ChatCompletionClientOptions(chat.Endpoint, Key, 30)));
        var schema = JsonDocument.Parse("""{"type":"object","properties":{"line":{"type":"string"}},"required":["line"]}""").RootElement;
        var result = await loop.RunAsync(new AgentToolLoopRequest("m", "You read the plant.", "Call read_line with line exactly L1.",
            [new ToolSpec("read_line", "Reads one line.", schema)], MaxTurns: 4, ToolResultMaxChars: 1000, FirstToolChoice: "auto",
            FinalizePrompt: "Answer now.", JsonResponse: true, MaxBudgetTokens: budget, FinalizationReserveTokens: budget is null ? 0 : 1000,
            MaxTokensPerCall: 512), new EchoTools(), CancellationToken.None);
        Assert.Equal(limitReached, result.LimitReached);
        Assert.Equal(toolTurns, result.Turns.Count);
        // Whenever a budget is set, the tokens the loop reports must not exceed it.
        if (budget is { } total) Assert.True(result.TotalTokens <= total, result.TotalTokens.ToString());
        if (toolTurns == 1)
        {
            // The model was told to pass line L1, so the recorded tool arguments must carry
            // exactly that value.
            Assert.Equal("L1", result.Turns[0].Arguments.GetProperty("line").GetString());
            Assert.Equal("read_line", JsonDocument.Parse(result.Content!).RootElement.GetProperty("sources")[0].GetString());
        }
    }
}

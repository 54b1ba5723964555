/*
 * Exercises the AI prompt relay over HTTP. One test expects the composed gateway host to answer
 * the run path with 403 and license_feature_unavailable. The others start a Relay: a small web
 * host built from Program.AddAiPrompt and MapAiPrompt, with tight attachment limits and no
 * LicenseService. Relay.StartAsync puts the claude and codex scripts first on PATH and pairs a
 * viewer tab over the browser bridge to get a tab key, which later requests send in the body or,
 * for deletes, in a header. Runs come back as NDJSON that is parsed into JObjects. Multipart
 * builds a form from a JSON request part plus one file part per attachment id, and it can post
 * fewer parts than it declares. PATH and OPENAI_API_KEY are process-wide, and the shared xunit
 * collection keeps these tests from running alongside the others in it.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using dalnebex.Connect;
using dalnebex.Connect.Api;
using dalnebex.Connect.Core;
using dalnebex.Connect.Prompts;
using dalnebex.Connect.Security;
using dalnebex.Connect.Workers;
using dalnebex.Tests.Core;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Newtonsoft.Json.Linq;
using Xunit;

namespace dalnebex.Tests.Ai;

/// <summary>
/// The AI prompt relay against the claude and codex stand-ins (stubs/Servers/ClaudeCli, stubs/Servers/CodexCli)
/// first on PATH. The composed host refuses it (no prompt licence); behind the gate the relay's own registrations
/// run in a test host without a LicenseService.
/// </summary>
[Collection(GatewayCollection.Name)]
public sealed class AiPromptTests
{
    [Fact]
    public async Task Composed_host_refuses_the_relay_without_the_prompt_licence()
    {
        await using var host = await GatewayHost.StartAsync();
        var run = await host.Client.PostAsync(AiPromptApiContract.RunPath, Json(new { prompt = "hi" }));
        Assert.Equal(HttpStatusCode.Forbidden, run.StatusCode);
        // The error field in the JSON body names the licence failure, so a plain 403 from
        // elsewhere would not pass.
        Assert.Equal("license_feature_unavailable", (string?)JObject.Parse(await run.Content.ReadAsStringAsync())["error"]);
    }

    [Theory]
    [InlineData("claude")]
    [InlineData("codex")]
    public async Task Run_streams_the_cli_answer_and_hands_it_connects_mcp_url(string backend)
    {
        await using var relay = await Relay.StartAsync();
        // The backend field picks which CLI script the relay runs, and the tab key ties the run to
        // the tab paired in StartAsync.
        var lines = await relay.RunAsync(Json(new { prompt = "What is 17 + 25?", backend, tabKey = relay.TabKey }));

        // The last NDJSON line is the relay's exit record, and code 0 is the CLI's exit status.
        var exit = lines[^1];
        Assert.Equal(("exit", 0), ((string?)exit["type"], (int)exit["code"]!));
        if (backend == "claude")
        {
            // The claude script reports the MCP servers it was handed in its init line. Exactly
            // one must be there, pointing at the relay's /mcp URL with the binding-token header
            // among its headers.
            var server = (JObject)lines.Single(l => (string?)l["subtype"] == "init")["mcp_servers"]!.Single();
            Assert.Equal(relay.McpUrl, (string?)server["url"]);
            Assert.Contains(AiPromptBindingTokens.HeaderName, server["headers"]!.Values<string>());
            // A single prompt_echo line shows the prompt reached the CLI once.
            Assert.Single(lines, l => (string?)l["type"] == "prompt_echo");
            Assert.Equal("17 + 25 = 42", (string?)lines.Single(l => (string?)l["type"] == "result")["result"]);
        }
        else
        {
            // codex reports its MCP servers as a map keyed by server name, so the URL is read
            // under dalnebex-connect.
            Assert.Equal(relay.McpUrl, (string?)lines.Single(l => (string?)l["type"] == "thread.started")["mcp_servers"]!["dalnebex-connect"]);
            Assert.Equal("17 + 25 = 42", (string?)lines.Single(l => (string?)l["type"] == "item.completed")["item"]!["text"]);
        }
    }

    [Fact]
    public async Task Follow_up_message_is_delivered_into_the_running_turn()
    {
        await using var relay = await Relay.StartAsync();
        // ResponseHeadersRead returns once the headers arrive. The test can then read the stream
        // line by line while the run is still going, and post a follow-up into it.
        using var response = await relay.Client.SendAsync(new HttpRequestMessage(HttpMethod.Post, AiPromptApiContract.RunPath)
        {
            Content = Json(new { prompt = "What is 17 + 25? Then wait for my next message.", tabKey = relay.TabKey }),
        }, HttpCompletionOption.ResponseHeadersRead);
        using var reader = new StreamReader(await response.Content.ReadAsStreamAsync());
        // The first line is the status event, and its runId is what the follow-up must name. The
        // 15-second WaitAsync turns a stalled stream into a failure instead of a hang.
        var status = JObject.Parse((await reader.ReadLineAsync().WaitAsync(TimeSpan.FromSeconds(15)))!);
        Assert.Equal(AiPromptApiContract.StatusEvent, (string?)status["type"]);

        // The messageId is kept so the identical message can be posted again after the run ends.
        var messageId = Guid.NewGuid().ToString();
        var message = Json(new { runId = (string?)status["runId"], messageId, prompt = "And 6 * 7?", tabKey = relay.TabKey });
        // While the turn is still running, the message is accepted with 202 and reported as
        // queued.
        var accepted = await relay.Client.PostAsync(AiPromptApiContract.MessagePath, message);
        Assert.Equal(HttpStatusCode.Accepted, accepted.StatusCode);
        Assert.Equal(AiPromptApiContract.QueuedEvent, (string?)JObject.Parse(await accepted.Content.ReadAsStringAsync())["accepted"]);

        var lines = new List<JObject>();
        while (await reader.ReadLineAsync().WaitAsync(TimeSpan.FromSeconds(15)) is { } line) lines.Add(JObject.Parse(line));
        // The last prompt_echo carries the follow-up's messageId, and the single result answers 6
        // * 7, not the first question. Together they show the message was delivered into the same
        // run.
        Assert.Equal(messageId, (string?)lines.Where(l => (string?)l["type"] == "prompt_echo").Last()["messageId"]);
        Assert.Equal("6 * 7 = 42", (string?)lines.Single(l => (string?)l["type"] == "result")["result"]);
        Assert.Equal(0, (int)lines[^1]["code"]!);

        // The same message id again is answered from the run: delivered.
        var repeat = await relay.Client.PostAsync(AiPromptApiContract.MessagePath, message);
        Assert.Equal(AiPromptApiContract.DeliveredEvent, (string?)JObject.Parse(await repeat.Content.ReadAsStringAsync())["accepted"]);
    }

    [Fact]
    public async Task Attachments_reach_the_cli_and_are_deleted_with_their_conversation()
    {
        await using var relay = await Relay.StartAsync();
        // 40 bytes, each i*7 wrapped to a byte, give the PDF known content whose hash the answer
        // must quote.
        var pdf = Enumerable.Range(0, 40).Select(i => (byte)(i * 7)).ToArray();
        var conversation = Guid.NewGuid().ToString();
        // With no declared sizes, each file is declared at its real length. notes.txt is 13 bytes,
        // within the 16-byte MaxInlineTextBytes set in StartAsync, and the answer reports it as
        // inline.
        var lines = await relay.RunAsync(Multipart(conversation, relay.TabKey,
            ("notes.txt", "text/plain", "pump P1 trips"u8.ToArray(), null),
            ("manual.pdf", "application/pdf", pdf, null)));

        var answer = (string?)lines.Single(l => (string?)l["type"] == "result")["result"];
        Assert.Contains("Inline attachment notes.txt read.", answer);
        // The expected text quotes the first 16 hex digits of the PDF's SHA-256 in lower case,
        // which shows the bytes reached the CLI unchanged.
        Assert.Contains($"Attachment manual.pdf: 40 bytes, sha256 {Convert.ToHexString(SHA256.HashData(pdf))[..16].ToLowerInvariant()}.", answer);
        // Attachments are stored under AttachmentRoot in a folder named by the conversation id.
        var folder = Path.Combine(relay.AttachmentRoot, conversation);
        Assert.True(Directory.Exists(folder));

        // The delete is addressed by conversation id and authorised by the tab-key header. Once it
        // reports complete, the folder must be gone.
        var delete = new HttpRequestMessage(HttpMethod.Delete, AiPromptApiContract.AttachmentsPath.Replace("{conversationId}", conversation));
        delete.Headers.Add(AiPromptEndpoints.TabKeyHeader, relay.TabKey);
        var deleted = await relay.Client.SendAsync(delete);
        Assert.Equal("complete", (string?)JObject.Parse(await deleted.Content.ReadAsStringAsync())["status"]);
        Assert.False(Directory.Exists(folder));
    }

    /// <summary>Limits: 2 attachments, 64 bytes each, 100 in all; names and types by extension; sizes as declared.</summary>
    [Theory]
    [InlineData("a.txt,b.txt,c.txt", "1,1,1", "1,1,1", 400, AiPromptDiagnosticCodes.TooManyAttachments)]
    [InlineData("...", "1", "1", 400, AiPromptDiagnosticCodes.AttachmentNameRejected)]
    [InlineData("setup.exe", "1", "1", 400, AiPromptDiagnosticCodes.AttachmentFileTypeRejected)]
    [InlineData("big.pdf", "65", "65", 413, AiPromptDiagnosticCodes.AttachmentPartLimitExceeded)]
    [InlineData("a.pdf,b.pdf", "60,60", "60,60", 413, AiPromptDiagnosticCodes.AttachmentTotalLimitExceeded)]
    [InlineData("short.pdf", "30", "20", 400, AiPromptDiagnosticCodes.AttachmentSizeMismatch)]
    [InlineData("a.pdf,b.pdf", "10,10", "10", 400, AiPromptDiagnosticCodes.MissingDeclaredAttachment)]
    public async Task Attachment_rules(string names, string declared, string sent, int status, string reason)
    {
        await using var relay = await Relay.StartAsync();
        // names, declared and sent are comma lists. sent gives the byte length of each part
        // actually posted, and its count is how many parts go out. In the missing row, two files
        // declare 10 bytes each but only one part is posted.
        var sizes = sent.Split(',').Select(int.Parse).ToArray();
        // Files past the end of the sent list get empty arrays that are never posted. The type is
        // left null so the relay judges by extension, and the declared size, not the byte length,
        // goes into the request JSON. For example, short.pdf declares 30 bytes but sends 20.
        var files = names.Split(',').Zip(declared.Split(',').Select(long.Parse))
            .Select((f, i) => (f.First, (string?)null, new byte[i < sizes.Length ? sizes[i] : 0], (long?)f.Second))
            .ToArray();
        var response = await relay.Client.PostAsync(AiPromptApiContract.RunPath,
            Multipart(Guid.NewGuid().ToString(), relay.TabKey, files, sizes.Length));
        // Size limits answer 413 and the other rules answer 400. For example, a.pdf and b.pdf at
        // 60 bytes each pass the 64-byte per-file limit but total 120, over the 100-byte total.
        Assert.Equal(status, (int)response.StatusCode);
        Assert.Equal(reason, (string?)JObject.Parse(await response.Content.ReadAsStringAsync())["reason"]);
    }

    private static StringContent Json(object body) => new(JObject.FromObject(body).ToString(), Encoding.UTF8, "application/json");

    /// <summary>
    /// Posts a part for every file.
    /// </summary>
    private static MultipartFormDataContent Multipart(string conversation, string tabKey,
        params (string Name, string? Type, byte[] Bytes, long? Declared)[] files) => Multipart(conversation, tabKey, files, files.Length);

    private static MultipartFormDataContent Multipart(string conversation, string tabKey,
        (string Name, string? Type, byte[] Bytes, long? Declared)[] files, int partsSent)
    {
        // Each attachment gets a fresh id. Its file part is named file-<id>, which is what ties
        // the part to its entry in attachments.
        var ids = files.Select(_ => Guid.NewGuid().ToString()).ToArray();
        var request = new
        {
            prompt = "Summarise the attachments.",
            tabKey,
            conversationId = conversation,
            messageId = Guid.NewGuid().ToString(),
            attachments = files.Select((f, i) => new { id = ids[i], name = f.Name, size = f.Declared ?? f.Bytes.Length }),
        };
        // The JSON request goes first, under the form field name request.
        var content = new MultipartFormDataContent { { Json(request), "request" } };
        // Only the first partsSent files get a part; the rest stay declared but absent.
        for (var i = 0; i < partsSent; i++)
        {
            var part = new ByteArrayContent(files[i].Bytes);
            // Without a type, the part carries no Content-Type header.
            if (files[i].Type is { } type) part.Headers.ContentType = new MediaTypeHeaderValue(type);
            content.Add(part, "file-" + ids[i], files[i].Name);
        }
        return content;
    }

    /// <summary>
    /// The relay as Program registers and maps it (AddAiPrompt / MapAiPrompt), with the config store, origin
    /// policy and browser bridge it needs, on a free loopback port, no LicenseService; a viewer tab on the bridge
    /// gives the tab key; the CLI stand-ins are first on PATH.
    /// </summary>
    private sealed class Relay : IAsyncDisposable
    {
        /// <summary>
        /// PATH as it was before StartAsync changed it; DisposeAsync puts it back.
        /// </summary>
        private readonly string? _path = Environment.GetEnvironmentVariable("PATH");
        private WebApplication _app = null!;
        private BridgeTab _tab = null!;
        private string _root = null!;

        public HttpClient Client { get; private set; } = null!;
        public string TabKey { get; private set; } = null!;
        public string McpUrl { get; private set; } = null!;
        public string AttachmentRoot => Path.Combine(_root, "attachments");

        public static async Task<Relay> StartAsync()
        {
            // Each relay gets its own temp directory, which holds the config file, the work dir
            // and the attachments folder.
            var relay = new Relay { _root = Directory.CreateTempSubdirectory("dalnebex-aiprompt-").FullName };
            // StubFiles.Find returns the claude script. Two GetDirectoryName steps climb to the
            // folder that holds both ClaudeCli and CodexCli.
            var stubs = Path.GetDirectoryName(Path.GetDirectoryName(StubFiles.Find("Servers", "ClaudeCli", "claude")))!;
            // Both scripts get the owner execute bit so they can be launched through PATH.
            foreach (var cli in new[] { Path.Combine(stubs, "ClaudeCli", "claude"), Path.Combine(stubs, "CodexCli", "codex") })
                File.SetUnixFileMode(cli, File.GetUnixFileMode(cli) | UnixFileMode.UserExecute);
            // Both script folders come before the original PATH, so their claude and codex are
            // found first.
            Environment.SetEnvironmentVariable("PATH", string.Join(Path.PathSeparator,
                Path.Combine(stubs, "ClaudeCli"), Path.Combine(stubs, "CodexCli"), relay._path));
            Environment.SetEnvironmentVariable("OPENAI_API_KEY", "stand-in");

            int port;
            // A listener on port 0 takes a free loopback port and is stopped at once. The port can
            // then go into --urls, the client address and the MCP URL before the app starts.
            using (var probe = new TcpListener(IPAddress.Loopback, 0)) { probe.Start(); port = ((IPEndPoint)probe.LocalEndpoint).Port; }
            var configPath = Path.Combine(relay._root, ConfigStore.ConfigFileName);
            // These arguments set the limits Attachment_rules checks: at most 2 attachments, 64
            // bytes each, 100 bytes in total, and 16 bytes for inline text.
            var builder = WebApplication.CreateBuilder(new WebApplicationOptions
            {
                ContentRootPath = relay._root,
                Args = ["--urls", $"http://127.0.0.1:{port}", $"--AiPrompt:AttachmentDirectory={relay.AttachmentRoot}",
                    $"--AiPrompt:WorkDir={relay._root}", "--AiPrompt:MaxAttachments=2", "--AiPrompt:MaxAttachmentBytes=64",
                    "--AiPrompt:MaxTotalAttachmentBytes=100", "--AiPrompt:MaxInlineTextBytes=16"],
            });
            builder.Logging.ClearProviders();
            var services = builder.Services;
            // Only the services the relay depends on are registered here. No LicenseService is
            // added, so the relay runs without the licence gate.
            services.AddSingleton(_ => new ConfigStore(NullLogger<ConfigStore>.Instance, configPath));
            services.AddSingleton(sp => new BridgePairingService(sp.GetRequiredService<ConfigStore>(), NullLogger<BridgePairingService>.Instance));
            services.AddSingleton(sp => new OriginPolicy(sp.GetRequiredService<Microsoft.Extensions.Configuration.IConfiguration>(),
                sp.GetRequiredService<ConfigStore>(), sp.GetRequiredService<BridgePairingService>(), NullLogger<OriginPolicy>.Instance));
            services.AddSingleton(_ => new WebViewerBridge());
            Program.AddCad(builder);
            Program.AddAiPrompt(services, builder.Configuration);
            var app = relay._app = builder.Build();
            // The store is loaded first so that the AiPromptAllowed update applies to the loaded
            // settings.
            var store = app.Services.GetRequiredService<ConfigStore>();
            await store.LoadAsync();
            await store.UpdateSettingsAsync(config => config.AiPromptAllowed = true);
            // UseWebSockets comes before the bridge mapping so the bridge endpoint can accept
            // WebSocket upgrades.
            app.UseWebSockets();
            app.MapBrowserBridge();
            Program.MapAiPrompt(app);
            await app.StartAsync();

            relay.Client = new HttpClient { BaseAddress = new Uri($"http://127.0.0.1:{port}") };
            // The MCP URL the relay hands the CLI is the app's own /mcp path on the same port.
            relay.McpUrl = $"http://127.0.0.1:{port}/mcp";
            // The tab introduces itself as a viewer, and its status reply carries the tabKey that
            // relay requests present.
            relay._tab = await BridgeTab.ConnectAsync(relay.Client.BaseAddress, null);
            await relay._tab.SendAsync(new { type = "hello", tabId = "ai-tab", kind = "viewer" });
            relay.TabKey = (string)(await relay._tab.NextAsync("status"))["tabKey"]!;
            return relay;
        }

        /// <summary>Posts a run and reads its NDJSON stream to the end.</summary>
        public async Task<List<JObject>> RunAsync(HttpContent content)
        {
            // PostAsync buffers the whole body by default, so the 30-second bound covers the
            // entire run.
            var response = await Client.PostAsync(AiPromptApiContract.RunPath, content).WaitAsync(TimeSpan.FromSeconds(30));
            var body = await response.Content.ReadAsStringAsync();
            // The body goes into the failure message so a rejected run shows its reason.
            Assert.True(response.IsSuccessStatusCode, $"{(int)response.StatusCode} {body}");
            Assert.Equal(AiPromptApiContract.NdjsonMediaType, response.Content.Headers.ContentType!.MediaType);
            // NDJSON gives one JSON object per non-empty line.
            return body.Split('\n', StringSplitOptions.RemoveEmptyEntries).Select(JObject.Parse).ToList();
        }

        public async ValueTask DisposeAsync()
        {
            // The tab, client and app are shut down first. PATH and OPENAI_API_KEY are then
            // restored, and the temp directory is removed last, ignoring an IOException from the
            // delete.
            await _tab.DisposeAsync();
            Client.Dispose();
            await _app.StopAsync();
            await _app.DisposeAsync();
            Environment.SetEnvironmentVariable("PATH", _path);
            Environment.SetEnvironmentVariable("OPENAI_API_KEY", null);
            try { Directory.Delete(_root, true); } catch (IOException) { }
        }
    }
}

/*
 * Tests the diagnosis endpoint. One test starts the composed gateway host with DIAGNOSE_ENABLED
 * and expects POST /diagnose to be refused with 403 naming the ai-assistant feature, while the
 * status route still answers 200. The others start a Cell: a small host from Program.AddDiagnosis
 * and MapDiagnosis, configured by command-line arguments. MakePdf builds a two-page PDF that is
 * written to both the docs folder and the corpus folder. An OpenAI-compatible chat server answers
 * through DiagnosisResponder.Reply, and the claude script serves the local provider. Answers are
 * checked for their assertion, next action and citations, and for the cloud provider the indexed
 * chunks are read back through the app's services. A separate test ranks chunks with
 * EmbeddingRerankProvider over a word-presence embedding.
 */
using System.Net;
using System.Text;
using dalnebex.Connect;
using dalnebex.Connect.Api.Mcp;
using dalnebex.Connect.Config;
using dalnebex.Connect.Core;
using dalnebex.Connect.Diagnosis;
using dalnebex.Connect.Workers;
using dalnebex.Stubs.Servers.OpenAiCompatible;
using dalnebex.Tests.Core;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Newtonsoft.Json.Linq;
using UglyToad.PdfPig.Content;
using UglyToad.PdfPig.Core;
using UglyToad.PdfPig.Fonts.Standard14Fonts;
using UglyToad.PdfPig.Writer;
using Xunit;

namespace dalnebex.Tests.Ai;

/// <summary>
/// Diagnosis: the composed host refuses <c>POST /diagnose</c> without the AI-assistant licence feature. Behind that
/// check (the program's registrations and routes without a LicenseService), a PDF made here is noise-filtered, chunked,
/// embedded (OpenAI-compatible stand-in) and indexed; <c>POST /diagnose</c> answers from it with the cloud provider
/// (chat stand-in, answer computed from the retrieved excerpts) or the local one (claude stand-in reading the page
/// mirror), and cites it.
/// </summary>
[Collection(GatewayCollection.Name)]
public sealed class DiagnosisTests
{
    [Fact]
    public async Task Composed_host_refuses_diagnose_without_the_AI_assistant_feature()
    {
        await using var host = await GatewayHost.StartAsync(extraArgs: ["--DIAGNOSE_ENABLED=Y"]);
        var response = await host.Client.PostAsync("/diagnose",
            new StringContent("""{"query":"Why does the pump overheat?"}""", Encoding.UTF8, "application/json"));
        var body = JObject.Parse(await response.Content.ReadAsStringAsync());
        Assert.Equal((HttpStatusCode.Forbidden, "license_feature_unavailable", "ai-assistant"),
            (response.StatusCode, (string?)body["error"], (string?)body["feature"]));
        // Only the diagnose call is gated; the status route answers without the feature.
        Assert.Equal(HttpStatusCode.OK, (await host.Client.GetAsync("/api/diagnose/status")).StatusCode);
    }

    [Theory]
    [InlineData("cloud")]
    [InlineData("local")]
    public async Task Diagnose_answers_from_the_indexed_pdf_and_cites_it(string provider)
    {
        await using var cell = await Cell.StartAsync(provider);
        // The question names E42, which appears only on page 2 of the PDF.
        var (status, answer) = await cell.DiagnoseAsync("Why does the pump overheat with error E42?");

        Assert.Equal(HttpStatusCode.OK, status);
        // The assertion and next action are page 2's Cause and Remedy lines, and the single
        // citation points at page 2 of pump-manual.
        Assert.Equal("Cause: the cooling filter is clogged.", (string?)answer["answerAssertion"]);
        Assert.Equal("Remedy: clean the cooling filter and restart the pump.", (string?)answer["nextAction"]);
        var citation = (JObject)Assert.Single(answer["citations"]!);
        Assert.Equal(("pump-manual", 2), ((string?)citation["sourceFile"], (int)citation["page"]!));
        Assert.Contains("cooling filter", (string?)citation["answer"]);

        var index = JObject.Parse(await cell.Client.GetStringAsync("/api/diagnose/status"));
        // The provider under test must report Ready in the status listing.
        Assert.Equal("Ready", (string?)index["chatProviders"]!.Single(p => (string?)p["name"] == provider)["status"]);
        if (provider == "local")
        {
            // The local provider read the page mirror (one file per PDF page), not the vector index.
            Assert.Equal(2, cell.Service<PdfIngestionService>().GetMirrorPageCount());
            return;
        }
        // On the cloud path, one document is indexed and rerank is ready.
        Assert.Equal(("ready", 1, "ready"), ((string?)index["indexState"], (int)index["docs"]!, (string?)index["rerank"]));
        // The noise filter kept the drawing ruler and the title block out of the chunks; chunks stay on their page.
        var chunks = cell.Service<VectorIndex>().GetAllChunks();
        // Chunks come from both pages, with page numbers 1 and 2 once sorted; a chunk without a
        // page would count as 0 and fail the check.
        Assert.Equal([1, 2], chunks.Select(c => c.Page ?? 0).Order());
        // Page 1 holds the digit row and the title-block line, yet neither appears in any chunk.
        Assert.DoesNotContain(chunks, c => c.Text.Contains("DEVELOPED BY") || c.Text.Contains("1 2 3 4 5"));
    }

    [Theory]
    [InlineData("cloud", "", HttpStatusCode.BadRequest)]
    [InlineData("cloud", "Calibrate laser scanner optics", HttpStatusCode.OK)]
    [InlineData("local", "Calibrate laser scanner optics", HttpStatusCode.OK)]
    public async Task Diagnose_cites_nothing_the_documents_do_not_say(string provider, string query, HttpStatusCode expected)
    {
        await using var cell = await Cell.StartAsync(provider);
        var (status, answer) = await cell.DiagnoseAsync(query);

        // An empty query is rejected with 400. A question the PDF does not cover still gets 200,
        // but with the fixed not-found next action and no citations.
        Assert.Equal(expected, status);
        if (expected != HttpStatusCode.OK) return;
        Assert.Equal("Not found in the documentation.", (string?)answer["nextAction"]);
        Assert.Empty(answer["citations"]!);
    }

    [Fact]
    public async Task Embedding_rerank_puts_the_candidate_closest_to_the_query_first_and_keeps_top_k()
    {
        // The chunks differ only in their text.
        static DocChunk Chunk(string text) => new("manual", "manual", "root", 1, text, []);
        // The second value is each candidate's incoming score, and the belt chunk scores highest.
        // The expected order must therefore come from the embeddings: the query shares two words
        // with the first filter chunk, one with the second and none with the belt chunk, which
        // top-k 2 drops.
        var candidates = new[] { (Chunk("belt tension weekly"), 0.9), (Chunk("pump overheating filter"), 0.5), (Chunk("pump filter"), 0.4) };
        var ranked = await new EmbeddingRerankProvider(new WordEmbeddings()).RerankAsync("pump overheating", candidates, 2);
        Assert.Equal(["pump overheating filter", "pump filter"], ranked.Select(pair => pair.Item1.Text));
    }

    /// <summary>One dimension per known word.</summary>
    private sealed class WordEmbeddings : IEmbeddingProvider
    {
        /// <summary>
        /// A text's vector has 1 for each listed word it contains as a whole space-separated token.
        /// "pump overheating" gives 1,1,0,0,0,0, and words outside the list add nothing.
        /// </summary>
        private static readonly string[] Words = ["pump", "overheating", "filter", "belt", "tension", "weekly"];
        public Task<float[][]> EmbedAsync(IReadOnlyList<string> texts, CancellationToken ct = default) =>
            Task.FromResult(texts.Select(text => Words.Select(word => text.Split(' ').Contains(word) ? 1f : 0f).ToArray()).ToArray());
    }

    /// <summary>Diagnosis as Program registers and maps it (AddDiagnosis / MapDiagnosis), without a LicenseService, with
    /// one PDF in the docs folder and its copy (beside an unreadable one) in the Claude CLI corpus, the chat stand-in as CHAT_BASE_URL and the
    /// claude stand-in as CLAUDE_CLI_PATH.</summary>
    private sealed class Cell : IAsyncDisposable
    {
        /// <summary>
        /// The same key is given to the chat server and as CHAT_API_KEY, so the key the host sends
        /// matches the one the server expects.
        /// </summary>
        private const string Key = "diagnosis-key";
        public required WebApplication App { get; init; }
        public required HttpClient Client { get; init; }
        public required OpenAiCompatibleStandIn Chat { get; init; }
        public required string Root { get; init; }

        public T Service<T>() where T : notnull => App.Services.GetRequiredService<T>();

        public static async Task<Cell> StartAsync(string provider)
        {
            var root = Directory.CreateTempSubdirectory("dalnebex-diagnosis-").FullName;
            var pdf = MakePdf();
            // The same PDF bytes go to diag/docs/pumps, under COMMENT_DIR, and to corpus/pumps,
            // under CLAUDE_CLI_CORPUS_PATH.
            foreach (var folder in new[] { Path.Combine(root, "diag", "docs", "pumps"), Path.Combine(root, "corpus", "pumps") })
                File.WriteAllBytes(Path.Combine(Directory.CreateDirectory(folder).FullName, "pump-manual.pdf"), pdf);
            File.WriteAllText(Path.Combine(root, "corpus", "pumps", "notes.pdf"), "not a pdf"); // skipped by the page mirror
            // The chat server answers through DiagnosisResponder.Reply, which builds the answer
            // from the excerpts sent to it.
            var chat = await OpenAiCompatibleStandIn.StartAsync(apiKey: Key);
            chat.Responders.Add(DiagnosisResponder.Reply);
            var claude = StubFiles.Find("Servers", "ClaudeCli", "claude");
            // The claude script needs the owner execute bit to be launched from CLAUDE_CLI_PATH.
            File.SetUnixFileMode(claude, File.GetUnixFileMode(claude) | UnixFileMode.UserExecute);
            // CHAT_PROVIDER selects cloud or local per test, and both providers' settings are
            // always passed.
            var builder = WebApplication.CreateBuilder(new WebApplicationOptions
            {
                ContentRootPath = root,
                Args =
                [
                    "--DIAGNOSE_ENABLED=Y", "--COMMENT_DIR=" + Path.Combine(root, "diag"), "--CHAT_PROVIDER=" + provider,
                    "--CHAT_BASE_URL=" + chat.Endpoint, "--CHAT_API_KEY=" + Key,
                    "--CLAUDE_CLI_PATH=" + claude, "--CLAUDE_CLI_CORPUS_PATH=" + Path.Combine(root, "corpus"),
                    "--CLAUDE_CLI_ACKNOWLEDGE_DATA_LEAVES_MACHINE=Y",
                ],
            });
            // Port 0 lets the server choose a free port, which is read back from
            // IServerAddressesFeature after start.
            builder.WebHost.UseUrls("http://127.0.0.1:0");
            builder.Logging.ClearProviders();
            var configPath = Path.Combine(root, ConfigStore.ConfigFileName);
            builder.Services.AddSingleton(_ => new ConfigStore(NullLogger<ConfigStore>.Instance, configPath));
            builder.Services.AddSingleton(_ => new SignalStore(NullLogger<SignalStore>.Instance, () => 1000));
            builder.Services.AddSingleton(sp => new GatewayTools(sp.GetRequiredService<SignalStore>(), sp.GetRequiredService<ConfigStore>()));
            builder.Services.AddSingleton<WebToolRegistry>();
            builder.Services.AddSingleton(_ => new WebViewerBridge());
            Program.AddDiagnosis(builder.Services);
            var app = builder.Build();
            // ConfigStore is loaded after Build and before the routes are mapped and the app
            // starts.
            await app.Services.GetRequiredService<ConfigStore>().LoadAsync();
            Program.MapDiagnosis(app);
            await app.StartAsync();
            var address = app.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()!.Addresses.First();
            return new Cell { App = app, Client = new HttpClient { BaseAddress = new Uri(address) }, Chat = chat, Root = root };
        }

        public async Task<(HttpStatusCode Status, JObject Body)> DiagnoseAsync(string query)
        {
            // PostAsync buffers the response, so the 30-second bound covers the whole diagnosis.
            var response = await Client.PostAsync("/diagnose",
                new StringContent(new JObject { ["query"] = query }.ToString(), Encoding.UTF8, "application/json")).WaitAsync(TimeSpan.FromSeconds(30));
            var body = await response.Content.ReadAsStringAsync();
            // A body that does not start with a brace is wrapped under raw, so callers always get
            // a JObject.
            return (response.StatusCode, body.StartsWith('{') ? JObject.Parse(body) : new JObject { ["raw"] = body });
        }

        /// <summary>Page 1: a drawing ruler, a title block and a maintenance note; page 2: the E42 fault.</summary>
        private static byte[] MakePdf()
        {
            var builder = new PdfDocumentBuilder();
            var font = builder.AddStandard14Font(Standard14Font.Helvetica);
            string[][] pages =
            [
                ["1 2 3 4 5 6 7 8", "DEVELOPED BY ACME DRAWING OFFICE", "Conveyor belt maintenance: inspect the belt tension weekly."],
                ["Error E42: pump overheating.", "Cause: the cooling filter is clogged.", "Remedy: clean the cooling filter and restart the pump."],
            ];
            // Each page's lines are drawn at x 50 in 12-point Helvetica, 20 points apart from y
            // 750 downwards: 750, 730, 710.
            foreach (var lines in pages)
            {
                var page = builder.AddPage(PageSize.A4);
                for (var i = 0; i < lines.Length; i++)
                    page.AddText(lines[i], 12, new PdfPoint(50, 750 - 20 * i), font);
            }
            return builder.Build();
        }

        public async ValueTask DisposeAsync()
        {
            // The client and app are shut down before the chat server and the temp directory; an
            // IOException from the delete is ignored.
            Client.Dispose();
            await App.StopAsync();
            await App.DisposeAsync();
            await Chat.DisposeAsync();
            try { Directory.Delete(Root, true); } catch (IOException) { }
        }
    }
}

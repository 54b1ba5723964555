/*
 * Drives the `--run-tests` command end to end and checks its rules. The main test writes two case
 * files into a temporary project and starts the viewer service through the gateway. A background
 * task plays the kiosk page, answering its `start` and `result` tool calls through the `Run`
 * helper, which evaluates the `read` and `expect` steps sent with `start`. The CLI's exit code,
 * console text and JUnit XML are then checked. A shared flag then makes the page refuse polls
 * during a second run. The other tests cover exit codes from a report, option parsing, and
 * file-loader refusals that must come before any service launch.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Xml.Linq;
using dalnebex.Connect.Cli;
using dalnebex.Connect.Config;
using dalnebex.Connect.Core;
using dalnebex.Tests.Core;
using Xunit;
using Kiosk = dalnebex.Tests.Core.ViewerServiceTests.Kiosk;

namespace dalnebex.Tests.Web;

/// <summary>
/// The <c>--run-tests</c> CLI: case files of a project, the viewer service started through the gateway's
/// viewer-service group around the kiosk stand-in, the test played by the kiosk page over its socket
/// (<c>start</c>, then <c>result</c> polled until finished), the JUnit file and the exit codes.
/// </summary>
[Collection(GatewayCollection.Name)]
public sealed class RunTestsCliTests
{
    [Fact]
    public async Task RunTests_StartsTheService_RunsTheCasesInTheViewer_WritesJUnit_AndExitsRedOnAFailure()
    {
        // On any other operating system the test returns at once, so it passes without checking
        // anything.
        if (!OperatingSystem.IsLinux()) return;
        using var kiosk = new Kiosk();
        await using var supervisor = kiosk.Supervisor();
        await using var app = await kiosk.StartAppAsync(supervisor);
        var url = app.Urls.First();
        // Case paths are relative to this root, which reaches the CLI through `--project-root`.
        var project = Directory.CreateTempSubdirectory("dalnebex-project-").FullName;
        Directory.CreateDirectory(Path.Combine(project, "cases"));
        // door reads 1 and expects 1, so it passes; speed reads 4 and expects 3, so it fails. One
        // pass and one failure give the Red exit checked below.
        CaseFile(project, "cases/door.test.json", "door opens", ("door", 1, 1));
        CaseFile(project, "cases/speed.test.json", "speed holds", ("speed", 4, 3));

        // The kiosk page: attests its launch token, reports ready, runs each case from its own steps.
        JsonElement started = default;
        // Counts `result` polls that name the started run: the first answer is unfinished and the
        // second carries the report.
        var polls = 0;
        // The page's handler closure reads this flag on each call; it is set only before the
        // second run, so only that run's polls throw.
        var lost = false;
        var page = Task.Run(async () =>
        {
            // The page can only play after attesting the launch token the supervisor issued; a
            // failed attestation fails the page task.
            var launch = await kiosk.WaitForLaunchAsync(null);
            Assert.True(supervisor.TryAttest(launch.Token, out var session));
            // `Clone` keeps the start arguments usable after the callback returns, because `Run`
            // and the assertions read them later. EmptyFailureOnce swallows the first `result`
            // request with a 503, so the page sees the CLI's second and third polls. It answers
            // the second with finished=false (polls becomes 1) and the third with the report
            // (polls becomes 2).
            var played = await Kiosk.PlayPageAsync(url, session!, (name, _, arguments) => name switch
            {
                "start" => new { runId = (started = arguments.Clone()).GetProperty("runId").GetString() },
                "result" when lost => throw new InvalidOperationException("run " + arguments.GetProperty("runId").GetString() + " lost: the page reloaded"),
                "result" when arguments.GetProperty("runId").GetString() == started.GetProperty("runId").GetString()
                    => ++polls < 2 ? new JsonObject { ["finished"] = false } : new JsonObject { ["finished"] = true, ["report"] = Run(started) },
                _ => new { },
            });
            // Ready is reported on the page's socket, as a status notification.
            await played.Socket.SendAsync(JsonSerializer.SerializeToUtf8Bytes(new { jsonrpc = "2.0", method = "status",
                @params = new { ready = true, simTime = 0, executedStepsPerSecond = 60, renderingMode = "webgpu" } }),
                System.Net.WebSockets.WebSocketMessageType.Text, true, CancellationToken.None);
            // The page task ends once ready is sent; the returned value holds the socket and the
            // still-running play task, taken apart after the CLI returns.
            return played;
        });

        var junit = Path.Combine(project, "out", "junit.xml");
        var output = new StringWriter();
        // Both runs share these arguments. Only the first adds `--no-reset`, so `reset` is false
        // then and true in the second run.
        string[] args = ["--run-tests", "--viewer-service-start", "--project", "P", "--project-root", project, "--tests", "cases/*.test.json",
            "--seed", "7", "--junit", junit, "--urls", url];
        // Only the first run gets this client with its injected 503. The second run goes through
        // `RunMainAsync`, which is not given this client.
        using var http = new HttpClient(new EmptyFailureOnce()) { BaseAddress = new Uri(url) };
        // A fixed run id lets the assertions compare it exactly; the second run's id is only
        // matched as 32 hex digits.
        var exit = await new RunTestsCli(http, new ViewerServiceTests.RefusingLauncher(),
            newRunId: () => "run-1").RunAsync(RunTestsCliOptions.Parse([.. args, "--no-reset"]), output);
        // The console text is the assertion message, so a wrong exit code shows what the CLI
        // printed.
        Assert.True(exit == RunTestsExitCodes.Red, output.ToString());
        // Awaited only after the CLI has returned, so the page's started arguments are already
        // recorded.
        var (socket, played) = await page;
        using var pageSocket = socket;

        // The viewer got the wire document of the file loader and what the run needs.
        Assert.Equal("run-1", started.GetProperty("runId").GetString());
        // `reset` is false because of `--no-reset`, and the seed is the 7 from `--seed`.
        Assert.Equal((false, 7L), (started.GetProperty("reset").GetBoolean(), started.GetProperty("seed").GetInt64()));
        // The order matters: `Run` pairs each case with the file at the same index to fill its
        // source.
        Assert.Equal(["cases/door.test.json", "cases/speed.test.json"], started.GetProperty("files").EnumerateArray().Select(f => f.GetString()));
        Assert.Equal(2, started.GetProperty("cases").GetArrayLength());
        Assert.Contains("passed door opens (cases/door.test.json)", output.ToString());
        Assert.Contains("failed speed holds (cases/speed.test.json)", output.ToString());
        Assert.Contains("totals: 1 passed, 1 failed, 0 error, 0 skipped", output.ToString());

        // The JUnit root wraps a single testsuite, whose tests, failures and errors counts follow
        // the two cases.
        var suite = XDocument.Load(junit).Root!.Element("testsuite")!;
        Assert.Equal(("2", "1", "0"), (suite.Attribute("tests")!.Value, suite.Attribute("failures")!.Value, suite.Attribute("errors")!.Value));
        Assert.Equal("7", suite.Descendants("property").Single(p => p.Attribute("name")!.Value == "seed").Attribute("value")!.Value);
        var failure = suite.Elements("testcase").Single(c => c.Attribute("name")!.Value == "speed holds").Element("failure")!;
        Assert.Equal("cases/speed.test.json", failure.Parent!.Attribute("classname")!.Value);
        // `#1` is the expect step, because `Run` numbers steps from zero. Its label is the signal
        // name, followed by the expected 3 and the actual 4 from `Run`'s row.
        Assert.Equal("#1 speed\n  expected 3\n  actual 4\n", failure.Attribute("message")!.Value);
        Assert.Null(suite.Elements("testcase").Single(c => c.Attribute("name")!.Value == "door opens").Element("failure"));

        // The page loses the next run (it reloads): its refusal of the poll aborts the run, which is a run error.
        lost = true;
        output = new StringWriter();
        // This run has no `--no-reset`, and its result poll throws inside the page. The CLI
        // reports that as an abort and exits with a run error, not Red.
        Assert.Equal(RunTestsExitCodes.RunError, await RunTestsCli.RunMainAsync(args, output, new ViewerServiceTests.RefusingLauncher()));
        Assert.True(started.GetProperty("reset").GetBoolean());
        // The exception text from the page's handler comes back in the refusal reason, after the
        // tool-refused code.
        Assert.Matches("aborted: service_tool_refused run [0-9a-f]{32} lost: the page reloaded", output.ToString());
        suite = XDocument.Load(junit).Root!.Element("testsuite")!;
        // An aborted run still writes JUnit, with zero tests and an `aborted` property holding the
        // reason.
        Assert.Equal("0", suite.Attribute("tests")!.Value);
        Assert.Contains("lost: the page reloaded", suite.Descendants("property").Single(p => p.Attribute("name")!.Value == "aborted").Attribute("value")!.Value);

        // Closing the socket ends the play task, so the following await completes.
        await socket.CloseAsync(System.Net.WebSockets.WebSocketCloseStatus.NormalClosure, null, CancellationToken.None);
        await played;
        Directory.Delete(project, true);
    }

    // ---- rules ----

    [Fact]
    public async Task Rules_ComposedHostWithoutABrowser_IsARunError_AndMainDispatchesRunTestsBeforeTheServiceVerbs()
    {
        // The config points `BrowserPath` at a file that is never created, so no browser can be
        // found.
        var root = Directory.CreateTempSubdirectory("dalnebex-").FullName;
        Directory.CreateDirectory(Path.Combine(root, "config"));
        File.WriteAllText(Path.Combine(root, "config", ConfigStore.ConfigFileName),
            JsonSerializer.Serialize(new { ViewerService = new { BrowserPath = Path.Combine(root, "no-chrome") } }));
        CaseFile(root, "a.test.json", "a", ("x", 1, 1));
        await using var host = await GatewayHost.StartAsync(root);
        var output = new StringWriter();
        // The service start fails for lack of a browser, and the CLI turns that into a run error
        // with the finder's message.
        Assert.Equal(RunTestsExitCodes.RunError, await RunTestsCli.RunMainAsync(["--run-tests", "--viewer-service-start", "--project", "P",
            "--project-root", root, "--wait-ready", "15", "--urls", host.Client.BaseAddress!.ToString()], output, new ViewerServiceTests.RefusingLauncher()));
        Assert.Contains("No Chrome or Chromium browser was found", output.ToString());

        // run-tests arguments carry the service verb too: Main sends them to run-tests (3), not to the service CLI (13).
        Assert.Equal(RunTestsExitCodes.RunError, await dalnebex.Connect.Program.Main(["--run-tests", "--viewer-service-start", "--project", "P",
            "--tests", "/nowhere/?.test.json", "--urls", "http://127.0.0.1:1"]));
    }

    /// <summary>
    /// `skipped` does not count against a run, while `error` and unknown words give 2. An abort
    /// reason gives 3 even when every case passed.
    /// </summary>
    [Theory]
    [InlineData(new[] { "passed", "skipped" }, null, 0)]
    [InlineData(new[] { "passed", "error" }, null, 2)]
    [InlineData(new[] { "passed", "oops" }, null, 2)] // unknown result words read as failed
    [InlineData(new[] { "passed" }, "viewer gone", 3)]
    public void Rules_ExitCodesFromTheReport(string[] results, string? aborted, int exit)
    {
        // Builds report JSON with cases c0, c1… and an `aborted` member that is null or the given
        // text.
        var report = TestRunReportModel.Parse(JsonSerializer.Serialize(new
        {
            cases = results.Select((r, i) => new { name = "c" + i, result = r }),
            aborted,
        }));
        Assert.Equal(exit, RunTestsExitCodes.FromReport(report));
    }

    [Fact]
    public async Task Rules_ParsingAndParseErrors_WhichPrintTheirTextAndExitThree()
    {
        // Covers the alternate `--start-viewer-service` spelling, the `--tests=` form, a negative
        // seed, and options run-tests does not own.
        var options = RunTestsCliOptions.Parse(["--run-tests", "--start-viewer-service", "--project", "P", "--tests=t/*.test.json",
            "--filter", "door", "--seed", "-3", "--no-reset", "--project-root", "/p", "--port", "5200"]);
        Assert.Equal(("t/*.test.json", "door", null, -3L, true), (options.TestsGlob, options.Filter, options.JunitPath, options.Seed, options.NoReset));
        Assert.Equal("P", options.Service.Start!.Project);
        // Those unowned options pass through to the gateway, in the order given.
        Assert.Equal(["--project-root", "/p", "--port", "5200"], options.Service.GatewayArguments);

        // The cases are: no start, no project, start with stop, a repeated `--run-tests`, a valued
        // `--run-tests`, a fractional seed, and a seed that still fits in a long. The last two are
        // a `--junit` with no value and an unknown option.
        foreach (var wrong in new[]
        {
            new[] { "--run-tests" },                                                   // no service start
            ["--run-tests", "--viewer-service-start"],                                 // no project
            ["--run-tests", "--viewer-service-start", "--project", "P", "--viewer-service-stop"],
            ["--run-tests", "--run-tests", "--viewer-service-start", "--project", "P"],
            ["--run-tests=1", "--viewer-service-start", "--project", "P"],
            ["--run-tests", "--viewer-service-start", "--project", "P", "--seed", "1.5"],
            ["--run-tests", "--viewer-service-start", "--project", "P", "--seed", "9007199254740993"],
            ["--run-tests", "--viewer-service-start", "--project", "P", "--junit"],
            ["--run-tests", "--viewer-service-start", "--project", "P", "--colour", "red"],
        })
        {
            var output = new StringWriter();
            // Each refusal must print some text and exit with the run-error code.
            Assert.Equal(RunTestsExitCodes.RunError, await RunTestsCli.RunMainAsync(wrong, output, new ViewerServiceTests.RefusingLauncher()));
            Assert.NotEmpty(output.ToString().Trim());
        }
    }

    /// <summary>
    /// Every kind must be refused with its message before the launcher starts.
    /// </summary>
    [Theory]
    [InlineData("many", "at most 500 case files per run")]
    [InlineData("big", "262144 bytes per case file: big.test.json")]
    [InlineData("question", "contains `?`")]
    [InlineData("macro", "a.test.json: step 1 (install-script macro.replay) can reach destructive, above the MCP signal ceiling")]
    [InlineData("install", "step 1 (install-script) can reach destructive, above the MCP signal ceiling — the server refuses")]
    [InlineData("unanchored", "no project was given to resolve it against. Add --project, --project-root or --port")]
    [InlineData("none", "--tests matched no case files")]
    public async Task Rules_TheFileLoaderRefusesBeforeAnythingIsSent(string kind, string message)
    {
        var project = Directory.CreateTempSubdirectory("dalnebex-project-").FullName;
        try
        {
            // Only the "question" kind uses a glob containing `?`, which the loader refuses.
            var tests = kind == "question" ? "?.test.json" : "*.test.json";
            switch (kind)
            {
                case "many":
                    // The loop bound `<=` writes MaxFiles + 1 files, one over the limit.
                    for (var i = 0; i <= RunTestsFileLoader.MaxFiles; i++) File.WriteAllText(Path.Combine(project, $"c{i}.test.json"), "{}");
                    break;
                case "big":
                    // The name alone is MaxFileBytes characters, so the JSON punctuation around it
                    // pushes the file 11 bytes over the limit.
                    File.WriteAllText(Path.Combine(project, "big.test.json"), "{\"name\":\"" + new string('x', RunTestsFileLoader.MaxFileBytes) + "\"}");
                    break;
                case "macro" or "install":
                    // A `command` step running `macro.replay` and an `install-script` step are
                    // both refused as able to reach destructive actions.
                    File.WriteAllText(Path.Combine(project, "a.test.json"), JsonSerializer.Serialize(new
                    {
                        name = "a",
                        steps = new object[] { kind == "macro" ? new { kind = "command", command = "macro.replay" } : new { kind = "install-script", command = "x" } },
                    }));
                    break;
                default:
                    CaseFile(project, "a.test.json", "a", ("x", 1, 1));
                    break;
            }
            // The "unanchored" kind passes no root. The "none" kind points the root at a
            // subdirectory that is never created, so the glob matches nothing.
            string[] anchor = kind == "unanchored" ? [] : ["--project-root", kind == "none" ? Path.Combine(project, "empty") : project];
            var output = new StringWriter();
            var launcher = new ViewerServiceTests.RefusingLauncher();
            Assert.Equal(RunTestsExitCodes.RunError, await RunTestsCli.RunMainAsync(["--run-tests", "--viewer-service-start", "--project", "P",
                "--tests", tests, .. anchor, "--no-reset", "--urls", "http://127.0.0.1:1"], output, launcher));
            Assert.Contains(message, output.ToString());
            // Zero starts proves each refusal came before the service was launched.
            Assert.Equal(0, launcher.Starts);
        }
        finally
        {
            Directory.Delete(project, true);
        }
    }

    // ---- helpers ----

    /// <summary>Answers the first result poll as a proxy in trouble does: 503 with an empty body (a transient failure).</summary>
    private sealed class EmptyFailureOnce() : DelegatingHandler(new HttpClientHandler())
    {
        /// <summary>
        /// Set to 0 by the first `result` request, so only that one request gets the 503.
        /// </summary>
        private int left = 1;

        /// <summary>
        /// The body is checked first, so other requests never touch the counter.
        /// `Interlocked.Exchange` returns the old value, so even concurrent polls give exactly one
        /// 503.
        /// </summary>
        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
            => request.Content is { } body && (await body.ReadAsStringAsync(ct)).Contains($"\"name\":\"{ViewerToolRoutes.ResultTool}\"")
                && Interlocked.Exchange(ref left, 0) == 1
                ? new HttpResponseMessage(System.Net.HttpStatusCode.ServiceUnavailable)
                : await base.SendAsync(request, ct);
    }

    /// <summary>A case file: one <c>read</c> step giving the signal its value, one <c>expect</c> step checking it.</summary>
    private static void CaseFile(string project, string path, string name, (string Signal, int Value, int Expected) check)
        => File.WriteAllText(Path.Combine(project, path), JsonSerializer.Serialize(new
        {
            name,
            steps = new object[]
            {
                new { kind = "read", signal = check.Signal, value = check.Value },
                new { kind = "expect", signal = check.Signal, equals = check.Expected },
            },
        }));

    /// <summary>The played viewer's run: each case's steps in order, an <c>expect</c> passing when the value read equals.</summary>
    private static JsonObject Run(JsonElement started)
    {
        // Files and cases come from the same start arguments, and the case at index i takes
        // files[i] as its source.
        var files = started.GetProperty("files").EnumerateArray().Select(f => f.GetString()).ToArray();
        var cases = new JsonArray();
        var index = 0;
        foreach (var testCase in started.GetProperty("cases").EnumerateArray())
        {
            // A new map for each case, so a signal read in one case is not visible in the next.
            var values = new Dictionary<string, JsonElement>();
            var steps = new JsonArray();
            var stepIndex = 0;
            foreach (var step in testCase.GetProperty("steps").EnumerateArray())
            {
                var signal = step.GetProperty("signal").GetString()!;
                // Steps are numbered from zero, and the signal name serves as the label.
                var row = new JsonObject { ["index"] = stepIndex++, ["kind"] = step.GetProperty("kind").GetString(), ["label"] = signal };
                if (step.GetProperty("kind").GetString() == "read")
                {
                    values[signal] = step.GetProperty("value");
                    row["result"] = "passed";
                }
                else
                {
                    // An `expect` whose signal has no earlier `read` in the case throws on this
                    // lookup.
                    var (expected, actual) = (step.GetProperty("equals"), values[signal]);
                    // The raw JSON texts are compared, so 4 against 3 fails. Values that are equal
                    // but written differently, such as 1 and 1.0, would also fail.
                    row["result"] = expected.GetRawText() == actual.GetRawText() ? "passed" : "failed";
                    row["expected"] = JsonNode.Parse(expected.GetRawText());
                    row["actual"] = JsonNode.Parse(actual.GetRawText());
                }
                steps.Add(row);
            }
            cases.Add(new JsonObject
            {
                ["name"] = testCase.GetProperty("name").GetString(),
                ["source"] = files[index++],
                ["result"] = steps.Any(s => (string?)s!["result"] == "failed") ? "failed" : "passed",
                ["durationMs"] = 5,
                ["steps"] = steps,
            });
        }
        // The report echoes the seed from the start arguments, which the JUnit seed property
        // reflects.
        return new JsonObject
        {
            ["startedAt"] = "2026-01-01T00:00:00Z",
            ["seed"] = JsonNode.Parse(started.GetProperty("seed").GetRawText()),
            ["cases"] = cases,
        };
    }
}

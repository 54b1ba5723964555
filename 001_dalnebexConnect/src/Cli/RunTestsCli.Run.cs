using System.Globalization;
using System.Text.Json;

namespace dalnebex.Connect.Cli;

public sealed partial class RunTestsCli
{
    private static readonly TimeSpan PollInterval = TimeSpan.FromMilliseconds(500);

    /// <summary>
    /// One test run: loads the case files, starts the viewer service (and a detached gateway when none answers),
    /// starts the run with the viewer-service tool <see cref="ViewerToolRoutes.StartTool"/>, polls
    /// <see cref="ViewerToolRoutes.ResultTool"/> until the viewer reports it finished, prints one line per case and
    /// the totals, writes the JUnit file when asked. Returns <see cref="RunTestsExitCodes"/> (3 before a report exists).
    /// </summary>
    public async Task<int> RunAsync(RunTestsCliOptions options, TextWriter output, CancellationToken token = default)
    {
        // The override decides when set; otherwise only Windows and Linux run. The check comes
        // before any file is read or the service is started.
        if (!(platformOverride ?? (OperatingSystem.IsWindows() || OperatingSystem.IsLinux())))
        {
            await output.WriteLineAsync(caa.fqz.UD());
            return RunTestsExitCodes.RunError;
        }

        RunTestsInput input;
        try
        {
            // Input problems such as no matches, limits, bad JSON or a policy refusal print their
            // message and return RunError before the viewer service is touched.
            input = RunTestsFileLoader.Load(options);
        }
        catch (RunTestsInputException exception)
        {
            await output.WriteLineAsync(exception.Message);
            return RunTestsExitCodes.RunError;
        }

        // Any nonzero result from the service start ends the run here, so no start request is
        // sent.
        if (await new ViewerServiceCli(http, gatewayLauncher, time, platformOverride).RunAsync(options.Service, output, token) != 0)
            return RunTestsExitCodes.RunError;

        // The run id is made on this side so that every result poll names the same run. The "N"
        // format gives 32 hex digits without hyphens.
        var runId = runIdFactory?.Invoke() ?? Guid.NewGuid().ToString("N");
        var report = await RunReportAsync(options, input, runId, token);

        // Each line reads "<result> <name> (<source>): <reason>". The source and reason parts are
        // dropped when they are empty.
        foreach (var testCase in report.Cases)
            await output.WriteLineAsync($"{testCase.Result} {testCase.Name}" +
                (string.IsNullOrEmpty(testCase.Source) ? "" : $" ({testCase.Source})") +
                (testCase.Reason is { Length: > 0 } reason ? ": " + reason : ""));
        if (report.Aborted is not null)
            await output.WriteLineAsync("aborted: " + report.Aborted);
        // A result outside the four constants is counted in no total.
        int Count(string result) => report.Cases.Count(c => c.Result == result);
        // The invariant culture keeps the totals line the same under every locale.
        await output.WriteLineAsync(string.Create(CultureInfo.InvariantCulture,
            $"totals: {Count(RunTestResults.Passed)} passed, {Count(RunTestResults.Failed)} failed, {Count(RunTestResults.Error)} error, {Count(RunTestResults.Skipped)} skipped"));

        // The JUnit file is also written for an aborted report, which has no cases.
        if (options.JunitPath is not null)
            JUnitReportWriter.WriteFile(options.JunitPath, report);
        return RunTestsExitCodes.FromReport(report);
    }

    /// <summary>Starts the run and polls its report; a failure of either is folded into the report as <c>Aborted</c>.</summary>
    private async Task<TestRunReportModel> RunReportAsync(RunTestsCliOptions options, RunTestsInput input, string runId,
        CancellationToken token)
    {
        try
        {
            await SendCore(new
            {
                name = ViewerToolRoutes.StartTool,
                arguments = new
                {
                    cases = input.Cases,
                    reset = !options.NoReset,
                    runId,
                    seed = options.Seed,
                    filter = options.Filter,
                    files = input.Files,
                },
            }, token);

            while (true)
            {
                // The delay comes before the first poll as well. It runs on the injected clock, so
                // tests can advance time without waiting.
                await Task.Delay(PollInterval, time, token);
                JsonElement answer;
                try
                {
                    answer = await SendCore(new { name = ViewerToolRoutes.ResultTool, arguments = new { runId } }, token);
                }
                catch (ProtocolException exception) when (exception.Transient && !exception.OutcomeUnknown)
                {
                    // Only transient errors whose outcome is known are retried. The loop has no
                    // attempt limit and ends only on a finished report, another error or
                    // cancellation.
                    continue;
                }
                // The loop ends only when "finished" is true and "report" is an object. Any other
                // answer means poll again.
                if (answer.ValueKind == JsonValueKind.Object
                    && answer.TryGetProperty("finished", out var finished) && finished.ValueKind == JsonValueKind.True
                    && answer.TryGetProperty("report", out var report) && report.ValueKind == JsonValueKind.Object)
                    return TestRunReportModel.Parse(report.GetRawText());
            }
        }
        catch (Exception exception) when (exception is ProtocolException or HttpRequestException or JsonException
                                              || (exception is OperationCanceledException && !token.IsCancellationRequested))
        {
            // A cancellation of the caller's token is rethrown. Any other cancellation, such as
            // the HttpClient timeout, becomes an aborted report with no cases.
            return new TestRunReportModel
            {
                StartedAt = time.GetUtcNow().ToString("o", CultureInfo.InvariantCulture),
                Seed = options.Seed,
                Aborted = exception.Message,
            };
        }
    }

    /// <summary>
    /// Entry of <c>--run-tests</c> from <c>Main</c>: parses argv (a usage error prints its text and exits with
    /// <see cref="RunTestsExitCodes.RunError"/>) and talks to the gateway named by the forwarded <c>--urls</c> or
    /// <c>--port</c> (else the default loopback URL), starting a detached gateway when none answers.
    /// </summary>
    public static async Task<int> RunMainAsync(string[] args, TextWriter output, IDetachedGatewayLauncher? launcher = null,
        CancellationToken token = default)
    {
        RunTestsCliOptions options;
        try
        {
            options = RunTestsCliOptions.Parse(args);
        }
        catch (ArgumentException exception)
        {
            await output.WriteLineAsync(exception.Message);
            return RunTestsExitCodes.RunError;
        }
        // The 30-second timeout applies to each request on its own, so it does not bound the whole
        // poll loop.
        using var client = new HttpClient
        {
            BaseAddress = ViewerServiceCli.GatewayAddress(options.Service.GatewayArguments),
            Timeout = TimeSpan.FromSeconds(30),
        };
        return await new RunTestsCli(client, launcher ?? new DetachedGatewayLauncher()).RunAsync(options, output, token);
    }
}

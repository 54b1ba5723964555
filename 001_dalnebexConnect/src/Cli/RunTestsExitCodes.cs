namespace dalnebex.Connect.Cli;

/// <summary>CI exit-code contract for `run-tests`: 0 green, 2 any failed/error case, 3 run error.</summary>
public static class RunTestsExitCodes
{
    public const int Green = 0;
    public const int Red = 2;
    public const int RunError = 3;

    /// <summary>Classifies a final (aborted-folded) report.</summary>
    public static int FromReport(TestRunReportModel report)
    {
        // An aborted run is a run error even when some cases failed.
        if (report.Aborted is not null)
            return RunError;
        // Any other result counts as green; a report with no cases is green.
        return report.Cases.Any(c => c.Result is RunTestResults.Failed or RunTestResults.Error) ? Red : Green;
    }
}

namespace dalnebex.Connect.Cli;

/// <summary>Gateway route the run-tests client posts to, and the viewer-service tools it calls there.</summary>
public static class ViewerToolRoutes
{
    /// <summary>The gateway's viewer-service call (<c>{name, arguments}</c>, forwarded as one tools/call of 15 s at most).</summary>
    public const string RunTest = "/api/internal/viewer-service/call";

    /// <summary>Tool that starts a test run: arguments <c>{cases, reset, runId, seed, filter, files}</c>.</summary>
    public const string StartTool = "start";

    /// <summary>Tool polled with <c>{runId}</c>; answers <c>{finished, report}</c>, the report once finished.</summary>
    public const string ResultTool = "result";
}

/// <summary>Keys of a gateway error body.</summary>
public static class Keys
{
    /// <summary>
    /// Body keys are matched as exact strings, so renaming either one breaks readers of existing
    /// gateway error bodies.
    /// </summary>
    public const string Error = "error";
    public const string Detail = "detail";
}

/// <summary>Error codes of the run-test route.</summary>
public static class ErrorCodes
{
    /// <summary>Another run holds the viewer's test probe (409).</summary>
    public const string ProbeBusy = "probe_busy";
}

/// <summary>Phases of taking the viewer's run-test lock, as the client reports them.</summary>
public static class RunTestLockPhases
{
    /// <summary>
    /// This is a user-facing sentence, unlike the short wire code ErrorCodes.ProbeBusy for the same
    /// busy case.
    /// </summary>
    public const string ProbeBusy = "The viewer is running another test run (probe busy).";
}

/// <summary>Error codes of the viewer control channel.</summary>
public static class ViewerControlErrorCodes
{
    /// <summary>The viewer took the request, but its answer did not arrive: the outcome is unknown (504).</summary>
    public const string PeerConfirmationUnknown = "Remote service tool did not complete within the service timeout.";

    /// <summary>The viewer is not (or no longer) connected to the gateway during the call (409); retry later.</summary>
    public const string LockBusy = "Viewer service connection changed during the call.";
}

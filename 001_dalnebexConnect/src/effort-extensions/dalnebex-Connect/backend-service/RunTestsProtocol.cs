namespace dalnebex.Connect.Cli;

/// <summary>Gateway routes the run-tests client posts to.</summary>
public static class ViewerToolRoutes
{
    /// <summary>Runs a batch of test cases in the viewer service tab.</summary>
    public const string RunTest = "/api/internal/viewer-service/run-test";
}

/// <summary>Keys of a gateway error body.</summary>
public static class Keys
{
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
    public const string ProbeBusy = "The viewer is running another test run (probe busy).";
}

/// <summary>Error codes of the viewer control channel.</summary>
public static class ViewerControlErrorCodes
{
    /// <summary>The viewer took the request, but its answer did not arrive: the outcome is unknown (504).</summary>
    public const string PeerConfirmationUnknown = "peer_confirmation_unknown";

    /// <summary>The viewer control lock is held by another caller; retry later.</summary>
    public const string LockBusy = "lock_busy";
}

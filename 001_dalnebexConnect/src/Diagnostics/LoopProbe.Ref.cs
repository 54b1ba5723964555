namespace dalnebex.Connect.Diagnostics;

/// <summary>States, error codes, messages and log templates of <see cref="LoopProbe"/>.</summary>
internal static class Ref
{
    // States (LoopProbeStatus.State, LoopProbeMessage.State)
    public const string LoopProbe_Hn = "idle";
    /// <summary>
    /// States are compared by string: Start refuses a new run while the status state equals
    /// Running.
    /// </summary>
    public const string LoopProbe_Running = "running";
    public const string LoopProbe_Ocj = "completed";
    public const string LoopProbe_Aborted = "aborted";
    /// <summary>Viewer notice at run start: echo Out onto In and lock the pair.</summary>
    public const string LoopProbe_CtmKey = "lock";
    /// <summary>Viewer notice at run end: release the pair.</summary>
    public const string LoopProbe_ViewerCtmOff = "unlock";

    // Error codes (LoopProbeStartResult.Error)
    public const string LoopProbe_CheckedBeforeStart = "invalid-request";
    /// <summary>
    /// Codes go into LoopProbeStartResult.Error; CheckedBeforeStart covers every Validate failure,
    /// with the Validate text as the message.
    /// </summary>
    public const string LoopProbe_AlreadyRunning = "loop-probe-running";
    public const string LoopProbe_NoViewer = "no-viewer";
    public const string LoopProbe_MultipleViewers = "multiple-viewers";
    public const string LoopProbe_SignalUnknown = "signal-unknown";
    public const string LoopProbe_NotBool = "signal-not-bool";
    public const string LoopProbe_InvalidRole = "signal-invalid-role";
    public const string LoopProbe_Forced = "signal-forced";
    public const string LoopProbe_MappedOut = "input-mapped";

    // Messages
    public const string LoopProbe_AR_s2 = "A loop probe is already running; wait until it has finished.";
    public const string LoopProbe_NV_s2 = "The viewer holding the document lease is not connected.";
    public const string LoopProbe_NV_s3 = "No viewer is connected; open the loop probe in a viewer first.";
    public const string LoopProbe_SpecifyOutput = "Specify the output signal (outSignal).";
    public const string LoopProbe_SpecifyInput = "Specify the input signal (inSignal).";
    public const string LoopProbe_SameSignal = "Output and input must be two different signals.";
    /// <summary>
    /// Validate completes these labels with the bounds, e.g. "pauseMs must be between 0 and 5000
    /// ms".
    /// </summary>
    public const string LoopProbe_SampleRangeLabel = "samples must be between ";
    public const string LoopProbe_PauseRangeLabel = "pauseMs must be between ";
    public const string LoopProbe_TimeoutRangeLabel = "timeoutMs must be between ";
    /// <summary>
    /// These pieces are joined around the signal name and type, e.g. Signal 'X' is not known to the
    /// gateway.
    /// </summary>
    public const string LoopProbe_LoopSignal = "Signal '";
    public const string LoopProbe_UnknownToGateway = "' is not known to the gateway.";
    public const string LoopProbe_TypeSuffix = "' has type ";
    public const string LoopProbe_BoolRequirement = "; the loop probe needs bool signals.";
    public const string LoopProbe_RoleRequirementPrefix = "Output signal '";
    public const string LoopProbe_RoleRequirementOut = "' must be a PLCOutput signal (gateway to viewer) but has type ";
    public const string LoopProbe_RoleRequirementInPrefix = "Input signal '";
    public const string LoopProbe_RoleRequirementIn = "' must be a PLCInput signal (viewer to gateway) but has type ";
    public const string LoopProbe_RoleRequirementSuffix = ".";
    public const string LoopProbe_IsForced = "' is forced; release the force first.";
    public const string LoopProbe_InputSignal = "Input signal '";
    public const string LoopProbe_MappedOutMid = "' is written by an enabled mapping from '";
    public const string LoopProbe_MappedOutSuffix = "'; disable that mapping first.";

    // Signal type words: Out is PLCOutput…, In is PLCInput…, both …Bool
    public const string LoopProbe_associated_with = "PLCOutput";
    public const string LoopProbe_bb = "PLCInput";
    public const string LoopProbe_VF = "Bool";
    public const string LoopProbe_Ex = "";

    // Abort reasons
    public const string LoopProbe_SyncIgnored = "the viewer did not follow the output signal within the timeout";
    public const string LoopProbe_OwnerDisconnected = "the answering viewer disconnected";
    public const string LoopProbe_Cancelled = "cancelled";
    public const string LoopProbe_LoopProbeFailed = "loop probe failed: ";
    public const string LoopProbe_InterfaceDisconnectedPrefix = "interface disconnected: ";
    public const string LoopProbe_SignalRemoved = "signal removed: ";
    /// <summary>
    /// These wrap the abort reason for the finish log, e.g. " (cancelled)"; a completed run logs
    /// nothing there.
    /// </summary>
    public const string LoopProbe_AbortedReason = " (";
    public const string LoopProbe_Eq = ")";

    // Log templates
    public const string LoopProbe_Started = "Loop probe started: {Out} -> {In}, {Samples} samples";
    public const string LoopProbe_LoopProbeAborted = "Loop probe aborted by an unexpected error";
    public const string LoopProbe_RestoreFailed = "Loop probe: restoring output signal {Signal} failed";
    public const string LoopProbe_UnlockFailed = "Loop probe: the unlock notice to the viewers failed";
    public const string LoopProbe_LoopProbeFinished = "Loop probe {State}: {Samples} samples, {Timeouts} timeouts{Reason}";
}

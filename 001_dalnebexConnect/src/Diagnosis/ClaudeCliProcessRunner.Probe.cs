namespace dalnebex.Connect.Diagnosis;

internal static partial class ClaudeCliProcessRunner
{
    /// <summary>The prompt written to stdin of a probe run; any successful reply proves the CLI works.</summary>
    internal const string ProbeMarker = "dalnebex-connect-probe: reply with the single word OK.";
}

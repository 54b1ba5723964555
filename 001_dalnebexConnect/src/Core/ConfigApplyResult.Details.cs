namespace dalnebex.Connect.Core;

public sealed partial record ConfigApplyResult
{
    /// <summary>Message of a batch whose ops were rejected; nothing was applied.</summary>
    public const string OpsRejectedDetail = "One or more ops were rejected; nothing was applied. See errors and the per-op results.";

    /// <summary>Message of a write against a configuration revision that is no longer current.</summary>
    public const string RevisionMismatchDetail = "The configuration changed since it was read; re-read it and retry against the current revision.";
}

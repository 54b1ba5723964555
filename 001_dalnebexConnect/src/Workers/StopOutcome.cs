namespace dalnebex.Connect.Workers;

/// <summary>
/// The result of a bounded stop: either every goal the stop owns reached
/// <c>Stopped</c>, or it did not, and which signals were left behind.
/// </summary>
public sealed record StopOutcome(StopOutcomeKind Kind, IReadOnlyList<string> Ids)
{
    /// <summary>
    /// One shared instance whose Ids is always empty.
    /// </summary>
    public static readonly StopOutcome AllStopped = new(StopOutcomeKind.AllStopped, Array.Empty<string>());

    /// <summary>
    /// Record equality compares Ids by reference, so two separate Failed("a") results are not
    /// equal.
    /// </summary>
    public static StopOutcome Failed(params string[] ids) => new(StopOutcomeKind.Failed, ids);
    public static StopOutcome TimedOut(params string[] ids) => new(StopOutcomeKind.TimedOut, ids);

    public bool IsAllStopped => Kind == StopOutcomeKind.AllStopped;
}

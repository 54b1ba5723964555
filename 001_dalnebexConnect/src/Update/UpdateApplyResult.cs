namespace dalnebex.Connect.Update;

/// <summary>
/// Outcome of an update apply request.
/// </summary>
public sealed record UpdateApplyResult(bool Accepted, string Reason, string State);

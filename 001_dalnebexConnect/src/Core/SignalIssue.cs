namespace dalnebex.Connect.Core;

/// <summary>
/// Diagnostic reported for a signal whose checks fail.
/// </summary>
public sealed partial record SignalIssue(string Signal, string Kind, string Message, string? Topic = null);

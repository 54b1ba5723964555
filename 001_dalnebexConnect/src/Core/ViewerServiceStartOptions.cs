namespace dalnebex.Connect.Core;

/// <summary>Optional start overrides: they override, never mutate, the stored launch block.</summary>
public sealed record ViewerServiceStartOptions(
    string Project = null,
    string Document = null,
    string Performance = null,
    bool? TrustProjectCode = null);

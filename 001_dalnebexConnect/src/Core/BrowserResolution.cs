namespace dalnebex.Connect.Core;

/// <summary>Outcome of locating the viewer browser: its executable path, or the failure text when none fits.</summary>
public sealed record BrowserResolution(string? Path, string? Failure);

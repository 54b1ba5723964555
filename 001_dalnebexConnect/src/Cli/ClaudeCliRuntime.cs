namespace dalnebex.Connect.Cli;

/// <summary>The local Claude CLI as an agent backend.</summary>
public static class ClaudeCliRuntime
{
    /// <summary>
    /// Model id meaning "the CLI's own default": no <c>--model</c> is passed for it
    /// (same value the CLI chat client compares against).
    /// </summary>
    public const string DefaultModel = "cli-default";
}

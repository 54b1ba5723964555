/*
 * Pairs a process exit code with text output, which defaults to empty.
 */
namespace dalnebex.Connect.Cli;

internal sealed record ServiceCommandResult(int ExitCode, string Output = "");

/*
 * Checks once per instance whether a `codex` executable can be found, supports the `ai-prompt`
 * subcommand with the required flags, and is logged in. The first caller starts a single probe
 * task that every later caller shares; the task is never cleared, so its result, and the path
 * given on that first call, last for the instance's lifetime. `_snapshot` gives a synchronous
 * view: missing at first, probing once started, then the probe's result. Callers' tokens only stop
 * their own wait, since the probe itself runs uncancelled.
 */
namespace dalnebex.Connect.Diagnosis;

public sealed class CodexCliAvailability
{
    private readonly object _probeGate = new();
    private Task<AiPromptCliAvailability>? _probe;
    private volatile AiPromptCliAvailability _snapshot = new(false, "codex_cli_missing", null, null);

    internal AiPromptCliAvailability AiPromptSnapshot => _snapshot;

    internal Task<AiPromptCliAvailability> ProbeAiPromptAsync(string? configuredPath, CancellationToken ct = default)
    {
        Task<AiPromptCliAvailability> probe;
        lock (_probeGate)
        {
            if (_probe is null)
            {
                _snapshot = new(false, "codex_cli_probing", null, null);
                _probe = ProbeCoreAsync(configuredPath);
            }
            probe = _probe;
        }
        // `WaitAsync` lets a caller stop waiting on its token without cancelling the shared probe.
        return probe.WaitAsync(ct);
    }

    /// <summary>
    /// All five flags must appear in the help text; a CLI lacking any one is reported as
    /// unsupported.
    /// </summary>
    internal static bool HasMandatoryFlags(string helpText) =>
        helpText.Contains("--ignore-user-config", StringComparison.Ordinal)
        && helpText.Contains("--max-runtime-seconds", StringComparison.Ordinal)
        && helpText.Contains("--sandbox", StringComparison.Ordinal)
        && helpText.Contains("--allowed-hosts", StringComparison.Ordinal)
        && helpText.Contains("--max-concurrency", StringComparison.Ordinal);

    /// <summary>
    /// Runs three checks in order, each with a 10-second limit: `--version`, `ai-prompt --help`,
    /// then `login status`. It stops at the first failure, and any exception becomes unsupported
    /// with no version.
    /// </summary>
    private async Task<AiPromptCliAvailability> ProbeCoreAsync(string? configuredPath)
    {
        var executable = ResolveExecutable(configuredPath);
        if (executable is null)
            return ProbeCompleted(new(false, "codex_cli_missing", null, null));

        var workingDirectory = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        try
        {
            var version = await CodexCliProcessRunner.RunAsync(
                executable,
                new[] { "--version" },
                workingDirectory,
                TimeSpan.FromSeconds(10),
                CancellationToken.None).ConfigureAwait(false);
            if (version.ExitCode != 0)
                return ProbeCompleted(new(false, "codex_unsupported", executable, null));
            // The version is the first non-empty line of stdout, trimmed.
            var cliVersion = version.Stdout.Trim().Split('\n', StringSplitOptions.RemoveEmptyEntries).FirstOrDefault()?.Trim();

            var aiPromptHelp = await CodexCliProcessRunner.RunAsync(
                executable,
                new[] { "ai-prompt", "--help" },
                workingDirectory,
                TimeSpan.FromSeconds(10),
                CancellationToken.None).ConfigureAwait(false);
            if (aiPromptHelp.ExitCode != 0 || !HasMandatoryFlags(aiPromptHelp.Stdout + "\n" + aiPromptHelp.Stderr))
                return ProbeCompleted(new(false, "codex_unsupported", executable, cliVersion));

            var auth = await CodexCliProcessRunner.RunAsync(
                executable,
                new[] { "login", "status" },
                workingDirectory,
                TimeSpan.FromSeconds(10),
                CancellationToken.None).ConfigureAwait(false);
            return auth.ExitCode == 0
                ? ProbeCompleted(new(true, null, executable, cliVersion))
                : ProbeCompleted(new(false, "codex_unauthenticated", executable, cliVersion));
        }
        catch
        {
            return ProbeCompleted(new(false, "codex_unsupported", executable, null));
        }
    }

    /// <summary>
    /// A configured path is used only if it exists, with no fallback to PATH. Otherwise names are
    /// tried in the outer loop, so a `codex.cmd` in any PATH folder beats a `codex.exe` in an
    /// earlier one. Folders that make `Path.Combine` or the existence check throw are skipped.
    /// </summary>
    private static string? ResolveExecutable(string? configuredPath)
    {
        if (!string.IsNullOrWhiteSpace(configuredPath))
        {
            try
            {
                var full = Path.GetFullPath(configuredPath);
                return File.Exists(full) ? full : null;
            }
            catch
            {
                return null;
            }
        }

        var pathEntries = (Environment.GetEnvironmentVariable("PATH") ?? "")
            .Split(Path.PathSeparator, StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries)
            .Distinct(StringComparer.OrdinalIgnoreCase);
        foreach (var name in new[] { "codex.cmd", "codex.exe", "codex" })
        {
            foreach (var directory in pathEntries)
            {
                try
                {
                    var candidate = Path.Combine(directory, name);
                    if (File.Exists(candidate))
                        return candidate;
                }
                catch
                {
                }
            }
        }
        return null;
    }

    private AiPromptCliAvailability ProbeCompleted(AiPromptCliAvailability value)
    {
        _snapshot = value;
        return value;
    }
}

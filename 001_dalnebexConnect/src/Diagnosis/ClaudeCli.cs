/*
 * Checks whether a local Claude Code CLI can serve two separate features: a diagnostic chat
 * provider whose status starts from a corpus configuration gate, and an AI-Prompt capability whose
 * availability is probed once and shared. Both probes find the executable from a configured path
 * or PATH, run --version, then run --help and require certain flags, then run a one-turn read-only
 * prompt. The diagnostic status lives in fields updated through Set under a semaphore, and
 * ProbeAsync skips the CLI for states it has already settled. The AI-Prompt result is published
 * through a volatile snapshot and one cached task created under a lock.
 */
using System.Buffers;
using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using System.Security.Cryptography;

namespace dalnebex.Connect.Diagnosis;

/// <summary>
/// Outcome of ProbeTransportAsync; ExecutablePath and CliVersion are null when the probe stopped
/// before resolving the binary or reading the version, and Detail holds a user-facing message or
/// null.
/// </summary>
internal sealed record ClaudeCliTransportProbeResult(
    ClaudeCliTransportProbeStatus Status,
    string? ExecutablePath,
    string? CliVersion,
    string? Detail);

/// <summary>
/// Reason is null only on the available result built at the end of ProbeAiPromptCoreAsync; each
/// unavailable result carries a message.
/// </summary>
internal sealed record AiPromptCliAvailability(
    bool Available,
    string? Reason,
    string? ExecutablePath,
    string? CliVersion);

/// <summary>
/// Probes the locally installed Claude Code CLI.
/// </summary>
public sealed class ClaudeCliAvailability
{
    private readonly DiagnosisOptions _options;
    /// <summary>
    /// Lets one ProbeAsync run at a time, so two callers cannot start overlapping CLI probes or
    /// interleave writes to the status fields.
    /// </summary>
    private readonly SemaphoreSlim _probeGate = new(1, 1);
    /// <summary>
    /// Guards creation of _aiPromptProbe only; _aiPrompt is volatile and is read without this lock.
    /// </summary>
    private readonly object _aiPromptGate = new();
    /// <summary>
    /// Volatile so Status readers on other threads see the latest value written by Set without
    /// taking _probeGate.
    /// </summary>
    private volatile ChatProviderStatus _status;
    private string? _statusDetail;
    private string? _executablePath;
    private string? _cliVersion;
    // AI-Prompt is deliberately a separate capability: corpus/auth state must not
    // influence the independent diagnostic provider truth.
    private volatile AiPromptCliAvailability _aiPrompt = new(false,
        AiPromptRuntimeDescriptor.UnavailableReason, null, null);
    /// <summary>
    /// The one shared AI-Prompt probe task; nothing in this class resets it, so its first result,
    /// success or failure, is what every later caller receives.
    /// </summary>
    private Task<AiPromptCliAvailability>? _aiPromptProbe;

    /// <summary>
    /// Runs only the corpus gate and starts no process, so a new instance reports Disabled or
    /// Unverified with the gate's message until ProbeAsync runs.
    /// </summary>
    public ClaudeCliAvailability(DiagnosisOptions options)
    {
        _options = options;
        (_status, _statusDetail) = EvaluateCorpusGate(options);
    }

    public ChatProviderStatus Status => _status;

    public string? StatusDetail => _statusDetail;

    public string? ExecutablePath => _executablePath;

    public string? CliVersion => _cliVersion;

    // Snapshot for the tray read model.
    internal AiPromptCliAvailability AiPromptSnapshot => _aiPrompt;

    internal Task<AiPromptCliAvailability> ProbeAiPromptAsync(
        string? configuredPath,
        CancellationToken ct = default)
    {
        // Launch the probe exactly once; every caller waits on the same task so repeated
        // requests cannot trigger repeated transport calls.
        Task<AiPromptCliAvailability> probe;
        lock (_aiPromptGate)
        {
            // Later calls skip this block, so a different configuredPath passed after the first
            // call has no effect.
            if (_aiPromptProbe is null)
            {
                // The snapshot reads Checking while the probe runs, so the tray can show progress
                // before the task completes.
                _aiPrompt = new AiPromptCliAvailability(false, "Checking", null, null);
                _aiPromptProbe = ProbeAiPromptCoreAsync(configuredPath);
            }

            probe = _aiPromptProbe;
        }

        // ProbeAiPromptCoreAsync takes no token, so cancelling ct ends only this caller's wait and
        // the shared probe keeps running for the others.
        return probe.WaitAsync(ct);
    }

    public async Task<ChatProviderStatus> ProbeAsync(CancellationToken ct = default)
    {
        // These three states return without touching the gate or the CLI, so a gate-disabled
        // instance starts no process; other states such as Unverified or Faulted fall through to a
        // new probe.
        if (_status is ChatProviderStatus.Disabled or ChatProviderStatus.Ready
            or ChatProviderStatus.Unauthenticated)
        {
            return _status;
        }

        await _probeGate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // A caller that waited behind a successful probe returns Ready here instead of running
            // the CLI a second time.
            if (_status == ChatProviderStatus.Ready)
            {
                return _status;
            }

            // Status readers see Loading with no detail for as long as the probe runs.
            _status = ChatProviderStatus.Loading;
            _statusDetail = null;
            // Passes an empty --tools value, no model and no Windows restriction.
            ClaudeCliTransportProbeResult transport = await ProbeTransportAsync(
                    _options.ClaudeCliPath,
                    _options.ClaudeCliApiKey,
                    "",
                    null,
                    false,
                    ct)
                .ConfigureAwait(false);
            // Stored before mapping so the path and version stay visible even when the result is
            // not Ready.
            _executablePath = transport.ExecutablePath;
            _cliVersion = transport.CliVersion;
            // Each transport status maps to the provider status of the same name; any other value,
            // such as UnsupportedPlatform, becomes Faulted.
            return transport.Status switch
            {
                ClaudeCliTransportProbeStatus.Ready => Set(ChatProviderStatus.Ready, transport.Detail),
                ClaudeCliTransportProbeStatus.MissingBinary => Set(ChatProviderStatus.MissingBinary,
                    transport.Detail),
                ClaudeCliTransportProbeStatus.Unauthenticated => Set(ChatProviderStatus.Unauthenticated,
                    transport.Detail),
                ClaudeCliTransportProbeStatus.UnsupportedVersion => Set(ChatProviderStatus.UnsupportedVersion,
                    transport.Detail),
                _ => Set(ChatProviderStatus.Faulted, transport.Detail),
            };
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // Only cancellation requested through this caller's token propagates; an
            // OperationCanceledException from another source reaches the general catch and yields
            // Faulted.
            throw;
        }
        catch (TimeoutException)
        {
            // A TimeoutException gets its own message; anything else, including the
            // InvalidOperationException thrown for a non-authentication exit code, is reported by
            // the general catch below.
            return Set(ChatProviderStatus.Faulted, "Claude Code CLI did not answer the startup probe.");
        }
        catch
        {
            return Set(ChatProviderStatus.Faulted, "The Claude Code CLI startup probe failed.");
        }
        finally
        {
            // Released in finally so a failed or cancelled probe does not block later callers.
            _probeGate.Release();
        }
    }

    /// <summary>
    /// Checks run in order and the first match wins; for example, a blank corpus path yields
    /// Disabled even when the acknowledgement is set. Unverified means the configuration allows a
    /// probe, not that the CLI works.
    /// </summary>
    internal static (ChatProviderStatus Status, string? Detail) EvaluateCorpusGate(DiagnosisOptions options)
    {
        if (string.IsNullOrWhiteSpace(options.ClaudeCliCorpusPath))
        {
            return (ChatProviderStatus.Disabled,
                "Set DiagnosisOptions.ClaudeCliCorpusPath to an isolated documentation corpus first.");
        }

        // With ClaudeCliReleasedCorpus set, both this project check and the path check below are
        // skipped.
        if (!options.ClaudeCliReleasedCorpus && !string.IsNullOrWhiteSpace(options.Project))
        {
            return (ChatProviderStatus.Disabled,
                "Project mode is excluded until the released-corpus and flat-corpus cutovers are separately verified.");
        }

        // Example: corpus C:\docs\llm under DocsPath C:\docs is Disabled; a DocsPath that cannot
        // be resolved makes IsSameOrChildPath return false, so this check passes.
        if (!options.ClaudeCliReleasedCorpus && IsSameOrChildPath(options.ClaudeCliCorpusPath, options.DocsPath))
        {
            return (ChatProviderStatus.Disabled,
                "The LLM corpus must not be the machine's full local documentation folder.");
        }

        if (!options.ClaudeCliAcknowledgeDataLeavesMachine)
        {
            return (ChatProviderStatus.Disabled,
                "The user must acknowledge that question and isolated-corpus data leaves this machine.");
        }

        return (ChatProviderStatus.Unverified,
            "Starting the pinned Claude Code CLI read-only profile. Its plan or billing account determines cost.");
    }

    /// <summary>
    /// Ordinal substring checks over the joined help output; all five flags must appear, and a
    /// missing one makes the transport probe report UnsupportedVersion.
    /// </summary>
    internal static bool HasMandatoryFlags(string helpText) =>
        helpText.Contains("--setting-sources", StringComparison.Ordinal) &&
        helpText.Contains("--no-session-persistence", StringComparison.Ordinal) &&
        helpText.Contains("--strict-mcp-config", StringComparison.Ordinal) &&
        helpText.Contains("--tools", StringComparison.Ordinal) &&
        helpText.Contains("--exclude-dynamic-system-prompt-sections", StringComparison.Ordinal);

    /// <summary>
    /// Case-insensitive, and one phrase is enough, so a non-zero exit whose output mentions "login"
    /// or "API key" is classed as Unauthenticated instead of throwing.
    /// </summary>
    internal static bool IsAuthenticationFailure(string output) =>
        output.Contains("Not logged in", StringComparison.OrdinalIgnoreCase) ||
        output.Contains("login", StringComparison.OrdinalIgnoreCase) ||
        output.Contains("authentication", StringComparison.OrdinalIgnoreCase) ||
        output.Contains("unauthorized", StringComparison.OrdinalIgnoreCase) ||
        output.Contains("api key", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Same ordinal-substring rule over seven flag names taken from AiPromptRuntimeDescriptor; all
    /// must be present.
    /// </summary>
    internal static bool HasAiPromptMandatoryFlags(string helpText) =>
        helpText.Contains(AiPromptRuntimeDescriptor.PermissionModeFlag, StringComparison.Ordinal) &&
        helpText.Contains(AiPromptRuntimeDescriptor.ToolsFlag, StringComparison.Ordinal) &&
        helpText.Contains(AiPromptRuntimeDescriptor.JsonSchemaFlag, StringComparison.Ordinal) &&
        helpText.Contains(AiPromptRuntimeDescriptor.ExcludeDynamicSystemPromptSectionsFlag,
            StringComparison.Ordinal) &&
        helpText.Contains(AiPromptRuntimeDescriptor.MaxTurnsFlag, StringComparison.Ordinal) &&
        helpText.Contains(AiPromptRuntimeDescriptor.MaxBudgetFlag, StringComparison.Ordinal) &&
        helpText.Contains(AiPromptRuntimeDescriptor.NoToolsFlag, StringComparison.Ordinal);

    /// <summary>
    /// Runs version, help, then a read-only prompt, stopping at the first failure; every exit goes
    /// through SetAiPrompt so the snapshot matches the task result.
    /// </summary>
    private async Task<AiPromptCliAvailability> ProbeAiPromptCoreAsync(string? configuredPath)
    {
        string? executable = ResolveExecutable(configuredPath);
        if (executable is null)
        {
            return SetAiPrompt(new AiPromptCliAvailability(false,
                AiPromptRuntimeDescriptor.UnavailableReason, null, null));
        }

        // Runs from the user profile directory, not from a temporary directory as the transport
        // probe does.
        string workingDirectory = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        try
        {
            // Uses CancellationToken.None with fixed timeouts, so only the 10, 10 and 30 second
            // limits bound the shared probe.
            ClaudeCliProcessResult version = await ClaudeCliProcessRunner.RunAsync(
                    executable,
                    ["--version"],
                    null,
                    workingDirectory,
                    null,
                    TimeSpan.FromSeconds(10),
                    CancellationToken.None)
                .ConfigureAwait(false);
            if (version.ExitCode != 0)
            {
                return SetAiPrompt(new AiPromptCliAvailability(false,
                    "Claude Console requires the pinned Claude Code CLI 2.1.141.", executable, null));
            }

            // Takes the first non-empty line, trimmed: stdout "\n v1\nbuild\n" gives "v1", and
            // empty stdout gives null.
            string? cliVersion = version.Stdout.Trim()
                .Split('\n', StringSplitOptions.RemoveEmptyEntries)
                .FirstOrDefault()?.Trim();
            ClaudeCliProcessResult help = await ClaudeCliProcessRunner.RunAsync(
                    executable,
                    ["--help"],
                    null,
                    workingDirectory,
                    null,
                    TimeSpan.FromSeconds(10),
                    CancellationToken.None)
                .ConfigureAwait(false);
            // Stdout and stderr are joined so a flag listed on either stream counts.
            if (help.ExitCode != 0 ||
                !HasAiPromptMandatoryFlags(help.Stdout + "\n" + help.Stderr))
            {
                return SetAiPrompt(new AiPromptCliAvailability(false,
                    "Claude Console requires the pinned Claude Code CLI 2.1.141.", executable, cliVersion));
            }

            // This probe exercises the pinned read-only execution mode without sending user data.
            ClaudeCliProcessResult readOnly = await ClaudeCliProcessRunner.RunAsync(
                    executable,
                    [
                        "-p",
                        AiPromptRuntimeDescriptor.PermissionModeFlag,
                        AiPromptRuntimeDescriptor.DefaultReadOnlyPermissionMode,
                        AiPromptRuntimeDescriptor.MaxTurnsFlag,
                        "1",
                        AiPromptRuntimeDescriptor.ToolsFlag,
                        "",
                        AiPromptRuntimeDescriptor.OutputFormatFlag,
                        "text",
                    ],
                    ClaudeCliProcessRunner.ProbeMarker,
                    workingDirectory,
                    null,
                    TimeSpan.FromSeconds(30),
                    CancellationToken.None)
                .ConfigureAwait(false);
            if (readOnly.ExitCode != 0)
            {
                return SetAiPrompt(new AiPromptCliAvailability(false,
                    "The Claude Console read-only runtime failed its startup probe.", executable, cliVersion));
            }

            return SetAiPrompt(new AiPromptCliAvailability(true, null, executable, cliVersion));
        }
        catch (Exception)
        {
            // Any exception from the runner becomes unavailable, and the CliVersion already read
            // is dropped to null here.
            return SetAiPrompt(new AiPromptCliAvailability(false,
                "Claude Console requires the pinned Claude Code CLI 2.1.141.", executable, null));
        }
    }

    /// <summary>
    /// Resolves the binary, checks version and help flags, then runs one read-only prompt in a
    /// fresh temporary directory; exit code 0 gives Ready, an authentication-looking failure gives
    /// Unauthenticated, and other failures throw.
    /// </summary>
    internal static async Task<ClaudeCliTransportProbeResult> ProbeTransportAsync(
        string? configuredPath,
        string? apiKey,
        string tools,
        string? model,
        bool windowsOnly,
        CancellationToken ct)
    {
        // The platform check comes first, before any filesystem or process work.
        if (windowsOnly && !OperatingSystem.IsWindows())
        {
            return new ClaudeCliTransportProbeResult(ClaudeCliTransportProbeStatus.UnsupportedPlatform, null, null,
                "Claude Console binding exchange is supported on Windows only.");
        }

        string? executablePath = ResolveExecutable(configuredPath);
        if (executablePath is null)
        {
            return new ClaudeCliTransportProbeResult(ClaudeCliTransportProbeStatus.MissingBinary, null, null,
                "Install the Claude Code CLI and make sure 'claude' is on PATH.");
        }

        // A neutral temporary workspace keeps readiness stable and avoids giving discovery or
        // setup access to the developer's working directory.
        string probeDirectory = Path.Combine(Path.GetTempPath(), ".dalnebex-connect-claude-probe-" +
                                                                 Guid.NewGuid().ToString("N"));
        // Created before the try, so the finally that deletes it runs only once the directory
        // exists.
        Directory.CreateDirectory(probeDirectory);
        try
        {
            // Version and help run from the app base directory; probeDirectory is passed as the
            // last argument to each run.
            ClaudeCliProcessResult version = await ClaudeCliProcessRunner.RunAsync(
                    executablePath, ["--version"], null, AppContext.BaseDirectory, null,
                    TimeSpan.FromSeconds(10), ct, probeDirectory)
                .ConfigureAwait(false);
            if (version.ExitCode != 0)
            {
                return new ClaudeCliTransportProbeResult(
                    ClaudeCliTransportProbeStatus.UnsupportedVersion, executablePath, null,
                    "Claude Code CLI did not report a usable version.");
            }
            string? cliVersion = version.Stdout.Trim()
                .Split('\n', StringSplitOptions.RemoveEmptyEntries)
                .FirstOrDefault()?.Trim();

            ClaudeCliProcessResult help = await ClaudeCliProcessRunner.RunAsync(
                    executablePath, ["--help"], null, AppContext.BaseDirectory, null,
                    TimeSpan.FromSeconds(10), ct, probeDirectory)
                .ConfigureAwait(false);
            string helpText = help.Stdout + "\n" + help.Stderr;
            if (help.ExitCode != 0 || !HasMandatoryFlags(helpText))
            {
                return new ClaudeCliTransportProbeResult(
                    ClaudeCliTransportProbeStatus.UnsupportedVersion, executablePath, cliVersion,
                    "The installed Claude Code CLI does not support the required read-only JSON/tools flags.");
            }

            // A fixed read-only argument list: --setting-sources gets an empty value, and --tools
            // takes the caller's tools string as it is, which may be empty.
            var arguments = new List<string>
            {
                "-p",
                "--permission-mode", "dontAsk",
                "--setting-sources", "",
                "--no-session-persistence",
                "--strict-mcp-config",
                "--exclude-dynamic-system-prompt-sections",
                "--max-turns", "1",
                "--tools", tools,
                "--output-format", "text",
            };
            // --model is added only for a non-blank model that differs from
            // ProvidedAndConstrainedModel; null, blank or that descriptor value add no flag.
            if (!string.IsNullOrWhiteSpace(model) && !string.Equals(
                    model, AiPromptRuntimeDescriptor.ProvidedAndConstrainedModel,
                    StringComparison.Ordinal))
            {
                arguments.Add("--model");
                arguments.Add(model);
            }

            // Only this run receives the API key and uses probeDirectory as its working directory.
            ClaudeCliProcessResult result = await ClaudeCliProcessRunner.RunAsync(
                    executablePath, arguments, ClaudeCliProcessRunner.ProbeMarker,
                    probeDirectory, apiKey, TimeSpan.FromSeconds(30), ct, probeDirectory)
                .ConfigureAwait(false);
            // A non-zero exit is accepted only when the output looks like an authentication
            // failure; otherwise the exception reaches ProbeAsync's general catch as Faulted.
            if (result.ExitCode != 0 && !IsAuthenticationFailure(result.Stdout + "\n" + result.Stderr))
            {
                throw new InvalidOperationException(
                    $"The Claude Code CLI read-only probe exited with code {result.ExitCode}.");
            }

            // On exit code 0 the detail mentions the local login only when no API key was given; a
            // non-zero exit here can only be the authentication case.
            return result.ExitCode == 0
                ? new ClaudeCliTransportProbeResult(ClaudeCliTransportProbeStatus.Ready, executablePath,
                    cliVersion, string.IsNullOrWhiteSpace(apiKey) ? "Using the local Claude login." : null)
                : new ClaudeCliTransportProbeResult(ClaudeCliTransportProbeStatus.Unauthenticated, executablePath,
                    cliVersion, "Run 'claude' and complete its login.");
        }
        finally
        {
            // Recursive delete with failures ignored, so cleanup cannot replace the probe's result
            // or exception.
            try { Directory.Delete(probeDirectory, true); } catch { }
        }
    }

    /// <summary>
    /// Records a login failure seen elsewhere; since Unauthenticated is in ProbeAsync's fast path,
    /// later probes return it without running the CLI again.
    /// </summary>
    internal void MarkUnauthenticated() => Set(ChatProviderStatus.Unauthenticated,
        "Run 'claude' and complete its login.");

    private ChatProviderStatus Set(ChatProviderStatus status, string? detail)
    {
        // Detail is written before the volatile status write, so a thread that reads the new
        // status through the volatile field also sees its detail.
        _statusDetail = detail;
        _status = status;
        return status;
    }

    /// <summary>
    /// Both paths are made absolute and stripped of trailing separators, then compared
    /// case-insensitively; adding a separator before StartsWith keeps C:\docs2 from counting as
    /// inside C:\docs. Null or invalid paths throw in GetFullPath and give false.
    /// </summary>
    private static bool IsSameOrChildPath(string? candidate, string? parent)
    {
        try
        {
            string fullCandidate = Path.GetFullPath(candidate!).TrimEnd(Path.DirectorySeparatorChar,
                Path.AltDirectorySeparatorChar);
            string fullParent = Path.GetFullPath(parent!).TrimEnd(Path.DirectorySeparatorChar,
                Path.AltDirectorySeparatorChar);
            return fullCandidate.Equals(fullParent, StringComparison.OrdinalIgnoreCase) ||
                   fullCandidate.StartsWith(fullParent + Path.DirectorySeparatorChar,
                       StringComparison.OrdinalIgnoreCase);
        }
        catch
        {
            return false;
        }
    }

    internal static string? ResolveExecutable(string? configuredPath)
    {
        // A configured path wins outright: if that file does not exist the result is null and PATH
        // is not searched.
        if (!string.IsNullOrWhiteSpace(configuredPath))
        {
            try
            {
                string full = Path.GetFullPath(configuredPath);
                return File.Exists(full) ? full : null;
            }
            catch
            {
                return null;
            }
        }

        // PATH entries are split and trimmed, blanks are dropped and duplicates are removed
        // case-insensitively; an unset PATH gives no directories and a null result.
        string[] directories = (Environment.GetEnvironmentVariable("PATH") ?? "")
            .Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
        // Names form the outer loop, so with PATH A;B, where A holds claude.exe and B holds
        // claude.cmd, B\claude.cmd is returned.
        foreach (string name in new[] { "claude.cmd", "claude.exe", "claude" })
        {
            foreach (string directory in directories)
            {
                // An entry that makes Path.Combine or File.Exists throw is skipped, and the search
                // continues.
                try
                {
                    string candidate = Path.Combine(directory, name);
                    if (File.Exists(candidate))
                    {
                        return candidate;
                    }
                }
                catch
                {
                }
            }
        }

        return null;
    }

    /// <summary>
    /// Writes the volatile field and returns the same value, so each return in
    /// ProbeAiPromptCoreAsync both updates the snapshot and completes the task.
    /// </summary>
    private AiPromptCliAvailability SetAiPrompt(AiPromptCliAvailability value)
    {
        _aiPrompt = value;
        return value;
    }
}

/// <summary>
/// The exit code and both captured streams; the probes join Stdout and Stderr with a newline before
/// searching the text.
/// </summary>
internal sealed record ClaudeCliProcessResult(int ExitCode, string Stdout, string Stderr);

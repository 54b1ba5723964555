using System.Diagnostics;
using dalnebex.Connect.Diagnosis;

namespace dalnebex.Connect.Api;

/// <summary>One CLI the AI-prompt relay can launch (Claude Code or Codex).</summary>
internal interface IAiPromptBackend
{
    /// <summary>Backend id as the browser names it (<see cref="AiPromptBackendIds"/>).</summary>
    string Id { get; }

    /// <summary>Last probe result (availability, reason, executable, version).</summary>
    AiPromptCliAvailability Snapshot { get; }

    /// <summary>True when follow-up messages are written to the live process's stdin (stream-json input);
    /// otherwise the prompt is written once and stdin closed.</summary>
    bool SteersOverStdin => false;

    /// <summary>
    /// Checks whether this backend's CLI can be launched under the given options. Snapshot holds
    /// the most recent result. The token cancels the probe.
    /// </summary>
    Task<AiPromptCliAvailability> ProbeAsync(AiPromptOptions options, CancellationToken ct = default);

    /// <summary>
    /// Only builds the launch description; the caller starts the process. sessionId may be null.
    /// </summary>
    ProcessStartInfo CreateStartInfo(string executable, AiPromptOptions options, string workDir,
        string? sessionId, string mcpUrl, AiPromptToolScope scope);

    /// <summary>
    /// Same as the overload above, plus the attachments to hand to the launched CLI.
    /// </summary>
    ProcessStartInfo CreateStartInfo(string executable, AiPromptOptions options, string workDir,
        string? sessionId, string mcpUrl, AiPromptToolScope scope, AiPromptAttachmentLaunch attachments);
}

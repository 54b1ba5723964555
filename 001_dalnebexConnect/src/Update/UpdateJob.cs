/*
 * Immutable record of one update run: the candidate, the executable and how to relaunch it, pin
 * file values, and staging, backup and helper details set with init as the run proceeds.
 */
namespace dalnebex.Connect.Update;

public sealed record UpdateJob(
    string Id,
    string State,
    string? Reason,
    UpdateCandidate Candidate,
    string ExePath,
    IReadOnlyList<string> Arguments,
    string WorkingDirectory,
    int ParentProcessId,
    string PinPath,
    string? PinBefore,
    string? PinAfter,
    string? HealthUrl,
    DateTimeOffset CreatedAtUtc,
    DateTimeOffset UpdatedAtUtc)
{
    public DateTimeOffset? ParentStartedAtUtc { get; init; }

    public string? ArtifactPath { get; init; }

    public string? StagedPath { get; init; }

    public string? BackupPath { get; init; }

    public string? HelperPath { get; init; }

    public int HelperProcessId { get; init; }

    public bool CleanupPending { get; init; }

    public string? PreviousSemver { get; init; }

    public int PreviousBuild { get; init; }

    public bool IsTerminal => UpdateStates.IsTerminal(State);

    /// <summary>
    /// Returns a copy with the new state and a fresh UTC timestamp; omitting reason clears any
    /// earlier one.
    /// </summary>
    public UpdateJob With(string state, string? reason = null)
    {
        return this with { State = state, Reason = reason, UpdatedAtUtc = DateTimeOffset.UtcNow };
    }
}

namespace dalnebex.Connect.Update;

/// <summary>
/// Named kill points in the update sequence. A fault run kills the process at one of these
/// checkpoints so that recovery of an incomplete update can be exercised.
/// </summary>
public static class UpdateFaultCheckpoints
{
    /// <summary>Before the swap touches anything.</summary>
    public const string BeforeReplace = "before-replace";

    /// <summary>Folder replaced but the new binary not started.</summary>
    public const string AfterReplaceBeforeStart = "after-replace-before-start";

    /// <summary>New binary started but not committed.</summary>
    public const string AfterStartBeforeCommit = "after-start-before-commit";

    /// <summary>Between the pin write and the job-commit write.</summary>
    public const string BetweenPinAndJobCommit = "between-pin-and-job-commit";

    /// <summary>
    /// Listed in the order the checkpoints occur in an update, from before the swap to the commit.
    /// </summary>
    public static IReadOnlyList<string> All { get; } = new[]
    {
        BeforeReplace,
        AfterReplaceBeforeStart,
        AfterStartBeforeCommit,
        BetweenPinAndJobCommit,
    };
}

/// <summary>
/// The active fault trigger. Dormant unless the environment explicitly arms a
/// checkpoint.
/// </summary>
public static class UpdateFaults
{
    /// <summary>Names the armed checkpoint, e.g. "before-replace".</summary>
    public const string EnvironmentVariable = "RV_CONNECT_UPDATE_FAULT";

    /// <summary>File in which to record that the fault fired, before the process dies.</summary>
    public const string MarkerEnvironmentVariable = "RV_CONNECT_UPDATE_FAULT_MARKER";

    /// <summary>The checkpoint currently armed via <see cref="EnvironmentVariable"/>, or null.</summary>
    public static string? Armed
    {
        get
        {
            string? value = Environment.GetEnvironmentVariable(EnvironmentVariable);
            // An empty variable counts as unset.
            return string.IsNullOrEmpty(value) ? null : value;
        }
    }

    /// <summary>
    /// Kills the process the way a power cut would IF the given checkpoint is armed; otherwise
    /// returns immediately.
    /// </summary>
    /// <remarks>
    /// Test-only hook, triggered by an environment variable the shipped code never sets.
    /// </remarks>
    public static void Trip(string checkpoint)
    {
        // Matching ignores case; when nothing is armed, Armed is null and never equals a
        // checkpoint.
        if (!string.Equals(Armed, checkpoint, StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        string? marker = Environment.GetEnvironmentVariable(MarkerEnvironmentVariable);
        if (!string.IsNullOrWhiteSpace(marker))
        {
            try
            {
                // Written before the kill so a test can tell which checkpoint fired after the
                // process is gone.
                File.WriteAllText(marker, checkpoint);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // The marker is only an observation channel; a failed write must not stop the fault.
            }
        }

        using System.Diagnostics.Process me = System.Diagnostics.Process.GetCurrentProcess();
        // Kill ends the process without running finally blocks or disposal, like the power cut
        // being simulated.
        me.Kill();
    }
}

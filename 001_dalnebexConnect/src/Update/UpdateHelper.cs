using System.Diagnostics;

namespace dalnebex.Connect.Update;

/// <summary>
/// Detached update helper. It replaces the service executable with a staged
/// candidate, restarts it and rolls back when the candidate does not become healthy.
///
/// Two invariants the whole design rests on:
///   1. The replacement is ALWAYS a verified <c>File.Replace</c>, never a direct
///      <c>File.Copy</c> over the target.
///   2. Health succeeds only on the CANDIDATE'S OWN version for a stability window
///      (see <see cref="UpdateHealthProbe.Matches"/>). Checking bare service
///      availability would let a still-running old process "pass" the candidate.
/// </summary>
public static class UpdateHelper
{
    /// <summary>Command-line argument (first, before the job path) that selects helper mode.</summary>
    public const string Argument = "--update-helper";

    /// <summary>Helper process exit codes. These are observable outcomes, not just logging.</summary>
    public const int ExitSuccess = 0;
    public const int ExitRefused = 2;
    public const int ExitRolledBack = 3;

    /// <summary>
    /// Entry point of helper mode. The helper has no ASP.NET host of its own.
    /// </summary>
    public static async Task<int> RunAsync(string jobPath,
        CancellationToken cancellationToken = default)
    {
        // These early refusals return before the job store is created, so the job file is left
        // untouched.
        if (string.IsNullOrWhiteSpace(jobPath))
        {
            Console.Error.WriteLine("Update helper started without a job file.");
            return ExitRefused;
        }

        IRestartCoordinator coordinator = PlatformRestartCoordinator();
        if (!coordinator.IsSupported)
        {
            Console.Error.WriteLine("Automatic restart is not supported on this platform; refusing to replace the executable.");
            return ExitRefused;
        }

        var store = new UpdateJobStore(Microsoft.Extensions.Logging.Abstractions.NullLogger<UpdateJobStore>.Instance, jobPath);
        UpdateJob? job = await store.ReadAsync(cancellationToken);
        // A job already in a terminal state is refused, so a finished update is never run a second
        // time.
        if (job == null || !IsRunnable(job))
        {
            Console.Error.WriteLine($"Update job '{jobPath}' is missing or incomplete; refusing.");
            return ExitRefused;
        }

        HelperTimings timings = new();
        // The HttpClient timeout applies to each health request separately, not to the whole
        // health phase.
        using var http = new HttpClient { Timeout = timings.HealthRequestTimeout };
        var probe = new UpdateHealthProbe(http);
        var guard = new UpdateInstanceGuard();

        var context = new HelperContext(job, store, guard, coordinator, probe, timings);
        return await ExecuteAsync(context, cancellationToken);
    }

    internal static IRestartCoordinator PlatformRestartCoordinator() =>
        OperatingSystem.IsWindows()
            ? new WindowsRestartCoordinator()
            : new UnsupportedRestartCoordinator();

    internal static bool IsRunnable(UpdateJob job) =>
        !job.IsTerminal
        && !string.IsNullOrWhiteSpace(job.ExePath)
        && !string.IsNullOrWhiteSpace(job.StagedPath)
        && !string.IsNullOrWhiteSpace(job.BackupPath)
        && !string.IsNullOrWhiteSpace(job.HealthUrl);

    /// <summary>Tunable timings, overridable through environment variables.</summary>
    public sealed record HelperTimings
    {
        /// <summary>How long to wait for the parent service to exit before replacing.</summary>
        public TimeSpan ParentExitTimeout { get; init; } = ReadSeconds("DALNEBEX_CONNECT_UPDATE_PARENT_EXIT_TIMEOUT_SECONDS", 60);

        /// <summary>How long a replacement gets to report the candidate version healthy.</summary>
        public TimeSpan HealthTimeout { get; init; } = ReadSeconds("DALNEBEX_CONNECT_UPDATE_HEALTH_TIMEOUT_SECONDS", 120);

        /// <summary>How long the candidate must keep reporting its version before health is accepted.</summary>
        public TimeSpan HealthStabilityWindow { get; init; } = ReadSeconds("DALNEBEX_CONNECT_UPDATE_HEALTH_STABILITY_SECONDS", 5);

        /// <summary>Interval between health polls.</summary>
        public TimeSpan PollInterval { get; init; } = ReadSeconds("DALNEBEX_CONNECT_UPDATE_POLL_INTERVAL_SECONDS", 1);

        /// <summary>Per-request timeout for the health probe: a wedged
        /// listener must fail one probe quickly so it cannot stall the deadline loop.</summary>
        public TimeSpan HealthRequestTimeout { get; init; } = ReadSeconds("DALNEBEX_CONNECT_UPDATE_HEALTH_REQUEST_TIMEOUT_SECONDS", 5);

        private static TimeSpan ReadSeconds(string variable, double fallback)
        {
            string? value = Environment.GetEnvironmentVariable(variable);
            // A value that is missing, unparsable or not greater than zero falls back to the
            // default. Parsing uses the invariant culture, so "1.5" always means one and a half
            // seconds, whatever the machine locale.
            return double.TryParse(value, System.Globalization.NumberStyles.Float,
                       System.Globalization.CultureInfo.InvariantCulture, out double seconds) && seconds > 0
                ? TimeSpan.FromSeconds(seconds)
                : TimeSpan.FromSeconds(fallback);
        }
    }

    /// <summary>
    /// Everything the update sequence needs. Passing it as one record keeps
    /// <see cref="ExecuteAsync"/> at a single, readable parameter and lets tests
    /// substitute each collaborator independently.
    /// </summary>
    public sealed record HelperContext(
        UpdateJob Job,
        UpdateJobStore Store,
        UpdateInstanceGuard InstanceGuard,
        IRestartCoordinator RestartCoordinator,
        UpdateHealthProbe HealthProbe,
        HelperTimings Timings);

    /// <summary>
    /// The full update sequence. Each phase is a distinct private step so the
    /// order of operations is auditable on one screen.
    /// </summary>
    public static async Task<int> ExecuteAsync(HelperContext context,
        CancellationToken cancellationToken)
    {
        UpdateJob job = context.Job;
        // This check is repeated because ExecuteAsync is public. Unlike the early refusal in
        // RunAsync, this path records ManualActionRequired in the job file.
        if (!context.RestartCoordinator.IsSupported)
        {
            Console.Error.WriteLine("Automatic restart is not supported on this platform; refusing.");
            await FinishAsync(context, UpdateStates.ManualActionRequired, "automatic restart is not supported on this platform");
            return ExitRefused;
        }

        // 1. Wait for the parent service to stop serving, so no caller is mid-flight.
        await WaitForParentExitAsync(job, context.Timings.ParentExitTimeout, cancellationToken);

        // 2. Refuse if another dalnebex.Connect instance still holds this executable.
        IReadOnlyList<int> others = context.InstanceGuard.FindOtherInstances(job.ExePath, [job.ParentProcessId]);
        // The parent is excluded by PID. Any other process on the same executable means the swap
        // cannot go ahead.
        if (others.Count > 0)
        {
            await FinishAsync(context, UpdateStates.ManualActionRequired,
                "another dalnebex.Connect instance is still running");
            // No replace has happened yet, so the previous executable is untouched and only the
            // staged file is discarded.
            TryDelete(job.StagedPath);
            return ExitRolledBack;
        }

        // 3. Replace. File.Replace keeps a backup of the previous executable for rollback.
        UpdateFaults.Trip("before-file-replace");
        try
        {
            // This moves the staged file onto the executable path and the previous executable to
            // the backup path.
            File.Replace(job.StagedPath, job.ExePath, job.BackupPath);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or PlatformNotSupportedException)
        {
            Console.Error.WriteLine($"File.Replace failed: {exception.Message}");
            await FinishAsync(context, UpdateStates.ManualActionRequired, "could not replace the executable");
            TryDelete(job.StagedPath);
            return ExitRolledBack;
        }
        // Restarting is persisted before the candidate is started. A job file in this state
        // therefore records that the executable was already swapped.
        await context.Store.WriteAsync(job.With(UpdateStates.Restarting), cancellationToken);

        UpdateFaults.Trip("after-file-replace");

        // 4. Start the candidate through the platform service interface and
        //    immediately observe its handle, then wait for it to become healthy.
        Process? started = context.RestartCoordinator.Start(
            new RestartRequest(job.ExePath, job.Arguments, job.WorkingDirectory));
        if (started == null)
        {
            // There is no process handle here, so rollback skips the kill step.
            return await RollbackAsync(context, "the platform service manager refused the restart", null);
        }

        using (started)
        {
            if (!await AwaitStableHealthAsync(context, started, cancellationToken))
            {
                return await RollbackAsync(context,
                    "the candidate version did not become healthy", started);
            }

            UpdateFaults.Trip("before-pin-promotion");

            // 5. Promote the pinned core only once the candidate has proven healthy,
            //    so a failed roll-forward can never leave the runtime core ahead of
            //    the executable it was meant to match.
            if (job.PinAfter != null && !UpdatePin.TryWrite(job.PinPath, job.PinAfter))
            {
                return await RollbackAsync(context, "the pinned core could not be updated", started);
            }

            UpdateFaults.Trip("before-cleanup");
            await FinishAsync(context, UpdateStates.Succeeded);
            // The backup is removed only after Succeeded is persisted. If deletion fails, the
            // CleanupPending flag leaves it for later.
            TryDelete(job.BackupPath);
            return ExitSuccess;
        }
    }

    private static async Task<int> RollbackAsync(HelperContext context, string reason,
        Process? process)
    {
        UpdateJob job = context.Job;
        Console.Error.WriteLine($"Rolling back: {reason}");

        // Stop the candidate before restoring, so File.Replace swaps from a stopped service.
        if (process is { HasExited: false })
        {
            try
            {
                process.Kill(entireProcessTree: true);
                // The wait is bounded at 10 seconds and its result is ignored; the restore is
                // attempted either way.
                process.WaitForExit(10_000);
            }
            catch (Exception exception) when (exception is InvalidOperationException or System.ComponentModel.Win32Exception or NotSupportedException)
            {
                // Already exited between the check and the kill.
            }
        }

        bool restored = false;
        try
        {
            // Without a backup nothing is restored. The outcome is then ManualActionRequired
            // rather than RolledBack.
            if (File.Exists(job.BackupPath))
            {
                // A null backup name means the candidate executable is discarded, not kept.
                File.Replace(job.BackupPath, job.ExePath, destinationBackupFileName: null);
                restored = true;
            }
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            Console.Error.WriteLine($"Rollback could not restore the previous executable: {exception.Message}");
        }

        // Restore the pinned core only after the previous executable is back in place.
        if (job.PinBefore != null && job.PinAfter != null)
        {
            UpdatePin.TryWrite(job.PinPath, job.PinBefore);
        }

        if (restored)
        {
            // Bring the previous version back up so the portal is not left dead.
            using Process? restarted = context.RestartCoordinator.Start(
                new RestartRequest(job.ExePath, job.Arguments, job.WorkingDirectory));
        }

        await FinishAsync(context, restored ? UpdateStates.RolledBack : UpdateStates.ManualActionRequired, reason);
        TryDelete(job.StagedPath);
        return ExitRolledBack;
    }

    /// <summary>
    /// Health must report the candidate's own version for
    /// <see cref="HelperTimings.HealthStabilityWindow"/>: a single matching reading
    /// could be the still-running previous process, and a flapping service must
    /// still be rejected.
    /// </summary>
    private static async Task<bool> AwaitStableHealthAsync(HelperContext context,
        Process process, CancellationToken cancellationToken)
    {
        DateTimeOffset deadline = DateTimeOffset.UtcNow + context.Timings.HealthTimeout;
        DateTimeOffset? firstMatch = null;
        int consecutiveMatches = 0;

        while (DateTimeOffset.UtcNow < deadline)
        {
            if (process.HasExited)
            {
                return false;
            }

            UpdateHealthProbe.HealthReading reading =
                await context.HealthProbe.ReadAsync(context.Job.HealthUrl, cancellationToken);

            if (UpdateHealthProbe.Matches(reading, context.Job.Candidate))
            {
                consecutiveMatches++;
                firstMatch ??= DateTimeOffset.UtcNow;

                // Two conditions are needed to accept health. At least two consecutive matching
                // readings are required even if the window is configured to zero. With the
                // defaults (1 s poll, 5 s window), the earliest acceptance is the sixth
                // consecutive match, about 5 s after the first.
                if (consecutiveMatches >= 2 &&
                    DateTimeOffset.UtcNow - firstMatch >= context.Timings.HealthStabilityWindow)
                {
                    // The candidate may have exited after the last probe returned, so its exit is
                    // checked again before health is accepted.
                    return !process.HasExited;
                }
            }
            else
            {
                // Any non-matching reading resets both the count and the window start. A flapping
                // service therefore has to begin its stability window again.
                consecutiveMatches = 0;
                firstMatch = null;
            }

            await Task.Delay(context.Timings.PollInterval, cancellationToken);
        }

        // The deadline passed without a stable match. The caller treats this exactly like an early
        // exit of the candidate.
        return false;
    }

    private static async Task WaitForParentExitAsync(UpdateJob job, TimeSpan timeout, CancellationToken cancellationToken)
    {
        // A non-positive PID means there is no parent to wait for.
        if (job.ParentProcessId <= 0)
        {
            return;
        }

        Process? parent;
        try
        {
            parent = Process.GetProcessById(job.ParentProcessId);
        }
        catch (Exception exception) when (exception is ArgumentException or InvalidOperationException)
        {
            return; // Already gone.
        }

        using (parent)
        {
            // Guard against PID reuse before waiting on someone else's PID tree.
            if (job.ParentStartedAtUtc is { } expected && !StartedAt(parent, expected))
            {
                return;
            }

            try
            {
                // The linked source ends the wait on either caller cancellation or the timeout.
                using var timeoutSource = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
                timeoutSource.CancelAfter(timeout);
                await parent.WaitForExitAsync(timeoutSource.Token);
            }
            catch (OperationCanceledException)
            {
                // Proceed even if the parent is wedged; health checks will catch mismatch.
            }
            catch (Exception exception) when (exception is InvalidOperationException or System.ComponentModel.Win32Exception)
            {
                // Process already exited, or its handle is no longer waitable.
            }
        }
    }

    private static bool StartedAt(Process process, DateTimeOffset expected)
    {
        try
        {
            DateTimeOffset actual = new DateTimeOffset(process.StartTime).ToUniversalTime();
            // The start time must lie within 2 seconds of the recorded one, in either direction.
            // For example, recorded 10:00:00 and actual 10:00:01.5 is a match; 10:00:03 is treated
            // as a different process that reused the PID.
            return Math.Abs((actual - expected.UtcDateTime).TotalSeconds) < 2;
        }
        catch (Exception exception) when (exception is InvalidOperationException or System.ComponentModel.Win32Exception or NotSupportedException)
        {
            // When the start time cannot be read, this counts as a match. The helper then waits on
            // the process rather than skipping the wait.
            return true;
        }
    }

    private static async Task FinishAsync(HelperContext context, string state, string? reason = null)
    {
        // Every terminal state is written with CleanupPending set, so leftover files are always
        // handed to the later cleanup phase.
        UpdateJob finished = context.Job.With(state, reason) with { CleanupPending = true };
        // CancellationToken.None ensures the terminal state is persisted even after the caller has
        // cancelled.
        await context.Store.WriteAsync(finished, CancellationToken.None);
    }

    private static void TryDelete(string path)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            return;
        }

        try
        {
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // A locked file is left for the later cleanup phase.
        }
    }
}

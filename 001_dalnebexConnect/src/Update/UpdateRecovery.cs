using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace dalnebex.Connect.Update;

/// <summary>
/// Finishes an interrupted or verification-failed update by runner start.
/// Either the update is kept, or it is recorded as rejected or rolled back,
/// and the leftover update files are cleaned up.
/// </summary>
public sealed class UpdateRecovery
{
    private readonly UpdateEnvironment environment;
    private readonly UpdateJobStore jobStore;
    private readonly ReleaseIdentity release;
    private readonly Func<int, bool> isProcessRunning;
    private readonly ILogger<UpdateRecovery> logger;

    public UpdateRecovery(
        UpdateEnvironment environment,
        UpdateJobStore jobStore,
        ReleaseIdentity release,
        ILogger<UpdateRecovery> logger,
        Func<int, bool>? isProcessRunning = null)
    {
        this.environment = environment;
        this.jobStore = jobStore;
        this.release = release;
        this.logger = logger;
        // The process check can be injected; otherwise the live OS process table is asked.
        this.isProcessRunning = isProcessRunning ?? DefaultIsProcessRunning;
    }

    public async Task<UpdateRecoveryOutcome> RunOnceAsync(CancellationToken cancellationToken = default)
    {
        var job = await jobStore.ReadAsync(cancellationToken);
        if (job is null)
        {
            PruneStaleHmiVersions();
            return new UpdateRecoveryOutcome(false, null, null, true);
        }

        // A job that already succeeded is removed without counting as acted, so no outcome is
        // handed on to the service.
        if (job.State == UpdateStates.Succeeded)
        {
            jobStore.Delete();
            PruneStaleHmiVersions();
            return new UpdateRecoveryOutcome(false, null, null, true);
        }

        // A helper id of zero or below means none was recorded. Done is false here, so the service
        // polls again.
        if (job.HelperProcessId > 0 && isProcessRunning(job.HelperProcessId))
        {
            // The helper is still working on the update. Do not race its decision.
            return new UpdateRecoveryOutcome(false, job.State, job.Reason, false);
        }

        if (!job.IsTerminal)
        {
            job = await ConcludeAsync(job, cancellationToken);
        }

        if (job.CleanupPending)
        {
            // A terminal outcome must survive interruption before its slow file cleanup.
            CleanUp(job);
            // The cleared flag is persisted before the record is deleted, so a start interrupted
            // between the two skips the cleanup that already ran.
            job = job with { CleanupPending = false };
            await jobStore.WriteAsync(job, cancellationToken);
        }

        // The job record is deleted last, after its terminal state and cleanup have both reached
        // disk.
        jobStore.Delete();
        PruneStaleHmiVersions();
        return new UpdateRecoveryOutcome(true, job.State, job.Reason, true);
    }

    private async Task<UpdateJob> ConcludeAsync(UpdateJob job, CancellationToken cancellationToken)
    {
        // Decision table: staged file and no backup means rejected. A backup with the candidate
        // running means succeeded. A backup alone means rolled back. The candidate running with no
        // backup means succeeded. Anything else means rejected.
        var hasStaged = job.StagedPath is not null && File.Exists(job.StagedPath);
        var hasBackup = job.BackupPath is not null && File.Exists(job.BackupPath);
        var running = IsRunningTheCandidate(job.Candidate);

        UpdateJob concluded;
        if (!hasBackup && hasStaged)
        {
            // The live executable is untouched: interruption before promotion.
            // Discard only the staged artifact.
            TryDelete(job.StagedPath);
            concluded = job.With(UpdateStates.Rejected, UpdateFailureReasons.InstallInterrupted) with { CleanupPending = true };
            logger.LogWarning("update install interrupted before promotion; the running build is unchanged");
        }
        else if (hasBackup && running)
        {
            // If the pin cannot be written, the job still counts as succeeded but carries
            // UpdateRecordFailed as its reason.
            if (job.PinAfter is not null && !UpdatePin.TryWrite(job.PinPath, job.PinAfter))
            {
                logger.LogError("updated version installed, but its update ring could not be recorded");
                concluded = job.With(UpdateStates.Succeeded, UpdateFailureReasons.UpdateRecordFailed) with { CleanupPending = true };
            }
            else
            {
                concluded = job.With(UpdateStates.Succeeded, null) with { CleanupPending = true };
            }

            // The new build is running, so the backup of the old build is no longer needed.
            TryDelete(job.BackupPath);
            logger.LogInformation("update {Version} verified and kept", job.Candidate.Semver);
        }
        else if (hasBackup)
        {
            // Promoted but never proven, or replaced by some other executable:
            // verification died mid-flight, which the runner counts as a failure.
            if (job.PinBefore is not null && job.PinAfter is not null)
            {
                // The previous pin is restored only when both pins are known. A failed restore
                // does not change the outcome.
                UpdatePin.TryWrite(job.PinPath, job.PinBefore);
            }

            TryDelete(job.StagedPath);
            // A reason already on the job is kept, and VerificationFailed is only the fallback.
            concluded = job.With(UpdateStates.RolledBack, job.Reason ?? UpdateFailureReasons.VerificationFailed) with
            {
                CleanupPending = true
            };
            logger.LogWarning("update interrupted during verification; restoring the previous version");
        }
        else if (running)
        {
            // Even the backup is gone, but the job names the version that is
            // executing. The HMI should report the truth, not a lost event.
            concluded = job.With(UpdateStates.Succeeded, null) with { CleanupPending = true };
        }
        else
        {
            concluded = job.With(UpdateStates.Rejected, job.Reason ?? UpdateFailureReasons.InstallInterrupted) with
            {
                CleanupPending = true
            };
            logger.LogWarning("no update artifact left to inspect; nothing to restore");
        }

        await jobStore.WriteAsync(concluded, cancellationToken);
        return concluded;
    }

    private bool IsRunningTheCandidate(UpdateCandidate candidate)
    {
        // Semver is compared case-insensitively. A candidate without a build matches any running
        // build, so candidate 2.1.0 with no build matches release 2.1.0 build 57.
        return string.Equals(release.Semver, candidate.Semver, StringComparison.OrdinalIgnoreCase)
            && (candidate.Build is not { } build || release.Build == build);
    }

    /// <summary>Keeps a failed or completed update transactional on disk too.</summary>
    private void CleanUp(UpdateJob job)
    {
        TryDelete(job.StagedPath);
        TryDelete(job.BackupPath);
        TryDelete(job.ArtifactPath);

        // Partial downloads are not named by the job, so every .part file is swept.
        try
        {
            if (Directory.Exists(environment.UpdatesDirectory))
            {
                foreach (var partial in Directory.EnumerateFiles(environment.UpdatesDirectory, "*.download"))
                {
                    TryDelete(partial);
                }
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            logger.LogDebug(ex, "partial update artifacts are not cleaned yet");
        }

        TryDeleteHelper(job.HelperPath);
    }

    /// <summary>
    /// Removes the helper and its folder, unless this very process is running from it.
    /// </summary>
    private void TryDeleteHelper(string? helperPath)
    {
        if (string.IsNullOrWhiteSpace(helperPath))
        {
            return;
        }

        var currentExecutable = Environment.ProcessPath;
        // The helper is kept when this process runs from it, because a running executable cannot
        // be deleted. A later start removes it.
        if (currentExecutable is not null
            && string.Equals(
                UpdateInstanceGuard.Normalize(currentExecutable),
                UpdateInstanceGuard.Normalize(helperPath),
                StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        TryDelete(helperPath);
        var folder = Path.GetDirectoryName(helperPath);
        try
        {
            // The folder is removed only when it is empty, so anything else left in it survives.
            // Errors are ignored.
            if (folder is not null && Directory.Exists(folder) && !Directory.EnumerateFileSystemEntries(folder).Any())
            {
                Directory.Delete(folder);
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
        }
    }

    /// <summary>Drops every HMI version the runner no longer runs.</summary>
    private void PruneStaleHmiVersions()
    {
        var root = Path.Combine(environment.DataRoot, "Runtime");
        if (!Directory.Exists(root))
        {
            return;
        }

        // Example: Semver 2.1.0-beta+abc with Build 57 keeps the folders "2.1.0" and "2.1.0+57".
        // Every other folder under Runtime is deleted recursively.
        var semver = release.Semver.Split('-', '+')[0];
        string[] kept = [semver, $"{semver}+{release.Build}"];
        foreach (var directory in Directory.EnumerateDirectories(root))
        {
            var name = Path.GetFileName(directory);
            if (kept.Contains(name, StringComparer.OrdinalIgnoreCase))
            {
                continue;
            }

            try
            {
                Directory.Delete(directory, recursive: true);
                logger.LogInformation("removed stale HMI version {Version}", name);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // Still locked; it is retried on the next start.
            }
        }
    }

    /// <summary>
    /// Whether the process with the given id is still alive.
    /// </summary>
    private static bool DefaultIsProcessRunning(int processId)
    {
        // Non-positive ids never reach GetProcessById. An ArgumentException there means no such
        // process, and InvalidOperationException means it is already gone; both read as not
        // running.
        if (processId <= 0)
        {
            return false;
        }

        try
        {
            using var process = System.Diagnostics.Process.GetProcessById(processId);
            return !process.HasExited;
        }
        catch (Exception ex) when (ex is ArgumentException or InvalidOperationException)
        {
            return false;
        }
    }

    private void TryDelete(string? path)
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
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            logger.LogDebug(ex, "update file is still locked and will be removed later: {Path}", path);
        }
    }
}

/// <summary>
/// Runs update recovery at startup and keeps polling while an update helper
/// is still running, for a bounded time.
/// </summary>
public sealed class UpdateRecoveryService(
    UpdateRecovery recovery,
    UpdateService updateService,
    ILogger<UpdateRecoveryService> logger) : BackgroundService
{
    private static readonly TimeSpan PollInterval = TimeSpan.FromSeconds(2);

    /// <summary>
    /// Upper bound for waiting on a running helper.
    /// </summary>
    private static readonly TimeSpan MaximumWatch = TimeSpan.FromMinutes(10);

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // The deadline is fixed once. After ten minutes polling stops even if the helper is still
        // alive, and the next start finishes the job.
        var deadline = DateTimeOffset.UtcNow + MaximumWatch;
        while (!stoppingToken.IsCancellationRequested && DateTimeOffset.UtcNow < deadline)
        {
            try
            {
                var outcome = await recovery.RunOnceAsync(stoppingToken);
                // An outcome is handed to the service only when recovery concluded a job and has a
                // state to report.
                if (outcome.Acted && outcome.State is not null)
                {
                    updateService.RememberOutcome(outcome.State, outcome.Reason);
                }

                if (outcome.Done)
                {
                    break;
                }
            }
            catch (OperationCanceledException)
            {
                break;
            }
            catch (Exception ex)
            {
                logger.LogWarning(ex, "running helper was not reaped; it will be finished on the next start");
                break;
            }

            // There are two seconds between passes. Stopping cancels the wait and ends the loop.
            await Task.Delay(PollInterval, stoppingToken);
        }
    }
}

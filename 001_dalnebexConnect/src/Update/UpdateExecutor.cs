/*
 * Carries a pending update job through preflight, download, verification and placement next to the
 * running program. ExecuteAsync checks that the executable's folder is known and replaceable. It
 * then has UpdateDownloader stage the file in the environment's updates folder, checks the file's
 * SHA-256 and then its signature, and moves it to a versioned sibling of the executable. The job
 * store is written with the matching state before the download and verification stages and after a
 * successful move; the last write also records the artifact's final path. Each failure returns a
 * Failed result with its reason. A staged file that failed verification or could not be moved is
 * deleted.
 */
using Microsoft.Extensions.Logging;

namespace dalnebex.Connect.Update;

/// <summary>
/// Runs a deferred job: verifies the staged artifact, then places it beside the program.
///
/// The running executable is never replaced: the verified binary lands next to the
/// current one.
/// </summary>
public sealed class UpdateExecutor : IUpdateExecutor
{
    private readonly UpdateEnvironment environment;
    private readonly UpdateJobStore jobStore;
    /// <summary>
    /// Invoked once per ExecuteAsync call; that call disposes the client when it ends.
    /// </summary>
    private readonly Func<HttpClient> httpClientFactory;
    private readonly IAuthenticodeVerifier signatureVerifier;
    private readonly Microsoft.Extensions.Logging.ILogger<UpdateExecutor> logger;

    public UpdateExecutor(
        UpdateEnvironment environment,
        UpdateJobStore jobStore,
        Func<HttpClient> httpClientFactory,
        IAuthenticodeVerifier signatureVerifier,
        Microsoft.Extensions.Logging.ILogger<UpdateExecutor> logger)
    {
        this.environment = environment;
        this.jobStore = jobStore;
        this.httpClientFactory = httpClientFactory;
        this.signatureVerifier = signatureVerifier;
        this.logger = logger;
    }

    public async Task<UpdateApplyResult> ExecuteAsync(
        UpdateJob job,
        IProgress<UpdateDownloadProgress>? progress,
        CancellationToken cancellationToken)
    {
        // Preflight runs before any job-state write or network traffic, so a blocked attempt
        // leaves the store untouched.
        string? blocked = Preflight();
        if (blocked != null)
        {
            return Failed(blocked);
        }

        using HttpClient httpClient = httpClientFactory();
        // The executor's own logger is passed in, so download warnings are logged under the
        // UpdateExecutor category.
        var downloader = new UpdateDownloader(httpClient, logger);

        // Each stage writes a state derived from the same incoming job, not from the previously
        // written one.
        await jobStore.WriteAsync(job.With(UpdateStates.Downloading), cancellationToken);

        UpdateDownloadResult download = await downloader.DownloadAsync(
            job.Candidate, environment.UpdatesDirectory, progress, cancellationToken);

        if (!download.Succeeded)
        {
            // The fallback covers a failed result that carries no reason, for example one with
            // both Path and Reason null.
            return Failed(download.Reason ?? UpdateMessages.DownloadFailed);
        }

        await jobStore.WriteAsync(job.With(UpdateStates.Verifying), cancellationToken);

        // The property pattern binds only a non-null reason. The unverified file is then deleted
        // so it does not stay in the updates folder.
        if (await VerifyAsync(download.Path!, job.Candidate, cancellationToken) is { } integrityFailure)
        {
            TryDelete(download.Path!);
            return Failed(integrityFailure);
        }

        return await PlaceBesideProgramAsync(job, download.Path!, cancellationToken);
    }

    /// <summary>
    /// Eligibility re-check at the moment of the attempt, so no attempt runs ineligible;
    /// the job fails with the reason instead.
    /// </summary>
    private string? Preflight()
    {
        // ExeDirectory can be null even when ExePath is set, since it is derived from ExePath.
        // Both are needed before the folder probe can run.
        if (environment.ExePath == null || environment.ExeDirectory == null)
        {
            return UpdateMessages.ExecutableUnknown;
        }

        // Fresh probe, not a cached answer: the folder's permissions may have changed.
        environment.InvalidateWriteProbe();
        if (!environment.IsExeDirectoryReplaceable())
        {
            return UpdateMessages.FoldersNotWritable;
        }

        return null;
    }

    /// <summary>
    /// Hash first, signature second. Returns the failure reason, or null when both checks pass.
    /// </summary>
    private async Task<string?> VerifyAsync(string path, UpdateCandidate candidate, CancellationToken cancellationToken)
    {
        string digest = await ArtifactHash.ComputeSha256Async(path, cancellationToken);
        // The comparison ignores case, so a hex digest written in upper case matches the same
        // digest in lower case.
        if (!string.Equals(digest, candidate.Sha256, StringComparison.OrdinalIgnoreCase))
        {
            logger.LogWarning(
                "Downloaded artifact failed its integrity check (actual {Actual}, expected {Expected})",
                digest, candidate.Sha256);
            return UpdateMessages.IntegrityCheckFailed;
        }

        // The signature is checked only after the hash matches. On failure the verdict's own
        // Reason becomes the failure message.
        SignatureVerdict signature = signatureVerifier.Verify(path);
        if (!signature.IsTrusted)
        {
            logger.LogWarning(
                "Downloaded artifact failed its signature check: {Reason} ({Detail})",
                signature.Reason, signature.Detail);
            return signature.Reason;
        }

        return null;
    }

    /// <summary>
    /// Where the verified binary lands beside the program: a distinctly named sibling,
    /// never an in-place swap onto the running executable. The sibling name comes from
    /// the candidate's semantic version.
    /// </summary>
    internal string DownloadTargetFor(UpdateJob job)
    {
        // The target is built from job.ExePath, not from the environment. For example,
        // "C:\Apps\connect.exe" with Semver "2.1.0" gives "C:\Apps\connect_update-2.1.0.exe".
        string directory = Path.GetDirectoryName(job.ExePath)!;
        string stem = Path.GetFileNameWithoutExtension(job.ExePath);
        string extension = Path.GetExtension(job.ExePath);
        return Path.Combine(directory, $"{stem}_update-{job.Candidate.Semver}{extension}");
    }

    private async Task<UpdateApplyResult> PlaceBesideProgramAsync(UpdateJob job, string artifactPath, CancellationToken cancellationToken)
    {
        string finalPath = DownloadTargetFor(job);

        try
        {
            // A sibling left by an earlier attempt at the same version is removed first, because
            // File.Move throws when the destination exists.
            if (File.Exists(finalPath))
            {
                File.Delete(finalPath);
            }

            File.Move(artifactPath, finalPath);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            logger.LogWarning(ex, "Could not place the update at {Path}", finalPath);
            // The staged copy is discarded when it cannot be moved, so a failed placement leaves
            // no artifact behind in the updates folder.
            TryDelete(artifactPath);
            return Failed(UpdateMessages.FoldersNotWritable);
        }

        // The Downloaded state is written only after the move succeeds. Its ArtifactPath points at
        // the placed sibling, not at the staging copy.
        await jobStore.WriteAsync(job.With(UpdateStates.Downloaded) with { ArtifactPath = finalPath }, cancellationToken);
        logger.LogInformation(
            "Version {Version} build {Build} was placed at {Path}; the change begins when the program is started again",
            job.Candidate.Semver, job.Candidate.Build, finalPath);

        // Success carries no reason and reports the Downloaded state, matching what was just
        // written to the job store.
        return new UpdateApplyResult(true, null, UpdateStates.Downloaded);
    }

    /// <summary>
    /// Every failure path returns through this helper, so failed results always report the Failed
    /// state alongside their reason.
    /// </summary>
    private static UpdateApplyResult Failed(string reason)
        => new(false, reason, UpdateStates.Failed);

    private void TryDelete(string? path)
    {
        // Blank paths are skipped. Delete errors of these two types are only logged, so cleanup
        // never changes the result being returned.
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
            logger.LogDebug(ex, "Could not delete {Path}", path);
        }
    }
}

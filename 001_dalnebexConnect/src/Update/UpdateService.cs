using System.Collections.Concurrent;
using System.Diagnostics;
using Microsoft.Extensions.Logging;
using dalnebex.Connect.Core;

namespace dalnebex.Connect.Update;

/// <summary>
/// Case-exact state vocabulary shared by the API <c>state</c> field, health <c>operation.state</c> and
/// the update log.
/// </summary>
public static partial class UpdateStates
{
    /// <summary>
    /// These strings go out verbatim through the API, health and the log. Changing one changes that
    /// contract.
    /// </summary>
    public const string Idle = "idle";
    public const string Checking = "checking";
    public const string Available = "available";
    public const string Downloading = "downloading";
    public const string Verifying = "verifying";
    public const string Downloaded = "downloaded";
    public const string Staging = "staging";
    public const string Restarting = "restarting";
    public const string VerifyingHealth = "verifying-health";
    public const string Succeeded = "succeeded";
    public const string Failed = "failed";
    public const string RolledBack = "rolled-back";

    /// <summary>True for states with no next step.</summary>
    public static bool IsTerminal(string state) =>
        state == caa.fqz.Uf() || state == caa.fqz.UG() || state == caa.fqz.Rn() || state == caa.fqz.Ug();
}

/// <summary>
/// Checks, downloads, verifies and stages connect updates.
/// </summary>
public sealed class UpdateService
{
    private readonly UpdateEnvironment environment;
    private readonly Func<ManifestClient> manifestClientFactory;
    private readonly UpdateJobStore jobStore;
    private readonly ConfigStore configStore;
    private readonly ConnectListener listener;
    private readonly IUpdateExecutor executor;
    private readonly Microsoft.Extensions.Logging.ILogger<UpdateService> logger;

    /// <summary>At most one apply or staging operation at a time.</summary>
    private readonly SemaphoreSlim singleFlight = new(1, 1);

    /// <summary>Progress of the running download, for <see cref="GetStatusAsync"/>.</summary>
    private volatile Progress? progress;

    /// <summary>The most recent finished operation, kept until the next one starts.</summary>
    private volatile Outcome lastOutcome;

    public UpdateService(UpdateEnvironment environment,
                         Func<ManifestClient> manifestClientFactory,
                         UpdateJobStore jobStore,
                         ConfigStore configStore,
                         ConnectListener listener,
                         IUpdateExecutor executor,
                         ReleaseIdentity release,
                         Microsoft.Extensions.Logging.ILogger<UpdateService> logger)
    {
        this.environment = environment;
        this.manifestClientFactory = manifestClientFactory;
        this.jobStore = jobStore;
        this.configStore = configStore;
        this.listener = listener;
        this.executor = executor;
        this.logger = logger;
        Release = release;
    }

    /// <summary>The release this host runs.</summary>
    public ReleaseIdentity Release { get; }

    /// <summary>The environment this service acts on.</summary>
    public UpdateEnvironment Environment => environment;

    /// <summary>
    /// Whether updates can be applied here, and why not if they cannot. Evaluated every time, never
    /// remembered: support depends on the configuration and on where the executable sits.
    /// </summary>
    public UpdateSupport EvaluateSupport()
    {
        // The first failing check supplies the reason. The writability check runs last, after
        // every cheaper condition.
        if (!configStore.Config.Update.Enabled)
        {
            return new UpdateSupport(false, caa.fqz.UD());
        }

        if (!environment.PlatformSupported)
        {
            return new UpdateSupport(false, caa.fqz.UD());
        }

        if (environment.BinaryEmbeddedProject)
        {
            return new UpdateSupport(false, caa.fqz.UD());
        }

        if (environment.ExePath is null || environment.ExeDirectory is null)
        {
            return new UpdateSupport(false, caa.fqz.UD());
        }

        if (!environment.IsExeDirectoryReplaceable())
        {
            return new UpdateSupport(false, caa.fqz.Ud());
        }

        return new UpdateSupport(true, null);
    }

    /// <summary>The channel this host checks: the configured one, or the channel it was built for.</summary>
    public string SelectedChannel()
    {
        var configured = configStore.Config.Update.Channel;
        // A blank or whitespace-only setting counts as unset and falls back to the build's
        // channel.
        return string.IsNullOrWhiteSpace(configured) ? Release.Channel : UpdateChannels.Normalize(configured);
    }

    /// <summary>
    /// The state <c>connect_get_update</c> answers with, all channels at once. Read-only: it
    /// reads the job file and fetches manifests, it never writes anything and never downloads.
    /// </summary>
    public async Task<UpdateStatus> GetStatusAsync(CancellationToken cancellationToken)
    {
        var support = EvaluateSupport();
        var job = await jobStore.ReadAsync(cancellationToken);
        var outcome = lastOutcome;

        // Precedence: the job file, then the remembered outcome, then the default.
        var state = job?.State ?? outcome?.State ?? caa.fqz.amL();
        // When a job exists its reason is used even if null. The remembered outcome's reason is
        // never mixed in.
        var reason = job is not null ? job.Reason : outcome?.Reason;

        // Channel fetches failing one at a time: an unreachable channel is simply absent, the other
        // two still answer, so the caller sees exactly which channels it could reach.
        var offers = new Dictionary<string, UpdateChannelOffer>(StringComparer.Ordinal);
        if (support.Supported)
        {
            // Task.WhenAll keeps input order, so results[i] belongs to UpdateChannels.All[i].
            var results = await Task.WhenAll(UpdateChannels.All.Select(channel => BuildOfferAsync(channel, cancellationToken)));
            for (var i = 0; i < results.Length; i++)
            {
                if (results[i] is { } offer)
                {
                    offers[UpdateChannels.All[i]] = offer;
                }
            }

            // A job that is still running keeps its own state.
            var packageIsNewer = job is not null && !job.IsTerminal;
            // A downloaded package keeps its state while its file is present and still matches the current offer.
            var restorable = job is not null && job.State == caa.fqz.Uf() && job.ArtifactPath is { } artifact && File.Exists(artifact)
                             && offers.TryGetValue(job.Candidate.Channel, out var offered) && offered.Candidate.MatchesOffer(job.Candidate);
            // The state is overridden only when no job is running, no downloaded package is
            // restorable, and some reachable channel offers a newer build.
            if (!packageIsNewer && !restorable && offers.Values.Any(offer => offer.IsNewer)) {
                state = caa.fqz.bmO();
            }
        }

        return new UpdateStatus(support.Supported, support.Reason, Release, SelectedChannel(), offers, state, reason, false, environment.PinPath)
        {
            Progress = progress is { } p ? new UpdateDownloadProgress(p.Received, p.Total) : null,
            DownloadedPath = state == caa.fqz.Uf() ? job?.ArtifactPath : null,
        };
    }

    /// <summary>Records the outcome of a finished background run so the next status call reports it.</summary>
    public void RememberOutcome(string state, string reason)
    {
        lastOutcome = new Outcome(state, reason);
        progress = null;
    }

    /// <summary>
    /// One channel's offer: fetch the manifest, reject it when unsigned or malformed, read its size.
    /// Returns null when that channel is not reachable right now.
    /// </summary>
    private async Task<UpdateChannelOffer?> BuildOfferAsync(string channel, CancellationToken cancellationToken)
    {
        var manifestClient = manifestClientFactory();
        var result = await manifestClient.FetchAsync(channel, cancellationToken);
        if (result.Status != ManifestStatus.Ok || result.Manifest is null)
        {
            return null;
        }

        if (result.Manifest.Unsigned)
        {
            // A manifest without its signature is treated exactly like a channel that is empty or
            // unreachable for now, never as "nothing to offer": nothing downgrades to it.
            logger.LogInformation(caa.fqz.bmn(), channel, result.Manifest.Semver);
            return null;
        }

        var candidate = UpdateCandidate.FromManifest(channel, result.Manifest);
        if (!candidate.IsWellFormed())
        {
            return null;
        }

        var comparison = Compare(candidate);
        // The size is requested only for signed, well-formed manifests.
        var bytes = await manifestClient.GetDownloadSizeAsync(candidate.Url, cancellationToken);
        return new UpdateChannelOffer(candidate, result.Manifest.BuildDate, bytes, comparison.IsNewer, comparison.IsDowngrade, comparison.IsCurrent, comparison.IsChannelSwitch);
    }

    internal Comparison Compare(UpdateCandidate candidate)
    {
        // Channels compare ordinally, so names differing only in case count as a switch.
        var isChannelSwitch = !string.Equals(candidate.Channel, Release.Channel, StringComparison.Ordinal);

        // A semver that does not parse makes the comparison undefined: nothing is reported as newer,
        // current or a downgrade.
        if (!SemanticVersion.TryParse(candidate.Semver, out var semver))
        {
            return new Comparison(false, false, false, isChannelSwitch);
        }

        var versionComparison = semver.CompareTo(Release.Version);

        // A candidate without a build is read as the installed build, so at the same version it counts as current.
        var isCurrent = versionComparison == 0 && !isChannelSwitch
            && (candidate.Build is null || candidate.Build == Release.Build);
        var isDowngrade = versionComparison < 0 || (versionComparison == 0 && candidate.Build is { } olderBuild && olderBuild < Release.Build);
        var isNewer = !isChannelSwitch && (versionComparison > 0 || (versionComparison == 0 && candidate.Build is { } newerBuild && newerBuild > Release.Build));

        return new Comparison(isNewer, isDowngrade, isCurrent, isChannelSwitch);
    }

    /// <summary>
    /// Fetches the manifest again, confirms the candidate is still what it describes, then starts the
    /// download in the background and reports accepted.
    /// </summary>
    public async Task<UpdateApplyResult> ApplyAsync(UpdateCandidate confirmed, CancellationToken cancellationToken)
    {
        var support = EvaluateSupport();
        if (!support.Supported)
        {
            return new UpdateApplyResult(false, support.Reason, caa.fqz.amL());
        }

        if (!confirmed.IsWellFormed())
        {
            return new UpdateApplyResult(false, caa.fqz.UH(), caa.fqz.amL());
        }

        // Claim the single-flight slot without waiting: a second apply is refused, not queued behind the
        // first, so a caller that retried cannot end up running two downloads.
        if (!await singleFlight.WaitAsync(0, cancellationToken))
        {
            return new UpdateApplyResult(false, caa.fqz.Ui(), caa.fqz.amL());
        }

        var handedOver = false;
        try
        {
            var existing = await jobStore.ReadAsync(cancellationToken);
            // A non-terminal job on disk is refused as busy even when this process holds no slot,
            // so it cannot be overwritten mid-flight.
            if (existing is not null && !existing.IsTerminal)
            {
                return new UpdateApplyResult(false, caa.fqz.Ui(), existing.State);
            }

            // The manifest is fetched again and compared with what the caller confirmed, so an accepted
            // apply always describes the exact build that will be downloaded and installed.
            var manifestClient = manifestClientFactory();
            var current = await manifestClient.FetchAsync(confirmed.Channel, cancellationToken);
            if (current.Status != ManifestStatus.Ok || current.Manifest is null || current.Manifest.Unsigned)
            {
                return new UpdateApplyResult(false, current.ToReason() ?? caa.fqz.UH(), caa.fqz.amL());
            }

            var freshCandidate = UpdateCandidate.FromManifest(confirmed.Channel, current.Manifest);
            if (!freshCandidate.MatchesOffer(confirmed))
            {
                // Nothing was offered against this exact build: the manifest has been republished since.
                logger.LogInformation(caa.fqz.bmN(), confirmed.Channel, freshCandidate.Semver, confirmed.Semver);
                return new UpdateApplyResult(false, caa.fqz.UH(), caa.fqz.amL());
            }

            var comparison = Compare(freshCandidate);
            // A channel switch is accepted whatever its version, including a lower one.
            if (!comparison.IsChannelSwitch && !comparison.IsNewer)
            {
                // An equal or lower same-channel build is refused here.
                return new UpdateApplyResult(false, caa.fqz.UH(), caa.fqz.amL());
            }

            var job = CreateJob(freshCandidate);
            // The job is on disk before the background run starts, so status calls and recovery
            // see it from the first moment.
            await jobStore.WriteAsync(job, cancellationToken);
            // Clearing the old outcome stops status from reporting the previous run while this one
            // is in progress.
            lastOutcome = null;
            progress = new Progress(0, null);
            handedOver = true;

            // Not awaited: the request returns accepted at once. RunOperationAsync catches its own
            // exceptions and releases the slot.
            _ = RunOperationAsync(job);
            return new UpdateApplyResult(true, null, caa.fqz.Ue());
        }
        finally
        {
            // On handover the background operation owns the slot and releases it when it finishes.
            if (!handedOver)
            {
                singleFlight.Release();
            }
        }
    }

    private async Task RunOperationAsync(UpdateJob job)
    {
        try
        {
            var reporter = new Progress<UpdateDownloadProgress>(report =>
            {
                progress = new Progress(report.ReceivedBytes, report.TotalBytes);
            });

            // CancellationToken.None lets the download outlive the request that started it.
            var result = await executor.ExecuteAsync(job, reporter, CancellationToken.None);
            // An accepted result means the executor already wrote the job's next state itself.
            if (!result.Accepted)
            {
                // The executor could not even hand over: the job record is terminal so the next attempt
                // is not refused as busy.
                await jobStore.WriteAsync(job.With(result.State, result.Reason), CancellationToken.None);
            }
            RememberOutcome(result.State, result.Reason);
        }
        catch (Exception ex)
        {
            logger.LogError(ex, caa.fqz.bmo());
            try
            {
                await jobStore.WriteAsync(job.With(caa.fqz.Rn(), caa.fqz.UJ()), CancellationToken.None);
            }
            catch (Exception writeException) when (writeException is IOException or UnauthorizedAccessException)
            {
                logger.LogError(writeException, caa.fqz.bmP());
            }
            RememberOutcome(caa.fqz.Rn(), caa.fqz.UJ());
        }
        finally
        {
            // This releases the slot that ApplyAsync handed over. It is the only release on that
            // path.
            singleFlight.Release();
        }
    }

    /// <summary>The accepted job: everything needed to download, restore on failure and restart.</summary>
    private UpdateJob CreateJob(UpdateCandidate candidate)
    {
        // When no pin exists yet, PinAfter stays null as well, and recovery then leaves pins
        // alone.
        var previousPin = UpdatePin.ReadRaw(environment.PinPath);
        return new UpdateJob(
            Id: Guid.NewGuid().ToString(caa.fqz.UE()),
            State: caa.fqz.Ue(),
            Reason: null,
            Candidate: candidate,
            ExePath: environment.ExePath!,
            // Args[0] is the executable path; the arguments alone are recorded.
            Arguments: System.Environment.GetCommandLineArgs().Skip(1).ToArray(),
            WorkingDirectory: Directory.GetCurrentDirectory(),
            ParentProcessId: System.Environment.ProcessId,
            PinPath: environment.PinPath,
            PinBefore: previousPin,
            PinAfter: previousPin is null ? null : UpdatePin.Project(previousPin, candidate),
            HealthUrl: HealthUrl(),
            CreatedAtUtc: DateTimeOffset.UtcNow,
            UpdatedAtUtc: DateTimeOffset.UtcNow)
        {
            ParentStartedAtUtc = ProcessStartTime(),
            PreviousSemver = Release.Semver,
            PreviousBuild = Release.Build,
        };
    }

    /// <summary>
    /// When this process started, so the helper can wait for exactly this instance and no reused pid.
    /// Null when the platform will not say.
    /// </summary>
    private static DateTimeOffset? ProcessStartTime()
    {
        try
        {
            using var process = Process.GetCurrentProcess();
            // StartTime is local time. It is converted to UTC before the zero offset is attached.
            return new DateTimeOffset(process.StartTime.ToUniversalTime(), TimeSpan.Zero);
        }
        catch (Exception ex) when (ex is InvalidOperationException or System.ComponentModel.Win32Exception or NotSupportedException)
        {
            return null;
        }
    }

    private string HealthUrl() => $"{caa.fqz.UF()}{listener.Port}{caa.fqz.Su()}";

    /// <summary>Progress of the running download. <see cref="Progress.Total"/> is null while the size is unknown.</summary>
    private sealed record Progress(long Received, long? Total);

    /// <summary>The most recent finished operation, kept until the next one starts so a caller that polls late still sees it.</summary>
    private sealed record Outcome(string State, string Reason);

    /// <summary>
    /// How a candidate relates to the release that is running.
    /// </summary>
    internal readonly record struct Comparison(bool IsNewer, bool IsDowngrade, bool IsCurrent, bool IsChannelSwitch);
}

/*
 * Contracts for applying updates. A restart coordinator starts a process or schedules a delayed
 * detached restart, and an executor runs an update job while reporting download progress. The file
 * also holds the manifest status values and the name of the download HTTP client.
 */
using System.Diagnostics;

namespace dalnebex.Connect.Update;

public interface IRestartCoordinator
{
    bool IsSupported { get; }
    Process Start(RestartRequest request);
    bool ScheduleDetachedRestart(RestartRequest request, TimeSpan delay);
}

public interface IUpdateExecutor
{
    Task<UpdateApplyResult> ExecuteAsync(UpdateJob job, IProgress<UpdateDownloadProgress> progress, CancellationToken cancellationToken);
}

public enum ManifestStatus
{
    Ok,
    NotFound,
    Invalid,
    Unreachable,
}

public static class UpdateHttpClients
{
    public const string Download = "connect-update-download";
}

using System.Collections.Generic;

namespace dalnebex.Connect.Update;

/// <summary>
/// Snapshot of the current update state (channels, job, download …).
/// </summary>
public sealed record UpdateStatus(
    bool UpdateSupported,
    string Reason,
    ReleaseIdentity Current,
    string SelectedChannel,
    IReadOnlyDictionary<string, UpdateChannelOffer> Channels,
    string State,
    string JobReason,
    bool PinWillChange,
    string PinPath)
{
    /// <summary>
    /// Download progress, if any.
    /// </summary>
    public UpdateDownloadProgress? Progress { get; init; }

    /// <summary>
    /// Path of the downloaded update, if any.
    /// </summary>
    public string? DownloadedPath { get; init; }
}

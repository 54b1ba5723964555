namespace dalnebex.Connect.Update;

/// <summary>
/// Whether this machine can take an offered update.
/// </summary>
/// <param name="Supported">
/// <c>false</c> when the update cannot be installed on this machine.
/// </param>
/// <param name="Reason">
/// Shown beside a blocked build.
/// </param>
public sealed record UpdateSupport(bool Supported, string Reason);

/// <summary>
/// One channel's offer, with the machine's decision about it.
/// </summary>
/// <param name="Candidate">
/// The offered build, as the download verifies it.
/// </param>
/// <param name="BuildDate">
/// The build's date, as published in the manifest.
/// </param>
/// <param name="SizeBytes">
/// The download size, when the manifest names it.
/// </param>
/// <param name="IsNewer">
/// The channel publishes a later build: the normal offer.
/// </param>
/// <param name="IsDowngrade">
/// The channel publishes an earlier build: offered, but named as one.
/// </param>
/// <param name="IsCurrent">This exact build is already running.</param>
/// <param name="IsChannelSwitch">
/// Crossing to another release channel.
/// </param>
public sealed record UpdateChannelOffer(
    UpdateCandidate Candidate,
    string BuildDate,
    long? SizeBytes,
    bool IsNewer,
    bool IsDowngrade,
    bool IsCurrent,
    bool IsChannelSwitch);

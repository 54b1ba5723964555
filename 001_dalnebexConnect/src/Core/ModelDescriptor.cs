namespace dalnebex.Connect.Core;

/// <summary>
/// Listing entry for an on-demand provider model: the model file name, the URL it is
/// downloaded from and an optional revision.
/// </summary>
public sealed record ModelDescriptor(
    /// <summary>Model FILE name including extension, e.g. "S71200.mpi".</summary>
    string Name,
    /// <summary>Where the provider downloads it from.</summary>
    string Url,
    /// <summary>
    /// Optional revision; empty when the backing store has no revision
    /// (see <see cref="ModelRevisionStore"/>).
    /// </summary>
    string Revision);

namespace dalnebex.Connect.Core;

/// <summary>
/// Raised when the data root cannot hold a model file (disk full / read-only filesystem
/// / no write permission). Distinct from a plain <see cref="InvalidOperationException"/>
/// so callers can catch it separately and report a storage-specific error.
/// </summary>
public sealed class ModelStorageUnavailableException : InvalidOperationException
{
    /// <summary>
    /// The inner exception, when given, carries the underlying I/O failure.
    /// </summary>
    public ModelStorageUnavailableException(string message, Exception? inner = null)
        : base(message, inner) { }
}

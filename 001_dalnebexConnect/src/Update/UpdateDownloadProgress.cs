namespace dalnebex.Connect.Update;

/// <summary>Bytes received so far and the expected total.</summary>
public readonly record struct UpdateDownloadProgress(long ReceivedBytes, long? TotalBytes)
{
    /// <summary>
    /// Null when the total is unknown or zero; clamped so overshooting Content-Length still reports
    /// 1.
    /// </summary>
    public double? Fraction => TotalBytes is > 0
        ? Math.Clamp(ReceivedBytes / (double)TotalBytes.Value, 0, 1)
        : null;
}

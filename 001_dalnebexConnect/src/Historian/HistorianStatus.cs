namespace dalnebex.Connect.Historian;

/// <summary>
/// Thread-safe owner of the rebuildable historian state, updated through
/// small synchronous transitions.
/// </summary>
public sealed class HistorianStatus
{
    private readonly object _sync = new();
    /// <summary>
    /// Kept outside the snapshot so IncrementDropped stays lock-free. Snapshots only show the count
    /// after RefreshDroppedCount.
    /// </summary>
    private long _droppedPoints;
    private HistorianStatusSnapshot _snapshot = new(
        Enabled: false,
        Connected: false,
        Bucket: null,
        LastWriteUtc: null,
        DroppedPoints: 0,
        AuthError: false,
        DisabledReason: "Historian writes are disabled.");

    /// <summary>
    /// Captures a coherent point-in-time status view.
    /// </summary>
    public HistorianStatusSnapshot GetSnapshot()
    {
        lock (_sync)
        {
            // The snapshot is an immutable record replaced whole under the lock, so callers get
            // one consistent set of fields.
            return _snapshot;
        }
    }

    /// <summary>
    /// Marks writes enabled and associates the resolved bucket.
    /// </summary>
    public void SetEnabled(string bucket)
    {
        lock (_sync)
        {
            _snapshot = _snapshot with
            {
                Enabled = true,
                Bucket = bucket,
                DisabledReason = null
            };
        }
    }

    /// <summary>
    /// Marks the subsystem disabled and clears transient network observations.
    /// </summary>
    public void SetDisabled(string reason)
    {
        lock (_sync)
        {
            // LastWriteUtc and DroppedPoints survive disabling. Only the bucket and network
            // observations are reset.
            _snapshot = _snapshot with
            {
                Enabled = false,
                Connected = false,
                AuthError = false,
                Bucket = null,
                DisabledReason = reason
            };
        }
    }

    /// <summary>
    /// Records an observed reachable InfluxDB backend and clears any prior auth error.
    /// </summary>
    public void SetConnected()
    {
        lock (_sync)
        {
            _snapshot = _snapshot with { Connected = true, AuthError = false, DisabledReason = null };
        }
    }

    /// <summary>
    /// Records one successful write as proof of backend liveness and auth validity.
    /// </summary>
    public void RecordWrite(DateTimeOffset timestamp)
    {
        lock (_sync)
        {
            _snapshot = _snapshot with
            {
                Connected = true,
                AuthError = false,
                LastWriteUtc = timestamp,
                DisabledReason = null
            };
        }
    }

    /// <summary>
    /// Classifies an indicator or write failure. Only an explicit HTTP 401/403 sets
    /// the distinct auth flag; every other failure remains degraded.
    /// </summary>
    public void RecordError(Exception exception)
    {
        // Any other exception type or status code is reported as unreachable, not as an auth
        // error.
        var authError = exception is InfluxHttpException
        {
            StatusCode: System.Net.HttpStatusCode.Unauthorized or System.Net.HttpStatusCode.Forbidden
        };

        lock (_sync)
        {
            // Enabled and Bucket stay as they were, so a failed write leaves the subsystem enabled
            // but marked degraded.
            _snapshot = _snapshot with
            {
                Connected = false,
                AuthError = authError,
                DisabledReason = authError
                    ? "InfluxDB rejected the configured token."
                    : "InfluxDB is unreachable."
            };
        }
    }

    /// <summary>
    /// Counts one dropped point.
    /// </summary>
    public void IncrementDropped() => Interlocked.Increment(ref _droppedPoints);

    /// <summary>
    /// Publishes the atomic drop counter into the next snapshot.
    /// </summary>
    public void RefreshDroppedCount()
    {
        lock (_sync)
        {
            // Until this runs, DroppedPoints in snapshots lags the counter. For example, three
            // drops since the last refresh are not yet visible.
            _snapshot = _snapshot with { DroppedPoints = Interlocked.Read(ref _droppedPoints) };
        }
    }
}

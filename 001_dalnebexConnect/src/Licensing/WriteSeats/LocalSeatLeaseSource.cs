/*
 * Hands out write seats that each last a limited time and are keyed by a holder string, capped by
 * a ceiling that Refresh derives from the stored licence claims whenever the licence service
 * reports a change. Every operation runs under one lock and first prunes leases past their
 * deadline. Heartbeat, release and transfer also compare the caller's lease generation with the
 * stored one, so a lease that expired and was reissued, or was transferred, no longer works for
 * its old owner.
 */
namespace dalnebex.Connect.Licensing.WriteSeats;

/// <summary>
/// The write-seat pool of a locally licensed gateway: as many concurrent write sessions as the licence's
/// <c>max_drives</c> claim allows. Without that claim seats are not enforced (writes stay behind the licence gate).
/// </summary>
public sealed class LocalSeatLeaseSource : ISeatLeaseSource, IDisposable
{
    /// <summary>
    /// Each acquire, renewal or heartbeat moves the deadline this far past now; a holder silent for
    /// 60 seconds loses its seat at the next prune.
    /// </summary>
    public static readonly TimeSpan LeaseTime = TimeSpan.FromSeconds(60);

    private readonly LicenseStore store;
    private readonly LicenseService license;
    private readonly TimeProvider time;
    private readonly object gate = new();
    private readonly Dictionary<string, SeatLease> holders = new(StringComparer.Ordinal);
    private long generation;
    private int max;
    private bool enforced;
    private string product = string.Empty;

    public LocalSeatLeaseSource(LicenseStore store, LicenseService license, TimeProvider? timeProvider = null)
    {
        this.store = store;
        this.license = license;
        time = timeProvider ?? TimeProvider.System;
        // Runs before the handler is attached, so the initial state is set without raising
        // Changed.
        Refresh();
        license.StateChanged += OnLicenseChanged;
    }

    /// <summary>Raised when the seat ceiling or enforcement changes.</summary>
    public event Action? Changed;

    public bool Enforced
    {
        get { lock (gate) return enforced; }
    }

    private void OnLicenseChanged()
    {
        // Changed fires outside the lock, and only when ceiling, enforcement or product actually
        // changed.
        if (Refresh()) Changed?.Invoke();
    }

    private bool Refresh()
    {
        var claims = store.Snapshot.Claims;
        // A null limit, because the gateway is not allowed or the claim is absent, turns
        // enforcement off and leaves max at 0; a negative claim is clamped to 0.
        var limit = license.GatewayAllowed ? claims?.MaxWriteSessions : null;
        lock (gate)
        {
            var nextEnforced = limit is not null;
            var nextMax = Math.Max(0, limit ?? 0);
            var nextProduct = claims?.ProductRaw ?? claims?.Product.ToString() ?? string.Empty;
            var changed = nextEnforced != enforced || nextMax != max || nextProduct != product;
            enforced = nextEnforced;
            max = nextMax;
            product = nextProduct;
            return changed;
        }
    }

    public ValueTask<SeatAcquireResult> AcquireAsync(string holderKey, CancellationToken cancellationToken = default)
    {
        lock (gate)
        {
            var now = time.GetUtcNow();
            Prune(now);
            if (holders.TryGetValue(holderKey, out var existing))
            {
                // Renewal keeps generation and AcquiredAt and only moves the deadline, so a repeat
                // acquire by one key never takes a second seat.
                var renewed = existing with { Deadline = now + LeaseTime };
                holders[holderKey] = renewed;
                return ValueTask.FromResult(new SeatAcquireResult(true, renewed, Snapshot()));
            }
            // Counted after pruning, so expired leases free their seats first; with max 3 and
            // three live holders a fourth key is refused.
            if (holders.Count >= max)
                return ValueTask.FromResult(new SeatAcquireResult(false, null, Snapshot()));
            var lease = new SeatLease(holderKey, ++generation, now, now + LeaseTime, product);
            holders[holderKey] = lease;
            return ValueTask.FromResult(new SeatAcquireResult(true, lease, Snapshot()));
        }
    }

    public ValueTask<bool> HeartbeatAsync(SeatLease lease, CancellationToken cancellationToken = default)
    {
        lock (gate)
        {
            var now = time.GetUtcNow();
            Prune(now);
            // Key A gets generation 1, lets it lapse, acquires again as generation 2; a heartbeat
            // still carrying generation 1 returns false here.
            if (!holders.TryGetValue(lease.HolderKey, out var current) || current.Generation != lease.Generation)
                return ValueTask.FromResult(false);
            holders[lease.HolderKey] = current with { Deadline = now + LeaseTime };
            return ValueTask.FromResult(true);
        }
    }

    public ValueTask ReleaseAsync(SeatLease lease, CancellationToken cancellationToken = default)
    {
        lock (gate)
        {
            if (holders.TryGetValue(lease.HolderKey, out var current) && current.Generation == lease.Generation)
                holders.Remove(lease.HolderKey);
        }
        return ValueTask.CompletedTask;
    }

    public ValueTask<SeatTransferResult> TransferAsync(SeatLease from, string toHolderKey, CancellationToken cancellationToken = default)
    {
        lock (gate)
        {
            var now = time.GetUtcNow();
            Prune(now);
            if (!holders.TryGetValue(from.HolderKey, out var current) || current.Generation != from.Generation)
                return ValueTask.FromResult(new SeatTransferResult(false, null, Snapshot()));
            // The source seat is removed and the target gets a new generation and AcquiredAt,
            // leaving the source lease stale; an existing entry for the target key is replaced.
            holders.Remove(from.HolderKey);
            var lease = new SeatLease(toHolderKey, ++generation, now, now + LeaseTime, product);
            holders[toHolderKey] = lease;
            return ValueTask.FromResult(new SeatTransferResult(true, lease, Snapshot()));
        }
    }

    public SeatPoolInfo Info()
    {
        lock (gate)
        {
            Prune(time.GetUtcNow());
            return new SeatPoolInfo(max, holders.Count, Snapshot(), product);
        }
    }

    private void Prune(DateTimeOffset now)
    {
        // Keys are copied with ToArray first because removing from the dictionary while
        // enumerating its values would throw.
        foreach (var expired in holders.Values.Where(lease => lease.Deadline <= now).Select(lease => lease.HolderKey).ToArray())
            holders.Remove(expired);
    }

    /// <summary>
    /// Oldest holders come first; the second field is the holder key up to its first colon, or the
    /// whole key when it has none.
    /// </summary>
    private IReadOnlyList<SeatHolderInfo> Snapshot() => holders.Values
        .OrderBy(lease => lease.AcquiredAt)
        .Select(lease => new SeatHolderInfo(lease.HolderKey, lease.HolderKey.Split(':', 2)[0], lease.AcquiredAt))
        .ToArray();

    public void Dispose() => license.StateChanged -= OnLicenseChanged;
}

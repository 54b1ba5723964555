/*
 * Keeps the local view of write-seat leases taken from an ISeatLeaseSource, keyed by holder id,
 * and decides who may write. Every public mutation and the one-second timer run under a single
 * lock; TryEnsure, TakeoverAsync and Release acquire, transfer or give back leases through the
 * source, and Maintain renews, prunes and reconciles them with the source's pool. A placeholder
 * host lease fills the pool while host demand is set and no one else holds a seat, and it is
 * transferred to the first real caller. HasActiveSeat reads volatile fields without the lock, so
 * every change to holders ends in Publish, which refreshes the deadline those readers see.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using dalnebex.Connect.Licensing.WriteSeats;
using dalnebex.Connect.LicenseServer.Client;

namespace dalnebex.Connect.Core
{
    public sealed class WriteSeatRegistry : IDisposable
    {
        /// <summary>
        /// A holder that gained its seat by takeover cannot itself be displaced by another takeover
        /// until this much time has passed.
        /// </summary>
        internal static readonly TimeSpan TakeoverHold = TimeSpan.FromSeconds(60);
        /// <summary>
        /// Key of the placeholder lease taken while host demand is set and no other holder is
        /// present.
        /// </summary>
        private const string Host = "host:local";
        private readonly ISeatLeaseSource _source;
        private readonly TimeProvider _time;
        private readonly ITimer _timer;
        private readonly object _gate = new();
        /// <summary>
        /// Holders by exact, case-sensitive id; guarded by _gate.
        /// </summary>
        private readonly Dictionary<string, Entry> _holders = new(StringComparer.Ordinal);
        private bool _hostDemand;
        private bool _disposed;
        /// <summary>
        /// Read without the lock by HasActiveSeat, so it is volatile.
        /// </summary>
        private volatile bool _admissionBlocked;
        private volatile string? _failClosed;
        /// <summary>
        /// Latest Deadline among holders, in UtcTicks, so HasActiveSeat can compare it without the
        /// lock; 0 when there are none.
        /// </summary>
        private long _activeUntil;
        /// <summary>
        /// Highest lease generation seen, also bumped whenever enforcement is switched on or off.
        /// </summary>
        private long _generation;
        private bool _enforced;

        /// <summary>
        /// Zeroing _activeUntil makes lock-free readers of the deadline see no active seat at once.
        /// </summary>
        public void BlockAdmission()
        {
            lock (_gate)
            {
                _admissionBlocked = true;
                Volatile.Write(ref _activeUntil, 0);
            }
        }

        public WriteSeatRegistry(ISeatLeaseSource source, TimeProvider? timeProvider = null)
        {
            _source = source;
            _time = timeProvider ?? TimeProvider.System;
            // Sources other than LocalSeatLeaseSource are always enforced; a local source decides
            // for itself.
            _enforced = source is not LocalSeatLeaseSource local || local.Enforced;
            if (source is LocalSeatLeaseSource observed)
            {
                observed.Changed += OnLocalLimitsChanged;
                // Run once so the registry matches the source's current state; since _enforced was
                // just read from it, this only publishes.
                OnLocalLimitsChanged();
            }
            // Maintain first runs one second after construction, then every second.
            _timer = _time.CreateTimer(_ => Maintain(), null, TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(1));
        }

        public event Action? Changed;
        public event Action<string, string, long>? HolderDisplaced;
        public bool Enforced => Volatile.Read(ref _enforced);

        /// <summary>
        /// When enforcement flips, every holder is dropped and its lease released, and the
        /// generation moves on so decisions issued under the old mode no longer match. Admission is
        /// blocked during the switch so lock-free HasActiveSeat callers see no seat, then restored
        /// before EnsureHost, which would otherwise refuse to take the host lease.
        /// </summary>
        private void OnLocalLimitsChanged()
        {
            lock (_gate)
            {
                if (_disposed) return;
                var enforced = ((LocalSeatLeaseSource)_source).Enforced;
                if (_enforced == enforced) { Publish(); return; }
                var admissionWasBlocked = _admissionBlocked;
                _admissionBlocked = true;
                var previous = _holders.Values.ToArray();
                _holders.Clear();
                Volatile.Write(ref _activeUntil, 0);
                _failClosed = null;
                foreach (var entry in previous)
                    ReleaseLease(entry.Lease);
                _generation++;
                Volatile.Write(ref _enforced, enforced);
                _admissionBlocked = admissionWasBlocked;
                EnsureHost();
                Publish();
            }
        }

        /// <summary>
        /// Null when seats are not enforced, so callers can hide seat status entirely.
        /// </summary>
        public WriteSeatInfo? StatusInfo
        {
            get
            {
                if (!Enforced) return null;
                return Info();
            }
        }

        public long Generation
        {
            get
            {
                lock (_gate) return _generation;
            }
        }

        /// <summary>
        /// Without enforcement every holder is admitted. A holder with a live entry is heartbeated
        /// at once; on failure its entry is dropped and the code falls through to acquire again. A
        /// non-host caller takes the host placeholder's lease by transfer; otherwise it acquires a
        /// fresh one. recover lets TakeoverAsync admit while fail-closed.
        /// </summary>
        public WriteSeatDecision TryEnsure(string holderId, bool recover = false)
        {
            lock (_gate)
            {
                if (!Enforced)
                    return new WriteSeatDecision(true, null, null, _generation);
                if (_admissionBlocked)
                    return new WriteSeatDecision(false, null, null, 0, null, "Seat admission is blocked during application shutdown.");
                if (_failClosed is not null && !recover)
                    return new WriteSeatDecision(false, null, null, 0, null, Strings.SeatUnavailableFailClosed);
                var now = _time.GetUtcNow();
                if (_holders.TryGetValue(holderId, out var existing) && existing.Deadline > now)
                {
                    if (!Renew(existing, now))
                    {
                        _holders.Remove(holderId);
                        Publish();
                    }
                    else
                    {
                        // Each successful ensure extends the local deadline by one full TTL, e.g.
                        // a 30 s lease ensured at 12:00:10 stays live until 12:00:40.
                        existing.Deadline = now + existing.Ttl;
                        Volatile.Write(ref _activeUntil, Math.Max(_activeUntil, existing.Deadline.UtcTicks));
                        return new WriteSeatDecision(true, null, null, existing.Lease.Generation);
                    }
                }

                Prune(now);
                // The placeholder yields to any real holder, so a free pool is never refused while
                // only the host holds it.
                if (!IsHost(holderId) && _holders.TryGetValue(Host, out var host))
                    return Transfer(host, holderId);
                var acquired = Complete(_source.AcquireAsync(holderId));
                if (!acquired.Ok || acquired.Lease is null)
                    return Refused(acquired.Holders);

                Add(acquired.Lease);
                // A real holder succeeding proves the source works again, so fail-closed is
                // lifted; the host lease alone does not count.
                if (!IsHost(holderId)) _failClosed = null;
                Publish();
                return new WriteSeatDecision(true, null, null, acquired.Lease.Generation);
            }
        }

        /// <summary>
        /// Activity keeps a holder alive locally; the source is contacted only once RenewAt has
        /// passed, so frequent touches do not send a heartbeat each time.
        /// </summary>
        public void Touch(string holderId)
        {
            lock (_gate)
            {
                if (!Enforced) return;
                var now = _time.GetUtcNow();
                if (!_holders.TryGetValue(holderId, out var entry) || entry.Deadline <= now) return;
                entry.Deadline = now + entry.Ttl;
                if (now >= entry.RenewAt && !Renew(entry, now))
                {
                    _holders.Remove(holderId);
                    Publish();
                    return;
                }
                Volatile.Write(ref _activeUntil, Math.Max(_activeUntil, entry.Deadline.UtcTicks));
            }
        }

        /// <summary>
        /// Prune and EnsureHost run first so an expired holder reads false and an empty pool
        /// regains its placeholder.
        /// </summary>
        public bool Holds(string holderId)
        {
            lock (_gate)
            {
                if (!Enforced) return true;
                Prune(_time.GetUtcNow());
                // A remote server can move this holder elsewhere. Check the current
                // authoritative pool before falling back to the local copy.
                if (_source is LeaseClient)
                    Reconcile(_source.Info());
                EnsureHost();
                return _holders.ContainsKey(holderId);
            }
        }

        /// <summary>
        /// Matches holder ids of the form "rest:" followed by exactly the token, comparing spans to
        /// avoid building a new string.
        /// </summary>
        internal string? FindRestHolder(string token)
        {
            lock (_gate)
            {
                Prune(_time.GetUtcNow());
                foreach (var id in _holders.Keys)
                    if (id.StartsWith("rest:", StringComparison.Ordinal) && id.AsSpan(5).SequenceEqual(token.AsSpan()))
                        return id;
                return null;
            }
        }

        /// <summary>
        /// Reports the first live holder that is neither the caller nor the host placeholder, with
        /// its display name and acquisition time.
        /// </summary>
        public bool OtherClientHolds(string? callerHolderId, out WriteSeatDecision blocking)
        {
            lock (_gate)
            {
                if (!Enforced) { blocking = default; return false; }
                Prune(_time.GetUtcNow());
                foreach (var (id, entry) in _holders)
                {
                    if (IsHost(id) || id == callerHolderId) continue;
                    blocking = new WriteSeatDecision(false, Display(id), entry.Lease.AcquiredAt, _generation);
                    return true;
                }
                blocking = default;
                return false;
            }
        }

        /// <summary>
        /// Lock-free check: false once admission is blocked, true without enforcement, otherwise
        /// false while fail-closed; for a LeaseClient the client's own state decides, else the
        /// cached latest deadline must be in the future.
        /// </summary>
        public bool HasActiveSeat() => Volatile.Read(ref _admissionBlocked) ? false : !Enforced || (_failClosed is null &&
            (_source is not LeaseClient client ? Volatile.Read(ref _activeUntil) > _time.GetUtcNow().UtcTicks : client.HasActiveSeat));

        /// <summary>
        /// Turning demand off gives back the placeholder lease; turning it on lets EnsureHost take
        /// one if the pool is empty.
        /// </summary>
        public void SetHostDemand(bool demand)
        {
            lock (_gate)
            {
                _hostDemand = demand;
                Prune(_time.GetUtcNow());
                if (!demand && _holders.Remove(Host, out var host))
                {
                    Publish();
                    ReleaseLease(host.Lease);
                }
                EnsureHost();
            }
        }

        /// <summary>
        /// After the release, EnsureHost may immediately refill an emptied pool with the host
        /// placeholder.
        /// </summary>
        public void Release(string holderId)
        {
            lock (_gate)
            {
                if (_holders.Remove(holderId, out var entry))
                {
                    Publish();
                    ReleaseLease(entry.Lease);
                }
                Prune(_time.GetUtcNow());
                EnsureHost();
            }
        }

        /// <summary>
        /// A caller that already holds re-transfers to itself, keeping its hold. With free capacity
        /// it simply ensures. Otherwise the victim is the entry with the least takeover hold left
        /// (no hold counts as zero), then non-host before host, then earliest acquired.
        /// </summary>
        public Task<WriteSeatDecision> TakeoverAsync(string newHolderId)
        {
            lock (_gate)
            {
                if (!Enforced)
                    return Task.FromResult(new WriteSeatDecision(true, null, null, _generation));
                Prune(_time.GetUtcNow());
                if (_holders.TryGetValue(newHolderId, out var existing))
                    return Task.FromResult(Transfer(existing, newHolderId));
                if (_holders.Count < _source.Info().Max)
                    return Task.FromResult(TryEnsure(newHolderId, recover: true));
                // Remaining hold in ticks, e.g. a hold started 45 s ago leaves 15 s; one past 60 s
                // is clamped to 0.
                var oldest = _holders.Values
                    .OrderBy(e => { var start = e.HoldStart; return start is null ? 0 : Math.Max(0, (TakeoverHold - _time.GetElapsedTime(start.Value)).Ticks); }).ThenBy(e => IsHost(e.Lease.HolderKey)).ThenBy(e => e.Lease.AcquiredAt)
                    .FirstOrDefault();
                if (oldest is null)
                    return Task.FromResult(TryEnsure(newHolderId, recover: true));
                var now = _time.GetUtcNow();
                if (oldest.HoldStart is { } start)
                {
                    var elapsed = _time.GetElapsedTime(start);
                    // Example: a hold started 15 s ago gives RetryAfterMs 45000 and TakenOverAgoMs
                    // 15000.
                    if (elapsed < TakeoverHold)
                        return Task.FromResult(new WriteSeatDecision(false, Display(oldest.Lease.HolderKey),
                            oldest.HoldSince, _generation, Reason: Strings.TakeoverHeld,
                            RetryAfterMs: Math.Max(0, (long)Math.Ceiling((TakeoverHold - elapsed).TotalMilliseconds)),
                            TakenOverAgoMs: Math.Max(0, (long)elapsed.TotalMilliseconds)));
                }
                var result = Transfer(oldest, newHolderId);
                if (result.Ok && _holders.TryGetValue(newHolderId, out var transferred))
                {
                    // The new holder starts its own hold, so it cannot be taken over for
                    // TakeoverHold.
                    transferred.HoldStart = _time.GetTimestamp();
                    transferred.HoldSince = now;
                }
                return Task.FromResult(result);
            }
        }

        /// <summary>
        /// Reverses a takeover: with no previous holder the seat is simply released; otherwise the
        /// lease is transferred back. Release is called inside the lock, which works because
        /// Monitor locks are reentrant.
        /// </summary>
        internal Task<bool> RestoreAsync(string fromHolderId, string? oldHolderId)
        {
            lock (_gate)
            {
                if (!Enforced) return Task.FromResult(true);
                if (oldHolderId is null)
                {
                    Release(fromHolderId);
                    return Task.FromResult(true);
                }
                return Task.FromResult(_holders.TryGetValue(fromHolderId, out var entry) && Transfer(entry, oldHolderId).Ok);
            }
        }

        /// <summary>
        /// EnsureHost runs again after Reconcile because reconciling with the source can empty the
        /// pool.
        /// </summary>
        public WriteSeatInfo Info()
        {
            lock (_gate)
            {
                if (!Enforced)
                    return new WriteSeatInfo(0, 0, _generation, Array.Empty<WriteSeatHolder>(), null);
                Prune(_time.GetUtcNow());
                EnsureHost();
                var pool = _source.Info();
                Reconcile(pool);
                EnsureHost();
                return new WriteSeatInfo(pool.Max, _holders.Count, _generation,
                    _holders.Values.OrderBy(e => e.Lease.AcquiredAt)
                        .Select(e => new WriteSeatHolder(Display(e.Lease.HolderKey), Kind(e.Lease.HolderKey), e.Lease.AcquiredAt)).ToArray(),
                    pool.Product, _failClosed);
            }
        }

        /// <summary>
        /// Drains every holder and stops ordinary admission until ExitFailClosed or a successful
        /// recover or transfer to a real holder.
        /// </summary>
        public void EnterFailClosed(string reason)
        {
            lock (_gate)
            {
                if (!Enforced) return;
                _failClosed = reason;
                var drained = _holders.Values.ToArray();
                _holders.Clear();
                Publish();
                foreach (var entry in drained)
                    ReleaseLease(entry.Lease);
            }
        }

        public void ExitFailClosed()
        {
            lock (_gate)
            {
                _failClosed = null;
                EnsureHost();
                Publish();
            }
        }

        /// <summary>
        /// Shortens ids for display to the kind and at most eight characters after the first colon,
        /// e.g. "desktop:abcdef123456" becomes "desktop#abcdef12"; rest holders show only their
        /// kind and ids without a colon are returned whole.
        /// </summary>
        public static string Display(string holderId)
        {
            var colon = holderId.IndexOf(':');
            if (colon < 0)
                return holderId;

            var kind = holderId[..colon];
            return kind != Strings.SeatKindRest
                ? $"{kind}#{holderId.AsSpan(colon + 1, Math.Min(8, holderId.Length - colon - 1))}"
                : Strings.SeatKindRest;
        }

        /// <summary>
        /// Text before the first colon, or the whole id if there is none.
        /// </summary>
        private static string Kind(string id) => id.Split(':', 2)[0];

        private static bool IsHost(string id) => id.StartsWith("host:", StringComparison.Ordinal);

        /// <summary>
        /// On success the old key's entry is replaced by a fresh one for the new lease. A
        /// self-transfer keeps the takeover hold, which Add would otherwise reset. HolderDisplaced
        /// receives the old and new keys and the new generation.
        /// </summary>
        private WriteSeatDecision Transfer(Entry from, string to)
        {
            var transferred = Complete(_source.TransferAsync(from.Lease, to));
            if (!transferred.Ok || transferred.Lease is null)
                return Refused(transferred.Holders);

            _holders.Remove(from.Lease.HolderKey);
            Add(transferred.Lease);
            if (from.Lease.HolderKey == to)
            {
                _holders[to].HoldStart = from.HoldStart;
                _holders[to].HoldSince = from.HoldSince;
            }
            if (!IsHost(to)) _failClosed = null;
            Publish();
            HolderDisplaced?.Invoke(from.Lease.HolderKey, to, transferred.Lease.Generation);
            return new WriteSeatDecision(true, null, null, transferred.Lease.Generation, from.Lease.HolderKey);
        }

        private WriteSeatDecision Refused(IReadOnlyList<SeatHolderInfo> holders)
        {
            // Names a real holder in the refusal when there is one, falling back to the host
            // placeholder.
            var holder = holders.FirstOrDefault(h => !IsHost(h.HolderKey)) ?? holders.FirstOrDefault();
            return new WriteSeatDecision(false, holder is null ? null : Display(holder.HolderKey), holder?.Since, _generation);
        }

        /// <summary>
        /// Replaces any existing entry for the key, so its hold fields start empty.
        /// </summary>
        private void Add(SeatLease lease)
        {
            _holders[lease.HolderKey] = new Entry(lease);
            _generation = Math.Max(_generation, lease.Generation);
        }

        /// <summary>
        /// RenewAt moves one third of the TTL ahead, e.g. 10 s for a 30 s lease; Deadline is left
        /// to the caller.
        /// </summary>
        private bool Renew(Entry entry, DateTimeOffset now)
        {
            if (!Complete(_source.HeartbeatAsync(entry.Lease)))
                return false;
            entry.RenewAt = now + entry.Ttl / 3.0;
            return true;
        }

        /// <summary>
        /// Removes one expired entry per pass and restarts the scan, since a Dictionary cannot be
        /// modified while it is enumerated.
        /// </summary>
        private void Prune(DateTimeOffset now)
        {
            while (true)
            {
                string? expired = null;
                foreach (var (id, entry) in _holders)
                {
                    if (entry.Deadline <= now)
                    {
                        expired = id;
                        break;
                    }
                }
                if (expired is null) break;
                var removed = _holders[expired];
                _holders.Remove(expired);
                ReleaseLease(removed.Lease);
                Publish();
            }
        }

        /// <summary>
        /// Takes the placeholder lease only when demand is set, the pool is empty, and the registry
        /// is neither fail-closed, disposed nor blocked.
        /// </summary>
        private void EnsureHost()
        {
            if (!Enforced) return;
            if (!_hostDemand || _failClosed is not null || _holders.Count != 0 || _disposed || _admissionBlocked) return;
            var acquired = Complete(_source.AcquireAsync(Host));
            if (acquired.Ok && acquired.Lease is not null)
            {
                Add(acquired.Lease);
                Publish();
            }
        }

        /// <summary>
        /// Order matters: the host deadline is refreshed first because nothing else touches it,
        /// expired holders are pruned before renewing, and Reconcile drops holders the source no
        /// longer lists before EnsureHost refills an empty pool.
        /// </summary>
        private void Maintain()
        {
            lock (_gate)
            {
                if (_disposed) return;
                if (!Enforced) return;
                var now = _time.GetUtcNow();
                if (_hostDemand && _holders.TryGetValue(Host, out var host) && host.Deadline > now)
                    host.Deadline = now + host.Ttl;
                Prune(now);
                foreach (var entry in _holders.Values.ToArray())
                {
                    if (now >= entry.RenewAt && !Renew(entry, now))
                    {
                        _holders.Remove(entry.Lease.HolderKey);
                        Publish();
                    }
                }
                Reconcile(_source.Info());
                EnsureHost();
                UpdateDeadline();
            }
        }

        /// <summary>
        /// Entries missing from the source's pool are only dropped locally; no release is sent for
        /// them.
        /// </summary>
        private void Reconcile(SeatPoolInfo pool)
        {
            foreach (var id in _holders.Keys.ToArray())
            {
                if (!pool.Holders.Any(holder => holder.HolderKey == id))
                {
                    _holders.Remove(id);
                    Publish();
                }
            }
        }

        private void UpdateDeadline()
        {
            long maximum = 0;
            foreach (var holder in _holders.Values)
                maximum = Math.Max(maximum, holder.Deadline.UtcTicks);
            Volatile.Write(ref _activeUntil, maximum);
        }

        /// <summary>
        /// Changed handlers are invoked while _gate is held.
        /// </summary>
        private void Publish()
        {
            UpdateDeadline();
            Changed?.Invoke();
        }

        /// <summary>
        /// A LeaseClient queues the release instead of waiting on the source.
        /// </summary>
        private void ReleaseLease(SeatLease lease)
        {
            if (_source is LeaseClient client)
                client.QueueRelease(lease);
            else
                Complete(_source.ReleaseAsync(lease));
        }

        /// <summary>
        /// Blocks on the source call, taking the result directly when it has already completed.
        /// </summary>
        private static T Complete<T>(ValueTask<T> task) =>
            task.IsCompletedSuccessfully ? task.Result : task.AsTask().GetAwaiter().GetResult();

        private static void Complete(ValueTask task)
        {
            if (task.IsCompletedSuccessfully)
                task.GetAwaiter().GetResult();
            else
                task.AsTask().GetAwaiter().GetResult();
        }

        /// <summary>
        /// Blocking admission and clearing demand before EnterFailClosed keeps EnsureHost from
        /// taking a new host lease while the holders are drained; the timer is disposed outside the
        /// lock.
        /// </summary>
        public void Dispose()
        {
            lock (_gate)
            {
                _disposed = true;
                _admissionBlocked = true;
                _hostDemand = false;
                EnterFailClosed(Strings.SeatUnavailableShuttingDown);
            }
            if (_source is LocalSeatLeaseSource local)
                local.Changed -= OnLocalLimitsChanged;
            _timer.Dispose();
        }

        private sealed class Entry
        {
            public Entry(SeatLease lease)
            {
                Lease = lease;
                // TTL is fixed from the first lease span; a 30 s lease gives RenewAt 10 s after
                // acquisition.
                Ttl = lease.Deadline - lease.AcquiredAt;
                Deadline = lease.Deadline;
                RenewAt = lease.AcquiredAt + (lease.Deadline - lease.AcquiredAt) / 3.0;
            }

            public SeatLease Lease { get; }
            public TimeSpan Ttl { get; }
            public DateTimeOffset Deadline;
            /// <summary>
            /// Timestamp from TimeProvider.GetTimestamp when this holder gained the seat by
            /// takeover; null when it did not.
            /// </summary>
            public long? HoldStart;
            public DateTimeOffset HoldSince;
            public DateTimeOffset RenewAt;
        }
    }
}

/*
 * Keeps client-side seat leases with a license server. Each local holder key maps to an Entry that
 * holds a signed lease, its deadline and its heartbeat timing. Acquire, heartbeat, transfer and
 * the network half of release are serialized by the `requests` semaphore, while `gate` guards the
 * shared dictionaries and counters for short synchronous sections. Server replies are checked by
 * the chain validator and turned into entries in AdoptSeat, and the loop started by StartAsync
 * polls each second to renew the entitlement and heartbeat due leases. Release is two-phase: fence
 * the entry, drain writes through DrainWritesAsync, and post the release only when every write has
 * stopped.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Hosting;
using dalnebex.Connect.Licensing;
using dalnebex.Connect.Licensing.WriteSeats;
using dalnebex.Connect.Workers;

namespace dalnebex.Connect.LicenseServer.Client;

public sealed partial class LeaseClient : ISeatLeaseSource, IHostedService, IDisposable
{
    private readonly LeaseClientConfiguration config;
    private readonly HttpClient http;
    private readonly TimeProvider time;
    private readonly LeaseChainValidator chain;
    /// <summary>
    /// Held across awaits so that at most one lease-changing network operation runs at a time; it
    /// is not reentrant, so code already holding it calls AcquireCore directly rather than
    /// AcquireAsync.
    /// </summary>
    private readonly SemaphoreSlim requests = new(1, 1);
    /// <summary>
    /// Guards entries, wireToLocal, stopping, generation, capacity, used and product; no await
    /// happens while it is held.
    /// </summary>
    private readonly object gate = new();
    private readonly Dictionary<string, Entry> entries = new(StringComparer.Ordinal);
    /// <summary>
    /// Timestamp, from TimeProvider.GetTimestamp, of the last revocation (HTTP 410) seen for each
    /// holder.
    /// </summary>
    private readonly Dictionary<string, long> cooldowns = new(StringComparer.Ordinal);
    /// <summary>
    /// Per-holder retry state; AdoptSeat removes a holder's entry whenever a seat is actually
    /// obtained.
    /// </summary>
    private readonly Dictionary<string, long> acquireRetries = new(StringComparer.Ordinal);
    /// <summary>
    /// Cancelled by StopAsync and Dispose; ends the poll loop and the background drain and release
    /// tasks started with its token.
    /// </summary>
    private readonly CancellationTokenSource lifetime = new();
    public LeaseEntitlement Entitlement { get; } = new();
    /// <summary>
    /// Reverse map from hashed wire names to local holder keys, filled by WireHolder and read by
    /// LocalHolder.
    /// </summary>
    private readonly Dictionary<string,string> wireToLocal = new(StringComparer.Ordinal);
    private Task? loop;
    private string? entitlementRoot, entitlementJti, entitlementId;
    private long entitlementRevision, entitlementAttempt;
    private TimeSpan entitlementInterval;
    private bool stopping;
    /// <summary>
    /// Local lease generation counter, bumped under gate when AdoptSeat creates a new lease
    /// identity; a SeatLease whose Generation no longer matches its entry is treated as stale
    /// everywhere.
    /// </summary>
    private long generation;
    /// <summary>
    /// Both come from the server's `seats` object; `used` is also decremented on each successful
    /// release, never below zero.
    /// </summary>
    private int capacity, used;
    private string? product;
    /// <summary>
    /// Must stop all writes for the given holder; while it is null every drain counts as failed, so
    /// no release is ever posted.
    /// </summary>
    public Func<string, CancellationToken, Task<StopOutcome>>? DrainWritesAsync { get; set; }
    /// <summary>
    /// Invoked once per remaining entry during StopAsync; a null delegate means no entry is
    /// released at shutdown.
    /// </summary>
    public Func<StopOutcome>? ShutdownOutcome { get; set; }

    public string InstanceKey => config.InstanceKey;

    // True while at least one lease is held, fenced only by shutdown.
    public bool HasActiveSeat { get { lock (gate) return !stopping && entries.Values.Any(Active); } }

    public LeaseClient(LeaseClientConfiguration configuration, HttpClient? httpClient = null,
        TimeProvider? timeProvider = null, LeaseChainValidator? validator = null)
    {
        config = configuration;
        time = timeProvider ?? TimeProvider.System;
        chain = validator ?? new LeaseChainValidator();
        http = httpClient ?? LeaseClientConfiguration.CreateHttpClient(config.Url, config.CertificateSha256);
        // The bearer header is set on a caller-supplied HttpClient as well, changing that client's
        // default headers.
        http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", config.ClientKey);
        Entitlement.Server = config.Url;
    }

    /// <summary>
    /// The first renewal gets a 10-second budget. If that budget expires without the caller
    /// cancelling, startup continues with the entitlement marked unreachable. Caller cancellation
    /// or any other renewal exception propagates, and then the loop is not started.
    /// </summary>
    public async Task StartAsync(CancellationToken cancellationToken)
    {
        using var budget = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        budget.CancelAfter(TimeSpan.FromSeconds(10));
        try { await RenewEntitlementAsync(budget.Token).ConfigureAwait(false); }
        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
        { Entitlement.Error = Licensing.Branding.LicenseServerUnreachable; }
        // Always run the renewal loop.
        loop = RunAsync(lifetime.Token);
    }

    // Close admission synchronously: any seat acquire still queued on the
    // request gate or in flight thereafter fails closed instead of adopting a
    // lease that StopAsync then releases.
    public void BlockAdmission() { lock (gate) stopping = true; }

    public async Task StopAsync(CancellationToken cancellationToken)
    {
        // Admission is closed before anything else so no seat can be adopted during shutdown, and
        // the loop is awaited so no heartbeat races the releases below.
        BlockAdmission();
        lifetime.Cancel();
        if (loop is not null) await loop.ConfigureAwait(false);
        await PendingReleases().ConfigureAwait(false);
        Entry[] snapshot;
        // Fencing the snapshot stops Active, heartbeats and transfers from treating these entries
        // as held.
        lock (gate) { snapshot = entries.Values.ToArray(); foreach (var e in snapshot) e.Fenced = true; }
        foreach (var entry in snapshot)
            if (ShutdownOutcome?.Invoke().IsAllStopped == true)
                await ReleaseAsync(entry.Lease, cancellationToken).ConfigureAwait(false);
        // The entitlement is marked lost whether or not any release succeeded.
        Entitlement.Lose(Licensing.Branding.ServersideDisabled);
    }

    private async Task RunAsync(CancellationToken cancellationToken)
    {
        try
        {
            while (true)
            {
                // The delay uses the injected TimeProvider, so a fake clock drives the loop. Only
                // cancellation of this token ends it quietly; any other exception ends the loop
                // and resurfaces when StopAsync awaits it.
                await Task.Delay(TimeSpan.FromSeconds(1), time, cancellationToken).ConfigureAwait(false);
                await PollAsync(cancellationToken).ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested) { }
    }

    public async Task PollAsync(CancellationToken cancellationToken = default)
    {
        Entitlement.CheckExpiry();
        // entitlementAttempt is a GetTimestamp value; while entitlementInterval is still zero,
        // every poll renews.
        if (time.GetElapsedTime(entitlementAttempt) >= entitlementInterval)
            await RenewEntitlementAsync(cancellationToken).ConfigureAwait(false);
        // The snapshot is taken under gate so the heartbeats, which await, run outside the lock.
        Entry[] snapshot; lock (gate) snapshot = entries.Values.ToArray();
        foreach (var entry in snapshot)
            if (!entry.Revoked && !entry.Fenced && time.GetElapsedTime(entry.Attempt) >= entry.Interval)
                await HeartbeatAsync(entry.Lease, cancellationToken).ConfigureAwait(false);
    }

    public async ValueTask<SeatAcquireResult> AcquireAsync(string holderKey, CancellationToken cancellationToken)
    {
        await requests.WaitAsync(cancellationToken).ConfigureAwait(false);
        try { return await AcquireCore(holderKey, null, cancellationToken).ConfigureAwait(false); }
        finally { requests.Release(); }
    }

    public async ValueTask<bool> HeartbeatAsync(SeatLease lease, CancellationToken cancellationToken)
    {
        await requests.WaitAsync(cancellationToken).ConfigureAwait(false);
        Entry? entry = null;
        bool revoke = false;
        try
        {
            lock (gate)
            {
                // A stale handle, a missing entry or an inactive one yields false; Active may
                // fence an expired entry here as a side effect.
                if (!entries.TryGetValue(lease.HolderKey, out entry) || entry.Lease.Generation != lease.Generation || !Active(entry))
                    return false;
                // Not yet due: no network call, the answer is just whether the signed deadline
                // still holds.
                if (time.GetElapsedTime(entry.Attempt) < entry.Interval) return entry.Deadline.Valid;
            }
            long t0 = time.GetTimestamp();
            var utc = time.GetUtcNow();
            // Attempt and Interval are reset before posting, so a failed heartbeat is retried 15
            // seconds later; a successful adoption replaces the entry with the server's own
            // interval.
            entry.Attempt = t0;
            entry.Interval = TimeSpan.FromSeconds(15);
            try
            {
                using var response = await Post("lease/heartbeat", new { leaseId = entry.Id, holderKey = FullHolder(lease.HolderKey), knownFloatingJti = entry.Jti }, cancellationToken).ConfigureAwait(false);
                // The server no longer knows the lease, so a fresh acquire is tried under the same
                // holder, but this call still reports false.
                if ((int)response.StatusCode == 404) { await AcquireCore(lease.HolderKey, null, cancellationToken).ConfigureAwait(false); return false; }
                // Revoked: fencing stops polling, and the release, which sends revocationAck
                // because Revoked is set, is queued in finally after the semaphore is freed.
                if ((int)response.StatusCode == 410) { lock (gate) { entry.Fenced = true; entry.Revoked = true; cooldowns[lease.HolderKey] = t0; } revoke = true; return false; }
                if (!response.IsSuccessStatusCode) return !entry.Fenced && entry.Deadline.Valid;
                var json = await response.Content.ReadFromJsonAsync<JsonElement>(cancellationToken).ConfigureAwait(false);
                var adopted = AdoptSeat(lease.HolderKey, json, t0, utc, null, true);
                // When adoption is refused (bad proof, expired deadline, stopping or fenced), the
                // existing entry still counts until its own deadline.
                return adopted.Ok || !entry.Fenced && entry.Deadline.Valid;
            }
            catch (Exception ex) when (IsOutage(ex, cancellationToken))
            {
                // Local validity extends only while the signed deadline remains
                // true after the outage.
                return !entry.Fenced && entry.Deadline.Valid;
            }
            catch (Exception ex) when (ex is JsonException or InvalidOperationException or KeyNotFoundException or FormatException)
            {
                // A malformed reply fences the entry, so the lease stops counting as held.
                lock (gate) { entry.Fenced = true; }
                return false;
            }
        }
        finally { requests.Release(); if (revoke && entry is not null) QueueRelease(entry.Lease); }
    }

    /// <summary>
    /// The proof is checked against the reply's token, or the previous entry's root, plus instance,
    /// client key id, full holder name and the previous server generation (1 for a first lease).
    /// Failures return the active holders and leave entries untouched. Deadline throws
    /// JsonException when timeoutSeconds differs from the token TTL.
    /// </summary>
    private SeatAcquireResult AdoptSeat(string holder, JsonElement json, long t0, DateTimeOffset utc, Entry? replaces,
        bool renewal = false)
    {
        Entry? previous;
        lock (gate) entries.TryGetValue(holder, out previous);
        string root = Root(json, previous?.Root);
        long serverGeneration = previous?.ServerGeneration ?? 1;
        var result = chain.Validate(root, json.GetProperty("proof").GetString()!, config.InstanceKey, config.ClientKeyId,
            FullHolder(holder), serverGeneration);
        if (!result.IsValid) return new SeatAcquireResult(false, null, Info().Holders);
        var claims = result.Claims!; var deadline = Deadline(json, claims, t0, utc);
        if (!deadline.Valid) return new SeatAcquireResult(false, null, Info().Holders);
        lock (gate)
        {
            if (stopping) return new SeatAcquireResult(false, null, Holders());
            // A heartbeat queued behind an in-flight release must not resurrect
            // the lease it just removed: acquisition a holder explicitly released
            // is gone, and a renewal racing that release would silently reacquire.
            if (renewal && previous is not null && previous.Fenced) return new SeatAcquireResult(false, null, Holders());
            // The same server lease id on an unfenced entry keeps its generation, so caller
            // handles survive heartbeats. Otherwise the counter advances: previous generation 3
            // with a new id and counter at 7 gives 8, making the old handle stale.
            long lease = previous?.Id == claims.Id && !previous.Fenced ? previous.Lease.Generation : ++generation;
            var acquired = previous?.Id == claims.Id ? previous.Lease.AcquiredAt : utc;
            var seat = new SeatLease(holder, lease, acquired, deadline.Utc, Product(claims));
            // Used by transfers: the source holder's entry is dropped as the target holder takes
            // the new one.
            if (replaces is not null) entries.Remove(replaces.Lease.HolderKey);
            // heartbeatSeconds is clamped to 15..300, so 5 becomes 15 and 600 becomes 300; without
            // it the interval is 60 seconds.
            entries[holder] = new Entry(seat, claims.Id!, claims.Generation!.Value, root, claims.FloatingJti!, deadline, t0, TimeSpan.FromSeconds(json.TryGetProperty("heartbeatSeconds", out var r) ? Math.Clamp(r.GetInt32(), 15, 300) : 60));
            if (json.TryGetProperty("seats", out var seatHolders)) { capacity = seatHolders.GetProperty("total").GetInt32(); used = seatHolders.GetProperty("used").GetInt32(); }
            product = seat.Product;
            // A seat was actually obtained, so a cap-exhausted backoff must not
            // throttle the very next pool vacancy past a held seat.
            acquireRetries.Remove(holder);
            return new SeatAcquireResult(true, seat, Array.Empty<SeatHolderInfo>());
        }
    }

    public async ValueTask ReleaseAsync(SeatLease lease, CancellationToken cancellationToken)
    {
        Entry entry;
        lock (gate)
        {
            // Fence only while this exact lease is held. A stale release for a
            // newly repaired seat must not make that healthy seat fail closed.
            if (!entries.TryGetValue(lease.HolderKey, out entry!) || entry.Lease.Generation != lease.Generation)
                return;
            entry.Fenced = true;
        }
        // Prove the form quiesced its writes before surrendering capacity, so
        // the pool fails closed.
        StopOutcome outcome;
        try
        {
            // With no drain delegate the outcome is Failed, so the entry stays fenced and capacity
            // stays held.
            entry.Drain = DrainWritesAsync is null
                ? Task.FromResult(StopOutcome.Failed(lease.HolderKey))
                : DrainWritesAsync(lease.HolderKey, cancellationToken);
            // The drain is bounded at 30 seconds; timeout, cancellation or a drain error leaves
            // the entry fenced and unreleased.
            outcome = await entry.Drain.WaitAsync(TimeSpan.FromSeconds(30), time, cancellationToken).ConfigureAwait(false);
        }
        catch (OperationCanceledException) { return; }
        catch (TimeoutException) { return; }
        catch (Exception) { return; }
        if (!outcome.IsAllStopped) return;
        // Serialize against other requests and prove this continuation still
        // owns the entry captured before the drain wait.
        await requests.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            lock (gate)
            {
                // If an acquire or heartbeat replaced the entry during the drain, the replacement
                // is left alone.
                if (!entries.TryGetValue(lease.HolderKey, out var current) || !ReferenceEquals(current, entry))
                    return;
            }
            using var post = await Post("lease/release", new { leaseId = entry.Id, holderKey = FullHolder(lease.HolderKey), revocationAck = entry.Revoked }, cancellationToken).ConfigureAwait(false);
            // 404 means the server holds no such lease, which counts as released.
            if (post.IsSuccessStatusCode || (int)post.StatusCode == 404)
            {
                lock (gate) { entries.Remove(lease.HolderKey); used = Math.Max(0, used - 1); }
            }
        }
        catch (Exception ex) when (IsOutage(ex, cancellationToken)) { }
        finally { requests.Release(); }
    }

    /// <summary>
    /// Requires that the source is held under exactly this generation, unfenced and within its
    /// deadline, and that the target holds nothing unless it is the same key; the acquire then
    /// replaces the source entry.
    /// </summary>
    public async ValueTask<SeatTransferResult> TransferAsync(SeatLease from, string toHolderKey, CancellationToken cancellationToken)
    {
        await requests.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            Entry? old;
            lock (gate)
            if (!entries.TryGetValue(from.HolderKey, out old) || old.Lease.Generation != from.Generation ||
                old.Fenced || !old.Deadline.Valid || (from.HolderKey != toHolderKey && entries.ContainsKey(toHolderKey))) return new SeatTransferResult(false, null, Holders());
            var acquired = await AcquireCore(toHolderKey, old, cancellationToken).ConfigureAwait(false);
            return new SeatTransferResult(acquired.Ok, acquired.Lease, acquired.Holders);
        }
        finally { requests.Release(); }
    }

    public void QueueRelease(SeatLease lease)
    {
        lock (gate)
        {
            if (!entries.TryGetValue(lease.HolderKey, out var entry) || entry.Lease.Generation != lease.Generation) return;
            entry.Fenced = true;
            // `??=` keeps one release task per entry however often this is called; its errors are
            // swallowed, and it runs on the lifetime token.
            entry.ReleaseTask ??= Task.Run(async () => { try { await ReleaseAsync(lease, lifetime.Token).ConfigureAwait(false); } catch (OperationCanceledException) when (lifetime.IsCancellationRequested) { } catch (Exception) { } });
        }
    }

    /// <summary>
    /// Waits for every release queued so far; releases queued later are not included.
    /// </summary>
    public Task PendingReleases() { lock (gate) return Task.WhenAll(entries.Values.Select(e => e.ReleaseTask ?? Task.CompletedTask)); }
    /// <summary>
    /// Reports the smaller of the server's used count and the locally active entries, so server 5
    /// with 2 active locally gives 2.
    /// </summary>
    public SeatPoolInfo Info() { lock (gate) return new SeatPoolInfo(capacity, Math.Min(used, entries.Count(e => Active(e.Value))), Holders(), product); }
    /// <summary>
    /// Not a pure check: the first time an unfenced entry is seen past its deadline, it is fenced
    /// and a background drain starts. Every caller shown holds gate.
    /// </summary>
    private bool Active(Entry entry)
    {
        if (!entry.Fenced && !entry.Deadline.Valid)
        {
            // Fence before draining, so a later check does not start a second drain.
            entry.Fenced = true;
            entry.Drain = Task.Run(async () => { try { return DrainWritesAsync is null ? StopOutcome.Failed(entry.Lease.HolderKey) : await DrainWritesAsync(entry.Lease.HolderKey, lifetime.Token).ConfigureAwait(false); } catch (Exception) { return StopOutcome.Failed(entry.Lease.HolderKey); } });
        }
        return !entry.Fenced;
    }
    /// <summary>
    /// Active holders sorted oldest first; the display name is the text before the first colon.
    /// </summary>
    private SeatHolderInfo[] Holders() => entries.Values.Where(Active).OrderBy(e => e.Lease.AcquiredAt).Select(e => new SeatHolderInfo(e.Lease.HolderKey, e.Lease.HolderKey.Split(':', 2)[0], e.Lease.AcquiredAt)).ToArray();
    private string WireHolder(string local)
    {
        if (local == Branding.ServerAccessKey) return "server";
        int pipe = local.IndexOf(':') + 1;
        // The part up to the first colon keeps only ASCII letters, digits, '-' and '_', capped at
        // 32 characters, and the rest is hashed. "form:abc" becomes "form-" plus the first 32
        // lowercase hex digits of SHA-256("abc"). With no colon, the whole key is hashed.
        string wire = new string(local[..pipe].Where(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '_').Take(32).ToArray()) + "-" + Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(local[pipe..]))).Substring(0, 32).ToLowerInvariant();
        lock (gate) { wireToLocal[wire] = local; }
        return wire;
    }
    private string FullHolder(string local) => config.InstanceKey + "::" + WireHolder(local);
    /// <summary>
    /// Strips the "InstanceKey::" prefix; wire names never produced by WireHolder come back
    /// unchanged.
    /// </summary>
    private string LocalHolder(string full) { string wire = full.StartsWith(config.InstanceKey + "::", StringComparison.Ordinal) ? full[(config.InstanceKey.Length + 2)..] : full; lock (gate) return wire == "server" ? Branding.ServerAccessKey : wireToLocal.GetValueOrDefault(wire, wire); }
    /// <summary>
    /// The "server" product class maps to no product.
    /// </summary>
    private static string? Product(LeaseTokenClaims claims) => claims.ProductClass == "server" ? null : claims.ProductClass;
    private LeaseDeadline Deadline(JsonElement json, LeaseTokenClaims claims, long t0, DateTimeOffset utc)
    { if (json.GetProperty("timeoutSeconds").GetInt32() != claims.TtlSeconds) throw new JsonException(); return new LeaseDeadline(time, t0, utc, claims.TtlSeconds); }
    /// <summary>
    /// Prefers the reply's token, then the previous root; with neither, throws JsonException.
    /// </summary>
    private static string Root(JsonElement json, string? previous) => json.TryGetProperty("token", out var e) ? e.GetString()! : previous ?? throw new JsonException();
    private Task<HttpResponseMessage> Post(string route, object body, CancellationToken ct) => http.PostAsJsonAsync(Licensing.Branding.EntitlementSeatsPath + route, body, ct);
    /// <summary>
    /// Network errors and cancellations not caused by the caller's token count as outages, such as
    /// an HttpClient timeout. Caller cancellation propagates.
    /// </summary>
    private static bool IsOutage(Exception ex, CancellationToken ct) => ex is HttpRequestException || ex is OperationCanceledException && !ct.IsCancellationRequested;
    private static async Task<string> Error(HttpResponseMessage response, CancellationToken ct)
    { var json = await response.Content.ReadFromJsonAsync<JsonElement>(ct).ConfigureAwait(false); return json.TryGetProperty("code", out var error) ? error.GetString()! : Branding.LicenseServerUnreachable; }
    /// <summary>
    /// The token is cancelled before disposal, so background tasks see cancellation rather than a
    /// disposed source.
    /// </summary>
    public void Dispose() { lifetime.Cancel(); http.Dispose(); lifetime.Dispose(); }
    private SeatHolderInfo ReadHolder(JsonElement holder)
    {
        // Key preference: holder_key, then holder, then id plus 16 hex digits of the SHA-256 of
        // the raw holder JSON.
        string key = holder.TryGetProperty("holder_key", out var k) ? k.GetString()!
            : holder.TryGetProperty("holder", out var h) ? h.GetString()!
            : holder.GetProperty("id").GetString() + ":" + Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(holder.GetRawText()))).Substring(0, 16);
        key = LocalHolder(key);
        return new SeatHolderInfo(key, key.Split(':', 2)[0], holder.GetProperty("acquired_at").GetDateTimeOffset());
    }
    /// <summary>
    /// Holders with no local entry get long.MaxValue.
    /// </summary>
    private long HolderGeneration(SeatHolderInfo holder) => entries.TryGetValue(holder.HolderKey, out var entry) ? entry.Lease.Generation : long.MaxValue;
    private sealed class Entry
    {
        /// <summary>
        /// Attempt is a GetTimestamp value. Fenced makes the entry inactive and skipped by
        /// heartbeats, and Revoked is set on 410 and sent as revocationAck. Drain holds the latest
        /// drain task and ReleaseTask the queued release.
        /// </summary>
        public SeatLease Lease; public string Id, Root, Jti; public long ServerGeneration, Attempt; public LeaseDeadline Deadline; public TimeSpan Interval; public bool Fenced, Revoked;
        public Task<StopOutcome>? Drain; public Task? ReleaseTask;
        public Entry(SeatLease lease, string id, long serverGeneration, string root, string jti, LeaseDeadline deadline, long attempt, TimeSpan interval)
        { Lease = lease; Id = id; Root = root; Jti = jti; ServerGeneration = serverGeneration; Attempt = attempt; Deadline = deadline; Interval = interval; }
    }
}

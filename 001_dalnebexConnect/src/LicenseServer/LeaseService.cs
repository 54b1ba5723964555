/*
 * Keeps floating-licence seat leases, paired clients and pairing codes in memory, and runs every
 * operation through a single lock. Each public method passes its work to Execute. Execute runs the
 * work synchronously under the lock, takes the latest journal commit task, and returns the result
 * only after that task finishes, so a caller sees success only once the state it observed has been
 * written. Mutating paths usually call Expire first, then change the dictionaries, then call
 * Commit, which snapshots the state into the journal. Responses that carry proofs are signed by
 * the server key over claims built from the chosen pool and the authenticated client.
 */
using System.Collections.Immutable;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text;
using dalnebex.Connect.Licensing;

namespace dalnebex.Connect.LicenseServer;

/// <summary>Linearizes seat accounting so every successful response can rely on committed grants.</summary>
public sealed partial class LeaseService
{
    /// <summary>
    /// Guards every dictionary and mutable field below, all of which are read and written only
    /// inside Execute's lock.
    /// </summary>
    private readonly object sync = new();
    private readonly LeaseJournal journal;
    private readonly FloatingPoolStore pools;
    private readonly ServerSigningKey key;
    private readonly System.TimeProvider time;
    private readonly LeaseOptions options;
    /// <summary>
    /// Keyed by lease id; each entry pairs the persisted record with a monotonic timestamp of its
    /// last start or renewal, which drives expiry.
    /// </summary>
    private readonly Dictionary<string, ActiveLease> leases;
    /// <summary>
    /// Keyed by client id; unpaired clients stay here with Unpaired set rather than being removed.
    /// </summary>
    private readonly Dictionary<string, ClientRecord> clients;
    /// <summary>
    /// Keyed by holder key; entries whose holder has no live lease are dropped by PruneGenerations.
    /// </summary>
    private readonly Dictionary<string, long> generations;
    /// <summary>
    /// Keyed by the SHA-256 hex of the code, so the plaintext code is never kept.
    /// </summary>
    private readonly Dictionary<string, PairCode> pairCodes;
    /// <summary>
    /// Holder key to the monotonic time of its first revocation; Expire drops entries after 60
    /// seconds, and Commit persists only the keys.
    /// </summary>
    private readonly Dictionary<string, long> revocationCooldowns;
    private readonly string serverId;
    /// <summary>
    /// Task of the most recent journal commit; Execute awaits whichever task is current when its
    /// action finishes.
    /// </summary>
    private Task barrier = Task.CompletedTask;
    /// <summary>
    /// Lowest value Now may return; raised by Now itself and by imported signing dates.
    /// </summary>
    private DateTimeOffset utcFloor;
    /// <summary>
    /// Wall-clock and monotonic readings taken as a pair, so the origin plus elapsed monotonic time
    /// gives a time that keeps moving forward even if the wall clock is set back.
    /// </summary>
    private readonly DateTimeOffset clockOriginUtc;
    private readonly long clockOriginTimestamp;
    /// <summary>
    /// Now value at the last commit, written as TimeFloor; SweepAsync commits once it is a minute
    /// old.
    /// </summary>
    private DateTimeOffset savedFloor;
    private long leaseSequence;

    public LeaseOptions Options => this.options;

    public Task<object> ImportAsync(string token, bool force = false)
    {
        return this.Execute(() =>
        {
            // Expiring first keeps timed-out leases out of the holder count used for the excess
            // check.
            this.Expire();
            var prepared = this.pools.PrepareImport(token);
            // The "supportedLicenseRequired" error is not fatal; it is reported as the pool
            // status, and Replaced alone decides whether state changes.
            if (prepared.Error is not null && prepared.Error != "supportedLicenseRequired")
                throw new LeaseServerException(400, prepared.Error);
            var revoked = new List<string>();
            if (prepared.Replaced)
            {
                var old = this.pools.Find(prepared.Imported.PoolId);
                // Revoked leases stay in the dictionary until released or expired, so they count
                // as holders here.
                var holders = this.leases.Values.Where(l => l.Record.PoolId == prepared.Imported.PoolId).ToArray();
                var shrinking = old is not null && prepared.Imported.Claims.FloatingSeats < old.Claims.FloatingSeats;
                // Example: 10 holders and a new token granting 7 seats give an excess of 3, which
                // matters only when the seat count shrinks against the existing pool.
                var excess = holders.Length - prepared.Imported.Claims.FloatingSeats!.Value;
                if (shrinking && excess > 0)
                {
                    if (!force)
                        throw new LeaseServerException(409, "booked seats exceed the new seat count", new
                        {
                            pool = prepared.Imported.PoolId,
                            bookedSeats = holders.Length,
                            seats = prepared.Imported.Claims.FloatingSeats
                        });
                    // The newest leases by Sequence are revoked first, so with an excess of 3 the
                    // three highest sequences lose their seats and older holders keep theirs.
                    foreach (var lease in holders.OrderByDescending(l => l.Record.Sequence)
                        .Take(excess))
                    {
                        this.Revoke(lease);
                        revoked.Add(lease.Record.HolderKey);
                    }
                }
                this.pools.Apply(prepared.Imported);
                // Raising the floor to the signing date keeps later validity decisions from using
                // a time earlier than the token's signing.
                this.utcFloor = Max(this.utcFloor, prepared.Imported.Claims.SignDate);
                // Existing leases of the pool are rewritten with the imported product class and
                // product, so later responses and the journal reflect the new token.
                foreach (var lease in this.leases.Values.Where(l => l.Record.PoolId == prepared.Imported.PoolId).ToArray())
                    this.leases[lease.Record.LeaseId] = lease with
                    {
                        Record = lease.Record with
                        {
                            ProductClass = prepared.Imported.ProductClass,
                            Product = prepared.Imported.Product
                        }
                    };
                this.Commit();
            }
            // Pool reports the preparation error text when there is one, otherwise "ok".
            return new { imported = prepared.Replaced, pool = prepared.Error ?? "ok", seats = this.Seats(), revoked };
        });
    }

    public Task<object> RemovePoolAsync(string poolId, bool force = false)
    {
        return this.Execute(() =>
        {
            this.Expire();
            if (this.pools.Find(poolId) is null)
                throw new LeaseServerException(404, "pool not found");
            // Any lease in the pool, revoked ones included, blocks removal unless force is set.
            if (this.leases.Values.Any(l => l.Record.PoolId == poolId) && !force)
                throw new LeaseServerException(409, "pool holds leases");
            // Forced removal marks leases revoked rather than deleting them, so their holders get
            // 410 on the next heartbeat.
            foreach (var lease in this.leases.Values.Where(l => l.Record.PoolId == poolId).ToArray())
                this.Revoke(lease);
            this.pools.Remove(poolId);
            this.Commit();
            return new { removed = poolId, seats = this.Seats() };
        });
    }

    public Task<object> CreatePairCodeAsync(string? name = null)
    {
        return this.Execute(() =>
        {
            if (name?.Length > 128) throw new LeaseServerException(400, "invalid request");
            // Codes at least 10 minutes old are dropped before the cap check, so expired codes
            // never count toward the limit of 500.
            foreach (var stale in this.pairCodes
                .Where(p => this.time.GetElapsedTime(p.Value.Started) >= TimeSpan.FromMinutes(10)).Select(p => p.Key).ToArray())
                this.pairCodes.Remove(stale);
            if (this.pairCodes.Count >= 500) throw new LeaseServerException(429, "too many pairing codes outstanding");
            // Only the hash of the 16 random bytes' encoding is stored; the plaintext code is
            // returned once.
            var code = Es256TokenVerifier.Encode(RandomNumberGenerator.GetBytes(16));
            var record = new PairCode(Hash(code), name, this.time.GetTimestamp());
            this.pairCodes.Add(record.Hash, record);
            this.Commit();
            // The 600 seconds match the 10-minute age limit applied here and in PairAsync.
            return new { code, expiresInSeconds = 600, serverId = this.serverId };
        });
    }

    public Task<object> PairAsync(string code, string instanceKey)
    {
        return this.Execute(() =>
        {
            if (!ValidInstance(instanceKey) || code is null || code.Length > 128)
                throw new LeaseServerException(400, "invalid request");
            var hash = Hash(code);
            // The code is removed before its age is checked, so every presented code is
            // single-use, even an expired one.
            if (!this.pairCodes.Remove(hash, out var pending)
                || this.time.GetElapsedTime(pending.Started) >= TimeSpan.FromMinutes(10))
                throw new LeaseServerException(401, "pairing code rejected");
            // Earlier active pairings of the same instance are unpaired, which also revokes their
            // leases, so the new pairing replaces them.
            foreach (var old in this.clients.Values.Where(c => c.InstanceKey == instanceKey && !c.Unpaired).ToArray())
                this.Unpair(old);
            var secret = Es256TokenVerifier.Encode(RandomNumberGenerator.GetBytes(32));
            // Arguments are id, instance, hash of the secret, a fresh entitlement id (checked
            // later by EntitlementAsync), Unpaired false, and the name held by the pairing code.
            var record = new ClientRecord(Guid.NewGuid().ToString("N"), instanceKey, Hash(secret),
                Guid.NewGuid().ToString("N"), false, pending.Name);
            this.clients.Add(record.Id, record);
            this.Commit();
            return new { clientKey = secret, clientKeyId = record.Id, instanceKey };
        });
    }

    public Task<object> UnpairAsync(string id)
    {
        return this.Execute(() =>
        {
            // An already unpaired client is accepted again, so repeat calls succeed.
            if (!this.clients.TryGetValue(id, out var client))
                throw new LeaseServerException(404, "paired instance not found");
            this.Unpair(client);
            this.Commit();
            return new
            {
                unpaired = id,
                current = true,
                holders = this.Holders().Where(l => l.HolderKey.StartsWith(client.InstanceKey + ":", StringComparison.Ordinal))
            };
        });
    }

    private void Unpair(ClientRecord client)
    {
        // The record is kept with Unpaired set so Authenticate stops accepting its secret.
        this.clients[client.Id] = client with { Unpaired = true };
        // Leases are revoked, not removed; they keep their seats until released or expired.
        foreach (var lease in this.leases.Values.Where(l => l.Record.InstanceKey == client.InstanceKey).ToArray())
            this.Revoke(lease);
    }

    public Task<object> EntitlementAsync(string clientKey, string instanceKey, string? entitlementId = null, string? knownFloatingJti = null)
    {
        return this.Execute(() =>
        {
            // Authentication runs before the instance check, so a bad key gets 401 first, and a
            // key paired to another instance gets 403.
            var client = this.Authenticate(clientKey, instanceKey);
            if (!ValidInstance(instanceKey))
                throw new LeaseServerException(400, "invalid request");
            if (entitlementId is not null && entitlementId != client.EntitlementId)
                throw new LeaseServerException(403, "entitlement mismatch");
            var pool = this.pools.ChooseEntitlement(this.Now())
                ?? throw new LeaseServerException(503, "no floating entitlement is available");
            var claims = this.TokenClaims(pool, client, FloatingEntitlementServerProof.Audience);
            claims["entitlementId"] = client.EntitlementId;
            var effective = FloatingPoolStore.Effective(pool, this.Now());
            claims["licenseType"] = effective.LicenseType;
            claims["maxSignals"] = effective.MaxSignals;
            claims["cadMaxBytes"] = effective.CadMaxBytes;
            claims["jtMaxBytes"] = effective.JtMaxBytes;
            if (effective.ExpiresAt is { } expiresAt)
                claims["floatingExpiresAt"] = expiresAt.ToString("O");
            var response = ProductResponse(pool);
            response["entitlementId"] = client.EntitlementId;
            response["proof"] = this.key.Sign(pool, FloatingEntitlementServerProof.Algorithm, claims);
            response["timeoutSeconds"] = this.options.TimeoutSeconds;
            // The full token is sent only when the client's known token id differs from the
            // pool's; a null known id always receives it.
            if (knownFloatingJti != pool.Claims.TokenId) response["token"] = pool.Token;
            return response;
        });
    }

    public Task<object> AcquireAsync(string clientKey, string instanceKey,
        string holderId, string? replacesHolderId = null, string hostname = "", string version = "")
    {
        return this.Execute(() => this.Acquire(clientKey, instanceKey, holderId, replacesHolderId, hostname, version));
    }

    public Task<object> HeartbeatAsync(string clientKey, string leaseId, string holderKey,
        string? knownFloatingJti = null)
    {
        return this.Execute(() =>
        {
            // No instance is passed here; Owned enforces ownership through the holder key prefix
            // and the lease record.
            var client = this.Authenticate(clientKey);
            // Expiring first means a lease past its timeout gets 404 from Owned instead of being
            // renewed.
            this.Expire();
            var lease = this.Owned(client, leaseId, holderKey);
            // Revoked leases are never renewed; the holder must release with revocationAck set.
            if (lease.Record.Revoked) throw new LeaseServerException(410, "lease was revoked");
            // Renewal changes only the in-memory start time, which Commit does not persist, so
            // heartbeats write nothing to the journal.
            var renewed = this.Renew(lease);
            var includeFloating = this.pools.Find(lease.Record.PoolId).Claims.TokenId != knownFloatingJti;
            return this.LeaseResponse(renewed, client, includeFloating);
        });
    }

    public Task<object> ReleaseAsync(string clientKey, string? leaseId, string? holderKey, bool revocationAck = false)
    {
        return this.Execute(() =>
        {
            var client = this.Authenticate(clientKey);
            this.Expire();
            // The prefix check comes before any lookup, so a foreign holder key is rejected even
            // for an unknown lease id.
            if (holderKey is null || !holderKey.StartsWith(client.InstanceKey + ":", StringComparison.Ordinal))
                throw new LeaseServerException(403, "lease does not belong to this client");
            if (string.IsNullOrWhiteSpace(leaseId) || leaseId.Length > 128)
                throw new LeaseServerException(400, "invalid request");
            // An unknown lease id, for example one that already expired, counts as released, so
            // repeat releases succeed.
            if (!this.leases.TryGetValue(leaseId, out var removed)) return new { released = true };
            var lease = this.Owned(client, leaseId, holderKey);
            // A revoked lease is released only once the client acknowledges the revocation.
            if (lease.Record.Revoked && !revocationAck)
                throw new LeaseServerException(410, "revoked lease must be acknowledged before release");
            this.leases.Remove(leaseId);
            this.Commit();
            return new { released = true };
        });
    }

    public Task<object> RevokeAsync(string leaseId)
    {
        return this.Execute(() =>
        {
            this.Expire();
            if (!this.leases.TryGetValue(leaseId, out var lease))
                throw new LeaseServerException(404, "lease not found");
            this.Revoke(lease);
            this.Commit();
            // FreeBy uses the start time, which Revoke leaves unchanged, so the pre-revoke
            // snapshot gives the same answer.
            return new { leaseId, revoked = true, freeBy = this.FreeBy(lease), seats = this.Seats() };
        });
    }

    private void Revoke(ActiveLease lease)
    {
        // The lease stays in the dictionary with Revoked set and keeps its seat until released or
        // expired.
        this.leases[lease.Record.LeaseId] = lease with { Record = lease.Record with { Revoked = true } };
        // TryAdd keeps the first revocation time, so revoking again does not extend a holder's
        // cooldown.
        this.revocationCooldowns.TryAdd(lease.Record.HolderKey, this.time.GetTimestamp());
    }

    public Task<object> LeasesAsync()
    {
        return this.Execute(() =>
        {
            this.Expire();
            return new { seats = this.Seats(), leases = this.Holders() };
        });
    }

    public Task<object> ClientsAsync()
    {
        return this.Execute(() => new
        {
            clients = this.clients.Values.Select(c => new { c.Id, c.InstanceKey, c.Name, c.Unpaired }).ToArray()
        });
    }

    public Task<object> SweepAsync()
    {
        return this.Execute(() =>
        {
            // Example: savedFloor 12:00:00 and Now 12:01:05 cause a commit even when nothing
            // expired, keeping the persisted floor recent.
            if (this.Expire() || this.Now() - this.savedFloor >= TimeSpan.FromMinutes(1)) this.Commit();
            return new { seats = this.Seats() };
        });
    }

    public Task<object> InfoAsync()
    {
        return this.Execute(() =>
        {
            this.Expire();
            var preferred = this.pools.ChooseEntitlement(this.Now());
            // With no preferred pool, the licence type and expiry are reported as null.
            return new LicenseServerInfo(this.serverId, this.Seats(),
                preferred is null ? null : FloatingPoolStore.Effective(preferred, this.Now()).LicenseType,
                preferred?.Claims.ExpiresAt, null);
        });
    }

    private async Task<object> Execute(Func<object> action)
    {
        object result;
        Task currentBarrier;
        lock (this.sync)
        {
            // Availability is checked under the lock, before the action runs.
            if (!this.journal.IsAvailable)
                throw new LeaseServerException(503, "licence store unavailable");
            // Exceptions from the action propagate from here, so rejected requests never wait for
            // the journal.
            result = action();
            // The barrier is read after the action, so it includes any commit the action started,
            // or else the previous pending commit.
            currentBarrier = this.barrier;
        }
        // Awaiting outside the lock lets other requests run during the write; a store failure
        // becomes 503 for every caller awaiting that commit.
        try { await currentBarrier; }
        catch (LeaseStoreUnavailableException)
        {
            throw new LeaseServerException(503, "licence store unavailable");
        }
        return result;
    }

    private void Commit()
    {
        // Pruning first keeps generations of holders without a live lease out of the snapshot.
        this.PruneGenerations();
        this.savedFloor = this.Now();
        // CommitAsync is called under the lock with lists and a dictionary copied eagerly, so
        // later mutations do not change this snapshot and snapshots start in call order.
        this.barrier = this.journal.CommitAsync(new JournalState
        {
            ServerId = this.serverId,
            Pools = this.pools.Pools.Select(p => new PoolRecord(p.Token, p.ProductClass, p.Product)).ToList(),
            Leases = this.leases.Values.Select(l => l.Record).ToList(),
            Clients = this.clients.Values.ToList(),
            Generations = new Dictionary<string, long>(this.generations, StringComparer.Ordinal),
            RevocationCooldowns = this.revocationCooldowns.Keys.ToList(),
            TimeFloor = this.savedFloor,
            LastLeaseSequence = this.leaseSequence
        });
    }

    private ClientRecord Authenticate(string? secret, string? instanceKey = null)
    {
        // Length bounds are checked before hashing; null and keys outside 32 to 128 characters get
        // 401.
        if (secret is null || secret.Length is < 32 or > 128)
            throw new LeaseServerException(401, "invalid client key");
        var hash = Hash(secret);
        // Hex digests are compared in fixed time, and unpaired clients are skipped.
        var client = this.clients.Values.FirstOrDefault(c => !c.Unpaired
            && CryptographicOperations.FixedTimeEquals(Encoding.ASCII.GetBytes(c.SecretHash), Encoding.ASCII.GetBytes(hash)));
        if (client is null)
            throw new LeaseServerException(401, "invalid client key");
        // The instance check applies only when the caller supplies an instance key.
        if (instanceKey is not null && client.InstanceKey != instanceKey)
            throw new LeaseServerException(403, "client belongs to another instance");
        return client;
    }

    private ActiveLease Owned(ClientRecord client, string? leaseId, string? holderKey)
    {
        // Example: a client of instance "abc" may use holder "abc:1" but not "abd:1".
        if (holderKey is null || !holderKey.StartsWith(client.InstanceKey + ":", StringComparison.Ordinal))
            throw new LeaseServerException(403, "lease does not belong to this client");
        if (leaseId is null || !this.leases.TryGetValue(leaseId, out var lease))
            throw new LeaseServerException(404, "lease not found");
        // Client id, instance and the exact holder key must all match the stored record.
        if (lease.Record.ClientKeyId != client.Id || lease.Record.InstanceKey != client.InstanceKey
            || lease.Record.HolderKey != holderKey)
            throw new LeaseServerException(403, "lease does not belong to this client");
        return lease;
    }

    private ActiveLease Renew(ActiveLease lease)
    {
        // Only the start time changes; Since, Generation and the revoked flag stay as recorded.
        var renewed = lease with { Started = this.time.GetTimestamp() };
        this.leases[lease.Record.LeaseId] = renewed;
        return renewed;
    }

    private object LeaseResponse(ActiveLease lease, ClientRecord client, bool includeFloating)
    {
        // A lease whose pool has been removed is answered like a revoked one.
        var pool = this.pools.Find(lease.Record.PoolId)
            ?? throw new LeaseServerException(410, "lease was revoked");
        var claims = this.TokenClaims(pool, client, LeaseServerProof.Audience);
        claims["leaseId"] = lease.Record.LeaseId;
        claims["holderKey"] = lease.Record.HolderKey;
        claims["generation"] = lease.Record.Generation;
        var response = ProductResponse(pool);
        response["leaseId"] = lease.Record.LeaseId;
        response["holderKey"] = lease.Record.HolderKey;
        response["generation"] = lease.Record.Generation;
        response["proof"] = this.key.Sign(pool, LeaseServerProof.Algorithm, claims);
        response["timeoutSeconds"] = this.options.TimeoutSeconds;
        response["heartbeatSeconds"] = this.options.HeartbeatSeconds;
        response["seats"] = this.Seats();
        if (includeFloating) response["token"] = pool.Token;
        return response;
    }

    private Dictionary<string, object?> TokenClaims(FloatingToken pool, ClientRecord client, string use)
    {
        // Starting from the product fields puts class and product under the signature too.
        var claims = ProductResponse(pool);
        // The audience value separates lease proofs from entitlement proofs signed with the same
        // key.
        claims["use"] = use;
        claims["instanceKey"] = client.InstanceKey;
        claims["clientKeyId"] = client.Id;
        claims["pool"] = pool.PoolId;
        claims["licenseId"] = pool.Claims.LicenseId;
        claims["customerId"] = pool.Claims.CustomerId;
        claims["floatingJti"] = pool.Claims.TokenId;
        claims["timeoutSeconds"] = this.options.TimeoutSeconds;
        return claims;
    }

    private static Dictionary<string, object?> ProductResponse(FloatingToken pool)
    {
        var claims = new Dictionary<string, object?> { ["class"] = pool.ProductClass };
        // The product key is omitted when the pool has none.
        if (pool.Product is { } product) claims["product"] = product;
        return claims;
    }

    /// <summary>Returns whether pruning removed expired state needing a commit.</summary>
    private bool Expire()
    {
        // Age is monotonic time since the last start; with TimeoutSeconds 90, a lease renewed 100
        // seconds ago is removed, revoked or not.
        var expired = this.leases.Values
            .Where(l => this.time.GetElapsedTime(l.Started) >= TimeSpan.FromSeconds(this.options.TimeoutSeconds)).ToArray();
        foreach (var lease in expired) this.leases.Remove(lease.Record.LeaseId);
        var expiredCooldowns = this.revocationCooldowns
            .Where(c => this.time.GetElapsedTime(c.Value) >= TimeSpan.FromSeconds(60)).Select(c => c.Key).ToArray();
        foreach (var holder in expiredCooldowns) this.revocationCooldowns.Remove(holder);
        var pruned = this.PruneGenerations();
        return expired.Length > 0 || expiredCooldowns.Length > 0 || pruned;
    }

    /// <summary>
    /// Drops generation records of holders with no live lease.
    /// Returns whether any record was removed.
    /// </summary>
    private bool PruneGenerations()
    {
        // Holder keys are compared ordinally, matching the generations dictionary's keys.
        var live = this.leases.Values.Select(l => l.Record.HolderKey).ToHashSet(StringComparer.Ordinal);
        var stale = this.generations.Keys.Where(k => !live.Contains(k)).ToArray();
        foreach (var key in stale) this.generations.Remove(key);
        return stale.Length > 0;
    }

    private int Used(string poolId) => this.leases.Values.Count(l => l.Record.PoolId == poolId);
    /// <summary>
    /// Used seats count every lease, revoked ones included; example: pools of 5 and 3 seats with 6
    /// leases give 6 used of 8.
    /// </summary>
    private LeaseSeats Seats() => new(this.leases.Count, this.pools.Pools.Sum(p => p.Claims.FloatingSeats!.Value));

    private LeaseHolder[] Holders()
        => this.leases.Values.OrderBy(l => l.Record.Since).ThenBy(l => l.Record.HolderKey, StringComparer.Ordinal)
            .Select(l => new LeaseHolder(l.Record.LeaseId, l.Record.HolderId, l.Record.HolderKey, l.Record.Hostname,
                l.Record.Since, l.Record.Version, l.Record.Revoked, l.Record.Generation, this.FreeBy(l))).ToArray();

    /// <summary>
    /// Example: TimeoutSeconds 90 with a renewal 30 seconds ago gives the current time plus 60
    /// seconds.
    /// </summary>
    private DateTimeOffset FreeBy(ActiveLease lease)
        => this.time.GetUtcNow() + TimeSpan.FromSeconds(this.options.TimeoutSeconds)
            - this.time.GetElapsedTime(lease.Started);

    /// <summary>
    /// Earliest safe clock for validity decisions: monotonic observations only ever
    /// advance the floor; wall-clock values are clamped to it but never lower it.
    /// </summary>
    private DateTimeOffset Now()
        => this.utcFloor = Max(Max(this.time.GetUtcNow(), this.utcFloor),
            this.clockOriginUtc + this.time.GetElapsedTime(this.clockOriginTimestamp));

    /// <summary>
    /// On a tie it returns b, which is the same instant.
    /// </summary>
    private static DateTimeOffset Max(DateTimeOffset a, DateTimeOffset b) => a > b ? a : b;

    /// <summary>
    /// Uppercase hex of SHA-256 over the UTF-8 bytes, always 64 characters, used for pairing codes
    /// and client secrets alike.
    /// </summary>
    private static string Hash(string value) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(value)));

    /// <summary>
    /// Started is a monotonic TimeProvider timestamp, not a wall-clock time, and is not written to
    /// the journal.
    /// </summary>
    private sealed record ActiveLease(LeaseRecord Record, long Started);

    /// <summary>
    /// Started is a monotonic timestamp, used for the 10-minute code lifetime.
    /// </summary>
    private sealed record PairCode(string Hash, string? Name, long Started);
}

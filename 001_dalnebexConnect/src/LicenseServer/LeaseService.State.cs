using System.Text.Json;
using dalnebex.Connect.Licensing;

namespace dalnebex.Connect.LicenseServer;

public sealed partial class LeaseService
{
    /// <summary>Loads the committed journal; leases found there get a fresh timeout from now.</summary>
    public LeaseService(LeaseJournal journal, FloatingPoolStore pools, ServerSigningKey key, System.TimeProvider time, LeaseOptions options)
    {
        this.journal = journal;
        this.pools = pools;
        this.key = key;
        this.time = time;
        this.options = options;
        this.leases = new Dictionary<string, ActiveLease>(StringComparer.Ordinal);
        this.clients = new Dictionary<string, ClientRecord>(StringComparer.Ordinal);
        this.generations = new Dictionary<string, long>(StringComparer.Ordinal);
        this.pairCodes = new Dictionary<string, PairCode>(StringComparer.Ordinal);
        this.revocationCooldowns = new Dictionary<string, long>(StringComparer.Ordinal);
        this.clockOriginUtc = time.GetUtcNow();
        this.clockOriginTimestamp = time.GetTimestamp();
        var state = journal.Load();
        this.serverId = state?.ServerId ?? Guid.NewGuid().ToString("N");
        if (state is not null)
        {
            foreach (var pool in state.Pools ?? new List<PoolRecord>()) pools.Restore(pool);
            var now = time.GetTimestamp();
            foreach (var lease in state.Leases ?? new List<LeaseRecord>())
                if (pools.Find(lease.PoolId) is not null) this.leases[lease.LeaseId] = new ActiveLease(lease, now);
            foreach (var client in state.Clients ?? new List<ClientRecord>()) this.clients[client.Id] = client;
            foreach (var generation in state.Generations ?? new Dictionary<string, long>()) this.generations[generation.Key] = generation.Value;
            foreach (var holder in state.RevocationCooldowns ?? new List<string>()) this.revocationCooldowns[holder] = now;
            this.utcFloor = state.TimeFloor;
            this.leaseSequence = state.LastLeaseSequence;
        }
        foreach (var pool in pools.Pools) this.utcFloor = Max(this.utcFloor, pool.Claims.SignDate);
        this.savedFloor = this.utcFloor;
    }

    /// <summary>An instance key: 1..128 printable characters (line feeds allowed), never the holder separator ':'.</summary>
    public static bool ValidInstance(string? instanceKey) =>
        !string.IsNullOrWhiteSpace(instanceKey) && instanceKey.Length <= 128
        && instanceKey.All(c => c == '\n' || (c >= ' ' && c <= '~' && c != ':'));

    private static bool ValidHolder(string? holderId) =>
        !string.IsNullOrWhiteSpace(holderId) && holderId.Length <= 128
        && holderId.All(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '_' or '.');

    /// <summary>Books one seat for the holder (idempotent for a live holder); a replaced holder's seat is freed first.</summary>
    private object Acquire(string clientKey, string instanceKey, string holderId, string? replacesHolderId, string hostname, string version)
    {
        var client = this.Authenticate(clientKey, instanceKey);
        if (!ValidInstance(instanceKey) || !ValidHolder(holderId) || (replacesHolderId is not null && !ValidHolder(replacesHolderId))
            || hostname?.Length > 255 || version?.Length > 64)
            throw new LeaseServerException(400, "invalid request");
        this.Expire();
        var holderKey = instanceKey + "::" + holderId;
        if (this.revocationCooldowns.ContainsKey(holderKey))
            throw new LeaseServerException(409, "holder was revoked recently; retry later");
        var existing = this.leases.Values.FirstOrDefault(l => l.Record.HolderKey == holderKey);
        if (existing is not null)
        {
            this.Owned(client, existing.Record.LeaseId, holderKey);
            if (existing.Record.Revoked) throw new LeaseServerException(410, "lease was revoked");
            return this.LeaseResponse(this.Renew(existing), client, true);
        }
        if (replacesHolderId is not null)
        {
            var replacedKey = instanceKey + "::" + replacesHolderId;
            var replaced = this.leases.Values.FirstOrDefault(l => l.Record.HolderKey == replacedKey);
            if (replaced is not null)
            {
                this.Owned(client, replaced.Record.LeaseId, replacedKey);
                this.leases.Remove(replaced.Record.LeaseId);
            }
        }
        var now = this.Now();
        var live = this.pools.Pools.Where(p => FloatingPoolStore.Effective(p, now).ExpiresAt is not { } end || end > now).ToArray();
        if (live.Length == 0) throw new LeaseServerException(503, "no floating entitlement is available");
        var pool = live.Where(p => this.Used(p.PoolId) < p.Claims.FloatingSeats!.Value)
            .OrderBy(p => FloatingPoolStore.Effective(p, now).ExpiresAt ?? DateTimeOffset.MaxValue)
            .FirstOrDefault()
            ?? throw new LeaseServerException(409, "all seats are booked", new { seats = this.Seats() });
        var generation = (this.generations.TryGetValue(holderKey, out var previous) ? previous : 0) + 1;
        this.generations[holderKey] = generation;
        this.leaseSequence++;
        var record = new LeaseRecord(Guid.NewGuid().ToString("N"), instanceKey, holderId, client.Id, pool.PoolId, generation,
            hostname ?? string.Empty, version ?? string.Empty, now, false, pool.ProductClass, pool.Product, this.leaseSequence);
        var lease = new ActiveLease(record, this.time.GetTimestamp());
        this.leases.Add(record.LeaseId, lease);
        this.Commit();
        return this.LeaseResponse(lease, client, true);
    }
}

/// <summary>Everything the licence server keeps across restarts.</summary>
internal sealed class JournalState
{
    public string? ServerId { get; set; }
    public List<PoolRecord>? Pools { get; set; }
    public List<LeaseRecord>? Leases { get; set; }
    public List<ClientRecord>? Clients { get; set; }
    public Dictionary<string, long>? Generations { get; set; }
    public List<string>? RevocationCooldowns { get; set; }
    public DateTimeOffset TimeFloor { get; set; }
    public long LastLeaseSequence { get; set; }
}

/// <summary>The journal could not be written; the server answers 503 until it can.</summary>
public sealed class LeaseStoreUnavailableException : IOException
{
    public LeaseStoreUnavailableException(string message, Exception? inner = null) : base(message, inner) { }
}

/// <summary>Durable, user-private JSON journal of the licence server (<c>lease-journal.json</c>), committed in order.</summary>
public sealed class LeaseJournal
{
    public const string FileName = "lease-journal.json";
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    private readonly string path;
    private readonly object gate = new();
    private Task tail = Task.CompletedTask;
    private volatile string? error;

    public LeaseJournal(string directory)
    {
        Directory.CreateDirectory(directory);
        path = Path.Combine(directory, FileName);
    }

    public bool IsAvailable => error is null;

    public string? Error => error;

    internal JournalState? Load()
    {
        try
        {
            if (!File.Exists(path)) return null;
            return JsonSerializer.Deserialize<JournalState>(File.ReadAllText(path), Json);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException)
        {
            error = "the lease journal could not be read";
            return null;
        }
    }

    /// <summary>Queues a write of <paramref name="state"/> after the previous commit; the task faults when the write fails.</summary>
    internal Task CommitAsync(JournalState state)
    {
        var bytes = JsonSerializer.SerializeToUtf8Bytes(state, Json);
        lock (gate)
        {
            tail = tail.ContinueWith(_ =>
            {
                try
                {
                    LicenseServerFiles.WritePrivate(path, bytes);
                    error = null;
                }
                catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
                {
                    error = "the lease journal could not be written";
                    throw new LeaseStoreUnavailableException(error, exception);
                }
            }, CancellationToken.None, TaskContinuationOptions.None, TaskScheduler.Default);
            return tail;
        }
    }

    /// <summary>Renames a flushed temporary file over the target.</summary>
    public static void RenameDurably(string temporaryPath, string path)
    {
        File.Move(temporaryPath, path, overwrite: true);
        if (!OperatingSystem.IsWindows())
        {
            // Flush the directory entry as well where the platform allows opening directories.
            try
            {
                using var directory = new FileStream(Path.GetDirectoryName(Path.GetFullPath(path))!, FileMode.Open, FileAccess.Read);
                directory.Flush(flushToDisk: true);
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { }
        }
    }
}

/// <summary>What a floating pool grants right now.</summary>
public sealed record FloatingEffective(string LicenseType, int MaxSignals, long CadMaxBytes, long JtMaxBytes, DateTimeOffset? ExpiresAt);

/// <summary>The imported floating tokens, one pool per licence id, each bound to this server's signing key.</summary>
public sealed class FloatingPoolStore
{
    private static readonly TimeSpan AnnualGrace = TimeSpan.FromDays(30);
    private readonly FloatingTokenValidator validator;
    private readonly ServerSigningKey key;
    private readonly Dictionary<string, FloatingToken> pools = new(StringComparer.Ordinal);
    private readonly object gate = new();

    public FloatingPoolStore(FloatingTokenValidator validator, ServerSigningKey key)
    {
        this.validator = validator;
        this.key = key;
    }

    public sealed record Prepared(FloatingToken? Imported, bool Replaced, string? Error);

    public IReadOnlyCollection<FloatingToken> Pools
    {
        get { lock (gate) return pools.Values.ToArray(); }
    }

    /// <summary>Validates a token (signature, machine binding, this server's key); <c>Replaced</c> says whether applying it changes the pools.</summary>
    public Prepared PrepareImport(string? token)
    {
        var result = validator.Validate(token);
        if (!result.IsValid) return new Prepared(null, false, result.Error ?? "invalid license token");
        var floating = result.Floating!;
        if (!key.Covers(floating)) return new Prepared(null, false, "the floating license is bound to another license server");
        if (floating.Claims.Product == ConnectLicenseProduct.Unknown) return new Prepared(floating, false, "supportedLicenseRequired");
        var existing = Find(floating.PoolId);
        if (existing is not null && existing.Claims.SignDate > floating.Claims.SignDate)
            return new Prepared(null, false, "a newer token of this license is already imported");
        return new Prepared(floating, existing?.Token != floating.Token, null);
    }

    public void Apply(FloatingToken token)
    {
        lock (gate) pools[token.PoolId] = token;
    }

    /// <summary>Re-validates a journaled pool (without the machine binding); invalid records are dropped.</summary>
    internal void Restore(PoolRecord record)
    {
        var result = validator.ValidateChainRoot(record.Token);
        if (result.IsValid && key.Covers(result.Floating!)) Apply(result.Floating! with { Product = record.Product });
    }

    public FloatingToken? Find(string poolId)
    {
        lock (gate) return pools.TryGetValue(poolId, out var pool) ? pool : null;
    }

    public bool Remove(string poolId)
    {
        lock (gate) return pools.Remove(poolId);
    }

    /// <summary>The pool entitlements are served from: lifetime first, then the one valid longest.</summary>
    public FloatingToken? ChooseEntitlement(DateTimeOffset now) => Pools
        .Select(pool => (pool, effective: Effective(pool, now)))
        .Where(item => item.effective.ExpiresAt is not { } end || end > now)
        .OrderBy(item => item.effective.ExpiresAt is null ? 0 : 1)
        .ThenByDescending(item => item.effective.ExpiresAt)
        .Select(item => item.pool)
        .FirstOrDefault();

    public static FloatingEffective Effective(FloatingToken pool, DateTimeOffset now)
    {
        var claims = pool.Claims;
        var type = claims.LicenseType switch
        {
            ConnectLicenseType.Lifetime => ConnectLicenseContract.LifetimeType,
            ConnectLicenseType.Annual => claims.ExpiresAt is { } until && now > until ? "annual-grace" : ConnectLicenseContract.AnnualType,
            _ => ConnectLicenseContract.CommunityType
        };
        DateTimeOffset? expires = claims.LicenseType == ConnectLicenseType.Annual && claims.ExpiresAt is { } end ? end + AnnualGrace : null;
        var media = claims.LicenseType == ConnectLicenseType.Community;
        var signals = claims.Product == ConnectLicenseProduct.ConnectInterface && claims.LicenseType != ConnectLicenseType.Community ? int.MaxValue : claims.MaxSignals;
        return new FloatingEffective(type, signals,
            claims.CadMaxBytes ?? (media ? 25L * 1024 * 1024 : 0),
            claims.JtMaxBytes ?? (media ? 12L * 1024 * 1024 : 0),
            expires);
    }
}

/// <summary>JWS kinds the server signs: <c>typ</c> (named Algorithm by the callers) and <c>use</c>.</summary>
public static class LeaseServerProof
{
    public const string Algorithm = "rv-connect-lease+jws";
    public const string Audience = "lease";
}

public static class FloatingEntitlementServerProof
{
    public const string Algorithm = "rv-connect-entitlement+jws";
    public const string Audience = "entitlement";
}

public static class LicenseCodes
{
    public const string ProtocolError = "protocol_error";
}

public static class LicenseAdminRoutes
{
    public const string Prefix = "/v1/admin";
    public const string Events = "/v1/admin/events";
}

public static class ConfigurationKeys
{
    public const string LeaseTtlSeconds = "LicenseServer:HeartbeatSeconds";
    public const string UnverifiableGraceSeconds = "LicenseServer:LeaseTimeoutSeconds";
    public const string TlsCertificatePath = "LicenseServer:TlsCertificatePath";
    public const string TlsCertificatePassword = "LicenseServer:TlsCertificatePassword";
}

public static class CliJsonFields
{
    public const string Code = "code";
}

/// <summary>Error codes the licence server and its clients report.</summary>
public static class LicenseError
{
    public const string ServerUnreachable = "license_server_unreachable";
    public const string TlsHandshakeFailed = "tls_handshake_failed";
    public const string CredentialMismatch = "credential_mismatch";
    public const string CertificatePinMismatch = "certificate_pin_mismatch";
    public const string ArtifactNotFound = "artifact_not_found";
    public const string LeaseConflict = "lease_conflict";
    public const string TransportOffline = "transport_offline";
    public const string TransportMismatch = "transport_mismatch";
    public const string ConversionCapacity = "conversion_capacity";
    public const string TransportUnreachable = "transport_unreachable";
    public const string ValidationFailed = "validation_failed";
    public const string JobNotFound = "job_not_found";
    public const string AdminEndpoint = "admin_endpoint";
}

public static class RegistryError
{
    public const string Prefix = "registry_";
}

public static class LicenseServerEndpointExtensions
{
    public static WebApplication MapLicenseServerEndpoints(this WebApplication app)
    {
        dalnebex.Connect.Api.LicenseServerEndpoints.Map(app);
        return app;
    }

    /// <summary>Answers 404 unless the request reached the loopback admin listener (the host middleware checks the admin secret).</summary>
    public static RouteHandlerBuilder RequireLocalAdmin(this RouteHandlerBuilder builder)
    {
        builder.AddEndpointFilter(async (context, next) =>
        {
            var http = context.HttpContext;
            var listeners = http.RequestServices.GetService(typeof(LicenseServerListeners)) as LicenseServerListeners;
            var remote = http.Connection.RemoteIpAddress;
            if (listeners is null || http.Connection.LocalPort != listeners.AdminPort || remote is null || !System.Net.IPAddress.IsLoopback(remote))
                return Results.NotFound();
            return await next(context);
        });
        return builder;
    }
}

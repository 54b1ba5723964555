using System.Threading.Tasks;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using dalnebex.Connect.Config;
using dalnebex.Connect.Core;

namespace dalnebex.Connect.Protocols.Fmi;

/// <summary>A client's time-bounded use of an FMU interface. After expiry the reaper removes the
/// interface.</summary>
public sealed record FmuLease(string LeaseId, string InterfaceId, string InstanceKey, DateTimeOffset ExpiresAt);

/// <summary>In-memory registry of FMU leases. An interface whose leases are gone is reaped, so an
/// app that crashed or stopped heartbeating does not leak a running FMU forever.</summary>
public sealed class FmuLeaseRegistry
{
    private readonly object _lock = new();
    private readonly Func<DateTimeOffset> _clock;
    private readonly Dictionary<string, FmuLease> _leases = new(StringComparer.Ordinal);
    private readonly Dictionary<string, DateTimeOffset> _unleasedSince = new(StringComparer.Ordinal);
    private readonly HashSet<string> _everLeased = new(StringComparer.Ordinal);

    public TimeSpan Ttl { get; }

    public FmuLeaseRegistry(FmuOptions options, Func<DateTimeOffset>? clock = null)
    {
        Ttl = TimeSpan.FromSeconds(options.LeaseTtlSeconds);
        _clock = clock ?? (() => DateTimeOffset.UtcNow);
    }

    public DateTimeOffset Now => _clock();

    public FmuLease Acquire(string interfaceId, string instanceKey)
    {
        lock (_lock)
        {
            var lease = new FmuLease(Guid.NewGuid().ToString("N"), interfaceId, instanceKey, _clock() + Ttl);
            _leases[lease.LeaseId] = lease;
            // A lease ends any grace period. From now on the interface is reaped as soon as its
            // leases are gone, not after a TTL.
            _unleasedSince.Remove(interfaceId);
            _everLeased.Add(interfaceId);   // a lease existed at least once - eligible for death detection
            return lease;
        }
    }

    /// <summary>The lease when it exists and has not expired; an expired entry counts as absent
    /// (the reaper removes it).</summary>
    public FmuLease? Find(string leaseId)
    {
        // Expiry is exclusive: a lease whose ExpiresAt equals now is already absent, matching
        // Renew and CollectOrphans.
        lock (_lock) return _leases.TryGetValue(leaseId, out var l) && l.ExpiresAt > _clock() ? l : null;
    }

    /// <summary>Push the expiry out by Ttl; null if unknown or already expired.</summary>
    public FmuLease? Renew(string leaseId)
    {
        lock (_lock)
        {
            if (!_leases.TryGetValue(leaseId, out var l) || l.ExpiresAt <= _clock()) return null;
            // The new expiry counts from now, not from the old one. With Ttl 60 s, renewing with
            // 10 s left gives 60 s, not 70 s.
            var renewed = l with { ExpiresAt = _clock() + Ttl };
            _leases[leaseId] = renewed;
            return renewed;
        }
    }

    /// <summary>Remove a lease. Returns the (interfaceId, noOtherValidLease) pair when the lease
    /// existed - the caller stops the FMU when no other lease keeps the file alive; null otherwise.</summary>
    public (string InterfaceId, bool NoOthersRemain)? Release(string leaseId)
    {
        lock (_lock)
        {
            if (!_leases.Remove(leaseId, out var lease)) return null;
            var now = _clock();
            // Only unexpired leases count, so an expired lease the reaper has not dropped yet does
            // not keep the FMU running.
            var noOthers = !_leases.Values.Any(l => l.InterfaceId == lease.InterfaceId && l.ExpiresAt > now);
            return (lease.InterfaceId, noOthers);
        }
    }

    /// <summary>Forget every lease and per-interface timer of an interface.</summary>
    public void Forget(string interfaceId)
    {
        lock (_lock)
        {
            foreach (var key in _leases.Values.Where(l => l.InterfaceId == interfaceId).Select(l => l.LeaseId).ToList())
                _leases.Remove(key);
            _unleasedSince.Remove(interfaceId);
            _everLeased.Remove(interfaceId);
        }
    }

    public int CountValid(string interfaceId)
    {
        lock (_lock) { var now = _clock(); return _leases.Values.Count(l => l.InterfaceId == interfaceId && l.ExpiresAt > now); }
    }

    /// <summary>Drops expired leases and returns the managed interfaces without a lease: at once when
    /// a lease existed before, otherwise once they have stayed unleased for the TTL.</summary>
    public IReadOnlyList<string> CollectOrphans(IEnumerable<string> managedInterfaceIds)
    {
        lock (_lock)
        {
            var now = _clock();
            // Expired leases are dropped first so the check below counts only valid ones. ToList
            // snapshots the keys because removing from a Dictionary while enumerating it throws.
            foreach (var id in _leases.Values.Where(l => l.ExpiresAt <= now).Select(l => l.LeaseId).ToList())
                _leases.Remove(id);

            var managed = managedInterfaceIds.ToHashSet(StringComparer.Ordinal);
            // Timers of interfaces that are no longer managed are discarded. This keeps the map
            // from growing, and an id that returns starts a fresh grace period.
            foreach (var id in _unleasedSince.Keys.Where(id => !managed.Contains(id)).ToList())
                _unleasedSince.Remove(id);

            var orphans = new List<string>();
            foreach (var id in managed)
            {
                if (_leases.Values.Any(l => l.InterfaceId == id))
                {
                    _unleasedSince.Remove(id);
                    continue;
                }

                // An interface that once had a lease is reaped on the first sweep that finds no
                // valid lease for it, with no grace period.
                if (_everLeased.Contains(id)) orphans.Add(id); // had a client, gone now -> reap
                else
                {
                    // A never-leased interface gets one TTL to receive its first lease, counted
                    // from the first sweep that saw it unleased. With Ttl 60 s and a 5 s sweep, an
                    // interface first seen at t=10 s is reaped by the sweep at t=70 s.
                    if (!_unleasedSince.TryGetValue(id, out var since)) _unleasedSince[id] = since = now;
                    if (now - since >= Ttl) orphans.Add(id);
                }
            }

            return orphans;
        }
    }
}

/// <summary>Background watchdog that deletes leased FMU interfaces whose leases are gone.</summary>
public sealed class FmuLeaseReaper : BackgroundService
{
    private static readonly ConfigValidationProfile ReaperProfile =
        ConfigValidationProfile.Legacy("FmuLeaseReaper", null);

    private readonly FmuLeaseRegistry _leases;
    private readonly ConfigStore _configStore;
    private readonly FmuOptions _options;
    private readonly ILogger<FmuLeaseReaper> _logger;

    public FmuLeaseReaper(FmuLeaseRegistry leases, ConfigStore configStore, FmuOptions options, ILogger<FmuLeaseReaper> logger)
    {
        _leases = leases; _configStore = configStore; _options = options; _logger = logger;
    }

    /// <summary>
    /// Only FMI interfaces with a non-empty instance key are managed and can be reaped. The type
    /// match ignores case.
    /// </summary>
    public static IEnumerable<string> ManagedInterfaceIds(ConnectConfig config) =>
        config.Interfaces.Where(i => string.Equals(i.Type, InterfaceTypes.Fmi, StringComparison.OrdinalIgnoreCase)
                                     && !string.IsNullOrEmpty(i.Fmi?.InstanceKey))
                      .Select(i => i.Id);

    /// <summary>One sweep: removes every orphaned interface from the configuration and forgets
    /// its leases.</summary>
    public async Task<IReadOnlyList<string>> ReapOnceAsync(CancellationToken ct = default)
    {
        var orphans = _leases.CollectOrphans(ManagedInterfaceIds(_configStore.Config));
        if (orphans.Count == 0) return orphans;

        var set = orphans.ToHashSet(StringComparer.Ordinal);
        await _configStore.ApplyAsync(null, draft =>
        {
            foreach (var id in set) draft.RemoveInterface(id);
            return Array.Empty<string>();
        }, ReaperProfile, null, ct);

        // Leases are forgotten only after the configuration change has succeeded. If ApplyAsync
        // throws, the ids keep their lease state and are reported again on the next sweep.
        foreach (var id in orphans)
        {
            _leases.Forget(id);
            _logger.LogInformation("FMU interface {Id} reaped (no valid lease)", id);
        }
        return orphans;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        var interval = TimeSpan.FromSeconds(_options.ReaperIntervalSeconds);
        while (!stoppingToken.IsCancellationRequested)
        {
            // The delay comes first, so the first sweep runs one interval after start.
            try { await Task.Delay(interval, stoppingToken); await ReapOnceAsync(stoppingToken); }
            catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested) { break; }
            catch (Exception ex)   // this sweep logs and waits for the next one
            { _logger.LogWarning(ex, "FMU lease reaper sweep failed"); }
        }
    }
}

/// <summary>Options from the FMUManager configuration section.</summary>
public sealed class FmuOptions
{
    public long MaxUploadBytes { get; init; } = 268_435_456;                  // 256 MiB zip
    public long MaxExtractedBytes { get; init; } = 1_073_741_824;             // 1 GiB
    public int MaxEntries { get; init; } = 10_000;
    public long MaxModelDescriptionBytes { get; init; } = 16 * 1024 * 1024;
    public int UploadRateLimitPerMinute { get; init; } = 30;
    public int LeaseTtlSeconds { get; init; } = 60;
    public double ReaperIntervalSeconds { get; init; } = 5;
    /// <summary>Store root for FMUs; null when the setting is empty.</summary>
    public string? StorePath { get; init; }

    public static FmuOptions From(IConfiguration configuration)
    {
        var s = configuration.GetSection("FMUManager");
        var defaults = new FmuOptions();
        return new FmuOptions
        {
            MaxUploadBytes = Positive(s["MaxUploadBytes"], defaults.MaxUploadBytes),
            MaxExtractedBytes = Positive(s["MaxExtractedBytes"], defaults.MaxExtractedBytes),
            MaxEntries = (int)Positive(s["MaxEntries"], defaults.MaxEntries),
            MaxModelDescriptionBytes = Positive(s["MaxModelDescriptionBytes"], defaults.MaxModelDescriptionBytes),
            UploadRateLimitPerMinute = (int)Positive(s["UploadRateLimitPerMinute"], defaults.UploadRateLimitPerMinute),
            LeaseTtlSeconds = (int)Positive(s["LeaseTtlSeconds"], defaults.LeaseTtlSeconds),
            ReaperIntervalSeconds = double.TryParse(s["ReaperIntervalSeconds"], System.Globalization.NumberStyles.Float,
                                                   System.Globalization.CultureInfo.InvariantCulture, out var d) && d > 0
                ? d : defaults.ReaperIntervalSeconds,
            StorePath = string.IsNullOrWhiteSpace(s["StorePath"]) ? null
                : System.IO.Path.GetFullPath(Environment.ExpandEnvironmentVariables(s["StorePath"]!.Trim())),
        };
    }

    /// <summary>
    /// Missing, non-numeric, zero or negative settings fall back to the default.
    /// </summary>
    private static long Positive(string? raw, long fallback) =>
        long.TryParse(raw, System.Globalization.NumberStyles.Integer,
                      System.Globalization.CultureInfo.InvariantCulture, out var v) && v > 0 ? v : fallback;
}

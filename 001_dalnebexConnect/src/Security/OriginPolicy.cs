using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using dalnebex.Connect.Config;
using dalnebex.Connect.Core;

namespace dalnebex.Connect.Security;

/// <summary>
/// The origin trust decision in ONE place: loopback, the simulator's own origin, configured origins, origins paired
/// at runtime and the fixed dalnebex origins. Unparseable Origin -> rejected.
/// </summary>
public sealed class OriginPolicy
{
    private readonly IConfiguration _configuration;
    private readonly ConfigStore _store;
    private readonly BridgePairingService _pairing;
    private readonly ILogger<OriginPolicy> _logger;
    private long _snapshotVersion;
    private readonly object _gate = new();
    private readonly HashSet<string> _ownHosts = new(StringComparer.OrdinalIgnoreCase);
    private readonly object _refreshGate = new();
    private volatile IReadOnlyList<string> _configured = Array.Empty<string>();

    public OriginPolicy(
        IConfiguration configuration,
        ConfigStore store,
        BridgePairingService pairing,
        ILogger<OriginPolicy> logger)
    {
        _configuration = configuration;
        _store = store;
        _pairing = pairing;
        _logger = logger;
        // Builds the snapshot before subscribing, so Classify never runs against the initial empty
        // array.
        Refresh();
        store.SecuritySettingsChanged += NotifyChanged;
        pairing.OriginRevoked += _ => NotifyChanged();

        // The plain host name goes in right away. The reverse-lookup name arrives later, so
        // OwnHostNames can grow after construction.
        AddOwnHost(SafeHostName());

        // GetHostEntry blocks, so the reverse lookup runs off the constructing thread.
        _ = Task.Run(() =>
        {
            try
            {
                var entries = System.Net.Dns.GetHostEntry(SafeHostName());
                AddOwnHost(entries.HostName);
            }
            catch (Exception dnsEx)
            {
                // On failure the set keeps only the local host name.
                _logger.LogDebug(dnsEx, "OriginPolicy: own-host names resolved from the local host name only.");
            }
        });
    }

    /// <summary>Adds host names this simulator answers to.</summary>
    internal void AddOwnHostNames(params string[] names)
    {
        foreach (var name in names)
        {
            AddOwnHost(name);
        }
    }

    /// <summary>Fires after the security settings change or a paired origin is revoked.</summary>
    public event Action? Changed;

    /// <summary>Configured origins: the trusted origins from the configuration, then the persisted ones.</summary>
    public IReadOnlyList<string> ConfiguredOrigins => _configured;

    /// <summary>
    /// Host names this simulator answers to: Dns.GetHostName() and the name it resolves to.
    /// </summary>
    public IReadOnlyCollection<string> OwnHostNames
    {
        get
        {
            lock (_gate)
            {
                return _ownHosts.ToArray();
            }
        }
    }

    /// <summary>
    /// True while the allowed-origins setting holds the bare "*": everything is allowed and the pairing prompt never
    /// shows.
    /// </summary>
    public bool LegacyWildcard => (_configuration.GetSection(ConnectConfig.ConfigSection)
                                       .Get<string[]>() ?? Array.Empty<string>())
        .Any(entry => entry?.Trim() == "*");

    /// <summary>
    /// Interlocked.Read keeps the 64-bit read atomic on 32-bit runtimes.
    /// </summary>
    internal long SnapshotVersion => Interlocked.Read(ref _snapshotVersion);

    /// <summary>
    /// Recomputes the configured-origin snapshot and bumps the snapshot version.
    /// </summary>
    public void Refresh()
    {
        // Serializes refreshes so that two concurrent ones cannot publish an older array after a
        // newer one.
        lock (_refreshGate)
        {
            var fromFile = (_store.Config.AllowedOrigins ?? new List<string>()).ToArray();
            // Configuration origins come first. Persisted entries are appended after
            // normalization, and exact duplicates are skipped.
            var sources = new List<string>(Program.ResolveTrustedOrigins(_configuration));
            foreach (var raw in fromFile)
            {
                var normalized = Program.NormalizeOrigin(raw);
                // Persisted entries that fail to normalize are dropped silently.
                if (normalized != null && !sources.Contains(normalized, StringComparer.Ordinal))
                {
                    sources.Add(normalized);
                }
            }

            _configured = sources.ToArray(); // single reference swap - readers never see a half-built array
            Interlocked.Increment(ref _snapshotVersion);
        }
    }

    /// <returns>
    /// The reason a request's Origin is trusted, <see cref="OriginReason.NoOrigin"/> without an Origin header, or
    /// <see cref="OriginReason.Rejected"/>.
    /// </returns>
    public OriginReason Classify(string? originHeader, HostString host, string scheme, bool allowSameOrigin, bool includePaired, bool includeDalnebex = true)
    {
        // Only a missing header counts as NoOrigin. Any present value, even an unparseable one,
        // must pass the rungs below.
        if (originHeader == null)
        {
            return OriginReason.NoOrigin;
        }

        var origin = Program.NormalizeOrigin(originHeader);
        if (origin == null)
        {
            return OriginReason.Rejected;
        }

        // Before the Configured/Paired tables: a user config can never shadow the fixed loopback rung.
        if (Program.IsLoopbackOrigin(origin))
        {
            return OriginReason.Loopback;
        }

        if (allowSameOrigin && host.HasValue)
        {
            var own = Program.NormalizeOrigin(scheme + "://" + host.Value);
            if (own != null && string.Equals(origin, own, StringComparison.OrdinalIgnoreCase))
            {
                return OriginReason.SameOrigin;
            }
        }

        // foreach holds the array it started with, so a concurrent Refresh does not affect this
        // loop.
        foreach (var entry in _configured)
        {
            if (string.Equals(origin, entry, StringComparison.OrdinalIgnoreCase))
            {
                return OriginReason.Configured;
            }
        }

        // The order of the checks decides which reason is reported when an origin matches more
        // than one source.
        if (includePaired && _pairing.IsAllowed(origin))
        {
            return OriginReason.Paired;
        }

        if (includeDalnebex && IsDalnebexOrigin(origin))
        {
            return OriginReason.Dalnebex;
        }

        return OriginReason.Rejected;
    }

    /// <summary>True while the origin is still configured or paired.</summary>
    public bool IsStillTrusted(string normalizedOrigin) =>
        _configured.Contains(normalizedOrigin, StringComparer.OrdinalIgnoreCase) ||
        _pairing.IsAllowed(normalizedOrigin);

    /// <summary>
    /// The CORS predicate: loopback, configured, paired and the fixed dalnebex origins. Never a wildcard.
    /// </summary>
    public bool IsCorsOriginAllowed(string? origin) =>
        Classify(origin, default, scheme: "", allowSameOrigin: false, includePaired: true, includeDalnebex: true) is
            OriginReason.Loopback or OriginReason.Configured or OriginReason.Paired or OriginReason.Dalnebex;

    /// <summary>
    /// Normalizes again so raw header values can be passed in.
    /// </summary>
    public static bool IsDalnebexOrigin(string origin)
    {
        var normalized = Program.NormalizeOrigin(origin);
        return normalized != null && DalnebexOrigins.Contains(normalized, StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Whether <paramref name="originHeader"/> has the host and port this simulator itself is being reached on.
    /// </summary>
    public static bool IsSameHostOrigin(string? originHeader, HostString host)
    {
        var origin = Program.NormalizeOrigin(originHeader);
        // A missing Host header or an origin that is not an absolute URI is never treated as the
        // same host.
        if (origin == null || !host.HasValue || !Uri.TryCreate(origin, UriKind.Absolute, out var uri))
        {
            return false;
        }

        // Only the host is compared here. The scheme is not checked.
        if (!string.Equals(uri.Host, host.Host, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        // Reached on the default port of its own scheme, so the host header carries none.
        return host.Port is { } expected ? uri.Port == expected : uri.IsDefaultPort;
    }

    /// <summary>
    /// True for a path of the form <c>/api/models/fmu/{sha}/trust</c> (the FMU trust routes).
    /// </summary>
    public static bool IsFmuTrustPath(PathString path)
    {
        // "/api/models/fmu/abc/trust" splits into six segments, and the first one is empty. A
        // trailing slash adds a seventh segment, and an empty sha segment fails.
        var segments = (path.Value ?? string.Empty).Split('/');
        return segments.Length == 6 &&
               segments[0].Length == 0 &&
               segments[1].Equals("api", StringComparison.OrdinalIgnoreCase) &&
               segments[2].Equals("models", StringComparison.OrdinalIgnoreCase) &&
               segments[3].Equals("fmu", StringComparison.OrdinalIgnoreCase) &&
               segments[4].Length > 0 &&
               segments[5].Equals("trust", StringComparison.OrdinalIgnoreCase);
    }

    public static bool IsOfficialWebOrigin(string origin)
    {
        var normalized = Program.NormalizeOrigin(origin);
        return normalized != null && dalnebex.Connect.Api.FmuEndpoints.OfficialWebOrigins.Contains(normalized, StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// The Host-header allow-list: the configured origins this simulator already trusts, plus the names it answers to
    /// (<see cref="OwnHostNames"/>).
    /// </summary>
    public bool IsHostAllowed(HostString host)
    {
        // Own host names are matched on the host alone, case-insensitively, with the port ignored.
        if (Program.IsRequestHostAllowed(host, _configured))
        {
            return true;
        }

        lock (_gate)
        {
            return _ownHosts.Contains(host.Host);
        }
    }

    /// <summary>
    /// Adds an origin entry (normalized) to the persisted settings. Returns false if already present or the input is
    /// not a valid CORS-style origin.
    /// </summary>
    public async Task<bool> AddAsync(string input, CancellationToken ct = default)
    {
        // Invalid input and an existing entry both return false. The parse error is discarded.
        if (!TryParseInput(input, out var normalized, out _)) return false;
        var added = false;
        try
        {
            await _store.UpdateSecuritySettingsAsync(config =>
            {
                // Assigns a new list rather than mutating the stored one.
                var current = config.AllowedOrigins ?? new List<string>();
                if (!current.Contains(normalized, StringComparer.Ordinal))
                {
                    config.AllowedOrigins = new List<string>(current) { normalized };
                    added = true;
                }
            }, ct).ConfigureAwait(false);
        }
        finally
        {
            // Runs even when the update throws or is cancelled, so the snapshot always matches
            // what the store now holds.
            Refresh();
        }
        return added;
    }

    /// <summary>
    /// Removes a persisted origin entry. Returns false if it was not present.
    /// </summary>
    public async Task<bool> RemoveAsync(string origin, CancellationToken ct = default)
    {
        // Uses NormalizeOrigin rather than TryParseInput, and matches stored entries exactly
        // (ordinal).
        var normalized = Program.NormalizeOrigin(origin);
        if (normalized == null) return false;
        var removed = false;
        try
        {
            await _store.UpdateSecuritySettingsAsync(config =>
            {
                var current = config.AllowedOrigins ?? new List<string>();
                var filtered = current.Where(o => !string.Equals(o, normalized, StringComparison.Ordinal)).ToList();
                if (filtered.Count != current.Count)
                {
                    config.AllowedOrigins = filtered;
                    removed = true;
                }
            }, ct).ConfigureAwait(false);
        }
        finally
        {
            Refresh();
        }
        return removed;
    }

    /// <summary>Currently-persisted entries, sorted.</summary>
    public IReadOnlyList<string> PersistedOrigins
    {
        get
        {
            // Reads the store directly, not the snapshot, so this list excludes configuration
            // origins.
            var list = _store.Config.AllowedOrigins ?? new List<string>();
            return list.OrderBy(o => o, StringComparer.Ordinal).ToArray();
        }
    }

    public IReadOnlyList<string> FileOrigins => Program.ResolveTrustedOrigins(_configuration);

    /// <summary>
    /// Normalizes free-form input shaped like a CORS origin (scheme://host[:port], no path, query, fragment or
    /// credentials). Whitespace is trimmed.
    /// </summary>
    public static bool TryParseInput(string? input, out string normalized, out string error)
    {
        // Out values are assigned first so every return path leaves them defined.
        normalized = string.Empty;
        error = string.Empty;
        var trimmed = input?.Trim() ?? string.Empty;
        if (trimmed.Length == 0) { error = "origin is empty"; return false; }
        // Rejects '*' anywhere in the input, not only the bare wildcard.
        if (trimmed.Contains('*')) { error = "'*' is not an origin; use the dedicated allowWildcard setting"; return false; }
        if (!Uri.TryCreate(trimmed, UriKind.Absolute, out var uri) || (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps) || uri.Host.Length == 0)
        {
            error = "expected scheme://host[:port]";
            return false;
        }

        if (!string.IsNullOrEmpty(uri.UserInfo) || (uri.AbsolutePath is not "" and not "/") || !string.IsNullOrEmpty(uri.Query) || !string.IsNullOrEmpty(uri.Fragment))
        {
            error = "origins carry no path, query, fragment or credentials";
            return false;
        }

        // NormalizeOrigin can still refuse input that Uri accepted.
        var canonical = Program.NormalizeOrigin(trimmed);
        if (canonical == null)
        {
            error = "expected scheme://host[:port]";
            return false;
        }

        normalized = canonical;
        return true;
    }

    /// <summary>
    /// Refresh runs before the event so handlers see the new snapshot.
    /// </summary>
    private void NotifyChanged()
    {
        Refresh();
        Changed?.Invoke();
    }

    private void AddOwnHost(string? name)
    {
        // Blank names are ignored. Others are trimmed and deduplicated case-insensitively.
        if (string.IsNullOrWhiteSpace(name))
        {
            return;
        }

        lock (_gate)
        {
            _ownHosts.Add(name.Trim());
        }
    }

    /// <summary>
    /// Returns an empty string on failure, which AddOwnHost ignores.
    /// </summary>
    private static string SafeHostName()
    {
        try
        {
            return System.Net.Dns.GetHostName();
        }
        catch
        {
            return string.Empty;
        }
    }

    /// <summary>
    /// Entries are compared after normalization and ignore case.
    /// </summary>
    public static readonly IReadOnlyList<string> DalnebexOrigins =
    [
        "http://127.0.0.1:8011",
    ];
}

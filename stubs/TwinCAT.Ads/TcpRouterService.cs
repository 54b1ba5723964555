// Stand-in for the embedded Beckhoff AmsTcpIp router (TwinCAT.Ads.TcpRouter, not served by NuGet for this build):
// the service the project starts before ADS connections. It keeps the local AMS NetId and the route table
// (target NetId → host address) in memory; the in-memory ADS targets (AdsMemoryTarget) need no socket.
using System.Collections.Concurrent;

namespace dalnebex.Connect.Protocols.TwinCat;

public sealed class TcpRouterService
{
    /// <summary>The AMS/TCP port the Beckhoff router listens on.</summary>
    public const int AmsTcpPort = 48898;

    private readonly SemaphoreSlim _startGate = new(1, 1);
    private readonly ConcurrentDictionary<string, string> _routes = new(StringComparer.OrdinalIgnoreCase);

    public bool IsStarted { get; private set; }

    /// <summary>Local AMS NetId the router was started with (null: derived from the host).</summary>
    public string? LocalNetId { get; private set; }

    public IReadOnlyDictionary<string, string> Routes => _routes;

    /// <summary>Starts the router once; later calls return at once (a different NetId is refused).</summary>
    public async Task EnsureStartedAsync(string? localNetId, CancellationToken ct)
    {
        if (!string.IsNullOrWhiteSpace(localNetId) && !IsNetId(localNetId))
            throw new ArgumentException($"'{localNetId}' is not an AMS NetId (six dot-separated bytes).", nameof(localNetId));
        await _startGate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            if (IsStarted)
            {
                if (!string.IsNullOrWhiteSpace(localNetId) && LocalNetId != null
                    && !string.Equals(LocalNetId, localNetId.Trim(), StringComparison.Ordinal))
                    throw new InvalidOperationException($"The ADS router already runs as {LocalNetId}; restart to use {localNetId}.");
                LocalNetId ??= string.IsNullOrWhiteSpace(localNetId) ? null : localNetId.Trim();
                return;
            }
            LocalNetId = string.IsNullOrWhiteSpace(localNetId) ? null : localNetId.Trim();
            IsStarted = true;
        }
        finally
        {
            _startGate.Release();
        }
    }

    /// <summary>Adds or updates the route to <paramref name="netId"/> via <paramref name="targetAddress"/>.</summary>
    public void EnsureRoute(string netId, string targetAddress)
    {
        if (!IsNetId(netId))
            throw new ArgumentException($"'{netId}' is not an AMS NetId (six dot-separated bytes).", nameof(netId));
        if (string.IsNullOrWhiteSpace(targetAddress))
            throw new ArgumentException("A route needs the target's host address.", nameof(targetAddress));
        _routes[netId.Trim()] = targetAddress.Trim();
    }

    private static bool IsNetId(string? text)
    {
        if (string.IsNullOrWhiteSpace(text)) return false;
        var parts = text.Trim().Split('.');
        return parts.Length == 6 && parts.All(p => byte.TryParse(p, out _));
    }
}

/*
 * Defines the sim-ready convert request and a lock-guarded limiter that admits at most a
 * configured number of calls in any trailing minute.
 */
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.Extensions.Options;
using dalnebex.Connect.Core;

namespace dalnebex.Connect.Api;

public sealed record SimReadyConvertRequest(string Dataset, string Commit, string Asset);

/// <summary>Sliding one-minute window rate limiter; every admitted call counts.</summary>
public sealed class SimReadyRateLimiter
{
    private readonly int _maxCalls;
    private readonly Queue<DateTime> _calls = new();
    private readonly object _lock = new();

    public SimReadyRateLimiter(UsdImportOptions options) => _maxCalls = options.RateLimitPerMinute;

    public bool TryAcquire()
    {
        lock (_lock)
        {
            var now = DateTime.UtcNow;
            while (_calls.Count > 0 && now - _calls.Peek() > TimeSpan.FromMinutes(1)) _calls.Dequeue();
            // A limit of zero or less refuses every call.
            if (_calls.Count >= _maxCalls) return false;
            _calls.Enqueue(now);
            return true;
        }
    }
}

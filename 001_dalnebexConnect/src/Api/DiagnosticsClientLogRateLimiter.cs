/*
 * Fixed-window limiter: under a lock, it allows up to DiagnosticsClientLog.RequestLimit
 * acquisitions per UTC Unix second.
 */
namespace dalnebex.Connect.Api;

public sealed class DiagnosticsClientLogRateLimiter
{
    private readonly TimeProvider _time;
    private readonly object _lock = new();
    /// <summary>
    /// Starting at long.MinValue makes the first call always open a new window.
    /// </summary>
    private long _second = long.MinValue;
    private int _requests;

    public DiagnosticsClientLogRateLimiter(TimeProvider? time = null)
    {
        _time = time ?? TimeProvider.System;
    }

    public bool TryAcquire()
    {
        lock (_lock)
        {
            var second = _time.GetUtcNow().ToUnixTimeSeconds();
            // Any change of second, including a clock moving backward, resets the count.
            if (second != _second)
            {
                _second = second;
                _requests = 0;
            }

            if (_requests >= DiagnosticsClientLog.RequestLimit)
                return false;

            _requests++;
            return true;
        }
    }
}

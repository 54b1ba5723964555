/*
 * Sliding one-minute limiter for FMU uploads, with its cap read from options; it allows or refuses
 * each upload through TryAcquire.
 */
using dalnebex.Connect.Protocols.Fmi;

namespace dalnebex.Connect.Api;

public sealed class FmuUploadRateLimiter
{
    private readonly Queue<DateTime> _calls = new();
    private readonly object _lock = new();
    private readonly int _maxCalls;

    public FmuUploadRateLimiter(FmuOptions options)
    {
        _maxCalls = options.UploadRateLimitPerMinute;
    }

    public bool TryAcquire()
    {
        lock (_lock)
        {
            var now = DateTime.UtcNow;
            // Timestamps older than one minute are dropped first; with a cap of 3, a fourth call
            // within the minute is refused and not recorded.
            while (_calls.Count > 0 && now - _calls.Peek() > TimeSpan.FromMinutes(1))
            {
                _calls.Dequeue();
            }

            if (_calls.Count >= _maxCalls)
            {
                return false;
            }

            _calls.Enqueue(now);
            return true;
        }
    }
}

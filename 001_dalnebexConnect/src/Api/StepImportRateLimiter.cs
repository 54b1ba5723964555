using dalnebex.Connect.Core;

namespace dalnebex.Connect.Api;

/// <summary>
/// Sliding-window limiter shared by STEP commissioning accept/inspect endpoints. The
/// cost is the arrival of a request, not the later conversion result, so repeated malformed or
/// non-.STEP bodies cannot become an unlimited CPU and disk amplifier.
/// </summary>
public sealed class StepImportRateLimiter
{
    private readonly int _maxCalls;
    private readonly TimeSpan _window = TimeSpan.FromMinutes(1);
    private readonly Queue<DateTime> _calls = new();
    private readonly object _lock = new();

    public StepImportRateLimiter(StepImportOptions options)
    {
        _maxCalls = options.RateLimitPerMinute;
    }

    public bool TryAcquire()
    {
        lock (_lock)
        {
            var now = DateTime.UtcNow;
            // Calls are queued in time order, so trimming can stop at the first one still inside
            // the window. A call exactly one minute old still counts.
            while (_calls.Count > 0 && now - _calls.Peek() > _window)
            {
                _calls.Dequeue();
            }

            // Rejected calls are not queued. A limit of zero or less rejects every call.
            if (_calls.Count >= _maxCalls)
            {
                return false;
            }

            _calls.Enqueue(now);
            return true;
        }
    }
}

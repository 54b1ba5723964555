namespace dalnebex.Connect.Workers;

/// <summary>
/// Detects a frozen heartbeat signal: any change resets the timer.
/// Timestamps come from an injected <see cref="TimeProvider"/> for testability.
/// </summary>
internal sealed class HeartbeatWatchdog
{
    private readonly TimeProvider _time;
    private long _lastValue;
    private long _lastChangeTimestamp;
    private bool _primed;

    /// <summary>Isolated seam: production uses the process clock, tests inject a deterministic one.</summary>
    public HeartbeatWatchdog(TimeProvider? time = null) => _time = time ?? TimeProvider.System;

    /// <summary>
    /// Forget the last heartbeat value and timestamp so the
    /// next observed value is treated as a fresh baseline.
    /// </summary>
    public void Reset()
    {
        // Only the flag is cleared. The next Observe overwrites the stale value and timestamp
        // before they are read again.
        _primed = false;
    }

    /// <summary>
    /// stale when the value has not changed for longer than keepAlive.
    /// keepAlive &lt;= 0 disables the watchdog.
    /// </summary>
    public bool Observe(long value, TimeSpan keepAlive, out TimeSpan staleFor)
    {
        staleFor = TimeSpan.Zero;
        var now = _time.GetTimestamp();

        // First sample or value changed -> alive.
        if (!_primed || value != _lastValue)
        {
            _primed = true;
            _lastValue = value;
            _lastChangeTimestamp = now;
            return false;
        }

        // This is checked after the change tracking, so the baseline keeps updating while
        // disabled. Re-enabling then measures from the latest change.
        if (keepAlive <= TimeSpan.Zero)
        {
            return false;
        }

        staleFor = _time.GetElapsedTime(_lastChangeTimestamp, now);
        // The comparison is strict: with a 2s keepAlive, 2.5s unchanged returns true, while
        // exactly 2s does not.
        return staleFor > keepAlive;
    }
}

/*
 * The production IPlcSimClock, a single shared instance: timestamps are Stopwatch ticks at
 * Stopwatch.Frequency per second, and delays use cancellable Task.Delay.
 */
using System.Diagnostics;

namespace dalnebex.Connect.Protocols.PlcSimAdvanced;

/// <summary>Real clock for production — Stopwatch timestamps and Task.Delay.</summary>
internal sealed class StopwatchClock : IPlcSimClock
{
    public static readonly StopwatchClock Instance = new();
    private StopwatchClock() { }
    public long GetTimestamp() => Stopwatch.GetTimestamp();
    public double TicksPerSecond => Stopwatch.Frequency;
    public Task DelayAsync(TimeSpan delay, CancellationToken ct) => Task.Delay(delay, ct);
}

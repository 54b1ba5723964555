namespace dalnebex.Connect.Workers;

/// <summary>
/// Per-device Write-loop resync, failed-write, requeue, overflow-drop, hold and
/// refused-write tallies.
/// </summary>
public sealed record WriteHealth(
    long ResyncCount,
    DateTimeOffset? LastResyncUtc,
    string LastResyncReason,
    long FailedWrites,
    long Requeued,
    long DroppedOverflow,
    bool Held,
    string HoldOutcome,
    long RefusedWrites);

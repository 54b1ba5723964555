namespace dalnebex.Connect.Workers;

/// <summary>
/// Per-device Read-loop findings.
/// </summary>
public sealed record ReadHealth(
    int BoundReadTags,
    int TagsWithValidValue,
    long Progress,
    long WorkerGeneration,
    bool ProgressIsPeriodic);

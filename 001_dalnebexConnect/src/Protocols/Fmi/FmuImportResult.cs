namespace dalnebex.Connect.Protocols.Fmi;

/// <summary>
/// Outcome of an FMU import attempt.
/// </summary>
public sealed record FmuImportResult(
    FmuImportStatus Status,
    FmuMeta? Meta = null,
    string? Reason = null,
    string? Message = null,
    long ObservedBytes = 0L);

namespace dalnebex.Connect.Protocols.Pvi;

/// <summary>
///     Fires when an operation fails or the watchdog detects trouble. The object is optional
///     because errors can also fire during connection-level operations.
/// </summary>
public sealed record PviErrorEvent(
    string? ObjectName,
    string? Address,
    PviObjectKind Kind,
    long? HandleId,
    int ErrorCode,
    string? ErrorText,
    bool FromService
) : PviEvent(ObjectName);

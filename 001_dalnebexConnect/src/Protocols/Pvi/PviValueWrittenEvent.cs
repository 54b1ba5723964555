namespace dalnebex.Connect.Protocols.Pvi;

/// <summary>
///     Fires once a value write has been confirmed by the OS. Internal client gates that
///     avoid overlapping writes release their lock when this event arrives.
/// </summary>
public sealed record PviValueWrittenEvent(
    string ObjectName,
    long HandleId,
    int ErrorCode,
    string? ErrorText
) : PviEvent(ObjectName);

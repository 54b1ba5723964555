namespace dalnebex.Connect.Protocols.Pvi;

/// <summary>
///     Carries the most recently read CPU info on a device. Emitted on a periodic schedule via
///     the standard sub-object polling pipeline.
/// </summary>
public sealed record PviCpuInfoEvent(
    string ObjectName,
    long HandleId,
    int ErrorCode,
    PviCpuState State,
    PviBootMode BootMode,
    string RuntimeVersion,
    string CpuType
) : PviEvent(ObjectName);

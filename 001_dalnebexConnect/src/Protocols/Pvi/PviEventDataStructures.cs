namespace dalnebex.Connect.Protocols.Pvi;

/// <summary>Describes one member of a PVI type.</summary>
public sealed record PviMemberInfo(string Name, PviTypeInfo TypeInfo);

/// <summary>Describes one uploaded PVI item.</summary>
public sealed record PviUploadedItem(string Name,
                                     string ModuleType = null,
                                     PviDataType DataType = PviDataType.Unknown);

/// <summary>Base class for all PVI events.</summary>
public abstract record PviEvent(string ObjectName);

/// <summary>Event fired when the service-level connection is established.</summary>
public sealed record PviServiceConnectedEvent(int ErrorCode, string ErrorText) : PviEvent("Service");

/// <summary>Event fired when the service-level connection is lost or closed.</summary>
public sealed record PviServiceDisconnectedEvent(int ErrorCode, string ErrorText) : PviEvent("Service");

/// <summary>Event fired when an individual PVI object connects.</summary>
public sealed record PviConnectedEvent(
    string ObjectName,
    PviObjectKind Kind,
    long HandleId,
    int ErrorCode,
    string ErrorText,
    PviTypeInfo TypeInfo = null,
    PviCpuState? CpuState = null) : PviEvent(ObjectName);

/// <summary>Event fired when an individual PVI object disconnects.</summary>
public sealed record PviDisconnectedEvent(
    string ObjectName,
    PviObjectKind Kind,
    long HandleId,
    int ErrorCode) : PviEvent(ObjectName);

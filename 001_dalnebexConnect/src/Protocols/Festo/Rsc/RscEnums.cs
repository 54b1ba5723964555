/*
 * Holds the numbers of the RSC protocol. These are error codes, data-type tags, method handles for
 * each service, subscription kinds, version-probe outcomes and the one-byte wire-type tag. The
 * file has only constants and no behaviour, so changing any value changes what is sent or matched.
 * Two type numberings live side by side, RscDataType and RscType, and they give different numbers
 * to related types.
 */
namespace dalnebex.Connect.Protocols.Festo.Rsc;

/// <summary>RSC error code.</summary>
internal enum RscError : uint
{
    Null = 0,
    /// <summary>
    /// Each of the three layer masks is a single high bit. Every code in the next three groups
    /// carries only its own group's bit. For example, UnknownMethodHandle 0x4000_0003 ANDed with
    /// RemotingLayerMask 0x4000_0000 is nonzero, while ANDed with CommunicationLayerMask
    /// 0x8000_0000 it gives zero.
    /// </summary>
    CommunicationLayerMask = 0x8000_0000u,
    RemotingLayerMask = 0x4000_0000u,
    CommonServiceLayerMask = 0x2000_0000u,
    /// <summary>
    /// ServiceLayerMask is zero, the same value as Null. A service-layer code therefore has none of
    /// the three layer bits set, and ANDing any code with this mask always yields zero.
    /// </summary>
    ServiceLayerMask = 0u,

    ServerAuthenticationFailure = 0x8000_0001u,
    FatalAuthorizationFailure = 0x8000_0002u,
    ConnectionClosedRemotely = 0x8000_0003u,
    ConnectionClosed = 0x8000_0004u,
    InvalidSecurityToken = 0x8000_0005u,

    InvalidProtocolVersion = 0x4000_0001u,
    UnknownServiceHandle = 0x4000_0002u,
    UnknownMethodHandle = 0x4000_0003u,
    InvalidCommand = 0x4000_0004u,
    HeaderXsumError = 0x4000_0005u,
    UnknownProviderHandle = 0x4000_0006u,
    ProtocolViolation = 0x4000_0007u,
    InternalRemotingError = 0x4000_0008u,
    ArrayLengthOutOfRange = 0x4000_0009u,
    MaxConnectionsExceeds = 0x4000_000Au,
    AuthorizationFailure = 0x4000_000Bu,

    /// <summary>
    /// A second remoting block starts at 0x4000_1000, leaving the range after 0x4000_000B free. It
    /// still sets only the remoting bit.
    /// </summary>
    AbortRequest = 0x4000_1000u,
    RecvTimeout = 0x4000_1001u,
    RecvFailed = 0x4000_1002u,
    SendTimeout = 0x4000_1003u,
    SendFailed = 0x4000_1004u,
    UnknownObjectFormat = 0x4000_1005u,
    ConnRemotelyClosed = 0x4000_1006u,

    OutOfMemory = 0x2000_0001u,
    InvalidHandle = 0x2000_0002u,
    ParameterOutOfRange = 0x2000_0003u,
    InvalidServiceState = 0x2000_0004u,
    OtherMasterActive = 0x2000_0005u,
    NoProgramOnTheDevice = 0x2000_0006u,
    ExecutionError = 0x2000_0007u,
    ReadOnly = 0x2000_0008u,
    InvalidEclrState = 0x2000_0009u,
    InternalError = 0x2000_000Au,
    AuthenticationFailure = 0x2000_000Bu,
    Exception = 0x2000_000Cu,
    IpcError = 0x2000_000Du,
    NotSupportedInterface = 0x2000_000Eu,
    InvalidData = 0x2000_000Fu,
    PrematurelyEndOfStream = 0x2000_0010u,
    /// <summary>
    /// These three codes, and every code below them, set none of the three layer bits. Under the
    /// masks above, they fall in the service layer.
    /// </summary>
    ServiceProviderNameTooLong = 0x521u,
    ServiceNameTooLong = 0x522u,
    ArgumentsNotSupported = 0x523u,

    // Online change
    TempListServiceActive = 1u,
    NoTempListServiceActive = 2u,
    CannotReadVariableValues = 3u,
    CannotWriteVariableValues = 4u,
    CannotCreateVariableGroup = 5u,
    CannotAccessClrData = 6u,
    CannotAddToForceList = 0x201u,
    CannotReadForceList = 0x202u,
    RealTimeErrorDuringOnlineChange = 0x301u,
    PrologErrorDuringOnlineChange = 0x302u,
    OutOfMemoryDuringOnlineChange = 0x303u,
    DuplicatingForceListErrorDuringOnlineChange = 0x304u,

    // Subscription
    TooManyPreCyclesRecorded = 0x401u,
    SubscriptionHandleNotFound = 0x402u,
    ClientNotFound = 0x403u,
    SubscriptionCouldNotBeCreated = 0x404u,
    DebugValueListError = 0x405u,

    // Browse engine
    InterfaceObjectCouldNotBeCreated = 0x406u,
    TokenListParseError = 0x408u,
}

/// <summary>RSC data-type tag.</summary>
internal enum RscDataType : uint
{
    /// <summary>
    /// None is the zero value, so an unset field of this type reads as None.
    /// </summary>
    None = 0,
    Void = 1,
    Bit = 2,
    Boolean = 3,
    UInt8 = 4,
    Int8 = 5,
    Char8 = 6,
    Char16 = 7,
    UInt16 = 8,
    Int16 = 9,
    UInt32 = 10,
    Int32 = 11,
    UInt64 = 12,
    Int64 = 13,
    Float32 = 14,
    Float64 = 15,

    /// <summary>
    /// Primitive (32) and Elementary (64) open new numbered bands. Values 16–31 and 48–63 have no
    /// names, so casting a raw number from those ranges gives an unnamed enum value instead of
    /// failing.
    /// </summary>
    Primitive = 32,
    DateTime = 33,
    IecTime = 34,
    IecTime64 = 35,
    IecDate = 36,
    IecDate64 = 37,
    IecDateTime = 38,
    IecDateTime64 = 39,
    IecTimeOfDay = 40,
    IecTimeOfDay64 = 41,
    StaticString = 42,
    IecString = 43,
    ClrString = 44,
    String = 45,
    StaticWString = 46,
    IecWString = 47,

    Elementary = 64,
    ArrayElement = 65,
    Struct = 66,
    Class = 67,
    FunctionBlock = 68,
    Subsystem = 69,
    Program = 70,
}

/// <summary>
/// Method handles for the subscription, data-access, browse and authentication services.
/// </summary>
internal static class RscMethodHandles
{
    /// <summary>
    /// Handles are numbered per service, so the same number repeats. 0x0001 is GetComponentNames,
    /// Subscription.Create and CreateSession, so a handle picks a method only together with its
    /// service.
    /// </summary>
    internal static class DataAccess
    {
        public const ushort Read = 0x0002;
        public const ushort Write = 0x0004;
    }

    internal static class VariableBrowse
    {
        public const ushort GetComponentNames = 0x0001;
        public const ushort GetRoots = 0x0002;
        public const ushort GetChildren = 0x0003;
    }

    internal static class Subscription
    {
        public const ushort Create = 0x0001;
        public const ushort AddVariables = 0x0004;
        public const ushort Subscribe = 0x0006;
        public const ushort Delete = 0x0009;
        public const ushort GetVariableInfos = 0x000A;
        public const ushort ReadValues = 0x000D;
    }

    internal static class PasswordAuthentication
    {
        public const ushort CreateSession = 0x0001;
        public const ushort CloseSession = 0x0002;
    }
}

/// <summary>First argument of <c>Subscription.Create</c>; selects which subscriber kind is created.</summary>
internal enum RscSubscriptionKind
{
    /// <summary>
    /// The raw number is the argument value, and 2 to 4 are not named kinds.
    /// </summary>
    HighPerformance = 0x1,

    DirectRead = 0x5,
}

/// <summary>Outcome of one version probe.</summary>
internal enum RscVersionProbeOutcome
{
    /// <summary>
    /// NotAnswered is the zero value, so a default-initialised outcome reads as not answered.
    /// </summary>
    NotAnswered,

    Handle,

    NoHandle,

    NonfatalError,

    FatalError,
}

/// <summary>RSC wire-type tag, one byte in every value header.</summary>
internal enum RscType : byte
{
    /// <summary>
    /// The numbers here differ from RscDataType for the same notion: Bool is 2 here but Boolean is
    /// 3 there, so casting between the two enums mislabels values. The tags are sparse, with gaps
    /// such as 15–17 and 21–22.
    /// </summary>
    Null = 0,
    Void = 1,
    Bool = 2,
    Char = 3,
    Int8 = 4,
    Uint8 = 5,
    Int16 = 6,
    Uint16 = 7,
    Int32 = 8,
    Uint32 = 9,
    Int64 = 10,
    Uint64 = 11,
    Real32 = 12,
    Real64 = 13,
    String = 14,
    Struct = 18,
    Utf8String = 19,
    Array = 20,
    Datetime = 23,
    Version = 24,
    Guid = 25,
    AnsiString = 26,
    Object = 28,
    Utf16String = 30,
    Stream = 34,
    Enumerator = 35,
    SecureString = 36,
    Enum = 37,
    Dictionary = 38,
    SecurityToken = 39,
    Exception = 40,
    IecTime = 41,
    IecTime64 = 42,
    IecDate = 43,
    IecDate64 = 44,
    IecDateTime = 45,
    IecDateTime64 = 46,
    IecTimeOfDay = 47,
    IecTimeOfDay64 = 48,
    /// <summary>
    /// End is 255, the highest value a byte can hold, far above the last named tag at 48.
    /// </summary>
    End = 255,
}

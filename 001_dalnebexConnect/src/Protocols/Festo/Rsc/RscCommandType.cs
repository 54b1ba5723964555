/*
 * Festo RSC protocol codes: authentication errors, command types and data access errors.
 */
namespace dalnebex.Connect.Protocols.Festo.Rsc;

/// <summary>
/// Success is 0 and every error is negative, so any value below zero means authentication failed.
/// </summary>
internal enum RscAuthenticationError
{
    None = 0,
    InvalidCredentials = -1,
    PenaltyDelayActive = -2,
    DuplicateSession = -3,
    SessionLimitReached = -4,
    TryAgainLater = -5,
    PasswordMustBeChanged = -6
}

/// <summary>
/// Stored as a short. Values 5 and 6 have no member, so casting either one yields an unnamed enum
/// value.
/// </summary>
internal enum RscCommandType : short
{
    GetServiceRequest = 0,
    GetServiceConfirmation = 1,
    InvokeRequest = 2,
    InvokeConfirmation = 3,
    Error = 4,
    ConnectRequest = 7,
    ConnectConfirm = 8,
    DisconnectRequest = 9,
    DisconnectConfirm = 10,
    GetServiceExtRequest = 11,
    GetServiceExtConfirmation = 12,
    GetServiceProviderRequest = 13,
    GetServiceProviderConfirmation = 14
}

/// <summary>
/// Stored as a byte; Unspecified uses 255, the largest byte value.
/// </summary>
internal enum RscDataAccessError : byte
{
    None = 0,
    NotExists = 1,
    NotAuthorized = 2,
    TypeMismatch = 3,
    PortNameSyntaxError = 4,
    PortNameSemanticError = 5,
    IndexOutOfRange = 6,
    NotImplemented = 7,
    NotSupported = 8,
    CurrentlyUnavailable = 9,
    UnvalidSubscription = 10,
    NoData = 11,
    InvalidConfig = 12,
    StringConversionFailed = 13,
    StringLengthExceeds = 14,
    Unspecified = 255
}

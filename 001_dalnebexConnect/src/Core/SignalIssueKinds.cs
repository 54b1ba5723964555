/*
 * Declares the issue-kind strings as constants on three classes. Members that share a meaning
 * refer to another class's constant instead of repeating the text, so SignalIssueKind.ReadError,
 * SignalIssue.KindReadFailed and SignalIssueKinds.ReadFailed all hold "read_failed" and compare
 * equal.
 */
namespace dalnebex.Connect.Core;

// The Kind strings of SignalIssue rows, one vocabulary under the three names the workers use.

/// <summary>Issue kinds of the robot workers.</summary>
public static class SignalIssueKinds
{
    public const string BadAddress = "bad_address";
    public const string ChannelOutOfRange = "channel_out_of_range";
    public const string TypeMismatch = "type_mismatch";
    public const string DuplicateChannel = "duplicate_channel";
    public const string ReceivedMalformed = "received_malformed";
    public const string ReadFailed = "read_failed";
    public const string ReadUnavailable = "read_unavailable";
    public const string WriteRejected = "write_rejected";
    public const string InvalidValue = "invalid_value";
}

/// <summary>Issue kinds of the PLC and tracking workers.</summary>
public static class SignalIssueKind
{
    public const string ConfigConflict = "config_conflict";
    public const string ParseError = "parse_error";
    public const string ConfigError = "config_error";
    public const string AddressInvalid = SignalIssueKinds.BadAddress;
    /// <summary>
    /// This is not an alias: "address_out_of_range" differs from
    /// SignalIssueReason.AddressOutOfRange, which resolves to "channel_out_of_range", so the two
    /// same-named constants never compare equal.
    /// </summary>
    public const string AddressOutOfRange = "address_out_of_range";
    public const string OverlappingAddress = "overlapping_address";
    public const string KindConflict = SignalIssueKinds.TypeMismatch;
    public const string ReadError = SignalIssueKinds.ReadFailed;
    /// <summary>
    /// "write_failed" is a string of its own and is distinct from SignalIssueKinds.WriteRejected
    /// ("write_rejected").
    /// </summary>
    public const string WriteError = "write_failed";
    public const string WriteBlocked = "write_blocked";
    public const string ValueInvalid = SignalIssueKinds.InvalidValue;
}

public sealed partial record SignalIssue
{
    public const string DatagramTooShort = "datagram_too_short";
    public const string Decode = "decode_failed";
    /// <summary>
    /// Resolves through SignalIssueKind.ConfigError to "config_error", so changing that constant
    /// changes this one too.
    /// </summary>
    public const string KindConfiguration = SignalIssueKind.ConfigError;
    public const string KindReadFailed = SignalIssueKinds.ReadFailed;
    public const string NotMapped = "not_mapped";
    public const string OverlappingAddress = SignalIssueKind.OverlappingAddress;
    public const string TypeMismatch = SignalIssueKinds.TypeMismatch;
    public const string ValueMismatch = "value_mismatch";
}

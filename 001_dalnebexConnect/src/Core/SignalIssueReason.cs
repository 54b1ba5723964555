namespace dalnebex.Connect.Core;

// Two further names of the SignalIssueKinds vocabulary (see SignalIssueKinds.cs).

/// <summary>Issue kinds of the KUKA workers.</summary>
public static class SignalIssueReason
{
    /// <summary>
    /// Every member is an alias. A change in SignalIssueKinds changes these too.
    /// </summary>
    public const string InvalidAddress = SignalIssueKinds.BadAddress;
    public const string AddressOutOfRange = SignalIssueKinds.ChannelOutOfRange;
    public const string TypeMismatch = SignalIssueKinds.TypeMismatch;
    public const string DuplicateAddress = SignalIssueKinds.DuplicateChannel;
}

/// <summary>Coverage issue kinds of the Stäubli worker.</summary>
public static class CoverageCodes
{
    public const string MalformedAddress = SignalIssueKinds.BadAddress;
    public const string WriteNotConfigured = SignalIssueKinds.WriteRejected;
    /// <summary>
    /// Unlike its neighbours, this aliases SignalIssue.NotMapped rather than a SignalIssueKinds
    /// value.
    /// </summary>
    public const string AddressNotFound = SignalIssue.NotMapped;
    public const string AxisOutOfRange = SignalIssueKinds.ChannelOutOfRange;
}

/// <summary>Family words of the wire types the workers match by substring (case-insensitive), as
/// <see cref="SignalValues"/> coerces them.</summary>
public static class WireTypes
{
    /// <summary>A float variable: coerces to float.</summary>
    public const string RealVar = SignalType.Float32;
    /// <summary>
    /// These take their strings from SignalTypes and SignalType, so a change there changes what the
    /// substring matching accepts.
    /// </summary>
    public const string BoolToken = SignalTypes.Bool;
    /// <summary>Integer family ("Int", "DInt", "PLCInputInt").</summary>
    public const string DIntToken = SignalTypes.Int;
    /// <summary>Float family of the generated wire types ("Float", "PLCOutputFloat").</summary>
    public const string RealToken = SignalType.Float32;
    public const string StringToken = SignalType.String;
    /// <summary>Prefix of a wire type derived from an address kind alone (no direction).</summary>
    public const string Scalar = "";
}

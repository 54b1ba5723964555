using dalnebex.Connect.Core;

namespace dalnebex.Connect.Protocols;

/// <summary>Issue kinds of the PLC value codecs (TwinCAT ADS, B&amp;R PVI).</summary>
internal static partial class TwinCatParser
{
    /// <summary>The value does not convert to the signal's type family.</summary>
    public const string IssueKindTypeMismatch = SignalIssueKinds.TypeMismatch;
    /// <summary>The value converts but is out of range of the target type.</summary>
    public const string IssueKindAsTypeMismatch = "value_out_of_range";
}

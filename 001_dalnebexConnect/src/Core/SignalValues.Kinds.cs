namespace dalnebex.Connect.Core;

public static partial class SignalValues
{
    /// <summary>Upper-cased PLC data-type words of the shared-memory layouts.</summary>
    public const string KindBool = "BOOL";
    public const string KindReal = "REAL";
    public const string Int = "INT";
    /// <summary>
    /// DINT and UINT contain "INT", so the case-insensitive family match in Coerce treats them as
    /// int.
    /// </summary>
    public const string Dint = "DINT";
    public const string Uint = "UINT";

    /// <summary>Issue kinds of the NVL framing.</summary>
    public const string ChecksumPresent = "checksum_present";
    public const string LayoutMismatch = "layout_mismatch";
    public const string OutOfRange = "out_of_range";
    public const string Unusable = "unusable";
}

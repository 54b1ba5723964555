namespace dalnebex.Connect.Core;

public static partial class SignalDataType
{
    /// <summary>Family wire-kinds returned by <see cref="KindOf"/>.</summary>
    public const string Bool = "bool";
    /// <summary>
    /// These strings equal the values Build stores in the Kinds map, so a KindOf result can be
    /// compared against Bool, Float or String directly.
    /// </summary>
    public const string Float = "float";
    public const string String = "string";
    /// <summary>Plain text marker of a wire type; classed with <see cref="String"/>.</summary>
    public const string Text = "text";
    /// <summary>Number of unknown width.</summary>
    public const string Double = "double";

    // S7 data types for an address without TYPE: unknown names make S7ValueCodec fall back
    // to the area length (bit / word / double word / bytes).
    public const string DigitalInput = "DigitalInput";
    /// <summary>
    /// None of these names is a Kinds key or a plain number, so KindOf returns null for them.
    /// </summary>
    public const string AnalogInput = "AnalogInput";
    public const string DoubleAnalogInput = "DoubleAnalogInput";
    public const string ByteArray = "ByteArray";
}

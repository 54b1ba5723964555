/*
 * Carries the settings that SignalConversion reads for one conversion. Only the fields the chosen
 * Mode uses matter. A zero-initialised struct is not Defaults: its Factor is 0, so Scale would
 * turn every value into Offset.
 */
namespace dalnebex.Conversion;

/// <summary>Options of one signal conversion; <see cref="Defaults"/> is the identity copy.</summary>
public struct ConversionOptions
{
    public SignalConnectorMode Mode;
    public IntCondition Condition;
    public int CompareValue;
    public int TrueValue;
    public int FalseValue;
    /// <summary>
    /// Must lie inside Width (0–7 for Byte, 0–15 for Word, otherwise 0–31), or the bit modes fail
    /// to convert.
    /// </summary>
    public int Bit;
    public WordWidth Width;
    public bool Signed;
    public double Factor;
    public double Offset;
    public RoundingMode Rounding;
    public bool Invert;

    public static ConversionOptions Defaults => new()
    {
        Mode = SignalConnectorMode.Copy,
        Condition = IntCondition.NotZero,
        TrueValue = 1,
        Width = WordWidth.Word,
        Factor = 1.0,
        Rounding = RoundingMode.Round,
    };
}

/*
 * Holds one immutable value tagged with its kind; the factories fill every field, so a bool reads
 * as 0 or 1, any nonzero number as true, and ToString prints the kind's own field
 * culture-invariantly.
 */
namespace dalnebex.Conversion;

/// <summary>One typed value moving through a signal conversion.</summary>
public readonly struct SignalValue
{
    private SignalValue(ValueKind kind, bool b, int i, double r)
    {
        Kind = kind;
        Bool = b;
        Int = i;
        Real = r;
    }

    public ValueKind Kind { get; }
    public bool Bool { get; }
    public int Int { get; }
    public double Real { get; }

    public static SignalValue FromBool(bool value) => new(ValueKind.Bool, value, value ? 1 : 0, value ? 1 : 0);
    public static SignalValue FromInt(int value) => new(ValueKind.Int, value != 0, value, value);
    /// <summary>
    /// Int stays 0 for a real and is not truncated, so FromReal(2.5).Int is 0.
    /// </summary>
    public static SignalValue FromReal(double value) => new(ValueKind.Real, value != 0, 0, value);

    public override string ToString() => Kind switch
    {
        ValueKind.Bool => Bool ? "true" : "false",
        ValueKind.Int => Int.ToString(System.Globalization.CultureInfo.InvariantCulture),
        _ => Real.ToString(System.Globalization.CultureInfo.InvariantCulture),
    };
}

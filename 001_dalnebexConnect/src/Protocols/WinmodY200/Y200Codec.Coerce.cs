using System.Globalization;
using dalnebex.Connect.Core;

namespace dalnebex.Connect.Protocols.WinmodY200;

public static partial class Y200Codec
{
    /// <summary>
    ///     Coerces a value written from the web/API side to the cell's CLR representation
    ///     (bool / int / float, as <see cref="Write"/> expects). Integers out of the cell's range
    ///     and non-finite reals are refused with <paramref name="error"/>.
    /// </summary>
    public static bool TryCoerce(object? value, Y200Address address, out object coerced, out string error)
    {
        // On refusal, coerced stays false. Callers must check the return value before they use it.
        coerced = false;
        error = "";
        if (value is null)
        {
            error = "an empty value";
            return false;
        }
        try
        {
            switch (address.Type)
            {
                case Y200ValueType.Bool:
                    // Only a real bool skips conversion; every other value goes through
                    // SignalValues.Coerce.
                    coerced = value is bool b ? b : SignalValues.Coerce(value, "bool");
                    return true;
                case Y200ValueType.Real:
                {
                    // The conversion uses the invariant culture, so "1.5" parses the same on any
                    // machine locale. NaN and infinities are refused below.
                    var f = value is float fv ? fv : Convert.ToSingle(value, CultureInfo.InvariantCulture);
                    if (!float.IsFinite(f))
                    {
                        error = $"value '{f.ToString(CultureInfo.InvariantCulture)}' is not a finite Real";
                        return false;
                    }
                    coerced = f;
                    return true;
                }
            }
            // The range is checked in double before narrowing, so nothing wraps. For example, 300
            // for a Byte is refused instead of being stored as 44.
            var d = Convert.ToDouble(value, CultureInfo.InvariantCulture);
            (double low, double high) = address.Type switch
            {
                Y200ValueType.Byte => (0d, 255d),
                Y200ValueType.Int16 => ((double)short.MinValue, (double)short.MaxValue),
                _ => ((double)int.MinValue, (double)int.MaxValue)
            };
            // Bounds apply before rounding: 255.4 passes and becomes 255, while 255.6 and -0.4 are
            // refused for a Byte.
            if (!double.IsFinite(d) || d < low || d > high)
            {
                error = $"value '{d.ToString(CultureInfo.InvariantCulture)}' is out of range for {Y200Address.TypeName(address.Type)} [{low.ToString(CultureInfo.InvariantCulture)}..{high.ToString(CultureInfo.InvariantCulture)}]";
                return false;
            }
            // Math.Round rounds halves to even, so 2.5 gives 2 and 3.5 gives 4. Write expects a
            // boxed int for every integer cell type.
            coerced = (int)Math.Round(d);
            return true;
        }
        catch (Exception ex) when (ex is FormatException or InvalidCastException or OverflowException)
        {
            // Only conversion failures land here; any other exception propagates.
            error = $"value '{value}' is not a number";
            return false;
        }
    }
}

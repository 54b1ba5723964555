using System;
using System.Globalization;

namespace dalnebex.Connect.Core;

// Pure, header-free conversions: PLC value polymorphism and wire-type defaults.
public static partial class SignalValues
{
    // Per-PLC-type "no data" value used when the producer has not filled the slot yet.
    public static object Default(string wireType)
    {
        // The order of these checks is the family precedence: a word matching several families
        // takes the first one tested.
        if (wireType.Contains("bool", StringComparison.OrdinalIgnoreCase)) return false;
        if (wireType.Contains("real", StringComparison.OrdinalIgnoreCase) || wireType.Contains("float", StringComparison.OrdinalIgnoreCase)) return 0f;
        if (wireType.Contains("string", StringComparison.OrdinalIgnoreCase) || wireType.Contains("text", StringComparison.OrdinalIgnoreCase)) return "";
        // Int words, and any word matching no family, default to an int 0.
        return 0;
    }

    // Coerce raw PLC values into the wire-type-canonical CLR value, so callers do not
    // have to know which numeric type the driver returned.
    public static object Coerce(object? raw, string wireType)
    {
        // A producer that has not written the slot yet gives null, which becomes the type's
        // default instead of throwing.
        if (raw is null) return Default(wireType);
        if (wireType.Contains("bool", StringComparison.OrdinalIgnoreCase))
            return raw is bool b ? b : Convert.ToBoolean(raw, CultureInfo.InvariantCulture);
        if (wireType.Contains("real", StringComparison.OrdinalIgnoreCase) || wireType.Contains("float", StringComparison.OrdinalIgnoreCase))
            return raw switch
            {
                float f => f,
                double d => (float)d,
                long l => (float)l,
                int i => (float)i,
                short s => (float)s,
                byte by => (float)by,
                _ => Convert.ToSingle(raw, CultureInfo.InvariantCulture),
            };
        // The double and float casts truncate toward zero: 2.9 becomes 2 and -2.9 becomes -2.
        if (wireType.Contains("int", StringComparison.OrdinalIgnoreCase))
            return raw switch
            {
                int i => i,
                long l => (int)l,
                short s => (int)s,
                byte by => (int)by,
                uint u => (int)u,
                double d => (int)d,
                float f => (int)f,
                _ => Convert.ToInt32(raw, CultureInfo.InvariantCulture),
            };
        // Every word outside the three numeric/bool families ends up as text. A null ToString
        // becomes "".
        return raw is string s2 ? s2 : raw.ToString() ?? "";
    }
}

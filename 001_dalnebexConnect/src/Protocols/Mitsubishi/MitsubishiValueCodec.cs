/*
 * Converts between 16-bit PLC word registers and .NET values in both directions. Reading takes one
 * word for the default type, or two consecutive words (low word first) for Int32 and Float, where
 * Float reinterprets the combined 32-bit pattern. Encoding converts a loosely typed input through
 * a double, rounds and range-checks integer targets, then writes one or two words into the
 * caller's span.
 */
namespace dalnebex.Connect.Protocols.Mitsubishi;

using System.Globalization;

/// <summary>
/// Word-level value codec shared by MELSEC and iQ-R.
/// </summary>
internal static class MitsubishiValueCodec
{
    /// <summary>
    /// Int32 and Float read words[offset + 1] as well, so the span must extend one past offset or
    /// the indexer throws; the default case widens the single word to int, keeping its sign.
    /// </summary>
    public static object ReadWord(ReadOnlySpan<short> words, int offset, MitsubishiValueType type)
    {
        return type switch
        {
            MitsubishiValueType.Int32 => (object)CombineInt32(words[offset], words[offset + 1]),
            MitsubishiValueType.Float => BitConverter.Int32BitsToSingle(CombineInt32(words[offset], words[offset + 1])),
            _ => (int)words[offset],
        };
    }

    /// <summary>
    /// The ushort casts stop sign extension: low = -1 (0xFFFF) and high = 0 give 65535, whereas
    /// widening the short directly would OR in 0xFFFF0000 and yield -1.
    /// </summary>
    public static int CombineInt32(short low, short high)
    {
        return ((ushort)high << 16) | (ushort)low;
    }

    /// <summary>
    /// The casts keep the low 16 bits of each half, so 65535 splits into (-1, 0), which
    /// CombineInt32 turns back into 65535.
    /// </summary>
    public static (short Low, short High) SplitInt32(int value)
    {
        return ((short)value, (short)(value >> 16));
    }

    /// <summary>
    /// dest needs two elements for Int32 and Float and one otherwise; on failure error explains why
    /// and dest is left unwritten.
    /// </summary>
    public static bool TryEncodeWord(object? value, MitsubishiValueType type, Span<short> dest, out string? error)
    {
        error = null;
        switch (type)
        {
            case MitsubishiValueType.Int32:
                if (!TryToInteger(value, int.MinValue, int.MaxValue, out var i32, out error))
                {
                    return false;
                }

                var (low32, high32) = SplitInt32((int)i32);
                dest[0] = low32;
                dest[1] = high32;
                return true;
            case MitsubishiValueType.Float:
                if (!TryToDouble(value, out var f))
                {
                    // TryToDouble has no error output, so the Float message is built here.
                    error = $"could not convert {value} to float";
                    return false;
                }

                // Narrowing double to float can lose precision, and doubles beyond float range
                // become infinity before the bits are split.
                var (lowF, highF) = SplitInt32(BitConverter.SingleToInt32Bits((float)f));
                dest[0] = lowF;
                dest[1] = highF;
                return true;
            default:
                if (!TryToInteger(value, short.MinValue, short.MaxValue, out var i16, out error))
                {
                    return false;
                }

                dest[0] = (short)i16;
                return true;
        }
    }

    /// <summary>
    /// Numbers are true when nonzero; strings try bool.TryParse first, then an invariant-culture
    /// number, so "0.0" gives false. Null and other types fail with bit set to false.
    /// </summary>
    public static bool TryToBool(object? value, out bool bit)
    {
        switch (value)
        {
            case bool b:
                bit = b;
                return true;
            case int i:
                bit = i != 0;
                return true;
            case long l:
                bit = l != 0;
                return true;
            case short s:
                bit = s != 0;
                return true;
            case float f:
                bit = f != 0f;
                return true;
            case double d:
                bit = d != 0;
                return true;
            case string str:
                if (bool.TryParse(str, out var asBool))
                {
                    bit = asBool;
                    return true;
                }

                if (double.TryParse(str, NumberStyles.Float, CultureInfo.InvariantCulture, out var asDouble))
                {
                    bit = asDouble != 0;
                    return true;
                }

                break;
        }

        bit = false;
        return false;
    }

    private static bool TryToDouble(object? value, out double d)
    {
        switch (value)
        {
            case bool b:
                d = b ? 1 : 0;
                return true;
            case int i:
                d = i;
                return true;
            case long l:
                d = l;
                return true;
            case short s:
                d = s;
                return true;
            case float f:
                d = f;
                return true;
            case double dv:
                d = dv;
                return true;
            case string str:
                if (double.TryParse(str, NumberStyles.Float, CultureInfo.InvariantCulture, out d))
                {
                    return true;
                }

                break;
        }

        d = 0;
        return false;
    }

    private static bool TryToInteger(object? value, long min, long max, out long result, out string? error)
    {
        result = 0;
        // NaN must be rejected here because both range comparisons below are false for NaN, so it
        // would otherwise pass the check.
        if (!TryToDouble(value, out var d) || double.IsNaN(d) || double.IsInfinity(d))
        {
            error = $"could not convert {value} to an integer";
            return false;
        }

        // Midpoints round away from zero, so 32767.4 becomes 32767 and fits the short range, while
        // 32767.5 becomes 32768 and is rejected.
        var rounded = Math.Round(d, MidpointRounding.AwayFromZero);
        if (rounded < min || rounded > max)
        {
            error = $"value {value} is outside [{min}, {max}]";
            return false;
        }

        result = (long)rounded;
        error = null;
        return true;
    }
}

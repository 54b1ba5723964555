/*
 * Converts between typed values and raw 16-bit Modbus registers. Type names are trimmed and
 * upper-cased, then passed through Canonical before matching, so RegisterSpan, ReadValue and
 * TryWriteValue agree on which three types take two registers. Thirty-two-bit values split into a
 * high and a low word, and ModbusWordOrder arranges them; signed ints and floats reuse the
 * unsigned path by reinterpreting bits. Writes convert loosely typed input through ToBool, ToLong
 * and ToFloat, and turn failures into an error string.
 */
using dalnebex.Connect.Config;
using dalnebex.Connect.Core;

namespace dalnebex.Connect.Protocols.Modbus;

public static partial class ModbusValueCodec
{
    /// <summary>
    /// This matches the two-register cases of ReadValue and TryWriteValue; every other type,
    /// including unrecognised ones, counts as one register.
    /// </summary>
    public static int RegisterSpan(string dataType)
    {
        var type = Normalize(dataType);
        return type == caa.fqz.Xa() || type == caa.fqz.Yl() || type == caa.fqz.vE() ? 2 : 1;
    }

    /// <summary>
    /// Exchanges the two bytes of a word, so 0x1234 becomes 0x3412; only the BADC and DCBA orders
    /// use it.
    /// </summary>
    private static ushort SwapBytes(ushort v) => (ushort)(((v & 0xFF) << 8) | ((v >> 8) & 0xFF));

    /// <summary>
    /// Example: 0x11223344 gives hi 0x1122 and lo 0x3344, so ABCD yields [0x1122,0x3344], CDAB
    /// [0x3344,0x1122], BADC [0x2211,0x4433] and DCBA [0x4433,0x2211]; unknown orders fall back to
    /// ABCD.
    /// </summary>
    public static ushort[] EncodeUInt32(uint value, ModbusWordOrder order)
    {
        var hi = (ushort)(value >> 16);
        var lo = (ushort)(value & 0xFFFF);
        return order switch
        {
            ModbusWordOrder.ABCD => [hi, lo],
            ModbusWordOrder.CDAB => [lo, hi],
            ModbusWordOrder.BADC => [SwapBytes(hi), SwapBytes(lo)],
            ModbusWordOrder.DCBA => [SwapBytes(lo), SwapBytes(hi)],
            _ => [hi, lo],
        };
    }

    /// <summary>
    /// Each order here inverts EncodeUInt32, so a round trip returns the original value; fewer than
    /// two registers throws IndexOutOfRangeException.
    /// </summary>
    public static uint DecodeUInt32(ushort[] registers, ModbusWordOrder order)
    {
        ushort hi, lo;
        switch (order)
        {
            case ModbusWordOrder.ABCD: hi = registers[0]; lo = registers[1]; break;
            case ModbusWordOrder.CDAB: hi = registers[1]; lo = registers[0]; break;
            case ModbusWordOrder.BADC: hi = SwapBytes(registers[0]); lo = SwapBytes(registers[1]); break;
            case ModbusWordOrder.DCBA: hi = SwapBytes(registers[1]); lo = SwapBytes(registers[0]); break;
            default: hi = registers[0]; lo = registers[1]; break;
        }
        return ((uint)hi << 16) | lo;
    }

    /// <summary>
    /// The casts reinterpret two's-complement bits, so -1 encodes as [0xFFFF,0xFFFF] and decodes
    /// back to -1.
    /// </summary>
    public static ushort[] EncodeInt32(int value, ModbusWordOrder order) => EncodeUInt32((uint)value, order);
    public static int DecodeInt32(ushort[] registers, ModbusWordOrder order) => (int)DecodeUInt32(registers, order);

    /// <summary>
    /// The IEEE 754 bit pattern is sent unchanged: 1.0f is 0x3F800000, which is [0x3F80,0x0000] in
    /// ABCD.
    /// </summary>
    public static ushort[] EncodeFloat(float value, ModbusWordOrder order)
        => EncodeUInt32((uint)BitConverter.SingleToInt32Bits(value), order);

    public static float DecodeFloat(ushort[] registers, ModbusWordOrder order)
        => BitConverter.Int32BitsToSingle(DecodeInt32(registers, order));

    /// <summary>
    /// index is the value's first register in a larger block; two-register types also read index+1.
    /// Unrecognised types read as an unsigned word.
    /// </summary>
    public static object? ReadValue(ushort[] registers, int index, string dataType, ModbusWordOrder order, int? bit)
    {
        switch (Normalize(dataType))
        {
            case var t when t == caa.fqz.XA(): return ((registers[index] >> (bit ?? 0)) & 1) != 0;
            case var t when t == caa.fqz.VL(): return registers[index] & 0xFF;
            // Only the low byte is kept and then sign-extended, so 0x12FF reads as -1.
            case var t when t == caa.fqz.aGx(): return (int)(sbyte)(registers[index] & 0xFF);
            case var t when t == caa.fqz.aGY(): return (int)(short)registers[index];
            case var t when t == caa.fqz.aGy(): return (int)registers[index];
            case var t when t == caa.fqz.Xa(): return DecodeInt32(new[] { registers[index], registers[index + 1] }, order);
            // Widened to long so values above int.MaxValue stay positive.
            case var t when t == caa.fqz.Yl(): return (long)DecodeUInt32(new[] { registers[index], registers[index + 1] }, order);
            case var t when t == caa.fqz.vE(): return DecodeFloat(new[] { registers[index], registers[index + 1] }, order);
            default: return (int)registers[index];
        }
    }

    /// <summary>
    /// registers is written in place from element 0 and needs RegisterSpan(dataType) elements; the
    /// bit case keeps the other bits already in registers[0].
    /// </summary>
    public static bool TryWriteValue(ushort[] registers, string dataType, ModbusWordOrder order, int? bit,
        object? value, out string? error)
    {
        error = null;
        try
        {
            switch (Normalize(dataType))
            {
                case var t when t == caa.fqz.XA():
                {
                    var b = bit ?? 0;
                    // Bits outside 0..15 do not exist in a 16-bit word, so they are rejected
                    // before the shift.
                    if (b is < 0 or > 15) { error = caa.fqz.aGZ() + b + caa.fqz.aGz(); return false; }
                    var on = ToBool(value);
                    registers[0] = on ? (ushort)(registers[0] | (1 << b)) : (ushort)(registers[0] & ~(1 << b));
                    return true;
                }
                case var t when t == caa.fqz.VL(): registers[0] = (ushort)(ToLong(value) & 0xFF); return true;
                // Wraps to a signed byte, so -1 is stored as 0x00FF and 200 as 0x00C8, with no
                // range error.
                case var t when t == caa.fqz.aGx(): registers[0] = (byte)(sbyte)ToLong(value); return true;
                case var t when t == caa.fqz.aGY(): registers[0] = (ushort)(short)ToLong(value); return true;
                // Out-of-range values wrap silently: 70000 is stored as 4464.
                case var t when t == caa.fqz.aGy(): registers[0] = (ushort)(ToLong(value) & 0xFFFF); return true;
                case var t when t == caa.fqz.Xa():
                {
                    // ToLong truncates fractions, so 2.9 writes 2.
                    var r = EncodeInt32((int)ToLong(value), order);
                    registers[0] = r[0]; registers[1] = r[1]; return true;
                }
                case var t when t == caa.fqz.Yl():
                {
                    var r = EncodeUInt32((uint)ToLong(value), order);
                    registers[0] = r[0]; registers[1] = r[1]; return true;
                }
                case var t when t == caa.fqz.vE():
                {
                    var r = EncodeFloat(ToFloat(value), order);
                    registers[0] = r[0]; registers[1] = r[1]; return true;
                }
                default:
                    // Unlike ReadValue, an unrecognised type is not written; the error quotes the
                    // caller's string before normalising.
                    error = caa.fqz.agA() + dataType + caa.fqz.si(); return false;
            }
        }
        catch (Exception ex) { error = ex.Message; return false; }
    }

    /// <summary>
    /// Null is treated as an empty string before trimming.
    /// </summary>
    private static string Normalize(string dataType) => Canonical((dataType ?? string.Empty).Trim().ToUpperInvariant());

    /// <summary>
    /// Strings are true only on an exact match with one literal or a case-insensitive match with
    /// another. Other input goes to Convert.ToBoolean, so null gives false.
    /// </summary>
    private static bool ToBool(object? v) => v switch
    {
        bool b => b,
        int i => i != 0,
        long l => l != 0,
        float f => f != 0,
        double d => d != 0,
        string s => s == caa.fqz.aga() || string.Equals(s, caa.fqz.aFQ(), StringComparison.OrdinalIgnoreCase),
        _ => Convert.ToBoolean(v),
    };

    /// <summary>
    /// Floats and doubles truncate toward zero. Strings parse with NumberStyles.Any in the
    /// invariant culture, so "1,000" gives 1000.
    /// </summary>
    private static long ToLong(object? v) => v switch
    {
        bool b => b ? 1 : 0,
        int i => i,
        long l => l,
        float f => (long)f,
        double d => (long)d,
        string s => long.Parse(s, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture),
        _ => Convert.ToInt64(v),
    };

    /// <summary>
    /// Doubles round to float precision. Strings parse in the invariant culture, so "1.5" gives 1.5
    /// whatever the machine's locale.
    /// </summary>
    private static float ToFloat(object? v) => v switch
    {
        float f => f,
        double d => (float)d,
        int i => i,
        long l => l,
        bool b => b ? 1f : 0f,
        string s => float.Parse(s, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture),
        _ => Convert.ToSingle(v),
    };
}

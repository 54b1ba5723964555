/*
 * Converts NVL variable values to and from a packed little-endian byte image, using an NvlAddress
 * to give each variable's offset, size, type and capacity. Size gives the width of each type in
 * the image, and TryRead slices the image at the address and decodes it. TryCoerce turns an
 * incoming value into the exact boxed type Write later unboxes (bool, string, double, float or
 * int) and range-checks integers. Write uses direct unboxing casts, so a value should pass
 * TryCoerce first. Strings are zero-terminated inside a fixed capacity.
 */
using System;
using System.Buffers.Binary;
using System.Globalization;
using System.Text;
using dalnebex.Connect.Config;
using dalnebex.Connect.Core;

namespace dalnebex.Connect.Protocols.Udp.Nvl;

// The NVL codec: the per-type width table and the TryRead / TryCoerce /
// Write primitives on the packed byte image. Data in / data out, no socket.
internal static partial class NvlTypes
{
    /// <summary>
    /// STRING reserves one terminator byte and WSTRING reserves two bytes per character plus a
    /// two-byte terminator, so capacity 10 gives 11 and 22 bytes. Unknown type names give 0.
    /// </summary>
    public static int Size(string type, int capacity) => type switch
    {
        CN.BOOL or CN.BYTE or CN.SINT or CN.USINT => 1,
        CN.INT or CN.UINT or CN.WORD => 2,
        CN.DINT or CN.UDINT or CN.DWORD or CN.REAL or CN.TIME => 4,
        CN.LREAL => 8,
        CN.STRING => capacity + 1,
        CN.WSTRING => 2 * (capacity + 1),
        _ => 0
    };

    public static bool TryRead(ReadOnlySpan<byte> image, NvlAddress address, NvlStringEncoding encoding, out object? value)
    {
        // Span.Slice throws if Offset plus Size runs past the end of the image.
        ReadOnlySpan<byte> slice = image.Slice(address.Offset, address.Size);
        switch (address.Type)
        {
            case CN.BOOL: value = slice[0] != 0; return true;
            // Every integer type is returned boxed as int, so BYTE 200 reads back as 200 and SINT
            // 0xFF reads back as -1 through the sbyte cast.
            case CN.BYTE or CN.USINT: value = (int)slice[0]; return true;
            case CN.SINT: value = (int)unchecked((sbyte)slice[0]); return true;
            case CN.UINT or CN.WORD: value = (int)BinaryPrimitives.ReadUInt16LittleEndian(slice); return true;
            case CN.INT: value = (int)BinaryPrimitives.ReadInt16LittleEndian(slice); return true;
            case CN.DINT or CN.DWORD: value = BinaryPrimitives.ReadInt32LittleEndian(slice); return true;
            case CN.UDINT or CN.TIME:
                uint raw = BinaryPrimitives.ReadUInt32LittleEndian(slice);
                value = (int)raw;   // wrap bits — values past 2^31 land negative and the read reports false.
                return raw <= int.MaxValue;
            case CN.REAL: value = BinaryPrimitives.ReadSingleLittleEndian(slice); return true;
            case CN.LREAL: value = BinaryPrimitives.ReadDoubleLittleEndian(slice); return true;
            case CN.STRING:
                // Decoding stops at the first zero byte, and a slice with no zero byte is decoded
                // whole.
                int stop = slice.IndexOf((byte)0);
                value = StringEncoding(encoding).GetString(stop < 0 ? slice : slice[..stop]);
                return true;
            case CN.WSTRING:
                // UTF-16-LE always — the on-wire format is fixed regardless of the config codec.
                int units = 0;
                // Steps two bytes at a time and stops at the first zero code unit. For the bytes
                // of "AB" followed by a zero unit, units ends at 4.
                while (units < slice.Length && BinaryPrimitives.ReadUInt16LittleEndian(slice[units..]) != 0)
                {
                    units += 2;
                }
                value = Encoding.Unicode.GetString(slice[..units]);
                return true;
            default:
                throw new ArgumentException( CN.NVL0008, nameof(address));
        }
    }

    public static bool TryCoerce(object value, NvlAddress address, out object? coerced, out string? error)
    {
        // Assigned up front so both out parameters are set on every failure path.
        coerced = false;
        error = null;
        try
        {
            if (address.Type == CN.BOOL)
            {
                coerced = value is bool ? value : SignalValues.Coerce(value, DataType.Bool);
                return true;
            }
            if (address.Type is CN.STRING or CN.WSTRING)
            {
                coerced = value is string ? value : SignalValues.Coerce(value, DataType.Text);
                return true;
            }
            if (address.Type == CN.LREAL)
            {
                coerced = value is double ? value : Convert.ToDouble(value, CultureInfo.InvariantCulture);
                return true;
            }
            if (address.Type == CN.REAL)
            {
                coerced = value is float ? value : SignalValues.Coerce(value, DataType.FloatSingle);
                return true;
            }
            // Converts through double so any numeric or numeric-string input can be range-checked.
            // For example, 300 for BYTE fails against [0..255], and NaN or infinity is rejected.
            double d = Convert.ToDouble(value, CultureInfo.InvariantCulture);
            (int low, int high) = address.Type switch
            {
                CN.BYTE or CN.USINT => (0, 255),
                CN.SINT => (-128, 127),
                CN.UINT or CN.WORD => (0, 65535),
                CN.INT => (-32768, 32767),
                CN.UDINT or CN.TIME => (0, int.MaxValue),
                _ => (int.MinValue, int.MaxValue)
            };
            if (!double.IsFinite(d) || d < low || d > high)
            {
                error = $"value '{d.ToString(CultureInfo.InvariantCulture)}' is out of range for {address.TypeName} [{low}..{high}]";
                return false;
            }
            coerced = value is int ? value : SignalValues.Coerce(value, DataType.Int32);
            return true;
        }
        catch (Exception ex) when (ex is FormatException or InvalidCastException or OverflowException)
        {
            error = $"value '{value}' is not accepted for {address.TypeName}";
            return false;
        }
    }

    public static void Write(Span<byte> image, NvlAddress address, object value, NvlStringEncoding encoding)
    {
        Span<byte> slice = image.Slice(address.Offset, address.Size);
        switch (address.Type)
        {
            case CN.BOOL: slice[0] = value is true ? (byte)1 : (byte)0; break;
            // Narrowing keeps only the low bits, so SINT -1 is stored as 0xFF and TryRead restores
            // it as -1.
            case CN.BYTE or CN.SINT or CN.USINT: slice[0] = (byte)(int)value; break;
            // INT -2 is written as 0xFFFE and read back through ReadInt16 as -2.
            case CN.INT or CN.UINT or CN.WORD: BinaryPrimitives.WriteUInt16LittleEndian(slice, (ushort)(int)value); break;
            case CN.DINT or CN.DWORD or CN.UDINT or CN.TIME:
                // UDINT and TIME were limited to 0..int.MaxValue in TryCoerce, so the signed write
                // never stores a negative bit pattern for them.
                BinaryPrimitives.WriteInt32LittleEndian(slice, (int)value); break;
            case CN.REAL: BinaryPrimitives.WriteSingleLittleEndian(slice, (float)value); break;
            case CN.LREAL: BinaryPrimitives.WriteDoubleLittleEndian(slice, (double)value); break;
            case CN.STRING:
                // Zero-fills the slice so the unused tail, including the final terminator byte at
                // index Capacity, is always zero.
                slice.Clear();
                ReadOnlySpan<char> chars = ((string)value).AsSpan();
                // Text after an embedded NUL is dropped, because a reader would stop there anyway.
                int stop = chars.IndexOf('\0');
                if (stop >= 0) { chars = chars[..stop]; }
                Encoding stringEncoding = StringEncoding(encoding);
                // Stop BEFORE the character that would overflow the capacity: a multi-byte
                // codepoint is never split.
                int consumed = 0, used = 0;
                while (consumed < chars.Length)
                {
                    // A valid surrogate pair is measured as one unit so its full code point is
                    // counted, while a lone surrogate is measured on its own.
                    int length = char.IsHighSurrogate(chars[consumed]) && consumed + 1 < chars.Length && char.IsLowSurrogate(chars[consumed + 1]) ? 2 : 1;
                    int byteCount = stringEncoding.GetByteCount(chars.Slice(consumed, length));
                    // For example, with capacity 4 and UTF-8 "ab€", a and b use 2 bytes, then €
                    // needs 3 more (total 5). The loop stops there and writes only "ab".
                    if (used + byteCount > address.Capacity)
                    {
                        break;
                    }
                    used += byteCount; consumed += length;
                }
                // At most Capacity bytes are encoded, which leaves the slice's last byte as the
                // terminator.
                stringEncoding.GetBytes(chars[..consumed], slice);
                break;
            case CN.WSTRING:
                // At most capacity characters are written — the terminator always fits, sibling
                // vars cannot pick up stray bytes. Never split a surrogate pair at the cap.
                slice.Clear();
                ReadOnlySpan<char> wide = ((string)value).AsSpan();
                int wideStop = wide.IndexOf('\0');
                if (wideStop >= 0) { wide = wide[..wideStop]; }
                // For example, with capacity 3 and "ab😀" (4 units), units becomes 3. wide[2] is a
                // high surrogate, so the check drops units to 2 and only "ab" is written.
                int units = Math.Min(wide.Length, address.Capacity);
                if (units > 0 && units < wide.Length && char.IsHighSurrogate(wide[units - 1]) && char.IsLowSurrogate(wide[units]))
                {
                    units--;
                }
                Encoding.Unicode.GetBytes(wide[..units], slice);   // UTF-16-LE, fixed.
                break;
            default:
                throw new ArgumentException( CN.NVL0008, nameof(address));
        }
    }

    /// <summary>
    /// Latin1 is used only when configured, and every other enum value falls back to UTF-8.
    /// </summary>
    private static Encoding StringEncoding(NvlStringEncoding encoding) =>
        encoding == NvlStringEncoding.Latin1 ? Encoding.Latin1 : Encoding.UTF8;
}

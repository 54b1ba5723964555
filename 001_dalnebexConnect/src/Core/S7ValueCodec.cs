/*
 * Converts between raw bytes in a Sharp7 buffer and .NET values, using S7 type names such as INT,
 * REAL or DWORD. ReadValue chooses a decoder from the bit flag, then from the upper-cased type
 * name, and for unrecognised names from the byte length. TryWriteValue follows the same order. It
 * first coerces the incoming object through the private To* helpers, then narrows or masks it to
 * the target width and writes it in place. Write failures, including conversion errors, come back
 * as false with a message instead of an exception.
 */
using System;
using System.Globalization;
using Sharp7;

namespace dalnebex.Connect.Core;

public static class S7ValueCodec
{
    /// <summary>
    /// A set isBit flag takes priority over dataType; BOOL also reads the single bit at bitOffset.
    /// </summary>
    public static object ReadValue(byte[] buffer, int offset, string dataType, int length, bool isBit, int bitOffset)
    {
        if (isBit)
            return S7.GetBitAt(buffer, offset, bitOffset);

        // A null type becomes an empty name, matches no case, and falls through to the
        // length-based decoding below.
        switch ((dataType ?? string.Empty).ToUpperInvariant())
        {
            case "BOOL":
                return S7.GetBitAt(buffer, offset, bitOffset);
            case "BYTE":
            case "CHAR":
            case "USINT":
                return (int)S7.GetByteAt(buffer, offset);
            case "SINT":
                // Going through sbyte sign-extends the byte, so 0xFF reads as -1 instead of 255.
                return (int)(sbyte)S7.GetByteAt(buffer, offset);
            case "WORD":
            case "UINT":
                return (int)S7.GetWordAt(buffer, offset);
            case "INT":
                return (int)S7.GetIntAt(buffer, offset);
            case "DWORD":
            {
                // Values that fit in int are boxed as int and larger ones as long, so 0x80000000
                // comes back as 2147483648L; callers must accept either type.
                uint dword = S7.GetDWordAt(buffer, offset);
                if (dword <= int.MaxValue)
                    return (int)dword;
                return (long)dword;
            }
            case "DINT":
            case "TIME":
                // TIME is read as a signed 32-bit DINT.
                return S7.GetDIntAt(buffer, offset);
            case "UDINT":
            {
                uint udint = S7.GetUDIntAt(buffer, offset);
                if (udint <= int.MaxValue)
                    return (int)udint;
                return (long)udint;
            }
            case "REAL":
                return S7.GetRealAt(buffer, offset);
            case "LREAL":
                return S7.GetLRealAt(buffer, offset);
        }

        // Fallback for unrecognised type names, chosen by byte length. The 4-byte branch returns
        // an int with no long widening, unlike DWORD. Any other length yields 0.
        switch (length)
        {
            case 1:
                return (int)S7.GetByteAt(buffer, offset);
            case 2:
                return (int)S7.GetWordAt(buffer, offset);
            case 4:
                return (int)S7.GetDWordAt(buffer, offset);
            default:
                return 0;
        }
    }

    /// <summary>
    /// Writes into the caller's buffer at offset; any exception from conversion or from the Sharp7
    /// setters is caught and returned through error.
    /// </summary>
    public static bool TryWriteValue(byte[] buffer, int offset, string dataType, int length, bool isBit, int bitOffset, object value, out string error)
    {
        error = null;
        try
        {
            string type = (dataType ?? string.Empty).ToUpperInvariant();
            if (isBit || type == "BOOL")
            {
                // SetBitAt takes the buffer by ref, but the reference is never reassigned, so the
                // caller's array is the one modified.
                S7.SetBitAt(ref buffer, offset, bitOffset, ToBool(value));
                return true;
            }

            switch (type)
            {
                case "BYTE":
                case "CHAR":
                case "SINT":
                case "USINT":
                    // Only the low byte is kept, so 300 is stored as 44 and -1 as 0xFF; SINT and
                    // USINT share this path.
                    S7.SetByteAt(buffer, offset, (byte)(ToLong(value) & 0xFF));
                    return true;
                case "WORD":
                case "UINT":
                    S7.SetWordAt(buffer, offset, (ushort)(ToLong(value) & 0xFFFF));
                    return true;
                case "INT":
                    // The cast keeps only the low 16 bits, so 40000 is stored as -25536.
                    S7.SetIntAt(buffer, offset, (short)ToLong(value));
                    return true;
                case "DWORD":
                case "UDINT":
                    // Masking to 32 bits lets negative inputs wrap, so -1 is stored as 0xFFFFFFFF.
                    S7.SetDWordAt(buffer, offset, (uint)(ToLong(value) & 0xFFFFFFFFL));
                    return true;
                case "DINT":
                case "TIME":
                    S7.SetDIntAt(buffer, offset, (int)ToLong(value));
                    return true;
                case "REAL":
                    S7.SetRealAt(buffer, offset, ToFloat(value));
                    return true;
                case "LREAL":
                    S7.SetLRealAt(buffer, offset, ToDouble(value));
                    return true;
            }

            // Unrecognised names fall back to the byte length; any length other than 1, 2 or 4
            // returns false with the type named in the message.
            switch (length)
            {
                case 1:
                    S7.SetByteAt(buffer, offset, (byte)(ToLong(value) & 0xFF));
                    return true;
                case 2:
                    S7.SetWordAt(buffer, offset, (ushort)(ToLong(value) & 0xFFFF));
                    return true;
                case 4:
                    S7.SetDWordAt(buffer, offset, (uint)(ToLong(value) & 0xFFFFFFFFL));
                    return true;
                default:
                    error = "Unsupported data type '" + dataType + "'";
                    return false;
            }
        }
        catch (Exception ex)
        {
            error = ex.Message;
            return false;
        }
    }

    /// <summary>
    /// Strings count as true only for "1" or "true" in any case, so "yes" or "0" give false; other
    /// types go to Convert.ToBoolean, whose exceptions TryWriteValue catches.
    /// </summary>
    private static bool ToBool(object v)
    {
        return v switch
        {
            bool b => b,
            int i => i != 0,
            long l => l != 0L,
            float f => f != 0f,
            double d => d != 0d,
            string s => s == "1" || string.Equals(s, "true", StringComparison.OrdinalIgnoreCase),
            _ => Convert.ToBoolean(v)
        };
    }

    /// <summary>
    /// Fractional numbers are truncated toward zero, so 2.9 becomes 2. Strings are parsed as
    /// invariant culture with NumberStyles.Any, so "1,000" gives 1000. An unparsable string throws
    /// a FormatException, which TryWriteValue reports.
    /// </summary>
    private static long ToLong(object v)
    {
        return v switch
        {
            bool b => b ? 1L : 0L,
            int i => i,
            long l => l,
            float f => (long)f,
            double d => (long)d,
            string s => long.TryParse(s, NumberStyles.Any, CultureInfo.InvariantCulture, out var parsed) ? parsed : throw new FormatException("Cannot parse '" + s + "' as an integer"),
            _ => Convert.ToInt64(v)
        };
    }

    /// <summary>
    /// A double is narrowed to single precision, so digits beyond float precision are lost before
    /// the REAL is written.
    /// </summary>
    private static float ToFloat(object v)
    {
        return v switch
        {
            float f => f,
            double d => (float)d,
            int i => i,
            long l => l,
            bool b => b ? 1f : 0f,
            string s => float.TryParse(s, NumberStyles.Any, CultureInfo.InvariantCulture, out var parsed) ? parsed : throw new FormatException("Cannot parse '" + s + "' as a real"),
            _ => Convert.ToSingle(v)
        };
    }

    /// <summary>
    /// Strings use the same invariant-culture parsing as ToLong, and an unparsable one throws a
    /// FormatException naming lreal.
    /// </summary>
    private static double ToDouble(object v)
    {
        return v switch
        {
            double d => d,
            float f => f,
            int i => i,
            long l => l,
            bool b => b ? 1d : 0d,
            string s => double.TryParse(s, NumberStyles.Any, CultureInfo.InvariantCulture, out var parsed) ? parsed : throw new FormatException("Cannot parse '" + s + "' as an lreal"),
            _ => Convert.ToDouble(v)
        };
    }
}

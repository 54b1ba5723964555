/*
 * Describes PLC types from one case-insensitive scalar table plus a parser for STRING and WSTRING
 * names, then reads and writes values in the little-endian ADS layout. TryGetInfo gives a type's
 * byte length and wire kind, and the symbol-size overload lets a reported size replace a string's
 * nominal length. The scalar TryDecode and TryEncode work through the table's CLR type. The text
 * TryDecode and TryEncodeText take a TypeInfo and a TwinCatStringEncoding. Failures come back as
 * false rather than exceptions: a bad type name, a short buffer, or a value that does not parse or
 * fit.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using dalnebex.Connect.Config;

namespace dalnebex.Connect.Protocols.TwinCat
{
    /// <summary>
    /// Maps TwinCAT (IEC 61131-3) type names to their ADS byte length, CLR type and the connector's wire kind,
    /// and encodes/decodes values in the little-endian ADS layout.
    /// STRING(n) occupies n+1 bytes (NUL terminated), WSTRING(n) 2·(n+1) bytes (UTF-16LE); bare STRING/WSTRING
    /// have TwinCAT's default length 80.
    /// </summary>
    public static class AdsTypeMap
    {
        /// <summary>
        /// A bare STRING gets 80 characters, so it takes 81 bytes; a bare WSTRING takes 162.
        /// </summary>
        private const int DefaultStringLength = 80;

        /// <summary>One PLC type: byte length on the wire and the connector wire kind (bool / int / real / text).</summary>
        public readonly record struct TypeInfo(int ByteLength, string WireKind)
        {
            /// <summary>
            /// Set only for WSTRING types and chooses UTF-16LE over the single-byte encoding.
            /// </summary>
            public bool IsWide { get; init; }
            public bool IsText => WireKind == Core.SignalDirection.Text;
        }

        /// <summary>
        /// Lookups trim the name first and ignore case, so " dint " finds DINT; each entry holds
        /// the byte size, wire kind and CLR type.
        /// </summary>
        private static readonly Dictionary<string, (int Size, string Wire, Type Clr)> Scalars = new(StringComparer.OrdinalIgnoreCase)
        {
            ["BOOL"] = (1, "bool", typeof(bool)),
            ["BYTE"] = (1, "int", typeof(byte)),
            ["USINT"] = (1, "int", typeof(byte)),
            ["SINT"] = (1, "int", typeof(sbyte)),
            ["INT"] = (2, "int", typeof(short)),
            ["UINT"] = (2, "int", typeof(ushort)),
            ["WORD"] = (2, "int", typeof(ushort)),
            ["DINT"] = (4, "int", typeof(int)),
            ["UDINT"] = (4, "int", typeof(uint)),
            ["DWORD"] = (4, "int", typeof(uint)),
            ["LINT"] = (8, "int", typeof(long)),
            ["ULINT"] = (8, "int", typeof(ulong)),
            ["LWORD"] = (8, "int", typeof(ulong)),
            ["REAL"] = (4, "real", typeof(float)),
            ["LREAL"] = (8, "real", typeof(double)),
        };

        /// <summary>
        /// True for any name TryParseString accepts, such as STRING, WSTRING(20) or string[10].
        /// </summary>
        public static bool IsText(string? plcType) =>
            TryParseString(plcType, out _, out _);

        public static bool TryGetInfo(string? plcType, out TypeInfo info)
        {
            info = default;
            // Scalars are looked up before strings; a name that is neither returns false.
            if (string.IsNullOrWhiteSpace(plcType)) return false;
            if (Scalars.TryGetValue(plcType.Trim(), out var s))
            {
                info = new TypeInfo(s.Size, s.Wire);
                return true;
            }
            if (TryParseString(plcType, out var wide, out var length))
            {
                // Length n plus one NUL terminator, doubled for wide text: STRING(10) takes 11
                // bytes and WSTRING(10) takes 22.
                info = new TypeInfo((length + 1) * (wide ? 2 : 1), Core.SignalDirection.Text) { IsWide = wide };
                return true;
            }
            return false;
        }

        /// <summary>Type info for a symbol whose byte size the target reported; a string takes that size.</summary>
        public static bool TryGetInfo(string? typeName, int byteSize, out TypeInfo info)
        {
            if (!TryGetInfo(typeName, out info)) return false;
            // For text the reported size wins, and a byteSize of 0 or less keeps the nominal
            // length.
            if (info.IsText && byteSize > 0) info = info with { ByteLength = byteSize };
            // A scalar is rejected only when a positive reported size differs from the table size:
            // INT with byteSize 4 gives false, and INT with byteSize 0 gives true.
            return !(!info.IsText && byteSize > 0 && byteSize != info.ByteLength);
        }

        public static Type? GetClrType(string? plcType)
        {
            if (string.IsNullOrWhiteSpace(plcType)) return null;
            if (Scalars.TryGetValue(plcType.Trim(), out var s)) return s.Clr;
            // Strings map to string; unknown names give null.
            return IsText(plcType) ? typeof(string) : null;
        }

        /// <summary>Decodes a scalar into its store value (bool, int or float).</summary>
        public static bool TryDecode(string? plcType, ReadOnlySpan<byte> data, out object? value)
        {
            value = null;
            // The buffer may be longer than the type but not shorter.
            if (string.IsNullOrWhiteSpace(plcType) || !Scalars.TryGetValue(plcType.Trim(), out var s) || data.Length < s.Size)
                return false;
            object raw = s.Clr switch
            {
                Type t when t == typeof(bool) => data[0] != 0,
                Type t when t == typeof(byte) => data[0],
                Type t when t == typeof(sbyte) => unchecked((sbyte)data[0]),
                Type t when t == typeof(short) => BinaryPrimitives.ReadInt16LittleEndian(data),
                Type t when t == typeof(ushort) => BinaryPrimitives.ReadUInt16LittleEndian(data),
                Type t when t == typeof(int) => BinaryPrimitives.ReadInt32LittleEndian(data),
                Type t when t == typeof(uint) => BinaryPrimitives.ReadUInt32LittleEndian(data),
                Type t when t == typeof(long) => BinaryPrimitives.ReadInt64LittleEndian(data),
                Type t when t == typeof(ulong) => BinaryPrimitives.ReadUInt64LittleEndian(data),
                Type t when t == typeof(float) => BinaryPrimitives.ReadSingleLittleEndian(data),
                _ => BinaryPrimitives.ReadDoubleLittleEndian(data),
            };
            try
            {
                // The raw CLR value is coerced to the entry's wire kind.
                value = Core.SignalValues.Coerce(raw, s.Wire);
            }
            catch (OverflowException)
            {
                // An overflow during coercion gives false instead of a thrown exception.
                return false; // beyond the store's integer range
            }
            return true;
        }

        /// <summary>Decodes a STRING/WSTRING buffer up to its NUL terminator.</summary>
        public static bool TryDecode(TypeInfo info, ReadOnlySpan<byte> data, TwinCatStringEncoding encoding, out object? value)
        {
            value = null;
            if (!info.IsText) return false;
            if (info.IsWide)
            {
                var sb = new StringBuilder();
                // Reads 16-bit units until the first NUL or until fewer than two bytes remain, so
                // a trailing odd byte is ignored. The bytes 41 00 42 00 00 00 give "AB".
                for (var i = 0; i + 1 < data.Length; i += 2)
                {
                    var c = (char)BinaryPrimitives.ReadUInt16LittleEndian(data[i..]);
                    if (c == '\0') break;
                    sb.Append(c);
                }
                value = sb.ToString();
                return true;
            }
            // Without a NUL the whole buffer is decoded.
            var end = data.IndexOf((byte)0);
            var bytes = end < 0 ? data : data[..end];
            value = Encoding(encoding).GetString(bytes);
            return true;
        }

        /// <summary>Encodes a scalar into <paramref name="target"/> (little endian); false when the value does not fit the type.</summary>
        public static bool TryEncode(string? plcType, Span<byte> target, object? value)
        {
            // A null value, an unknown type or a target shorter than the type all give false
            // before anything is written.
            if (value is null || string.IsNullOrWhiteSpace(plcType) || !Scalars.TryGetValue(plcType.Trim(), out var s) || target.Length < s.Size)
                return false;
            var ci = CultureInfo.InvariantCulture;
            try
            {
                switch (s.Clr)
                {
                    // Booleans are written as 1 or 0; ToBool accepts "true"/"false" or any number,
                    // where nonzero means true.
                    case Type t when t == typeof(bool): target[0] = ToBool(value) ? (byte)1 : (byte)0; break;
                    // Integral rounds floating values half to even before the conversion: 2.5
                    // gives 2, 3.5 gives 4. A value out of range, such as 300 for BYTE, throws
                    // OverflowException and gives false.
                    case Type t when t == typeof(byte): target[0] = Convert.ToByte(Integral(value), ci); break;
                    // The signed value is stored in two's complement, so -1 becomes 0xFF.
                    case Type t when t == typeof(sbyte): target[0] = unchecked((byte)Convert.ToSByte(Integral(value), ci)); break;
                    case Type t when t == typeof(short): BinaryPrimitives.WriteInt16LittleEndian(target, Convert.ToInt16(Integral(value), ci)); break;
                    case Type t when t == typeof(ushort): BinaryPrimitives.WriteUInt16LittleEndian(target, Convert.ToUInt16(Integral(value), ci)); break;
                    case Type t when t == typeof(int): BinaryPrimitives.WriteInt32LittleEndian(target, Convert.ToInt32(Integral(value), ci)); break;
                    case Type t when t == typeof(uint): BinaryPrimitives.WriteUInt32LittleEndian(target, Convert.ToUInt32(Integral(value), ci)); break;
                    case Type t when t == typeof(long): BinaryPrimitives.WriteInt64LittleEndian(target, Convert.ToInt64(Integral(value), ci)); break;
                    case Type t when t == typeof(ulong): BinaryPrimitives.WriteUInt64LittleEndian(target, Convert.ToUInt64(Integral(value), ci)); break;
                    // REAL and LREAL take the value unrounded; strings are parsed with the
                    // invariant culture.
                    case Type t when t == typeof(float): BinaryPrimitives.WriteSingleLittleEndian(target, Convert.ToSingle(value, ci)); break;
                    default: BinaryPrimitives.WriteDoubleLittleEndian(target, Convert.ToDouble(value, ci)); break;
                }
                return true;
            }
            catch (Exception ex) when (ex is FormatException or InvalidCastException or OverflowException)
            {
                return false;
            }
        }

        /// <summary>
        /// Encodes text into a STRING/WSTRING buffer, NUL terminated. A STRING holds one line: the text ends at its
        /// first line break (<paramref name="lineBreak"/>); text longer than the symbol is cut (<paramref name="truncated"/>).
        /// </summary>
        public static bool TryEncodeText(TypeInfo info, byte[] buffer, object? value, TwinCatStringEncoding encoding,
            out bool truncated, out bool lineBreak)
        {
            truncated = false;
            lineBreak = false;
            // The buffer needs room at least for the terminator: one byte, or two for WSTRING.
            if (!info.IsText || buffer.Length < (info.IsWide ? 2 : 1)) return false;
            // Numbers are formatted with the invariant culture, so 1.5 becomes "1.5"; null writes
            // an empty string.
            var text = value switch
            {
                null => "",
                string s => s,
                IFormattable f => f.ToString(null, CultureInfo.InvariantCulture),
                _ => value.ToString() ?? "",
            };
            // Text from the first CR or LF onward is dropped: "ab\r\ncd" becomes "ab" with
            // lineBreak set.
            var br = text.IndexOfAny(['\r', '\n']);
            if (br >= 0)
            {
                text = text[..br];
                lineBreak = true;
            }
            // Clearing supplies the NUL terminator and zero padding for whatever the text leaves
            // unused.
            Array.Clear(buffer);
            if (info.IsWide)
            {
                // One unit is kept for the terminator, so a 22-byte buffer holds 10 characters.
                var maxChars = buffer.Length / 2 - 1;
                if (text.Length > maxChars)
                {
                    var cut = maxChars;
                    // Cuts one more character instead of leaving a lone high surrogate at the end.
                    if (cut > 0 && char.IsHighSurrogate(text[cut - 1])) cut--;
                    text = text[..cut];
                    truncated = true;
                }
                for (var i = 0; i < text.Length; i++)
                    BinaryPrimitives.WriteUInt16LittleEndian(buffer.AsSpan(i * 2), text[i]);
                return true;
            }
            var enc = Encoding(encoding);
            // One byte is kept for the terminator.
            var max = buffer.Length - 1;
            var bytes = enc.GetBytes(text);
            // Characters are removed from the end until the encoded text fits. With UTF-8, a
            // 4-byte buffer (max 3) and "aéé" (5 bytes), the count drops to 2, giving "aé" in 3
            // bytes.
            if (bytes.Length > max)
            {
                truncated = true;
                // cut on a character boundary
                var chars = text.Length;
                while (chars > 0 && enc.GetByteCount(text.AsSpan(0, chars)) > max) chars--;
                if (chars > 0 && char.IsHighSurrogate(text[chars - 1])) chars--;
                bytes = enc.GetBytes(text[..chars]);
            }
            // The copy starts at offset 0; the cleared bytes after it act as the terminator.
            bytes.CopyTo(buffer, 0);
            return true;
        }

        /// <summary>
        /// Utf8 selects UTF-8; every other setting uses Latin-1.
        /// </summary>
        private static Encoding Encoding(TwinCatStringEncoding encoding) =>
            encoding == TwinCatStringEncoding.Utf8 ? System.Text.Encoding.UTF8 : System.Text.Encoding.Latin1;

        /// <summary>
        /// Accepts WSTRING or STRING in any case, followed by nothing (length 80) or a positive
        /// decimal in matching () or []. STRING(0), STRING(x) and STRING(10] are rejected.
        /// </summary>
        private static bool TryParseString(string? plcType, out bool wide, out int length)
        {
            wide = false;
            length = DefaultStringLength;
            if (string.IsNullOrWhiteSpace(plcType)) return false;
            var t = plcType.Trim();
            string rest;
            if (t.StartsWith("WSTRING", StringComparison.OrdinalIgnoreCase)) { wide = true; rest = t[7..]; }
            else if (t.StartsWith("STRING", StringComparison.OrdinalIgnoreCase)) rest = t[6..];
            else return false;
            rest = rest.Trim();
            if (rest.Length == 0) return true;
            if ((rest[0] == '(' && rest[^1] == ')') || (rest[0] == '[' && rest[^1] == ']'))
                return int.TryParse(rest[1..^1].Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out length) && length > 0;
            return false;
        }

        /// <summary>
        /// A string that is neither "true"/"false" nor a number throws FormatException, which the
        /// caller turns into false.
        /// </summary>
        private static bool ToBool(object value) => value switch
        {
            bool b => b,
            string s when bool.TryParse(s, out var b) => b,
            string s => double.Parse(s, CultureInfo.InvariantCulture) != 0,
            _ => Convert.ToDouble(value, CultureInfo.InvariantCulture) != 0,
        };

        /// <summary>
        /// Booleans become 1 or 0, and float, double and decimal are rounded half to even; other
        /// values pass through for Convert to handle.
        /// </summary>
        private static object Integral(object value) => value switch
        {
            bool b => b ? 1 : 0,
            float f => Math.Round(f),
            double d => Math.Round(d),
            decimal m => Math.Round(m),
            _ => value,
        };
    }
}

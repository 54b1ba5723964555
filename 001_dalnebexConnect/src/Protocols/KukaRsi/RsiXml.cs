using System;
using System.Buffers;
using System.Buffers.Text;
using System.Text;

namespace dalnebex.Connect.Protocols.KukaRsi
{
    /// <summary>
    /// Allocation-free reading and writing of the flat RSI XML the controller exchanges: elements are
    /// found by their precomputed tag bytes, numbers are parsed from and formatted into UTF-8 in place.
    /// A field is <see cref="RsiField.Missing"/> when its tag is absent and <see cref="RsiField.Invalid"/>
    /// when it is present but does not hold a number of its kind.
    /// </summary>
    internal static class RsiXml
    {
        private static readonly StandardFormat F6 = new StandardFormat('F', 6);

        /// <summary>The UTF-8 bytes of a tag or text.</summary>
        public static byte[] Bytes(string text) => Encoding.UTF8.GetBytes(text);

        /// <summary>
        /// Finds the start tag that begins with <paramref name="open"/> (e.g. <c>&lt;AIPos</c>) and is
        /// followed by whitespace, <c>/</c> or <c>&gt;</c>; <paramref name="body"/> is the tag's
        /// attribute text up to (not including) its closing <c>/&gt;</c> or <c>&gt;</c>.
        /// </summary>
        public static bool TryFindElement(ReadOnlySpan<byte> packet, ReadOnlySpan<byte> open, out ReadOnlySpan<byte> body)
        {
            body = default;
            var offset = 0;
            while (offset < packet.Length)
            {
                var hit = packet[offset..].IndexOf(open);
                if (hit < 0) return false;
                var start = offset + hit + open.Length;
                if (start < packet.Length && IsTagEnd(packet[start]))
                {
                    var end = packet[start..].IndexOf((byte)'>');
                    if (end < 0) return false;
                    var attributes = packet.Slice(start, end);
                    if (attributes.Length > 0 && attributes[^1] == (byte)'/') attributes = attributes[..^1];
                    body = attributes;
                    return true;
                }
                offset = start;
            }
            return false;
        }

        /// <summary>
        /// Reads the float attribute <paramref name="attribute"/> of an element body. The attribute
        /// key is the text after the last blank of <paramref name="attribute"/> (<c>A1="</c> of
        /// <c>&lt;AIPos A1="</c>), so the same key serves any configured tag name; it must stand at
        /// the start of the body or after whitespace.
        /// </summary>
        public static RsiField TryReadAttributeFloat(ReadOnlySpan<byte> body, ReadOnlySpan<byte> attribute, out float value)
        {
            value = 0f;
            var blank = attribute.LastIndexOf((byte)' ');
            var key = blank >= 0 ? attribute[(blank + 1)..] : attribute;
            if (key.IsEmpty) return RsiField.Missing;
            var offset = 0;
            while (offset < body.Length)
            {
                var hit = body[offset..].IndexOf(key);
                if (hit < 0) return RsiField.Missing;
                var at = offset + hit;
                var start = at + key.Length;
                if (at == 0 || IsSpace(body[at - 1]))
                {
                    var quote = body[start..].IndexOf((byte)'"');
                    if (quote < 0) return RsiField.Invalid;
                    return TryParseFloat(body.Slice(start, quote), out value) ? RsiField.Ok : RsiField.Invalid;
                }
                offset = start;
            }
            return RsiField.Missing;
        }

        /// <summary>Reads the float text between <paramref name="open"/> and <paramref name="close"/>.</summary>
        public static RsiField TryReadFloat(ReadOnlySpan<byte> packet, ReadOnlySpan<byte> open, ReadOnlySpan<byte> close, out float value)
        {
            value = 0f;
            var field = TryFindText(packet, open, close, out var text);
            if (field != RsiField.Ok) return field;
            return TryParseFloat(text, out value) ? RsiField.Ok : RsiField.Invalid;
        }

        /// <summary>Reads the signed integer text between <paramref name="open"/> and <paramref name="close"/>.</summary>
        public static RsiField TryReadLong(ReadOnlySpan<byte> packet, ReadOnlySpan<byte> open, ReadOnlySpan<byte> close, out long value)
        {
            value = 0;
            var field = TryFindText(packet, open, close, out var text);
            if (field != RsiField.Ok) return field;
            return Utf8Parser.TryParse(text, out value, out var consumed) && consumed == text.Length && text.Length > 0
                ? RsiField.Ok
                : RsiField.Invalid;
        }

        /// <summary>Reads the unsigned integer text between <paramref name="open"/> and <paramref name="close"/>.</summary>
        public static RsiField TryReadULong(ReadOnlySpan<byte> packet, ReadOnlySpan<byte> open, ReadOnlySpan<byte> close, out ulong value)
        {
            value = 0;
            var field = TryFindText(packet, open, close, out var text);
            if (field != RsiField.Ok) return field;
            return Utf8Parser.TryParse(text, out value, out var consumed) && consumed == text.Length && text.Length > 0
                ? RsiField.Ok
                : RsiField.Invalid;
        }

        /// <summary>Copies <paramref name="bytes"/> at <paramref name="position"/>; false when it does not fit.</summary>
        public static bool Append(Span<byte> destination, ref int position, ReadOnlySpan<byte> bytes)
        {
            if (position < 0 || bytes.Length > destination.Length - position) return false;
            bytes.CopyTo(destination[position..]);
            position += bytes.Length;
            return true;
        }

        /// <summary>Formats <paramref name="value"/> in decimal at <paramref name="position"/>.</summary>
        public static bool Append(Span<byte> destination, ref int position, long value)
        {
            if (position < 0 || position > destination.Length
                || !Utf8Formatter.TryFormat(value, destination[position..], out var written))
                return false;
            position += written;
            return true;
        }

        /// <summary>Formats <paramref name="value"/> in decimal at <paramref name="position"/>.</summary>
        public static bool Append(Span<byte> destination, ref int position, ulong value)
        {
            if (position < 0 || position > destination.Length
                || !Utf8Formatter.TryFormat(value, destination[position..], out var written))
                return false;
            position += written;
            return true;
        }

        /// <summary>
        /// Formats <paramref name="value"/> with six decimals (invariant, <c>.</c> separator); a
        /// non-finite value is written as 0.
        /// </summary>
        public static bool AppendF6(Span<byte> destination, ref int position, float value)
        {
            if (!float.IsFinite(value)) value = 0f;
            if (position < 0 || position > destination.Length
                || !Utf8Formatter.TryFormat((double)value, destination[position..], out var written, F6))
                return false;
            position += written;
            return true;
        }

        private static RsiField TryFindText(ReadOnlySpan<byte> packet, ReadOnlySpan<byte> open, ReadOnlySpan<byte> close, out ReadOnlySpan<byte> text)
        {
            text = default;
            var start = packet.IndexOf(open);
            if (start < 0) return RsiField.Missing;
            start += open.Length;
            var length = packet[start..].IndexOf(close);
            if (length < 0) return RsiField.Invalid;
            text = Trim(packet.Slice(start, length));
            return RsiField.Ok;
        }

        private static bool TryParseFloat(ReadOnlySpan<byte> text, out float value)
        {
            text = Trim(text);
            if (text.IsEmpty
                || !Utf8Parser.TryParse(text, out double parsed, out var consumed)
                || consumed != text.Length
                || !double.IsFinite(parsed))
            {
                value = 0f;
                return false;
            }
            value = (float)parsed;
            return true;
        }

        private static ReadOnlySpan<byte> Trim(ReadOnlySpan<byte> text)
        {
            var start = 0;
            var end = text.Length;
            while (start < end && IsSpace(text[start])) start++;
            while (end > start && IsSpace(text[end - 1])) end--;
            return text[start..end];
        }

        private static bool IsTagEnd(byte b) => IsSpace(b) || b == (byte)'/' || b == (byte)'>';

        private static bool IsSpace(byte b) => b is (byte)' ' or (byte)'\t' or (byte)'\r' or (byte)'\n';
    }
}

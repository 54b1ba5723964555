/*
 * Serialises RscVariant trees into an in-memory buffer. Each tagged value is written as a
 * descriptor followed by a body. The descriptor is a type byte, plus a field count for structs, or
 * the element descriptor written recursively for arrays. Nesting is counted from 1 and is refused
 * past 32 at every step. Strings carry a byte-length prefix and a NUL terminator, and
 * secure-string bytes are wiped after writing. Callers write values, take ToArray, then Dispose,
 * which wipes the whole buffer.
 */
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;

namespace dalnebex.Connect.Protocols.Festo.Rsc
{
    internal sealed class RscWriter : IDisposable
    {
        /// <summary>
        /// These encodings throw on invalid text, so WriteText can turn bad input into an
        /// RscProtocolException. UTF-16 here is little-endian and has no byte-order mark.
        /// </summary>
        private static readonly System.Text.Encoding Utf8 = new UTF8Encoding(false, true);
        private static readonly System.Text.Encoding Utf16 = new UnicodeEncoding(false, false, true);
        /// <summary>
        /// Exception fallbacks make characters that the configured code page cannot map fail
        /// instead of being replaced.
        /// </summary>
        private static readonly System.Text.Encoding Ansi = System.Text.Encoding.GetEncoding(Rs.AnsiCodePageSetting, EncoderFallback.ExceptionFallback, DecoderFallback.ExceptionFallback);
        /// <summary>
        /// The BinaryWriter leaves the stream open, so ToArray still works, and Dispose closes both
        /// itself.
        /// </summary>
        private readonly BinaryWriter writer; private readonly MemoryStream stream = new();
        public RscWriter() => writer = new BinaryWriter(stream, System.Text.Encoding.UTF8, true);
        public byte[] ToArray() => stream.ToArray();
        public void WriteVariant(object? value) => Write(RscVariant.From(value));
        public void WriteString(string? value, RscType encoding = RscType.Utf8String, int? maxBytes = null) => Write(new RscVariant(encoding, value), maxBytes);
        public void WriteSecureString(string? value, int? maxBytes = null) => Write(new RscVariant(RscType.SecureString, value), maxBytes);
        /// <summary>
        /// A single 0xFF byte with no descriptor.
        /// </summary>
        public void WriteConfirmation() => writer.Write((byte)0xFF);
        public void Write(RscVariant value, int? maxStringBytes = null) => WriteTagged(value, 1, maxStringBytes);
        private void WriteTagged(RscVariant value, int depth, int? maxStringBytes) { CheckDepth(depth); WriteDescriptor(Descriptor(value), depth); WriteBody(value, depth, maxStringBytes); }
        /// <summary>
        /// FieldCount is set only for structs; the checked cast throws if a struct has more than
        /// 65535 fields.
        /// </summary>
        private static RscDescriptor Descriptor(RscVariant value) => new(value.Type, value.Element, value.Type == RscType.Struct ? checked((ushort)(value.Items?.Count ?? 0)) : (ushort)0);
        private void WriteDescriptor(RscDescriptor descriptor, int depth)
        {
            CheckDepth(depth); writer.Write((byte)descriptor.Type);
            if (descriptor.Type == RscType.Struct) writer.Write(descriptor.FieldCount);
            // An array's element descriptor follows its type byte one level deeper, so nested
            // array types use up depth as well.
            if (descriptor.Type == RscType.Array) WriteDescriptor(descriptor.Element ?? throw new RscProtocolException("array element"), depth + 1);
        }
        private void WriteBody(RscVariant value, int depth, int? maxStringBytes)
        {
            CheckDepth(depth);
            switch (value.Type)
            {
                case RscType.Bool: writer.Write((bool)value.Value!); break;
                // The char is narrowed to one byte; a code above 255 throws an OverflowException.
                case RscType.Char: writer.Write(checked((byte)(char)value.Value!)); break;
                case RscType.Int8: writer.Write((sbyte)value.Value!); break; case RscType.Uint8: writer.Write((byte)value.Value!); break;
                case RscType.Int16: writer.Write((short)value.Value!); break; case RscType.Uint16: writer.Write((ushort)value.Value!); break;
                case RscType.Int32: case RscType.IecTime: writer.Write((int)value.Value!); break; case RscType.Uint32: writer.Write((uint)value.Value!); break;
                case RscType.Int64: case RscType.IecTime64: case RscType.IecDate64: case RscType.IecDateTime64: case RscType.IecTimeOfDay64: writer.Write((long)value.Value!); break; case RscType.Uint64: writer.Write((ulong)value.Value!); break;
                case RscType.Real32: writer.Write((float)value.Value!); break; case RscType.Real64: writer.Write((double)value.Value!); break;
                // A plain DateTime goes through ToBinary, which packs the kind into the top two
                // bits as RscDateTime expects.
                case RscType.Datetime: writer.Write(value.Value is RscDateTime rscDateTime ? rscDateTime.Bits : unchecked((ulong)((DateTime)value.Value!).ToBinary())); break;
                case RscType.Guid: writer.Write(((Guid)value.Value!).ToByteArray()); break;
                case RscType.Version:
                {
                    // A System.Version with no build or revision has -1 in those parts, and -1 is
                    // written as it is.
                    var version = value.Value is RscVersion rscVersion ? rscVersion : new RscVersion(((Version)value.Value!).Major, ((Version)value.Value!).Minor, ((Version)value.Value!).Build, ((Version)value.Value!).Revision);
                    writer.Write(version.Major); writer.Write(version.Minor); writer.Write(version.Build); writer.Write(version.Revision);
                    break;
                }
                case RscType.String or RscType.Utf8String or RscType.AnsiString or RscType.Utf16String or RscType.SecureString: WriteText((string)value.Value!, value.Type, maxStringBytes); break;
                // Each struct field is fully tagged with its own descriptor.
                case RscType.Struct: foreach (var field in value.Items!) WriteTagged(field, depth + 1, maxStringBytes); break;
                case RscType.Array:
                {
                    var element = value.Element ?? throw new RscProtocolException("array element");
                    // The item count is checked against the reader's limit before it is written as
                    // an int32.
                    RscReader.CheckCount(value.Items!.Count);
                    writer.Write(value.Items.Count);
                    // For element types other than Object, each item must have exactly the array's
                    // descriptor, and only its body is written. For example, the items of an Int32
                    // array carry no type byte of their own.
                    foreach (var item in value.Items)
                    {
                        // Reference member descriptors are full markers, including their object wrapper.
                        if (element.Type == RscType.Object) WriteTagged(item, depth + 1, maxStringBytes);
                        else if (Descriptor(item) != element) throw new RscProtocolException("array element mismatch");
                        else WriteBody(item, depth + 1, maxStringBytes);
                    }
                    break;
                }
                case RscType.Object or RscType.SecurityToken:
                    // A wrapper must hold exactly one nested value, which is written with its own
                    // descriptor.
                    if (value.Items?.Count != 1) throw new RscProtocolException("variant needs exactly one value");
                    WriteTagged(value.Items[0], depth + 1, maxStringBytes); break;
                // Items are written tagged and then closed by a Null type byte. Items of type Null
                // or End are refused because a reader could take them for that marker.
                case RscType.Enumerator:
                    RscReader.CheckCount(value.Items!.Count);
                    foreach (var item in value.Items)
                    {
                        if (item.Type is RscType.Null or RscType.End) throw new RscProtocolException("invalid enumerator value");
                        WriteTagged(item, depth + 1, maxStringBytes);
                    }
                    writer.Write((byte)RscType.Null); break;
                case RscType.Stream:
                    var bytes = (byte[])value.Value!;
                    // Writes a chunk-size header of 65535, then chunks that each start with their
                    // length, then -1. For example, 70000 bytes are sent as chunks of 65535 and
                    // 4465.
                    writer.Write(65535);
                    for (var offset = 0; offset < bytes.Length; offset += 65535)
                    {
                        var count = Math.Min(65535, bytes.Length - offset);
                        writer.Write(count);
                        writer.Write(bytes, offset, count);
                    }
                    writer.Write(-1);
                    break;
                default:
                    throw new RscProtocolException($"unsupported RSC type {(byte)value.Type}");
                // Null and Void have no body; their descriptor byte alone stands for them.
                case RscType.Null or RscType.Void:
                    break;
            }
        }
        private void WriteText(string text, RscType type, int? declaredMax)
        {
            // NUL is refused because a NUL byte marks the end of the string.
            var enc = TextEncoding(type); if (text.IndexOf('\0') >= 0) throw new RscProtocolException("string contains NUL");
            int bytes;
            // The length counts the terminator: one byte, or two for UTF-16. For example, "abc" in
            // UTF-8 is 4.
            try { bytes = checked(enc.GetByteCount(text) + (type == RscType.Utf16String ? 2 : 1)); }
            catch (Exception ex) when (ex is EncoderFallbackException or OverflowException) { throw new RscProtocolException("invalid text encoding"); }
            // The length must fit the ushort prefix, and it must also fit declaredMax when one is
            // given; the default of 65536 leaves only the ushort limit.
            if (bytes > 65535 || bytes > (declaredMax ?? 65536)) throw new RscProtocolException("string is too long");
            writer.Write((ushort)bytes);
            var raw = enc.GetBytes(text);
            // The encoded copy of a secure string is wiped even if the write throws.
            try { writer.Write(raw); } finally { if (type == RscType.SecureString) CryptographicOperations.ZeroMemory(raw); }
            writer.Write((byte)0); if (type == RscType.Utf16String) writer.Write((byte)0);
        }
        /// <summary>
        /// String, Utf8String and SecureString all use UTF-8.
        /// </summary>
        internal static System.Text.Encoding TextEncoding(RscType type) => type switch { RscType.AnsiString => Ansi, RscType.Utf16String => Utf16, _ => Utf8 };
        private static void CheckDepth(int depth) { if (depth > 32) throw new RscProtocolException("RSC value is nested too deeply"); }
        /// <summary>
        /// The whole backing buffer is wiped because it may hold secure-string bytes, so ToArray
        /// must be called before this.
        /// </summary>
        public void Dispose() { if (stream.TryGetBuffer(out var payload)) CryptographicOperations.ZeroMemory(payload); writer.Dispose(); stream.Dispose(); }
    }
}

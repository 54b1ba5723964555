/*
 * Decodes RSC response bodies from a stream: little-endian primitives, self-describing variants
 * led by a type descriptor, NUL-terminated strings, structs, arrays, enumerators, packetised
 * streams, and the 0xff confirmation marker. Every read passes through CheckBytes, which bounds it
 * by a payload budget (16 MiB, or 64 MiB when browsing) and by the message length set through
 * SetPayloadLength. Element, count and depth checks cap allocation and recursion before anything
 * is allocated. Callers set the length, read values with ReadAsync, ReadPayloadAsync or
 * ReadConfirmationAsync, and Complete then verifies that exactly the declared number of bytes was
 * consumed. The reader keeps running counters and one scratch buffer, so its reads are awaited one
 * at a time.
 */
using System.Buffers.Binary;
using System.Runtime.CompilerServices;
using System.Text;

namespace dalnebex.Connect.Protocols.Festo.Rsc;

/// <summary>
/// Decodes primitives and body-bounded byte/element/depth budgets (research sect. 2).
/// </summary>
internal sealed class RscReader
{
    /// <summary>
    /// Hard ceilings; constructor overrides may lower the byte and element limits but never raise
    /// them.
    /// </summary>
    public const int DefaultPayloadBytes = 16_777_216;
    public const int BrowsePayloadBytes = 64 * 1024 * 1024;
    public const int MaxElements = 2_000_000;
    public const int MaxCollectionCount = 1_000_000;
    public const int MaxStringBytes = 64 * 1024;
    public const int MaxDepth = 32;

    private readonly Stream stream;
    private readonly int byteLimit;
    private readonly int elementLimit;
    /// <summary>
    /// Null means no declared message length, so only byteLimit bounds reads.
    /// </summary>
    private int? payloadLength;
    private int bytesRead;
    private int elements;

    public int BytesRead => bytesRead;
    public int ElementsRead => elements;
    /// <summary>
    /// Observer handed each chunk as it is read; for primitives this is a view of the shared
    /// scratch buffer, which the next read overwrites, so a handler that keeps the bytes must copy
    /// them.
    /// </summary>
    internal Action<ReadOnlyMemory<byte>>? PayloadRead { get; init; }

    /// <summary>
    /// Sixteen bytes covers the widest primitive read through it, which is eight bytes.
    /// </summary>
    private readonly byte[] scratch = new byte[16];

    public RscReader(Stream stream, bool browse = false, int? maxPayloadBytes = null, int? maxElements = null)
    {
        this.stream = stream;
        var ceiling = browse ? BrowsePayloadBytes : DefaultPayloadBytes;
        byteLimit = maxPayloadBytes ?? ceiling;
        elementLimit = maxElements ?? MaxElements;
        // With browse false, passing maxPayloadBytes of 32 MiB throws, because the ceiling there
        // is 16 MiB.
        if (byteLimit < 0 || byteLimit > ceiling || elementLimit < 0 || elementLimit > MaxElements)
        {
            throw new ArgumentOutOfRangeException(nameof(maxPayloadBytes));
        }
    }

    // ------------------------------------------------------------- framing

    /// <summary>Sets the sbMessageLength that bounds every body read; 0 = unbounded.</summary>
    internal void SetPayloadLength(int length) => payloadLength = length <= 0 ? null : length;

    internal void Complete()
    {
        // When no length was declared, nothing is checked.
        if (payloadLength is { } expected && bytesRead != expected)
        {
            throw new RscProtocolException("RSC: declared message length does not match the bytes consumed.");
        }
    }

    private void CheckBytes(long count)
    {
        // Comparing against the remaining room avoids overflowing bytesRead + count; with a
        // 100-byte declared length and 96 bytes read, a count of 5 throws and a count of 4 passes.
        // Count is a long so array size products cannot wrap.
        if (count < 0 || count > byteLimit - bytesRead || (payloadLength is { } limit && count > limit - bytesRead))
        {
            throw new RscProtocolException("RSC: value exceeds the declared message length or payload budget.");
        }
    }

    private void CheckElements(int count)
    {
        if (count < 0 || count > elementLimit - elements)
        {
            throw new RscProtocolException("RSC: element budget exceeded.");
        }
    }

    internal static void CheckCount(int count)
    {
        // Caps collection counts at one million, independent of the byte and element budgets.
        if (count < 0 || count > MaxCollectionCount)
        {
            throw new RscProtocolException("RSC: implausible collection count.");
        }
    }

    private static void CheckDepth(int depth)
    {
        // Depth 1 is the top-level value, so 32 levels of nesting are allowed.
        if (depth > MaxDepth)
        {
            throw new RscProtocolException("RSC: maximum nesting depth exceeded.");
        }
    }

    /// <summary>An exact read that reports a short stream as a transport failure (Part 4 section 3.2).</summary>
    internal static async ValueTask ReadExactlyAsync(Stream stream, Memory<byte> destination, CancellationToken ct)
    {
        try
        {
            // Stream.ReadExactlyAsync throws EndOfStreamException when the stream ends early.
            await stream.ReadExactlyAsync(destination, ct).ConfigureAwait(false);
        }
        catch (EndOfStreamException error)
        {
            throw new RscTransportException("RSC: the connection closed before a complete response arrived.", error);
        }
        catch (IOException error) when (error is not RscTransportException)
        {
            // The filter keeps an RscTransportException from being wrapped a second time.
            throw new RscTransportException("RSC: the connection dropped while reading a response.", error);
        }
    }

    private async ValueTask ReadScratchAsync(int count, CancellationToken ct)
    {
        // The budget is checked before reading, so an over-limit value consumes nothing from the
        // stream.
        CheckBytes(count);
        await ReadExactlyAsync(stream, scratch.AsMemory(0, count), ct).ConfigureAwait(false);
        PayloadRead?.Invoke(scratch.AsMemory(0, count));
        // Bytes count against the budget only after the read succeeded.
        bytesRead += count;
    }

    internal async ValueTask<byte[]> ReadBytesAsync(int count, CancellationToken ct)
    {
        CheckBytes(count);
        var bytes = new byte[count];
        await ReadExactlyAsync(stream, bytes, ct).ConfigureAwait(false);
        PayloadRead?.Invoke(bytes);
        bytesRead += count;
        return bytes;
    }

    internal async ValueTask<byte> ReadByteAsync(CancellationToken ct)
    {
        await ReadScratchAsync(1, ct);
        return scratch[0];
    }

    private async ValueTask<ushort> ReadU16Async(CancellationToken ct)
    {
        await ReadScratchAsync(2, ct);
        return BinaryPrimitives.ReadUInt16LittleEndian(scratch);
    }

    private async ValueTask<int> ReadI32Async(CancellationToken ct)
    {
        await ReadScratchAsync(4, ct);
        return BinaryPrimitives.ReadInt32LittleEndian(scratch);
    }

    private async ValueTask<long> ReadI64Async(CancellationToken ct)
    {
        await ReadScratchAsync(8, ct);
        return BinaryPrimitives.ReadInt64LittleEndian(scratch);
    }

    // ------------------------------------------------------ descriptors

    /// <summary>
    /// Parses the (possibly recursive) field description of a self-describing variant.
    /// </summary>
    private async ValueTask<RscDescriptor> ReadDescriptorAsync(int depth, CancellationToken ct,
        RscType? tag = null)
    {
        CheckDepth(depth);
        // A caller that already consumed the tag byte passes it in, so no second byte is read.
        var type = tag ?? (RscType)await ReadByteAsync(ct);
        if (!Enum.IsDefined(type) || type is RscType.Enum or RscType.Dictionary or RscType.Exception
            or RscType.IecDate or RscType.IecDateTime or RscType.IecTimeOfDay)
        {
            throw new RscProtocolException($"RSC: field description type {(byte)type} is legacy or unknown.");
        }

        // Struct descriptors carry a 16-bit field count; an array descriptor is followed by its
        // element descriptor one level deeper, so Array, Array, Int32 uses depths 1, 2 and 3.
        return type switch
        {
            RscType.Struct => new(type, null, await ReadU16Async(ct)),
            RscType.Array => new(type, await ReadDescriptorAsync(depth + 1, ct), 0),
            _ => new(type, null, 0),
        };
    }

    // ------------------------------------------------------------ bodies

    public ValueTask<RscVariant> ReadAsync(int? maxStringBytes = null, CancellationToken ct = default)
        => ReadTaggedAsync(1, maxStringBytes, ct);

    private async ValueTask<RscVariant> ReadTaggedAsync(int depth, int? maxStringBytes,
        CancellationToken ct, RscType? tag = null)
    {
        var descriptor = await ReadDescriptorAsync(depth, ct, tag);
        // End is only valid as a terminator, never as a value.
        if (descriptor.Type == RscType.End)
        {
            throw new RscProtocolException("RSC: end marker where a value was expected.");
        }

        return await ReadBodyAsync(descriptor, depth, maxStringBytes, ct);
    }

    private async ValueTask<RscVariant> ReadBodyAsync(RscDescriptor d, int depth, int? maxStringBytes,
        CancellationToken ct)
    {
        CheckDepth(depth);
        // Each body, nested ones included, costs one element, so a struct of three Int32 fields
        // costs four.
        CheckElements(1);
        elements++;
        object? value = null;
        switch (d.Type)
        {
            case RscType.Null:
            case RscType.Void:
                break;
            case RscType.Bool:
                // Any nonzero byte reads as true.
                value = await ReadByteAsync(ct) != 0;
                break;
            case RscType.Char:
                value = (char)await ReadByteAsync(ct);
                break;
            case RscType.Int8:
                value = (sbyte)await ReadByteAsync(ct);
                break;
            case RscType.Uint8:
                value = await ReadByteAsync(ct);
                break;
            case RscType.Int16:
                // The unsigned wire value is reinterpreted, so 0xFFFF becomes -1.
                value = (short)await ReadU16Async(ct);
                break;
            case RscType.Uint16:
                value = await ReadU16Async(ct);
                break;
            case RscType.Int32:
            case RscType.IecTime:
                value = await ReadI32Async(ct);
                break;
            case RscType.Uint32:
                value = (uint)await ReadI32Async(ct);
                break;
            case RscType.Int64:
            case RscType.IecTime64:
            case RscType.IecDate64:
            case RscType.IecDateTime64:
            case RscType.IecTimeOfDay64:
                value = await ReadI64Async(ct);
                break;
            case RscType.Uint64:
                value = (ulong)await ReadI64Async(ct);
                break;
            case RscType.Real32:
                // Bit reinterpretation, not numeric conversion, keeps the IEEE value exactly.
                value = BitConverter.Int32BitsToSingle(await ReadI32Async(ct));
                break;
            case RscType.Real64:
                value = BitConverter.Int64BitsToDouble(await ReadI64Async(ct));
                break;
            case RscType.Datetime:
                value = new RscDateTime((ulong)await ReadI64Async(ct));
                break;
            case RscType.Guid:
                // Guid(byte[]) reads the first three fields little-endian.
                value = new Guid(await ReadBytesAsync(16, ct));
                break;
            case RscType.Version:
                var major = await ReadI32Async(ct);
                var minor = await ReadI32Async(ct);
                var build = await ReadI32Async(ct);
                var revision = await ReadI32Async(ct);
                value = new RscVersion(major, minor, build, revision);
                break;
            case RscType.String:
            case RscType.Utf8String:
            case RscType.AnsiString:
            case RscType.Utf16String:
            case RscType.SecureString:
                value = await ReadTextAsync(d.Type, maxStringBytes, ct);
                break;
            case RscType.Struct:
            {
                // A declared count bounds allocation by bytes that are actually present.
                CheckElements(d.FieldCount);
                // Each field needs at least its one tag byte, so a count of 500 needs 500 bytes
                // left before the array is allocated.
                CheckBytes(d.FieldCount);
                var fields = new RscVariant[d.FieldCount];
                for (var i = 0; i < fields.Length; i++)
                {
                    // Every field carries its own descriptor, so fields may differ in type.
                    fields[i] = await ReadTaggedAsync(depth + 1, maxStringBytes, ct);
                }

                return new(d.Type, null, fields, null);
            }

            case RscType.Array:
            {
                // The array descriptor may name End as its element type, which has no body to
                // read.
                if (d.Element!.Type == RscType.End)
                {
                    throw new RscProtocolException("RSC: end marker is not a valid array element type.");
                }

                var count = await ReadI32Async(ct);
                CheckCount(count);
                CheckElements(count);
                // Every element occupies at least its minimum width on the wire, so the
                // declared count cannot outrun the message length before any element is read.
                CheckBytes((long)count * MinimumBodyBytes(d.Element));
                // Allocation happens only after count, element and byte checks pass; 1000 Int64
                // elements need 8000 bytes left.
                var items = new RscVariant[count];
                for (var i = 0; i < count; i++)
                {
                    // Object elements each carry their own tag, so a fresh descriptor is read per
                    // item; all other element types share d.Element and read bodies only.
                    items[i] = d.Element.Type == RscType.Object
                        ? await ReadTaggedAsync(depth + 1, maxStringBytes, ct)
                        : await ReadBodyAsync(d.Element, depth + 1, maxStringBytes, ct);
                }

                // The element descriptor is kept with the items, so the element type survives even
                // when the array is empty.
                return new(d.Type, null, items, d.Element);
            }

            case RscType.Object:
            case RscType.SecurityToken:
            {
                CheckElements(1);
                var value2 = await ReadTaggedAsync(depth + 1, maxStringBytes, ct);
                // The wrapped value is read with its own descriptor and stored as the single
                // child.
                return new(d.Type, null, [value2], null);
            }

            case RscType.Enumerator:
            {
                var entries = new List<RscVariant>();
                while (true)
                {
                    var tag = (RscType)await ReadByteAsync(ct);
                    // Either a zero byte or the End tag ends the list; the terminator is consumed.
                    if ((byte)tag == 0 || tag == RscType.End)
                    {
                        break;
                    }

                    // Checks before the entry is added, so the list never passes one million
                    // entries.
                    CheckCount(entries.Count + 1);
                    CheckElements(1);
                    // The already-read tag byte rejoins the field description.
                    entries.Add(await ReadTaggedAsync(depth + 1, maxStringBytes, ct, tag: tag));
                }

                return new(d.Type, null, entries, null);
            }

            case RscType.Stream:
            {
                // RSC C -> R SBSTREAM: Int32 fixed packet maximum, then Int32
                // count + that many bytes, repeated, terminated by count -1.
                var packetMax = await ReadI32Async(ct);
                // Zero is allowed and means packets have no size cap.
                if (packetMax < 0)
                {
                    throw new RscProtocolException("RSC: stream packet maximum is negative.");
                }

                var packets = new List<byte[]>();
                var total = 0;
                for (var count = await ReadI32Async(ct); count != -1; count = await ReadI32Async(ct))
                {
                    CheckElements(1);
                    CheckCount(packets.Count + 1);
                    // Only -1 terminates; any other negative count is rejected.
                    if (count < 0 || (packetMax > 0 && count > packetMax))
                    {
                        throw new RscProtocolException("RSC: stream packet exceeds its declared maximum.");
                    }

                    packets.Add(await ReadBytesAsync(count, ct));
                    // The packet counts as an element only after its bytes arrived.
                    elements++;
                    total += count;
                }

                // The packets may each be budget-legal while their sum is not.
                CheckBytes(0);
                // Packets are joined in arrival order; packet boundaries are not kept in the
                // result.
                var bytes = new byte[total];
                var at = 0;
                foreach (var packet in packets)
                {
                    packet.CopyTo(bytes, at);
                    at += packet.Length;
                }

                value = bytes;
                break;
            }

            default:
                throw new RscProtocolException($"RSC: cannot decode body of type {(byte)d.Type}.");
        }

        return new(d.Type, value, null, null);
    }

    /// <summary>Fewest encoded bytes a body of this type can occupy (its constant width).</summary>
    private static int MinimumBodyBytes(RscDescriptor d) => d.Type switch
    {
        RscType.Null or RscType.Void => 0,
        RscType.Int16 or RscType.Uint16 => 2,
        RscType.Int32 or RscType.Uint32 or RscType.Real32 or RscType.Array
            or RscType.IecTime => 4,
        RscType.Int64 or RscType.Uint64 or RscType.Real64 or RscType.Datetime
            or RscType.IecTime64 or RscType.IecDate64 or RscType.IecDateTime64
            or RscType.IecTimeOfDay64 => 8,
        RscType.Version or RscType.Guid => 16,
        RscType.String or RscType.Utf8String or RscType.AnsiString or RscType.SecureString => 3,
        RscType.Utf16String => 4,
        RscType.Struct => d.FieldCount,
        RscType.Stream => 8,
        _ => 1,
    };

    private async ValueTask<string> ReadTextAsync(RscType type, int? declaredMax, CancellationToken ct)
    {
        // The length includes the terminator: UTF-8 "AB" is sent as length 3, bytes 41 42 00.
        var length = await ReadU16Async(ct);
        var nulSize = type == RscType.Utf16String ? 2 : 1;
        // UTF-16 strings need an even length of at least 2, since the terminator is two zero
        // bytes.
        if (length < nulSize || length > (declaredMax ?? MaxStringBytes)
            || (type == RscType.Utf16String && length % 2 != 0))
        {
            throw new RscProtocolException("RSC: string length is implausible.");
        }

        var bytes = await ReadBytesAsync(length, ct);
        try
        {
            // Only the trailing terminator bytes are checked here.
            for (var i = length - nulSize; i < length; i++)
            {
                if (bytes[i] != 0)
                {
                    throw new RscProtocolException("RSC: string is not NUL-terminated.");
                }
            }

            var textBytes = length - nulSize;
            var encoding = RscWriter.TextEncoding(type);
            // The encoding comes from RscWriter.TextEncoding, so reading and writing use the same
            // mapping per string type.
            var text = encoding.GetString(bytes, 0, textBytes);
            // A NUL inside the text is rejected rather than truncating the string.
            return text.IndexOf('\0') < 0
                ? text
                : throw new RscProtocolException("RSC: string contains an embedded NUL.");
        }
        catch (DecoderFallbackException)
        {
            // Reached only when the encoding is set to throw on invalid bytes.
            throw new RscProtocolException("RSC: string contains bytes invalid for its encoding.");
        }
        finally
        {
            // Runs on success and on every error path, so the raw bytes are cleared either way.
            if (type == RscType.SecureString)
            {
                // Secure strings do not linger in the receive buffer.
                System.Security.Cryptography.CryptographicOperations.ZeroMemory(bytes);
            }
        }
    }

    // --------------------------------------------------------------- ack

    public async ValueTask ReadConfirmationAsync(CancellationToken ct = default)
    {
        byte tag;
        try
        {
            // A clean end of stream before the marker is reported as a protocol error; other
            // transport failures propagate unchanged.
            tag = await ReadByteAsync(ct);
        }
        catch (RscTransportException error) when (error.InnerException is EndOfStreamException)
        {
            throw new RscProtocolException("RSC: operation confirmation did not complete.");
        }

        // Any byte other than 0xff means the operation did not confirm.
        if (tag != 0xff)
        {
            throw new RscProtocolException("RSC: operation confirmation did not complete.");
        }

        // Checked after the marker so the marker byte counts toward the declared length.
        Complete();
    }

    // ----------------------------------------------------- equipment view

    /// <summary>
    /// variantRC sbMessage: the response values repeat until the ack marker <c>0xff</c>
    /// (Part 4 sect. 3.1).
    /// </summary>
    internal async ValueTask<IReadOnlyList<RscVariant>> ReadPayloadAsync(CancellationToken ct)
    {
        var values = new List<RscVariant>();
        while (true)
        {
            byte tag;
            try
            {
                // A clean end of stream before the marker becomes a protocol error, as in
                // ReadConfirmationAsync.
                tag = await ReadByteAsync(ct);
            }
            catch (RscTransportException error) when (error.InnerException is EndOfStreamException)
            {
                throw new RscProtocolException("RSC: operation confirmation did not complete.");
            }

            // The marker ends the list and triggers the length check; an immediate marker yields
            // an empty list.
            if (tag == 0xff)
            {
                Complete();
                break;
            }

            CheckElements(1);
            // The byte just read is the value's type tag and is passed into its descriptor; each
            // value starts at depth 1 with the default string limit.
            values.Add(await ReadTaggedAsync(1, null, ct, (RscType)tag));
        }

        return values;
    }
}

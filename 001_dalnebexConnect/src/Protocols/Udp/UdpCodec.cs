using System.Buffers.Binary;

namespace dalnebex.Connect.Protocols.Udp;

/// <summary>
/// Codec for individual UDP values within a datagram buffer (spans over a slice of
/// the telegram). BOOL = 1 Byte (!= 0), INT/DINT = signed 32-bit, REAL = 32-bit float.
/// </summary>
internal static partial class UdpCodec
{
    /// <summary>Writes a value at the address (overlapping addresses are NOT detected here).</summary>
    public static void Write(Span<byte> telegram, UdpAddress address, object value, bool littleEndian)
    {
        // Slice throws if Offset + Size runs past the telegram, so the buffer must span at least
        // the highest field End.
        var target = telegram.Slice(address.Offset, address.Size);
        switch (address.Type)
        {
            case UdpValueType.Bool:
                // Anything other than a boxed true, including null, writes 0.
                target[0] = (byte)(value is true ? 1 : 0);
                break;
            case UdpValueType.Int:
                // The casts unbox, so the value must already be a boxed int here (float for the
                // default case); any other type throws.
                if (littleEndian) BinaryPrimitives.WriteInt32LittleEndian(target, (int)value);
                else BinaryPrimitives.WriteInt32BigEndian(target, (int)value);
                break;
            // Every type that is neither Bool nor Int is encoded as REAL.
            default:
                if (littleEndian) BinaryPrimitives.WriteSingleLittleEndian(target, (float)value);
                else BinaryPrimitives.WriteSingleBigEndian(target, (float)value);
                break;
        }
    }

    public static object Read(ReadOnlySpan<byte> telegram, UdpAddress address, bool littleEndian)
    {
        var source = telegram.Slice(address.Offset, address.Size);
        // Any non-zero byte reads as true, so a stored 0x05 comes back as 1 after a round trip.
        return address.Type switch
        {
            UdpValueType.Bool => source[0] != 0,
            UdpValueType.Int => littleEndian ? BinaryPrimitives.ReadInt32LittleEndian(source) : BinaryPrimitives.ReadInt32BigEndian(source),
            _ => littleEndian ? BinaryPrimitives.ReadSingleLittleEndian(source) : BinaryPrimitives.ReadSingleBigEndian(source),
        };
    }
}

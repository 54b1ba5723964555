/*
 * Writes and parses the fixed 20-byte telegram header as little-endian fields. Write lays out a
 * fixed marker, Id, the five ushort fields, then Flags and Checksum. TryRead uses the same
 * offsets, after rejecting short datagrams, a wrong marker or an implausible Length.
 */
using System;
using System.Buffers.Binary;

namespace dalnebex.Connect.Protocols.Udp.Nvl;

/// <summary>20-byte little-endian header of a Networkvariablelist UDP telegram.</summary>
internal readonly record struct NvlHeader(
    ushort Index, ushort SubIndex, ushort Items, ushort Length, ushort Counter,
    byte Flags = 0, byte Checksum = 0, uint Id = 0)
{
    public const int Size = 20;

    /// <summary>
    /// destination must hold at least Size bytes; a shorter span throws.
    /// </summary>
    public void Write(Span<byte> destination)
    {
        // TryRead demands this same constant at offset 0.
        BinaryPrimitives.WriteUInt32LittleEndian(destination, 861089024u);
        BinaryPrimitives.WriteUInt32LittleEndian(destination[4..], Id);
        BinaryPrimitives.WriteUInt16LittleEndian(destination[8..], Index);
        BinaryPrimitives.WriteUInt16LittleEndian(destination[10..], SubIndex);
        BinaryPrimitives.WriteUInt16LittleEndian(destination[12..], Items);
        BinaryPrimitives.WriteUInt16LittleEndian(destination[14..], Length);
        BinaryPrimitives.WriteUInt16LittleEndian(destination[16..], Counter);
        destination[18] = Flags;
        destination[19] = Checksum;
    }

    public static bool TryRead(ReadOnlySpan<byte> datagram, out NvlHeader header)
    {
        // header stays default on every false return.
        header = default;
        if (datagram.Length < Size
            || BinaryPrimitives.ReadUInt32LittleEndian(datagram) != 861089024u)
        {
            return false;
        }

        var length = BinaryPrimitives.ReadUInt16LittleEndian(datagram[14..]);
        // Length must lie between Size and the datagram length; for example, a 60-byte datagram
        // accepts 20 through 60, and bytes after Length are not rejected.
        if (length < Size || length > datagram.Length)
        {
            return false;
        }

        // Id sits at offset 4 on the wire but is passed last, matching the constructor's parameter
        // order.
        header = new NvlHeader(
            BinaryPrimitives.ReadUInt16LittleEndian(datagram[8..]),
            BinaryPrimitives.ReadUInt16LittleEndian(datagram[10..]),
            BinaryPrimitives.ReadUInt16LittleEndian(datagram[12..]),
            length,
            BinaryPrimitives.ReadUInt16LittleEndian(datagram[16..]),
            datagram[18],
            datagram[19],
            BinaryPrimitives.ReadUInt32LittleEndian(datagram[4..]));
        return true;
    }
}

using System;
using System.Collections.Generic;

namespace dalnebex.Connect.Protocols.Udp.Nvl;

/// <summary>
/// Cuts an address space into per-variable segments respecting the 256-byte item and variable
/// limits of the protocol. <c>Pack=false</c> is one item per variable, <c>Pack=true</c>
/// greedily fills up to 256 bytes. The packing rule is the negotiated layout, so it lives here and
/// nowhere else.
/// </summary>
internal static class NvlSegmenter
{
    public static IReadOnlyList<NvlSegment> Pack(IReadOnlyList<int> itemSizes, bool pack)
    {
        var segments = new List<NvlSegment>();
        var offset = 0;
        var length = 0;
        ushort items = 0;
        foreach (var itemSize in itemSizes)
        {
            if (itemSize is <= 0 or > 256)
            {
                throw new ArgumentException("Item size must be between 1 and 256 bytes.");
            }

            // Close the open segment before an item that would overflow 256 bytes, and before
            // every item when unpacked. Example: packed sizes 200, 100, 50 give segments of 200
            // and 150 bytes.
            if (length > 0 && (!pack || length + itemSize > 256))
            {
                // The checked cast throws once there are more than 65535 segments.
                segments.Add(new NvlSegment(checked((ushort)segments.Count), offset, length, items));
                offset = checked(offset + length);
                length = 0;
                items = 0;
            }

            length += itemSize;
            items++;
        }

        if (length > 0)
        {
            segments.Add(new NvlSegment(checked((ushort)segments.Count), offset, length, items));
        }

        return segments.AsReadOnly();
    }
}

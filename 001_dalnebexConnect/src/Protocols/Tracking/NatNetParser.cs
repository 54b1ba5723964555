/*
 * Decodes NatNet UDP packets for versions 3.1, 4.0 and 4.1. TryServerInfo takes the server's data
 * version from a server-info packet, and Parse uses that version to read a frame-of-data packet
 * into a reused TrackingFrame. Parse keeps the frame number, rigid bodies and timestamp and steps
 * over every other block, either by its 4.1 byte size or by walking the older per-entry layout.
 * All reads go through the bounds-checked Reader, whose InvalidDataException becomes an issue
 * string with the frame reset.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;

namespace dalnebex.Connect.Protocols.Tracking;

/// <summary>NatNet data version supported by the managed native UDP implementation.</summary>
internal readonly record struct NatNetVersion(int Major, int Minor)
{
    public bool Supported => Major == 3 && Minor == 1 || Major == 4 && Minor is 0 or 1;
    public bool HasBlockSizes => Major == 4 && Minor == 1;
    public override string ToString() => $"{Major}.{Minor}";
}

/// <summary>Pure NatNet v3.1/v4.0/v4.1 wire parsing.</summary>
internal static class NatNetParser
{
    internal const ushort Connect = 0, ServerInfo = 1, FrameOfData = 7;
    private enum Block { Markers, OtherMarkers, Skeletons, Assets, LabeledMarkers, Analog }

    internal static bool TryServerInfo(ReadOnlySpan<byte> packet, out NatNetVersion version)
    {
        version = default;
        // The length field must equal the bytes after the 4-byte header exactly; the version sits
        // at payload offsets 260 and 261.
        if (packet.Length < 268 || BinaryPrimitives.ReadUInt16LittleEndian(packet) != ServerInfo || BinaryPrimitives.ReadUInt16LittleEndian(packet[2..]) != packet.Length - 4)
            return false;
        version = new(packet[264], packet[265]);
        return version.Major != 0;
    }

    internal static bool Parse(ReadOnlySpan<byte> packet, NatNetVersion version, IReadOnlyDictionary<int, int> bodySlots, TrackingFrame frame, out string? issue)
    {
        // Resetting first means a rejected packet never leaves an earlier frame's data behind.
        frame.Reset(); issue = null;
        if (!version.Supported) { issue = $"tracking.natnet.unsupportedVersion{version}"; return false; }
        try
        {
            var reader = new Reader(packet);
            ushort message = reader.U16();
            ushort length = reader.U16();
            if (length != reader.Remaining) throw new InvalidDataException("tracking.natnet.payloadLength");
            // Well-formed packets of other message types return false with no issue, so callers
            // can tell them from errors.
            if (message != FrameOfData) return false;
            var r = new Reader(reader.Take(length));
            frame.FrameCounter = (uint)r.I32();
            SkipBlock(ref r, version, Block.Markers);
            SkipBlock(ref r, version, Block.OtherMarkers);
            int bodyCount = r.Count(38);
            // Count(38) already caps the count by the bytes left; in 4.1 the declared size must
            // still equal count × 38, so 2 bodies need exactly 76.
            int blockLength = version.HasBlockSizes ? r.Length() : bodyCount * 38;
            var bodies = new Reader(r.Take(blockLength));
            if (blockLength != bodyCount * 38) throw new InvalidDataException("tracking.natnet.rigidBodySize");
            for (int i = 0; i < bodyCount; i++)
            {
                int id = bodies.I32();
                // Positions are scaled by 1000, and a non-finite float rejects the whole frame.
                var pose = new TrackedPose { X = bodies.Float() * 1000d, Y = bodies.Float() * 1000d, Z = bodies.Float() * 1000d, Qx = bodies.Float(), Qy = bodies.Float(), Qz = bodies.Float(), Qw = bodies.Float(), Quality = bodies.Float(), Valid = (bodies.U16() & 1) != 0 };
                // Ids with no mapping, or mapped outside frame.Bodies, are only counted; a
                // repeated id overwrites the earlier pose in its slot.
                if (bodySlots.TryGetValue(id, out int slot) && (uint)slot < (uint)frame.Bodies.Length) frame.Bodies[slot] = pose; else frame.IgnoredIds++;
            }
            SkipBlock(ref r, version, Block.Skeletons);
            if (version.HasBlockSizes) SkipBlock(ref r, version, Block.Assets);
            SkipBlock(ref r, version, Block.LabeledMarkers);
            SkipBlock(ref r, version, Block.Analog);
            SkipBlock(ref r, version, Block.Analog);
            r.Take(8); frame.Timestamp = r.Double(); r.Take(24);
            if (version.HasBlockSizes) r.Take(8);
            r.U16();
            // The packet must end with a zero int and no trailing bytes, so a misaligned skip
            // above surfaces here.
            if (r.I32() != 0 || r.Remaining != 0) throw new InvalidDataException("tracking.natnet.eofBlock");
            frame.HasFrameCounter = frame.Recognized = true;
            return true;
        }
        catch (InvalidDataException ex) { frame.Reset(); issue = "tracking.natnet.malformedFrame" + ex.Message; return false; }
    }

    private static void SkipBlock(ref Reader r, NatNetVersion version, Block kind)
    {
        int entry = kind switch { Block.Markers => 5, Block.OtherMarkers => 12, Block.LabeledMarkers => 26, _ => 8 };
        int count = r.Count(entry);
        if (version.HasBlockSizes)
        {
            int available = r.Length();
            // The size must hold count entries of at least the minimum entry size, and an empty
            // block must declare zero bytes; 3 labeled markers need at least 78.
            if (count > available / entry || (count == 0 && available != 0)) throw new InvalidDataException("tracking.natnet.blockSize");
            r.Take(available);
            return;
        }
        switch (kind)
        {
            case Block.Markers:
                // Without sizes, each marker set is a zero-terminated name followed by a count of
                // 12-byte positions.
                for (int i = 0; i < count; i++) { r.CString(); r.Take(r.Count(12) * 12); }
                break;
            case Block.OtherMarkers: r.Take(count * 12); break;
            case Block.LabeledMarkers: r.Take(count * 26); break;
            case Block.Skeletons:
                for (int i = 0; i < count; i++) { r.I32(); r.Take(r.Count(38) * 38); }
                break;
            case Block.Analog:
                // Each analog entry is an id and a plane count, each plane holding a count of
                // 4-byte values.
                for (int i = 0; i < count; i++) { r.I32(); int planes = r.Count(4); for (int p = 0; p < planes; p++) r.Take(r.Count(4) * 4); }
                break;
        }
    }

    private ref struct Reader
    {
        private ReadOnlySpan<byte> _bytes;
        public Reader(ReadOnlySpan<byte> bytes) => _bytes = bytes;
        public int Remaining => _bytes.Length;
        public ReadOnlySpan<byte> Take(int length)
        {
            // The unsigned compare rejects negative lengths as well as lengths past the end.
            if ((uint)length > (uint)_bytes.Length) throw new InvalidDataException("tracking.natnet.truncated");
            var result = _bytes[..length]; _bytes = _bytes[length..]; return result;
        }
        public ushort U16() => BinaryPrimitives.ReadUInt16LittleEndian(Take(2));
        public int I32() => BinaryPrimitives.ReadInt32LittleEndian(Take(4));
        public int Length() { int value = I32(); if ((uint)value > (uint)Remaining) throw new InvalidDataException("tracking.natnet.length"); return value; }
        /// <summary>
        /// Bounding by Remaining / minBytes keeps count × minBytes within the bytes left, so it
        /// cannot overflow; with 76 bytes and minBytes 38 the limit is 2.
        /// </summary>
        public int Count(int minBytes) { int value = I32(); if ((uint)value > (uint)(Remaining / minBytes)) throw new InvalidDataException("tracking.natnet.count"); return value; }
        public float Float() { float value = BinaryPrimitives.ReadSingleLittleEndian(Take(4)); if (!float.IsFinite(value)) throw new InvalidDataException("tracking.natnet.float"); return value; }
        public double Double() => BinaryPrimitives.ReadDoubleLittleEndian(Take(8));
        public void CString() { int index = _bytes.IndexOf((byte)0); if (index < 0) throw new InvalidDataException("tracking.natnet.string"); Take(index + 1); }
    }
}

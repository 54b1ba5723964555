/*
 * Encodes NatNet server messages (frame data, server info, keep-alive and connect) in the byte
 * layout NatNetParser reads. Every builder passes its payload through Packet, which prefixes a
 * little-endian message id and payload length. Frame writes one rigid-body block from the samples
 * and zero-count placeholders for every other block, adding the extra size fields only for version
 * 4.1.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace dalnebex.Connect.Protocols.Tracking;

/// <summary>Test-side encoder for server messages. It deliberately mirrors the public SDK shape.</summary>
internal static class NatNetPacketBuilder
{
    public static byte[] Frame(int major, int minor, int number, IEnumerable<NatNetBodySample> samples, double timestamp = 0)
    {
        // Accepts the same versions as NatNetVersion.Supported: 3.1, 4.0 and 4.1.
        if (!(major == 3 && minor == 1 || major == 4 && minor is 0 or 1)) throw new ArgumentException("tracking.test.version" + major + "." + minor);
        bool sized = major == 4 && minor == 1;
        using var body = new MemoryStream();
        using var w = new BinaryWriter(body, Encoding.ASCII, leaveOpen: true);
        w.Write(number); Empty(); Empty();
        var items = samples.ToArray();
        w.Write(items.Length);
        // Each body is 38 bytes: id (4), seven pose floats (28), quality (4) and flags (2), so
        // three bodies give a size field of 114.
        if (sized) w.Write(items.Length * 38);
        foreach (var b in items)
        {
            w.Write(b.Id); w.Write(b.X); w.Write(b.Y); w.Write(b.Z);
            w.Write(b.Qx); w.Write(b.Qy); w.Write(b.Qz); w.Write(b.Qw); w.Write(1f / 1000f);
            w.Write((ushort)(b.Valid ? 1 : 0));
        }
        Empty(); if (sized) Empty();
        Empty(); Empty(); Empty();
        w.Write(0); w.Write(0); w.Write(timestamp); w.Write(0L); w.Write(0L); w.Write(0L);
        if (sized) { w.Write(0); w.Write(0); }
        w.Write((ushort)0); w.Write(0);
        return Packet(NatNetParser.FrameOfData, body.ToArray());
        // Writes a zero count, plus a zero byte size in 4.1, for a block with no entries.
        void Empty() { w.Write(0); if (sized) w.Write(0); }
    }

    public static byte[] ServerInfo(int major, int minor)
    {
        var payload = new byte[263 + 4 + 12];
        Encoding.ASCII.GetBytes("dalnebex-tracking-test").CopyTo(payload, 0);
        payload[256] = 3; payload[257] = 1;
        // After the 4-byte header these sit at packet offsets 264 and 265, where TryServerInfo
        // reads the version; checked throws for values above 255.
        payload[260] = checked((byte)major); payload[261] = checked((byte)minor);
        return Packet(NatNetParser.ServerInfo, payload);
    }

    public static byte[] KeepAlive() => Packet(10, Array.Empty<byte>());

    public static byte[] Connect()
    {
        var payload = new byte[256 + 4 + 4];
        Encoding.ASCII.GetBytes("dalnebex-tracking-test").CopyTo(payload, 0);
        return Packet(NatNetParser.Connect, payload);
    }

    private static byte[] Packet(ushort message, byte[] payload)
    {
        using var bytes = new MemoryStream(); using var w = new BinaryWriter(bytes);
        // The checked cast throws for payloads longer than 65535 bytes.
        w.Write(message); w.Write(checked((ushort)payload.Length)); w.Write(payload);
        return bytes.ToArray();
    }
}

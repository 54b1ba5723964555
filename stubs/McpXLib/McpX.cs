// Stand-in for McpXLib (the McpX Mitsubishi MC protocol client library; not served by NuGet).
// Only the members dalnebex Connect calls: batch read/write of bit and word devices over MC protocol 3E binary frames on TCP.
using System.Buffers.Binary;
using System.Globalization;
using System.Net.Sockets;
using McpXLib.Enums;
using McpXLib.Exceptions;

namespace McpXLib.Enums
{
    /// <summary>Device prefixes (MC protocol device codes for the binary 3E frame).</summary>
    public enum Prefix : byte
    {
        X = 0x9C,
        Y = 0x9D,
        M = 0x90,
        S = 0x98,
        SM = 0x91,
        D = 0xA8,
        W = 0xB4,
        R = 0xAF,
        SD = 0xA9,
        TN = 0xC2,
        CN = 0xC5,
    }
}

namespace McpXLib.Exceptions
{
    /// <summary>The PLC answered with a non-zero end code.</summary>
    public class McProtocolException : Exception
    {
        public McProtocolException(string message, ushort endCode = 0) : base(message) { EndCode = endCode; }
        public ushort EndCode { get; }
    }

    /// <summary>The answer could not be received or was malformed.</summary>
    public class RecivePacketException : Exception
    {
        public RecivePacketException(string message, Exception? inner = null) : base(message, inner) { }
    }
}

namespace McpXLib
{
    /// <summary>MC protocol 3E (binary) client over one TCP connection.</summary>
    public sealed class McpX : IDisposable
    {
        private const ushort CmdBatchRead = 0x0401;
        private const ushort CmdBatchWrite = 0x1401;
        private const ushort SubWord = 0x0000;
        private const ushort SubBit = 0x0001;
        private const ushort MonitorTimer = 0x0010; // 16 x 250 ms
        private readonly TcpClient _tcp;
        private readonly NetworkStream _stream;
        private readonly object _gate = new();
        private bool _disposed;

        public McpX(string ip, int port)
        {
            _tcp = new TcpClient { NoDelay = true, ReceiveTimeout = 5000, SendTimeout = 5000 };
            var connect = _tcp.ConnectAsync(ip, port);
            if (!connect.Wait(TimeSpan.FromSeconds(5)))
            {
                _tcp.Dispose();
                throw new TimeoutException($"Connect to {ip}:{port} timed out.");
            }
            if (connect.IsFaulted) { _tcp.Dispose(); throw connect.Exception!.GetBaseException(); }
            _stream = _tcp.GetStream();
        }

        public T[] BatchRead<T>(Prefix prefix, string address, ushort count) where T : struct
        {
            if (typeof(T) == typeof(bool))
            {
                var data = Exchange(CmdBatchRead, SubBit, prefix, address, count, ReadOnlySpan<byte>.Empty);
                if (data.Length < (count + 1) / 2) throw new RecivePacketException("Short bit read answer.");
                var bits = new bool[count];
                for (int i = 0; i < count; i++)
                    bits[i] = ((i % 2 == 0 ? data[i / 2] >> 4 : data[i / 2]) & 0x01) != 0;
                return (T[])(object)bits;
            }
            if (typeof(T) == typeof(short) || typeof(T) == typeof(ushort))
            {
                var data = Exchange(CmdBatchRead, SubWord, prefix, address, count, ReadOnlySpan<byte>.Empty);
                if (data.Length < count * 2) throw new RecivePacketException("Short word read answer.");
                if (typeof(T) == typeof(short))
                {
                    var words = new short[count];
                    for (int i = 0; i < count; i++) words[i] = BinaryPrimitives.ReadInt16LittleEndian(data.AsSpan(i * 2));
                    return (T[])(object)words;
                }
                var uwords = new ushort[count];
                for (int i = 0; i < count; i++) uwords[i] = BinaryPrimitives.ReadUInt16LittleEndian(data.AsSpan(i * 2));
                return (T[])(object)uwords;
            }
            throw new NotSupportedException($"BatchRead of {typeof(T).Name} is not supported.");
        }

        public void BatchWrite<T>(Prefix prefix, string address, T[] values) where T : struct
        {
            ArgumentNullException.ThrowIfNull(values);
            if (values is bool[] bits)
            {
                var payload = new byte[(bits.Length + 1) / 2];
                for (int i = 0; i < bits.Length; i++)
                    if (bits[i]) payload[i / 2] |= (byte)(i % 2 == 0 ? 0x10 : 0x01);
                Exchange(CmdBatchWrite, SubBit, prefix, address, (ushort)bits.Length, payload);
                return;
            }
            if (values is short[] or ushort[])
            {
                var payload = new byte[values.Length * 2];
                for (int i = 0; i < values.Length; i++)
                    BinaryPrimitives.WriteUInt16LittleEndian(payload.AsSpan(i * 2), values is short[] sv ? (ushort)sv[i] : ((ushort[])(object)values)[i]);
                Exchange(CmdBatchWrite, SubWord, prefix, address, (ushort)values.Length, payload);
                return;
            }
            throw new NotSupportedException($"BatchWrite of {typeof(T).Name} is not supported.");
        }

        /// <summary>X, Y and W (and B) device numbers are hexadecimal, the others decimal.</summary>
        internal static int ParseDeviceNumber(Prefix prefix, string address)
        {
            var hex = prefix is Prefix.X or Prefix.Y or Prefix.W;
            var style = hex ? NumberStyles.HexNumber : NumberStyles.Integer;
            if (!int.TryParse(address.Trim(), style, CultureInfo.InvariantCulture, out var n) || n < 0 || n > 0xFFFFFF)
                throw new ArgumentException($"Invalid device address '{address}' for {prefix}.", nameof(address));
            return n;
        }

        private byte[] Exchange(ushort command, ushort sub, Prefix prefix, string address, ushort count, ReadOnlySpan<byte> payload)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            var number = ParseDeviceNumber(prefix, address);
            // subheader(2) network(1) pc(1) io(2) station(1) length(2) | timer(2) cmd(2) sub(2) dev(3) code(1) count(2) payload
            var bodyLength = 2 + 2 + 2 + 3 + 1 + 2 + payload.Length;
            var frame = new byte[9 + bodyLength];
            frame[0] = 0x50; frame[1] = 0x00;
            frame[2] = 0x00; frame[3] = 0xFF;
            BinaryPrimitives.WriteUInt16LittleEndian(frame.AsSpan(4), 0x03FF);
            frame[6] = 0x00;
            BinaryPrimitives.WriteUInt16LittleEndian(frame.AsSpan(7), (ushort)bodyLength);
            BinaryPrimitives.WriteUInt16LittleEndian(frame.AsSpan(9), MonitorTimer);
            BinaryPrimitives.WriteUInt16LittleEndian(frame.AsSpan(11), command);
            BinaryPrimitives.WriteUInt16LittleEndian(frame.AsSpan(13), sub);
            frame[15] = (byte)number; frame[16] = (byte)(number >> 8); frame[17] = (byte)(number >> 16);
            frame[18] = (byte)prefix;
            BinaryPrimitives.WriteUInt16LittleEndian(frame.AsSpan(19), count);
            payload.CopyTo(frame.AsSpan(21));

            lock (_gate)
            {
                try
                {
                    _stream.Write(frame);
                    var head = new byte[9];
                    _stream.ReadExactly(head);
                    if (head[0] != 0xD0 || head[1] != 0x00)
                        throw new RecivePacketException($"Unexpected answer subheader 0x{head[0]:X2}{head[1]:X2}.");
                    var length = BinaryPrimitives.ReadUInt16LittleEndian(head.AsSpan(7));
                    if (length < 2) throw new RecivePacketException("Answer shorter than its end code.");
                    var body = new byte[length];
                    _stream.ReadExactly(body);
                    var endCode = BinaryPrimitives.ReadUInt16LittleEndian(body);
                    if (endCode != 0)
                        throw new McProtocolException($"PLC returned end code 0x{endCode:X4}.", endCode);
                    return body[2..];
                }
                catch (EndOfStreamException ex) { throw new RecivePacketException("Connection closed while receiving.", ex); }
                catch (IOException ex) { throw new RecivePacketException("Receive failed: " + ex.Message, ex); }
            }
        }

        public void Dispose()
        {
            if (_disposed) return;
            _disposed = true;
            _stream?.Dispose();
            _tcp.Dispose();
        }
    }
}

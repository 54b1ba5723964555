// Stand-in for a Mitsubishi MELSEC PLC's MC protocol port (3E binary frames over TCP): a device image that
// answers batch read (0x0401) and batch write (0x1401) in bit and word units, computed from the requests.
using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;

namespace dalnebex.Stubs.Servers.MitsubishiMc;

/// <summary>One request the device answered: command, device, first number, point count and end code.</summary>
public sealed record McRequest(ushort Command, bool BitUnits, string Device, int Start, int Count, ushort EndCode);

/// <summary>An MC-3E device image on 127.0.0.1 and a free port.</summary>
public sealed class McDeviceServer : IDisposable
{
    public const ushort CommandBatchRead = 0x0401;
    public const ushort CommandBatchWrite = 0x1401;

    // End codes of this stand-in (non-zero = refused).
    public const ushort EndWrongCommand = 0xC059;
    public const ushort EndTooManyPoints = 0xC051;
    public const ushort EndOutOfRange = 0xC056;
    public const ushort EndWrongDevice = 0xC05C;

    public const int MaxWordPoints = 960;
    public const int MaxBitPoints = 7168;

    private sealed record DeviceArea(string Name, byte Code, bool IsBit, int Size);

    /// <summary>
    /// Only these eleven device areas exist here, each at a fixed size. A real MELSEC CPU has more
    /// devices, such as B, L and ZR, and its device sizes are set by its parameters. In this stub
    /// any other device code is refused with 0xC05C.
    /// </summary>
    private static readonly DeviceArea[] Areas =
    {
        new("X", 0x9C, true, 0x2000), new("Y", 0x9D, true, 0x2000), new("M", 0x90, true, 32768),
        new("S", 0x98, true, 4096), new("SM", 0x91, true, 2048),
        new("D", 0xA8, false, 12288), new("W", 0xB4, false, 0x2000), new("R", 0xAF, false, 32768),
        new("SD", 0xA9, false, 2048), new("TN", 0xC2, false, 2048), new("CN", 0xC5, false, 1024),
    };

    private readonly TcpListener _listener;
    private readonly CancellationTokenSource _stop = new();
    private readonly Dictionary<string, bool[]> _bits = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, short[]> _words = new(StringComparer.OrdinalIgnoreCase);
    private readonly List<McRequest> _requests = new();
    private readonly List<TcpClient> _clients = new();
    private readonly object _gate = new();
    private volatile bool _offline;
    private int _connections;

    private McDeviceServer()
    {
        foreach (var area in Areas)
        {
            if (area.IsBit) _bits[area.Name] = new bool[area.Size];
            else _words[area.Name] = new short[area.Size];
        }
        _listener = new TcpListener(IPAddress.Loopback, 0);
    }

    public static McDeviceServer Start()
    {
        var server = new McDeviceServer();
        server._listener.Start();
        _ = server.AcceptLoopAsync();
        return server;
    }

    public string Host => "127.0.0.1";
    public int Port => ((IPEndPoint)_listener.LocalEndpoint).Port;

    /// <summary>Connections accepted while online.</summary>
    public int Connections => Volatile.Read(ref _connections);

    /// <summary>While set, the device drops every connection and closes new ones at once (a lost PLC).</summary>
    public bool Offline
    {
        get => _offline;
        set
        {
            _offline = value;
            if (value) DropClients();
        }
    }

    public IReadOnlyList<McRequest> Requests
    {
        get { lock (_gate) return _requests.ToArray(); }
    }

    public bool GetBit(string device, int number) { lock (_gate) return _bits[device][number]; }
    public void SetBit(string device, int number, bool value) { lock (_gate) _bits[device][number] = value; }
    public short GetWord(string device, int number) { lock (_gate) return _words[device][number]; }
    public void SetWord(string device, int number, short value) { lock (_gate) _words[device][number] = value; }

    /// <summary>A 32-bit value over two words, low word first (the MELSEC order).</summary>
    public int GetInt32(string device, int number)
    {
        lock (_gate) return (ushort)_words[device][number] | ((ushort)_words[device][number + 1] << 16);
    }

    public void SetInt32(string device, int number, int value)
    {
        lock (_gate)
        {
            _words[device][number] = (short)value;
            _words[device][number + 1] = (short)(value >> 16);
        }
    }

    public float GetFloat(string device, int number) => BitConverter.Int32BitsToSingle(GetInt32(device, number));
    public void SetFloat(string device, int number, float value) => SetInt32(device, number, BitConverter.SingleToInt32Bits(value));

    private async Task AcceptLoopAsync()
    {
        while (!_stop.IsCancellationRequested)
        {
            TcpClient client;
            try { client = await _listener.AcceptTcpClientAsync(_stop.Token); }
            catch { return; }
            if (_offline) { client.Dispose(); continue; }
            Interlocked.Increment(ref _connections);
            lock (_clients) _clients.Add(client);
            _ = ServeAsync(client);
        }
    }

    private void DropClients()
    {
        lock (_clients)
        {
            foreach (var c in _clients) c.Dispose();
            _clients.Clear();
        }
    }

    private async Task ServeAsync(TcpClient client)
    {
        try
        {
            using (client)
            {
                var stream = client.GetStream();
                var head = new byte[9];
                while (!_stop.IsCancellationRequested && !_offline)
                {
                    await stream.ReadExactlyAsync(head, _stop.Token);
                    if (head[0] != 0x50 || head[1] != 0x00) return; // not a 3E binary request: hang up
                    var length = BinaryPrimitives.ReadUInt16LittleEndian(head.AsSpan(7));
                    var body = new byte[length];
                    await stream.ReadExactlyAsync(body, _stop.Token);
                    var answer = Answer(head, body);
                    if (_offline) return;
                    await stream.WriteAsync(answer, _stop.Token);
                }
            }
        }
        catch { }
        finally { lock (_clients) _clients.Remove(client); }
    }

    private byte[] Answer(byte[] head, byte[] body)
    {
        // body: timer(2) command(2) subcommand(2) number(3) code(1) points(2) [data]
        if (body.Length < 12) return Frame(head, EndWrongCommand, body, ReadOnlySpan<byte>.Empty);
        // The monitoring timer in the first two body bytes is never read here, so a request cannot
        // time out inside this stub. A real CPU stops waiting once that timer runs out.
        var command = BinaryPrimitives.ReadUInt16LittleEndian(body.AsSpan(2));
        var sub = BinaryPrimitives.ReadUInt16LittleEndian(body.AsSpan(4));
        var start = body[6] | (body[7] << 8) | (body[8] << 16);
        var area = Areas.FirstOrDefault(a => a.Code == body[9]);
        var points = BinaryPrimitives.ReadUInt16LittleEndian(body.AsSpan(10));
        var bitUnits = sub == 0x0001;
        var data = body.AsSpan(12);

        byte[] result = Array.Empty<byte>();
        ushort end;
        lock (_gate)
        {
            end = Check(command, sub, area, start, points, bitUnits, data.Length);
            if (end == 0)
            {
                if (command == CommandBatchRead) result = Read(area!, start, points, bitUnits);
                else Write(area!, start, points, bitUnits, data);
            }
            _requests.Add(new McRequest(command, bitUnits, area?.Name ?? $"0x{body[9]:X2}", start, points, end));
        }
        return Frame(head, end, body, result);
    }

    private static ushort Check(ushort command, ushort sub, DeviceArea? area, int start, int points, bool bitUnits, int dataLength)
    {
        // Only batch read and batch write are accepted, in word or bit units. A real MELSEC CPU
        // also answers other MC commands, such as random read (0x0403), and extended subcommands.
        // This stub refuses all of those with 0xC059.
        if (command is not (CommandBatchRead or CommandBatchWrite) || sub is not (0x0000 or 0x0001)) return EndWrongCommand;
        if (area == null || (bitUnits && !area.IsBit)) return EndWrongDevice;
        if (points == 0 || points > (bitUnits ? MaxBitPoints : MaxWordPoints)) return EndTooManyPoints;
        var elements = bitUnits || !area.IsBit ? points : points * 16;
        if (start + elements > area.Size) return EndOutOfRange;
        if (command == CommandBatchWrite && dataLength != (bitUnits ? (points + 1) / 2 : points * 2)) return EndWrongCommand;
        return 0;
    }

    private byte[] Read(DeviceArea area, int start, int points, bool bitUnits)
    {
        if (bitUnits)
        {
            var bits = _bits[area.Name];
            var packed = new byte[(points + 1) / 2];
            for (var i = 0; i < points; i++)
                if (bits[start + i]) packed[i / 2] |= (byte)(i % 2 == 0 ? 0x10 : 0x01);
            return packed;
        }
        var result = new byte[points * 2];
        for (var i = 0; i < points; i++)
        {
            ushort word = 0;
            if (area.IsBit)
            {
                var bits = _bits[area.Name];
                for (var b = 0; b < 16; b++) if (bits[start + i * 16 + b]) word |= (ushort)(1 << b);
            }
            else word = (ushort)_words[area.Name][start + i];
            BinaryPrimitives.WriteUInt16LittleEndian(result.AsSpan(i * 2), word);
        }
        return result;
    }

    private void Write(DeviceArea area, int start, int points, bool bitUnits, ReadOnlySpan<byte> data)
    {
        if (bitUnits)
        {
            var bits = _bits[area.Name];
            for (var i = 0; i < points; i++)
                bits[start + i] = ((i % 2 == 0 ? data[i / 2] >> 4 : data[i / 2]) & 0x01) != 0;
            return;
        }
        for (var i = 0; i < points; i++)
        {
            var word = BinaryPrimitives.ReadUInt16LittleEndian(data.Slice(i * 2));
            if (area.IsBit)
            {
                var bits = _bits[area.Name];
                for (var b = 0; b < 16; b++) bits[start + i * 16 + b] = (word & (1 << b)) != 0;
            }
            else _words[area.Name][start + i] = (short)word;
        }
    }

    private static byte[] Frame(byte[] head, ushort end, byte[] body, ReadOnlySpan<byte> data)
    {
        // answer: D0 00, the request's route (network, PC, I/O, station), length, end code, then data
        // or, on an error, the error information (route + command + subcommand).
        var extra = end == 0 ? data.Length : 9;
        var frame = new byte[11 + extra];
        frame[0] = 0xD0; frame[1] = 0x00;
        Array.Copy(head, 2, frame, 2, 5);
        BinaryPrimitives.WriteUInt16LittleEndian(frame.AsSpan(7), (ushort)(2 + extra));
        BinaryPrimitives.WriteUInt16LittleEndian(frame.AsSpan(9), end);
        if (end == 0) data.CopyTo(frame.AsSpan(11));
        else
        {
            Array.Copy(head, 2, frame, 11, 5);
            Array.Copy(body, 2, frame, 16, Math.Min(4, Math.Max(0, body.Length - 2)));
        }
        return frame;
    }

    public void Dispose()
    {
        _stop.Cancel();
        _listener.Stop();
        DropClients();
    }
}

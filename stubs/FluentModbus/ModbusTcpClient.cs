// Stand-in for the FluentModbus library (Modbus TCP client), which NuGet does not serve for this build:
// the members the project calls, speaking Modbus/TCP (MBAP framing, FC 1-6 and 16) over a real socket.
using System.Buffers.Binary;
using System.Net.Sockets;
using System.Runtime.InteropServices;

namespace FluentModbus;

/// <summary>Byte order of the multi-byte values exchanged with the device.</summary>
public enum ModbusEndianness
{
    LittleEndian,
    BigEndian,
}

/// <summary>Modbus exception codes (the device's answer to a request it refuses).</summary>
public enum ModbusExceptionCode : byte
{
    OK = 0x00,
    IllegalFunction = 0x01,
    IllegalDataAddress = 0x02,
    IllegalDataValue = 0x03,
    ServerDeviceFailure = 0x04,
}

/// <summary>Raised when the device answers with a Modbus exception response.</summary>
public class ModbusException : Exception
{
    public ModbusException(ModbusExceptionCode exceptionCode, string message) : base(message)
    {
        ExceptionCode = exceptionCode;
    }

    public ModbusExceptionCode ExceptionCode { get; }
}

/// <summary>Modbus/TCP client: one connection, one request in flight.</summary>
public class ModbusTcpClient : IDisposable
{
    private TcpClient? _tcp;
    private NetworkStream? _stream;
    private ushort _transactionId;
    private bool _swapBytes;
    private readonly object _gate = new();

    public int ConnectTimeout { get; set; } = 1000;
    public int ReadTimeout { get; set; } = 1000;
    public int WriteTimeout { get; set; } = 1000;

    public bool IsConnected => _tcp?.Connected ?? false;

    /// <summary>Connects to "host:port" (port 502 when omitted).</summary>
    public void Connect(string remoteEndpoint, ModbusEndianness endianness)
    {
        var (host, port) = ParseEndpoint(remoteEndpoint);
        Disconnect();
        var tcp = new TcpClient { NoDelay = true };
        try
        {
            if (!tcp.ConnectAsync(host, port).Wait(ConnectTimeout))
                throw new TimeoutException($"Modbus connect to {host}:{port} timed out after {ConnectTimeout} ms.");
        }
        catch (AggregateException ex) when (ex.InnerException != null)
        {
            tcp.Dispose();
            throw ex.InnerException;
        }
        catch
        {
            tcp.Dispose();
            throw;
        }
        tcp.ReceiveTimeout = ReadTimeout;
        tcp.SendTimeout = WriteTimeout;
        _tcp = tcp;
        _stream = tcp.GetStream();
        _stream.ReadTimeout = ReadTimeout;
        _stream.WriteTimeout = WriteTimeout;
        _swapBytes = BitConverter.IsLittleEndian == (endianness == ModbusEndianness.BigEndian);
    }

    public void Disconnect()
    {
        try { _stream?.Dispose(); } catch { }
        try { _tcp?.Dispose(); } catch { }
        _stream = null;
        _tcp = null;
    }

    public void Dispose() => Disconnect();

    /// <summary>
    /// The real FluentModbus client also offers WriteMultipleCoils (function 15) and
    /// ReadWriteMultipleRegisters (function 23); this stub sends only functions 1 to 6 and 16.
    /// </summary>
    public Span<T> ReadHoldingRegisters<T>(int unitIdentifier, int startingAddress, int count) where T : unmanaged
        => ReadRegisters<T>(0x03, unitIdentifier, startingAddress, count);

    public Span<T> ReadInputRegisters<T>(int unitIdentifier, int startingAddress, int count) where T : unmanaged
        => ReadRegisters<T>(0x04, unitIdentifier, startingAddress, count);

    /// <summary>Reads <paramref name="quantity"/> coils; the result holds them packed, LSB first.</summary>
    public Span<byte> ReadCoils(int unitIdentifier, int startingAddress, int quantity)
        => ReadBits(0x01, unitIdentifier, startingAddress, quantity);

    public Span<byte> ReadDiscreteInputs(int unitIdentifier, int startingAddress, int quantity)
        => ReadBits(0x02, unitIdentifier, startingAddress, quantity);

    public void WriteSingleCoil(int unitIdentifier, int registerAddress, bool value)
    {
        var pdu = new byte[5];
        pdu[0] = 0x05;
        BinaryPrimitives.WriteUInt16BigEndian(pdu.AsSpan(1), CheckAddress(registerAddress));
        BinaryPrimitives.WriteUInt16BigEndian(pdu.AsSpan(3), value ? (ushort)0xFF00 : (ushort)0x0000);
        Transact(unitIdentifier, pdu);
    }

    public void WriteSingleRegister(int unitIdentifier, int registerAddress, ushort value)
    {
        var pdu = new byte[5];
        pdu[0] = 0x06;
        BinaryPrimitives.WriteUInt16BigEndian(pdu.AsSpan(1), CheckAddress(registerAddress));
        if (_swapBytes) BinaryPrimitives.WriteUInt16BigEndian(pdu.AsSpan(3), value);
        else MemoryMarshal.Write(pdu.AsSpan(3), in value);
        Transact(unitIdentifier, pdu);
    }

    public void WriteSingleRegister(int unitIdentifier, int registerAddress, short value)
        => WriteSingleRegister(unitIdentifier, registerAddress, unchecked((ushort)value));

    public void WriteMultipleRegisters<T>(int unitIdentifier, int startingAddress, T[] dataset) where T : unmanaged
    {
        var data = MemoryMarshal.AsBytes(dataset.AsSpan()).ToArray();
        if (data.Length == 0 || data.Length % 2 != 0)
            throw new ArgumentException("The dataset must cover a whole number of 16-bit registers.", nameof(dataset));
        if (_swapBytes) SwapElements(data, Marshal.SizeOf<T>());
        var quantity = data.Length / 2;
        if (quantity > 123)
            throw new ArgumentException("At most 123 registers can be written at once.", nameof(dataset));
        var pdu = new byte[6 + data.Length];
        pdu[0] = 0x10;
        BinaryPrimitives.WriteUInt16BigEndian(pdu.AsSpan(1), CheckAddress(startingAddress));
        BinaryPrimitives.WriteUInt16BigEndian(pdu.AsSpan(3), (ushort)quantity);
        pdu[5] = (byte)data.Length;
        data.CopyTo(pdu.AsSpan(6));
        Transact(unitIdentifier, pdu);
    }

    private Span<T> ReadRegisters<T>(byte function, int unitIdentifier, int startingAddress, int count) where T : unmanaged
    {
        var size = Marshal.SizeOf<T>();
        var bytes = count * size;
        if (count <= 0 || bytes % 2 != 0)
            throw new ArgumentException("The requested values must cover a whole number of 16-bit registers.", nameof(count));
        var quantity = bytes / 2;
        if (quantity > 125)
            throw new ArgumentException("At most 125 registers can be read at once.", nameof(count));
        var pdu = new byte[5];
        pdu[0] = function;
        BinaryPrimitives.WriteUInt16BigEndian(pdu.AsSpan(1), CheckAddress(startingAddress));
        BinaryPrimitives.WriteUInt16BigEndian(pdu.AsSpan(3), (ushort)quantity);
        var response = Transact(unitIdentifier, pdu);
        if (response.Length < 2 || response[1] != bytes || response.Length < 2 + bytes)
            throw new IOException("Modbus response has an unexpected length.");
        var data = response.AsSpan(2, bytes).ToArray();
        if (_swapBytes) SwapElements(data, size);
        return MemoryMarshal.Cast<byte, T>(data.AsSpan());
    }

    private Span<byte> ReadBits(byte function, int unitIdentifier, int startingAddress, int quantity)
    {
        if (quantity <= 0 || quantity > 2000)
            throw new ArgumentException("Between 1 and 2000 bits can be read at once.", nameof(quantity));
        var pdu = new byte[5];
        pdu[0] = function;
        BinaryPrimitives.WriteUInt16BigEndian(pdu.AsSpan(1), CheckAddress(startingAddress));
        BinaryPrimitives.WriteUInt16BigEndian(pdu.AsSpan(3), (ushort)quantity);
        var response = Transact(unitIdentifier, pdu);
        var byteCount = (quantity + 7) / 8;
        if (response.Length < 2 + byteCount || response[1] != byteCount)
            throw new IOException("Modbus response has an unexpected length.");
        return response.AsSpan(2, byteCount).ToArray();
    }

    /// <summary>Sends one request PDU and returns the response PDU (function code first).</summary>
    private byte[] Transact(int unitIdentifier, byte[] pdu)
    {
        lock (_gate)
        {
            var stream = _stream ?? throw new InvalidOperationException("The Modbus client is not connected.");
            var id = ++_transactionId;
            var frame = new byte[7 + pdu.Length];
            BinaryPrimitives.WriteUInt16BigEndian(frame, id);
            BinaryPrimitives.WriteUInt16BigEndian(frame.AsSpan(4), (ushort)(pdu.Length + 1));
            frame[6] = unchecked((byte)unitIdentifier);
            pdu.CopyTo(frame, 7);
            stream.Write(frame);

            while (true)
            {
                var header = new byte[7];
                stream.ReadExactly(header);
                var length = BinaryPrimitives.ReadUInt16BigEndian(header.AsSpan(4));
                if (length < 2 || length > 254)
                    throw new IOException("Modbus response has an invalid MBAP length.");
                var body = new byte[length - 1];
                stream.ReadExactly(body);
                if (BinaryPrimitives.ReadUInt16BigEndian(header) != id)
                    continue; // a late answer to an earlier request
                if (body[0] == (pdu[0] | 0x80))
                {
                    var code = (ModbusExceptionCode)(body.Length > 1 ? body[1] : 0);
                    throw new ModbusException(code, $"The Modbus server answered function 0x{pdu[0]:X2} with exception {code}.");
                }
                if (body[0] != pdu[0])
                    throw new IOException($"Modbus response function 0x{body[0]:X2} does not match request 0x{pdu[0]:X2}.");
                return body;
            }
        }
    }

    private static ushort CheckAddress(int address)
    {
        if (address < 0 || address > ushort.MaxValue)
            throw new ArgumentOutOfRangeException(nameof(address), address, "Modbus addresses range from 0 to 65535.");
        return (ushort)address;
    }

    internal static void SwapElements(byte[] data, int size)
    {
        if (size <= 1) return;
        for (var i = 0; i + size <= data.Length; i += size)
            Array.Reverse(data, i, size);
    }

    private static (string Host, int Port) ParseEndpoint(string remoteEndpoint)
    {
        if (string.IsNullOrWhiteSpace(remoteEndpoint))
            throw new ArgumentException("No Modbus endpoint given.", nameof(remoteEndpoint));
        var text = remoteEndpoint.Trim();
        var colon = text.LastIndexOf(':');
        // "[::1]:502" and "host:502"; a bare IPv6 address has several colons and no port.
        if (colon > 0 && text.IndexOf(':') == colon || text.StartsWith('[') && text.Contains("]:"))
        {
            var host = text[..colon].Trim('[', ']');
            if (!int.TryParse(text[(colon + 1)..], out var port) || port is < 1 or > 65535)
                throw new FormatException($"Invalid Modbus endpoint '{remoteEndpoint}'.");
            return (host, port);
        }
        return (text.Trim('[', ']'), 502);
    }
}

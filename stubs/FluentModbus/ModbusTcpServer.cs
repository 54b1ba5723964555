// Stand-in for the FluentModbus library (Modbus TCP server), which NuGet does not serve for this build:
// the members the project calls. The server answers Modbus/TCP requests (FC 1-6 and 16) on the connections
// an ITcpClientProvider hands over, from an in-memory register image per unit.
using System.Buffers.Binary;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using Microsoft.Extensions.Logging;

namespace FluentModbus;

/// <summary>Hands accepted TCP connections to a Modbus server.</summary>
public interface ITcpClientProvider : IDisposable
{
    Task<TcpClient> AcceptTcpClientAsync();
}

public sealed class RegistersChangedEventArgs : EventArgs
{
    public byte UnitIdentifier { get; init; }
    public int[] Registers { get; init; } = [];
}

public sealed class CoilsChangedEventArgs : EventArgs
{
    public byte UnitIdentifier { get; init; }
    public int[] Coils { get; init; } = [];
}

/// <summary>
/// Modbus/TCP server. Registers are kept in wire (big-endian) byte order, as the device would send them;
/// read them with <see cref="ModbusSpanExtensions.GetBigEndian"/>. Access the image under <see cref="Lock"/>.
/// A request for a unit without its own image is answered from unit 0's image.
/// </summary>
public class ModbusTcpServer : IDisposable
{
    private const int RegisterCount = 65536;

    private sealed class Unit
    {
        public readonly short[] Holding = new short[RegisterCount];
        public readonly short[] Input = new short[RegisterCount];
        public readonly byte[] Coils = new byte[RegisterCount / 8];
        public readonly byte[] Discretes = new byte[RegisterCount / 8];
    }

    private readonly ILogger? _logger;
    private readonly Dictionary<byte, Unit> _units = new();
    private readonly List<TcpClient> _connections = new();
    private CancellationTokenSource? _cts;
    private ITcpClientProvider? _provider;
    private bool _useEvents;
    private long _requests;

    public ModbusTcpServer(ILogger? logger = null, bool exposeMetrics = false)
    {
        _logger = logger;
        ExposeMetrics = exposeMetrics;
    }

    /// <summary>Guards the register image against concurrent request handling.</summary>
    public object Lock { get; } = new();

    public bool EnableRaisingEvents { get; set; }

    /// <summary>Whether request counters are kept (<see cref="RequestCount"/>).</summary>
    public bool ExposeMetrics { get; }

    public long RequestCount => Interlocked.Read(ref _requests);

    public int ConnectionCount { get { lock (_connections) return _connections.Count; } }

    public event EventHandler<RegistersChangedEventArgs>? RegistersChanged;

    public event EventHandler<CoilsChangedEventArgs>? CoilsChanged;

    public Span<short> GetHoldingRegisters(byte unitIdentifier = 0) => GetUnit(unitIdentifier).Holding;

    public Span<short> GetInputRegisters(byte unitIdentifier = 0) => GetUnit(unitIdentifier).Input;

    /// <summary>Coils packed LSB first; use <see cref="ModbusSpanExtensions.Get"/>/<see cref="ModbusSpanExtensions.Set"/>.</summary>
    public Span<byte> GetCoils(byte unitIdentifier = 0) => GetUnit(unitIdentifier).Coils;

    public Span<byte> GetDiscreteInputs(byte unitIdentifier = 0) => GetUnit(unitIdentifier).Discretes;

    /// <summary>Serves every connection the provider hands over until <see cref="Stop"/>.</summary>
    public void Start(ITcpClientProvider tcpClientProvider, bool useEvents = false)
    {
        Stop();
        _provider = tcpClientProvider ?? throw new ArgumentNullException(nameof(tcpClientProvider));
        _useEvents = useEvents;
        _cts = new CancellationTokenSource();
        var ct = _cts.Token;
        _ = Task.Run(() => AcceptLoopAsync(tcpClientProvider, ct));
    }

    public void Stop()
    {
        var cts = _cts;
        _cts = null;
        if (cts == null) return;
        cts.Cancel();
        lock (_connections)
        {
            foreach (var c in _connections) { try { c.Dispose(); } catch { } }
            _connections.Clear();
        }
        cts.Dispose();
    }

    public void Dispose()
    {
        Stop();
        _provider = null;
    }

    private Unit GetUnit(byte unitIdentifier)
    {
        lock (_units)
        {
            if (!_units.TryGetValue(unitIdentifier, out var unit))
                _units[unitIdentifier] = unit = new Unit();
            return unit;
        }
    }

    private Unit UnitForRequest(byte unitIdentifier)
    {
        lock (_units)
            return _units.TryGetValue(unitIdentifier, out var unit) ? unit : GetUnit(0);
    }

    private async Task AcceptLoopAsync(ITcpClientProvider provider, CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            TcpClient client;
            try
            {
                client = await provider.AcceptTcpClientAsync().WaitAsync(ct).ConfigureAwait(false);
            }
            catch (Exception) when (ct.IsCancellationRequested) { break; }
            catch (ObjectDisposedException) { break; }
            catch (System.Threading.Channels.ChannelClosedException) { break; }
            catch (Exception ex)
            {
                _logger?.LogWarning(ex, "Modbus server accept failed");
                await Task.Delay(100, CancellationToken.None).ConfigureAwait(false);
                continue;
            }
            lock (_connections) _connections.Add(client);
            _ = Task.Run(() => ServeAsync(client, ct));
        }
    }

    private async Task ServeAsync(TcpClient client, CancellationToken ct)
    {
        try
        {
            var stream = client.GetStream();
            var header = new byte[7];
            while (!ct.IsCancellationRequested)
            {
                await stream.ReadExactlyAsync(header, ct).ConfigureAwait(false);
                var length = BinaryPrimitives.ReadUInt16BigEndian(header.AsSpan(4));
                if (length < 2 || length > 254) break;
                var pdu = new byte[length - 1];
                await stream.ReadExactlyAsync(pdu, ct).ConfigureAwait(false);
                if (header[2] != 0 || header[3] != 0) continue; // not Modbus

                if (ExposeMetrics) Interlocked.Increment(ref _requests);
                var response = Handle(header[6], pdu, out var changedRegisters, out var changedCoils);
                var frame = new byte[7 + response.Length];
                header.AsSpan(0, 4).CopyTo(frame);
                BinaryPrimitives.WriteUInt16BigEndian(frame.AsSpan(4), (ushort)(response.Length + 1));
                frame[6] = header[6];
                response.CopyTo(frame, 7);
                await stream.WriteAsync(frame, ct).ConfigureAwait(false);

                if (_useEvents && EnableRaisingEvents)
                {
                    if (changedRegisters != null)
                        RegistersChanged?.Invoke(this, new RegistersChangedEventArgs { UnitIdentifier = header[6], Registers = changedRegisters });
                    if (changedCoils != null)
                        CoilsChanged?.Invoke(this, new CoilsChangedEventArgs { UnitIdentifier = header[6], Coils = changedCoils });
                }
            }
        }
        catch (Exception) { /* connection closed or server stopped */ }
        finally
        {
            lock (_connections) _connections.Remove(client);
            try { client.Dispose(); } catch { }
        }
    }

    /// <summary>Answers one request PDU; reports the register/coil addresses a write changed.</summary>
    internal byte[] Handle(byte unitIdentifier, byte[] pdu, out int[]? changedRegisters, out int[]? changedCoils)
    {
        changedRegisters = null;
        changedCoils = null;
        var function = pdu[0];
        // The real FluentModbus server also answers ReadWriteMultipleRegisters (function 23); this
        // stub refuses it with IllegalFunction.
        if (function is not (>= 0x01 and <= 0x06 or 0x0F or 0x10)) return Error(function, ModbusExceptionCode.IllegalFunction);
        if (pdu.Length < 5) return Error(function, ModbusExceptionCode.IllegalDataValue);
        var address = BinaryPrimitives.ReadUInt16BigEndian(pdu.AsSpan(1));
        var second = BinaryPrimitives.ReadUInt16BigEndian(pdu.AsSpan(3));
        var unit = UnitForRequest(unitIdentifier);

        lock (Lock)
        {
            switch (function)
            {
                case 0x01:
                case 0x02:
                {
                    if (second < 1 || second > 2000) return Error(function, ModbusExceptionCode.IllegalDataValue);
                    if (address + second > RegisterCount) return Error(function, ModbusExceptionCode.IllegalDataAddress);
                    var source = function == 0x01 ? unit.Coils : unit.Discretes;
                    var count = (second + 7) / 8;
                    var response = new byte[2 + count];
                    response[0] = function;
                    response[1] = (byte)count;
                    var bits = response.AsSpan(2);
                    for (var i = 0; i < second; i++)
                        bits.Set(i, ((Span<byte>)source).Get(address + i));
                    return response;
                }
                case 0x03:
                case 0x04:
                {
                    if (second < 1 || second > 125) return Error(function, ModbusExceptionCode.IllegalDataValue);
                    if (address + second > RegisterCount) return Error(function, ModbusExceptionCode.IllegalDataAddress);
                    var source = function == 0x03 ? unit.Holding : unit.Input;
                    var response = new byte[2 + second * 2];
                    response[0] = function;
                    response[1] = (byte)(second * 2);
                    MemoryMarshal.AsBytes(source.AsSpan(address, second)).CopyTo(response.AsSpan(2));
                    return response;
                }
                case 0x05:
                {
                    if (second != 0xFF00 && second != 0x0000) return Error(function, ModbusExceptionCode.IllegalDataValue);
                    ((Span<byte>)unit.Coils).Set(address, second == 0xFF00);
                    changedCoils = [address];
                    return pdu[..5];
                }
                case 0x06:
                {
                    MemoryMarshal.AsBytes(unit.Holding.AsSpan(address, 1))[0] = pdu[3];
                    MemoryMarshal.AsBytes(unit.Holding.AsSpan(address, 1))[1] = pdu[4];
                    changedRegisters = [address];
                    return pdu[..5];
                }
                case 0x0F:
                {
                    if (pdu.Length < 6 || second < 1 || second > 1968 || pdu[5] != (second + 7) / 8 || pdu.Length < 6 + pdu[5])
                        return Error(function, ModbusExceptionCode.IllegalDataValue);
                    if (address + second > RegisterCount) return Error(function, ModbusExceptionCode.IllegalDataAddress);
                    var bits = pdu.AsSpan(6, pdu[5]);
                    var changed = new int[second];
                    for (var i = 0; i < second; i++)
                    {
                        ((Span<byte>)unit.Coils).Set(address + i, bits.Get(i));
                        changed[i] = address + i;
                    }
                    changedCoils = changed;
                    return pdu[..5];
                }
                case 0x10:
                {
                    if (pdu.Length < 6 || second < 1 || second > 123 || pdu[5] != second * 2 || pdu.Length < 6 + pdu[5])
                        return Error(function, ModbusExceptionCode.IllegalDataValue);
                    if (address + second > RegisterCount) return Error(function, ModbusExceptionCode.IllegalDataAddress);
                    pdu.AsSpan(6, second * 2).CopyTo(MemoryMarshal.AsBytes(unit.Holding.AsSpan(address, second)));
                    var changed = new int[second];
                    for (var i = 0; i < second; i++) changed[i] = address + i;
                    changedRegisters = changed;
                    return pdu[..5];
                }
                default:
                    return Error(function, ModbusExceptionCode.IllegalFunction);
            }
        }
    }

    private static byte[] Error(byte function, ModbusExceptionCode code) => [(byte)(function | 0x80), (byte)code];
}

/// <summary>Access helpers for the server's register and bit images.</summary>
public static class ModbusSpanExtensions
{
    /// <summary>Reads register <paramref name="address"/> stored in wire order as a host value.</summary>
    public static short GetBigEndian(this Span<short> buffer, int address)
        => BinaryPrimitives.ReverseEndianness(buffer[address]) is var swapped && BitConverter.IsLittleEndian ? swapped : buffer[address];

    /// <summary>Stores a host value into register <paramref name="address"/> in wire order.</summary>
    public static void SetBigEndian(this Span<short> buffer, int address, short value)
        => buffer[address] = BitConverter.IsLittleEndian ? BinaryPrimitives.ReverseEndianness(value) : value;

    /// <summary>Bit <paramref name="address"/> of a packed (LSB first) bit image.</summary>
    public static bool Get(this Span<byte> buffer, int address)
        => (buffer[address >> 3] & (1 << (address & 7))) != 0;

    public static void Set(this Span<byte> buffer, int address, bool value)
    {
        if (value) buffer[address >> 3] |= (byte)(1 << (address & 7));
        else buffer[address >> 3] &= (byte)~(1 << (address & 7));
    }
}

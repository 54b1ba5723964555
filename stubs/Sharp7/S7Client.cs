// Stand-in for the Sharp7 S7 client library (not served by NuGet): the client members the project calls
// (S7Client, S7MultiVar, S7Consts, the S7 Get/Set helpers), working over an in-memory CPU image
// (S7MemoryPlc) registered under the address the client connects to. A multi-variable read must fit the
// negotiated PDU both ways (S7 Var-Job framing); a PLC taken offline breaks its connected clients' calls.
// The repo's own Sharp7 fragments (src/Sharp7/S7DrvConsts.cs, S7NckConsts.cs) stay as they are.
using System.Buffers.Binary;
using System.Collections.Concurrent;

namespace Sharp7;

public static class S7Consts
{
    // Areas
    public const int S7AreaPE = 0x81;
    public const int S7AreaPA = 0x82;
    public const int S7AreaMK = 0x83;
    public const int S7AreaDB = 0x84;

    // Word lengths
    public const int S7WLBit = 1;
    public const int S7WLByte = 2;

    // CPU status
    public const int S7CpuStatusUnknown = 0x00;
    public const int S7CpuStatusStop = 0x04;
    public const int S7CpuStatusRun = 0x08;

    // Result codes: transport failures in the low 20 bits, PLC/area answers above.
    public const int ResultOk = 0;
    public const int errTCPConnectionFailed = 0x00000003;
    public const int errTCPDataReceive = 0x00000004;
    public const int errTCPNotConnected = 0x00000009;
    public const int errCliInvalidParams = 0x00200000;
    public const int errCliSizeOverPDU = 0x00500000;
    public const int errCliAddressOutOfRange = 0x00900000;
    public const int errCliInvalidWordLen = 0x00A00000;
    public const int errCliItemNotAvailable = 0x00C00000;
    public const int errCliTooManyItems = 0x01400000;

    public const int MaxVars = 20;
}

/// <summary>
/// In-memory S7 CPU: process image (I/Q), flags (M) and data blocks, plus the RUN/STOP state.
/// Register one under an address to let an <see cref="S7Client"/> connect to it.
/// </summary>
public sealed class S7MemoryPlc
{
    private static readonly ConcurrentDictionary<string, S7MemoryPlc> Registry = new(StringComparer.OrdinalIgnoreCase);

    private readonly Dictionary<int, byte[]> _dbs = new();

    public S7MemoryPlc(int areaSize = 65536, int pduSize = 480)
    {
        Inputs = new byte[areaSize];
        Outputs = new byte[areaSize];
        Flags = new byte[areaSize];
        PduSize = pduSize;
    }

    public object SyncRoot { get; } = new();
    public byte[] Inputs { get; }
    public byte[] Outputs { get; }
    public byte[] Flags { get; }
    public int PduSize { get; set; }
    public int CpuStatus { get; set; } = S7Consts.S7CpuStatusRun;

    /// <summary>False: the PLC is unreachable; connects fail and connected clients get transport errors.</summary>
    public bool Online { get; set; } = true;

    /// <summary>What the PLC has served: successful connects, status requests, multi-variable read jobs and the largest one (items).</summary>
    public int Connections;
    public int StatusPolls;
    public int ReadJobs;
    public int LargestReadJob;

    public void AddDataBlock(int number, int size) { lock (SyncRoot) _dbs[number] = new byte[size]; }

    public byte[]? DataBlock(int number) { lock (SyncRoot) return _dbs.TryGetValue(number, out var db) ? db : null; }

    public static void Register(string address, S7MemoryPlc plc) => Registry[address] = plc;

    public static void Unregister(string address) => Registry.TryRemove(address, out _);

    internal static S7MemoryPlc? Find(string address) => Registry.TryGetValue(address, out var plc) ? plc : null;

    internal byte[]? Area(int area, int dbNumber) => area switch
    {
        S7Consts.S7AreaPE => Inputs,
        S7Consts.S7AreaPA => Outputs,
        S7Consts.S7AreaMK => Flags,
        S7Consts.S7AreaDB => DataBlock(dbNumber),
        _ => null,
    };

    /// <summary>Copies between the image and a buffer; bit access addresses start as bit number (byte*8+bit).</summary>
    internal int Transfer(int area, int dbNumber, int start, int amount, int wordLen, byte[] buffer, bool write)
    {
        if (wordLen != S7Consts.S7WLBit && wordLen != S7Consts.S7WLByte) return S7Consts.errCliInvalidWordLen;
        if (start < 0 || amount < 1 || buffer == null) return S7Consts.errCliInvalidParams;
        lock (SyncRoot)
        {
            var mem = Area(area, dbNumber);
            if (mem == null) return S7Consts.errCliItemNotAvailable;
            if (wordLen == S7Consts.S7WLBit)
            {
                if (amount != 1) return S7Consts.errCliInvalidParams;
                var byteIndex = start >> 3;
                var bit = start & 7;
                if (byteIndex >= mem.Length) return S7Consts.errCliAddressOutOfRange;
                if (write) S7.SetBitAt(ref mem, byteIndex, bit, buffer.Length > 0 && (buffer[0] & 1) != 0);
                else { if (buffer.Length < 1) return S7Consts.errCliInvalidParams; buffer[0] = S7.GetBitAt(mem, byteIndex, bit) ? (byte)1 : (byte)0; }
                return 0;
            }
            if (start + amount > mem.Length) return S7Consts.errCliAddressOutOfRange;
            if (buffer.Length < amount) return S7Consts.errCliInvalidParams;
            if (write) Array.Copy(buffer, 0, mem, start, amount);
            else Array.Copy(mem, start, buffer, 0, amount);
            return 0;
        }
    }
}

public class S7Client
{
    private S7MemoryPlc? _plc;

    /// <summary>Connection timeout in milliseconds.</summary>
    public int ConnTimeout { get; set; } = 2000;

    public int PduSizeNegotiated { get; private set; }

    public bool Connected => _plc != null;

    /// <summary>The connected PLC, or the error code of a call made now (not connected, link lost).</summary>
    internal int Link(out S7MemoryPlc? plc)
    {
        plc = _plc;
        if (plc == null) return S7Consts.errTCPNotConnected;
        return plc.Online ? 0 : S7Consts.errTCPDataReceive;
    }

    /// <summary>
    /// ConnectTo opens no socket here: the address is looked up in the in-memory registry, and rack
    /// and slot are only checked for being non-negative. Sharp7 opens a TCP connection to the
    /// address on port 102 and builds its connection request from rack and slot. ConnTimeout is
    /// never read in this stub, while Sharp7 uses it as the connect timeout.
    /// </summary>
    public int ConnectTo(string address, int rack, int slot)
    {
        Disconnect();
        if (string.IsNullOrWhiteSpace(address) || rack < 0 || slot < 0) return S7Consts.errCliInvalidParams;
        var plc = S7MemoryPlc.Find(address.Trim());
        if (plc == null || !plc.Online) return S7Consts.errTCPConnectionFailed;
        Interlocked.Increment(ref plc.Connections);
        _plc = plc;
        PduSizeNegotiated = plc.PduSize;
        return 0;
    }

    public int Disconnect()
    {
        _plc = null;
        PduSizeNegotiated = 0;
        return 0;
    }

    public int PlcGetStatus(ref int status)
    {
        var rc = Link(out var plc);
        if (rc != 0) return rc;
        status = plc!.CpuStatus;
        Interlocked.Increment(ref plc.StatusPolls);
        return 0;
    }

    public int ReadArea(int area, int dbNumber, int start, int amount, int wordLen, byte[] buffer)
        => Link(out var plc) is var rc && rc != 0 ? rc : plc!.Transfer(area, dbNumber, start, amount, wordLen, buffer, write: false);

    public int WriteArea(int area, int dbNumber, int start, int amount, int wordLen, byte[] buffer)
        => Link(out var plc) is var rc && rc != 0 ? rc : plc!.Transfer(area, dbNumber, start, amount, wordLen, buffer, write: true);

    public string ErrorText(int error) => error switch
    {
        0 => "OK",
        S7Consts.errTCPConnectionFailed => "TCP Connection failed.",
        S7Consts.errTCPNotConnected => "Client not connected",
        S7Consts.errTCPDataReceive => "TCP Data receive error",
        S7Consts.errCliSizeOverPDU => "CLI : Data size exceeds the negotiated PDU",
        S7Consts.errCliInvalidParams => "CPU : Invalid parameter",
        S7Consts.errCliAddressOutOfRange => "CPU : Address out of range",
        S7Consts.errCliInvalidWordLen => "CPU : Invalid Transport size",
        S7Consts.errCliItemNotAvailable => "CPU : Item not available",
        S7Consts.errCliTooManyItems => "CLI : Too many items (>20) in multi read/write",
        _ => $"CLI : Unknown error (0x{error:X})",
    };
}

/// <summary>Several area reads in one request; per-item results land in <see cref="Results"/>.</summary>
public class S7MultiVar
{
    private readonly S7Client _client;
    private readonly List<(int Area, int WordLen, int DbNumber, int Start, int Amount, byte[] Buffer)> _items = new();

    public S7MultiVar(S7Client client)
    {
        _client = client;
    }

    public int[] Results { get; } = new int[S7Consts.MaxVars];

    /// <summary>
    /// When the buffer passed is null or shorter than the item needs, this stub puts a new array in
    /// its place through the ref parameter. Sharp7's Add pins the caller's array and uses it as
    /// given.
    /// </summary>
    public bool Add(int area, int wordLen, int dbNumber, int start, int amount, ref byte[] buffer)
    {
        if (_items.Count >= S7Consts.MaxVars) return false;
        if (buffer == null || buffer.Length < (wordLen == S7Consts.S7WLBit ? 1 : amount))
            buffer = new byte[wordLen == S7Consts.S7WLBit ? 1 : Math.Max(amount, 0)];
        _items.Add((area, wordLen, dbNumber, start, amount, buffer));
        return true;
    }

    public int Read()
    {
        if (_items.Count == 0) return S7Consts.errCliInvalidParams;
        if (_items.Count > S7Consts.MaxVars) return S7Consts.errCliTooManyItems;
        var rc = _client.Link(out var plc);
        if (rc != 0) return rc;
        // Var-Job request: 10-byte header, 2-byte parameter head, 12 bytes per item spec.
        // Ack-data response: 12-byte header, 2-byte parameter, per item 4 bytes + data, padded to even between items.
        var request = 10 + 2 + 12 * _items.Count;
        var response = 12 + 2;
        for (var i = 0; i < _items.Count; i++)
        {
            var data = _items[i].WordLen == S7Consts.S7WLBit ? 1 : _items[i].Amount;
            response += 4 + data + (i < _items.Count - 1 && data % 2 != 0 ? 1 : 0);
        }
        if (request > _client.PduSizeNegotiated || response > _client.PduSizeNegotiated) return S7Consts.errCliSizeOverPDU;
        Interlocked.Increment(ref plc!.ReadJobs);
        lock (plc.SyncRoot) plc.LargestReadJob = Math.Max(plc.LargestReadJob, _items.Count);
        for (var i = 0; i < _items.Count; i++)
        {
            var it = _items[i];
            Results[i] = plc!.Transfer(it.Area, it.DbNumber, it.Start, it.Amount, it.WordLen, it.Buffer, write: false);
        }
        return 0;
    }

    /// <summary>
    /// Unlike Read, Write here checks neither the PDU size nor the item count. Sharp7's
    /// WriteMultiVars refuses a job that does not fit the negotiated PDU.
    /// </summary>
    public int Write()
    {
        if (_items.Count == 0) return S7Consts.errCliInvalidParams;
        var rc = _client.Link(out var plc);
        if (rc != 0) return rc;
        for (var i = 0; i < _items.Count; i++)
        {
            var it = _items[i];
            Results[i] = plc!.Transfer(it.Area, it.DbNumber, it.Start, it.Amount, it.WordLen, it.Buffer, write: true);
        }
        return 0;
    }

    public void Clear() => _items.Clear();
}

/// <summary>S7 value helpers: big-endian fields inside a byte buffer.</summary>
public static class S7
{
    /// <summary>
    /// Here and in SetBitAt the bit index is wrapped with &amp; 7, so bit 9 reaches bit 1. Sharp7
    /// clamps the index to 0..7, so bit 9 reaches bit 7 there.
    /// </summary>
    public static bool GetBitAt(byte[] buffer, int pos, int bit) => (buffer[pos] & (1 << (bit & 7))) != 0;

    public static void SetBitAt(ref byte[] buffer, int pos, int bit, bool value)
    {
        if (value) buffer[pos] |= (byte)(1 << (bit & 7));
        else buffer[pos] &= (byte)~(1 << (bit & 7));
    }

    public static byte GetByteAt(byte[] buffer, int pos) => buffer[pos];
    public static void SetByteAt(byte[] buffer, int pos, byte value) => buffer[pos] = value;

    public static ushort GetWordAt(byte[] buffer, int pos) => BinaryPrimitives.ReadUInt16BigEndian(buffer.AsSpan(pos));
    public static void SetWordAt(byte[] buffer, int pos, ushort value) => BinaryPrimitives.WriteUInt16BigEndian(buffer.AsSpan(pos), value);

    public static short GetIntAt(byte[] buffer, int pos) => BinaryPrimitives.ReadInt16BigEndian(buffer.AsSpan(pos));
    public static void SetIntAt(byte[] buffer, int pos, short value) => BinaryPrimitives.WriteInt16BigEndian(buffer.AsSpan(pos), value);

    public static uint GetDWordAt(byte[] buffer, int pos) => BinaryPrimitives.ReadUInt32BigEndian(buffer.AsSpan(pos));
    public static void SetDWordAt(byte[] buffer, int pos, uint value) => BinaryPrimitives.WriteUInt32BigEndian(buffer.AsSpan(pos), value);

    public static int GetDIntAt(byte[] buffer, int pos) => BinaryPrimitives.ReadInt32BigEndian(buffer.AsSpan(pos));
    public static void SetDIntAt(byte[] buffer, int pos, int value) => BinaryPrimitives.WriteInt32BigEndian(buffer.AsSpan(pos), value);

    public static uint GetUDIntAt(byte[] buffer, int pos) => BinaryPrimitives.ReadUInt32BigEndian(buffer.AsSpan(pos));
    public static void SetUDIntAt(byte[] buffer, int pos, uint value) => BinaryPrimitives.WriteUInt32BigEndian(buffer.AsSpan(pos), value);

    public static float GetRealAt(byte[] buffer, int pos) => BinaryPrimitives.ReadSingleBigEndian(buffer.AsSpan(pos));
    public static void SetRealAt(byte[] buffer, int pos, float value) => BinaryPrimitives.WriteSingleBigEndian(buffer.AsSpan(pos), value);

    public static double GetLRealAt(byte[] buffer, int pos) => BinaryPrimitives.ReadDoubleBigEndian(buffer.AsSpan(pos));
    public static void SetLRealAt(byte[] buffer, int pos, double value) => BinaryPrimitives.WriteDoubleBigEndian(buffer.AsSpan(pos), value);
}

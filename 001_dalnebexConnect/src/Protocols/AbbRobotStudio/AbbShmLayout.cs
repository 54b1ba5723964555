using System.Buffers.Binary;
using System.IO.MemoryMappedFiles;
using System.Text;

namespace dalnebex.Connect.Protocols.AbbRobotStudio;

/// <summary>
/// Platform-independent implementation of the ABB RobotStudio app shared-memory
/// protocol. It carries the memory map's byte layout and all byte packing.
/// Everything here is deterministic: the same signal list always produces the same layout.
/// </summary>
internal sealed class AbbShmLayout
{
    internal enum SignalKind
    {
        Bool,
        Int,
        Real
    }

    internal sealed record Entry(string Name, SignalKind Kind, bool IsInput, int MemPos, byte Bit);

    internal IReadOnlyList<Entry> Entries { get; }
    internal int HeaderSize { get; }
    internal int MemorySize { get; }
    internal string MutexName { get; }
    internal int TotalSize => HeaderSize + MemorySize;

    private AbbShmLayout(List<Entry> entries, int headerSize, int memorySize, string mutexName)
    {
        Entries = entries;
        HeaderSize = headerSize;
        MemorySize = memorySize;
        MutexName = mutexName;
    }

    /// <summary>
    /// Builds the map layout from ordered (name, kind, isInput) tuples. Memory positions are
    /// assigned in signal order: BOOLs allocate eight per byte, an INT or a REAL starts on a
    /// fresh byte and takes four bytes.
    /// </summary>
    internal static AbbShmLayout Build(string sharedMemoryName, IReadOnlyList<(string Name, SignalKind Kind, bool IsInput)> signals)
    {
        // The mutex name is stored in the header with a one-byte length prefix, so the header size
        // depends on this name.
        string mutex = sharedMemoryName + ".MutexObject";

        // Size of the signal entry block, including the dummy entry.
        int countBlockSize = 0;
        foreach (var s in signals)
            countBlockSize += 1 + s.Name.Length + 4 + 1 + 1; // length + name + memPos + isInput + type
        countBlockSize += 1; // dummy entry (length byte 0)

        // 17 fixed bytes: total size (4), header size (4), a zero word (2), scan cycle (4), cycle
        // counter (2) and the mutex name length (1).
        int headerSize = 17 + mutex.Length + countBlockSize;
        var entries = new List<Entry>(signals.Count);

        int outByte = 0;
        byte outBit = 0;
        bool outUsed = false; // a byte is used once a BOOL wrote into it
        foreach (var s in signals)
        {
            if (s.Kind == SignalKind.Bool)
            {
                entries.Add(new Entry(s.Name, s.Kind, s.IsInput, outByte, outBit));
                outUsed = true;
                outBit++;
                // After bit 7 the next BOOL starts bit 0 of the next byte.
                if (outBit >= 8) { outBit = 0; outUsed = false; outByte++; }
            }
            else
            {
                if (outUsed) outByte++; // start the numeric on a fresh byte —
                outBit = 0;             // never mix BOOL bits into an INT/REAL
                outUsed = false;
                entries.Add(new Entry(s.Name, s.Kind, s.IsInput, outByte, 0));
                outByte += 4;
            }
        }

        // This is an upper bound on the bytes the positions reach, because any byte that BOOLs
        // only partly fill is covered by at least one BOOL's own byte. Example: three BOOLs then
        // an INT use bytes 0–4, and memorySize is 3 + 4 = 7.
        int memorySize = 0;
        foreach (var s in signals)
            memorySize += s.Kind == SignalKind.Bool ? 1 : 4;

        return new AbbShmLayout(entries, headerSize, memorySize, mutex);
    }

    /// <summary>
    /// Writes the header + signal count block + dummy entry. Called once while holding the
    /// named mutex at connect time.
    /// </summary>
    internal void WriteHeader(MemoryMappedViewAccessor accessor, uint scanningCycleMs)
    {
        accessor.Write(0, (uint)TotalSize);
        accessor.Write(4, (uint)HeaderSize);
        accessor.Write(8, (ushort)0);
        accessor.Write(10, scanningCycleMs);
        accessor.Write(14, (ushort)0);
        accessor.Write(16, (byte)MutexName.Length);
        WriteAscii(accessor, MutexName, 17);

        int p = 17 + MutexName.Length;
        foreach (var e in Entries)
        {
            accessor.Write(p, (byte)e.Name.Length); p += 1;
            WriteAscii(accessor, e.Name, p); p += e.Name.Length;
            accessor.Write(p, (uint)e.MemPos); p += 4;
            accessor.Write(p, (byte)(e.IsInput ? 1 : 0)); p += 1;
            // type: 0-7 = BOOL at that bit, 10 = INT, 13 = REAL
            accessor.Write(p, e.Kind switch
            {
                SignalKind.Bool => e.Bit,
                SignalKind.Int => (byte)10,
                _ => (byte)13
            });
            p += 1;
        }
        accessor.Write(p, (byte)0); // dummy entry: entryCount = 0 → no more fields follow
    }

    /// <summary>
    /// Publishes the cycle counter at offset 14. Called once per processing cycle.
    /// </summary>
    internal static void WriteCycleCounter(MemoryMappedViewAccessor accessor, ushort counter)
    {
        // This overwrites the zero that WriteHeader put at offset 14.
        accessor.Write(14, counter);
    }

    internal object ReadValue(MemoryMappedViewAccessor accessor, Entry e)
    {
        int addr = HeaderSize + e.MemPos;
        switch (e.Kind)
        {
            case SignalKind.Bool:
                byte b = accessor.ReadByte(addr);
                // Shift binds tighter than &, so this tests bit Bit of b.
                return (b >> e.Bit & 1) != 0;
            case SignalKind.Int:
                return (int)accessor.ReadInt16(addr);
            default:
                float f = accessor.ReadSingle(addr);
                // Output joint values are converted from radians to degrees.
                if (!e.IsInput && e.Name.StartsWith("joint", StringComparison.Ordinal))
                    f = f * 180f / MathF.PI; // rad → deg
                return f;
        }
    }

    internal void WriteValue(MemoryMappedViewAccessor accessor, Entry e, object? value)
    {
        int addr = HeaderSize + e.MemPos;
        switch (e.Kind)
        {
            case SignalKind.Bool:
                // This is a read-modify-write, so the other BOOLs packed into the same byte keep
                // their bits.
                byte b = accessor.ReadByte(addr);
                // A null value converts to false. Null gives 0 for INT and REAL.
                bool on = value is bool bb ? bb : Convert.ToBoolean(value);
                byte updated = on ? (byte)(b | 1 << e.Bit) : (byte)(b & ~(1 << e.Bit));
                accessor.Write(addr, updated);
                break;
            case SignalKind.Int:
                accessor.Write(addr, (short)Convert.ToInt32(value));
                break;
            default:
                accessor.Write(addr, Convert.ToSingle(value));
                break;
        }
    }

    private static void WriteAscii(MemoryMappedViewAccessor accessor, string text, int position)
    {
        byte[] bytes = Encoding.ASCII.GetBytes(text);
        accessor.WriteArray(position, bytes, 0, bytes.Length);
    }
}

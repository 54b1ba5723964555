/*
 * Lays out named signals in a shared-memory image and reads and writes them there. Build packs the
 * signals into a data region and sizes a header that describes them. WriteHeader writes that
 * header at offset 0. ReadValue and WriteValue then reach each signal at HeaderSize plus its
 * MemPos. Build computes the header size from the same name lengths that WriteHeader writes, so
 * the data region starts right after the terminator byte. TypeFromWire and TypeFromDataType turn
 * external type strings into ShmType values for the signal list.
 */
using System;
using System.Collections.Generic;
using System.IO.MemoryMappedFiles;
using System.Linq;
using System.Text;

namespace dalnebex.Connect.Protocols.Shm;

/// <summary>
/// The shared-memory region layout:
/// header = totalSize(4) + headerSize(4) + fctTime(2) + scanningCycle(4) + cyclicCounter(2)
///          + mutexNameLen(1) + mutexName(ascii) + entries + 0-terminator.
/// Each entry = signalNameLen(1) + signalName(ascii) + memPos(4) + isInput(1) + bitOrType(1);
/// isInput = 0/1; bool: bitOrType = bit 0..7; non-bool: bitOrType = DataType byte
/// (Byte=8,Word=9,Int=10,DWord=11,DInt=12,Real=13).
/// </summary>
internal sealed class ShmLayout
{
    internal enum ShmType : byte { Bool = 0, Byte = 1, Word = 2, Int = 3, DWord = 4, DInt = 5, Real = 6 }

    internal sealed record Entry(string Name, ShmType Type, bool IsInput, int MemPos, byte Bit);

    internal IReadOnlyList<Entry> Entries { get; }
    internal int HeaderSize { get; }
    internal int MemorySize { get; }
    internal string MutexName { get; }
    internal int TotalSize => HeaderSize + MemorySize;

    private ShmLayout(List<Entry> entries, int headerSize, int memorySize, string mutexName)
    {
        Entries = entries;
        HeaderSize = headerSize;
        MemorySize = memorySize;
        MutexName = mutexName;
    }

    /// <summary>
    /// Bool yields 1 here, but Build packs bools eight per byte and never calls this for them; Real
    /// falls to the default of 4.
    /// </summary>
    internal static int SlotSize(ShmType type) => type == ShmType.Bool ? 1 : type switch
    {
        ShmType.Byte => 1,
        ShmType.Word => 2,
        ShmType.Int => 2,
        ShmType.DWord => 4,
        ShmType.DInt => 4,
        _ => 4,
    };

    /// <summary>
    /// Bool never reaches this switch because WriteHeader writes its bit index instead, so Real and
    /// any unlisted type map to 13.
    /// </summary>
    private static byte TypeByte(ShmType type) => type switch
    {
        ShmType.Byte => 8,
        ShmType.Word => 9,
        ShmType.Int => 10,
        ShmType.DWord => 11,
        ShmType.DInt => 12,
        _ => 13,
    };

    internal static ShmLayout Build(string sharedMemoryName,
        IReadOnlyList<(string Name, ShmType Type, bool IsInput)> signals)
    {
        string mutexName = sharedMemoryName + "_Mutex";

        // Each entry takes 7 fixed bytes plus its ASCII name, so "Run" needs 10.
        int minimumEntry = signals.Sum(s => 1 + Encoding.ASCII.GetByteCount(s.Name) + 4 + 1 + 1);
        // 17 covers the fixed fields through mutexNameLen (4+4+2+4+2+1), and the trailing 1 is the
        // zero terminator.
        int headerSize = 17 + Encoding.ASCII.GetByteCount(mutexName) + minimumEntry + 1;

        var entries = new List<Entry>(signals.Count);
        int pos = 0;
        int bitIndex = 0;

        foreach (var (name, type, isInput) in signals)
        {
            // Consecutive bools share one byte, using bits 0 to 7 before moving on to the next
            // byte.
            if (type == ShmType.Bool)
            {
                entries.Add(new Entry(name, type, isInput, pos, (byte)bitIndex));
                bitIndex++;
                if (bitIndex > 7) { bitIndex = 0; pos++; }
            }
            else
            {
                // A non-bool never shares a partly used bool byte. For Bool, Bool, Int, the bools
                // sit at byte 0 (bits 0 and 1) and the Int at bytes 1 and 2.
                if (bitIndex > 0) { pos++; bitIndex = 0; }
                entries.Add(new Entry(name, type, isInput, pos, 0));
                pos += SlotSize(type);
            }
        }

        // Counts a trailing, partly filled bool byte. For Bool, Bool, Int, Bool the loop ends with
        // pos 3 and bitIndex 1, giving 4; with no signals the region still gets 1 byte.
        int memorySize = pos + (bitIndex > 0 ? 1 : 0);
        if (memorySize == 0) memorySize = 1;

        return new ShmLayout(entries, headerSize, memorySize, mutexName);
    }

    internal void WriteHeader(MemoryMappedViewAccessor accessor, uint scanningCycleMs)
    {
        accessor.Write(0L, (uint)TotalSize);
        accessor.Write(4L, (uint)HeaderSize);
        accessor.Write(8L, (ushort)0);               // fctTime
        accessor.Write(10L, scanningCycleMs);
        accessor.Write(14L, (ushort)0);              // cyclicCounter (bumped per cycle)

        accessor.Write(16L, (byte)Encoding.ASCII.GetByteCount(MutexName));
        // p is the write cursor; WriteAscii returns the bytes it wrote, so p lands just past the
        // mutex name.
        int p = 17 + WriteAscii(accessor, MutexName, 17);

        foreach (var e in Entries)
        {
            int nameLen = Encoding.ASCII.GetByteCount(e.Name);
            accessor.Write(p, (byte)nameLen); p += 1;
            p += WriteAscii(accessor, e.Name, p);
            accessor.Write(p, (uint)e.MemPos); p += 4;
            accessor.Write(p, e.IsInput ? (byte)1 : (byte)0); p += 1;
            // Bool entries store bits 0..7 and other entries store codes 8..13, so a reader can
            // tell them apart by value.
            accessor.Write(p, e.Type == ShmType.Bool ? e.Bit : TypeByte(e.Type)); p += 1;
        }

        // A zero where the next name length would go ends the entry list; it is the last byte
        // counted in HeaderSize.
        accessor.Write(p, (byte)0); // empty-name terminator
    }

    internal static void WriteCycleCounter(MemoryMappedViewAccessor accessor, ushort counter)
        => accessor.Write(14L, counter);

    internal object ReadValue(MemoryMappedViewAccessor accessor, Entry e)
    {
        // MemPos is relative to the data region, which starts immediately after the header.
        int abs = HeaderSize + e.MemPos;
        // Every integer type comes back boxed as int, Real as float and Bool as bool.
        return e.Type switch
        {
            ShmType.Bool => (accessor.ReadByte(abs) >> e.Bit & 1) != 0,
            ShmType.Byte => (int)accessor.ReadByte(abs),
            ShmType.Word => (int)accessor.ReadUInt16(abs),
            ShmType.Int => (int)accessor.ReadInt16(abs),
            ShmType.DWord => (int)accessor.ReadUInt32(abs),
            ShmType.DInt => accessor.ReadInt32(abs),
            _ => accessor.ReadSingle(abs),
        };
    }

    internal void WriteValue(MemoryMappedViewAccessor accessor, Entry e, object value)
    {
        int abs = HeaderSize + e.MemPos;
        switch (e.Type)
        {
            case ShmType.Bool:
            {
                // Read-modify-write keeps the other seven bits of the shared byte: setting bit 3
                // ORs in 0x08, and clearing it ANDs with ~0x08.
                byte b = accessor.ReadByte(abs);
                bool bit = value is bool bo ? bo : Convert.ToBoolean(value);
                accessor.Write(abs, bit ? (byte)(b | 1 << e.Bit) : (byte)(b & ~(1 << e.Bit)));
                break;
            }
            // The narrowing casts keep only the low bytes, so 300 written to a Byte slot stores
            // 44.
            case ShmType.Byte: accessor.Write(abs, (byte)ToInt(value)); break;
            case ShmType.Word: accessor.Write(abs, (ushort)ToInt(value)); break;
            case ShmType.Int: accessor.Write(abs, (short)ToInt(value)); break;
            case ShmType.DWord: accessor.Write(abs, (uint)ToInt(value)); break;
            case ShmType.DInt: accessor.Write(abs, ToInt(value)); break;
            default: accessor.Write(abs, Convert.ToSingle(value)); break;
        }
    }

    /// <summary>
    /// Fractions truncate toward zero, so 2.7 gives 2 and -2.7 gives -2.
    /// </summary>
    private static int ToInt(object value) => value switch
    {
        int i => i,
        bool b => b ? 1 : 0,
        float f => (int)f,
        double d => (int)d,
        _ => Convert.ToInt32(value),
    };

    /// <summary>Wire type → local scalar type.</summary>
    internal static ShmType TypeFromWire(string wireType)
    {
        // The substring checks run in order, so BOOL wins over REAL; anything unmatched, such as
        // "uint16", becomes DInt.
        if (wireType.Contains("BOOL", StringComparison.OrdinalIgnoreCase)) return ShmType.Bool;
        if (wireType.Contains("REAL", StringComparison.OrdinalIgnoreCase) || wireType.Contains("float", StringComparison.OrdinalIgnoreCase)) return ShmType.Real;
        return ShmType.DInt;
    }

    /// <summary>IEC datatype string → local scalar type, or null if unmapped.</summary>
    internal static ShmType? TypeFromDataType(string? dataType) =>
        dataType?.Trim().ToUpperInvariant() switch
        {
            "BOOL" => ShmType.Bool,
            "BYTE" or "USINT" or "SINT" => ShmType.Byte,
            "WORD" or "UINT" => ShmType.Word,
            "INT" => ShmType.Int,
            "DWORD" or "UDINT" => ShmType.DWord,
            "DINT" => ShmType.DInt,
            "REAL" => ShmType.Real,
            _ => null,
        };

    private static int WriteAscii(MemoryMappedViewAccessor accessor, string text, int position)
    {
        // Encoding.ASCII gives one byte per char, matching the GetByteCount used for the length
        // bytes and for HeaderSize.
        byte[] bytes = Encoding.ASCII.GetBytes(text);
        accessor.WriteArray(position, bytes, 0, bytes.Length);
        return bytes.Length;
    }
}

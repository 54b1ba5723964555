using System.IO.MemoryMappedFiles;

namespace dalnebex.Connect.Protocols.WinmodY200;

/// <summary>
///     WINMOD.dll shared-memory cell codec. Little-endian (no byte swapping).
/// </summary>
public static partial class Y200Codec
{
    /// <summary>
    ///     Reads a cell. Returns Bool, int (Byte/Int/DInt) or float (Real) — always normalized
    ///     to the bridge's CLR representation (bool/int/float).
    /// </summary>
    public static object Read(MemoryMappedViewAccessor accessor, Y200Address address)
    {
        // Every type reads at the same Position; Bool also uses address.Bit.
        var position = address.Position;
        return address.Type switch
        {
            Y200ValueType.Bool => ((accessor.ReadByte(position) >> address.Bit) & 1) != 0,
            Y200ValueType.Byte => (int)accessor.ReadByte(position),
            Y200ValueType.Int16 => (int)accessor.ReadInt16(position),
            Y200ValueType.DInt => accessor.ReadInt32(position),
            _ => accessor.ReadSingle(position)
        };
    }

    /// <summary>
    ///     Writes a cell (coerced to the cell type: Bool/int/float). A Bool write changes only
    ///     the one addressed bit (read-modify-write).
    /// </summary>
    public static void Write(MemoryMappedViewAccessor accessor, Y200Address address, object coerced)
    {
        var position = address.Position;
        switch (address.Type)
        {
            case Y200ValueType.Bool:
            {
                // The byte is read first so that the other seven bits of the byte are written back
                // unchanged.
                var current = accessor.ReadByte(position);
                // Bit 0 is the least significant bit. For example, bit 3 gives mask 0x08.
                var mask = (byte)(1 << address.Bit);
                accessor.Write(position, (bool)coerced
                    ? (byte)(current | mask)
                    : (byte)(current & ~mask));
                break;
            }
            case Y200ValueType.Byte:
                // Unboxing needs a boxed int, as TryCoerce produces. A boxed long or short throws
                // InvalidCastException here.
                accessor.Write(position, (byte)(int)coerced);
                break;
            case Y200ValueType.Int16:
                accessor.Write(position, (short)(int)coerced);
                break;
            case Y200ValueType.DInt:
                accessor.Write(position, (int)coerced);
                break;
            default:
                // Real cells need a boxed float; a boxed double throws InvalidCastException.
                accessor.Write(position, (float)coerced);
                break;
        }
    }
}

using System;
using System.IO.MemoryMappedFiles;

namespace dalnebex.Connect.Protocols.WinmodY200;

/// <summary>
///     Field offsets of the WINMOD.dll shared-memory layout (values as written by the driver,
///     no byte swapping). The header is 84 bytes.
/// </summary>
public static partial class Y200Layout
{
    /// <summary>
    /// The header is 84 bytes, but ReadHeader and WriteHeader only touch the first 20 (five uint
    /// fields).
    /// </summary>
    public const int HeaderSize = 84;
    public const int SizeOffset = 0;
    public const int VersionOffset = 4;
    public const int NumDriversOffset = 8;
    public const int TickCountOffset = 12;
    public const int CycleCounterOffset = 16;

    /// <summary>
    /// Fields are read in the host byte order, with no swapping.
    /// </summary>
    public static Header ReadHeader(MemoryMappedViewAccessor accessor)
    {
        return new Header(
            accessor.ReadUInt32(SizeOffset),
            accessor.ReadUInt32(VersionOffset),
            accessor.ReadUInt32(NumDriversOffset),
            accessor.ReadUInt32(TickCountOffset),
            accessor.ReadUInt32(CycleCounterOffset));
    }

    /// <summary>Writes the header fields.</summary>
    public static void WriteHeader(MemoryMappedViewAccessor accessor, Header header)
    {
        accessor.Write(SizeOffset, header.Size);
        accessor.Write(VersionOffset, header.Version);
        accessor.Write(NumDriversOffset, header.NumDrivers);
        accessor.Write(TickCountOffset, header.TickCount);
        accessor.Write(CycleCounterOffset, header.CycleCounter);
    }

    /// <summary>True for joint drives: the identifier must start with "prim_".</summary>
    public static bool IsJointName(string name)
    {
        // The comparison is ordinal and case-sensitive, so "Prim_x" is not a joint.
        return name.StartsWith("prim_", StringComparison.Ordinal);
    }

    /// <summary>Converts a joint angle from radians (driver value) to degrees.</summary>
    public static float RadToDeg(float rad)
    {
        // The value is computed in double and then narrowed. For example, π/2 rad gives 90.
        return (float)(rad * 180.0 / Math.PI);
    }

    /// <summary>
    /// Field order follows offsets 0, 4, 8, 12 and 16.
    /// </summary>
    public readonly record struct Header(
        uint Size, uint Version, uint NumDrivers, uint TickCount, uint CycleCounter);
}

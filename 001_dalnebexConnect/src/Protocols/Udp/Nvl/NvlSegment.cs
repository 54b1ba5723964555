namespace dalnebex.Connect.Protocols.Udp.Nvl;

/// <summary>One Networkvariablelist variable slot: a contiguous byte range of the address space.</summary>
internal readonly record struct NvlSegment(ushort SubIndex, int Offset, int Length, ushort Items);

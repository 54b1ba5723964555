using System;
using System.Globalization;

namespace dalnebex.Connect.Protocols.Udp.Nvl;

/// <summary>
/// One entry in the NVLink/OUC materialization map: a typed slot inside a
/// transport list (<c>{ListId}/{Offset}:{TypeName}</c> in the device
/// configuration's Address column).
/// </summary>
internal readonly record struct NvlAddress(
    int ListId,
    int Offset,
    string Type,
    int Capacity = 0)
{
    /// <summary>Fixed byte size of the slot's type.</summary>
    public int Size => NvlTypes.Size(Type, Capacity);

    /// <summary>Exclusive end offset.</summary>
    public int End => Offset + Size;

    /// <summary>Buffer kind the slot binds to.</summary>
    public string Kind => Type switch
    {
        NvlTypes.Type.Array => NvlTypes.BufferKind.Array,
        NvlTypes.Type.WString or NvlTypes.Type.String => NvlTypes.BufferKind.Text,
        NvlTypes.Type.Bytes or NvlTypes.Type.BytesStuffing => NvlTypes.BufferKind.Blob,
        _ => NvlTypes.ScalarKind(Type),
    };

    /// <summary>
    /// Canonical type token: fixed types bare, types with a capacity followed by
    /// that capacity.
    /// </summary>
    public string TypeName => Capacity > 0
        ? Type + NvlTypes.CapacityOpen +
          Capacity.ToString(CultureInfo.InvariantCulture) + NvlTypes.CapacityClose
        : Type;

    /// <summary>
    /// Canonical form as it appears in the data contract and on the diagnostic
    /// endpoint, for example <c>101/2:BOOL</c>.
    /// </summary>
    public string Normalized =>
        string.Create(CultureInfo.InvariantCulture, $"{ListId}/{Offset}:{TypeName}");
}

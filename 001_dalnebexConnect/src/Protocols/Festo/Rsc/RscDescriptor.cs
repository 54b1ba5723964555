namespace dalnebex.Connect.Protocols.Festo.Rsc;

/// <summary>Type descriptor of a tagged RSC value: the type, the element descriptor of an array and the field count of a struct.</summary>
internal sealed record RscDescriptor(RscType Type, RscDescriptor? Element = null, ushort FieldCount = 0);

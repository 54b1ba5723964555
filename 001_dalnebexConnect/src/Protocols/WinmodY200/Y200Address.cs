namespace dalnebex.Connect.Protocols.WinmodY200;

/// <summary>Value types of a WINMOD.dll shared-memory cell.</summary>
public enum Y200ValueType
{
    /// <summary>Single bit within the shared memory (cell address "Bit X.Y").</summary>
    Bool,

    /// <summary>8-bit value ("Byte X").</summary>
    Byte,

    /// <summary>16-bit signed value, little-endian ("Int X").</summary>
    Int16,

    /// <summary>32-bit signed value, little-endian ("DInt X").</summary>
    DInt,

    /// <summary>32-bit IEEE single, little-endian ("Real X"; the default without a keyword).</summary>
    Real
}

/// <summary>Parsed Y200 cell address. Positions are relative to the shared-memory start.</summary>
public readonly record struct Y200Address(Y200ValueType Type, int Offset, int Bit)
{
    /// <summary>Size of the cell in bytes (Bool = 1 byte).</summary>
    public int Size => Type switch
    {
        Y200ValueType.Bool or Y200ValueType.Byte => 1,
        Y200ValueType.Int16 => 2,
        _ => 4
    };

    /// <summary>Absolute position within the mapped region (header: 84 bytes).</summary>
    public long Position => Y200Layout.HeaderSize + (long)Offset;

    /// <summary>End position (exclusive) of the cell within the mapped region.</summary>
    public long End => Position + Size;

    /// <summary>Cell kind (Bool, Real or Numeric) for matching against wire types.</summary>
    public string Kind => Type switch
    {
        Y200ValueType.Bool => "Bool",
        Y200ValueType.Real => "Real",
        _ => "Numeric"
    };

    /// <summary>Normalized address text.</summary>
    public string Normalized => Type switch
    {
        Y200ValueType.Bool => $"Bit {Offset}.{Bit}",
        Y200ValueType.Byte => $"Byte {Offset}",
        Y200ValueType.Int16 => $"Int {Offset}",
        Y200ValueType.DInt => $"DInt {Offset}",
        _ => $"Real {Offset}"
    };

    /// <summary>Display/log name of the cell type.</summary>
    public static string TypeName(Y200ValueType type)
    {
        // These names are the address keywords that Normalized writes, so the two switches must
        // change together. Bool shows as "Bit", unlike Kind's "Bool". The discard arm maps any
        // value outside the five members, such as (Y200ValueType)7, to "Real". This matches
        // Normalized, and Size treats such a value as 4 bytes.
        return type switch
        {
            Y200ValueType.Bool => "Bit",
            Y200ValueType.Byte => "Byte",
            Y200ValueType.Int16 => "Int",
            Y200ValueType.DInt => "DInt",
            _ => "Real"
        };
    }
}

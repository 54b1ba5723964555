namespace dalnebex.Connect.Protocols.Modbus;

public static partial class ModbusValueCodec
{
    /// <summary>Data type tokens the workers hand to the codec (any spelling below is accepted).</summary>
    public const string Bool = "BOOL";
    /// <summary>
    /// Canonical maps aliases to one token and passes unknown names through, so input must be
    /// trimmed and upper-cased first: "Float32" becomes "REAL", "word" becomes "UINT".
    /// </summary>
    public const string Int = "INT";
    public const string Real = "REAL";

    /// <summary>
    /// One token per encoding: the catalog's IEC names (BOOL, BYTE, SINT, INT, UINT, DINT, UDINT, REAL), the
    /// CODESYS project reader's (UInt16, Int32, Float32) and the server defaults (Bool, Int, Float).
    /// </summary>
    private static string Canonical(string upper) => upper switch
    {
        "USINT" => "BYTE",
        "INT16" => "INT",
        "UINT16" or "WORD" => "UINT",
        "INT32" => "DINT",
        "UINT32" or "DWORD" => "UDINT",
        "FLOAT" or "FLOAT32" => "REAL",
        _ => upper,
    };
}

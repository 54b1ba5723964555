using dalnebex.Connect.Core;

namespace dalnebex.Connect.Protocols.Festo;

/// <summary>
/// Festo RSC data types → the signal type vocabulary, and "Instance path" strings →
/// a bare signal name.
/// </summary>
internal static class FestoTypeMap
{
    /// <summary>
    /// The match ignores case and surrounding whitespace, for example " dint " maps to TypeInt.
    /// Null and unknown types yield null.
    /// </summary>
    internal static string? MapTypeName(string? typeName) =>
        typeName?.Trim().ToUpperInvariant() switch
        {
            "BOOL" or "BOOLEAN" => Names.TypeBool,
            "BYTE" or "DINT" or "DWORD" or "INT" or "LINT" or "LWORD" or "SINT" or "UDINT" or
                "UINT" or "ULINT" or "USINT" or "WORD" => Names.TypeInt,
            "LREAL" or "REAL" => Names.TypeReal,
            "STRING" or "WSTRING" => Names.TypeString,
            _ => null
        };

    /// <summary>
    /// Last segment of a path: the part after the final '/' and then after the final '.'.
    /// </summary>
    internal static string LeafName(string path)
    {
        // Null or empty input returns Names.Empty.
        if (string.IsNullOrEmpty(path)) return Names.Empty;
        var p = path.Trim();
        var afterSlash = p.LastIndexOf('/');
        // A trailing separator is left in place, for example "a/" stays "a/". "Prog/Inst.Var"
        // becomes "Var", and "a.b/c" becomes "c".
        if (afterSlash >= 0 && afterSlash + 1 < p.Length) p = p[(afterSlash + 1)..];
        var afterDot = p.LastIndexOf('.');
        if (afterDot >= 0 && afterDot + 1 < p.Length) p = p[(afterDot + 1)..];
        return p;
    }

    // Delegates to the shared SignalValues contract.
    internal static object ConvertIncoming(object? raw, string localType) =>
        SignalValues.Coerce(raw, localType);

    internal static object DefaultValue(string type) => SignalValues.Default(type);
}

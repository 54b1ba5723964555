using System.Text.RegularExpressions;

namespace dalnebex.Connect.Core;

/// <summary>
/// Shared classification of the PLC <c>signals[].dataType</c> field into a family wire-kind.
/// </summary>
public static partial class SignalDataType
{
    /// <summary>
    /// Token → wire-kind, matched case-insensitively.
    /// </summary>
    private static readonly Dictionary<string, string> Kinds = Build();

    private static Dictionary<string, string> Build()
    {
        // OrdinalIgnoreCase makes "BOOL", "Bool" and "bool" one key, so a token repeated in
        // another case overwrites the same entry instead of adding one.
        Dictionary<string, string> map = new(StringComparer.OrdinalIgnoreCase);

        foreach (string token in new[] { "BOOL", "Boolean", "Bit", "COIL" })
        {
            map[token] = "bool";
        }

        foreach (string token in new[]
        {
            "Int16", "INT", "WORD", "Integer", "UInt16", "UINT", "UnsignedInt", "UnsignedInteger",
            "DINT", "UDINT", "DWORD", "Int32", "Int32Type", "UInt32", "UnsignedDoubleInteger",
            "LINT", "ULINT", "LWORD", "Int64", "Int64Type", "UINT64", "UnsignedLongInteger",
            "SINT", "USINT", "Int8", "UInt8",
        })
        {
            // The int family has no constant in SignalDataType; callers compare against the
            // literal "int".
            map[token] = "int";
        }

        foreach (string token in new[] { "REAL", "FLOAT", "LREAL", "LongFloat", "Floating" })
        {
            map[token] = "float";
        }

        foreach (string token in new[] { "STRING", "S7String", "WSTRING", "CHAR", "WCHAR" })
        {
            map[token] = "string";
        }

        return map;
    }

    /// <summary>
    /// Returns the family wire-kind (<c>bool</c> / <c>int</c> / <c>float</c> / <c>string</c>) for
    /// any known token case-insensitively, <c>string</c> for a plain numeric token, or
    /// <c>null</c> for an unknown token.
    /// </summary>
    public static string KindOf(string dataType)
    {
        // Null, empty and whitespace-only input all end as null.
        string token = (dataType ?? string.Empty).Trim();
        if (token.Length == 0)
        {
            return null;
        }

        if (Kinds.TryGetValue(token, out string kind))
        {
            return kind;
        }

        // Runs only after the map lookup misses. A bare number with an optional leading '#' or
        // '%', such as "7", "#12" or "%40", is classed as string.
        if (Regex.IsMatch(token, @"^\s*[#%]?[0-9]+$", RegexOptions.CultureInvariant | RegexOptions.IgnoreCase))
        {
            return "string";
        }

        // An unknown token gives null, which DeriveDirectionFromArea treats as the int family.
        return null;
    }
}

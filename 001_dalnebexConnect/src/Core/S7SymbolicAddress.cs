using System.Text.RegularExpressions;

namespace dalnebex.Connect.Core;

/// <summary>
/// A parsed S7 area address (<c>I0.4</c>, <c>%Q0.0</c>, <c>MW10</c>, <c>MD100</c>).
///
/// The area letter (I/E, Q/A, M) is reported via <see cref="Area"/> for the caller to map to
/// the concrete S7 area type; this parser stays free of S7 API types.
/// </summary>
public readonly struct S7SymbolicAddress
{
    public string Area { get; }     // "I" / "E" / "Q" / "A" / "M"
    public int ByteOffset { get; }
    public int BitOffset { get; }   // meaningful only when IsBit
    public int Length { get; }      // bytes; 1 for bit access
    public bool IsBit { get; }

    private S7SymbolicAddress(string area, int byteOffset, int bitOffset, int length, bool isBit)
    {
        Area = area; ByteOffset = byteOffset; BitOffset = bitOffset; Length = length; IsBit = isBit;
    }

    /// <summary>
    /// Groups are the area letter, an optional size letter, the byte offset and a single bit digit,
    /// so "I0.10" does not match.
    /// </summary>
    static readonly Regex AddressRegex = new(
        @"^%?([IEQAM])([XBWD]?)(\d+)(?:\.(\d))?$",
        RegexOptions.Compiled | RegexOptions.IgnoreCase);

    /// <summary>
    /// Parse an address, optionally cross-checking a declared type. If the address has a
    /// size letter (MW10, MD100), the size letter wins and the type must agree with it
    /// (a declared mismatch is an error). For a bare area-letter address (I0, Q4)
    /// the declared type picks the length. If neither is given, the length defaults to 1.
    /// </summary>
    public static bool TryParse(string? address, string dataType, out S7SymbolicAddress result, out string? error)
    {
        result = default;
        error = null;
        if (string.IsNullOrWhiteSpace(address)) { error = "Address is empty."; return false; }

        var a = address.Trim();
        var m = AddressRegex.Match(a);
        if (!m.Success)
        {
            error = $"Not a valid S7 address: '{address}'.";
            return false;
        }

        var area = m.Groups[1].Value.ToUpperInvariant();
        var size = m.Groups[2].Value.ToUpperInvariant();
        var offset = int.Parse(m.Groups[3].Value);
        // True only when a ".N" part was matched; it marks a bit suffix, not a size letter.
        var hasSizeSuffix = m.Groups[4].Success;
        var bitIndex = hasSizeSuffix ? int.Parse(m.Groups[4].Value) : 0;

        bool isBit; int length;
        switch (size)
        {
            // An X address without ".N" still reads bit 0, e.g. "MX10" is bit 10.0.
            case "X": isBit = true; length = 1; break;
            case "B": isBit = false; length = 1; break;
            case "W": isBit = false; length = 2; break;
            case "D": isBit = false; length = 4; break;
            default:
                isBit = hasSizeSuffix;       // a '.N' suffix means a bit access
                length = 1;                   // bare area-letter address → start at length 1;
                // A BOOL type is left to the cross-check below, which turns a bare address into a
                // bit access.
                if (!isBit && !string.IsNullOrWhiteSpace(dataType))  // type refines it if given
                {
                    var typeLen = ExpectedLength(dataType.Trim(), out var typeIsBit);
                    if (typeLen > 0 && !typeIsBit) length = typeLen;
                }
                break;
        }

        // Rejects forms like "MW10.1", while "MX10.1" and "M10.1" pass.
        if (hasSizeSuffix && size is "B" or "W" or "D")
        { error = $"A '.{bitIndex}' bit suffix is not allowed on a {SizeLetterName(size)} address; the size letter already fixes the data size in '{address}'."; return false; }

        if (!string.IsNullOrWhiteSpace(dataType))
        {
            var declared = dataType.Trim();
            var typeLen = ExpectedLength(declared, out var typeIsBit);
            // An unknown type is tolerated when a size letter or a bit suffix already fixes the
            // length.
            if (typeLen < 0)
            {
                // Unknown type: only require a known type when the address itself is bare and ambiguous.
                if (string.IsNullOrWhiteSpace(size) && !isBit)
                { error = $"DataType '{dataType}' is not a recognised S7 type for the bare area address '{address}'."; return false; }
            }
            else
            {
                // E.g. "I0" declared as BOOL becomes the bit I0.0 with length 1.
                if (typeIsBit && !isBit && string.IsNullOrWhiteSpace(size))
                { isBit = true; length = 1; }   // bare area address + BOOL type → bit input
                else if (typeIsBit != isBit)
                { error = $"DataType '{dataType}' does not match address '{address}'" + (typeIsBit ? " (type is a bit, address is not)." : " (address is a bit, type is not)."); return false; }

                // E.g. "MW10" declared as DINT fails, 4 bytes against 2; "M10" declared as LREAL
                // already took length 8 above and passes.
                if (!typeIsBit && typeLen != length)
                { error = $"DataType '{dataType}' is {typeLen} bytes but address '{address}' selects {length} byte(s)."; return false; }
            }
        }

        result = new S7SymbolicAddress(area, offset, bitIndex, length, isBit);
        return true;
    }

    /// <summary>
    /// Case-insensitive; returns -1 for an unknown type, and sets isBit only for BOOL.
    /// </summary>
    internal static int ExpectedLength(string dataType, out bool isBit)
    {
        isBit = false;
        switch (dataType.ToUpperInvariant())
        {
            case "BOOL": isBit = true; return 1;
            case "BYTE": case "CHAR": case "SINT": case "USINT": return 1;
            case "WORD": case "INT": case "UINT": return 2;
            case "DWORD": case "DINT": case "UDINT": case "TIME": case "REAL": return 4;
            case "LREAL": return 8;
            default: return -1;
        }
    }

    private static string SizeLetterName(string sizeLetter)
    {
        switch (sizeLetter)
        {
            case "B": return "byte";
            case "W": return "word";
            case "D": return "double word";
            default: return "sized";
        }
    }
}

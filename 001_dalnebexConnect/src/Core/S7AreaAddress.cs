/*
 * Turns an S7 address string into a numeric area code, DB number, byte and bit offset and byte
 * length. DB-qualified addresses go to TryResolveDb, which parses the DBX/DBB/DBW/DBD form itself.
 * Every other address goes to S7SymbolicAddress.TryParse, and its area letter is then mapped to a
 * code.
 */
namespace dalnebex.Connect.Core;

/// <summary>Resolved S7 target area: a system area (<c>areaType</c> 129=I, 130=Q, 131=M) or a DB (132).</summary>
public readonly struct S7AreaAddress
{
    public int Area { get; }
    public int DbNumber { get; }
    public int ByteOffset { get; }
    public int BitOffset { get; }
    public int Length { get; }
    public bool IsBit { get; }

    private S7AreaAddress(int area, int dbNumber, int byteOffset, int bitOffset, int length, bool isBit)
    {
        Area = area; DbNumber = dbNumber; ByteOffset = byteOffset; BitOffset = bitOffset; Length = length; IsBit = isBit;
    }

    /// <summary>Resolve an address: absolute DB (<c>DB1.DBX0.0</c>, <c>%DB1.DBW2</c>) or area (<c>I0.4</c>, <c>MW10</c>).</summary>
    public static bool TryResolve(string? address, string? dataType, out S7AreaAddress result, out string? error)
    {
        result = default;
        error = null;
        if (string.IsNullOrWhiteSpace(address)) { error = "Address is empty."; return false; }

        var a = address.Trim();
        // Only a '%' in front of 'DB' is removed, so '%DB1.DBW2' becomes 'DB1.DBW2'; forms like
        // '%I0.0' keep it because the symbolic parser accepts an optional '%'.
        if (a.StartsWith('%') && a.Length > 3 && a[1..].StartsWith("DB", StringComparison.OrdinalIgnoreCase))
            a = a[1..]; // strip the '%' of a DB address

        // fully-qualified absolute address: DB<n>.DBX…
        if (a.StartsWith("DB", StringComparison.OrdinalIgnoreCase) && a.Contains('.'))
            return TryResolveDb(a, out result, out error);

        // A null data type becomes empty, so the symbolic parser skips its type cross-check and
        // takes the length from the size letter, or 1 for a bare address.
        if (!S7SymbolicAddress.TryParse(a, dataType ?? string.Empty, out var sym, out error)) return false;
        int sys;
        switch (sym.Area)
        {
            case "I": case "E": sys = 129; break;
            case "Q": case "A": sys = 130; break;
            case "M": sys = 131; break;
            case "": error = $"Absolute DB address '{address}' needs the DB number, e.g. 'DB1.DBX0.0'."; return false;
            default: error = $"Unknown S7 area '{sym.Area}' in '{address}'."; return false;
        }
        // System areas have no DB, so DbNumber stays 0.
        result = new S7AreaAddress(sys, 0, sym.ByteOffset, sym.BitOffset, sym.Length, sym.IsBit);
        return true;
    }

    private static bool TryResolveDb(string addr, out S7AreaAddress result, out string? error)
    {
        result = default; error = null;
        var parts = addr.Split('.');
        if (parts.Length < 2) { error = $"Invalid DB address '{addr}'."; return false; }
        // The DB number is parts[0] without its 'DB' prefix: 'DB12.DBW4' splits into 'DB12' and
        // 'DBW4', giving DB 12, kind 'W', offset 4 and length 2.
        if (!int.TryParse(parts[0][2..], out var dbNo)) { error = $"Invalid DB number in '{addr}'."; return false; }
        var dataAddr = parts[1];
        // Four characters are the minimum for 'DB', the kind letter and one offset digit, as in
        // 'DBX0'.
        if (dataAddr.Length < 4 || !dataAddr.StartsWith("DB", StringComparison.OrdinalIgnoreCase))
        { error = $"Invalid DB data address '{dataAddr}' in '{addr}'."; return false; }
        var kind = char.ToUpperInvariant(dataAddr[2]);
        if (!int.TryParse(dataAddr[3..], out var offset)) { error = $"Invalid DB offset in '{addr}'."; return false; }

        switch (kind)
        {
            case 'X':
                // The bit index comes from the third dot-separated part: 'DB1.DBX0.3' gives byte
                // 0, bit 3.
                if (parts.Length >= 3 && int.TryParse(parts[2], out var bit))
                { result = new S7AreaAddress(132, dbNo, offset, bit, 1, true); return true; }
                error = $"DB bit address '{addr}' needs a bit index, e.g. DB1.DBX0.0."; return false;
            case 'B': result = new S7AreaAddress(132, dbNo, offset, 0, 1, false); return true;
            case 'W': result = new S7AreaAddress(132, dbNo, offset, 0, 2, false); return true;
            case 'D': result = new S7AreaAddress(132, dbNo, offset, 0, 4, false); return true;
            default: error = $"Unknown DB type 'D{kind}' in '{addr}' (expected X, B, W or D)."; return false;
        }
    }
}

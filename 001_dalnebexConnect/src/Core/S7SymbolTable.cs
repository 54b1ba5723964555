namespace dalnebex.Connect.Core;

/// <summary>
/// Parses a symbol table (comma-separated: Name, Address, Type, …, Comment in the seventh
/// column) into name→address mappings.
/// Address directions:
///   <c>E</c> / <c>I</c> → input image
///   <c>A</c> / <c>Q</c> / <c>M</c> / <c>DB</c> → output, memory or data block
/// </summary>
public static class S7SymbolTable
{
    public sealed record Result(IReadOnlyList<Symbol> Symbols, IReadOnlyList<string> Errors);

    public sealed record Symbol(string Name, string Address, string DataType, bool IsInput, string? Comment);

    static readonly HashSet<string> KnownTypes = new(StringComparer.OrdinalIgnoreCase)
    {
        "BOOL", "BYTE", "CHAR", "SINT", "USINT",
        "WORD", "UINT", "INT",
        "DWORD", "UDINT", "DINT", "TIME", "REAL",
        "LREAL"
    };

    public static Result ParseFile(string path) => Parse(File.ReadAllLines(path, System.Text.Encoding.UTF8));

    /// <summary>
    /// Blank lines are skipped; every other line must be a valid symbol row or is reported as an error.
    /// </summary>
    public static Result Parse(IEnumerable<string> lines)
    {
        var symbols = new List<Symbol>();
        var errors = new List<string>();
        // Names are compared ordinally, so "Motor" and "motor" are distinct symbols.
        var seen = new HashSet<string>(StringComparer.Ordinal);
        var lineNo = 0;
        foreach (var raw in lines)
        {
            lineNo++;
            if (string.IsNullOrWhiteSpace(raw)) continue;

            var fields = SplitCsv(raw);
            if (fields.Count < 3) { errors.Add($"line {lineNo}: expected at least 3 columns (Address;Name;Type), got {fields.Count}."); continue; }

            var name = fields[0].Trim();
            // Quotes are removed anywhere in the address, not only at its ends.
            var address = fields[1].Replace("\"", "").Trim();
            var type = fields[2].Trim();
            // The comment is the seventh field. It is empty when a row has fewer than seven
            // fields.
            var comment = fields.Count > 6 ? fields[6].Trim() : string.Empty;

            if (name.Length == 0) { errors.Add($"line {lineNo}: empty symbol name."); continue; }
            if (!KnownTypes.Contains(type)) { errors.Add($"line {lineNo}: '{name}': unknown type '{type}'."); continue; }
            if (!TryDirection(address, out var isInput)) { errors.Add($"line {lineNo}: address '{name}' must start with '%' (e.g. %I0.0, %M4.0), got '{address}'."); continue; }

            if (!S7AreaAddress.TryResolve(address, type, out _, out var why)) { errors.Add($"line {lineNo}: '{name}': {why}"); continue; }
            // The duplicate check runs last, so a row rejected for another reason never claims its
            // name. A later valid row with that name is still accepted.
            if (!seen.Add(name)) { errors.Add($"line {lineNo}: duplicate symbol '{name}'."); continue; }

            symbols.Add(new Symbol(name, address, type, isInput, comment));
        }
        return new Result(symbols, errors);
    }

    static bool TryDirection(string address, out bool isInput)
    {
        isInput = false;
        // One leading '%' is stripped. For example, "%I0.0" is an input and "%M4.0" is not.
        if (address.StartsWith('%')) address = address[1..]; // TIA style: %I0.0, %M4.0, %DB1.DBX0.0
        if (address.Length == 0) return false;
        // Checked before the first-letter switch, since 'D' has no case there. Data blocks report
        // isInput as false.
        if (address.StartsWith("DB", StringComparison.OrdinalIgnoreCase)) return true;
        switch (char.ToUpperInvariant(address[0]))
        {
            case 'E': case 'I': isInput = true; return true;   // input image
            case 'A': case 'M': case 'Q': return true;          // output / memory image
        }
        return false;
    }

    // Double quotes wrap a field and let it contain ',' or escaped quotes (""), so a
    // comment with a ',' does not shift the column mapping.
    static List<string> SplitCsv(string line)
    {
        var fields = new List<string>();
        var sb = new System.Text.StringBuilder();
        var inQuotes = false;
        for (var i = 0; i < line.Length; i++)
        {
            var c = line[i];
            if (c == '"')
            {
                // Inside quotes, a doubled quote becomes one quote, so "a,""b""" reads as a,"b".
                // Any other quote only toggles quoting and is not kept. An unclosed quote runs to
                // the end of the line.
                if (inQuotes && i + 1 < line.Length && line[i + 1] == '"') { sb.Append('"'); i++; }
                else inQuotes = !inQuotes;
            }
            else if (c == ',' && !inQuotes)
            {
                fields.Add(sb.ToString()); sb.Clear();
            }
            else sb.Append(c);
        }
        // The last field is always added, so a trailing comma yields a trailing empty field.
        fields.Add(sb.ToString());
        return fields;
    }
}

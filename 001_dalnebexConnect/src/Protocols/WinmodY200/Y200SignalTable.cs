/*
 * Reads a tab-separated signal table export into symbol records plus a list of readable error
 * messages, one per skipped row or element. Parse skips the first line as a header, cleans the
 * symbol column, checks the element count, matches the address against AddressPattern, and derives
 * direction and kind from the address area and size letter. A row with n elements becomes n
 * symbols named with [i] suffixes. A set of names shared across the whole file rejects duplicates.
 */
using System.Globalization;
using System.Text.RegularExpressions;

namespace dalnebex.Connect.Protocols.WinmodY200;

/// <summary>Parser for the WINMOD/Y200 Signal Table export (tab separated).</summary>
public static class Y200SignalTable
{
    /// <summary>
    /// Upper bound for the element-count column; valid counts are 1 to 4096, and each element
    /// becomes its own Symbol.
    /// </summary>
    public const int MaxElements = 4096;

    // I0.0 / E0.3 / M12.7 / A1.0 / DB17.W4 / DB17.X2.5 , optional trailing [n]
    private static readonly Regex AddressPattern = new(
        @"^\s*(?<area>DB|[IEMAQ])(\.(?<sub>[BWDXbwdx]))?\s*(?<db>\d+)?\s*\.\s*(?<sub>[BWDXbwdx])?(?<byte>\d+)(\.(?<bit>\d))?\s*(\[\s*(?<elem>\d+)\s*\])?\s*$",
        RegexOptions.Compiled | RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);

    // Trailing comment after ';' or '//'.
    private static readonly Regex Comment = new(@"(;|//).*$", RegexOptions.Compiled | RegexOptions.CultureInvariant);
    // Bracket annotations like {samelen}.
    private static readonly Regex Brackets = new(@"\{[^}]*\}", RegexOptions.Compiled | RegexOptions.CultureInvariant);

    public sealed record Symbol(string Name, bool IsInput, string Kind, string PlcAddress);
    public sealed record Result(IReadOnlyList<Symbol> Symbols, IReadOnlyList<string> Errors);

    /// <summary>
    /// File.ReadLines is lazy, so the file is read line by line while Parse enumerates it.
    /// </summary>
    public static Result ParseFile(string path) => Parse(File.ReadLines(path));

    public static Result Parse(IEnumerable<string> lines)
    {
        List<Symbol> symbols = [];
        List<string> errors = [];
        HashSet<string> seen = new(StringComparer.Ordinal);

        // A one-based count of every line, including the header and blank lines, so error messages
        // point at the physical line.
        int counter = 0;
        foreach (string raw in lines)
        {
            counter++;
            if (counter == 1)
            {
                continue; // header row
            }
            string line = raw.Replace("\uFEFF", string.Empty); // strip BOM

            if (line.Trim().Length == 0)
            {
                continue;
            }

            // Column 0 is ignored; columns 1 to 3 hold the address, symbol and element count, and
            // any extra columns are ignored.
            string[] fields = line.Split('\t');
            if (fields.Length < 4)
            {
                errors.Add($"Zeile {counter}: zu wenige Spalten (4 erwartet) - uebersprungen, gefunden: {fields.Length}");
                continue;
            }

            string addressText = fields[1].Trim();
            string cleanSymbol = CleanSymbol(fields[2]);
            string memberText = fields[3].Trim();

            if (cleanSymbol.Length == 0)
            {
                errors.Add($"Zeile {counter}: Symbol leer - uebersprungen.");
                continue;
            }

            if (!int.TryParse(memberText, NumberStyles.Integer, CultureInfo.InvariantCulture, out int elementCount) ||
                elementCount < 1 || elementCount > MaxElements)
            {
                errors.Add($"Zeile {counter}: Symbol '{cleanSymbol}' hat ungueltige Elementanzahl '{memberText}' - uebersprungen, erlaubt 1..{MaxElements}");
                continue;
            }

            Match m = AddressPattern.Match(addressText);
            if (!m.Success)
            {
                errors.Add($"Zeile {counter}: Symbol '{cleanSymbol}' hat nicht unterstuetzte Adresse '{addressText}' - uebersprungen.");
                continue;
            }

            char area = char.ToUpperInvariant(m.Groups["area"].Value[0]);
            bool isInput = area is 'E' or 'I';
            string sub = m.Groups["sub"].Success ? m.Groups["sub"].Value.ToUpperInvariant() : "";
            // Example: "E0.3" captures 0 in the db group and has no size letter, so it is a bit;
            // "DB17.W4" has size W and no bit, so it becomes a word.
            bool hasBit = m.Groups["bit"].Success || sub == "X" || (sub.Length == 0 && m.Groups["db"].Success); // "E0.3": byte.bit
            string kind;
            if (hasBit)
            {
                kind = "bool";
            }
            else if (sub == "D" || sub == "B")
            {
                // Whether B or D becomes a double word depends on the whole line text, for example
                // a type column containing DINT, and not on the address alone.
                bool isDoubleWord = line.Contains("SINT4", StringComparison.OrdinalIgnoreCase) ||
                                    line.Contains("DINT", StringComparison.OrdinalIgnoreCase);
                kind = isDoubleWord ? "dword" : "word";
            }
            else
            {
                kind = "word";
            }

            for (int i = 0; i < elementCount; i++)
            {
                string name = elementCount > 1 ? $"{cleanSymbol}[{i}]" : cleanSymbol;
                // A duplicate skips only that element; the remaining elements of the row are still
                // added.
                if (!seen.Add(name))
                {
                    errors.Add($"Zeile {counter}: Doppeltes Element '{name}' - uebersprungen.");
                    continue;
                }
                // Example: address "DB17.W4" with count 3 gives "DB17.W4[0]" to "DB17.W4[2]",
                // paired with names "Sym[0]" to "Sym[2]".
                string part = elementCount > 1 ? $"{addressText}[{i}]" : addressText;
                symbols.Add(new Symbol(name, isInput, kind, part));
            }
        }

        return new Result(symbols, errors);
    }

    // Strip '; comment' and '{annotation}' parts of the symbol.
    private static string CleanSymbol(string symbol)
    {
        // The comment is removed before the brackets, so "Pump1 {samelen} ; note" becomes "Pump1";
        // a ";" or "//" inside braces cuts off the rest of the symbol.
        string cleaned = Comment.Replace(symbol, string.Empty);
        cleaned = Brackets.Replace(cleaned, string.Empty);
        return cleaned.Trim();
    }
}

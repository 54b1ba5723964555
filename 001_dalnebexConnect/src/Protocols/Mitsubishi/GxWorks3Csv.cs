/*
 * Turns delimited text of device/variable rows into typed address entries, collecting a message
 * per bad row instead of stopping. The header line sets the delimiter and locates optional
 * direction and comment columns. Each later line is split with quote handling and its first field
 * is parsed as an address. The third field can widen a word device to 32-bit or float, and the
 * address is then range-checked, given a direction and filtered by device kind. Reading stops once
 * MaxDevices entries are kept.
 */
using System.Text;

namespace dalnebex.Connect.Protocols.Mitsubishi;

internal sealed record GxWorks3CsvOptions
{
    /// <summary>
    /// When true, the last element a row spans must not pass its device's CsvMaxAddress.
    /// </summary>
    public bool ValidateAddresses { get; init; } = true;
    /// <summary>
    /// Caps kept entries; a negative value counts as zero, so no data lines are read.
    /// </summary>
    public int MaxDevices { get; init; } = 1000;
    public bool ImportPhysicalInputs { get; init; } = true;
    public bool ImportPhysicalOutputs { get; init; } = true;
    public bool ImportInternalRelays { get; init; } = true;
    public bool ImportDataRegisters { get; init; } = true;
    public bool ImportTimers { get; init; } = true;
    public bool ImportCounters { get; init; } = true;
    public bool ImportStateRelays { get; init; } = true;
    public bool ImportSpecialDevices { get; init; } = true;
}

internal sealed class GxWorks3CsvResult
{
    public List<GxWorks3CsvEntry> Devices { get; } = [];
    public List<string> Errors { get; } = [];
    /// <summary>
    /// Includes the header and any lines left unread after the cap; rows with errors add to neither
    /// counter below.
    /// </summary>
    public int TotalLines { get; set; }
    public int SkippedLines { get; set; }
    public int FilteredLines { get; set; }
}

internal static class GxWorks3CsvParser
{
    public static GxWorks3CsvResult ParseFile(string path, GxWorks3CsvOptions options)
    {
        return ParseLines(File.ReadAllLines(path, Encoding.UTF8), options);
    }

    public static GxWorks3CsvResult ParseLines(
        IReadOnlyList<string> lines, GxWorks3CsvOptions options)
    {
        var result = new GxWorks3CsvResult { TotalLines = lines.Count };
        if (lines.Count == 0) return result;

        string header = lines[0];
        char delimiter = DetectDelimiter(header);
        var headerColumns = SplitLine(header, delimiter).Select(field => field.Trim()).ToList();
        // Stays -1 when the header has no such column, which leaves the direction to the device
        // kind.
        int deviceOnComColumn = headerColumns.FindIndex(
            field => field.Equals("Device/Label on the COM port", StringComparison.OrdinalIgnoreCase)
                     || field.Equals("Device/Label on COM port", StringComparison.OrdinalIgnoreCase)
                     || field.Equals("Device/labels on COM port", StringComparison.OrdinalIgnoreCase));
        // With this header, column 4 holds the direction and column 5 the comment.
        bool modernHeader = headerColumns.Any(
            field => field.Equals("Input/Output", StringComparison.OrdinalIgnoreCase)
                     || field.Equals("Input/output", StringComparison.OrdinalIgnoreCase));

        int maxEntries = Math.Max(0, options.MaxDevices);
        // Index 0 is the header, never data; the cap is checked before each line, so lines after
        // it are not counted anywhere.
        for (int index = 1; index < lines.Count && result.Devices.Count < maxEntries; index++)
        {
            string line = lines[index].Trim();
            if (line.Length == 0 || line.StartsWith('#') || line.StartsWith(";;", StringComparison.Ordinal))
            {
                result.SkippedLines++;
                continue;
            }

            int lineNumber = index + 1;
            var fields = SplitLine(line, delimiter);
            if (fields.Count < 2)
            {
                result.Errors.Add($"Line {lineNumber}: expected device name and variable name.");
                continue;
            }

            string deviceName = fields[0].Trim();
            string variableName = fields[1].Trim();
            string typeText = fields.Count > 2 ? fields[2].Trim() : "";
            if (!MitsubishiAddressParser.TryParse(deviceName, out var address, out string? error))
            {
                result.Errors.Add($"Line {lineNumber}: {error}");
                continue;
            }

            if (!TryParseDataType(typeText, address, out address, out error))
            {
                result.Errors.Add($"Line {lineNumber}: device '{deviceName}': {error}");
                continue;
            }

            if (options.ValidateAddresses)
            {
                int maxAddress = address.Info.CsvMaxAddress;
                // Example: D12286 typed 32-bit spans 2 and ends at 12287, within D's limit, while
                // D12287 ends at 12288 and fails.
                int end = address.Number + address.Span - 1;
                if (end > maxAddress)
                {
                    // The limit is shown in the device's own base, so an X row reports X0 to 1FFF.
                    result.Errors.Add($"Line {lineNumber}: device '{deviceName}' must be "
                                      + $"{address.Device}0 to {MitsubishiAddressParser.FormatNumber(address.Device, maxAddress)}.");
                    continue;
                }
            }

            // Precedence runs from this default to the device/label column to column 4 of the
            // newer header, each overriding the one before.
            bool isInput = address.Device == MitsubishiDevice.X;
            if (deviceOnComColumn >= 0 && fields.Count > deviceOnComColumn
                && fields[deviceOnComColumn].Trim().Length > 0)
            {
                isInput = ParseIsInput(fields[deviceOnComColumn]);
            }
            string? comment = null;
            if (modernHeader)
            {
                // Column 4 wins whenever present, so an empty value there makes the row an output.
                if (fields.Count > 4) isInput = ParseIsInput(fields[4]);
                if (fields.Count > 5) comment = fields[5].Trim();
            }

            // Filtering runs after parsing and range checks, so a bad row of an excluded kind
            // still counts as an error.
            if (!ShouldImport(address.Device, options))
            {
                result.FilteredLines++;
                continue;
            }
            result.Devices.Add(new GxWorks3CsvEntry(deviceName, address, variableName, isInput, comment, lineNumber));
        }
        return result;
    }

    private static bool TryParseDataType(string text, MitsubishiAddress address,
                                         out MitsubishiAddress resolved, out string? error)
    {
        resolved = address;
        error = null;
        // Bit devices, explicitly typed addresses and rows without a type column keep the parsed
        // type unchanged.
        if (address.IsBit || address.ExplicitType || text.Length == 0) return true;

        // Matching is by substring, so "Double Word [Signed]" becomes Int32, while text matching
        // none of these keeps the address as parsed.
        string normalized = text.ToLowerInvariant();
        if (normalized.Contains("string") || normalized.Contains("oct"))
        {
            error = "String and octal device types are not supported.";
            return false;
        }
        if (normalized.Contains("long") || normalized.Contains("dword") || normalized.Contains("double word")
            || normalized.Contains("32-bit") || normalized.Contains("32 bit"))
        {
            resolved = address with { ValueType = MitsubishiValueType.Int32 };
        }
        else if (normalized.Contains("real") || normalized.Contains("float"))
        {
            resolved = address with { ValueType = MitsubishiValueType.Float };
        }

        // Rechecks the span end against the parser's 24-bit ceiling after a type may have widened
        // it to 2.
        if (resolved.Number + resolved.Span - 1 > 0xFFFFFF)
        {
            error = "Multi-word device range exceeds the Mitsubishi 24-bit address range.";
            return false;
        }
        return true;
    }

    private static bool ParseIsInput(string field)
    {
        string value = field.Trim().ToLowerInvariant();
        // Any other value, including "output" or empty text, means output.
        return value.Contains("input") || value == "i" || value == "x";
    }

    /// <summary>
    /// Device kinds without an arm here, such as W and R, are always imported.
    /// </summary>
    private static bool ShouldImport(MitsubishiDevice device, GxWorks3CsvOptions o) => device switch
    {
        MitsubishiDevice.X => o.ImportPhysicalInputs,
        MitsubishiDevice.Y => o.ImportPhysicalOutputs,
        MitsubishiDevice.M => o.ImportInternalRelays,
        MitsubishiDevice.D => o.ImportDataRegisters,
        MitsubishiDevice.T => o.ImportTimers,
        MitsubishiDevice.C => o.ImportCounters,
        MitsubishiDevice.S => o.ImportStateRelays,
        MitsubishiDevice.SM or MitsubishiDevice.SD => o.ImportSpecialDevices,
        _ => true
    };

    private static char DetectDelimiter(string header)
    {
        // A tab anywhere wins; otherwise the more frequent of ';' and ',', with ties (including
        // neither) going to ','.
        if (header.Contains('\t')) return '\t';
        return header.Count(c => c == ';') > header.Count(c => c == ',') ? ';' : ',';
    }

    /// <summary>
    /// Quotes are dropped, delimiters inside quotes are kept, and a doubled quote inside quotes
    /// gives one literal quote. Example: "a,""b""",c splits into a,"b" and c. An unclosed quote
    /// keeps the rest of the line in one field.
    /// </summary>
    internal static List<string> SplitLine(string line, char delimiter)
    {
        var fields = new List<string>();
        var current = new StringBuilder();
        bool inQuotes = false;
        for (int i = 0; i < line.Length; i++)
        {
            char c = line[i];
            if (c == '"')
            {
                if (inQuotes && i + 1 < line.Length && line[i + 1] == '"') { current.Append('"'); i++; }
                else inQuotes = !inQuotes;
            }
            else if (c == delimiter && !inQuotes)
            {
                fields.Add(current.ToString());
                current.Clear();
            }
            else current.Append(c);
        }
        // The last field is always added, so n delimiters give n+1 fields and an empty line gives
        // one empty field.
        fields.Add(current.ToString());
        return fields;
    }
}

/*
 * Turns delimited text lines into UDP symbols with byte addresses, and collects an error message
 * for each bad line instead of throwing. Parse skips the first line as a header and skips blank
 * lines. It reads the name, type and mode columns and lays out send and receive symbols in two
 * separate running offsets. ParseFile passes it the lines of a UTF-8 file. The final offsets
 * become the send and receive byte totals in the result.
 */
using System.Text;

namespace dalnebex.Connect.Protocols.Udp;

internal sealed class UdpSymbolTableResult
{
    public int SendBytes { get; set; }
    public int ReceiveBytes { get; set; }
    public List<UdpSymbol> Symbols { get; } = new();
    public List<string> Errors { get; } = new();
}

internal static class UdpSymbolTable
{
    public static UdpSymbolTableResult Parse(IEnumerable<string> lines, string? splitChar)
    {
        // Every character of splitChar acts as a separator, and a null or empty value falls back
        // to a semicolon.
        char[] separators = string.IsNullOrEmpty(splitChar) ? new[] { ';' } : splitChar.ToCharArray();
        var result = new UdpSymbolTableResult();
        // The comparison is ordinal, so names that differ only in case count as distinct symbols.
        var symbolNames = new HashSet<string>(StringComparer.Ordinal);
        int sendOffset = 0;
        int receiveOffset = 0;
        int lineNumber = 0;
        foreach (var rawLine in lines)
        {
            // The count is taken before any skip, so it matches the 1-based file line quoted in
            // error messages.
            lineNumber++;
            if (lineNumber == 1)
                continue;
            if (string.IsNullOrWhiteSpace(rawLine))
                continue;
            var columns = rawLine.Split(separators);
            if (columns.Length < 3)
            {
                result.Errors.Add($"line {lineNumber}: expected at least 3 columns (symbol{separators[0]}type{separators[0]}mode), got '{rawLine.Trim()}'");
                continue;
            }
            var name = Clean(columns[0]);
            var typeToken = Clean(columns[1]);
            // Upper-casing makes the mode case-insensitive, so "s" and "r" are accepted.
            var mode = Clean(columns[2]).ToUpperInvariant();
            if (!UdpAddressParser.TryParseType(typeToken, out var type))
            {
                var normalized = typeToken.ToUpperInvariant();
                result.Errors.Add(normalized == "BYTE" || normalized == "INT" || normalized == "DINT"
                    ? $"line {lineNumber}: symbol '{name}' type '{normalized}' is ambiguous, use I1/U1, I2/U2 or I4/U4/R4"
                    : $"line {lineNumber}: unknown type '{typeToken}' for symbol '{name}' (valid: I1 I2 I4 U1 U2 U4 R4)");
                continue;
            }
            bool isSend;
            if (mode == "S")
                isSend = true;
            else if (mode == "R")
                isSend = false;
            else
            {
                result.Errors.Add($"line {lineNumber}: unknown mode '{Clean(columns[2])}' for symbol '{name}' (valid: S or R)");
                continue;
            }
            // Each symbol starts where the previous symbol of the same direction ended, and send
            // and receive layouts never affect each other.
            var address = new UdpAddress(isSend ? sendOffset : receiveOffset, type);
            // The offset advances before the name checks, so a row with an empty or duplicate name
            // still reserves its space and later symbols keep their positions.
            if (isSend) sendOffset = address.End; else receiveOffset = address.End;
            if (name.Length == 0)
            {
                result.Errors.Add($"line {lineNumber}: symbol name is empty (address {address.Size}.{address.Offset})");
                continue;
            }
            if (!symbolNames.Add(name))
            {
                result.Errors.Add($"line {lineNumber}: symbol '{name}' is defined more than once (address {address.Size}.{address.Offset})");
                continue;
            }
            result.Symbols.Add(new UdpSymbol(name, address, isSend));
        }
        // The totals include space reserved by rows rejected for their name, but not rows rejected
        // for column count, type or mode.
        result.SendBytes = sendOffset;
        result.ReceiveBytes = receiveOffset;
        return result;
    }

    public static UdpSymbolTableResult ParseFile(string path, string? splitChar)
        => Parse(File.ReadLines(path, Encoding.UTF8), splitChar);

    private static string Clean(string value)
        => value.Trim().Trim('"').Trim();
}

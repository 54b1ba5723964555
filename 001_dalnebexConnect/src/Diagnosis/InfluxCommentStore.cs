/*
 * Splits a CSV line in one pass: a quote outside a cell's quoted part opens quoting, an unpaired
 * quote inside closes it, a doubled quote appends one quote, and commas split only outside quotes.
 * For example, a,"b,""c""" yields a and b,"c".
 */
namespace dalnebex.Connect.Diagnosis;

internal static partial class InfluxCommentStore
{
    /// <summary>Splits one line of InfluxDB annotated CSV (RFC 4180 quoting: "a,b" and doubled "" quotes).</summary>
    internal static string[] SplitCsvLine(string line)
    {
        var cells = new List<string>();
        var cell = new System.Text.StringBuilder();
        var quoted = false;
        for (var i = 0; i < line.Length; i++)
        {
            var c = line[i];
            if (quoted)
            {
                if (c == '"')
                {
                    if (i + 1 < line.Length && line[i + 1] == '"') { cell.Append('"'); i++; }
                    else quoted = false;
                }
                else cell.Append(c);
            }
            else if (c == '"') quoted = true;
            else if (c == ',') { cells.Add(cell.ToString()); cell.Clear(); }
            else cell.Append(c);
        }
        // Adds the last cell after the loop, so an empty line gives one empty cell and a trailing
        // comma gives a trailing empty cell.
        cells.Add(cell.ToString());
        return cells.ToArray();
    }
}

/*
 * Holds one parsed device row from a GX Works3 CSV.
 */
namespace dalnebex.Connect.Protocols.Mitsubishi;

internal sealed record GxWorks3CsvEntry(
    string Device, MitsubishiAddress Address, string Comment,
    bool IsInput, string Category, int LineNumber);

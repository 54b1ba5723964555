/*
 * Turns a user-entered Staubli signal address into a StaubliAddress by trying the axis pattern,
 * then the io: prefix, then the running-status keyword. When none fits it returns an error text
 * instead. The file also holds the licence text shown before the driver reports one.
 */
using System.Diagnostics.CodeAnalysis;
using System.Text.RegularExpressions;

namespace dalnebex.Connect.Protocols.Staubli;

internal static partial class StaubliSignalName
{
    internal const string IoPrefix = "io:";
    internal const string RunningStatus = "status.running";

    /// <summary>Parses axisN (1..6), io:NAME (a physical I/O as the controller lists it) or
    /// status.running.</summary>
    internal static bool TryParse(string? address, [NotNullWhen(true)] out StaubliAddress? parsed, out string error)
    {
        parsed = null;
        error = "";
        // Null or whitespace-only input becomes empty text and fails every check below.
        string text = address?.Trim() ?? "";

        Match match = AxisPattern().Match(text);
        // An axis outside 1..6, such as axis7, does not fail here; it falls through the later
        // checks and ends with the error.
        if (match.Success && int.TryParse(match.Groups[1].Value, out int axis) && axis is >= 1 and <= 6)
        {
            parsed = new StaubliAddress(StaubliAddressKind.Axis, $"axis{axis}", axis);
            return true;
        }

        if (text.StartsWith(IoPrefix, StringComparison.OrdinalIgnoreCase) && text.Length > IoPrefix.Length)
        {
            // The prefix match ignores case, but the name keeps its own case: "IO:Door" yields the
            // canonical "io:Door" with name "Door".
            string name = text[IoPrefix.Length..].Trim();
            if (name.Length > 0)
            {
                parsed = new StaubliAddress(StaubliAddressKind.Io, IoPrefix + name, 0, name);
                return true;
            }
        }

        if (text.Equals(RunningStatus, StringComparison.OrdinalIgnoreCase))
        {
            parsed = new StaubliAddress(StaubliAddressKind.Status, RunningStatus);
            return true;
        }

        error = "Staubli signal must be axisN (1..6), io:NAME or status.running";
        return false;
    }
}

internal static class StaubliCaptionLicenseReader
{
    /// <summary>Licence state shown before the driver has reported one.</summary>
    internal const string Missing = "Missing";
}

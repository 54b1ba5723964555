/*
 * Declares a generated, case-insensitive regex matching "axis" plus digits, capturing the number.
 */
using System.Text.RegularExpressions;

namespace dalnebex.Connect.Protocols.Staubli;

internal static partial class StaubliSignalName
{
    [GeneratedRegex("^axis([0-9]+)$", RegexOptions.CultureInvariant | RegexOptions.IgnoreCase)]
    private static partial Regex AxisPattern();
}

/*
 * Recognises Fanuc I/O signal names, which are a known prefix followed by digits such as "DO12",
 * and axis names of the form "axisN". Input is trimmed first and matched without regard to case.
 * IsValid and WireType use the same anchored pattern. WireType turns the matched prefix into a
 * direction and a value kind, while TryParseAxis turns the one-based axis number into an index.
 */
using System.Text.RegularExpressions;

namespace dalnebex.Connect.Protocols.Fanuc
{
    /// <summary>
    /// Detects Fanuc signal names.
    /// </summary>
    internal static partial class FanucSignalName
    {
        /// <summary>
        /// WireType checks only this list: any matched prefix that is not here is reported as IN.
        /// </summary>
        private static readonly string[] OutputPrefixes = { "do", "uo", "ao", "sdo", "ro", "wo" };
        private static readonly string[] InputPrefixes = { "di", "ui", "ai", "sdi", "ri", "wi" };

        /// <summary>
        /// Anchored at both ends, so the whole trimmed name must be one prefix plus at least one
        /// digit: "sdo5" matches with prefix sdo, while "do" or "do5x" fails.
        /// </summary>
        [System.Text.RegularExpressions.GeneratedRegex("^(sdo|sdi|do|di|uo|ui|ao|ai|ro|ri|wo|wi)(\\d+)$", System.Text.RegularExpressions.RegexOptions.Compiled | System.Text.RegularExpressions.RegexOptions.IgnoreCase)]
        private static partial Regex SignalRegex();

        [System.Text.RegularExpressions.GeneratedRegex("^axis(\\d+)$", System.Text.RegularExpressions.RegexOptions.Compiled | System.Text.RegularExpressions.RegexOptions.IgnoreCase)]
        private static partial Regex AxisRegex();

        internal static bool IsValid(string name) => !string.IsNullOrWhiteSpace(name) && SignalRegex().IsMatch(name.Trim());

        /// <summary>Parses axisN naming into a zero-based axis index.</summary>
        internal static bool TryParseAxis(string name, out int axisIndex)
        {
            axisIndex = -1;
            if (string.IsNullOrWhiteSpace(name)) return false;
            var m = AxisRegex().Match(name.Trim());
            if (!m.Success) return false;
            // "axis3" gives 3 and index 2, while "axis0" gives 0 and is rejected below.
            var oneBased = int.Parse(m.Groups[1].Value);
            if (oneBased < 1) return false;
            axisIndex = oneBased - 1;
            return true;
        }

        /// <summary>Wire type made of direction and value kind; null if not a valid name.</summary>
        internal static string WireType(string name)
        {
            if (string.IsNullOrWhiteSpace(name)) return null;
            var m = SignalRegex().Match(name.Trim());
            if (!m.Success) return null;

            // Lowercased because the match ignores case, so "AO3" yields "OUTREAL" and "di7"
            // yields "INBOOL".
            var prefix = m.Groups[1].Value.ToLowerInvariant();
            var output = Array.IndexOf(OutputPrefixes, prefix) >= 0;
            var dir = output ? "OUT" : "IN";
            var digital = prefix != "ao" && prefix != "ai"; // only the analog ports carry a number
            var kind = digital ? "BOOL" : "REAL";
            return dir + kind;
        }

        internal static string Normalize(string name) => name.Trim().ToLowerInvariant();
    }
}

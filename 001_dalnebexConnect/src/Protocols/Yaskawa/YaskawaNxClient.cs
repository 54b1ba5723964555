/*
 * Turns a textual Yaskawa signal address into a YaskawaAddress by trying the axis, I/O, variable
 * and robot status forms in that order, and the first form that matches wins. Input is trimmed and
 * null is read as empty. On success the address carries a canonical name, and on failure parsed
 * stays null and error holds the accepted syntax.
 */
using System;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;

namespace dalnebex.Connect.Protocols.Yaskawa
{
    internal static partial class YaskawaSignalName
    {
        [GeneratedRegex("^axis([0-9]+)$", RegexOptions.CultureInvariant | RegexOptions.IgnoreCase)]
        private static partial Regex AxisPattern();

        /// <summary>
        /// The bit group only admits 0..7, so the int.Parse on the bit cannot throw.
        /// </summary>
        [GeneratedRegex("^io:([0-9]+)\\.([0-7])$", RegexOptions.CultureInvariant | RegexOptions.IgnoreCase)]
        private static partial Regex IoPattern();

        [GeneratedRegex("^var:([BIDR])([0-9]+)$", RegexOptions.CultureInvariant | RegexOptions.IgnoreCase)]
        private static partial Regex VariablePattern();

        internal static bool TryParse(string? address, out YaskawaAddress? parsed, out string? error)
        {
            // Both outputs are cleared first so every failing path returns with parsed null.
            parsed = null;
            error = null;
            string text = address?.Trim() ?? "";

            Match match = AxisPattern().Match(text);
            // TryParse rejects digit runs too long for int, and the canonical name drops leading
            // zeros, so "Axis03" becomes "axis3".
            if (match.Success && int.TryParse(match.Groups[1].Value, out int axis) && axis >= 1 && axis <= 8)
            {
                parsed = new YaskawaAddress(YaskawaAddressKind.Axis, $"axis{axis}", axis, 0, '\0', "");
                return true;
            }

            match = IoPattern().Match(text);
            // A slot that matches the pattern but lies outside all three ranges, such as 600,
            // falls through to the later forms and ends in the error.
            if (match.Success && int.TryParse(match.Groups[1].Value, out int slot) &&
                (slot is >= 1 and <= 512 || slot is >= 1001 and <= 1512 || slot is >= 2701 and <= 2956))
            {
                int bit = int.Parse(match.Groups[2].Value);
                parsed = new YaskawaAddress(YaskawaAddressKind.Io, $"io:{slot}.{bit}", slot, bit, '\0', "");
                return true;
            }

            match = VariablePattern().Match(text);
            if (match.Success && int.TryParse(match.Groups[2].Value, out int index) && index >= 0 && index <= 65535)
            {
                // The prefix is upper-cased, so "var:r5" becomes "var:R5".
                char prefix = char.ToUpperInvariant(match.Groups[1].Value[0]);
                parsed = new YaskawaAddress(YaskawaAddressKind.Variable, $"var:{prefix}{index}", index, 0, prefix, "");
                return true;
            }

            if (text.StartsWith("robotstatus.", StringComparison.OrdinalIgnoreCase))
            {
                // The offset 12 is the length of "robotstatus.", and the alias is kept as given,
                // so "RobotStatus.B2" yields the name "robotstatus.b2" with raw "b2".
                string raw = text[12..].ToLowerInvariant();
                if (raw is "busy" or "b1" or "error" or "b2" or "operating" or "b3")
                {
                    parsed = new YaskawaAddress(YaskawaAddressKind.Status, text.ToLowerInvariant(), 0, 0, '\0', raw);
                    return true;
                }
            }

            error = "Yaskawa signal must be axisN (1..8), io:SLOT.BIT, robotstatus.busy/error/operating, or var:B|I|D|R<index>";
            return false;
        }
    }
}

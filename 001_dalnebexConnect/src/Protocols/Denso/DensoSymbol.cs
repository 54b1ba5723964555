using System;
using System.Globalization;
using System.Text.RegularExpressions;
using dalnebex.Connect.Core;
using dalnebex.Connect.Workers;

namespace dalnebex.Connect.Protocols.Denso
{
    /// <summary>
    /// A mapper's symbolic ProtocolAddress — e.g. <c>IO1</c>, <c>I7</c>, <c>F13</c>, <c>S40</c>, <c>P20</c> — into the
    /// strict I/F/S/IO symbols the controller communicates with.
    /// </summary>
    internal static partial class DensoSymbol
    {
        // A robot pose / target position on the wire: the 6 cartesian axes plus the figure value.
        internal const int PositionElementCount = 7;

        // Index of the figure/hand-system element on the wire.
        internal const int FigureIndex = 6;

        // Figure value reported when no figure was read.
        internal const int UnknownFigure = -1;

        // I/F/S/P/IO symbol with an internal number, e.g. "S40", "I7".
        // Matched case-insensitively, so "f13" canonicalises to "F13".
        [GeneratedRegex(@"^(IO|I|F|S|P)(\d+)$", RegexOptions.IgnoreCase)]
        private static partial Regex SymbolRegex();

        // A bare number, e.g. "7". Only prefixed when the entry's declared type gives the address space (see Resolve).
        [GeneratedRegex(@"^\d+$")]
        private static partial Regex BareNumberRegex();

        // A P symbol with an internal number, e.g. "P20", "p1" — canonicalises to "P20"/"P1".
        [GeneratedRegex(@"^P([0-9]+)$", RegexOptions.IgnoreCase)]
        private static partial Regex PositionRegex();

        /// <summary>
        /// Resolves a mapper <c>ProtocolAddress</c> to a position variable symbol (<c>P</c> + digits),
        /// e.g. <c>"p20"</c> → <c>"P20"</c>. Returns <c>false</c> for a non-position address.
        /// </summary>
        internal static bool TryParsePosition(string? protocolAddress, out string symbol)
        {
            // The out value is set before any return, so every false result leaves it "".
            symbol = "";
            if (string.IsNullOrWhiteSpace(protocolAddress)) return false;
            // Input is trimmed and matched case-insensitively, and the digits are kept verbatim,
            // e.g. " p007" gives "P007".
            var match = PositionRegex().Match(protocolAddress.Trim());
            if (!match.Success) return false;
            symbol = "P" + match.Groups[1].Value;
            return true;
        }

        /// <summary>
        /// Builds the connector's 7-element position record from a robot <see cref="Pose"/> — the 6 axes at 4 decimals
        /// plus the figure/hand-system value.
        /// </summary>
        internal static double[] ToWireValue(in Pose pose, int figure)
        {
            var value = new double[PositionElementCount];
            pose.CopyTo(value);
            // Only the six axes are rounded, e.g. 12.345678 becomes 12.3457. The figure is written
            // as given.
            for (var i = 0; i < 6; i++) value[i] = Math.Round(value[i], 4);
            value[FigureIndex] = figure;
            return value;
        }

        /// <summary>
        /// Reads a 6- or 7-element position value coming back from the controller into a
        /// <see cref="Pose"/> plus the optional 7th figure/hand-system value.
        /// <para>
        /// Accepts a <c>float[]</c>, a <c>double[]</c> or an <c>object[]</c>, whose elements are converted with the
        /// invariant culture. Anything else, or fewer than 6 elements, returns false.
        /// </para>
        /// </summary>
        internal static bool TryReadPosition(object? raw, out Pose pose, out int figure)
        {
            pose = default;
            figure = UnknownFigure;
            Span<double> value = stackalloc double[DensoSymbol.PositionElementCount];

            int count;
            switch (raw)
            {
                case float[] floats:
                    // Elements beyond the seventh are ignored.
                    count = Math.Min(floats.Length, DensoSymbol.PositionElementCount);
                    for (var index = 0; index < count; index++) value[index] = floats[index];
                    break;
                case double[] doubles:
                    count = Math.Min(doubles.Length, DensoSymbol.PositionElementCount);
                    for (var index = 0; index < count; index++) value[index] = doubles[index];
                    break;
                case object[] values:
                    count = Math.Min(values.Length, DensoSymbol.PositionElementCount);
                    for (var index = 0; index < count; index++)
                    {
                        // A single null or non-convertible element rejects the whole value.
                        if (values[index] is not IConvertible convertible) return false;
                        try
                        {
                            // Conversion can throw, e.g. for a string that is not a number, and
                            // any such failure rejects the value.
                            value[index] = convertible.ToDouble(CultureInfo.InvariantCulture);
                        }
                        catch (Exception)
                        {
                            return false;
                        }
                    }
                    break;
                default:
                    return false;
            }

            // With fewer than 6 elements, pose stays default and figure stays UnknownFigure.
            if (count < 6) return false;

            pose = Pose.FromSpan(value[..6]);
            // The figure is taken only from a finite seventh element, so NaN leaves UnknownFigure.
            // Math.Round rounds half to even, e.g. 2.5 gives 2.
            if (count > 6 && double.IsFinite(value[6])) figure = (int)Math.Round(value[6]);
            return true;
        }

        /// <summary>
        /// Returns the canonical S/I/F symbol for a mapper address, or null if we can't decide. Accepts
        /// <c>IO&lt;n&gt;</c>, <c>I&lt;n&gt;</c>, <c>F&lt;n&gt;</c>, <c>S&lt;n&gt;</c> (preserved, digits verbatim,
        /// case-insensitive) and a bare <c>&lt;n&gt;</c> (prefix derived from <c>wireType</c> if it's known; null
        /// otherwise).
        /// </summary>
        /// <param name="wireType"><c>SignalValues.GetWireType()</c> of the entry's declared type.</param>
        internal static string? Resolve(string? protocolAddress, string wireType)
        {
            if (string.IsNullOrWhiteSpace(protocolAddress)) return null;
            var trimmed = protocolAddress.Trim();

            var match = SymbolRegex().Match(trimmed);
            if (match.Success)
            {
                var kind = match.Groups[1].Value.ToUpperInvariant();
                // Here a prefixed P address resolves to null.
                if (kind == "P") return null; // position symbols are handled by TryParsePosition
                // Digits are kept verbatim, so "s040" gives "S040", not "S40".
                return kind + match.Groups[2].Value;
            }
            if (BareNumberRegex().IsMatch(trimmed))
            {
                // A bare number takes its prefix from the wire type, e.g. "7" with a bool wire
                // type gives "IO7". An unknown wire type gives null.
                var prefix = KindPrefix(wireType);
                return prefix != null ? prefix + trimmed : null;
            }
            return null;
        }

        // Symbol prefix for a bare number, derived from the declared wire type.
        private static string? KindPrefix(string wireType)
        {
            // The checks run in this order, so a wire type containing several of these words takes
            // the first match. A pose wire type prefixes a bare number with "P", e.g. "20" gives
            // "P20".
            if (wireType.Contains("bool", StringComparison.OrdinalIgnoreCase)) return "IO";
            if (wireType.Contains("int", StringComparison.OrdinalIgnoreCase)) return "I";
            if (wireType.Contains("double", StringComparison.OrdinalIgnoreCase) || wireType.Contains("real", StringComparison.OrdinalIgnoreCase) || wireType.Contains("float", StringComparison.OrdinalIgnoreCase)) return "F";
            if (wireType.Contains("pose", StringComparison.OrdinalIgnoreCase)) return "P";
            return null; // null / unknown wire type
        }

        // Coerces an incoming value to its wire representation via SignalValues.Coerce.
        internal static object? ConvertIncoming(object? raw, string wireType) => SignalValues.Coerce(raw, wireType);

        internal static object? DefaultValue(string type) => SignalValues.Default(type);
    }
}

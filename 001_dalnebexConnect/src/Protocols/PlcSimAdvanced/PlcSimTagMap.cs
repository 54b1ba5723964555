using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using dalnebex.Connect.Core;

namespace dalnebex.Connect.Protocols.PlcSimAdvanced
{
    /// <summary>
    /// Pure, side-effect-free mapping helpers for the PLCSIM Advanced adapter.
    /// Everything here works on plain values and needs neither the Siemens API nor a running
    /// PLCSIM Advanced instance.
    /// </summary>
    public static class PlcSimTagMap
    {
        /// <summary>
        /// Direction-deriving area letter: <c>Input→I</c>, <c>Output→Q</c>, <c>Marker</c> and
        /// <c>DataBlock</c> <c>→M</c>; any other area yields an empty string.
        /// </summary>
        public static string AreaLetter(PlcSimArea area)
        {
            // DataBlock shares "M" with Marker, so DB tags get the same direction as markers
            // unless ResolveWireType redirects them to input.
            return area switch
            {
                PlcSimArea.Input => "I",
                PlcSimArea.Output => "Q",
                PlcSimArea.Marker => "M",
                PlcSimArea.DataBlock => "M",
                _ => ""
            };
        }

        /// <summary>
        /// PLC data-type name for wire-type derivation, e.g.
        /// <see cref="PlcSimPrimitiveType.Bool"/> → <c>"Bool"</c>, <see cref="PlcSimPrimitiveType.Int32"/>
        /// → <c>"DInt"</c>, <see cref="PlcSimPrimitiveType.UInt64"/> → <c>"ULInt"</c>. Returns an
        /// empty string for any other type.
        /// </summary>
        public static string DataTypeName(PlcSimPrimitiveType type)
        {
            return type switch
            {
                PlcSimPrimitiveType.Bool => "Bool",
                PlcSimPrimitiveType.Int8 => "SInt",
                PlcSimPrimitiveType.Int16 => "Int",
                PlcSimPrimitiveType.Int32 => "DInt",
                PlcSimPrimitiveType.Int64 => "LInt",
                PlcSimPrimitiveType.UInt8 => "USInt",
                PlcSimPrimitiveType.UInt16 => "UInt",
                PlcSimPrimitiveType.UInt32 => "UDInt",
                PlcSimPrimitiveType.UInt64 => "ULInt",
                PlcSimPrimitiveType.Float => "Real",
                PlcSimPrimitiveType.Double => "LReal",
                PlcSimPrimitiveType.Char => "Char",
                PlcSimPrimitiveType.WChar => "WChar",
                _ => ""
            };
        }

        /// <summary>
        /// Decides whether a browsed element is importable. Array elements, any area other than
        /// Input/Output/Marker/DataBlock, 64-bit types and any <paramref name="type"/> outside
        /// <c>Bool/Int8/Int16/Int32/UInt8/UInt16/UInt32/Float/Double</c> → <c>false</c>, with the
        /// skip <paramref name="reason"/> for the caller to log.
        /// </summary>
        public static bool IsImportable(PlcSimArea area, PlcSimPrimitiveType type, bool isArrayElement, out string reason)
        {
            // A true result leaves reason empty; only rejections fill it.
            reason = "";

            // Checked first, so an array element always reports "array element" even when its area
            // or type is also unsupported.
            if (isArrayElement)
            {
                reason = "array element";
                return false;
            }

            bool supportedArea = area == PlcSimArea.Input || area == PlcSimArea.Output
                || area == PlcSimArea.Marker || area == PlcSimArea.DataBlock;

            if (!supportedArea)
            {
                reason = $"unsupported area {area} (temporary/system/peripheral/unknown)";
                return false;
            }

            // Char and WChar have PLC names in DataTypeName but still land in default here, so
            // they are never importable.
            switch (type)
            {
                case PlcSimPrimitiveType.Bool:
                case PlcSimPrimitiveType.Int8:
                case PlcSimPrimitiveType.Int16:
                case PlcSimPrimitiveType.Int32:
                case PlcSimPrimitiveType.UInt8:
                case PlcSimPrimitiveType.UInt16:
                case PlcSimPrimitiveType.UInt32:
                case PlcSimPrimitiveType.Float:
                case PlcSimPrimitiveType.Double:
                    return true;
                case PlcSimPrimitiveType.Int64:
                case PlcSimPrimitiveType.UInt64:
                    // DataTypeName supplies the PLC name, e.g. "64-bit type LInt not supported in
                    // v1".
                    reason = "64-bit type " + DataTypeName(type) + " not supported in v1";
                    return false;
                default:
                    reason = $"unsupported type {type}";
                    return false;
            }
        }

        /// <summary>
        /// The wire data type to report for an imported signal. A <paramref name="configuredType"/>
        /// that already carries a direction wins outright; otherwise the direction comes from
        /// <see cref="AreaLetter"/>, overridden to <c>I</c> for marker/DB tags whose
        /// <paramref name="tagName"/> matches any of the <paramref name="inputPatterns"/>
        /// (see <see cref="MatchesAny"/>). The base type name always comes from
        /// <see cref="DataTypeName"/>.
        /// </summary>
        public static string ResolveWireType(string configuredType, string tagName, PlcSimArea area, PlcSimPrimitiveType type, IReadOnlyList<string> inputPatterns = null)
        {
            // When the configured type already carries a direction, the area, tag name, patterns
            // and primitive type are all ignored.
            if (SignalDirection.HasDirection(configuredType))
            {
                return configuredType;
            }

            string base_ = DataTypeName(type);

            string letter = AreaLetter(area);
            if ((area == PlcSimArea.Marker || area == PlcSimArea.DataBlock)
                && inputPatterns != null
                && inputPatterns.Count > 0
                && MatchesAny(tagName, inputPatterns))
            {
                letter = "I";
            }

            return SignalDirection.DeriveDirectionFromArea(letter, base_);
        }

        /// <summary>
        /// Decodes a typed <see cref="PlcSimValue"/> read from PLCSIM Advanced into a .NET value
        /// (<c>bool</c>, <c>int</c> or <c>float</c>). UDInt values above <c>Int32.MaxValue</c> and
        /// LReal values that are not finite or exceed the float range are rejected; Float values are
        /// narrowed from <see cref="PlcSimValue.Real"/>. Any other type is rejected.
        /// </summary>
        public static bool TryDecode(in PlcSimValue value, out object decoded, out string reason)
        {
            // Failure paths leave decoded as boxed false rather than null.
            decoded = false;
            reason = "";

            switch (value.Type)
            {
                case PlcSimPrimitiveType.Bool:
                    decoded = value.Bool;
                    return true;

                case PlcSimPrimitiveType.Int8:
                case PlcSimPrimitiveType.Int16:
                case PlcSimPrimitiveType.Int32:
                case PlcSimPrimitiveType.UInt8:
                case PlcSimPrimitiveType.UInt16:
                    // These widths all fit in int, so in-range readings convert without loss.
                    decoded = (int)value.Integer;
                    return true;

                case PlcSimPrimitiveType.UInt32:
                    // UDInt spans 0..4294967295 but only 0..2147483647 decode; 3000000000 is
                    // rejected instead of wrapping to a negative int.
                    if (value.Integer > int.MaxValue)
                    {
                        reason = $"UDInt value {value.Integer} is above Int32.MaxValue and not supported as int in v1";
                        return false;
                    }

                    decoded = (int)value.Integer;
                    return true;

                case PlcSimPrimitiveType.Float:
                    // No range check here, unlike the Double case below.
                    decoded = (float)value.Real;
                    return true;

                case PlcSimPrimitiveType.Double:
                    // Casting a larger magnitude would give infinity, so e.g. 1e39 is rejected;
                    // in-range values still lose precision in the narrowing.
                    if (double.IsNaN(value.Real) || double.IsInfinity(value.Real)
                        || Math.Abs(value.Real) > float.MaxValue)
                    {
                        reason = $"LReal value ({value.Real:R}) is not representable as a float wire value";
                        return false;
                    }

                    decoded = (float)value.Real;
                    return true;

                default:
                    reason = $"unsupported type {value.Type}";
                    return false;
            }
        }

        /// <summary>
        /// Encodes an output signal's raw value into the <see cref="PlcSimValue"/> PLCSIM Advanced
        /// expects, with a range-check against the type's width so a bad value never wraps silently.
        /// Bool: a <c>bool</c> is used directly, <c>null</c> becomes <c>false</c>, an
        /// <see cref="IConvertible"/> maps <c>0</c> → <c>false</c> and non-zero → <c>true</c>.
        /// Numeric types: <c>null</c> becomes <c>0</c>, <c>bool</c> becomes <c>0</c>/<c>1</c>,
        /// anything else must be <see cref="IConvertible"/>. Non-finite values are rejected, Float
        /// values must lie within <see cref="float.MaxValue"/>, and integer values are rounded with
        /// <see cref="MidpointRounding.AwayFromZero"/> before the check against
        /// <see cref="IntegerRange"/>.
        /// </summary>
        public static bool TryEncode(object raw, PlcSimPrimitiveType type, out PlcSimValue value, out string reason)
        {
            // The output value carries the requested Type even when encoding fails.
            value = new PlcSimValue { Type = type };
            reason = "";

            if (type == PlcSimPrimitiveType.Bool)
            {
                if (raw is bool b)
                {
                    value.Bool = b;
                    return true;
                }

                if (raw == null)
                {
                    value.Bool = false;
                    return true;
                }

                // Strings also go through here: "1" becomes true and "0" false, while "true" fails
                // numeric parsing and is rejected.
                if (raw is IConvertible rawBool)
                {
                    // A raw double.NaN also yields NaN here and is reported as a failed
                    // conversion.
                    double converted = SafeToDouble(rawBool);
                    if (double.IsNaN(converted))
                    {
                        reason = $"cannot convert {raw} to a Bool wire value (conversion failed)";
                        return false;
                    }

                    // Any non-zero value, including 0.5 or -1, encodes as true.
                    value.Bool = converted != 0;
                    return true;
                }

                reason = $"cannot convert {raw.GetType().Name} to a Bool wire value";
                return false;
            }

            double converted2;
            if (raw == null)
            {
                converted2 = 0.0;
            }
            else if (raw is bool rawBool2)
            {
                converted2 = rawBool2 ? 1.0 : 0.0;
            }
            else if (raw is IConvertible rawNumber)
            {
                converted2 = SafeToDouble(rawNumber);
            }
            else
            {
                reason = $"cannot convert {raw.GetType().Name} to a {DataTypeName(type)} wire value";
                return false;
            }

            // Applies to every numeric type, Double included, and also catches conversion failures
            // that SafeToDouble turned into NaN.
            if (double.IsNaN(converted2) || double.IsInfinity(converted2))
            {
                reason = $"value {converted2:R} is not a finite wire value";
                return false;
            }

            switch (type)
            {
                case PlcSimPrimitiveType.Float:
                    // Checked before narrowing so 3.5e38 is rejected rather than stored as
                    // infinity.
                    if (Math.Abs(converted2) > float.MaxValue)
                    {
                        reason = $"value {converted2:R} is outside Float wire range";
                        return false;
                    }

                    value.Real = (float)converted2;
                    return true;

                case PlcSimPrimitiveType.Double:
                    value.Real = converted2;
                    return true;

                default:
                {
                    // Rounding happens before the range check: for UInt8, 255.4 rounds to 255 and
                    // passes, 255.5 rounds to 256 and is rejected; 2.5 gives 3 and -2.5 gives -3.
                    double rounded = Math.Round(converted2, MidpointRounding.AwayFromZero);
                    var (min, max) = IntegerRange(type);
                    if (rounded < min || rounded > max)
                    {
                        reason = $"value {converted2:R} is outside {DataTypeName(type)} range [{min},{max}]";
                        return false;
                    }

                    // For the six sized integer types, rounded is integral and within [min, max],
                    // so the cast keeps its value.
                    value.Integer = (long)rounded;
                    return true;
                }
            }
        }

        /// <summary>
        /// Inclusive <c>(min, max)</c> wire range for each integer <see cref="PlcSimPrimitiveType"/>;
        /// any other type gets the full <c>long</c> range.
        /// </summary>
        public static (long min, long max) IntegerRange(PlcSimPrimitiveType type)
        {
            // Bounds are inclusive; the default arm covers Int64, UInt64 and every non-integer
            // type.
            return type switch
            {
                PlcSimPrimitiveType.Int8 => (sbyte.MinValue, sbyte.MaxValue),
                PlcSimPrimitiveType.Int16 => (short.MinValue, short.MaxValue),
                PlcSimPrimitiveType.Int32 => (int.MinValue, int.MaxValue),
                PlcSimPrimitiveType.UInt8 => (byte.MinValue, byte.MaxValue),
                PlcSimPrimitiveType.UInt16 => (ushort.MinValue, ushort.MaxValue),
                PlcSimPrimitiveType.UInt32 => (uint.MinValue, uint.MaxValue),
                _ => (long.MinValue, long.MaxValue)
            };
        }

        /// <summary>
        /// <see cref="IConvertible.ToDouble(IFormatProvider)"/> with
        /// <see cref="CultureInfo.InvariantCulture"/>; any exception becomes
        /// <see cref="double.NaN"/>, which the callers turn into a rejection reason.
        /// </summary>
        private static double SafeToDouble(IConvertible convertible)
        {
            // The catch covers FormatException, InvalidCastException and OverflowException alike,
            // e.g. a non-numeric string or a DateTime.
            try
            {
                return convertible.ToDouble(CultureInfo.InvariantCulture);
            }
            catch
            {
                return double.NaN;
            }
        }

        /// <summary>
        /// See the <see cref="TryTranslateDataBlockFilter(string, IReadOnlyList{string},out string,out string)"/>
        /// overload below; this is a convenience overload for the configured-filter-only case
        /// (no source-derived DB names).
        /// </summary>
        public static bool TryTranslateDataBlockFilter(string filter, out string translated, out string reason)
        {
            return TryTranslateDataBlockFilter(filter, Array.Empty<string>(), out translated, out reason);
        }

        /// <summary>
        /// Translates a configured per-DB browse list plus the <paramref name="derived"/> DB names
        /// into a name filter. Configured entries are comma-separated DB names, optionally
        /// double-quoted; configured names come first, then derived ones, deduplicated and with
        /// empty names or names containing <c>"</c> dropped. Each name is wrapped in double quotes
        /// and the names are joined with <c> OR </c>. <c>translated</c> stays <c>null</c> when no
        /// name remains. Returns <c>false</c> with a <paramref name="reason"/> when the configured
        /// part cannot be parsed; the derived names are translated regardless.
        /// </summary>
        public static bool TryTranslateDataBlockFilter(string configured, IReadOnlyList<string> derived, out string translated, out string reason)
        {
            translated = null;
            reason = "";

            // Dedup across configured + derived, preserving configured-then-derived order — a
            // derived-vs-configured overlap or a duplicate configured entry would otherwise send
            // a filter listing the same DB twice. Ordinal (not OrdinalIgnoreCase): "db1" and "DB1"
            // are kept as two distinct names.
            var parts = new List<string>();
            var seen = new HashSet<string>(StringComparer.Ordinal);

            // On a parse failure configuredNames stays empty, so the loop still emits the derived
            // names and the call returns false with a filter built from them alone.
            bool configuredOk = TryParseConfiguredNames(configured, out IReadOnlyList<string> configuredNames, out reason);
            foreach (string name in configuredNames.Concat(derived))
            {
                // Empty names and names containing a double quote are dropped because each name is
                // wrapped in quotes below; a null entry in derived would throw here.
                if (name.Length > 0 && !name.Contains('"') && seen.Add(name))
                {
                    parts.Add(name);
                }
            }

            if (parts.Count > 0)
            {
                // Example: configured "DB1", DB2 plus derived DB2 and Motor yields "DB1" OR "DB2"
                // OR "Motor".
                translated = string.Join(" OR ", parts.Select(name => "\"" + name + "\""));
            }

            // The result reflects only the configured part; derived names never cause a failure.
            return configuredOk;
        }

        /// <summary>
        /// Splits the configured filter into names: comma-separated, each optionally
        /// <c>"double-quoted"</c> (quotes stripped); whitespace around a name is trimmed. An empty
        /// or whitespace filter yields no names and succeeds. A filter with no usable entry, or
        /// with an entry still containing a <c>"</c> character after quote-stripping (e.g.
        /// <c>a""b</c>), is rejected with <paramref name="reason"/> populated.
        /// </summary>
        private static bool TryParseConfiguredNames(string filter, out IReadOnlyList<string> names, out string reason)
        {
            names = Array.Empty<string>();
            reason = "";

            if (string.IsNullOrWhiteSpace(filter))
            {
                // Nothing configured: only source-derived DB names are browsed.
                return true;
            }

            var parts = new List<string>();
            foreach (string entry in filter.Split(','))
            {
                // Trims whitespace, then every leading and trailing quote, then whitespace inside
                // them: ' " DB 1 " ' becomes DB 1 and ""DB1"" becomes DB1. Empty entries, such as
                // from ",,", are skipped.
                string name = entry.Trim().Trim('"').Trim();
                if (name.Length > 0)
                {
                    parts.Add(name);
                }
            }

            // Unlike a whitespace-only filter, ",," or a lone pair of quotes has text but no
            // usable entry and is rejected.
            if (parts.Count == 0)
            {
                reason = $"unparseable DB filter {filter}";
                return false;
            }

            // One bad entry rejects the whole configured filter, not just that entry.
            if (parts.Any(name => name.Contains('"')))
            {
                reason = $"unparseable DB filter {filter} (entries can't contain '\"' characters, even quoted)";
                return false;
            }

            names = parts;
            return true;
        }

        /// <summary>
        /// Selects the tag list scope: <see cref="PlcSimTagListScope.ProcessImageMarkersAndDataBlocks"/>
        /// when a data block filter is present, otherwise
        /// <see cref="PlcSimTagListScope.ProcessImageAndMarkers"/>.
        /// </summary>
        public static PlcSimTagListScope SelectTagListScope(string dataBlockFilter)
        {
            // Only null or empty counts as no filter; a whitespace-only string still selects the
            // data-block scope.
            return string.IsNullOrEmpty(dataBlockFilter)
                ? PlcSimTagListScope.ProcessImageAndMarkers
                : PlcSimTagListScope.ProcessImageMarkersAndDataBlocks;
        }

        /// <summary>
        /// Derives the data-block name from a source signal name of the form
        /// <c>DATA_BLOCK(&lt;dbName&gt;).Variable</c> — e.g. <c>DATA_BLOCK(MyDB).Variable</c> &rarr;
        /// <c>"MyDB"</c>. The returned name keeps the case the signal name spells it with.
        /// Returns <c>false</c> for a null/empty name, a name that doesn't match, or an empty
        /// DB-name portion (e.g. <c>DATA_BLOCK().Variable</c>).
        /// </summary>
        public static bool TryDeriveDataBlockName(string tagName, out string dataBlock)
        {
            dataBlock = "";

            if (string.IsNullOrEmpty(tagName))
            {
                return false;
            }

            // The pattern is not anchored and is case-sensitive: X.DATA_BLOCK(MyDB).v matches,
            // data_block(MyDB).v does not.
            Match match = QuotedDbPrefix.Match(tagName);
            if (!match.Success)
            {
                return false;
            }

            dataBlock = match.Groups["name"].Value;
            // DATA_BLOCK() and DATA_BLOCK("") do match but give an empty name, so this returns
            // false.
            return dataBlock.Length > 0;
        }

        /// <summary>
        /// <see cref="TryDeriveDataBlockName"/> over a sequence of signal names, returning the
        /// deduplicated (ordinal) set of matched DB names in first-occurrence order; non-matching
        /// names are skipped silently.
        /// </summary>
        public static IReadOnlyList<string> DeriveDataBlockNames(IEnumerable<string> tagNames)
        {
            var names = new List<string>();
            var seen = new HashSet<string>(StringComparer.Ordinal);
            foreach (string tagName in tagNames)
            {
                // Ordinal dedup keeps MyDB and mydb as separate names; null or non-matching
                // entries are skipped by TryDeriveDataBlockName.
                if (TryDeriveDataBlockName(tagName, out string dataBlock) && seen.Add(dataBlock))
                {
                    names.Add(dataBlock);
                }
            }

            return names;
        }

        /// <summary>
        /// The import-filter gate: an empty <paramref name="patterns"/> list passes everything
        /// through; otherwise passes only names matched by <see cref="MatchesAny"/>.
        /// </summary>
        public static bool MatchesImportFilter(string name, IReadOnlyList<string> patterns)
        {
            // patterns must be non-null. An empty list passes everything here, the opposite of
            // MatchesAny, which matches nothing on an empty list.
            return patterns.Count == 0 || MatchesAny(name, patterns);
        }

        /// <summary>
        /// True if <paramref name="name"/> matches any regex in <paramref name="patterns"/>
        /// (<c>Regex.IsMatch</c> semantics — substring match unless the pattern is anchored).
        /// A pattern that fails to parse is skipped (not treated as a match, not thrown); an empty
        /// <paramref name="patterns"/> list matches nothing.
        /// </summary>
        public static bool MatchesAny(string name, IReadOnlyList<string> patterns)
        {
            foreach (string pattern in patterns)
            {
                try
                {
                    // No RegexOptions, so matching is case-sensitive. A null name or pattern
                    // throws ArgumentNullException, which derives from ArgumentException and so
                    // counts as no match.
                    if (Regex.IsMatch(name, pattern))
                    {
                        return true;
                    }
                }
                catch (ArgumentException)
                {
                    // An invalid pattern is simply skipped (no-match), never thrown here.
                }
            }

            return false;
        }

        /// <summary>
        /// Static and compiled so it is built once and shared by all calls. Each quote is optional
        /// on its own, and the name stops at the first ')' or '"': DATA_BLOCK("MyDB").Var gives
        /// MyDB.
        /// </summary>
        private static readonly Regex QuotedDbPrefix = new(@"DATA_BLOCK\(""?(?<name>[^)""]*)""?\)", RegexOptions.Compiled | RegexOptions.CultureInvariant);
    }
}

/*
 * Converts values between the PVI wire representation and .NET objects in both directions,
 * returning false with a reason instead of throwing. TryToStore turns a received PviValue into a
 * bool, float, string or int, picking the family from keywords in the tag's wire type name.
 * TryToPlc turns a .NET value into a PviValue of the target tag's declared PVI type and checks its
 * range. Both directions share the private numeric helpers TryWhole, TryDouble and IntegerRange.
 * OutOfRange and Mismatch fill in the issue kind and reason for TryToStore failures.
 */
using System;
using System.Globalization;

namespace dalnebex.Connect.Protocols.Pvi;

/// <summary>
/// Coercion between the <c>PviValue</c> wire shape and a .NET object, in both directions.
/// The value must match the tag's declared type family.
/// </summary>
internal static class PviTypeMapping
{
    /// <summary>
    /// Coerces a received typed value to the .NET object matching <paramref name="wireType"/>.
    /// Returns false (with <paramref name="issueKind"/>/<paramref name="reason"/>) for an unavailable
    /// value, a type that does not convert, or an out-of-range integer.
    /// </summary>
    public static bool TryToStore(PviValue value, string wireType, out object stored, out string issueKind,
        out string reason)
    {
        // Outputs start null, so a success leaves issueKind and reason null and a failure leaves
        // stored null.
        stored = null;
        issueKind = null;
        reason = null;

        // No raw value: nothing can be mapped.
        if (value.Raw == null)
        {
            // A Structure gets its own message; any other type without a raw value is named by its
            // PVI type in the reason.
            issueKind = TwinCatParser.IssueKindTypeMismatch;
            reason = value.Type == PviDataType.Structure
                ? "struct variable — not mappable"
                : $"'{value.Type}' value is not representable here";
            return false;
        }

        // The keyword checks run in the order bool, float, string, and the first case-insensitive
        // substring match wins. A wire type containing none of them falls through to the integer
        // family below.
        if (wireType.Contains("bool", StringComparison.OrdinalIgnoreCase))
        {
            switch (value.Raw)
            {
                case bool b: stored = b; return true;
                // Numbers map to true when non-zero, so long 5 gives true and double 0.0 gives
                // false. A string must satisfy bool.TryParse, which accepts "true" or "false" in
                // any letter case.
                case long bl: stored = bl != 0; return true;
                case ulong bul: stored = bul != 0; return true;
                case double bd: stored = bd != 0; return true;
                case string bs when bool.TryParse(bs, out var parsed): stored = parsed; return true;
            }
            return Mismatch(value, "bool", out issueKind, out reason);
        }

        if (wireType.Contains("float", StringComparison.OrdinalIgnoreCase))
        {
            switch (value.Raw)
            {
                // Narrowing a double to float keeps only about seven significant digits.
                case double fd: stored = (float)fd; return true;
                case long fl: stored = (float)fl; return true;
                case ulong ful: stored = (float)ful; return true;
                case bool fb: stored = fb ? 1f : 0f; return true;
                // Time spans become their total milliseconds, so 1.5 s gives 1500f.
                case TimeSpan fts: stored = (float)fts.TotalMilliseconds; return true;
                // Parsing uses the invariant culture, so "1.5" reads the same under any machine
                // locale, while "1,5" fails and is reported as a mismatch.
                case string fs when float.TryParse(fs, NumberStyles.Float, CultureInfo.InvariantCulture, out var f):
                    stored = f; return true;
            }
            return Mismatch(value, "float", out issueKind, out reason);
        }

        // Every raw value has a text form, so the string branch never returns false.
        if (wireType.Contains("string", StringComparison.OrdinalIgnoreCase))
        {
            string text;
            switch (value.Raw)
            {
                case string ss: text = ss; break;
                case bool sb: text = sb ? "true" : "false"; break;
                case DateTime dt: text = FormatDateTime(value.Type, dt); break;
                // TimeOfDay and TOD spans render as clock text. Any other span renders as whole
                // milliseconds with the fraction truncated, so 90.7 ms gives "90".
                case TimeSpan sts:
                    text = value.Type is PviDataType.TimeOfDay or PviDataType.TOD
                        ? sts.ToString(@"hh\:mm\:ss", CultureInfo.InvariantCulture)
                        : ((long)sts.TotalMilliseconds).ToString(CultureInfo.InvariantCulture);
                    break;
                // Remaining numeric types are formatted with the invariant culture, so a double
                // 1.5 always gives "1.5".
                case IFormattable fm: text = fm.ToString(null, CultureInfo.InvariantCulture); break;
                default: text = value.Raw.ToString() ?? ""; break;
            }
            stored = text;
            return true;
        }

        // Integer family (byte/short/ushort/int/word).
        long? whole = null;
        // Only the long case sets whole for the shared range check below. The other cases either
        // return directly or break out to reach Mismatch.
        switch (value.Raw)
        {
            case long l: whole = l; break;
            // A ulong above int.MaxValue is out of range, so 3000000000 is rejected while 42 gives
            // 42.
            case ulong ul: if (ul > (ulong)int.MaxValue) return OutOfRange(value, ul.ToString(CultureInfo.InvariantCulture), out issueKind, out reason); stored = (int)ul; return true;
            case bool bb: stored = bb ? 1 : 0; return true;
            case TimeSpan ts: // coerce via whole milliseconds
                // Math.Round defaults to rounding halves to even, so 2.5 ms gives 2 and 3.5 ms
                // gives 4.
                var ms = Math.Round(ts.TotalMilliseconds);
                if (ms < int.MinValue || ms > int.MaxValue) return OutOfRange(value, ms.ToString(CultureInfo.InvariantCulture), out issueKind, out reason);
                stored = (int)ms; return true;
            // NaN and infinities are rejected before the cast. In-range values truncate toward
            // zero, so 3.9 gives 3 and -3.9 gives -3.
            case double d: if (double.IsNaN(d) || double.IsInfinity(d) || d < int.MinValue || d > int.MaxValue) return OutOfRange(value, d.ToString(CultureInfo.InvariantCulture), out issueKind, out reason); stored = (int)d; return true;
            // A string that does not parse as an int breaks out of the switch and ends in
            // Mismatch.
            case string s: if (int.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out var i)) { stored = i; return true; } break;
        }
        if (whole.HasValue)
        {
            // The long is narrowed to the int range, so 5000000000 is reported as out of range.
            if (whole.Value < int.MinValue || whole.Value > int.MaxValue)
                return OutOfRange(value, whole.Value.ToString(CultureInfo.InvariantCulture), out issueKind, out reason);
            stored = (int)whole.Value;
            return true;
        }
        return Mismatch(value, "integer", out issueKind, out reason);
    }

    /// <summary>
    /// Coerces a .NET value (e.g. a <c>plc.WriteValue</c>) to the explicit PVI type of the target tag.
    /// Lenient: an integer into a float target is allowed (1 → 1.0). Returns false with a reason on a
    /// non-numeric source or an out-of-range integer.
    /// </summary>
    public static bool TryToPlc(object value, PviDataType target, out PviValue result, out string reason)
    {
        result = default;
        reason = null;

        switch (target)
        {
            // With no known target type, the type is inferred from the .NET value. Float is
            // widened to Double, int and long are tagged Int32, and any other value is sent as its
            // invariant text.
            case PviDataType.Unknown:
                result = value switch
                {
                    bool ub => PviValue.FromBool(ub),
                    int ui => PviValue.FromInt(ui, PviDataType.Int32),
                    long ul => PviValue.FromInt(ul, PviDataType.Int32),
                    float uf => PviValue.FromDouble(uf, PviDataType.Double),
                    double ud => PviValue.FromDouble(ud, PviDataType.Double),
                    string us => PviValue.FromString(us),
                    _ => PviValue.FromString(Convert.ToString(value, CultureInfo.InvariantCulture) ?? ""),
                };
                return true;

            case PviDataType.Boolean:
                if (value is bool b) { result = PviValue.FromBool(b); return true; }
                // Besides a bool, only an int 0 or 1 is accepted, so a long 1 or an int 2 fails
                // with a reason.
                if (value is int n01 && (n01 == 0 || n01 == 1)) { result = PviValue.FromBool(n01 == 1); return true; }
                reason = Describe(value) + " does not convert to a boolean";
                return false;

            case PviDataType.Single:
            case PviDataType.Double:
                if (TryDouble(value, out var d))
                {
                    // A Single target rejects magnitudes above float.MaxValue, such as 1e39, while
                    // a Double target takes any parsed double.
                    if (target == PviDataType.Single && Math.Abs(d) > float.MaxValue)
                    {
                        reason = Describe(value) + " is outside the range of a 32-bit float";
                        return false;
                    }
                    result = PviValue.FromDouble(d, target);
                    return true;
                }
                reason = Describe(value) + " does not convert to a float";
                return false;

            case PviDataType.String:
            case PviDataType.WString:
                // Strings pass through unchanged, bools become lowercase "true" or "false", and
                // formattable values use the invariant culture. This case always succeeds.
                var text = value as string ?? (value is bool bb ? (bb ? "true" : "false")
                    : value is IFormattable f ? f.ToString(null, CultureInfo.InvariantCulture)
                    : value.ToString() ?? "");
                result = new PviValue(target, text);
                return true;

            case PviDataType.TimeSpan:
                // The value must be a whole number of milliseconds via TryWhole, so 250 gives 250
                // ms and 2.5 fails.
                if (TryWhole(value, out var tms)) { result = PviValue.FromTimeSpan(TimeSpan.FromMilliseconds(tms)); return true; }
                reason = Describe(value) + " does not convert to a time span";
                return false;

            case PviDataType.DateTime:
            case PviDataType.TimeOfDay:
            case PviDataType.Date:
            case PviDataType.TOD:
            case PviDataType.DT:
                // All date and time targets, like structures below, always return false with a
                // reason.
                reason = $"{target}: date/time types are not writable in v1 (no established text convention)";
                return false;

            case PviDataType.Structure:
                reason = "struct variables are not writable in v1";
                return false;

            case PviDataType.SByte:
            case PviDataType.Int16:
            case PviDataType.Int32:
            case PviDataType.Int64:
            case PviDataType.Byte:
            case PviDataType.UInt16:
            case PviDataType.UInt32:
            case PviDataType.UInt64:
            case PviDataType.UInt8:
            case PviDataType.WORD:
            case PviDataType.DWORD:
            case PviDataType.LWORD:
            // The default case shares this branch. IntegerRange returns (0, 0) for any type it
            // does not list, which the next check turns into an unsupported-type reason.
            default:
                var (lo, hi, isUnsigned) = IntegerRange(target);
                if (hi == 0 && lo == 0) { reason = "unsupported integer type " + target; return false; }
                if (!TryWhole(value, out var v)) { reason = Describe(value) + " does not convert to " + target; return false; }
                // Negative values are rejected for unsigned targets, and the upper bound is
                // checked against hi, so 256 into a Byte fails with "(255)". Because TryWhole
                // yields a long, input above long.MaxValue never reaches this check.
                if (isUnsigned)
                {
                    if (v < 0 || (decimal)v > hi) { reason = Describe(value) + " is out of range for " + target + $" ({hi.ToString(CultureInfo.InvariantCulture)})"; return false; }
                    result = PviValue.FromUInt((ulong)v, target); return true;
                }
                // Comparing as decimal holds every bound exactly, from long.MinValue to
                // ulong.MaxValue. For example, 40000 into Int16 fails with "(-32768..32767)".
                if ((decimal)v < lo || (decimal)v > hi)
                { reason = Describe(value) + " is out of range for " + target + $" ({lo.ToString(CultureInfo.InvariantCulture)}..{hi.ToString(CultureInfo.InvariantCulture)})"; return false; }
                result = PviValue.FromInt(v, target);
                return true;
        }
    }

    /// <summary>
    /// (0, 0, false) is the sentinel for types that are not integers, and TryToPlc tests for it.
    /// </summary>
    private static (decimal min, decimal max, bool unsigned) IntegerRange(PviDataType t) => t switch
    {
        PviDataType.SByte => (sbyte.MinValue, sbyte.MaxValue, false),
        PviDataType.Int16 => (short.MinValue, short.MaxValue, false),
        PviDataType.Int32 => (int.MinValue, int.MaxValue, false),
        PviDataType.Int64 => (long.MinValue, long.MaxValue, false),
        PviDataType.Byte or PviDataType.UInt8 => (0, byte.MaxValue, true),
        PviDataType.UInt16 or PviDataType.WORD => (0, ushort.MaxValue, true),
        PviDataType.UInt32 or PviDataType.DWORD => (0, uint.MaxValue, true),
        PviDataType.UInt64 or PviDataType.LWORD => (0, ulong.MaxValue, true),
        _ => (0m, 0m, false),
    };

    /// <summary>
    /// Accepts only whole values, so a non-zero fraction never silently truncates.
    /// </summary>
    private static bool TryWhole(object value, out long whole)
    {
        whole = 0;
        switch (value)
        {
            case int n: whole = n; return true;
            case long l: whole = l; return true;
            case bool b: whole = b ? 1 : 0; return true;
            // Floats and doubles count only when whole and within the long range: 2.0 gives 2,
            // while 2.5 and NaN are rejected, and infinities fail the range test.
            case float f when !float.IsNaN(f) && f == Math.Floor(f) && f >= long.MinValue && f <= long.MaxValue: whole = (long)f; return true;
            case double d when !double.IsNaN(d) && d == Math.Floor(d) && d >= long.MinValue && d <= long.MaxValue: whole = (long)d; return true;
            // Strings parse as integers only, so "2.0" fails even though the double 2.0 succeeds.
            case string s: return long.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out whole);
        }
        return false;
    }

    private static bool TryDouble(object value, out double d)
    {
        switch (value)
        {
            case float f: d = f; return true;
            case double x: d = x; return true;
            case int i: d = i; return true;
            case long l: d = l; return true;
            case bool b: d = b ? 1 : 0; return true;
            // Strings parse with the Float style and the invariant culture, so "1e3" gives 1000.
            case string s: return double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out d);
        }
        d = 0;
        return false;
    }

    /// <summary>
    /// PVI date/time textual form:
    /// DT → "YYYY-MM-DD-hh:mm:ss", TIME_OF_DAY/TOD → "hh:mm:ss", date → "YYYY-MM-DD".
    /// </summary>
    private static string FormatDateTime(PviDataType type, DateTime dt) => type switch
    {
        PviDataType.Date => dt.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
        PviDataType.TimeOfDay or PviDataType.TOD => dt.ToString("HH:mm:ss", CultureInfo.InvariantCulture),
        _ => dt.ToString("yyyy-MM-dd-HH:mm:ss", CultureInfo.InvariantCulture),
    };

    /// <summary>Quoted rendering of an arbitrary value for a reason string.</summary>
    private static string Describe(object value) => "'" + Convert.ToString(value, CultureInfo.InvariantCulture) + "'";

    private static bool OutOfRange(PviValue value, string text, out string kind, out string reason)
    {
        // Range failures report IssueKindAsTypeMismatch, whereas Mismatch reports
        // IssueKindTypeMismatch.
        kind = TwinCatParser.IssueKindAsTypeMismatch;
        reason = $"{value.Type} value {text} is out of range for the target type";
        return false;
    }

    private static bool Mismatch(PviValue value, string signalKind, out string kind, out string reason)
    {
        kind = TwinCatParser.IssueKindTypeMismatch;
        // The reason names the PVI type and the target family, for example "does not convert to a
        // bool".
        reason = $"PVI type '{value.Type}' does not convert to a {signalKind}";
        return false;
    }
}

using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using dalnebex.Conversion;
using dalnebex.Connect.Config;

namespace dalnebex.Connect.Core;

/// <summary>
/// Conversion engine operations on the edited <see cref="SignalMapping"/> config
/// shape, kept out of the config library so it stays dependency-free.
/// </summary>
public static class SignalMappingConversion
{
    /// <summary>
    /// Value kind named by a wire type string (the same mapping
    /// <see cref="SignalCoercion.KindOf"/> uses), or <see langword="null"/> when
    /// the wire type is empty or unrecognized - callers then skip the
    /// compatibility check.
    /// </summary>
    public static ValueKind? KindOf(string wireType)
    {
        return SignalCoercion.KindOf(wireType) switch
        {
            SignalCoercion.Kind.Bool => ValueKind.Bool,
            SignalCoercion.Kind.Int => ValueKind.Int,
            SignalCoercion.Kind.Float => ValueKind.Real,
            _ => null
        };
    }

    /// <summary>
    /// Any kind other than Int or Bool lands on the float slot, so Real is checked as a float
    /// source.
    /// </summary>
    private static ConnectorSlot SourceSlot(ValueKind k) => k switch
    {
        ValueKind.Int => ConnectorSlot.SourceInt,
        ValueKind.Bool => ConnectorSlot.SourceBool,
        _ => ConnectorSlot.SourceFloat
    };

    /// <summary>
    /// Same fallback as the source side: anything that isn't Int or Bool uses the float target
    /// slot.
    /// </summary>
    private static ConnectorSlot TargetSlot(ValueKind k) => k switch
    {
        ValueKind.Int => ConnectorSlot.TargetInt,
        ValueKind.Bool => ConnectorSlot.TargetBool,
        _ => ConnectorSlot.TargetFloat
    };

    /// <summary>True when the mode's slot-set admits the source->destination kind pair.</summary>
    public static bool Accepts(SignalConnectorMode mode, ValueKind source, ValueKind target)
        => SignalConversion.ModeAcceptsPair(mode, SourceSlot(source), TargetSlot(target));

    private static string Name(ValueKind k) => k switch
    {
        ValueKind.Int => UIText.SigKindInt,
        ValueKind.Bool => UIText.SigKindBool,
        _ => UIText.SigKindReal
    };

    private static string Accepted(SignalConnectorMode mode)
    {
        List<string> pairs = [];
        // This order fixes the order of the listed pairs, source-major: Bool->Bool, Bool->Int,
        // Bool->Real, Int->Bool, and so on.
        ValueKind[] kinds = [ValueKind.Bool, ValueKind.Int, ValueKind.Real];
        foreach (ValueKind s in kinds)
        {
            foreach (ValueKind t in kinds)
            {
                if (Accepts(mode, s, t)) pairs.Add(Name(s) + UIText.SigArrow + Name(t));
            }
        }
        // Yields an empty string when the mode accepts no pair at all.
        return string.Join(UIText.SigSeparator, pairs);
    }

    /// <summary>
    /// Conversion-panel errors for one mapping row given its endpoints' wire
    /// types: unknown mode, bit range outside a declared width, or a
    /// source->destination kind pair the mode's slot-set rejects (e.g. a bit
    /// new-value mode fed by a non-Bool signal). Each represents a mapping
    /// that would fail at bind with ONCONVERSION/ONLOAD only - the wizard
    /// surfaces them at save instead. Empty when nothing is wrong or a wire
    /// type is missing.
    /// </summary>
    public static IEnumerable<string> ModeErrors(SignalMapping m, string sourceWireType, string destWireType)
    {
        // A row with no mode yields no errors at all.
        if (m.Mode is not { } mode) yield break;
        ConversionOptions opts = m.ToConversionOptions();
        string prefix = UIText.SigMapRow1 + m.SourceSignal + UIText.SigMapRow2 + m.DestSignal
            + UIText.SigMapRow3 + mode + UIText.SigMapRow4;
        // The bit range check needs no wire types, so it runs before the null check below and is
        // reported even when an endpoint type is missing. The highest valid index is WidthBits -
        // 1; a width of 16 bits names 15.
        if ((mode == SignalConnectorMode.BitFromWord || mode == SignalConnectorMode.BitToWord)
            && !SignalConversion.BitFitsWidth(opts.Bit, opts.Width))
        {
            yield return prefix + UIText.SigMapRow5 + opts.Bit + UIText.SigMapRow6 + opts.Width
                + UIText.SigMapRow7 + (SignalConversion.WidthBits(opts.Width) - 1) + UIText.SigMapRow8;
        }
        // Only null stops here. An empty wire type reaches KindOf, gets null and produces the
        // unrecognized-type error.
        if (sourceWireType == null || destWireType == null) yield break;
        ValueKind? s = KindOf(sourceWireType);
        ValueKind? t = KindOf(destWireType);
        if (s == null || t == null)
        {
            yield return prefix + UIText.SigMapRow9;
        }
        else if (!Accepts(mode, s.Value, t.Value))
        {
            yield return prefix + UIText.SigStrictProduces + Name(s.Value) + UIText.SigArrow + Name(t.Value)
                + UIText.SigStrictBut + mode + UIText.SigStrictAccepts + Accepted(mode) + UIText.SigMapRow8;
        }
    }

    /// <summary>
    /// Blocker errors for bit-to-word destinations the runtime fails closed on
    /// (ADR 0006): a destination fed by any bit-mode row must be fed by
    /// bit-mode rows ONLY (bits of one word), each bit index may be used by one
    /// row, and each source signal may feed at most one bit. Empty when the
    /// rows are coherent or feed no bit word.
    /// </summary>
    public static IEnumerable<string> BitWordErrors(IEnumerable<SignalMapping> mappings)
    {
        // Destinations are grouped ordinally, so names that differ only in case are separate
        // words.
        Dictionary<string, List<SignalMapping>> byDest = new(StringComparer.Ordinal);
        foreach (SignalMapping m in mappings)
        {
            // Disabled rows and rows with a blank endpoint take no part in the word checks.
            if (!m.Enabled || string.IsNullOrWhiteSpace(m.SourceSignal) || string.IsNullOrWhiteSpace(m.DestSignal)) continue;
            if (!byDest.TryGetValue(m.DestSignal, out List<SignalMapping> list)) byDest[m.DestSignal] = list = [];
            list.Add(m);
        }
        foreach ((string dest, List<SignalMapping> list) in byDest)
        {
            // Only destinations fed by at least one bit-to-word row are checked. After that, every
            // non-bit row on the same destination gets its own error.
            if (!list.Any(static m => m.Mode == SignalConnectorMode.BitToWord)) continue;
            foreach (SignalMapping m in list.Where(static m => m.Mode != SignalConnectorMode.BitToWord))
                yield return UIText.SigMixed1 + dest + UIText.SigMixed2 + m.SourceSignal + UIText.SigMapRow3
                    + (m.Mode?.ToString() ?? UIText.SigModeNone) + UIText.SigMixed3;
            List<SignalMapping> bits = list.Where(static m => m.Mode == SignalConnectorMode.BitToWord).ToList();
            // The bit index comes from the row's conversion options, the same values the runtime
            // uses.
            foreach (IGrouping<int, SignalMapping> dup in bits.GroupBy(static m => m.ToConversionOptions().Bit).Where(static g => g.Count() > 1))
                yield return UIText.SigDupBit1 + dup.Key + UIText.SigDupBit2 + dest + UIText.SigDupBit3
                    + string.Join(UIText.SigSeparator, dup.Select(static m => UIText.SigQuote + m.SourceSignal + UIText.SigQuote)) + UIText.SigDupBit4;
            // Catches one source signal driving several bits of the same word.
            foreach (IGrouping<string, SignalMapping> dupSrc in bits.GroupBy(static m => m.SourceSignal, StringComparer.Ordinal).Where(static g => g.Count() > 1))
                yield return UIText.SigMixed1 + dupSrc.Key + UIText.SigDupSrc1 + dupSrc.Count() + UIText.SigDupSrc2 + dest + UIText.SigDupSrc3;
        }
    }

    /// <summary>True when every enabled mapping feeding <paramref name="dest"/> is bit-to-word.</summary>
    public static bool IsBitWord(IEnumerable<SignalMapping> mappings, string dest)
        => mappings.Where(m => m.Enabled && string.Equals(m.DestSignal, dest, StringComparison.Ordinal))
                   .All(static m => m.Mode == SignalConnectorMode.BitToWord);

    /// <summary>
    /// Reads a live IO value as a <see cref="SignalValue"/> of <paramref name="kind"/>
    /// - the mapping source kind (ADR 0005): bool as-is, int via the coercion
    /// rules, real as a double (no width folding at the read seam). False
    /// when <paramref name="raw"/> is null or cannot be converted.
    /// </summary>
    public static bool TryRead(object raw, ValueKind kind, out SignalValue value)
    {
        value = default;
        if (raw == null) return false;
        try
        {
            switch (kind)
            {
                case ValueKind.Bool:
                    // Non-bool values go through Convert, so strings such as "True" or numbers
                    // (non-zero is true) are accepted.
                    value = SignalValue.FromBool(raw is bool b ? b : Convert.ToBoolean(raw, CultureInfo.InvariantCulture));
                    return true;
                case ValueKind.Int:
                    value = SignalValue.FromInt((int)SignalValues.Coerce(raw, UIText.SigCtxFmt));
                    return true;
                default:
                    // A float is widened directly. Other numeric types and strings are parsed with
                    // the invariant culture.
                    value = SignalValue.FromReal(raw is float f ? f : Convert.ToDouble(raw, CultureInfo.InvariantCulture));
                    return true;
            }
        }
        catch (Exception e) when (e is FormatException or InvalidCastException or OverflowException)
        {
            return false;
        }
    }

    /// <summary>Boxes a <see cref="SignalValue"/> to the live object convention (bool/int/float).</summary>
    public static object Box(in SignalValue value) => value.Kind switch
    {
        ValueKind.Bool => value.Bool,
        ValueKind.Int => value.Int,
        _ => (float)value.Real
    };
}

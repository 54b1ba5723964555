using System;
using System.Globalization;
using System.Linq;
using System.Text;
using dalnebex.Connect.Core;

namespace dalnebex.Connect.Protocols.Fmi
{
    /// <summary>
    /// Pure per-variable rules for the start-override feature, kept free of any FMU dependency the
    /// same way <see cref="FmiVariableMap"/> is.
    /// </summary>
    public static class FmiStartOverrideRules
    {
        /// <summary>
        /// Effective start override is permitted only for causality <c>parameter</c> or
        /// <c>output</c>, and never for variability <c>constant</c> regardless of causality.
        /// </summary>
        public static bool IsAllowed(FmuVariable variable, out string reason)
        {
            reason = null;
            // Constant is checked before causality, so a constant parameter or output is still
            // refused.
            if (variable.Variability == FmuVariability.Constant)
            {
                reason = "variability is 'constant': a constant must already have its start value — the FMI standard forbids setting it afterwards";
                return false;
            }
            switch (variable.Causality)
            {
                case FmuCausality.Parameter:
                case FmuCausality.Output:
                    return true;
                default:
                    reason = variable.Causality == FmuCausality.Input ? "causality is 'input': an input's value always comes from the calling system" : "causality '" + variable.Causality + "': only parameter, structuralParameter or output variables can be overridden";
                    return false;
            }
        }

        /// <summary>
        /// True when the override can be written to the loaded FMU instance at once instead of
        /// waiting for the next structural restart: any parameter, or an output with discrete
        /// variability.
        /// </summary>
        public static bool IsLiveWritable(FmuVariable variable) =>
            variable.Causality == FmuCausality.Parameter
            || (variable.Causality == FmuCausality.Output && variable.Variability == FmuVariability.Discrete);

        /// <summary>True when the override only takes effect after a structural restart.</summary>
        public static bool RequiresRestart(FmuVariable variable) => IsAllowed(variable, out _) && !IsLiveWritable(variable);

        /// <summary>
        /// Normalizes operator-supplied start text into the canonical per-type representation that is
        /// both persisted and staged for the next restart. An enumeration must carry one of the model
        /// description's declared item values when items are declared.
        /// </summary>
        public static bool TryNormalize(FmuVariable variable, string raw, out string canonical, out string reason)
        {
            canonical = string.Empty;
            reason = null;
            // Only null is rejected here. An empty string still goes to the per-type checks, and a
            // String variable accepts it.
            if (raw == null)
            {
                reason = "value is required (use the reset action to restore the model start value)";
                return false;
            }
            switch (variable.Type)
            {
                case FmuVariableType.Real:
                    // TryParse accepts NaN and infinities, so IsFinite is what keeps them out.
                    if (!double.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out var d) || !double.IsFinite(d))
                    {
                        reason = "'" + raw + "' is not a valid finite number for a Real variable";
                        return false;
                    }
                    // Equal doubles format identically, so "1.50" and "1.5" persist as the same
                    // text.
                    canonical = d.ToString(FmuLiterals.RoundTripNumberFormat, CultureInfo.InvariantCulture);
                    return true;
                case FmuVariableType.Integer:
                case FmuVariableType.Enumeration:
                    // Values outside the int range fail to parse. Surrounding whitespace and a
                    // leading sign are allowed.
                    if (!int.TryParse(raw, NumberStyles.Integer, CultureInfo.InvariantCulture, out var i))
                    {
                        reason = "'" + raw + "' is not a valid integer for a " + variable.Type;
                        return false;
                    }
                    if (variable.Type == FmuVariableType.Enumeration)
                    {
                        var items = variable.EnumItems;
                        // When no items are declared, any integer is accepted.
                        if (items is { Count: > 0 } && items.All(item => item.Value != i))
                        {
                            reason = i + "' is not a declared item of enumeration '" + variable.DeclaredType + "' (declared values: " + string.Join(", ", items.Select(item => item.Value)) + ")";
                            return false;
                        }
                    }
                    // Reformatting removes whitespace and sign noise, so " +7 " is stored as "7".
                    canonical = i.ToString(CultureInfo.InvariantCulture);
                    return true;
                case FmuVariableType.Boolean:
                    // The comparison is exact and ordinal, with no trimming and no case folding.
                    if (raw != FmuLiterals.BoolTrue && raw != FmuLiterals.BoolFalse)
                    {
                        reason = "'" + raw + "' is not a valid Boolean ('" + FmuLiterals.BoolFalse + "' or '" + FmuLiterals.BoolTrue + "')";
                        return false;
                    }
                    canonical = raw;
                    return true;
                case FmuVariableType.String:
                    // Encoding replaces unpaired surrogates with U+FFFD, so a round trip that
                    // changes the text reveals ill-formed UTF-16.
                    if (raw.Contains('\0') || Encoding.UTF8.GetString(Encoding.UTF8.GetBytes(raw)) != raw)
                    {
                        reason = "the value is not valid UTF-8 or contains a null character";
                        return false;
                    }
                    canonical = raw;
                    return true;
                default:
                    reason = "datatype '" + variable.Type + "' is not supported";
                    return false;
            }
        }

        /// <summary>
        /// A canonical value as the .NET value matching that wire's suffix (bool for <c>_BL</c>,
        /// float for <c>_FL</c>, int for <c>_DI</c>, string for <c>_SD</c>), or null when it cannot
        /// be converted.
        /// </summary>
        public static object StoreValue(string wireType, string raw)
        {
            // A missing value converts to null for every wire type.
            if (raw == null) return null;
            // Suffixes are matched ordinally at the end of the wire type. The string suffix is
            // tested first.
            if (wireType.EndsWith(SignalSuffixes.String, StringComparison.Ordinal)) return raw;
            if (wireType.EndsWith(SignalSuffixes.Bool, StringComparison.Ordinal)) return raw == FmuLiterals.BoolTrue ? true : raw == FmuLiterals.BoolFalse ? false : null;
            if (wireType.EndsWith(SignalSuffixes.Float, StringComparison.Ordinal))
                return double.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out var d) && double.IsFinite(d) ? (object)(float)d : null;
            if (wireType.EndsWith(SignalSuffixes.Int32, StringComparison.Ordinal))
                return int.TryParse(raw, NumberStyles.Integer, CultureInfo.InvariantCulture, out var i) ? (object)i : null;
            // An unrecognized suffix yields null rather than a guessed type.
            return null;
        }
    }
}

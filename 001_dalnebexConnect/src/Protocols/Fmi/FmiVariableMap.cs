using System;
using System.Globalization;
using System.Linq;
using dalnebex.Connect.Core;

namespace dalnebex.Connect.Protocols.Fmi
{
    /// <summary>
    /// Pure translation from an FMI model-description variable to a Connect wire type and data type,
    /// plus the typed initial value.
    /// </summary>
    public static class FmiVariableMap
    {
        /// <summary>
        /// Maps one model-description variable. <paramref name="isInput"/> reports the direction
        /// (input or parameter => true, written into the FMU; output or structural parameter => false, read from it).
        /// Returns false with a <paramref name="reason"/> for unsupported types / causality.
        /// </summary>
        public static bool TryMap(FmuVariable variable, out string wireType, out string dataType, out bool isInput, out string reason)
        {
            wireType = string.Empty;
            dataType = string.Empty;
            isInput = false;
            reason = null;

            // Any other causality, including a missing one, rejects the variable.
            switch (variable.Causality)
            {
                case FmuCausality.Input:
                case FmuCausality.Parameter:
                    isInput = true;
                    break;
                case FmuCausality.StructuralParameter:
                case FmuCausality.Output:
                    break;
                default:
                    reason = "causality '" + variable.Causality + "'";
                    return false;
            }

            string suffix;
            // Type must already be a canonical token. Raw model-description names such as FLOAT64
            // land in the default branch.
            switch (variable.Type)
            {
                case FmuVariableType.Real: suffix = SignalSuffixes.Float; dataType = FmuVariableType.Real; break;
                case FmuVariableType.Integer:
                // Enumerations travel as integers, so their data type becomes Integer.
                case FmuVariableType.Enumeration: suffix = SignalSuffixes.Int32; dataType = FmuVariableType.Integer; break;
                case FmuVariableType.Boolean: suffix = SignalSuffixes.Bool; dataType = FmuVariableType.Boolean; break;
                case FmuVariableType.String: suffix = SignalSuffixes.String; dataType = FmuVariableType.String; break;
                default: reason = "datatype '" + variable.Type + "' is not supported"; return false;
            }

            // For example, an input Real gives "Input_FL" and an output Integer gives "Signal_DI".
            wireType = (isInput ? SignalPrefixes.Input : SignalPrefixes.Signal) + suffix;
            return true;
        }

        /// <summary>
        /// Translates a model-description declared type name to <see cref="FmuVariableType"/>, or
        /// null when unrecognised. The name is compared trimmed and upper-cased.
        /// </summary>
        public static string CanonicalDataType(string raw) => raw?.Trim().ToUpperInvariant() switch
        {
            FmuVariableType.Real or FmuVariableType.Real32 or FmuVariableType.Real64 => FmuVariableType.Real,
            FmuVariableType.Integer or FmuVariableType.Int32 or FmuVariableType.Int64 => FmuVariableType.Integer,
            FmuVariableType.Boolean or FmuVariableType.Bool => FmuVariableType.Boolean,
            FmuVariableType.String or FmuVariableType.Text => FmuVariableType.String,
            _ => null,
        };

        /// <summary>
        /// The model-declared start value expressed as a .NET value whose runtime type matches the
        /// wire type: the raw text on a string wire (empty when absent), otherwise a bool, float or
        /// int parsed from the trimmed text. An absent or unparsable start is the wire type's default.
        /// </summary>
        public static object StartValue(string wireType, string start)
        {
            // A string start is returned untrimmed; only the other wire types trim it.
            if (wireType.EndsWith(SignalSuffixes.String, StringComparison.Ordinal))
                return start ?? string.Empty;
            // Numbers parse with the invariant culture. A Float start is narrowed to float ("0.1"
            // becomes 0.1f), and an Int start like "1.5" fails and takes the default.
            if (!string.IsNullOrWhiteSpace(start))
            {
                var s = start.Trim();
                if (wireType.EndsWith(SignalSuffixes.Bool, StringComparison.Ordinal))
                {
                    // Only exact lower-case true/false or 1/0 are recognised; "True" falls through
                    // to the default false.
                    if (s == FmuLiterals.BoolTrue || s == FmuLiterals.BoolTrueNumeric) return true;
                    if (s == FmuLiterals.BoolFalse || s == FmuLiterals.BoolFalseNumeric) return false;
                }
                else if (wireType.EndsWith(SignalSuffixes.Float, StringComparison.Ordinal)
                    && double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out var d))
                    return (float)d;
                else if (wireType.EndsWith(SignalSuffixes.Int32, StringComparison.Ordinal)
                    && int.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out var i))
                    return i;
            }
            // SignalValues.Default does not know the _BL/_FL/_DI suffixes.
            return wireType.EndsWith(SignalSuffixes.Bool, StringComparison.Ordinal) ? false
                : wireType.EndsWith(SignalSuffixes.Float, StringComparison.Ordinal) ? 0f : SignalValues.Default(wireType);
        }
    }
}

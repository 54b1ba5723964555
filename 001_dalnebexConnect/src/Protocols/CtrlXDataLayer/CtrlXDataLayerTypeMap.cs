using System;
using System.Collections.Generic;

namespace dalnebex.Connect.Protocols.CtrlXDataLayer
{
    /// <summary>
    /// Maps a Signal's connector wire type (+ optional declared <c>DataType</c> override) to the ctrlX Data Layer
    /// REST dlType. Only scalar declarations are supported.
    /// </summary>
    public static class CtrlXDataLayerTypeMap
    {
        // Data Layer scalar type names, matched case-insensitively.
        private static readonly HashSet<string> KnownScalarTypes = new(StringComparer.OrdinalIgnoreCase)
        {
            "boolean", "bool8", "int8", "int16", "int32", "int64", "uint8", "uint16", "uint32", "uint64", "float32", "float64"
        };

        // Generic PLC word declarations. They are accepted, and the dlType then follows the wire type.
        private static readonly HashSet<string> GenericScalarTypes = new(StringComparer.OrdinalIgnoreCase)
        {
            "word", "uint", "dint", "udint", "lword"
        };

        /// <summary>
        /// True iff a Signal of this wire type — overridden by an explicit declared DataType when given — can
        /// ride the REST path. A declared DataType must be a known scalar or a generic word declaration.
        /// </summary>
        public static bool IsSupported(string wireType, string? dataType)
        {
            // A declared DataType outside both sets rejects the signal whatever its wire type. A
            // blank DataType leaves the decision to the wire type alone.
            if (!string.IsNullOrWhiteSpace(dataType) && !KnownScalarTypes.Contains(dataType)
                && !GenericScalarTypes.Contains(dataType)) return false;
            // These are substring tests, so any wire type name that contains one of these words
            // passes.
            return wireType.Contains("bool", StringComparison.OrdinalIgnoreCase)
                || wireType.Contains("int", StringComparison.OrdinalIgnoreCase)
                || wireType.Contains("double", StringComparison.OrdinalIgnoreCase)
                || wireType.Contains("float", StringComparison.OrdinalIgnoreCase)
                || wireType.Contains("pose", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// The dlType for a connector wire type with no declared scalar override: bool→boolean, double→float64,
        /// anything else (int included)→int64. Pose→int64 is a last-resort fallback.
        /// </summary>
        public static string WireToDataLayerType(string wireType, string? dataType)
        {
            // Only a known scalar overrides the wire type, and it comes back lower-cased, e.g.
            // "Float32" gives "float32". A generic word declaration such as "dint" falls through
            // to the wire-type mapping below.
            if (!string.IsNullOrWhiteSpace(dataType) && KnownScalarTypes.Contains(dataType))
                return dataType.ToLowerInvariant();
            // The checks run in this order, so a wire type that contains "bool" and another word
            // maps to boolean.
            if (wireType.Contains("bool", StringComparison.OrdinalIgnoreCase)) return "boolean";
            if (wireType.Contains("double", StringComparison.OrdinalIgnoreCase)
                || wireType.Contains("float", StringComparison.OrdinalIgnoreCase)) return "float64";
            if (wireType.Contains("pose", StringComparison.OrdinalIgnoreCase)) return "int64";
            return "int64";
        }
    }
}

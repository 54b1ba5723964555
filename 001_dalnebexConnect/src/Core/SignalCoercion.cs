using dalnebex.Connect.Config;

namespace dalnebex.Connect.Core;

/// <summary>
/// Value-kind compatibility for a <c>signal.setValue</c>: a value whose kind differs from the
/// register's is refused unless the mapping mode permits one of the named conversions.
/// </summary>
public static class SignalCoercion
{
    /// <summary>
    /// The four abstract value kinds the seam distinguishes.
    /// </summary>
    public enum Kind
    {
        /// <summary>Two-state (<c>bool</c>).</summary>
        Bool,

        /// <summary>Whole number, any width or signedness.</summary>
        Int,

        /// <summary>Real number.</summary>
        Float,

        /// <summary>Text.</summary>
        Text,
    }

    /// <summary>Classify a connector <c>wireType</c> token.</summary>
    public static Kind KindOf(string wireType)
    {
        // Matching is a case-insensitive substring test, in the order bool, float, string.
        // "Boolean" is Bool.
        if (wireType.Contains("bool", StringComparison.OrdinalIgnoreCase))
        {
            return Kind.Bool;
        }

        if (wireType.Contains("float", StringComparison.OrdinalIgnoreCase))
        {
            return Kind.Float;
        }

        if (wireType.Contains("string", StringComparison.OrdinalIgnoreCase))
        {
            return Kind.Text;
        }

        // Any token containing none of the three words, such as "int16" or "uint32", is Int.
        return Kind.Int;
    }

    /// <summary>
    /// Whether a <c>signal.setValue</c> may turn a <paramref name="src"/> value into a
    /// <paramref name="dst"/> register under the given <paramref name="mode"/>. With
    /// <see cref="MappingCoercion.Strict"/> only an exact kind match is allowed. Otherwise the
    /// exact-kind pairs stay allowed and <c>bool</c>↔<c>int</c> and <c>int</c>→<c>float</c> are
    /// accepted; every other cross-kind pair is refused with a reason that names both kinds.
    /// </summary>
    public static bool IsAllowed(Kind src, Kind dst, MappingCoercion mode, out string reason)
    {
        // The reason stays empty whenever the result is true.
        reason = string.Empty;
        // The same kind is allowed under every mode, Strict included.
        if (src == dst)
        {
            return true;
        }

        if (mode == MappingCoercion.Strict)
        {
            reason = $"value kind {src} does not match the register's {dst} " +
                     $"(add a {nameof(MappingCoercion)}: {nameof(MappingCoercion.Coerce)} mapping to permit a named, lossless conversion)";
            return false;
        }

        // Float to Int and every pair involving Text are refused. Int to Float is allowed, but
        // Float to Int is not.
        bool allowed = (src, dst) switch
        {
            (Kind.Bool, Kind.Int) => true,
            (Kind.Int, Kind.Bool) => true,
            (Kind.Int, Kind.Float) => true,
            _ => false,
        };

        if (!allowed)
        {
            reason = $"value kind {src} is not allowed to coerce into a {dst} register " +
                     $"(under {nameof(MappingCoercion)}.{nameof(MappingCoercion.Coerce)} only named, lossless conversions are permitted)";
        }

        return allowed;
    }

    /// <summary>Convenience: classify both sides by connector <c>wireType</c> and decide.</summary>
    public static bool IsAllowed(string srcWireType, string dstWireType, MappingCoercion mode, out string reason)
    {
        return IsAllowed(KindOf(srcWireType), KindOf(dstWireType), mode, out reason);
    }
}

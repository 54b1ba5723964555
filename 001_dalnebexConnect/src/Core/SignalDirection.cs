namespace dalnebex.Connect.Core;

/// <summary>
/// Shared decision whether a signal row's <c>signals[].type</c> carries a direction marker, and
/// derivation of that marker when it does not.
/// </summary>
public static partial class SignalDirection
{
    /// <summary>True when the <c>signals[].type</c> string contains an In or Out direction marker.</summary>
    public static bool HasDirection(string type)
    {
        if (string.IsNullOrEmpty(type))
        {
            return false;
        }

        // Every "Int" is stripped before the In test, so "Int16" or "DInt" alone carry no
        // direction. "InputInt" still becomes "Input" and keeps its In. The Out test uses the
        // unstripped string.
        string withoutInt = type.Replace("Int", string.Empty, StringComparison.OrdinalIgnoreCase);
        return withoutInt.Contains("In", StringComparison.OrdinalIgnoreCase) ||
               type.Contains("Out", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Project a signal area and a data type (classified by <see cref="SignalDataType.KindOf"/>)
    /// into the canonical direction token.
    /// </summary>
    public static string DeriveDirectionFromArea(string? area, string dataType)
    {
        // Unknown (null) and string kinds both fall into the int family. For example, "STRING" in
        // area "M" gives "Inint".
        string family = SignalDataType.KindOf(dataType) switch
        {
            "bool" => "bool",
            "float" => "float",
            _ => "int",
        };
        // A null or blank area becomes empty and so yields an Out marker.
        string upper = (area ?? string.Empty).Trim().ToUpperInvariant();
        // Only the areas "M" and "_" (any case) give In. Examples: ("M", "REAL") gives "Infloat";
        // ("DB", "BOOL") gives "Outbool".
        return (upper is "M" or "_" ? "In" : "Out") + family;
    }

    /// <summary>
    /// The directional <c>signals.items.type</c> marker, taken from the explicit
    /// <paramref name="configuredType"/> when it carries one, otherwise derived from the area of
    /// the symbolic <paramref name="protocolAddress"/> and the <paramref name="dataType"/>.
    /// </summary>
    public static string Resolve(string configuredType, string protocolAddress, string dataType)
    {
        if (HasDirection(configuredType))
        {
            return configuredType;
        }

        string area = string.Empty;
        if (!string.IsNullOrWhiteSpace(protocolAddress))
        {
            // If parsing fails, the area stays empty and the result is an Out marker. A null data
            // type is passed as empty.
            if (S7SymbolicAddress.TryParse(protocolAddress, dataType ?? string.Empty, out S7SymbolicAddress address, out _))
            {
                area = address.Area;
            }
        }

        return DeriveDirectionFromArea(area, dataType);
    }

    /// <summary>
    /// The directional marker for an address that carries no area: the explicit
    /// <paramref name="configuredType"/> when it has one, otherwise derived from the data type alone.
    /// </summary>
    public static string ResolveOpaqueAddress(string configuredType, string dataType)
    {
        if (HasDirection(configuredType))
        {
            return configuredType;
        }

        // With no area, the result is always "Out" plus the family.
        return DeriveDirectionFromArea(null, dataType);
    }
}

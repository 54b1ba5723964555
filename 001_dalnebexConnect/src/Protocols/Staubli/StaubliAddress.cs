/*
 * Works out an address's signal type from its kind, or from its lowercased physical type, and
 * checks it against the configured type. A configured type is adopted only when neither decides
 * the type.
 */
using System;
using dalnebex.Connect.Core;

namespace dalnebex.Connect.Protocols.Staubli;

internal sealed record StaubliAddress(StaubliAddressKind Kind, string Normalized, int Number = 0, string IoName = "")
{
    internal bool TryResolveType(string configured, string? physicalType, out string? type)
    {
        string? lowerPhysicalType = physicalType?.ToLowerInvariant();
        type = Kind switch
        {
            StaubliAddressKind.Axis => caa.fqz.uZ(),
            StaubliAddressKind.Status => caa.fqz.VA(),
            _ when lowerPhysicalType == caa.fqz.Zc() || lowerPhysicalType == caa.fqz.ZD() => caa.fqz.VA(),
            _ when lowerPhysicalType == caa.fqz.Zd() || lowerPhysicalType == caa.fqz.ZE() => caa.fqz.uZ(),
            _ => null
        };

        // An Io address whose physical type is given but matches neither pair fails, whatever is
        // configured.
        if (Kind == StaubliAddressKind.Io && physicalType != null && type == null)
        {
            return false;
        }

        // Without a direction in the configured value, the lookup succeeds, even when type is
        // null.
        if (!SignalDirection.HasDirection(configured))
        {
            return true;
        }

        if (type != null)
        {
            return type.Equals(configured, StringComparison.OrdinalIgnoreCase);
        }

        // Nothing resolved a type, so a configured value naming either known type is taken as is.
        if (configured.Equals(caa.fqz.VA(), StringComparison.OrdinalIgnoreCase) || configured.Equals(caa.fqz.uZ(), StringComparison.OrdinalIgnoreCase))
        {
            type = configured;
            return true;
        }

        return false;
    }
}

using System;
using System.Collections.Generic;
using dalnebex.Connect.Config;
using dalnebex.Connect.Workers;

namespace dalnebex.Connect.Protocols.WandelbotsNova;

/// <summary>
/// The signal names Auto Setup registers on a Wandelbots Nova interface.
/// </summary>
internal static class WandelbotsNovaAutoSignals
{
    /// <summary>The address family of the program state tags.</summary>
    public const string ProgramFamily = "prog";

    /// <summary>The config's axis count, never outside the 0-to-12 the parser validates.</summary>
    public static int AxisCount(InterfaceConfig iface) => Math.Clamp(iface.WandelbotsNova?.AxisCount ?? 0, 0, NovaAddressParser.MaxAxes);

    /// <summary>Whether <c>programTemplate</c> is configured, and so whether program control exists at all.</summary>
    public static bool HasProgram(InterfaceConfig iface) => !string.IsNullOrWhiteSpace(iface.WandelbotsNova?.ProgramTemplate);

    /// <returns>The predictable signal names in registration order.</returns>
    public static IEnumerable<string> Names(InterfaceConfig iface)
    {
        // Axis names always come first, even when no program is configured.
        foreach (string axis in AutoSignalRegistry.DefaultAxisNames(iface, AxisCount(iface)))
            yield return axis;

        // Without a programTemplate there is no program control, so no program feedback names are
        // registered.
        if (!HasProgram(iface))
            yield break;

        // These names are built from the interface Id, so they differ per interface.
        foreach (string name in CommandFeedback.Names(iface.Id, ByteVerbs.bnq()))
            yield return name;
    }
}

using dalnebex.Connect.Config;
using dalnebex.Connect.Core;
using dalnebex.Connect.Workers;

namespace dalnebex.Connect.Protocols.IgusRebel;

/// <summary>
/// The signal names an igus Rebel interface registers by itself: default joint signals up to the
/// axis count and, once a move trigger is configured, the move setpoints and the move feedback.
/// </summary>
internal static class IgusRebelAutoSignals
{
    /// <summary>Command family of the move feedback ({id}.move.busy/.ok/.error).</summary>
    public const string MoveFamily = "move";

    public static int AxisCount(InterfaceConfig iface) => Math.Clamp(iface.IgusRebel?.AxisCount ?? 0, 0, CriProtocol.JointCount);

    /// <summary>Joint targets a Move_Joint reads: {id}.Move_Joint.axis1..N.</summary>
    public static string[] JointSetpointNames(InterfaceConfig iface)
    {
        var names = new string[AxisCount(iface)];
        for (int i = 0; i < names.Length; i++)
            names[i] = iface.Id + SignalNaming.Separator + IgusRebelAddressParser.MoveJoint + SignalNaming.Separator + SignalNaming.Axis + (i + 1);
        return names;
    }

    /// <summary>Prefix of the Cartesian target a Move_Cartesian reads: {id}.Move_Cartesian.X..Rz.</summary>
    public static string PoseSetpointPrefix(InterfaceConfig iface) => iface.Id + SignalNaming.Separator + IgusRebelAddressParser.MoveCart;

    internal static bool HasKind(InterfaceConfig iface, IgusAddressKind kind) =>
        iface.Signals.Any(s => IgusRebelAddressParser.TryParse(s.ProtocolAddress, out var a, out _) && a.Kind == kind);

    public static IEnumerable<string> Names(InterfaceConfig iface)
    {
        foreach (string axis in AutoSignalRegistry.DefaultAxisNames(iface, AxisCount(iface)))
            yield return axis;

        bool joint = HasKind(iface, IgusAddressKind.MoveJoint);
        bool cart = HasKind(iface, IgusAddressKind.MoveCart);
        if (joint)
            foreach (string name in JointSetpointNames(iface))
                yield return name;
        if (cart)
            foreach (string name in PoseSignals.Names(PoseSetpointPrefix(iface)))
                yield return name;
        if (joint || cart)
            foreach (string name in CommandFeedback.Names(iface.Id, MoveFamily))
                yield return name;
    }
}

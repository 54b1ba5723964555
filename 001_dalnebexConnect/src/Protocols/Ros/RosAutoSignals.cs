using dalnebex.Connect.Config;
using dalnebex.Connect.Core;
using dalnebex.Connect.Workers;

namespace dalnebex.Connect.Protocols.Ros;

/// <summary>
/// The ROS interface's built-in signal shapes: the jog topic (joint axes), the pose topic
/// (the flange pose components), and the service legs.
/// Shapes expand only for topics the configuration declares.
/// </summary>
internal static partial class RosAutoSignals
{
    /// <summary>
    /// Mode names compare case-insensitively, so "Jog" and "jog" select the same shape.
    /// </summary>
    internal static bool Mode(RosTopicConfig topic, string mode) => string.Equals(topic.Mode, mode, StringComparison.OrdinalIgnoreCase);

    /// <summary>An entry without a direction Type reads as "Read " followed by its data kind (Double when unknown).</summary>
    internal static string WireType(SignalConfig signal)
        => SignalDirection.HasDirection(signal.Type) ? signal.Type : (signal.Type.Contains("write", StringComparison.OrdinalIgnoreCase) ? "Write " : "Read ") + (SignalDataType.KindOf(signal.DataType) ?? "Double");

    internal static bool IsWrite(SignalConfig signal) => WireType(signal).Contains("write", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// A type naming Vector is never a float slot, even when it also names Double.
    /// </summary>
    internal static bool IsFloat(SignalConfig signal)
        => !WireType(signal).Contains("Vector", StringComparison.OrdinalIgnoreCase)
           && (WireType(signal).Contains("Double", StringComparison.OrdinalIgnoreCase) || WireType(signal).Contains(SignalDataType.Float, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Appends a dummy field so the full parser checks the topic name alone. A name holding '#'
    /// fails because the parser allows only one.
    /// </summary>
    internal static bool ValidTopic(string name)
        => RosAddressParser.TryParse(name + "#x", out _, out _);

    /// <summary>The effective shape topic for a mode, or null when no such shape declares one.</summary>
    internal static RosTopicConfig? Shape(InterfaceConfig iface, string mode)
        => iface.Ros?.Topics.FirstOrDefault(t => Mode(t, mode));

    /// <summary>A shape topic is expanded only when it is valid, is used by no service leg,
    /// and is the first jog or pose topic declared for its topic name.</summary>
    private static bool EffectiveShape(InterfaceConfig iface, RosTopicConfig topic)
        => ValidShape(topic) &&
           !iface.Ros!.Services.Any(s => s.Service == topic.Topic) &&
           ReferenceEquals(topic, iface.Ros!.Topics.First(t => t.Topic == topic.Topic && (Mode(t, "jog") || Mode(t, "pose"))));

    /// <summary>
    /// A jog shape must carry JointState. Any other mode needs a message type that PosePath knows.
    /// </summary>
    internal static bool ValidShape(RosTopicConfig topic)
    {
        if (!ValidTopic(topic.Topic)) return false;
        return Mode(topic, "jog")
            ? RosWireProtocol.NormalizeTypeName(topic.MessageType, false) == "sensor_msgs/JointState"
            : PosePath(topic.MessageType) is not null;
    }

    /// <summary>Field path prefix of the pose inside the message, per message type; null for unsupported types.</summary>
    internal static string? PosePath(string type)
    {
        return RosWireProtocol.NormalizeTypeName(type, false) switch
        {
            "geometry_msgs/Pose" => "",
            "geometry_msgs/PoseStamped" => "pose.",
            "geometry_msgs/PoseWithCovariance" => "",
            "geometry_msgs/PoseWithCovarianceStamped" => "pose.",
            "nav_msgs/Odometry" => "pose.pose.",
            _ => null,
        };
    }

    /// <summary>Slot of an axis[n] address in the effective jog shape; -1 when not conforming.</summary>
    internal static int AxisSlot(RosAddress address, int count)
    {
        // Matches exactly one segment named axis with an index below count. For example, axis[2]
        // with count 6 gives slot 2.
        if (address.Segments is [{ Name: "axis", Index: { } i }] && i < count) return i;
        return -1;
    }

    /// <summary>Slot of a PoseSignals leg target, by the component path the message type names; -1 when not conforming.</summary>
    internal static int PoseSlot(RosTopicConfig topic, RosAddress address)
    {
        // A bare component path matches any slot. A path through the message matches only the
        // first three (position) components.
        for (int i = 0; i < PoseSignals.Components.Count; i++)
            if (PoseSignals.Components[i] == address.FieldPath) return i;
        string? path = PosePath(topic.MessageType);
        // For Odometry the prefix is "pose.pose." plus "position.". For PoseWithCovarianceStamped
        // it is "pose." plus "pose.position.". An unsupported type's null prefix concatenates as
        // empty.
        string message = RosWireProtocol.NormalizeTypeName(topic.MessageType, false).Contains("WithCovariance") ? "pose.position." : "position.";
        for (int i = 0; i < 3; i++)
            if (address.FieldPath == path + message + PoseSignals.Components[i]) return i;
        return -1;
    }

    /// <summary>Resolved shape bindings (float signals addressing the shape topic with their slot), in signal order.</summary>
    internal static IEnumerable<(SignalConfig Signal, RosAddress Address, int Slot)> ShapeBindings(InterfaceConfig iface, RosTopicConfig topic)
    {
        foreach (SignalConfig signal in iface.Signals)
        {
            if (!IsFloat(signal)) continue;
            if (!RosAddressParser.TryParse(signal.ProtocolAddress, out RosAddress? address, out _) || address!.Topic != topic.Topic) continue;
            // A negative AxisCount is clamped to 0, so no axis slot matches.
            int slot = Mode(topic, "jog") ? AxisSlot(address, Math.Max(0, iface.Ros!.AxisCount)) : PoseSlot(topic, address);
            if (slot < 0) continue;
            // The jog shape binds read signals only. A write signal on an axis slot still leaves
            // that auto name in place.
            if (Mode(topic, "jog") && IsWrite(signal)) continue;
            yield return (signal, address, slot);
        }
    }

    /// <summary>Whether the pose shape's slots are written (a pose command) rather than read, taken from its first binding.</summary>
    internal static bool PoseWrites(InterfaceConfig iface, RosTopicConfig topic) =>
        ShapeBindings(iface, topic).Select(b => IsWrite(b.Signal)).FirstOrDefault();

    /// <summary>Distinct service legs with a valid service name and a known service type.</summary>
    internal static IEnumerable<RosServiceConfig> Services(InterfaceConfig iface)
    {
        // DistinctBy keeps the first leg declared for each service name. Without a Ros section
        // there are no legs.
        foreach (RosServiceConfig service in (iface.Ros?.Services ?? new()).DistinctBy(s => s.Service))
            if (ValidTopic(service.Service) && RosTypeRegistry.TryGetService(service.ServiceType, out _, out _))
                yield return service;
    }

    /// <summary>The name one service leg reads, writes or connects on.</summary>
    internal static string ServicePrefix(InterfaceConfig iface, RosServiceConfig service) =>
        iface.Id + ".service." + service.Service.TrimStart('/').Replace('/', '.');

    internal static IEnumerable<string> ServiceNames(InterfaceConfig iface, RosServiceConfig service)
    {
        string prefix = ServicePrefix(iface, service);
        foreach (string name in new[] { "isConnected", "lastMessage", "lastRequest", "lastResponse" })
            yield return prefix + "." + name;
        // Expects a leg whose type the registry knows, as Services yields, so the result is not
        // rechecked here.
        RosTypeRegistry.TryGetService(service.ServiceType, out _, out RosMessageType response);
        if (response.Fields.Any(f => f.Name == "success"))
            yield return prefix + ".success";
    }

    internal static IEnumerable<string> Names(InterfaceConfig iface)
    {
        RosTopicConfig? jog = Shape(iface, "jog");
        if (jog is not null && EffectiveShape(iface, jog))
        {
            // Auto axis names are 1-based (slot 0 gives "id.axis1") and are emitted only for slots
            // no signal binds.
            HashSet<int> slots = ShapeBindings(iface, jog).Select(b => b.Slot).ToHashSet();
            for (int i = 0; i < iface.Ros!.AxisCount; i++)
                if (!slots.Contains(i))
                    yield return $"{iface.Id}.axis{i + 1}";
        }

        RosTopicConfig? pose = Shape(iface, "pose");
        if (pose is not null && EffectiveShape(iface, pose))
        {
            bool write = PoseWrites(iface, pose);
            // Only bindings in the shape's own direction cover a slot. Opposite-direction ones
            // still leave the auto name.
            HashSet<int> slots = ShapeBindings(iface, pose).Where(b => IsWrite(b.Signal) == write).Select(b => b.Slot).ToHashSet();
            IReadOnlyList<string> components = PoseSignals.Names(iface.Id + ".pose");
            for (int i = 0; i < components.Count; i++)
                if (!slots.Contains(i))
                    yield return components[i];
        }

        foreach (RosServiceConfig service in Services(iface))
            foreach (string name in ServiceNames(iface, service))
                yield return name;
    }
}

using System;
using System.Collections.Generic;
using System.Linq;
using dalnebex.Connect.Config;
using dalnebex.Connect.Core;
using dalnebex.Connect.Protocols.Denso;
using dalnebex.Connect.Protocols.IgusRebel;
using dalnebex.Connect.Protocols.RoboDk;
using dalnebex.Connect.Protocols.Ros;
using dalnebex.Connect.Protocols.Staubli;
using dalnebex.Connect.Protocols.Tracking;
using dalnebex.Connect.Protocols.WandelbotsNova;
using dalnebex.Connect.Protocols.Yaskawa;

namespace dalnebex.Connect.Workers
{
    /// <summary>
    /// The single registry of auto-generated signal names per interface type.
    ///
    /// Some protocol types generate their own per-robot signals (per-axis
    /// positions, pose entries, connection state) instead of referencing them
    /// by protocol address. The signal creation, the protocol worker and the
    /// config validation must all agree on these names, so one provider per
    /// type is kept here and shared by all of them.
    /// </summary>
    internal static class AutoSignalRegistry
    {
        /// <summary>
        /// Type lookup ignores case, so "yaskawa" and "Yaskawa" reach the same provider. Kuka
        /// clamps its axis count to 0..6, legacy Kuka to 0..12 and Universal Robots to 0..6. A Kuka
        /// count of 9 yields six names, while Fanuc and Denso are unclamped.
        /// </summary>
        private static readonly Dictionary<string, Func<InterfaceConfig, IEnumerable<string>>> Providers =
            new(StringComparer.OrdinalIgnoreCase)
            {
                [InterfaceTypes.FanucRmi] = iface => DefaultAxisNames(iface, iface.Fanuc?.AxisCount ?? 0),
                [InterfaceTypes.Yaskawa] = YaskawaNames,
                [InterfaceTypes.Staubli] = StaubliNames,
                [InterfaceTypes.DensoRcap] = DensoNames,
                [InterfaceTypes.KukaRsiXml] = iface =>
                    DefaultAxisNames(iface, Math.Clamp(iface.Kuka?.AxisCount ?? 0, 0, 6)),
                [InterfaceTypes.KukaRsiXmlLegacy] = iface =>
                    DefaultAxisNames(iface, Math.Clamp(iface.KukaRsi?.AxisCount ?? 0, 0, 12)),
                [InterfaceTypes.UniversalRobots] = iface =>
                    DefaultAxisNames(iface, Math.Clamp(iface.UniversalRobots?.AxisCount ?? 0, 0, 6)),
                [InterfaceTypes.IgusRebel] = IgusRebelAutoSignals.Names,
                [InterfaceTypes.RoboDk] = RoboDkAutoSignals.Names,
                [InterfaceTypes.WandelbotsNova] = WandelbotsNovaAutoSignals.Names,
                [InterfaceTypes.Ros2] = iface => new[]
                {
                    iface.Id + SignalNaming.Separator + SignalNaming.Conn +
                    SignalNaming.Separator + SignalNaming.Enable,
                    iface.Id + SignalNaming.Separator + SignalNaming.Conn + SignalNaming.Separator +
                    SignalNaming.ActualState,
                },
                [InterfaceTypes.Ros] = RosAutoSignals.Names,
                [InterfaceTypes.DTrack] = DTrackWorker.AutoSignalNames,
                [InterfaceTypes.NatNet] = NatNetWorker.AutoSignalNames,
            };

        /// <summary>
        /// A null type has no provider, so it reports false rather than throwing on the lookup.
        /// </summary>
        public static bool HasAutoSignals(string? interfaceType)
            => interfaceType != null && Providers.ContainsKey(interfaceType);

        /// <summary>True for the tracking types, whose signals are all auto-generated.</summary>
        internal static bool HasOnlyAutoSignals(string? interfaceType)
            => string.Equals(interfaceType, InterfaceTypes.NatNet, StringComparison.OrdinalIgnoreCase)
               || string.Equals(interfaceType, InterfaceTypes.DTrack, StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Yaskawa axis names: a slot is auto-generated only when nothing
        /// references it by protocol address, so these signals stay
        /// interchangeable with protocol signals.
        /// </summary>
        private static IEnumerable<string> YaskawaNames(InterfaceConfig iface)
        {
            // Iterator method: nothing runs until the result is enumerated, so settings and
            // signals are read at enumeration time, not at call time.
            var settings = iface.Yaskawa;
            // An axis calibration error yields no names at all, not a partial set.
            if (settings == null || settings.AxisCalibrationError != null) yield break;
            var bound = new HashSet<int>();
            foreach (var sig in iface.Signals)
            {
                if (YaskawaSignalName.TryParse(sig.ProtocolAddress, out var address, out _)
                    && address.Kind == YaskawaAddressKind.Axis
                    && address.TryResolveType(sig.Type, out _))
                    bound.Add(address.Number);
            }
            // With AxisCount 6 and slots 2 and 5 bound, this yields names for axes 1, 3, 4 and 6.
            // A count of 0 or below yields none.
            for (int i = 1; i <= settings.AxisCount; i++)
            {
                if (!bound.Contains(i)) yield return $"{iface.Id}{SignalNaming.Separator}{SignalNaming.Axis}{i}";
            }
        }

        /// <summary>
        /// Staubli axis names: a slot is auto-generated only when nothing
        /// references it by protocol address.
        /// </summary>
        private static IEnumerable<string> StaubliNames(InterfaceConfig iface)
        {
            // A count error has nothing to generate.
            var axisSettings = iface.Staubli;
            if (axisSettings == null || axisSettings.AxisCountError != null) yield break;

            // Axis positions the user already references by protocol address
            // stay theirs; the generated names fill only the rest.
            var bound = new HashSet<int>();
            foreach (var sig in iface.Signals)
            {
                // Same three-part test as Yaskawa, but type resolution passes null as its second
                // argument.
                if (StaubliSignalName.TryParse(sig.ProtocolAddress, out var address, out _) &&
                    address.Kind == StaubliAddressKind.Axis &&
                    address.TryResolveType(sig.Type, null, out _))
                    bound.Add(address.Number);
            }
            for (int i = 1; i <= axisSettings.AxisCount; i++)
            {
                if (!bound.Contains(i)) yield return $"{iface.Id}{SignalNaming.Separator}{SignalNaming.Axis}{i}";
            }
        }

        /// <summary>
        /// The default axis names plus the pose names of every named signal
        /// mapped to a "P{n}" position address.
        /// </summary>
        private static IEnumerable<string> DensoNames(InterfaceConfig iface)
        {
            foreach (var name in DefaultAxisNames(iface, iface.Denso?.AxisCount ?? 0))
                yield return name;
            foreach (var sig in iface.Signals)
            {
                // Unnamed signals are skipped because pose names are derived from the signal name.
                // Repeats are removed later in AutoSignalNames.
                if (string.IsNullOrWhiteSpace(sig.Name) || !IsDensoPositionAddress(sig.ProtocolAddress)) continue;
                foreach (var name in PoseSignals.Names(sig.Name)) yield return name;
            }
        }

        /// <summary>Matches ^[Pp][0-9]+$ after trimming.</summary>
        internal static bool IsDensoPositionAddress(string? protocolAddress)
        {
            var address = protocolAddress?.Trim();
            // A bare "P" is rejected by the length check. Surrounding spaces were trimmed, so "
            // p12 " passes.
            if (address == null || address.Length <= 1 || (address[0] != 'P' && address[0] != 'p')) return false;
            for (int i = 1; i < address.Length; i++)
                if (!char.IsAsciiDigit(address[i])) return false;
            return true;
        }

        /// <summary>
        /// A live view of the provider keys. The table is filled once at type initialisation and
        /// not changed afterwards here.
        /// </summary>
        public static IReadOnlyCollection<string> RegisteredTypes => Providers.Keys;

        public static IReadOnlyList<string> AutoSignalNames(InterfaceConfig iface)
        {
            // A missing or unregistered type returns an empty array, never null.
            if (string.IsNullOrEmpty(iface.Type) || !Providers.TryGetValue(iface.Type, out var provider))
                return Array.Empty<string>();
            // Drops blank names and removes duplicates by exact, case-sensitive comparison,
            // keeping first-seen order. ToList runs the lazy provider exactly once per call.
            return provider(iface).Where(name => !string.IsNullOrWhiteSpace(name)).Distinct(StringComparer.Ordinal).ToList();
        }

        /// <summary>
        /// Axis signals the user did not configure by hand, one per axis slot.
        /// A slot is auto-generated only when the user did not map it with a
        /// per-axis protocol address, so positions stay interchangeable with
        /// protocol signals.
        /// </summary>
        public static IEnumerable<string> DefaultAxisNames(InterfaceConfig iface, int axisCount)
        {
            // Slots are collected once, before the loop, rather than rescanning the signals per
            // axis.
            var configuredAxes = ConfiguredAxisSlots(iface);
            for (int i = 1; i <= axisCount; i++)
            {
                if (!configuredAxes.Contains(i))
                    yield return $"{iface.Id}{SignalNaming.Separator}{SignalNaming.Axis}{i}";
            }
        }

        /// <summary>The axis slots 1..n the user mapped with a per-axis protocol address.</summary>
        public static HashSet<int> ConfiguredAxisSlots(InterfaceConfig iface)
        {
            var slots = new HashSet<int>();
            foreach (var sig in iface.Signals)
            {
                // Any signal with a per-axis address claims its slot regardless of its type,
                // unlike the Yaskawa and Staubli checks. Two signals on one slot collapse into
                // one.
                if (TryParseAxisAddress(sig.ProtocolAddress, out var axis)) slots.Add(axis);
            }
            return slots;
        }

        /// <summary>
        /// True for an address in the per-axis form: the per-axis prefix
        /// followed by a positive axis number.
        /// </summary>
        public static bool TryParseAxisAddress(string? protocolAddress, out int axis)
        {
            axis = 0;
            var address = protocolAddress?.Trim();
            // The prefix match ignores case. Parsing starts at a fixed offset of 4 characters. An
            // overflowing number fails int.TryParse.
            return address?.StartsWith(SignalNaming.PerAxisPrefix, StringComparison.OrdinalIgnoreCase) == true
                && int.TryParse(address.AsSpan(4), out axis)
                && axis > 0;
        }
    }
}

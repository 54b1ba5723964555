using System;
using System.Collections.Generic;
using dalnebex.Connect.Core;

namespace dalnebex.Connect.Workers
{
    /// <summary>
    /// The per-robot axis signals shared by the robot-drive protocols: the
    /// default axis position signals and the publish loop over an
    /// axis-slot → signal map.
    /// </summary>
    internal static class AxisSignals
    {
        /// <summary>
        /// Registers a Float32 axis signal (starting at 0.0) for every slot in
        /// <paramref name="map"/> that has no signal yet, and adds it to the map.
        /// </summary>
        public static void RegisterDefaults(SignalStore store, string interfaceId, int axisCount,
            IDictionary<int, string> map)
        {
            // Slots run from 0 to axisCount-1; a count of 0 or less registers nothing.
            for (int axis = 0; axis < axisCount; axis++)
            {
                if (map.ContainsKey(axis)) continue; // explicit address wins
                // Names are one-based while slots are zero-based: slot 0 gets suffix 1, and slot 5
                // gets suffix 6.
                var name = $"{interfaceId}{SignalNaming.Separator}{SignalNaming.Axis}{axis + 1}";
                store.Register(name, SignalType.Float32, 0f);
                map[axis] = name;
            }
        }

        /// <summary>
        /// Writes one batch: every mapped axis signal whose slot lies in
        /// 0..<paramref name="available"/>-1, valued by <paramref name="position"/>.
        /// The caller decides whether to publish at all and raises OnChanged afterwards.
        /// </summary>
        public static void Publish(IDictionary<string, object> batch,
            IReadOnlyDictionary<int, string> map, int available, Func<int, float> position)
        {
            foreach (var (axis, name) in map)
            {
                // Slots at or beyond available, or negative, are skipped, so position is never
                // asked for an axis the robot does not report.
                if (axis >= 0 && axis < available) batch[name] = position(axis);
            }
        }
    }
}

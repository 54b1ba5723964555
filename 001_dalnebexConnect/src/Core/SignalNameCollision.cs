using dalnebex.Connect.Config;
using dalnebex.Connect.Workers;

namespace dalnebex.Connect.Core;

/// <summary>
/// Signal names are global across interfaces: one name belongs to one interface. These helpers
/// list the names an interface occupies and find the ones another interface already holds.
/// </summary>
public static class SignalNameCollision
{
    public const string ErrorCode = "signal-name-collision";

    /// <summary>
    /// Every signal name the interface occupies: its configured signals, the signals of its
    /// topics and the names its protocol generates itself.
    /// </summary>
    public static IEnumerable<string> AllSignalNames(InterfaceConfig iface)
    {
        // A null interface occupies no names.
        if (iface == null) yield break;
        var seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (var signal in iface.Signals ?? [])
        {
            if (!string.IsNullOrEmpty(signal?.Name) && seen.Add(signal.Name)) yield return signal.Name;
        }
        foreach (var topic in iface.Topics ?? [])
        {
            foreach (var signal in topic?.Signals ?? [])
            {
                if (!string.IsNullOrEmpty(signal?.Name) && seen.Add(signal.Name)) yield return signal.Name;
            }
        }
        // Generated names may repeat configured ones; the shared seen set drops the repeats.
        foreach (var name in AutoSignalRegistry.AutoSignalNames(iface))
        {
            if (!string.IsNullOrEmpty(name) && seen.Add(name)) yield return name;
        }
    }

    /// <summary>The names a new interface would take, which no other interface may already hold.</summary>
    public static IReadOnlyCollection<string> ReservedSignalNames(InterfaceConfig iface)
        => AllSignalNames(iface).ToArray();

    /// <summary>
    /// The names in <paramref name="added"/> that an interface other than
    /// <paramref name="ignoredExisting"/> already occupies, each with that interface's id.
    /// </summary>
    public static List<(string Name, string Conflicting)> FindCollisions(
        IReadOnlyList<InterfaceConfig> interfaces, string? ignoredExisting, IEnumerable<string> added)
    {
        var result = new List<(string Name, string Conflicting)>();
        // Null or empty names are ignored. If nothing remains, no interface is enumerated and the
        // list is empty.
        var wanted = new HashSet<string>((added ?? []).Where(n => !string.IsNullOrEmpty(n)), StringComparer.Ordinal);
        if (wanted.Count == 0 || interfaces == null) return result;

        foreach (var iface in interfaces)
        {
            // Skipping ignoredExisting lets an interface being updated keep its own current names
            // without colliding with itself.
            if (iface == null || string.Equals(iface.Id, ignoredExisting, StringComparison.Ordinal)) continue;
            foreach (var name in AllSignalNames(iface))
            {
                // A name held by two other interfaces is reported twice, once per interface.
                if (wanted.Contains(name)) result.Add((name, iface.Id));
            }
        }
        return result;
    }

    /// <summary>The 409 body listing each taken name and the interface holding it.</summary>
    public static object BuildErrorResponse(IEnumerable<(string Name, string Conflicting)> collisions)
    {
        // The sequence is materialised once, so the count and the first entry come from the same
        // array.
        var list = collisions.Select(c => new { signal = c.Name, interfaceId = c.Conflicting }).ToArray();
        // One collision names the signal and its interface. Any other count, including zero, gives
        // the count-only message.
        return new
        {
            error = ErrorCode,
            message = list.Length == 1
                ? $"Signal '{list[0].signal}' already belongs to interface '{list[0].interfaceId}'."
                : $"{list.Length} signal names already belong to other interfaces.",
            collisions = list,
        };
    }
}

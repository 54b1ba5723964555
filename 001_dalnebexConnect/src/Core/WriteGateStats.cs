using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using dalnebex.Connect.Config;
using Newtonsoft.Json;

namespace dalnebex.Connect.Core;

/// <summary>
/// Write-gate view of the interfaces: whether the configuration blocks web writes to the PLC,
/// which signals were added since the previous configuration, and the content revisions the
/// allow-web-to-plc audit and the signal rename compare against.
/// </summary>
public sealed class WriteGateStats
{
    /// <summary>Most recently added signal names kept per interface.</summary>
    public const int MaxRecentSignals = 20;

    /// <summary>
    /// Keyed by instance identity, so the cache does not keep configs alive. A config changed in
    /// place keeps its old revision until InvalidateConfigRevisions runs.
    /// </summary>
    private static readonly ConditionalWeakTable<InterfaceConfig, string> Revisions = new();
    /// <summary>
    /// Null properties are included, so clearing a value changes the JSON and therefore the
    /// revision.
    /// </summary>
    private static readonly JsonSerializerSettings RevisionJson = new()
    {
        NullValueHandling = NullValueHandling.Include,
        Formatting = Formatting.None,
    };

    private readonly ConcurrentDictionary<string, Entry> _entries = new(StringComparer.Ordinal);
    private readonly object _applyLock = new();

    /// <summary>Per-interface write-gate state.</summary>
    public sealed record Stats(bool Blocked, IReadOnlyList<string> RecentSignals);

    private sealed record Entry(bool Blocked, HashSet<string> Names, string[] Recent);

    /// <summary>
    /// Take the live interface set: blocked = web writes are not allowed for the interface;
    /// names not present in the previous set become the most recent signals.
    /// </summary>
    public void ApplyConfig(InterfaceConfig[] interfaces)
    {
        // The lock serializes writers only. Snapshot reads the concurrent dictionary without it.
        lock (_applyLock)
        {
            var live = new HashSet<string>(StringComparer.Ordinal);
            foreach (var iface in interfaces ?? [])
            {
                // Interfaces without an Id are skipped, so their entries are removed by the loop
                // below.
                if (iface == null || string.IsNullOrEmpty(iface.Id)) continue;
                live.Add(iface.Id);
                var names = new HashSet<string>(SignalNameCollision.AllSignalNames(iface), StringComparer.Ordinal);
                string[] recent;
                if (_entries.TryGetValue(iface.Id, out var previous))
                {
                    // Newly added names go first, then earlier recent names that still exist,
                    // capped at MaxRecentSignals. For example, previous names {A,B} with recent
                    // [B], and new names {A,B,C}, give [C,B]. A removed name drops out of the
                    // list.
                    var added = names.Where(n => !previous.Names.Contains(n)).ToArray();
                    recent = added.Concat(previous.Recent.Where(n => names.Contains(n) && !added.Contains(n, StringComparer.Ordinal)))
                        .Take(MaxRecentSignals).ToArray();
                }
                else
                {
                    // The first configuration that holds an interface marks none of its signals as
                    // recent.
                    recent = [];
                }
                _entries[iface.Id] = new Entry(!iface.AllowWebToPlc, names, recent);
            }
            // Removing keys while enumerating is allowed on a ConcurrentDictionary.
            foreach (var id in _entries.Keys)
            {
                if (!live.Contains(id)) _entries.TryRemove(id, out _);
            }
        }
    }

    /// <summary>The interface's state, or null for an interface the last configuration did not hold.</summary>
    public Stats? Snapshot(string interfaceId)
        => interfaceId != null && _entries.TryGetValue(interfaceId, out var entry)
            ? new Stats(entry.Blocked, entry.Recent)
            : null;

    /// <summary>Content revision of one interface (hex SHA-256 of its JSON form), cached per instance.</summary>
    public static string ConfigRevision(InterfaceConfig iface)
    {
        ArgumentNullException.ThrowIfNull(iface);
        return Revisions.GetValue(iface, i => Hash(JsonConvert.SerializeObject(i, RevisionJson)));
    }

    /// <summary>
    /// Revision of everything a signal rename rewrites: the interfaces, mappings and mirrors of
    /// the live configuration and of every profile.
    /// </summary>
    public static string RenameRevision(ConnectConfig config)
    {
        ArgumentNullException.ThrowIfNull(config);
        var builder = new StringBuilder();
        // A null interface still adds a "-" line, so the interfaces keep their positions in the
        // hashed text.
        foreach (var iface in config.Interfaces ?? []) builder.Append(iface == null ? "-" : ConfigRevision(iface)).Append('\n');
        builder.Append(JsonConvert.SerializeObject(config.Mappings, RevisionJson)).Append('\n');
        builder.Append(JsonConvert.SerializeObject(config.Mirrors, RevisionJson)).Append('\n');
        foreach (var profile in config.Profiles ?? [])
        {
            if (profile == null) continue;
            // The profile name is part of the text, so renaming a profile changes the revision.
            builder.Append(profile.Name).Append('\n');
            builder.Append(JsonConvert.SerializeObject(profile.Interfaces, RevisionJson)).Append('\n');
            builder.Append(JsonConvert.SerializeObject(profile.Mappings, RevisionJson)).Append('\n');
        }
        return Hash(builder.ToString());
    }

    /// <summary>Drop the cached revisions; the next read recomputes them from the objects' content.</summary>
    public static void InvalidateConfigRevisions() => Revisions.Clear();

    private static string Hash(string text)
        => Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(text)));
}

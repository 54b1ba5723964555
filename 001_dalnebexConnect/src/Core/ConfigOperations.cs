/*
 * Snapshots a ConnectConfig and later rolls it back in place while keeping object identity.
 * Capture stores the whole config as JSON and, for each of the four lists, the original item
 * references together with their JSON. Restore copies every other property from a fresh copy of
 * that JSON, resets changed items, puts the original items back into the original list objects,
 * and re-links profiles that shared a list with the config.
 */
namespace dalnebex.Connect.Core;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Newtonsoft.Json;
using dalnebex.Connect.Config;

internal sealed class ConfigRollback
{
    /// <summary>
    /// These lists are restored by identity through ListImage rather than from the JSON copy, so
    /// they are excluded from OtherProperties.
    /// </summary>
    private static readonly HashSet<string> ListProperties = new HashSet<string>(StringComparer.Ordinal)
    {
        nameof(ConnectConfig.Interfaces),
        nameof(ConnectConfig.Mirrors),
        nameof(ConnectConfig.Mappings),
        nameof(ConnectConfig.Profiles)
    };

    /// <summary>
    /// Public, readable, writable, non-indexed properties other than the four lists, found once and
    /// copied one by one on restore.
    /// </summary>
    private static readonly PropertyInfo[] OtherProperties =
        typeof(ConnectConfig)
            .GetProperties(BindingFlags.Instance | BindingFlags.Public)
            .Where(p => p.CanRead && p.CanWrite && p.GetIndexParameters().Length == 0 &&
                        !ListProperties.Contains(p.Name))
            .ToArray();

    private readonly string _configJson;
    private readonly ListImage<InterfaceConfig> _interfaces;
    private readonly ListImage<SignalMapping> _mappings;
    private readonly ListImage<MirrorRule> _mirrors;
    private readonly ListImage<ConnectProfile> _profiles;
    /// <summary>
    /// Profiles whose Interfaces, Mirrors or Mappings are the very same list object as the
    /// config's, e.g. (P, true, false, false) when only P.Interfaces is the config's list.
    /// </summary>
    private readonly (ConnectProfile Profile, bool Interfaces, bool Mirrors, bool Mappings)[] _aliases;

    private ConfigRollback(ConnectConfig config)
    {
        _configJson = JsonConvert.SerializeObject(config);
        _interfaces = new ListImage<InterfaceConfig>(config.Interfaces);
        _mappings = new ListImage<SignalMapping>(config.Mappings);
        _mirrors = new ListImage<MirrorRule>(config.Mirrors);
        _profiles = new ListImage<ConnectProfile>(config.Profiles);
        _aliases = config.Profiles
            .Select(p => (p, ReferenceEquals(p.Interfaces, config.Interfaces),
                ReferenceEquals(p.Mirrors, config.Mirrors), ReferenceEquals(p.Mappings, config.Mappings)))
            .Where(a => a.Item2 || a.Item3 || a.Item4)
            .ToArray();
    }

    public static ConfigRollback Capture(ConnectConfig config) => new(config);

    public void Restore(ConnectConfig config)
    {
        // Deserializing on every call means each restore hands out its own fresh instances of
        // these property values.
        ConnectConfig source = JsonConvert.DeserializeObject<ConnectConfig>(_configJson)!;
        foreach (PropertyInfo property in OtherProperties)
            property.SetValue(config, property.GetValue(source));

        config.Interfaces = _interfaces.Restore();
        config.Mappings = _mappings.Restore();
        config.Mirrors = _mirrors.Restore();
        // Re-link before restoring profiles so an aliased profile serializes as it did at capture
        // and is skipped rather than repopulated.
        foreach ((ConnectProfile profile, bool interfaces, bool mirrors, bool mappings) in _aliases)
        {
            if (interfaces) profile.Interfaces = config.Interfaces;
            if (mirrors) profile.Mirrors = config.Mirrors;
            if (mappings) profile.Mappings = config.Mappings;
        }

        config.Profiles = _profiles.Restore();
        // Re-link again, because populating a changed profile from its JSON can leave it holding
        // its own lists.
        foreach ((ConnectProfile profile, bool interfaces, bool mirrors, bool mappings) in _aliases)
        {
            if (interfaces) profile.Interfaces = config.Interfaces;
            if (mirrors) profile.Mirrors = config.Mirrors;
            if (mappings) profile.Mappings = config.Mappings;
        }
    }

    private sealed class ListImage<T> where T : class
    {
        private readonly List<T> _list;
        private readonly (T Item, string Json)[] _items;

        public ListImage(List<T> list)
        {
            _list = list;
            _items = list.Select(item => (item, JsonConvert.SerializeObject(item))).ToArray();
        }

        public List<T> Restore()
        {
            foreach ((T item, string json) in _items)
            {
                // Unchanged items are left alone; changed ones are overwritten in place from their
                // captured JSON, so anyone holding the item still sees the restored state.
                if (JsonConvert.SerializeObject(item) == json)
                    continue;
                if (item is SignalMapping mapping)
                    mapping.ClearConversion();
                JsonConvert.PopulateObject(json, item, ConfigDraft.ReplaceSettings);
            }

            // Items added after capture are dropped and removed ones return in their original
            // order, all inside the same list object.
            _list.Clear();
            _list.AddRange(_items.Select(entry => entry.Item));
            return _list;
        }
    }
}

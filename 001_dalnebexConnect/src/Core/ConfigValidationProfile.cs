using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using dalnebex.Connect.Api;
using dalnebex.Connect.Config;

namespace dalnebex.Connect.Core;

/// <summary>
/// Explicit validation profile for config writes: a route-named
/// <see cref="ConfigValidationProfile.Legacy"/> profile with caller rules, and
/// <see cref="ConfigValidationProfile.Ops"/> for typed ops.
/// </summary>
public sealed class ConfigValidationProfile
{
    private readonly Func<ConfigValidationContext, IEnumerable<string>> _rules;

    /// <summary>
    /// Private, so instances come only from Legacy or Ops.
    /// </summary>
    private ConfigValidationProfile(string name, Func<ConfigValidationContext, IEnumerable<string>> rules)
    {
        Name = name;
        _rules = rules;
    }

    public string Name { get; }

    /// <summary>
    /// The name is SaveFamily followed by the route. Null rules mean no rules, which leaves only
    /// the WriteRefreshSec check.
    /// </summary>
    public static ConfigValidationProfile Legacy(
        string route,
        Func<ConfigValidationContext, IEnumerable<string>> rules = null)
        => new(
            ConfigTransactionOrigins.SaveFamily + route,
            rules ?? (_ => Array.Empty<string>()));

    public IReadOnlyList<string> Validate(ConfigValidationContext context)
    {
        // WriteRefreshSec is checked on every touched interface through this gate,
        // after the profile's own rules: 0..3600 inclusive.
        return _rules(context).Concat(InterfaceSettingsErrors(context.Draft.TouchedInterfaces)).ToList();
    }

    /// <summary>One error per interface whose WriteRefreshSec lies outside 0..3600.</summary>
    public static IEnumerable<string> InterfaceSettingsErrors(IEnumerable<InterfaceConfig> interfaces)
        => interfaces
            .Where(i => i.WriteRefreshSec is < 0 or > 3600)
            .Select(i => "Interface '" + i.Id + "': WriteRefreshSec must be between 0 and 3600 seconds.");

    public static IEnumerable<string> IntroducedMirrorErrors(ConfigValidationContext context)
    {
        // Errors are compared by exact text. A candidate error whose message already appeared
        // before the change is dropped, and every other one is reported.
        var before = new HashSet<string>(MirrorResolver.Validate(context.Before), StringComparer.Ordinal);
        return MirrorResolver.Validate(context.Candidate).Where(e => !before.Contains(e));
    }

    public static IEnumerable<string> IntroducedCollisions(ConfigValidationContext context)
    {
        foreach (var touched in context.Draft.TouchedInterfaces)
        {
            // A touched interface that did not exist before has no baseline, so all its collisions
            // count as introduced.
            var old = context.Before.Interfaces.Find(i => string.Equals(i.Id, touched.Id, StringComparison.Ordinal));
            var oldCollisions = old == null
                ? new HashSet<(string Name, string Conflicting)>()
                : SignalNameCollision.FindCollisions(
                    context.Before.Interfaces, old.Id, SignalNameCollision.AllSignalNames(old)).ToHashSet();
            foreach (var collision in SignalNameCollision.FindCollisions(
                         context.Candidate.Interfaces, touched.Id,
                         SignalNameCollision.AllSignalNames(touched)))
            {
                if (!oldCollisions.Contains(collision))
                    yield return $"Signal '{collision.Name}' on '{touched.Id}' collides with mirrored signal '{collision.Conflicting}'.";
            }
        }
    }

    public static IEnumerable<string> IntroducedSignalLimit(ConfigValidationContext context)
    {
        var candidate = context.SignalLimit(context.Candidate);
        if (candidate.IsAllowed)
            yield break;
        var before = context.SignalLimit(context.Before);
        // An error is reported when the change crosses the limit, or when the config was already
        // over and grows. With a limit of 100 and 120 signals before, a candidate with 120 or 110
        // passes and one with 125 fails.
        if (before.IsAllowed || candidate.RequestedSignals > before.RequestedSignals)
            yield return $"Signal limit exceeded: {candidate.RequestedSignals} signals requested, maximum supported on this license is {candidate.Limit}";
    }

    /// <summary>
    /// Every touched interface's type must be on the license allow-list; the check
    /// runs over a config that holds only the touched interfaces.
    /// </summary>
    public static IEnumerable<string> TouchedNotAllowed(ConfigValidationContext context)
    {
        // Only touched interfaces are checked, so a disallowed type on an untouched interface does
        // not block the write.
        var touched = context.Draft.TouchedInterfaces.ToList();
        // An empty touched list is skipped rather than checked as an empty config.
        if (touched.Count == 0)
            yield break;
        var result = context.AllowList(new ConnectConfig { Interfaces = touched });
        if (result.IsAllowed == false)
            yield return "Interface types not allowed by the license: " + string.Join(", ", result.RejectedTypes);
    }
    /// <summary>
    /// Ops gate: strict mirror errors, collisions, signal limit, allow-list and
    /// signal schema rules, each reporting only what the change introduces.
    /// </summary>
    public static ConfigValidationProfile Ops { get; } = new(
        ConfigTransactionOrigins.ConfigOps,
        OpsRules);

    /// <summary>
    /// The order of the rules sets the order of the reported messages.
    /// </summary>
    private static IEnumerable<string> OpsRules(ConfigValidationContext context)
        => IntroducedStrictMirrorErrors(context).Concat(IntroducedCollisions(context))
            .Concat(IntroducedSignalLimit(context)).Concat(TouchedNotAllowed(context))
            .Concat(IntroducedSchemaViolations(context));
    public static IEnumerable<string> IntroducedStrictMirrorErrors(ConfigValidationContext context)
    {
        var before = new HashSet<string>(
            MirrorResolver.ValidateStrict(context.Before), StringComparer.Ordinal);
        return MirrorResolver.ValidateStrict(context.Candidate).Where(e => !before.Contains(e));
    }

    /// <summary>Schema violations on touched interfaces that the previous version of the interface did not already have.</summary>
    public static IEnumerable<string> IntroducedSchemaViolations(ConfigValidationContext context)
    {
        foreach (var touched in context.Draft.TouchedInterfaces)
        {
            // Types without a base catalog schema get no schema checks.
            var schema = SchemaFor(touched.Type);
            if (schema == null)
                continue;
            var old = context.Before.Interfaces.Find(i => string.Equals(i.Id, touched.Id, StringComparison.Ordinal));
            // The baseline uses the schema of the old interface's own type. If that type has no
            // schema, every violation on the touched interface counts as new.
            var known = old == null
                ? new HashSet<string>(StringComparer.Ordinal)
                : new HashSet<string>(SchemaViolations(old, SchemaFor(old.Type)).Select(v => v.Key), StringComparer.Ordinal);
            foreach (var (key, message) in SchemaViolations(touched, schema))
            {
                if (!known.Contains(key))
                    yield return message;
            }
        }
    }

    /// <summary>
    /// Preset entries are ignored, the type matches case-blind, and the first base entry wins.
    /// </summary>
    private static InterfaceTypeEndpoints.SignalSchemaInfo SchemaFor(string type)
        => InterfaceTypeEndpoints.Catalog
            .FirstOrDefault(e => e.Preset == null && string.Equals(e.Type, type, StringComparison.OrdinalIgnoreCase))
            ?.Signals;

    // Typed-ops gate only: a signal DataType on an interface whose type has a
    // catalog schema must be one of that schema's DataTypes (case-blind), and
    // where the address rule (per topic mode, otherwise for signals) requires an
    // address, the signal must carry a protocol address.
    private static IEnumerable<(string Key, string Value)> SchemaViolations(
        InterfaceConfig iface, InterfaceTypeEndpoints.SignalSchemaInfo schema)
    {
        if (schema == null) yield break;
        foreach (var (slot, topic, signal) in Places(iface))
        {
            // A null or empty DataType is not checked, and an empty DataTypes list accepts any
            // type.
            if (signal.DataType is { Length: > 0 } dt && schema.DataTypes.Length > 0
                && !schema.DataTypes.Contains(dt, StringComparer.OrdinalIgnoreCase))
            {
                // The key holds the slot, signal name and DataType, so switching to another
                // unsupported DataType is reported again.
                yield return ($"dataType:{slot}|{signal.Name}|{signal.DataType}",
                              $"Signal '{signal.Name}' on '{iface.Id}' has " +
                              $"DataType '{signal.DataType}' but this interface type supports [{string.Join(", ", schema.DataTypes)}].");
            }
            // Here topic holds the topic's Mode, not its name. Topic signals look up their mode,
            // with null looked up as "". Interface signals and unmatched modes fall back to the
            // Signals rule. "required" matches case-sensitively.
            string mode = slot != null && schema.AddressRule?.TopicModes is { } modes
                && modes.TryGetValue(topic ?? "", out string hit) ? hit : schema.AddressRule?.Signals;
            if (mode == "required" && string.IsNullOrWhiteSpace(signal.ProtocolAddress))
            {
                // Interface-level signals have a null slot, which gives keys like "address:|Name".
                yield return ("address:" + slot + "|" + signal.Name,
                "Signal '" + signal.Name + "' on '" + iface.Id + "'" + (slot != null ? " (topic '" + slot + "')" : "") + " requires a " + schema.AddressLabel);
            }
        }
    }

    /// <summary>Every signal site in one walk: interface signals, then MQTT topic signals.</summary>
    private static IEnumerable<(string, string, SignalConfig)> Places(InterfaceConfig iface)
    {
        // A null slot marks an interface-level signal. Topic signals carry the topic name as the
        // slot and the topic Mode as the second item.
        foreach (var signal in iface.Signals) yield return (null, null, signal);
        foreach (var topic in iface.Topics)
            foreach (var signal in topic.Signals) yield return (topic.Topic, topic.Mode, signal);
    }
}

using System.Text;
using System.Text.RegularExpressions;
using dalnebex.Connect.Config;

namespace dalnebex.Connect.Core;

/// <summary>
/// Pure, config-driven resolver for the outbound-mirror connector.
///
/// Stateless: the same <see cref="ConnectConfig"/> always gives the same result.
/// For a given target sink interface it selects the signals of the configured
/// <see cref="MirrorRule"/>s whose names match the rule's SignalPattern glob.
/// The same helper owns mirror-rule id assignment and save/test validation.
/// </summary>
public static class MirrorResolver
{
    /// <summary>
    /// One resolved mirror entry for a sink interface: the signal name, the value
    /// resolved for it alongside the name, its source interface and the topic prefix.
    /// </summary>
    public sealed record MirroredSignal(
        string Name,
        string WireType,
        string SourceInterfaceId,
        string TopicPrefix);

    /// <summary>
    /// Mirrored values are injected into sink interfaces. They are therefore valid
    /// only for input/provider connectors, not egress connectors.
    /// </summary>
    private static readonly HashSet<string> SinkTypes =
        new(StringComparer.OrdinalIgnoreCase) { "S71", "TwinCAT" };

    public static bool IsSinkType(string? type) =>
        type is not null && SinkTypes.Contains(type);

    /// <summary>
    /// Resolves the signals one connector instance must read and mirror to ONE sink
    /// interface. Rules not targeting <paramref name="targetInterfaceId"/>, disabled
    /// rules, rules with an unknown source, signals without a name and globs that
    /// match nothing are skipped. First matching rule wins when several cover the
    /// same signal.
    /// </summary>
    public static IReadOnlyList<MirroredSignal> ResolveFor(ConnectConfig cfg, string targetInterfaceId)
    {
        Dictionary<string, InterfaceConfig> byId = IndexById(cfg);
        List<MirroredSignal> result = new();
        HashSet<string> seen = new(StringComparer.Ordinal);

        foreach (MirrorRule rule in cfg.Mirrors)
        {
            if (!rule.Enabled) continue;
            if (!string.Equals(rule.TargetInterfaceId, targetInterfaceId, StringComparison.Ordinal))
                continue;
            if (!byId.TryGetValue(rule.SourceInterfaceId, out InterfaceConfig? source)) continue;

            Regex glob = GlobToRegex(rule.SignalPattern);
            foreach ((string name, string direction) in EnumerateSignals(source))
            {
                if (string.IsNullOrEmpty(name) || !glob.IsMatch(name)) continue;
                if (!seen.Add(name)) continue; // first matching rule wins

                result.Add(new MirroredSignal(
                    name,
                    direction,
                    source.Id,
                    rule.TopicPrefix ?? ""));
            }
        }

        return result;
    }

    /// <summary>
    /// Stamps stable ids onto rules without one. Duplicated ids are cleared first and
    /// regenerated. The generated id is derived from the rule's identifying fields
    /// instead of a random value or array position: adding/removing another rule or
    /// reordering the list never changes it. Returns false for a null or empty list.
    /// </summary>
    public static bool EnsureRuleIds(IList<MirrorRule> rules)
    {
        if (rules == null || rules.Count == 0) return false;

        HashSet<string> ids = new(StringComparer.Ordinal);
        bool changed = false;
        foreach (MirrorRule rule in rules)
        {
            if (string.IsNullOrEmpty(rule.Id)) continue;
            if (!ids.Add(rule.Id))
            {
                rule.Id = "";
                changed = true;
            }
        }
        foreach (MirrorRule rule in rules)
        {
            if (!string.IsNullOrEmpty(rule.Id)) continue;
            string basis = string.Join("\u001f", new[]
            {
                rule.SourceInterfaceId, rule.TargetInterfaceId, rule.SignalPattern, rule.TopicPrefix
            }.Select(f => (f ?? "").Length + "\u0000" + f));
            byte[] hash = System.Security.Cryptography.SHA256.HashData(Encoding.UTF8.GetBytes(basis));
            string baseId = "r0000000_" + Convert.ToHexString(hash, 0, 4).ToLowerInvariant();
            string candidate = baseId;
            for (int suffix = 2; !ids.Add(candidate); suffix++) candidate = baseId + "-" + suffix;
            rule.Id = candidate;
            changed = true;
        }
        return changed;
    }

    /// <summary>
    /// Returns all problems of the mirrors and mappings. Unknown interface ids, a
    /// mirror into a non-sink interface and self-mirrors are rejected so a save/test
    /// cannot silently no-op or create a source->source copy.
    /// </summary>
    public static IReadOnlyList<string> Validate(ConnectConfig cfg)
    {
        Dictionary<string, InterfaceConfig> byId = IndexById(cfg);
        List<string> errors = new();

        foreach (MirrorRule rule in cfg.Mirrors)
        {
            if (!rule.Enabled) continue;
            bool hasSource = !string.IsNullOrWhiteSpace(rule.SourceInterfaceId) &&
                             byId.ContainsKey(rule.SourceInterfaceId);
            if (!hasSource)
                errors.Add($"Mirror has unknown SourceInterfaceId '{rule.SourceInterfaceId}'.");

            InterfaceConfig? target = null;
            if (string.IsNullOrWhiteSpace(rule.TargetInterfaceId) ||
                !byId.TryGetValue(rule.TargetInterfaceId, out target))
                errors.Add($"Mirror has unknown TargetInterfaceId '{rule.TargetInterfaceId}'.");
            else if (!IsSinkType(target.Type))
                errors.Add($"Mirror target '{rule.TargetInterfaceId}' is {target.Type}, not a sink. " +
                           "Only S7_1200 and TwinCAT accept mirrored values.");

            if (!string.IsNullOrWhiteSpace(rule.SourceInterfaceId) &&
                string.Equals(rule.SourceInterfaceId, rule.TargetInterfaceId, StringComparison.Ordinal))
                errors.Add($"Mirror source and target are both '{rule.SourceInterfaceId}'.");

            if (hasSource && target != null && string.Equals(target.Type, "TwinCAT", StringComparison.OrdinalIgnoreCase))
            {
                Regex glob = GlobToRegex(rule.SignalPattern);
                foreach ((string name, _) in EnumerateSignals(byId[rule.SourceInterfaceId]))
                    if (!string.IsNullOrEmpty(name) && glob.IsMatch(name) && !IsAscii(name))
                        errors.Add($"Mirror into TwinCAT '{target.Id}' cannot type non-ASCII signal '{name}'.");
            }
        }

        foreach (SignalMapping mapping in cfg.Mappings)
        {
            if (!mapping.Enabled) continue;
            if (string.IsNullOrWhiteSpace(mapping.SourceSignal) ||
                string.IsNullOrWhiteSpace(mapping.DestSignal))
            {
                errors.Add("Mapping has an empty Source or Destination signal.");
                continue;
            }
            if (string.Equals(mapping.SourceSignal, mapping.DestSignal, StringComparison.Ordinal))
                errors.Add($"Mapping '{mapping.SourceSignal}' points to itself.");

            string? sourceType = FindConfiguredType(cfg, mapping.SourceSignal);
            string? destType   = FindConfiguredType(cfg, mapping.DestSignal);
            if (mapping.Mode.HasValue)
            {
                errors.AddRange(SignalMappingConversion.ModeErrors(mapping, sourceType, destType));
            }
            else
            {
                // Only checked when both sides resolved.
                if (sourceType != null && destType != null &&
                    !SignalCoercion.IsAllowed(sourceType, destType, mapping.Coercion, out string reason))
                    errors.Add($"Mapping '{mapping.SourceSignal}' → '{mapping.DestSignal}' is not runnable: {reason}.");
            }
        }

        errors.AddRange(SignalMappingConversion.BitWordErrors(cfg.Mappings));

        return errors;
    }

    /// <summary>
    /// Findings that do NOT block a save: duplicated mapping pairs and destinations
    /// driven by more than one source, so misconfigurations are visible before
    /// runtime instead of failing silently.
    /// </summary>
    public static IReadOnlyList<string> Warnings(ConnectConfig cfg)
    {
        List<string> warnings = new();

        // Exact duplicate pairs are reported once per extra entry.
        HashSet<(string, string)> pairsSeen = new();
        foreach (SignalMapping m in cfg.Mappings)
        {
            if (!m.Enabled || string.IsNullOrWhiteSpace(m.SourceSignal) ||
                string.IsNullOrWhiteSpace(m.DestSignal)) continue;
            if (!pairsSeen.Add((m.SourceSignal, m.DestSignal)))
                warnings.Add($"Mapping '{m.SourceSignal}' → '{m.DestSignal}' is listed more than once " +
                             "(delivery runs once; the signal is built only once).");
        }

        Dictionary<string, HashSet<string>> sourcesPerDest = new(StringComparer.Ordinal);
        foreach (SignalMapping m in cfg.Mappings)
        {
            if (!m.Enabled || string.IsNullOrWhiteSpace(m.SourceSignal) ||
                string.IsNullOrWhiteSpace(m.DestSignal)) continue;
            if (!sourcesPerDest.TryGetValue(m.DestSignal, out HashSet<string>? sources))
                sourcesPerDest[m.DestSignal] = sources = new(StringComparer.Ordinal);
            sources.Add(m.SourceSignal);
        }
        warnings.AddRange(sourcesPerDest
            .Where(kv => kv.Value.Count > 1 && !SignalMappingConversion.IsBitWord(cfg.Mappings, kv.Key))
            .Select(kv =>
                $"Destination '{kv.Key}' is driven by {kv.Value.Count} sources " +
                $"({string.Join(", ", kv.Value.OrderBy(x => x, StringComparer.Ordinal))}) — " +
                "delivered values overwrite each other. If unintended: remove the extra mapping(s) " +
                "(one target may deliberately be driven by many signals forming a group — #221)."));

        return warnings;
    }

    public static IReadOnlyList<string> ValidateStrict(ConnectConfig cfg)
    {
        List<string> errors = new(Validate(cfg));

        HashSet<string> mirrorIds = new(StringComparer.Ordinal);
        foreach (MirrorRule r in cfg.Mirrors)
            if (!string.IsNullOrEmpty(r.Id) && !mirrorIds.Add(r.Id))
                errors.Add($"Mirror id '{r.Id}' is duplicated; remove the duplicate Status entry.");

        HashSet<(string, string)> pairs = new();
        foreach (SignalMapping m in cfg.Mappings)
            if (m.Enabled && !string.IsNullOrWhiteSpace(m.SourceSignal) &&
                !string.IsNullOrWhiteSpace(m.DestSignal))
            {
                if (!pairs.Add((m.SourceSignal, m.DestSignal)))
                    errors.Add($"Mapping '{m.SourceSignal}' → '{m.DestSignal}' is listed more than once " +
                               "(delivery runs once; the signal is built only once).");
            }

        return errors;
    }

    /// <summary>
    /// Flattens an interface into (name, direction) using the same direction
    /// resolution the connectors use, covering both declaration sites: top-level
    /// signals and per-topic signals nested under MQTT topics.
    /// </summary>
    public static IEnumerable<(string Name, string Direction)> EnumerateSignals(InterfaceConfig iface)
    {
        foreach (SignalConfig s in iface.Signals)
            yield return (s.Name, SignalDirection.Resolve(s.Type, s.ProtocolAddress, s.DataType));
        foreach (MqttTopicConfig t in iface.Topics)
            foreach (SignalConfig s in t.Signals)
                yield return (s.Name, SignalDirection.Resolve(s.Type, s.ProtocolAddress, s.DataType));
    }

    private static Dictionary<string, InterfaceConfig> IndexById(ConnectConfig cfg)
    {
        Dictionary<string, InterfaceConfig> byId = new(StringComparer.Ordinal);
        foreach (InterfaceConfig i in cfg.Interfaces)
            if (!string.IsNullOrEmpty(i.Id)) byId[i.Id] = i;
        return byId;
    }

    /// <summary>Resolved direction of the first signal with this name across all interfaces, or null.</summary>
    private static string? FindConfiguredType(ConnectConfig cfg, string signalName)
    {
        foreach (InterfaceConfig i in cfg.Interfaces)
            foreach ((string name, string direction) in EnumerateSignals(i))
                if (string.Equals(name, signalName, StringComparison.Ordinal))
                    return direction;
        return null;
    }

    private static bool IsAscii(string s)
    {
        foreach (char ch in s)
            if (ch > 0x7F) return false;
        return true;
    }

    /// <summary>
    /// Glob-to-regex conversion: <c>*</c> matches any run of characters (also across
    /// dots), <c>?</c> matches one character, everything else is literal. Matching
    /// is case-sensitive and culture-invariant.
    /// </summary>
    private static Regex GlobToRegex(string glob)
    {
        // An unset pattern must match NOTHING: an undefined wildcard fails closed
        // rather than silently swallowing every signal on the source.
        if (string.IsNullOrEmpty(glob)) return MatchNothing;

        // Escape first (escapes the user's * and ? as \* and \?), then map the escaped
        // wildcards back onto their regex equivalents.
        string escaped = Regex.Escape(glob)
                              .Replace(@"\*", ".*")
                              .Replace(@"\?", ".");
        return new Regex("^" + escaped + "$", RegexOptions.CultureInvariant);
    }

    private static readonly Regex MatchNothing =
        new("$^", RegexOptions.CultureInvariant);
}

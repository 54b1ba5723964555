/*
 * Capture turns a live ConnectConfig into a frozen snapshot. Each interface is serialized to JSON,
 * and that text is both its fingerprint and the source of a detached copy; mirrors and mappings
 * are frozen the same way. A previous snapshot lets unchanged parts be reused rather than
 * deserialized again. Enabled mirror rules are grouped by target interface id. ComputeAffected
 * compares two snapshots and maps each affected interface id to a reason string.
 */
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using dalnebex.Connect.Config;

namespace dalnebex.Connect.Core
{
    internal sealed class ConfigSnapshot
    {
        /// <summary>
        /// Shared empty result, so RulesFor returns an empty list rather than null when a target
        /// has no rules.
        /// </summary>
        private static readonly IReadOnlyList<MirrorRuleImage> NoRules = System.Array.Empty<MirrorRuleImage>();
        /// <summary>
        /// Serialized mirror list, kept so the next Capture can compare the text and reuse this
        /// snapshot's View.Mirrors.
        /// </summary>
        private readonly string _mirrorsJson;
        private readonly string _mappingsJson;

        public ConnectConfig Root { get; }
        public long Revision { get; }
        public IReadOnlyList<InterfaceImage> Interfaces { get; }
        public IReadOnlyDictionary<string, InterfaceImage> ById { get; }
        /// <summary>
        /// Holds only enabled rules with a non-empty target, in the order they appear in
        /// config.Mirrors; ComputeAffected's comparison depends on that order.
        /// </summary>
        public IReadOnlyDictionary<string, List<MirrorRuleImage>> RulesByTarget { get; }
        /// <summary>
        /// Built from the frozen copies rather than the live lists, except WebDocument, which is
        /// taken from the root as is.
        /// </summary>
        public ConnectConfig View { get; }

        private ConfigSnapshot(ConnectConfig root, long revision, IReadOnlyList<InterfaceImage> interfaces,
            IReadOnlyDictionary<string, InterfaceImage> byId, IReadOnlyDictionary<string, List<MirrorRuleImage>> rules,
            ConnectConfig view, string mirrorsJson, string mappingsJson)
        {
            Root = root;
            Revision = revision;
            Interfaces = interfaces;
            ById = byId;
            RulesByTarget = rules;
            View = view;
            _mirrorsJson = mirrorsJson;
            _mappingsJson = mappingsJson;
        }

        public static ConfigSnapshot Capture(ConnectConfig config, long revision, ConfigSnapshot previous = null,
            System.Func<string, string> secretBlockReason = null)
        {
            // Keyed by object reference, and filled only when the previous snapshot came from this
            // same root instance, so images are reused only across captures of one config object.
            var byIdentity = new Dictionary<object, InterfaceImage>(ReferenceEqualityComparer.Instance);
            if (previous != null && ReferenceEquals(previous.Root, config))
                foreach (var img in previous.Interfaces)
                    byIdentity.TryAdd(img.Identity, img);

            var list = new List<InterfaceImage>();
            var byId = new Dictionary<string, InterfaceImage>(System.StringComparer.Ordinal);
            foreach (var ic in config.Interfaces ?? new List<InterfaceConfig>())
            {
                if (ic == null) continue;
                var json = JsonConvert.SerializeObject(ic);
                var block = secretBlockReason?.Invoke(ic.Id);
                InterfaceImage img;
                // Reuse needs both the same object and identical JSON, so an interface edited in
                // place gets a new image.
                if (byIdentity.TryGetValue(ic, out var prev) && string.Equals(prev.Fingerprint, json, System.StringComparison.Ordinal))
                {
                    // A reused image is copied only when its secret block reason changed;
                    // otherwise the same instance is kept.
                    img = prev is { SecretBlockReason: var old } && !string.Equals(old, block, System.StringComparison.Ordinal)
                        ? prev with { SecretBlockReason = block }
                        : prev;
                }
                else
                {
                    // Deserializing yields a new object, so later edits to ic do not reach the
                    // image.
                    var frozen = JsonConvert.DeserializeObject<InterfaceConfig>(json, ConfigDraft.ReplaceSettings);
                    img = new InterfaceImage(ic, frozen, frozen.Type ?? "", json, frozen.AllowWebToPlc, block);
                }
                list.Add(img);
                // Interfaces with a null id stay in the list but are not indexed; with duplicate
                // ids the first one wins in byId.
                if (img.Config.Id != null) byId.TryAdd(img.Config.Id, img);
            }

            string mirrorsJson = JsonConvert.SerializeObject(config.Mirrors ?? new List<MirrorRule>());
            // Unlike interfaces, the previous mirror list is reused whenever the JSON text
            // matches, even if the root object differs.
            var mirrors = previous != null && string.Equals(previous._mirrorsJson, mirrorsJson, System.StringComparison.Ordinal)
                ? previous.View.Mirrors
                : JsonConvert.DeserializeObject<List<MirrorRule>>(mirrorsJson, ConfigDraft.ReplaceSettings) ?? new List<MirrorRule>();

            string mappingsJson = JsonConvert.SerializeObject(config.Mappings ?? new List<SignalMapping>());
            var mappings = previous != null && string.Equals(previous._mappingsJson, mappingsJson, System.StringComparison.Ordinal)
                ? previous.View.Mappings
                : JsonConvert.DeserializeObject<List<SignalMapping>>(mappingsJson, ConfigDraft.ReplaceSettings) ?? new List<SignalMapping>();

            var rules = new Dictionary<string, List<MirrorRuleImage>>(System.StringComparer.Ordinal);
            foreach (var r in mirrors)
            {
                // Null source, pattern or prefix become "", so the value equality of the records
                // compares consistently.
                if (r == null || !r.Enabled || string.IsNullOrEmpty(r.TargetInterfaceId)) continue;
                if (!rules.TryGetValue(r.TargetInterfaceId, out var bucket)) rules[r.TargetInterfaceId] = bucket = new List<MirrorRuleImage>();
                bucket.Add(new MirrorRuleImage(r.SourceInterfaceId ?? "", r.SignalPattern ?? "", r.TopicPrefix ?? ""));
            }

            var view = new ConnectConfig
            {
                WebDocument = config.WebDocument,
                Interfaces = list.Select(i => i.Config).ToList(),
                Mirrors = mirrors,
                Mappings = mappings
            };
            return new ConfigSnapshot(config, revision, list, byId, rules, view, mirrorsJson, mappingsJson);
        }

        private IReadOnlyList<MirrorRuleImage> RulesFor(string targetId) =>
            RulesByTarget.TryGetValue(targetId, out var r) ? r : NoRules;

        public static Dictionary<string, string> ComputeAffected(ConfigSnapshot before, ConfigSnapshot after)
        {
            var affected = new Dictionary<string, string>(System.StringComparer.Ordinal);
            // Without a comparable earlier snapshot, every indexed interface is reported as added;
            // removed interfaces are not reported.
            if (before == null || !ReferenceEquals(before.Root, after.Root))
            {
                foreach (var id in after.ById.Keys) affected[id] = "interface added";
                return affected;
            }

            foreach (var (id, img) in after.ById)
            {
                // For a non-FMI interface that is still the same object, a changed AllowWebToPlc
                // gets its own reason, checked before the fingerprint test would report
                // "definition changed".
                if (!IsFmi(img.Type) && before.ById.TryGetValue(id, out var old) && old.Identity == img.Identity
                    && old.AllowWebToPlc != img.AllowWebToPlc)
                {
                    affected[id] = "AllowWebToPlc changed";
                    continue;
                }
                if (Structural(id, out var why)) { affected[id] = why; continue; }
                // Only sink-type interfaces go on to the mirror-rule comparison.
                if (!MirrorResolver.IsSinkType(img.Type)) continue;
                var beforeRules = before.RulesFor(id);
                var afterRules = after.RulesFor(id);
                // SequenceEqual compares the records by value and in order, so the same rules in a
                // different order count as "mirror rules changed".
                if (beforeRules.SequenceEqual(afterRules))
                {
                    // For example, with a rule from "A" to sink "B", removing A marks B "rule
                    // source changed" even though B's rules are equal.
                    foreach (var src in afterRules.Select(r => r.Source).Distinct(System.StringComparer.Ordinal))
                        if (Structural(src, out _)) { affected[id] = "rule source changed"; break; }
                }
                else
                    affected[id] = "mirror rules changed";
            }
            return affected;

            bool Structural(string id, out string reason)
            {
                reason = "";
                bool hadBefore = before.ById.TryGetValue(id, out var old);
                bool hasAfter = after.ById.TryGetValue(id, out var now);
                if (hadBefore != hasAfter)
                {
                    reason = hasAfter ? "interface added" : "interface removed";
                    return true;
                }
                if (!hasAfter) return false;
                // A different InterfaceConfig object under the same id counts as changed even when
                // its JSON is identical.
                if (now.Identity != old.Identity) { reason = "definition changed"; return true; }
                // For FMI interfaces that are still the same object, fingerprint differences are
                // ignored.
                if (IsFmi(now.Type)) return false;
                if (!string.Equals(now.Fingerprint, old.Fingerprint, System.StringComparison.Ordinal))
                {
                    reason = "definition changed";
                    return true;
                }
                return false;
            }
        }

        internal static bool IsFmi(string type) => string.Equals(type, "FMI", System.StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Identity is the live InterfaceConfig from the captured root and is used only for
        /// reference comparisons.
        /// </summary>
        internal sealed record InterfaceImage(
            object Identity,
            InterfaceConfig Config,
            string Type,
            string Fingerprint,
            bool AllowWebToPlc,
            string SecretBlockReason);

        internal sealed record MirrorRuleImage(string Source, string Pattern, string Prefix);
    }
}

using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using dalnebex.Connect.Config;

namespace dalnebex.Connect.Core
{
    /// <summary>
    /// Copy-on-write edit workspace over the live <see cref="ConnectConfig"/>. Interface entries are
    /// cloned only on first touch, so the live config stays unchanged until the draft is settled;
    /// rule lists are copied on first write.
    /// </summary>
    public sealed class ConfigDraft
    {
        private readonly ConnectConfig _live;
        private readonly List<InterfaceConfig> _interfaces;
        /// <summary>
        /// Stays null until the first MappingsForWrite call, and the JSON beside it is the snapshot
        /// taken at that moment. The mirror pair works the same way.
        /// </summary>
        private List<SignalMapping> _mappings;
        private string _mappingsJson;
        private List<MirrorRule> _mirrors;
        private string _mirrorsJson;

        // id → the live entry an editable instance replaced, with its pristine serialization so
        // a value-only edit revalidates to no-change
        private readonly Dictionary<string, (InterfaceConfig Clone, string Original)> _cloneOrigins =
            new Dictionary<string, (InterfaceConfig, string)>(System.StringComparer.Ordinal);

        // clones and instances created in this draft; Settle returns value-equal clones to their
        // live reference
        private readonly Dictionary<string, InterfaceConfig> _newObjects =
            new Dictionary<string, InterfaceConfig>(System.StringComparer.Ordinal);

        // live instances edited in place, with their pre-change serialization for revert
        private readonly Dictionary<string, (InterfaceConfig Instance, string Original)> _inPlace =
            new Dictionary<string, (InterfaceConfig, string)>(System.StringComparer.Ordinal);

        /// <summary>
        /// Ids the draft adds and ids it removes from the live set. RemoveInterface keeps an
        /// add-then-remove of a new id out of both.
        /// </summary>
        private readonly HashSet<string> _added = new HashSet<string>(System.StringComparer.Ordinal);
        private readonly HashSet<string> _removed = new HashSet<string>(System.StringComparer.Ordinal);

        internal ConfigDraft(ConnectConfig live)
        {
            _live = live;
            // A new list holding the live instances, so adding, removing or reordering here leaves
            // the live list alone.
            _interfaces = new List<InterfaceConfig>(live.Interfaces);
        }

        /// <summary>True when the edits would change the persisted config.</summary>
        public bool Changed =>
            _newObjects.Count > 0
            || _removed.Count > 0
            || _inPlace.Values.Any(e => Serialize(e.Instance) != e.Original)
            || (_mappings != null && Serialize(_mappings) != _mappingsJson)
            || (_mirrors != null && Serialize(_mirrors) != _mirrorsJson);

        // ---- read-only views (current draft state) ---------------------------------------------

        /// <summary>The draft's interfaces in order — live references until an edit replaces one,
        /// edited clones after.</summary>
        public IReadOnlyList<InterfaceConfig> Interfaces => _interfaces;

        /// <summary>
        /// The live list is returned until MappingsForWrite copies it.
        /// </summary>
        public IReadOnlyList<SignalMapping> Mappings => _mappings ?? _live.Mappings;
        public IReadOnlyList<MirrorRule> Mirrors => _mirrors ?? _live.Mirrors;

        /// <summary>Instances this draft has touched: clones and newly created instances, plus
        /// in-place instances whose content changed.</summary>
        public IEnumerable<InterfaceConfig> TouchedInterfaces =>
            _newObjects.Values.Concat(_inPlace.Values.Where(e => Serialize(e.Instance) != e.Original).Select(e => e.Instance));

        /// <summary>Interfaces the draft creates.</summary>
        public IReadOnlyCollection<string> AddedInterfaceIds => _added;

        /// <summary>Interfaces removed in this draft.</summary>
        public IReadOnlyCollection<string> RemovedInterfaceIds => _removed;

        // ---- navigation --------------------------------------------------------------------------

        public InterfaceConfig Find(string id) => _interfaces.Find(i => string.Equals(i.Id, id, System.StringComparison.Ordinal));

        /// <summary>The editable instance for an existing interface — cloned off the live entry on
        /// first call so the live config stays unchanged; null when unknown; throws when the
        /// interface was already handed out for in-place editing.</summary>
        public InterfaceConfig InterfaceForWrite(string id)
        {
            // Repeated calls return the same clone, and an added interface is returned as it is.
            if (_newObjects.TryGetValue(id, out var created))
                return created;
            // Within one draft, an id is either cloned or edited in place, never both.
            if (_inPlace.ContainsKey(id))
                throw new System.InvalidOperationException(
                    $"interface {id} was already modified in place for this change; an editable clone and a header edit cannot be mixed");
            var index = IndexOf(id);
            if (index < 0)
                return null;
            var original = _interfaces[index];
            var original_json = Serialize(original);
            // The JSON round trip is the deep copy, so only what Json.NET serializes is carried
            // over.
            var clone = JsonConvert.DeserializeObject<InterfaceConfig>(original_json);
            _interfaces[index] = clone;
            _newObjects[id] = clone;
            // Kept so that Settle can put the live reference back if the clone ends up unchanged.
            _cloneOrigins[id] = (original, original_json);
            return clone;
        }

        /// <summary>The editable instance for an existing interface — mutated in place (no clone).
        /// In-place instances are value-compared on Changed and can be reverted. Null when
        /// unknown.</summary>
        public InterfaceConfig InterfaceInPlace(string id)
        {
            // An id that is already cloned or added is handed out as that object and is not
            // tracked as in-place.
            if (_newObjects.TryGetValue(id, out var created))
                return created;
            if (_inPlace.TryGetValue(id, out var existing))
                return existing.Instance;
            var index = IndexOf(id);
            if (index < 0)
                return null;
            var instance = _interfaces[index];
            // The snapshot is taken once, at the first hand-out. Later calls return the same
            // instance without re-reading it, so Original always holds the pre-change content.
            _inPlace[id] = (instance, Serialize(instance));
            return instance;
        }

        /// <summary>True when the interface was handed out for in-place editing.</summary>
        public bool IsChangedInPlace(string id) => _inPlace.ContainsKey(id);

        /// <summary>True when the interface was created or cloned in this draft.</summary>
        public bool IsNewObject(string id) => _newObjects.ContainsKey(id);

        // ---- interfaces -------------------------------------------------------------------------

        /// <summary>Add a new instance; false on an empty or already-occupied id.</summary>
        public bool AddInterface(InterfaceConfig iface)
        {
            // The check runs against the draft list, so an id removed earlier in this draft can be
            // added again. It then counts as added rather than removed.
            if (string.IsNullOrEmpty(iface.Id) || IndexOf(iface.Id) >= 0)
                return false;
            _interfaces.Add(iface);
            _newObjects[iface.Id] = iface;
            _added.Add(iface.Id);
            _removed.Remove(iface.Id);
            return true;
        }

        /// <summary>Replace an existing instance by id; false when the id is unknown or the
        /// instance is edited in place. The first replacement records the live entry so an
        /// unchanged value can settle back to it.</summary>
        public bool ReplaceInterface(InterfaceConfig iface)
        {
            var index = IndexOf(iface.Id);
            if (index < 0 || _inPlace.ContainsKey(iface.Id)) // clone-replacing a value-tracked instance could never revert it
                return false;
            // Only the first replacement of a live entry records its origin. Added interfaces
            // never get one, so they never settle back.
            if (!_cloneOrigins.ContainsKey(iface.Id) && !_newObjects.ContainsKey(iface.Id))
            {
                var original = _interfaces[index];
                _cloneOrigins[iface.Id] = (original, Serialize(original));
            }
            _interfaces[index] = iface;
            _newObjects[iface.Id] = iface;
            return true;
        }

        /// <summary>Remove an instance; false when unknown or edited in place. Instances created
        /// and removed within one draft cancel out entirely.</summary>
        public bool RemoveInterface(string id)
        {
            var index = IndexOf(id);
            if (index < 0 || _inPlace.ContainsKey(id))
                return false;
            _interfaces.RemoveAt(index);
            _newObjects.Remove(id);
            _cloneOrigins.Remove(id);
            // Examples: a new "a" that is added then removed ends in neither set. A live "b" that
            // is removed ends in _removed. A live "c" that is removed, re-added and removed again
            // also ends in _removed, because the live set still holds it.
            if (!_added.Remove(id) || _live.Interfaces.Any(i => string.Equals(i.Id, id, System.StringComparison.Ordinal)))
                _removed.Add(id);
            return true;
        }

        // ---- rules ------------------------------------------------------------------------------

        /// <summary>Copy-on-first-write access to the mapping rules, for the editors.</summary>
        public List<SignalMapping> MappingsForWrite()
        {
            if (_mappings == null)
            {
                // The snapshot is taken before the copy. The new list holds the live rule objects
                // themselves.
                _mappingsJson = Serialize(_live.Mappings);
                _mappings = new List<SignalMapping>(_live.Mappings);
            }
            return _mappings;
        }

        /// <summary>Copy-on-first-write access to the mirror rules, for the editors.</summary>
        public List<MirrorRule> MirrorsForWrite()
        {
            if (_mirrors == null)
            {
                _mirrorsJson = Serialize(_live.Mirrors);
                _mirrors = new List<MirrorRule>(_live.Mirrors);
            }
            return _mirrors;
        }

        // ---- settle -----------------------------------------------------------------------------

        /// <summary>Clones whose content equals the original settle back to their live
        /// references; edited rule lists equal to their originals settle back to null.</summary>
        internal void Settle()
        {
            // ToArray allows entries to be removed from the dictionaries during the loop.
            foreach (var entry in _cloneOrigins.ToArray())
            {
                var (original, originalJson) = entry.Value;
                // Compared as JSON text, so a clone that is edited and then edited back counts as
                // unchanged, and the live reference returns.
                if (_newObjects.TryGetValue(entry.Key, out var current) && Serialize(current) == originalJson)
                {
                    var index = IndexOf(entry.Key);
                    if (index >= 0)
                        _interfaces[index] = original;
                    _newObjects.Remove(entry.Key);
                    _cloneOrigins.Remove(entry.Key);
                }
            }
            // An unchanged rule list drops back to null, so Mappings and Changed read the live
            // list again.
            if (_mappings != null && Serialize(_mappings) == _mappingsJson)
            {
                _mappings = null;
                _mappingsJson = null;
            }
            if (_mirrors != null && Serialize(_mirrors) == _mirrorsJson)
            {
                _mirrors = null;
                _mirrorsJson = null;
            }
        }

        /// <summary>Restore in-place-edited instances to their pre-change content via a populate —
        /// the instance identity must stay. True when anything was reverted.</summary>
        internal bool RevertInPlace()
        {
            var reverted = false;
            foreach (var (instance, original) in _inPlace.Values)
            {
                if (Serialize(instance) != original)
                {
                    // PopulateObject keeps the instance itself, which the live config still
                    // references.
                    JsonConvert.PopulateObject(original, instance, ReplaceSettings);
                    reverted = true;
                }
            }
            return reverted;
        }

        /// <summary>Replacement set for an atomic apply: the draft interfaces with the draft rules;
        /// unedited rule lists are copies of the live ones.</summary>
        internal ConnectConfig ToCandidate() => new ConnectConfig
        {
            Interfaces = _interfaces,
            Mappings = _mappings ?? new List<SignalMapping>(_live.Mappings),
            Mirrors = _mirrors ?? new List<MirrorRule>(_live.Mirrors),
        };

        /// <summary>The pre-change view: the live instances, with this draft's in-place edited
        /// ones replaced by copies of their pristine pre-change content.</summary>
        internal ConnectConfig ToBefore()
        {
            // Starts from the live list because in-place edits already sit in the live instances.
            // Those instances are swapped for fresh copies of their snapshots.
            var interfaces = new List<InterfaceConfig>(_live.Interfaces);
            for (var i = 0; i < interfaces.Count; i++)
            {
                // Only applies when the live entry is still the very instance that was handed out.
                if (_inPlace.TryGetValue(interfaces[i].Id, out var entry) && ReferenceEquals(entry.Instance, interfaces[i]))
                    interfaces[i] = JsonConvert.DeserializeObject<InterfaceConfig>(entry.Original);
            }
            return new ConnectConfig
            {
                Interfaces = interfaces,
                Mappings = new List<SignalMapping>(_live.Mappings),
                Mirrors = new List<MirrorRule>(_live.Mirrors),
            };
        }

        private int IndexOf(string id) => _interfaces.FindIndex(i => string.Equals(i.Id, id, System.StringComparison.Ordinal));

        /// <summary>
        /// Default Json.NET text is the equality measure for every change check here: identical
        /// text means unchanged.
        /// </summary>
        private static string Serialize(object value) => JsonConvert.SerializeObject(value);

        // Nested objects and collections are replaced rather than merged into, so a revert
        // restores the snapshot's lists exactly.
        internal static readonly JsonSerializerSettings ReplaceSettings = new JsonSerializerSettings { ObjectCreationHandling = ObjectCreationHandling.Replace };
    }

    /// <summary>The context handed to config-change validators: the editable <see cref="Draft"/>,
    /// its <see cref="Candidate"/> projection, the pre-change view <see cref="Before"/>, and the
    /// whole-set preflights.</summary>
    public sealed class ConfigValidationContext
    {
        /// <summary>
        /// Each preflight runs on demand for whichever config a validator passes in, whether
        /// Candidate or Before.
        /// </summary>
        private readonly System.Func<ConnectConfig, SignalLimitPreflightResult> _signalLimit;
        private readonly System.Func<ConnectConfig, InterfaceAllowListPreflightResult> _allowList;

        internal ConfigValidationContext(
            ConfigDraft draft,
            ConnectConfig candidate,
            ConnectConfig before,
            System.Func<ConnectConfig, SignalLimitPreflightResult> signalLimit,
            System.Func<ConnectConfig, InterfaceAllowListPreflightResult> allowList)
        {
            Draft = draft;
            Candidate = candidate;
            Before = before;
            _signalLimit = signalLimit;
            _allowList = allowList;
        }

        /// <summary>The editable draft over the live config (see <see cref="Candidate"/>).</summary>
        public ConfigDraft Draft { get; }

        /// <summary>The draft projected onto the config shape — for validators against the full
        /// config. Treat as read-only; edit through <see cref="Draft"/>.</summary>
        public ConnectConfig Candidate { get; }

        /// <summary>The live config with this change's in-place writes reverted.</summary>
        public ConnectConfig Before { get; }

        /// <summary>Whole-set signal-limit judgment over a full config projection.</summary>
        public SignalLimitPreflightResult SignalLimit(ConnectConfig config) => _signalLimit(config);

        /// <summary>Whole-set allow-list judgment over a full config projection.</summary>
        public InterfaceAllowListPreflightResult AllowList(ConnectConfig config) => _allowList(config);
    }
}

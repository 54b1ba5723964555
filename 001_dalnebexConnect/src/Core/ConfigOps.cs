using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using dalnebex.Connect.Api;
using dalnebex.Connect.Config;
using dalnebex.Connect.Protocols.Fmi;

namespace dalnebex.Connect.Core;

/// <summary>
/// Delta editing on a draft configuration: each op of a batch is checked, applied to the draft
/// and reported with one result per op. An op that changes nothing is reported as unchanged,
/// decided by comparing the serialized JSON of both sides.
/// </summary>
public static class ConfigOps
{
    /// <summary>
    /// Counted over all signal lists of one op.
    /// </summary>
    public const int MaxSignalsPerOp = 20000;
    /// <summary>
    /// 262144 is 256 × 1024 characters.
    /// </summary>
    public const int MaxPatchChars = 262144;

    /// <summary>The op names Apply accepts.</summary>
    public static readonly IReadOnlyList<string> Names =
    [
        ConfigOpNames.SignalUpsert,
        ConfigOpNames.SignalRemove,
        ConfigOpNames.InterfaceAdd,
        ConfigOpNames.InterfacePatch,
        ConfigOpNames.InterfaceReplace,
        ConfigOpNames.InterfaceRemove,
        ConfigOpNames.InterfacePatchInPlace,
        ConfigOpNames.ContainerReplace,
        ConfigOpNames.MirrorUpsert,
        ConfigOpNames.MirrorRemove,
        ConfigOpNames.MappingUpsert,
        ConfigOpNames.MappingRemove
    ];

    // Patches deserialize a partial object onto the target;
    // explicit nulls are merged, and the string fields are normalized to "" afterwards.
    // arrays are replaced wholesale (a variable list is not merged item by item).
    private static readonly JsonMergeSettings MergeSettings = new()
    {
        MergeArrayHandling = MergeArrayHandling.Replace,
        MergeNullValueHandling = MergeNullValueHandling.Merge,
        PropertyNameComparison = StringComparison.OrdinalIgnoreCase,
    };

    // unknown keys in an interface patch are rejected instead of being dropped silently.
    private static readonly JsonSerializer StrictReader = JsonSerializer.Create(new JsonSerializerSettings
    {
        MissingMemberHandling = MissingMemberHandling.Error,
        ObjectCreationHandling = ObjectCreationHandling.Replace,
    });

    // properties the editor no longer sends, but which may still be in a persisted config: a patch
    // carrying them would trip the strict reader, so they are dropped from the patch before the merge.
    private static readonly Dictionary<string, string[]> RemovedLegacyFields =
        new(StringComparer.OrdinalIgnoreCase)
        {
            ["settings"] = ["reactOnSet"],
        };

    /// <summary>
    /// Applies a batch to a draft config and reports one result per op; the returned notes describe the rejected ops.
    /// <paramref name="fmuMeta"/> resolves an FMU's metadata by its SHA-256; without it, in-place start override changes are rejected.
    /// </summary>
    public static Func<ConfigDraft, IReadOnlyList<string>> Plan(IReadOnlyList<ConfigOpRequest> ops, List<ConfigOpResult> results,
        Func<string, FmuMeta?>? fmuMeta = null)
    {
        return draft =>
        {
            // The closure may run more than once; results is cleared so it holds only the latest
            // run. Ops apply one after another to the same draft, so a later op sees the effect of
            // earlier ones and a rejected op undoes nothing.
            results.Clear();
            var notes = new List<string>();
            for (var i = 0; i < ops.Count; i++)
            {
                // A null entry becomes an empty request, so it is still reported in its own slot
                // instead of throwing.
                var op = ops[i] ?? new ConfigOpRequest();
                ConfigOpResult result;
                try
                {
                    var error = LimitError(op);
                    result = error == null ? Apply(draft, i, op, fmuMeta) : Fail(i, op, error);
                }
                catch (JsonException ex)
                {
                    // Only Newtonsoft's JsonException is caught, which covers unparsable patch
                    // text and the strict reader's unknown-key error. Any other exception leaves
                    // the closure and ends the batch, with the ops already applied left in the
                    // draft and in results.
                    result = Fail(i, op, "bad patch: " + ex.Message);
                }

                results.Add(result);
                // Only rejected ops get a note.
                if (result.Error != null)
                    notes.Add($"op {i} {op.Op} {Describe(op)}: {result.Error}");
            }

            return notes;
        };
    }

    private static string Describe(ConfigOpRequest op)
    {
        // The first non-null candidate wins in this order; an empty string still wins over later
        // ones.
        var id = op.InterfaceId ?? op.Interface?.Id ?? op.Mirror?.Id ?? op.Id
                 ?? op.Mapping?.SourceSignal ?? op.SourceSignal;
        // Interface "a1", topic "t" and name "x" give " (a1/t/x)"; with neither id nor name the
        // text is empty.
        return string.IsNullOrEmpty(id) && op.Name == null
            ? ""
            : $" ({id}{(op.Topic != null ? "/" + op.Topic : "")}"
              + $"{(op.Name != null ? "/" + op.Name : "")})";
    }

    // every size limit on an op, in one place
    private static string? LimitError(ConfigOpRequest op)
    {
        // Every signal list the op carries is counted, loose and per topic: 15000 loose plus 6000
        // in topics is 21000 and is rejected. The check runs for every op before its kind is
        // looked at.
        var signals = (op.Signals?.Count ?? 0) + (op.TopicConfig?.Signals?.Count ?? 0);
        var iface = op.Interface;
        if (iface != null)
            signals += (iface.Signals?.Count ?? 0) + (iface.Topics?.Sum(t => t?.Signals?.Count ?? 0) ?? 0);
        if (signals > MaxSignalsPerOp)
            return $"{signals} signals exceeds this op's {MaxSignalsPerOp} cap "
                   + "— one signal op is PLC territory; use the batch apply, or the ConfigCore signals file > 1 MB";
        // Undefined means no patch was given. The length is counted in characters of the raw JSON
        // text, not in bytes.
        if (op.Patch is { ValueKind: not System.Text.Json.JsonValueKind.Undefined }
            && op.Patch.Value.GetRawText().Length > MaxPatchChars)
            return $"patch exceeds {MaxPatchChars} chars — use the batch apply, or the ConfigCore signals file";
        return null;
    }

    private static ConfigOpResult Apply(ConfigDraft draft, int index, ConfigOpRequest op, Func<string, FmuMeta?>? fmuMeta) => op.Op switch
    {
        ConfigOpNames.SignalUpsert => SignalUpsert(draft, index, op),
        ConfigOpNames.SignalRemove => SignalRemove(draft, index, op),
        ConfigOpNames.InterfaceAdd => InterfaceAdd(draft, index, op),
        ConfigOpNames.InterfacePatch => InterfacePatch(draft, index, op, false, fmuMeta),
        ConfigOpNames.InterfaceReplace => InterfaceReplace(draft, index, op),
        ConfigOpNames.InterfacePatchInPlace => InterfacePatch(draft, index, op, true, fmuMeta),
        ConfigOpNames.InterfaceRemove => InterfaceRemove(draft, index, op),
        ConfigOpNames.ContainerReplace => ContainerReplace(draft, index, op),
        ConfigOpNames.MirrorUpsert => MirrorUpsert(draft, index, op),
        ConfigOpNames.MirrorRemove => MirrorRemove(draft, index, op),
        ConfigOpNames.MappingUpsert => MappingUpsert(draft, index, op),
        ConfigOpNames.MappingRemove => MappingRemove(draft, index, op),
        _ => Fail(index, op, "unknown op " + op.Op + " (expected one of " + string.Join(", ", Names) + ")"),
    };

    // ---------------- signals: partial-patch semantics over one signals container ----------------

    /// <summary>
    /// Creates or partially patches one signal. Only addressing + name are required; absent fields keep
    /// the old value. Creating a signal also requires a type.
    /// </summary>
    private static ConfigOpResult SignalUpsert(ConfigDraft draft, int index, ConfigOpRequest op)
    {
        if (string.IsNullOrWhiteSpace(op.Name))
            return Fail(index, op, "missing name");
        // A null type keeps the current one; only an explicit blank type is an error.
        if (op.Type != null && string.IsNullOrWhiteSpace(op.Type))
            return Fail(index, op, "type must not be empty/whitespace");
        if (!TryParseAddressMode(op.AddressMode, out var mode))
            return Fail(index, op, "address_mode " + op.AddressMode + " is none of FillEmpty, Overwrite (MergeValues is a mirrors value)");
        var (container, locateError) = Locate(draft, op);
        if (locateError != null)
            return Fail(index, op, locateError);
        // Signal ops and container_replace refuse an interface with in-place changes; the in-place
        // patch itself does not check this.
        var lockedError = Locked(draft, op.InterfaceId);
        if (lockedError != null)
            return Fail(index, op, lockedError);
        var at = container!.FindIndex(s => string.Equals(s.Name, op.Name, StringComparison.Ordinal));
        if (at < 0)
        {
            // without type no new signal is invented: a type that came from nowhere would be false data presented as actual configuration.
            if (string.IsNullOrWhiteSpace(op.Type))
                return Fail(index, op, $"{op.Name} is not in interface {op.InterfaceId} yet — create requires a type");
            // A new signal takes the given address whatever the address mode; a missing address
            // becomes "".
            var created = new SignalConfig { Name = op.Name, Type = op.Type, ProtocolAddress = op.ProtocolAddress ?? "" };
            ApplyFields(created, op);
            WritableContainer(draft, op).Add(created);
            return new ConfigOpResult(index, op.Op, ConfigOpStatus.Added);
        }

        var current = container[at];
        // Dry run first, so WritableContainer is reached only when a field really differs and a
        // no-op upsert never takes a writable copy of the interface. The index found here in the
        // read view is reused on that copy below, which relies on the copy keeping the signal
        // order.
        var (changed, droppedAddress) = Patch(current, op, mode, write: false);
        // A kept address alone is no change, so an Unchanged result can still carry AddressKept.
        if (!changed)
            return new ConfigOpResult(index, op.Op, ConfigOpStatus.Unchanged, AddressKept: droppedAddress);
        Patch(WritableContainer(draft, op)[at], op, mode, write: true);
        return new ConfigOpResult(index, op.Op, ConfigOpStatus.Updated, AddressKept: droppedAddress);
    }

    /// <summary>
    /// Applies the set fields to s. With write == false nothing is changed and only the outcome is reported.
    /// Returns whether a field differed, and whether a differing address was kept because the address mode
    /// does not overwrite an existing address.
    /// </summary>
    private static (bool Changed, bool AddressPreserved) Patch(SignalConfig s, ConfigOpRequest op, AddressMerge mode, bool write)
    {
        var changed = false;
        var droppedAddress = false;
        if (op.ProtocolAddress != null)
        {
            // FillEmpty writes only into an empty address: stored "A" with requested "B" keeps "A"
            // and reports the address as kept. A mode other than Overwrite or FillEmpty never
            // writes the address.
            var overwrite = mode == AddressMerge.Overwrite
                            || (mode == AddressMerge.FillEmpty && string.IsNullOrEmpty(s.ProtocolAddress));
            if (overwrite)
                Set(s.ProtocolAddress, op.ProtocolAddress, v => s.ProtocolAddress = v);
            else
                droppedAddress = !string.Equals(s.ProtocolAddress, op.ProtocolAddress, StringComparison.Ordinal);
        }

        if (op.Type != null)
            Set(s.Type, op.Type, v => s.Type = v);
        if (op.DataType != null)
            Set(s.DataType, op.DataType, v => s.DataType = v);
        if (op.Comment != null)
            Set(s.Comment, op.Comment, v => s.Comment = v);

        if (op.Record is { } record && s.Record != record)
        {
            changed = true;
            if (write) s.Record = record;
        }

        if (op.SubscribeValue is { } subscribe && s.SubscribeValue != subscribe)
        {
            changed = true;
            if (write) s.SubscribeValue = subscribe;
        }

        if (op.PollValue is { } poll && s.PollValue != poll)
        {
            changed = true;
            if (write) s.PollValue = poll;
        }

        if (op.PollCycleMs is { } cycle && s.PollCycleMs != cycle)
        {
            changed = true;
            if (write) s.PollCycleMs = cycle;
        }

        return (changed, droppedAddress);

        void Set(string? current, string value, Action<string> assign)
        {
            if (string.Equals(current, value, StringComparison.Ordinal))
                return;
            changed = true;
            if (write) assign(value);
        }
    }

    private static ConfigOpResult SignalRemove(ConfigDraft draft, int index, ConfigOpRequest op)
    {
        if (string.IsNullOrWhiteSpace(op.Name))
            return Fail(index, op, "missing name");
        var (container, locateError) = Locate(draft, op);
        if (locateError != null)
            return Fail(index, op, locateError);
        var lockedError = Locked(draft, op.InterfaceId);
        if (lockedError != null)
            return Fail(index, op, lockedError);
        var at = container!.FindIndex(s => string.Equals(s.Name, op.Name, StringComparison.Ordinal));
        if (at < 0)
            return new ConfigOpResult(index, op.Op, ConfigOpStatus.Unchanged);
        WritableContainer(draft, op).RemoveAt(at);
        return new ConfigOpResult(index, op.Op, ConfigOpStatus.Removed);
    }

    /// <summary>
    /// The container a signal op addresses: the loose signal list of an interface, or -- with topic -- one topic of it.
    /// </summary>
    private static (List<SignalConfig>? Container, string? Error) Locate(ConfigDraft draft, ConfigOpRequest op)
    {
        if (string.IsNullOrWhiteSpace(op.InterfaceId))
            return (null, "missing interface_id");
        var iface = draft.Find(op.InterfaceId);
        if (iface == null)
            return (null, "no interface " + op.InterfaceId);
        var container = Container(iface, op.Topic);
        if (container == null)
            return (null, $"no topic {op.Topic} in interface {op.InterfaceId}");
        // topic omitted: the topics are searched too, so a topic signal is not taken as missing
        // and created a second time in the loose signal list.
        if (op.Topic == null && iface.Topics.Any(tp => tp.Signals.Any(s =>
                string.Equals(s.Name, op.Name, StringComparison.Ordinal))))
            return (null, $"{op.Name} is a topic signal of interface {op.InterfaceId} — name its topic"
                          + " (missing topic does not find topic signals)");
        // A name held both loosely and in a topic cannot be addressed without a topic: the topic
        // search above rejects it even when the loose list also has it.
        return (container, null);
    }

    /// <summary>
    /// Rejects signal edits on an interface that has in-place changes.
    /// </summary>
    private static string? Locked(ConfigDraft draft, string? interfaceId) => draft.IsChangedInPlace(interfaceId)
        ? "interface " + interfaceId + " is in place-changed — apply, restart, or discard the changes first"
        : null;

    /// <summary>The container a signal op edits, taken from the writable copy of the interface.</summary>
    private static List<SignalConfig> WritableContainer(ConfigDraft draft, ConfigOpRequest op) =>
        Container(draft.InterfaceForWrite(op.InterfaceId!), op.Topic)!;

    private static List<SignalConfig>? Container(InterfaceConfig iface, string? topic) =>
        topic != null ? iface.Topics.Find(t => string.Equals(t.Topic, topic, StringComparison.Ordinal))?.Signals
                      : iface.Signals;

    private static bool TryParseAddressMode(string? text, out AddressMerge mode)
    {
        mode = AddressMerge.FillEmpty;
        // No mode given means FillEmpty.
        if (string.IsNullOrEmpty(text))
            return true;
        // Numeric text is refused because Enum.TryParse accepts numbers even without a named
        // member; IsDefined also refuses comma-joined names whose combination is no member. Names
        // are matched ignoring case.
        return !int.TryParse(text, out _)
            && Enum.TryParse(text, true, out mode)
            && Enum.IsDefined(mode);
    }

    private static void ApplyFields(SignalConfig s, ConfigOpRequest op)
    {
        if (op.DataType != null)
            s.DataType = op.DataType;
        if (op.Comment != null)
            s.Comment = op.Comment;
        if (op.Record.HasValue)
            s.Record = op.Record.Value;
        if (op.SubscribeValue.HasValue)
            s.SubscribeValue = op.SubscribeValue.Value;
        if (op.PollValue.HasValue)
            s.PollValue = op.PollValue.Value;
        if (op.PollCycleMs.HasValue)
            s.PollCycleMs = op.PollCycleMs.Value;
    }

    // ---------------- interfaces, mirrors, mappings ----------------

    /// <summary>
    /// Deep equality by comparing the serialized JSON of both sides.
    /// </summary>
    private static bool SameJson(object? a, object? b) =>
        JsonConvert.SerializeObject(a) == JsonConvert.SerializeObject(b);

    private static ConfigOpResult InterfaceAdd(ConfigDraft draft, int index, ConfigOpRequest op)
    {
        if (op.Interface == null)
            return Fail(index, op, "missing interface object");
        var iface = op.Interface;
        ConfigEndpoints.NormalizeNullSignalStrings(iface);
        if (string.IsNullOrEmpty(iface.Id))
            iface.Id = Guid.NewGuid().ToString("N")[..8];
        if (string.IsNullOrWhiteSpace(iface.Type))
            return Fail(index, op, "missing type");
        if (!draft.AddInterface(iface))
            return Fail(index, op, "interface id " + iface.Id + " already exists");
        return new ConfigOpResult(index, op.Op, ConfigOpStatus.Added, Id: iface.Id);
    }

    private static ConfigOpResult InterfaceReplace(ConfigDraft draft, int index, ConfigOpRequest op)
    {
        if (op.Interface == null)
            return Fail(index, op, "missing interface object");
        // A non-empty interface_id wins over the object's id, and the object is given that id.
        var id = !string.IsNullOrEmpty(op.InterfaceId) ? op.InterfaceId : op.Interface.Id;
        if (string.IsNullOrEmpty(id))
            return Fail(index, op, "missing interface_id");
        var iface = op.Interface;
        iface.Id = id;
        ConfigEndpoints.NormalizeNullSignalStrings(iface);
        // Checked first so a missing interface is reported as missing rather than as having
        // unapplied changes.
        if (draft.Find(id) == null)
            return Fail(index, op, "no interface " + id);
        if (!draft.ReplaceInterface(iface))
            return Fail(index, op, "interface " + id + " cannot be changed while its changes are unapplied");
        return new ConfigOpResult(index, op.Op, ConfigOpStatus.Updated, Id: id);
    }

    private static ConfigOpResult InterfaceRemove(ConfigDraft draft, int index, ConfigOpRequest op)
    {
        if (string.IsNullOrWhiteSpace(op.InterfaceId))
            return Fail(index, op, "missing interface_id");
        // Removing an absent interface is reported as Unchanged, so a repeated remove does not
        // fail; the other remove ops behave the same.
        if (draft.Find(op.InterfaceId) == null)
            return new ConfigOpResult(index, op.Op, ConfigOpStatus.Unchanged, Id: op.InterfaceId);
        if (!draft.RemoveInterface(op.InterfaceId))
            return Fail(index, op, "interface " + op.InterfaceId + " cannot be changed while its changes are unapplied");
        return new ConfigOpResult(index, op.Op, ConfigOpStatus.Removed, Id: op.InterfaceId);
    }

    /// <summary>
    /// Drops properties the editor no longer sends from a patch, before the strict reader sees them.
    /// </summary>
    private static void DropRemovedLegacyFields(JObject patch)
    {
        foreach (var (settings, fields) in RemovedLegacyFields)
        {
            // The dictionary key names a top-level object property and its values the nested
            // properties to drop; a missing or non-object property is skipped.
            if (patch.Properties().FirstOrDefault(p => string.Equals(p.Name, settings, StringComparison.OrdinalIgnoreCase))?.Value is not JObject s)
                continue;
            // ToList takes the matches first, because removing a property while enumerating
            // Properties() would modify the collection being enumerated.
            foreach (var p in s.Properties().Where(p => fields.Contains(p.Name, StringComparer.OrdinalIgnoreCase)).ToList())
                p.Remove();
        }
    }

    /// <summary>
    /// A deliberately partial patch, merged onto the stored interface; the patch never changes the id.
    /// inPlace changes a running FMI interface without a restart: only an interface that is not new in this draft
    /// qualifies, and only its FMU start overrides may differ.
    /// </summary>
    private static ConfigOpResult InterfacePatch(ConfigDraft draft, int index, ConfigOpRequest op, bool inPlace, Func<string, FmuMeta?>? fmuMeta)
    {
        if (string.IsNullOrWhiteSpace(op.InterfaceId))
            return Fail(index, op, "missing interface_id");
        if (op.Patch is not { ValueKind: System.Text.Json.JsonValueKind.Object })
            return Fail(index, op, "interface_patch needs a patch object");
        var current = draft.Find(op.InterfaceId);
        if (current == null)
            return Fail(index, op, "no interface " + op.InterfaceId);
        if (inPlace && !string.Equals(current.Type, "fmi", StringComparison.OrdinalIgnoreCase))
            return Fail(index, op, $"interface {op.InterfaceId} is a {current.Type} interface — only FMI interfaces are changed in place");
        if (inPlace && draft.IsNewObject(op.InterfaceId))
            return Fail(index, op, $"interface {op.InterfaceId} was added in this draft — apply and restart first, then change it in place");

        var patch = JObject.Parse(op.Patch.Value.GetRawText());
        // An id in the patch is allowed only as a string equal to the addressed id, compared
        // ordinally so case matters; it is then removed so the merge cannot change the id.
        if (patch.Properties().FirstOrDefault(p => string.Equals(p.Name, "id", StringComparison.OrdinalIgnoreCase)) is { } idProp)
        {
            if (idProp.Value.Type != JTokenType.String || (string?)idProp.Value != op.InterfaceId)
                return Fail(index, op, "interface id is fixed — rename by remove + add, not by patch");
            idProp.Remove();
        }

        // Must run before the strict reader, which would reject these fields as unknown.
        DropRemovedLegacyFields(patch);

        // The merge works on a serialized copy of the current interface, so a patch that then
        // fails the strict reader has not touched the stored object.
        var merged = JObject.FromObject(current);
        merged.Merge(patch, MergeSettings);
        var result = merged.ToObject<InterfaceConfig>(StrictReader)!;
        result.Id = current.Id;  // defensive -- stripped above already
        ConfigEndpoints.NormalizeNullSignalStrings(result);

        // Compared before the in-place rules, so a patch that changes nothing is reported
        // unchanged even where an in-place change would be refused.
        if (SameJson(result, current))
            return new ConfigOpResult(index, op.Op, ConfigOpStatus.Unchanged, Id: current.Id);
        if (inPlace)
        {
            // This call rewrites the accepted start overrides in result into canonical form, which
            // is why result is compared with current a second time.
            var violation = LiveOnlyViolation(current, result, fmuMeta);
            if (violation != null)
                return Fail(index, op, violation);
            // the start overrides are now in canonical form, which may leave nothing changed
            if (SameJson(result, current))
                return new ConfigOpResult(index, op.Op, ConfigOpStatus.Unchanged, Id: current.Id);
            var target = draft.InterfaceInPlace(op.InterfaceId)!;
            // In place, the values are written into the existing object the draft hands out
            // instead of replacing the interface; Id already matches.
            JsonConvert.PopulateObject(JsonConvert.SerializeObject(result), target, ConfigDraft.ReplaceSettings);
        }
        else if (!draft.ReplaceInterface(result))
            return Fail(index, op, "interface " + op.InterfaceId + " cannot be changed while its changes are unapplied");
        return new ConfigOpResult(index, op.Op, ConfigOpStatus.Updated, Id: current.Id);
    }

    /// <summary>
    /// Rejects an in-place change that touches more than the FMU start overrides, or start overrides the FMU does not
    /// allow to change during a run. Accepted values are written back in canonical form into result's start overrides.
    /// </summary>
    private static string? LiveOnlyViolation(InterfaceConfig live, InterfaceConfig result, Func<string, FmuMeta?>? fmuMeta)
    {
        // Everything except fmi.startOverrides must be deep equal. The first difference is named
        // by its path, e.g. a changed Fmi.FmuSha256 is reported as "fmi.fmuSha256".
        var differs = FirstDifference(WithoutOverrides(live), WithoutOverrides(result), "");
        if (differs != null)
            return "in place changes only the FMU start overrides; apply and restart to change " + differs;
        var liveOverrides = live.Fmi?.StartOverrides ?? new Dictionary<string, string>();
        var resultOverrides = result.Fmi?.StartOverrides ?? new Dictionary<string, string>();
        // The metadata is looked up by the live interface's hash. With an empty hash or no
        // fmuMeta, meta stays null.
        var sha = live.Fmi?.FmuSha256 ?? "";
        var meta = !string.IsNullOrEmpty(sha) ? fmuMeta?.Invoke(sha) : null;
        // compared in canonical form, so a value spelled differently is no change
        var before = CanonicalOverrides(liveOverrides, meta);
        var after = CanonicalOverrides(resultOverrides, meta);
        // A key on one side only counts as changed, so adding and removing an override both need a
        // writable variable. Ordinal sorting makes the first reported error the same on every run.
        var changed = before.Keys.Union(after.Keys, StringComparer.Ordinal)
            .Where(k => !before.TryGetValue(k, out var a) || !after.TryGetValue(k, out var b) || a != b)
            .OrderBy(k => k, StringComparer.Ordinal).ToList();
        if (changed.Count == 0)
            return null;
        // Reached only when something changed: without metadata every override change is refused.
        if (meta == null)
            return "in place changes to FMU start overrides need a parsable local " + sha + ".fmu to validate the editable variables";
        foreach (var name in changed)
        {
            var variable = meta.Variables.FirstOrDefault(v => string.Equals(v.Name, name, StringComparison.Ordinal));
            if (variable == null)
                return $"start override {name}: the FMU has no such model variable";
            if (!FmiStartOverrideRules.IsLiveWritable(variable))
                return $"start override {name} ({variable.Causality}/{variable.Variability}) is not editable during a run";
            // A removed override is checked only for existence and writability; only values still
            // present are normalized and written back.
            if (resultOverrides.TryGetValue(name, out var value))
            {
                if (!FmiStartOverrideRules.TryNormalize(variable, value, out var normalized, out var complaint))
                    return $"start override {name}: {complaint}";
                resultOverrides[name] = normalized;
            }
        }
        return null;
    }

    /// <summary>
    /// The start overrides with each value normalized where the FMU's variable is known;
    /// values the rules do not understand stay as they are.
    /// </summary>
    private static Dictionary<string, string> CanonicalOverrides(Dictionary<string, string> map, FmuMeta? meta)
    {
        var result = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var (name, raw) in map)
        {
            var variable = meta?.Variables.FirstOrDefault(v => string.Equals(v.Name, name, StringComparison.Ordinal));
            // A variable the FMU lacks, or a value the rules cannot normalize, keeps its raw text,
            // so such values compare as exact strings.
            result[name] = variable != null && FmiStartOverrideRules.TryNormalize(variable, raw, out var normalized, out _)
                ? normalized
                : raw;
        }
        return result;
    }

    /// <summary>The interface with its start overrides removed -- only the overrides may change in place.</summary>
    private static JObject WithoutOverrides(InterfaceConfig iface)
    {
        var json = JObject.FromObject(iface);
        if (json.Properties().FirstOrDefault(p => string.Equals(p.Name, "fmi", StringComparison.OrdinalIgnoreCase))?.Value is JObject fmi)
            fmi.Properties().FirstOrDefault(p => string.Equals(p.Name, "startOverrides", StringComparison.OrdinalIgnoreCase))?.Remove();
        return json;
    }

    /// <summary>Path (camelCase segments joined by dots) of the first differing JSON token; null when both sides are deep equal.</summary>
    private static string? FirstDifference(JToken a, JToken b, string path)
    {
        if (a is JObject oa && b is JObject ob)
        {
            foreach (var name in oa.Properties().Select(p => p.Name).Union(ob.Properties().Select(p => p.Name), StringComparer.Ordinal))
            {
                // Only the first character is lowered, e.g. "FmuSha256" becomes "fmuSha256".
                var segment = name.Length == 0 ? name : char.ToLowerInvariant(name[0]) + name[1..];
                var next = path.Length == 0 ? segment : path + "." + segment;
                // A property missing on one side is compared as null, so an absent property and an
                // explicit null count as equal. Properties of a are visited first, then those only
                // in b.
                var diff = FirstDifference(oa[name] ?? JValue.CreateNull(), ob[name] ?? JValue.CreateNull(), next);
                if (diff != null)
                    return diff;
            }
            return null;
        }
        // Arrays and scalars are compared whole, so the path stops at the array. A difference with
        // no path yet is named "the interface object".
        return JToken.DeepEquals(a, b) ? null : path.Length > 0 ? path : "the interface object";
    }

    private static ConfigOpResult ContainerReplace(ConfigDraft draft, int index, ConfigOpRequest op)
    {
        if (string.IsNullOrWhiteSpace(op.InterfaceId))
            return Fail(index, op, "missing interface_id");
        var iface = draft.Find(op.InterfaceId);
        if (iface == null)
            return Fail(index, op, "no interface " + op.InterfaceId);
        var lockedError = Locked(draft, op.InterfaceId);
        if (lockedError != null)
            return Fail(index, op, lockedError);
        // A topic_config takes precedence and op.Signals is then ignored. A topic name not yet
        // present is appended as a new topic.
        if (op.TopicConfig != null)
        {
            // The topic is normalized through a throwaway InterfaceConfig. The collection
            // initializer only calls Add on its Topics list, so it relies on that list already
            // existing.
            var topic = op.TopicConfig;
            if (string.IsNullOrWhiteSpace(topic.Topic))
                return Fail(index, op, "topic_config needs a non-empty topic name");
            if (op.Topic != null && op.Topic != topic.Topic)
                return Fail(index, op, "op topic and topic_config.topic disagree");
            // the topic's signals are normalized like an interface's
            ConfigEndpoints.NormalizeNullSignalStrings(new InterfaceConfig { Topics = { topic } });
            var at = iface.Topics.FindIndex(t => string.Equals(t.Topic, topic.Topic, StringComparison.Ordinal));
            if (at >= 0 && SameJson(iface.Topics[at], topic))
                return new ConfigOpResult(index, op.Op, ConfigOpStatus.Unchanged);
            var change = draft.InterfaceForWrite(op.InterfaceId);
            if (at >= 0) change.Topics[at] = topic;
            else change.Topics.Add(topic);
            return new ConfigOpResult(index, op.Op, at >= 0 ? ConfigOpStatus.Updated : ConfigOpStatus.Added);
        }

        if (op.Signals == null)
            return Fail(index, op, "container_replace needs signals or topic_config");
        var container = Container(iface, op.Topic);
        // Here the topic must already exist; only topic_config creates topics.
        if (container == null)
            return Fail(index, op, $"no topic {op.Topic} in interface {op.InterfaceId}");
        var normalized = new InterfaceConfig { Signals = op.Signals };
        ConfigEndpoints.NormalizeNullSignalStrings(normalized);
        if (SameJson(container, normalized.Signals))
            return new ConfigOpResult(index, op.Op, ConfigOpStatus.Unchanged);
        var list = WritableContainer(draft, op);
        // Cleared and refilled so the writable list keeps its instance.
        list.Clear();
        list.AddRange(normalized.Signals);
        return new ConfigOpResult(index, op.Op, ConfigOpStatus.Updated);
    }

    private static ConfigOpResult MirrorUpsert(ConfigDraft draft, int index, ConfigOpRequest op)
    {
        if (op.Mirror == null)
            return Fail(index, op, "mirror_upsert needs a mirror object");
        // The serialize-deserialize round trip yields a separate MirrorRule, so the stored rule is
        // not the request's object.
        var rule = JsonConvert.DeserializeObject<MirrorRule>(JsonConvert.SerializeObject(op.Mirror))!;
        // a missing id is assigned as if the rule were appended to the list, against the ids already there
        if (string.IsNullOrEmpty(rule.Id))
        {
            // The placeholders carry only the ids, so EnsureRuleIds cannot alter the draft's own
            // rules.
            var plan = draft.Mirrors
                .Select(m => new MirrorRule { Id = m.Id })
                .Append(rule).ToList();
            MirrorResolver.EnsureRuleIds(plan);
        }
        // Ids compare ordinally. Upsert replaces the first match, while MirrorRemove drops every
        // rule with that id.
        var at = IndexOf(draft.Mirrors, m => m.Id == rule.Id);
        if (at >= 0 && SameJson(draft.Mirrors[at], rule))
            return new ConfigOpResult(index, op.Op, ConfigOpStatus.Unchanged, Id: rule.Id);
        var mirrors = draft.MirrorsForWrite();
        if (at >= 0) mirrors[at] = rule;
        else mirrors.Add(rule);
        return new ConfigOpResult(index, op.Op, at >= 0 ? ConfigOpStatus.Updated : ConfigOpStatus.Added, Id: rule.Id);
    }

    private static ConfigOpResult MirrorRemove(ConfigDraft draft, int index, ConfigOpRequest op)
    {
        // An empty top-level id falls back to mirror.id.
        var id = !string.IsNullOrEmpty(op.Id) ? op.Id : op.Mirror?.Id;
        if (string.IsNullOrEmpty(id))
            return Fail(index, op, "missing mirror id ('id' or mirror.id)");
        if (IndexOf(draft.Mirrors, m => m.Id == id) < 0)
            return new ConfigOpResult(index, op.Op, ConfigOpStatus.Unchanged, Id: id);
        draft.MirrorsForWrite().RemoveAll(m => m.Id == id);
        return new ConfigOpResult(index, op.Op, ConfigOpStatus.Removed, Id: id);
    }

    private static ConfigOpResult MappingUpsert(ConfigDraft draft, int index, ConfigOpRequest op)
    {
        if (op.Mapping == null)
            return Fail(index, op, "mapping_upsert needs a mapping object");
        var mapping = JsonConvert.DeserializeObject<SignalMapping>(JsonConvert.SerializeObject(op.Mapping))!;
        if (string.IsNullOrWhiteSpace(mapping.SourceSignal) || string.IsNullOrWhiteSpace(mapping.DestSignal))
            return Fail(index, op, "sourceSignal and destSignal are required");
        // The source/dest pair is the key. Upsert replaces the first match, while MappingRemove
        // drops every duplicate.
        var at = IndexOf(draft.Mappings, m => m.SourceSignal == mapping.SourceSignal && m.DestSignal == mapping.DestSignal);
        if (at >= 0 && SameJson(draft.Mappings[at], mapping))
            return new ConfigOpResult(index, op.Op, ConfigOpStatus.Unchanged);
        var mappings = draft.MappingsForWrite();
        if (at >= 0) mappings[at] = mapping;
        else mappings.Add(mapping);
        return new ConfigOpResult(index, op.Op, at >= 0 ? ConfigOpStatus.Updated : ConfigOpStatus.Added);
    }

    private static ConfigOpResult MappingRemove(ConfigDraft draft, int index, ConfigOpRequest op)
    {
        // Each side resolves on its own, top-level field first. An empty top-level value does not
        // fall back to the mapping object and is rejected.
        var source = op.SourceSignal ?? op.Mapping?.SourceSignal;
        var dest = op.DestSignal ?? op.Mapping?.DestSignal;
        if (string.IsNullOrWhiteSpace(source) || string.IsNullOrWhiteSpace(dest))
            return Fail(index, op, "sourceSignal and destSignal are required");
        if (IndexOf(draft.Mappings, m => m.SourceSignal == source && m.DestSignal == dest) < 0)
            return new ConfigOpResult(index, op.Op, ConfigOpStatus.Unchanged);
        draft.MappingsForWrite().RemoveAll(m => m.SourceSignal == source && m.DestSignal == dest);
        return new ConfigOpResult(index, op.Op, ConfigOpStatus.Removed);
    }

    /// <summary>
    /// IReadOnlyList has no FindIndex, so this helper provides the lookup.
    /// </summary>
    private static int IndexOf<T>(IReadOnlyList<T> list, Func<T, bool> match)
    {
        for (var i = 0; i < list.Count; i++)
            if (match(list[i])) return i;
        return -1;
    }

    private static ConfigOpResult Fail(int index, ConfigOpRequest op, string error) =>
        new(index, op.Op, ConfigOpStatus.Rejected, Error: error);
}

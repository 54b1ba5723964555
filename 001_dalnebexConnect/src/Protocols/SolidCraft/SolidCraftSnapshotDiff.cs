/*
 * Keeps a keyed table of the items of a CAD design state (occurrences, bodies, geometry, joints, a
 * diagnostics object and an identity object) so that only changed items need to be sent to the
 * target. Update folds each new build in through Put, which bumps a shared monotonic clock only
 * when an item's fingerprint changes. It also turns items that vanished after being sent into
 * tombstones. BuildDelta sends the dirty items and BuildSnapshot sends all live items, and each
 * returns a SentMark of the versions it covered. Passing that mark to Acknowledge once the target
 * confirms it clears dirtiness and drops tombstones.
 */
using System.Globalization;
using System.Text.Json.Nodes;
using dalnebex.Connect.Protocols.CadLive;

namespace dalnebex.Connect.Protocols.SolidCraft;

/// <summary>
/// SolidCraft snapshot diff. A SolidCraft design transfers on ONE connection and body geometry is large,
/// so the whole design is not resent on every save. This class tracks, per item, a fingerprint and a
/// monotonic version; <see cref="BuildDelta"/> emits only what changed, plus full geometry for changed
/// bodies, plus removals.
/// <para/>
/// Acknowledgement-gated: removals stay as tombstones until the target confirms the version.
/// </summary>
internal sealed class SolidCraftSnapshotDiff
{
    // Upper bound for the base64 text of one geometry item.
    internal const int MaxBase64Chars = 8_388_608;

    /// <summary>
    /// Selects how an entry's Value is cast and where it lands in the JSON; Update sets it together
    /// with the key prefix (occ:, body:, geom:, joint:, or the fixed keys diag and identity).
    /// </summary>
    private enum EntryKind { Occurrence, Body, Geometry, Joint, Diagnostics, Identity }

    /// <summary>
    /// One tracked item. It is dirty while Version exceeds AckedVersion. Sent records whether any
    /// build has emitted it, which decides in Update whether a vanished item is dropped outright or
    /// kept as a tombstone (Removed) until acknowledged.
    /// </summary>
    private sealed class Entry
    {
        public Entry(EntryKind kind, object value, string fingerprint)
        {
            Kind = kind;
            Value = value;
            Fingerprint = fingerprint;
        }

        public EntryKind Kind { get; }
        public object Value { get; set; }
        public string Fingerprint { get; set; }
        public long Version { get; set; }
        public long AckedVersion { get; set; }
        public bool Sent { get; set; }
        public bool Removed { get; set; }
        public bool IsDirty => Version > AckedVersion;
    }

    /// <summary>
    /// Keyed by prefixed strings such as occ:{Id}; ordinal comparison keeps lookups and the sort
    /// order of built messages independent of culture.
    /// </summary>
    private readonly Dictionary<string, Entry> _entries = new(StringComparer.Ordinal);
    /// <summary>
    /// Shared version counter for all entries; it only grows and Reset does not clear it, so
    /// versions issued after a reset are still larger than any earlier one.
    /// </summary>
    private long _clock;

    public CadDesignState? Current { get; private set; }

    /// <summary>True when any item changed since the last <see cref="Acknowledge"/>d send.</summary>
    public bool HasChanges => _entries.Values.Any(e => e.IsDirty);

    /// <summary>Keys of the items that are currently dirty.</summary>
    public IReadOnlyList<string> DirtyKeys =>
        _entries.Where(e => e.Value.IsDirty).Select(e => e.Key).OrderBy(k => k, StringComparer.Ordinal).ToList();

    /// <summary>
    /// Forgets all entries and the current state, so after the next Update every item is new and
    /// dirty.
    /// </summary>
    public void Reset()
    {
        _entries.Clear();
        Current = null;
    }

    // ---- feeding the diff ------------------------------------------------------------------------

    /// <summary>Folds one authoritative build into the state; only genuine changes bump versions.</summary>
    public void Update(CadDesignState state)
    {
        // Collects every key put during this pass so the loop below can tell which existing
        // entries vanished.
        var seen = new HashSet<string>(StringComparer.Ordinal);
        // Keys of the ambiguous bodies.
        var jointRefKeys = state.AmbiguousKeys.Select(k => k.ToString()).ToHashSet(StringComparer.Ordinal);

        // Occurrence fingerprints cover name, component, parent and matrix, so a change to another
        // field, such as the source id, only refreshes the stored value without a new version.
        foreach (var o in state.Occurrences)
            Put(seen, $"occ:{o.Id}", EntryKind.Occurrence, o, Fingerprint(o));
        // A body's fingerprint is only its name; other body fields changing alone leave the entry
        // clean.
        foreach (var b in state.Bodies)
            Put(seen, $"body:{b.Key}", EntryKind.Body, b, b.Name);
        // The geometry fingerprint is the raw hash, format and color, so a changed export matrix
        // alone does not cause the data to be resent.
        foreach (var g in state.Geometry)
            Put(seen, $"geom:{g.Key}", EntryKind.Geometry, g, g.Sha256Raw + "|" + g.Format + "|" + g.Color);
        foreach (var j in state.Joints)
            Put(seen, $"joint:{j.Id}", EntryKind.Joint, j, j.Payload.ToJsonString());
        // The diagnostics and identity objects are put on every update under fixed keys, so they
        // never become tombstones and are dirty only when their JSON text changes.
        Put(seen, "diag", EntryKind.Diagnostics, state.JointDiagnostics, state.JointDiagnostics.ToJsonString());
        var identity = IdentityJson(state);
        Put(seen, "identity", EntryKind.Identity, identity, identity.ToJsonString());

        // Items that were not yet sent and vanished entirely simply disappear; sent ones get a tombstone
        // that only a confirmed acknowledgement clears.
        foreach (var (key, entry) in _entries.ToList())
        {
            // The entry list is copied above so the dictionary can be modified inside the loop.
            // Keys seen in this pass and existing tombstones are skipped, so a tombstone keeps its
            // version until acknowledged.
            if (seen.Contains(key) || entry.Removed) continue;
            // Bodies and geometry of ambiguous items keep their entry instead of being removed.
            if ((entry.Kind == EntryKind.Body || entry.Kind == EntryKind.Geometry)
                && jointRefKeys.Contains(key[(key.IndexOf(':') + 1)..]))
                continue;
            // Bodies and geometry of frozen items keep their entry as well.
            if ((entry.Kind == EntryKind.Body || entry.Kind == EntryKind.Geometry)
                && state.FrozenUuids.Contains(key[(key.IndexOf('/') + 1)..]))
                continue;
            // Example: a body added in one build and gone in the next, with no message built in
            // between, is removed silently. Had BuildDelta run, the body would instead become a
            // tombstone with a fresh version, so the next delta would report its removal.
            if (!entry.Sent) _entries.Remove(key);
            else
            {
                entry.Removed = true;
                entry.Version = ++_clock;
            }
        }

        Current = state;
    }

    /// <summary>
    /// Matrix values use the round-trip R format with the invariant culture, so the text is the
    /// same under every locale and distinct doubles give distinct text.
    /// </summary>
    private static string Fingerprint(ScOccurrence o) =>
        $"{o.Name}|{o.Component}|{o.Parent}|{string.Join(" ", o.Matrix.Select(v => v.ToString("R", CultureInfo.InvariantCulture)))}";

    // ---- building deltas -------------------------------------------------------------------------

    /// <summary>The dirty items as an <c>sc_design_update</c> delta.</summary>
    public (JsonObject Body, SentMark Mark) BuildDelta()
    {
        // The mark records the version of each entry emitted here, so entries that change after
        // this build stay dirty even after this mark is acknowledged.
        var mark = new SentMark();
        var occ = new JsonArray();
        var removedOcc = new JsonArray();
        var bodies = new JsonArray();
        var removedBodies = new JsonArray();
        var geometry = new JsonArray();
        var joints = new JsonArray();
        var removedJoints = new JsonArray();
        JsonObject? diag = null;
        JsonObject? identity = null;

        // Entries are visited in ordinal key order, so array order in the message is stable
        // between calls.
        foreach (var (key, entry) in _entries.OrderBy(e => e.Key, StringComparer.Ordinal))
        {
            if (!entry.IsDirty) continue;
            mark.Versions[key] = entry.Version;
            // Sent is set at build time, not on acknowledgement, so an item that vanishes after
            // this call becomes a tombstone even if the message is never confirmed.
            entry.Sent = true;

            switch (entry.Kind)
            {
                case EntryKind.Occurrence:
                    // A tombstone still holds the last value, which is how the removed id is
                    // recovered.
                    if (entry.Removed) removedOcc.Add(((ScOccurrence)entry.Value).Id);
                    else occ.Add(OccurrenceJson((ScOccurrence)entry.Value));
                    break;
                case EntryKind.Body:
                    if (entry.Removed) removedBodies.Add(KeyJson(((ScBody)entry.Value).Key));
                    else bodies.Add(BodyJson((ScBody)entry.Value));
                    break;
                case EntryKind.Geometry:
                    // A removed geometry entry adds nothing to the message, though its version is
                    // still recorded in the mark.
                    if (!entry.Removed) geometry.Add(GeometryJson((ScGeometry)entry.Value));
                    break;
                case EntryKind.Joint:
                    if (entry.Removed) removedJoints.Add(((ScJoint)entry.Value).Id);
                    else joints.Add(entry.Value is ScJoint joint ? JointJson(joint) : null);
                    break;
                case EntryKind.Diagnostics:
                    // The stored object is cloned because a JsonNode can have only one parent, and
                    // the outgoing message must not take over the stored value.
                    if (!entry.Removed) diag = (JsonObject)((JsonObject)entry.Value).DeepClone();
                    break;
                case EntryKind.Identity:
                    if (!entry.Removed) identity = (JsonObject)((JsonObject)entry.Value).DeepClone();
                    break;
            }
        }

        // Sections are added only when they have content, so an unchanged design yields a delta
        // with just kind, revision, source, designId and any ambiguous keys.
        var delta = new JsonObject
        {
            ["kind"] = "delta",
            ["revision"] = Current?.Revision ?? 0L,
        };
        if (occ.Count + removedOcc.Count > 0)
            delta["occurrences"] = new JsonObject { ["updated"] = occ, ["removed"] = removedOcc };
        if (bodies.Count + removedBodies.Count > 0)
            delta["bodies"] = new JsonObject { ["updated"] = bodies, ["removed"] = removedBodies };
        if (geometry.Count > 0) delta["geometry"] = geometry;
        if (joints.Count + removedJoints.Count > 0)
            delta["joints"] = new JsonObject { ["updated"] = joints, ["removed"] = removedJoints };
        if (diag is not null) delta["diagnostics"] = diag;
        if (identity is not null) delta["identity"] = identity;
        delta["source"] = Current?.Source ?? "?";
        // The design id falls back from DesignId to Path to Name, then to an empty string.
        delta["designId"] = Current?.DesignId ?? Current?.Path ?? Current?.Name ?? "";
        AddAmbiguous(delta);

        return (delta, mark);
    }

    /// <summary>A FULL <c>sc_design_update</c>. Tombstones are omitted: the snapshot IS the complete
    /// picture.</summary>
    public (JsonObject Body, SentMark Mark) BuildSnapshot()
    {
        var mark = new SentMark { IsSnapshot = true };
        var occ = new JsonArray();
        var bodies = new JsonArray();
        var geometry = new JsonArray();
        var joints = new JsonArray();
        // These empty defaults keep the diagnostics and identity keys present in the snapshot when
        // no entry exists for them, as after Reset.
        var diag = new JsonObject { ["warnings"] = new JsonArray(), ["fault_hints"] = new JsonArray(), ["errors"] = new JsonArray() };
        var identity = new JsonObject { ["questions"] = new JsonArray(), ["problems"] = new JsonArray() };

        foreach (var (key, entry) in _entries.OrderBy(e => e.Key, StringComparer.Ordinal))
        {
            // Every entry goes into the mark, tombstones included. Acknowledging a snapshot
            // therefore drops each tombstone whose version has not moved since, and marks every
            // unchanged live entry clean.
            mark.Versions[key] = entry.Version;
            if (entry.Removed) continue;
            entry.Sent = true;
            switch (entry.Kind)
            {
                case EntryKind.Occurrence: occ.Add(OccurrenceJson((ScOccurrence)entry.Value)); break;
                case EntryKind.Body: bodies.Add(BodyJson((ScBody)entry.Value)); break;
                case EntryKind.Geometry: geometry.Add(GeometryJson((ScGeometry)entry.Value)); break;
                case EntryKind.Joint: joints.Add(JointJson((ScJoint)entry.Value)); break;
                case EntryKind.Diagnostics: diag = (JsonObject)((JsonObject)entry.Value).DeepClone(); break;
                case EntryKind.Identity: identity = (JsonObject)((JsonObject)entry.Value).DeepClone(); break;
            }
        }

        var snapshot = new JsonObject
        {
            ["kind"] = "snapshot",
            ["design"] = new JsonObject
            {
                ["name"] = Current?.Name ?? "",
                ["path"] = Current?.Path,
                ["revision"] = Current?.Revision ?? 0L,
            },
            ["occurrences"] = occ,
            ["bodies"] = bodies,
            ["geometry"] = geometry,
            ["joints"] = joints,
            ["diagnostics"] = diag,
            ["identity"] = identity,
        };
        snapshot["source"] = Current?.Source ?? "?";
        snapshot["designId"] = Current?.DesignId ?? Current?.Path ?? Current?.Name ?? "";
        AddAmbiguous(snapshot);
        return (snapshot, mark);
    }

    /// <summary>Marks delivered versions as acknowledged by the target and drops confirmed tombstones.</summary>
    public void Acknowledge(SentMark mark)
    {
        foreach (var (key, version) in mark.Versions)
        {
            if (!_entries.TryGetValue(key, out var entry)) continue;
            // Example: a tombstone at version 9 is dropped by a mark holding 9. A mark from an
            // earlier build holding 7 for that key leaves the tombstone in place and still dirty.
            if (entry.Removed && entry.Version <= version)
                _entries.Remove(key);
            else if (version > entry.AckedVersion)
                entry.AckedVersion = Math.Min(version, entry.Version);
        }
    }

    /// <summary>Ambiguous items are always sent by source key.</summary>
    private void AddAmbiguous(JsonObject body)
    {
        // Runs for both deltas and snapshots, so the ambiguous keys are repeated in every message
        // whether or not they changed.
        if (Current is null || Current.AmbiguousKeys is null || Current.AmbiguousKeys.Count == 0) return;
        var arr = new JsonArray();
        foreach (var k in Current.AmbiguousKeys) arr.Add(KeyJson(k));
        body["ambiguous_keys"] = arr;
    }

    /// <summary>
    /// Records the key as seen, then refreshes an unchanged entry, bumps the version of a changed
    /// or re-appearing one, or creates a new entry. Example: with the clock at 4, a renamed body
    /// gets version 5 and becomes dirty. A tombstoned body that returns with the same name is also
    /// revived at a new version, because Removed skips the fingerprint match.
    /// </summary>
    private void Put(HashSet<string> seen, string key, EntryKind kind, object value, string fingerprint)
    {
        seen.Add(key);
        if (_entries.TryGetValue(key, out var e))
        {
            if (!e.Removed && e.Fingerprint == fingerprint)
            {
                e.Value = value;   // refresh payload, keep version
                return;
            }
            e.Value = value;
            e.Fingerprint = fingerprint;
            e.Removed = false;
            e.Version = ++_clock;
            return;
        }
        _entries[key] = new Entry(kind, value, fingerprint) { Version = ++_clock };
    }

    /// <summary>What was sent in one message, so the receipt can clear it.</summary>
    internal sealed class SentMark
    {
        /// <summary>
        /// Keyed by entry key with ordinal comparison, matching the entry table.
        /// </summary>
        public Dictionary<string, long> Versions { get; } = new(StringComparer.Ordinal);
        public bool IsSnapshot { get; init; }
    }

    // ---- JSON shaping ----------------------------------------------------------------------------

    internal static JsonObject OccurrenceJson(ScOccurrence o) => new()
    {
        ["id"] = o.Id,
        ["source_id"] = o.SourceId,
        ["name"] = o.Name,
        ["component"] = o.Component,
        ["parent"] = o.Parent,
        ["matrix"] = MatrixJson(o.Matrix),
    };

    internal static JsonObject KeyJson(ScBodyKey key) => new()
    {
        ["occurrence"] = key.Occurrence,
        ["key"] = key.Key,
    };

    internal static JsonObject BodyJson(ScBody b) => new()
    {
        ["occurrence"] = b.Key.Occurrence,
        ["key"] = b.Key.Key,
        ["name"] = b.Name,
        ["source_id"] = b.SourceId,
    };

    private static JsonObject JointJson(ScJoint j)
    {
        // The payload is cloned so that adding source_id leaves the stored payload unchanged,
        // since its text is also the joint's fingerprint.
        var p = (JsonObject)j.Payload.DeepClone();
        p["source_id"] = j.SourceId;
        return p;
    }

    internal static JsonObject GeometryJson(ScGeometry g)
    {
        // Base64 turns each 3 bytes into 4 characters, so the cap of 8,388,608 characters
        // corresponds to 6,291,456 raw bytes.
        var base64 = Convert.ToBase64String(g.Data);
        var obj = new JsonObject
        {
            ["occurrence"] = g.Key.Occurrence,
            ["key"] = g.Key.Key,
            ["matrix_at_export"] = MatrixJson(g.MatrixAtExport),
            ["sha256_raw"] = g.Sha256Raw,
            ["format"] = g.Format,
        };
        // Over the size cap the value is left empty and flagged.
        var tooLarge = g.TooLarge || base64.Length > MaxBase64Chars;
        // The data goes under sldprt_base64 for the sldprt format and under sat_base64 for any
        // other format; an oversize item sends an empty string there.
        if (g.Format == "sldprt") obj["sldprt_base64"] = tooLarge ? "" : base64;
        else obj["sat_base64"] = tooLarge ? "" : base64;
        if (g.Color is not null) obj["color"] = g.Color;
        if (tooLarge)
        {
            obj["too_large"] = true;
            // Uses the declared size when present, otherwise the length of the data held.
            obj["declared_bytes"] = g.DeclaredBytes ?? g.Data.Length;
        }
        return obj;
    }

    private static JsonArray MatrixJson(double[] m)
    {
        var arr = new JsonArray();
        foreach (var v in m) arr.Add(v);
        return arr;
    }

    /// <summary>
    /// Maps each candidate pair to source_id and name, and each problem to its code, detail and
    /// names. Update serialises the result as the identity fingerprint, so any change in questions
    /// or problems makes the identity entry dirty.
    /// </summary>
    internal static JsonObject IdentityJson(CadDesignState state)
    {
        var questions = new JsonArray();
        foreach (var q in state.IdentityQuestions)
        {
            var cands = new JsonArray();
            foreach (var (ssid, path) in q.Candidates)
                cands.Add(new JsonObject { ["source_id"] = ssid, ["name"] = path });
            questions.Add(new JsonObject { ["name"] = q.Name, ["candidates"] = cands });
        }
        var problems = new JsonArray();
        foreach (var p in state.IdentityProblems)
        {
            var names = new JsonArray();
            foreach (var n in p.Names) names.Add(n);
            problems.Add(new JsonObject { ["code"] = p.Code, ["detail"] = p.Detail, ["names"] = names });
        }
        return new JsonObject { ["questions"] = questions, ["problems"] = problems };
    }
}

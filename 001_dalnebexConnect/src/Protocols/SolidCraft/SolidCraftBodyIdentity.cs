using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace dalnebex.Connect.Protocols.SolidCraft;

/// <summary>
/// Gibt jedem Body in einem Dokument eine stabile UUID.
///
/// Ein umbenannter Körper wird per Fingerprint wiedererkannt.
///
/// Der Abgleich ist der Kern dieser Klasse: die Eingaben sind Körpernamen und Fingerprints,
/// die Ausgabe eine Tabelle plus ein Frageblock.
/// </summary>
internal sealed class SolidCraftBodyIdentity
{
    /// <summary>
    /// Property name of the element under "sw" in an inspect answer. EntryOf and the error texts
    /// both use it.
    /// </summary>
    public const string MetadataKey = "io.dalnebex";
    /// <summary>
    /// FromInspect rejects any other schema value, and ToMetadata always writes this one.
    /// </summary>
    public const int Schema = 1;

    public const string ProblemAmbiguous = "solidcraft-identity-ambiguous";
    public const string ProblemDuplicateName = "solidcraft-duplicate-body-name";
    public const string ProblemInvalid = "solidcraft-identity-invalid";

    /// <summary>30 Tage Aufbewahrung verwaister Einträge.</summary>
    public static readonly TimeSpan OrphanRetention = TimeSpan.FromDays(30);

    /// <summary>
    /// Every UUID that NewEntry hands out comes from here. A repeated value would overwrite the
    /// existing entry with that key.
    /// </summary>
    private readonly Func<string> _newUuid;
    private readonly TimeProvider _time;
    private readonly Dictionary<string, Entry> _entries = new(StringComparer.Ordinal);

    /// <summary>
    /// Antworten, die ein Aufrufer VOR dem nächsten Abgleich hineingibt. Jeder Eintrag wird
    /// vom nächsten Abgleich gelesen; danach werden alle gelöscht, auch die, die keinen
    /// Kandidaten mehr treffen.
    /// </summary>
    private readonly Dictionary<string, string?> _answers = new(StringComparer.Ordinal);

    public SolidCraftBodyIdentity(Func<string>? newUuid = null, TimeProvider? time = null)
    {
        // Guid.ToString() gives the hyphenated form, which Guid.TryParse in FromInspect accepts
        // when the metadata is read back.
        _newUuid = newUuid ?? (() => Guid.NewGuid().ToString());
        _time = time ?? TimeProvider.System;
    }

    public int Count => _entries.Count;

    /// <summary>UUID des Körpers mit diesem Namen, oder <c>null</c>.</summary>
    public string? UuidOf(string name) =>
        _entries.Values.FirstOrDefault(e => e.Name == name)?.Uuid;

    public bool IsOrphaned(string uuid) =>
        _entries.TryGetValue(uuid, out var e) && e.OrphanedAt is not null;

    /// <summary>
    /// Hebt die Metadaten einer Inspect-Antwort. Fehlt das Element, entsteht eine leere
    /// Identität; ein ungültiges Element liefert <c>null</c> und einen Grund.
    /// </summary>
    public static (SolidCraftBodyIdentity? Identity, string? Reason) FromInspect(
        JsonElement inspect,
        Func<string>? newUuid = null,
        TimeProvider? time = null)
    {
        var identity = new SolidCraftBodyIdentity(newUuid, time);
        // A missing or JSON-null element is not an error: the document simply has no identities
        // yet.
        if (EntryOf(inspect) is not { } entry)
        {
            return (identity, null);
        }

        if (entry.ValueKind != JsonValueKind.Object)
        {
            return (null, "Metadatenelement ist kein Objekt");
        }

        if (!entry.TryGetProperty("schema", out var schema) || schema.ValueKind != JsonValueKind.Number
            || !schema.TryGetInt32(out var version) || version != Schema)
        {
            return (null, $"Ungültiges {MetadataKey}: schema ist nicht {Schema}");
        }

        if (!entry.TryGetProperty("bodies", out var bodies) || bodies.ValueKind != JsonValueKind.Object)
        {
            return (null, "bodies fehlt oder ist kein Objekt");
        }

        var names = new HashSet<string>(StringComparer.Ordinal);
        // One bad body rejects the whole element; no partial identity is returned.
        foreach (var prop in bodies.EnumerateObject())
        {
            var uuid = prop.Name;
            if (!Guid.TryParse(uuid, out _))
            {
                return (null, $"Ungültiges {MetadataKey}: Schlüssel '{uuid}' ist keine UUID");
            }

            // A JSON object may repeat a property name, and EnumerateObject yields each copy, so
            // repeats are caught here.
            if (identity._entries.ContainsKey(uuid))
            {
                return (null, $"Ungültiges {MetadataKey}: UUID '{uuid}' kommt mehrfach vor");
            }

            var node = prop.Value;
            if (node.ValueKind != JsonValueKind.Object
                || !node.TryGetProperty("name", out var nameElement)
                || nameElement.ValueKind != JsonValueKind.String
                || string.IsNullOrEmpty(nameElement.GetString()))
            {
                return (null, $"Ungültiges {MetadataKey}: Körper '{uuid}' hat keinen Namen");
            }

            var name = nameElement.GetString()!;
            // Names must be unique because Reconcile keys the entries by name.
            if (!names.Add(name))
            {
                return (null, $"Ungültiges {MetadataKey}: Körpername '{name}' ist mehreren UUIDs zugeordnet");
            }

            var fingerprint = node.TryGetProperty("fp", out var fp) ? ScFingerprint.FromJson(fp) : null;
            DateTimeOffset? orphanedAt = null;
            if (node.TryGetProperty("orphaned", out var orphaned) && orphaned.ValueKind == JsonValueKind.String)
            {
                // A timestamp without an offset is read as UTC. A non-string "orphaned" value is
                // ignored and leaves the entry live.
                if (!DateTimeOffset.TryParse(orphaned.GetString(), CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var at))
                {
                    return (null, $"Ungültiges {MetadataKey}: Körper '{uuid}' hat einen ungültigen Zeitstempel in orphaned");
                }

                orphanedAt = at;
            }

            identity._entries[uuid] = new Entry(uuid, name, fingerprint, orphanedAt);
        }

        return (identity, null);
    }

    /// <summary>
    /// Das io.dalnebex-Element unter <c>sw</c> einer Inspect-Antwort, oder <c>null</c>
    /// wenn es fehlt.
    /// </summary>
    public static JsonElement? EntryOf(JsonElement inspect)
    {
        if (inspect.ValueKind != JsonValueKind.Object
            || !inspect.TryGetProperty("sw", out var sw)
            || sw.ValueKind != JsonValueKind.Object
            || !sw.TryGetProperty(MetadataKey, out var entry)
            || entry.ValueKind == JsonValueKind.Null)
        {
            return null;
        }

        return entry;
    }

    /// <summary>
    /// Antwort auf <c>ScIdentityResult.Questions</c>. Unbekannte und unpassende Namen sind
    /// ohne Wirkung, angewandt wird im nächsten Abgleich gegen die dann vorhandenen Einträge.
    /// </summary>
    public void Resolve(string name, string? uuid) => _answers[name] = uuid;

    /// <summary>Führt Metadaten und Signatur zusammen.</summary>
    public ScIdentityResult Reconcile(
        IReadOnlyList<string> names,
        IReadOnlyDictionary<string, ScFingerprint> fingerprints,
        JsonElement? designEntry)
    {
        var now = _time.GetUtcNow();
        var problems = new List<ScIdentityProblem>();
        var questions = new List<ScIdentityQuestion>();
        var frozen = new HashSet<string>(StringComparer.Ordinal);

        // Mehrfach vorkommende Namen bekommen keine UUID; ihr bisheriger Eintrag wird
        // eingefroren. Zuweisung pro Name könnte zwei Körper auf dieselbe UUID legen.
        var duplicates = names.GroupBy(n => n, StringComparer.Ordinal)
            .Where(g => g.Count() > 1).Select(g => g.Key).ToList();
        if (duplicates.Count > 0)
        {
            problems.Add(new ScIdentityProblem(ProblemDuplicateName,
                $"{duplicates.Count} doppelte Körpernamen antasten: " + string.Join(", ", duplicates),
                duplicates));
        }

        var twice = duplicates.ToHashSet(StringComparer.Ordinal);
        // Names that occur exactly once, each listed once. Names in twice are handled separately
        // below.
        var nameCounts = names.Where(n => !twice.Contains(n)).Distinct(StringComparer.Ordinal).ToList();

        var assigned = new Dictionary<string, string>(StringComparer.Ordinal);
        var claimed = new HashSet<string>(StringComparer.Ordinal);

        // Zuerst ALLE Namen, die schon einen Metadateneintrag tragen, erst danach die, die nur
        // der Fingerabdruck als Umbenennung ausweist: so belegt beim Tausch zweier Namen keiner
        // den Eintrag des anderen.
        var entries = _entries.Values.ToDictionary(e => e.Name, StringComparer.Ordinal);
        var byMetadata = new List<string>();
        foreach (var name in nameCounts)
        {
            if (entries.TryGetValue(name, out var hit))
            {
                Assign(hit, name);
            }
            else
            {
                byMetadata.Add(name);
            }
        }

        // A duplicated name's existing entry is claimed, so it is neither orphaned nor offered as
        // a rename target. It is also frozen, so the result reports it as untouched.
        foreach (var name in twice)
        {
            if (entries.TryGetValue(name, out var kept))
            {
                claimed.Add(kept.Uuid);
                frozen.Add(kept.Uuid);
            }
        }

        // Verschwunden zählt erst, wenn die Metadatennamen belegt sind.
        var vanished = _entries.Values.Where(e => !claimed.Contains(e.Uuid) && e.OrphanedAt is null).ToList();

        // Die Antworten des Aufrufers, einmal und verbraucht: wiederholt er den Abgleich mit
        // diesen Antworten, steht keine Frage mehr an.
        foreach (var name in byMetadata.ToList())
        {
            // Remove consumes the answer. A null answer means a new body; a uuid answer names an
            // existing entry.
            if (!_answers.Remove(name, out var answer))
            {
                continue;
            }

            if (answer is null)
            {
                Assign(NewEntry(name), name);
                byMetadata.Remove(name);
                continue;
            }

            // Die Antwort greift nur, wenn ihr Eintrag existiert und noch nicht vergeben ist.
            if (_entries.TryGetValue(answer, out var chosen) && !claimed.Contains(answer))
            {
                Assign(chosen, name);
                byMetadata.Remove(name);
                vanished.Remove(chosen);
            }
        }

        // Answers for names that were already matched by metadata are dropped as well.
        _answers.Clear();

        // Kandidaten je Name: verschwundene Einträge mit passendem Fingerabdruck.
        var candidates = byMetadata
            .ToDictionary(n => n, n => vanished
                .Where(v => fingerprints.TryGetValue(n, out var fp) && v.Fingerprint is { } f && f.Matches(fp))
                .ToList(),
                StringComparer.Ordinal);

        // Rest nach Fingerabdruck, eindeutige Zuordnungen
        foreach (var name in byMetadata.ToList())
        {
            // Only a name with exactly one candidate is matched here.
            if (candidates[name] is not { Count: 1 } cand)
            {
                continue;
            }

            var only = cand[0];
            // The count includes this name itself, so 1 means no other unmatched name lists this
            // entry. Example: if names A and B both match only entry X, the count is 2, and both
            // names go to the question block.
            var otherOwner = byMetadata.Count(other => candidates[other].Contains(only));
            if (otherOwner != 1)
            {
                continue;
            }

            Assign(only, name);
            byMetadata.Remove(name);
            vanished.Remove(only);
        }

        // Here undecided names remain while vanished entries exist. Nothing is created or
        // orphaned, because a later answer may still map a name to one of these entries.
        if (byMetadata.Count > 0 && vanished.Count > 0)
        {
            var choices = vanished
                .Select(v => (v.Uuid, Name: v.Name))
                .OrderBy(c => c.Name, StringComparer.Ordinal)
                .ToList();
            foreach (var name in byMetadata)
            {
                var matched = candidates[name].Select(v => v.Uuid).ToHashSet(StringComparer.Ordinal);
                // OrderBy is stable, so fingerprint matches come first and both groups stay sorted
                // by name.
                var ordered = choices.OrderBy(c => matched.Contains(c.Uuid) ? 0 : 1).ToList();
                questions.Add(new ScIdentityQuestion(name, ordered));
            }

            // Vanished entries stay live but are reported as frozen until the questions are
            // answered.
            foreach (var entry in vanished)
            {
                frozen.Add(entry.Uuid);
            }

            problems.Add(new ScIdentityProblem(ProblemAmbiguous,
                $"{string.Join(", ", byMetadata)} nicht eindeutig zuordenbar, verwaiste Einträge: "
                  + string.Join(", ", vanished.Select(v => v.Name)),
                byMetadata.ToList()));
        }
        else
        {
            // With no vanished entry left to confuse them with, the remaining names get fresh
            // UUIDs, and every vanished entry is orphaned as of now.
            foreach (var name in byMetadata)
            {
                Assign(NewEntry(name), name);
            }

            foreach (var entry in vanished)
            {
                entry.OrphanedAt = now;
            }
        }

        // Fingerabdrücke der zugewiesenen Körper fortschreiben
        foreach (var (name, uuid) in assigned)
        {
            // Der Fingerabdruck ist je Name eindeutig (ein Körper, ein Name)
            if (fingerprints.TryGetValue(name, out var fp))
            {
                // A name without a fingerprint in this call keeps its stored one.
                _entries[uuid].Fingerprint = fp;
            }
        }

        return new ScIdentityResult
        {
            UuidOfName = assigned,
            FrozenUuids = frozen,
            Questions = questions,
            Problems = problems,
            DiffersFromDesign = !string.Equals(StructureOf(designEntry), Structure(), StringComparison.Ordinal),
        };

        // Assigning revives an orphaned entry and renames it to the current body name.
        void Assign(Entry entry, string name)
        {
            entry.Name = name;
            entry.OrphanedAt = null;
            assigned[name] = entry.Uuid;
            claimed.Add(entry.Uuid);
        }
    }

    /// <summary>
    /// Metadatenelement. Löscht verwaiste Einträge, deren Aufbewahrung um ist
    /// (aufgerufen, wenn das Element geschrieben wird).
    /// </summary>
    public JsonObject ToMetadata()
    {
        var now = _time.GetUtcNow();
        // The comparison is strictly longer than the retention. An entry orphaned exactly 30 days
        // ago is still written; one orphaned 30 days and one second ago is dropped.
        foreach (var entry in _entries.Values.Where(e => e.OrphanedAt is { } at && now - at > OrphanRetention).ToList())
        {
            _entries.Remove(entry.Uuid);
        }

        var bodies = new JsonObject();
        foreach (var entry in _entries.Values.OrderBy(e => e.Name, StringComparer.Ordinal))
        {
            var node = new JsonObject { ["name"] = entry.Name };
            if (entry.Fingerprint is not null)
            {
                node["fp"] = entry.Fingerprint.ToJson();
            }

            if (entry.OrphanedAt is { } at)
            {
                // Written to the second in UTC. Sub-seconds are lost, so a read-back OrphanedAt
                // can be up to a second earlier.
                node["orphaned"] = at.UtcDateTime.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture);
            }

            bodies[entry.Uuid] = node;
        }

        return new JsonObject
        {
            ["schema"] = Schema,
            ["bodies"] = bodies,
        };
    }

    /// <summary>
    /// Schreiben ist zulässig, wenn sich die Struktur gegenüber dem gespeicherten
    /// io.dalnebex-Element geändert hat UND <paramref name="redo"/> null ist.
    /// Rein über die Eingaben testbar.
    /// </summary>
    public static bool ShouldWrite(ScIdentityResult result, long redo) =>
        result.DiffersFromDesign && redo == 0;

    public bool MatchesDesign(JsonElement? designEntry) =>
        string.Equals(StructureOf(designEntry), Structure(), StringComparison.Ordinal);

    /// <summary>Normalform aller Einträge.</summary>
    private string Structure() => string.Join("\n",
        _entries.Values.Select(e => $"{e.Uuid}|{e.Name}|{(e.OrphanedAt is null ? "" : "1")}")
            .OrderBy(s => s, StringComparer.Ordinal));

    /// <summary>
    /// Builds the same "uuid|name|flag" lines as Structure, sorted ordinally, so the two strings
    /// are equal exactly when uuids, names and orphaned flags agree. Fingerprints and timestamps
    /// are ignored. Example: a live body "Plate" under uuid U gives "U|Plate|".
    /// </summary>
    private static string StructureOf(JsonElement? designEntry)
    {
        if (designEntry is not { ValueKind: JsonValueKind.Object } d
            || !d.TryGetProperty("bodies", out var bodies)
            || bodies.ValueKind != JsonValueKind.Object)
        {
            // A missing bodies object gives the same empty string as an identity with no entries.
            return "";
        }

        var records = new List<string>();
        foreach (var prop in bodies.EnumerateObject())
        {
            // A body without a string name contributes an empty name instead of failing.
            var name = prop.Value is { ValueKind: JsonValueKind.Object } node && node.TryGetProperty("name", out var n) && n.ValueKind == JsonValueKind.String
                ? n.GetString()! : "";
            var orphaned = prop.Value is { ValueKind: JsonValueKind.Object } node2 && node2.TryGetProperty("orphaned", out var o) && o.ValueKind == JsonValueKind.String;
            records.Add($"{prop.Name}|{name}|{(orphaned ? "1" : "")}");
        }

        records.Sort(StringComparer.Ordinal);
        return string.Join("\n", records);
    }

    private Entry NewEntry(string name)
    {
        var entry = new Entry(_newUuid(), name, null, null);
        _entries[entry.Uuid] = entry;
        return entry;
    }

    private sealed class Entry(string uuid, string name, ScFingerprint? fingerprint, DateTimeOffset? orphanedAt)
    {
        public string Uuid { get; } = uuid;
        public string Name { get; set; } = name;
        public ScFingerprint? Fingerprint { get; set; } = fingerprint;
        public DateTimeOffset? OrphanedAt { get; set; } = orphanedAt;
    }
}

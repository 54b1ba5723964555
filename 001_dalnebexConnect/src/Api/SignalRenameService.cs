using dalnebex.Connect.Config;
using dalnebex.Connect.Core;

namespace dalnebex.Connect.Api;

/// <summary>
/// One interface that will be rewritten by a rename: the interface id plus the
/// affected MQTT topics (null when no topic is affected).
/// </summary>
public sealed record SignalRenameInterfaceChange(string Id, IReadOnlyList<string>? Topics);

/// <summary>
/// Everything a signal rename would change, computed WITHOUT mutating the
/// original config. Collisions are reported, never fixed.
/// </summary>
public sealed class SignalRenamePlan
{
    /// <summary>The edited config — already <see cref="ConfigStore.ShallowCandidate"/>d.</summary>
    public required ConnectConfig Candidate { get; init; }

    /// <summary>Interfaces whose signal/topic names change.</summary>
    public required List<SignalRenameInterfaceChange> ChangedInterfaces { get; init; }

    /// <summary>Number of signal mappings that referenced the old name.</summary>
    public required int ChangedMappings { get; init; }

    /// <summary>Counterpart wire changes — reported, never written.</summary>
    public required List<SignalRenameWireChange> WireChanges { get; init; }

    /// <summary>Interface ids touched by the rename, including mirror targets.</summary>
    public required HashSet<string> AffectedInterfaceIds { get; init; }

    /// <summary>Inactive profiles whose stored interfaces/mappings use the old name.</summary>
    public required List<string> InactiveProfiles { get; init; }

    /// <summary>Same-name collisions with the new name — none of these are touched.</summary>
    public required List<(string Interface, string Name)> Collisions { get; init; }

    /// <summary>True when the config (interfaces or mappings) references the old name.</summary>
    public bool HasConfigReference => ChangedInterfaces.Count > 0 || ChangedMappings > 0;
}

/// <summary>
/// Computes the effect of renaming a signal. Pure planning only.
/// </summary>
public static class SignalRenamePlanner
{
    /// <summary>Upper bound on signal-name length.</summary>
    public const int MaxNameLength = 256;

    /// <summary>
    /// Validates a rename request upfront (before the planner rewrites anything).
    /// Names that differ only in case are accepted; exactly identical names are
    /// rejected. Returns null when valid, else a German error message for a 400.
    /// </summary>
    public static string? Validate(string oldName, string newName)
    {
        // Only newName is checked for surrounding blanks, length and control characters. oldName
        // only has to be non-blank.
        if (string.IsNullOrWhiteSpace(oldName) || string.IsNullOrWhiteSpace(newName))
            return "oldName und newName müssen gesetzt sein.";
        if (!string.Equals(newName, newName.Trim(), StringComparison.Ordinal))
            return "Der neue Name darf weder führendes noch folgendes Leerzeichen haben.";
        // Length counts UTF-16 code units, not characters as shown.
        if (newName.Length > MaxNameLength)
            return $"Der neue Name überschreitet die maximale Länge von {MaxNameLength} Zeichen.";
        foreach (var c in newName)
            if (char.IsControl(c))
                return "Der neue Name darf keine Steuerzeichen enthalten.";
        // Only an exact ordinal match is rejected, so "Pump" to "pump" is allowed.
        if (string.Equals(oldName, newName, StringComparison.Ordinal))
            return "alter und neuer Name sind identisch.";
        return null;
    }

    /// <summary>
    /// Plan a rename of signal <paramref name="oldName"/> → <paramref name="newName"/>
    /// on <paramref name="config"/>.
    /// </summary>
    public static SignalRenamePlan Plan(ConnectConfig config, string oldName, string newName)
    {
        // Shallow copy: only the interface and mapping slots replaced below become new objects.
        // The original config stays unchanged.
        var candidate = ConfigStore.ShallowCandidate(config);

        var changedInterfaces = new List<SignalRenameInterfaceChange>();
        var wireChanges = new List<SignalRenameWireChange>();
        var affected = new HashSet<string>(StringComparer.Ordinal);

        for (var i = 0; i < config.Interfaces.Count; i++)
        {
            var iface = config.Interfaces[i];
            // Only interfaces where some signal name equals oldName exactly (ordinal) are copied
            // and rewritten.
            if (!SignalNameCollision.AllSignalNames(iface)
                    .Any(n => string.Equals(n, oldName, StringComparison.Ordinal)))
                continue;

            // A JSON round-trip deep copy, so renaming signals cannot reach the interface object
            // the original config still holds.
            var newIface = Newtonsoft.Json.JsonConvert.DeserializeObject<InterfaceConfig>(
                Newtonsoft.Json.JsonConvert.SerializeObject(iface))!;
            var topics = new List<string>();
            var rules = AddressRuleOf(iface.Type);

            foreach (var s in newIface.Signals.Where(s => string.Equals(s.Name, oldName, StringComparison.Ordinal)))
            {
                s.Name = newName;
                // With the input/output address rule and no protocol address, the name itself is
                // the address in the device code. This is reported, never written.
                if (rules?.Signals == InterfaceTypeEndpoints.AddressInputOutput &&
                    string.IsNullOrWhiteSpace(s.ProtocolAddress))
                {
                    wireChanges.Add(new SignalRenameWireChange(
                        iface.Id,
                        null,
                        InterfaceTypeEndpoints.AddressInputOutput,
                        $"{iface.Type}-Signal '{oldName}': die Adresse liegt im Teilnehmercode und wird auf '{newName}' geändert — ggf. ist der Teilnehmercode anzupassen."));
                }
            }

            foreach (var t in newIface.Topics)
            {
                var hit = false;
                foreach (var s in t.Signals.Where(s => string.Equals(s.Name, oldName, StringComparison.Ordinal)))
                {
                    s.Name = newName;
                    hit = true;
                }

                // A topic is listed only when one of its own signals was renamed.
                if (!hit) continue;
                topics.Add(t.Topic);
                string? status;
                // A null mode is looked up as "". A mode missing from TopicModes yields no status
                // and so no wire change.
                if (rules?.TopicModes != null &&
                    rules.TopicModes.TryGetValue(t.Mode ?? "", out var s2))
                    status = s2;
                else
                    status = null;
                if (status == InterfaceTypeEndpoints.AddressInput)
                    wireChanges.Add(new SignalRenameWireChange(
                        iface.Id,
                        t.Topic,
                        InterfaceTypeEndpoints.AddressInput,
                        $"Der Command-Topic '{t.Topic}' enthält den Signalnamen '{oldName}' und wird auf '{newName}' geändert."));
            }

            // The same index is written, so the candidate must keep the interfaces in the order of
            // the original config.
            candidate.Interfaces[i] = newIface;
            changedInterfaces.Add(new SignalRenameInterfaceChange(iface.Id, topics.Count > 0 ? topics : null));
            affected.Add(iface.Id);
        }

        // Mappings: pure name swap.
        var changedMappings = 0;
        for (var i = 0; i < config.Mappings.Count; i++)
        {
            var m = config.Mappings[i];
            var srcHit = string.Equals(m.SourceSignal, oldName, StringComparison.Ordinal);
            var dstHit = string.Equals(m.DestSignal, oldName, StringComparison.Ordinal);
            if (!srcHit && !dstHit) continue;
            // WithSignals yields a new mapping. A mapping whose source and destination both use
            // oldName counts once.
            candidate.Mappings[i] = m.WithSignals(
                srcHit ? newName : m.SourceSignal,
                dstHit ? newName : m.DestSignal);
            changedMappings++;
        }

        // Mirrors: a mirror target is a copy of a real interface's signals.
        // Only enabled mirrors are considered.
        foreach (var target in config.Mirrors
                     .Where(m => m.Enabled)
                     .Select(m => m.TargetInterfaceId)
                     .Distinct(StringComparer.Ordinal))
        {
            // The old name is resolved against the original and the new name against the
            // candidate. If both are found, both mirror signals exist after the rename.
            var source = MirrorResolver.ResolveFor(config, target)
                .FirstOrDefault(m => m.Name == oldName);
            var collision = MirrorResolver.ResolveFor(candidate, target)
                .FirstOrDefault(m => m.Name == newName);
            if (source == null && collision == null) continue;
            affected.Add(target);

            // An unknown target gives type "", so it is treated as a non-VI target and gets no
            // topic.
            var type = config.Interfaces.FirstOrDefault(x => x.Id == target)?.Type ?? "";
            var viTarget = string.Equals(type, InterfaceTypeEndpoints.TypePViInstance, StringComparison.OrdinalIgnoreCase);

            if (source != null && collision != null)
            {
                wireChanges.Add(new SignalRenameWireChange(
                    target,
                    viTarget ? $"{collision.TopicPrefix}{newName}" : null,
                    InterfaceTypeEndpoints.AddressInput,
                    viTarget
                        ? $"Nach dem Umbenennen sind beide Mirror-Signale gleichzeitig schreibbar ({source.TopicPrefix}{oldName} und {collision.TopicPrefix}{newName})."
                        : $"Ein Mirror-Signal mit dem neuen Namen existiert bereits; nach dem Umbenennen sind beide Mirror-Signale gleichzeitig schreibbar ('{oldName}' und '{newName}')."));
            }
            else if (source != null)
            {
                wireChanges.Add(new SignalRenameWireChange(
                    target,
                    viTarget ? $"{source.TopicPrefix}{oldName}" : null,
                    InterfaceTypeEndpoints.AddressInput,
                    $"Die Mirror-Signalquelle '{target}' spiegelt das umbenannte Signal weiter — die Signalnamen stimmen danach nicht mehr überein."));
            }
            else
            {
                wireChanges.Add(new SignalRenameWireChange(
                    target,
                    viTarget ? $"{collision!.TopicPrefix}{newName}" : null,
                    InterfaceTypeEndpoints.AddressInput,
                    $"Der Mirror '{target}' stellt bereits ein Signal mit dem neuen Namen bereit — sein gespiegeltes Signal kollidiert mit der Interface-Liste."));
            }
        }

        // Profiles: report which inactive ones still use the old name.
        var inactiveProfiles = config.Profiles
            .Where(p => !IsActive(config, p))
            .Where(p => p.Interfaces.SelectMany(SignalNameCollision.AllSignalNames)
                    .Any(n => string.Equals(n, oldName, StringComparison.Ordinal))
                || p.Mappings.Any(m => m.SourceSignal == oldName || m.DestSignal == oldName))
            .Select(p => p.Name)
            .ToList();

        // Checked against the original interfaces, so any interface that already has newName is
        // reported. Nothing is changed for it.
        var collisions = SignalNameCollision.FindCollisions(
            config.Interfaces, ignoredExisting: null, added: [newName]);

        return new SignalRenamePlan
        {
            Candidate = candidate,
            ChangedInterfaces = changedInterfaces,
            ChangedMappings = changedMappings,
            WireChanges = wireChanges,
            AffectedInterfaceIds = affected,
            InactiveProfiles = inactiveProfiles,
            Collisions = collisions.Select(c => (c.Conflicting, c.Name)).ToList(),
        };
    }

    /// <summary>
    /// Only catalog entries without a preset count, matched on type case-insensitively. The result
    /// is null when none matches.
    /// </summary>
    internal static InterfaceTypeEndpoints.SignalAddressRuleInfo? AddressRuleOf(string type) =>
        InterfaceTypeEndpoints.Catalog
            .Where(t => t.Preset == null && string.Equals(t.Type, type, StringComparison.OrdinalIgnoreCase))
            .Select(t => t.Signals.AddressRule)
            .FirstOrDefault();

    /// <summary>
    /// When both refs are set, the ref decides, case-insensitively. Otherwise the profile name must
    /// equal ActiveProfile ordinally.
    /// </summary>
    private static bool IsActive(ConnectConfig config, ConnectProfile profile)
    {
        if (!string.IsNullOrEmpty(config.ActiveProfileRef) && !string.IsNullOrEmpty(profile.Ref))
            return string.Equals(config.ActiveProfileRef, profile.Ref, StringComparison.OrdinalIgnoreCase);
        return !string.IsNullOrEmpty(config.ActiveProfile)
               && string.Equals(config.ActiveProfile, profile.Name, StringComparison.Ordinal);
    }
}

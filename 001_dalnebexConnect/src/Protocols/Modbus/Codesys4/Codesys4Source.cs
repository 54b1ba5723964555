/*
 * Compares a configured Modbus interface with a parsed Codesys4 project, and rewrites the
 * interface from that project. Preview only reads: it matches signals by ordinal name in both
 * directions, reports address, data type or direction differences, and checks the port, unit id,
 * word order and TCP client mode. Apply checks everything first and leaves the interface untouched
 * if any error is found. Otherwise it replaces the interface's signal list and Modbus settings
 * with copies built from the project.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using dalnebex.Connect.Config;
using dalnebex.Connect.Core;

namespace dalnebex.Connect.Protocols.Modbus.Codesys4;

public sealed partial record Codesys4SourceStatus(string Status, IReadOnlyList<Codesys4Conflict> Conflicts, string? Error = null, string? SourceHash = null);
/// <summary>
/// Applied is false with the collected messages when the checks fail, and true with an empty list
/// once the interface has been rewritten.
/// </summary>
public sealed record Codesys4ApplyResult(bool Applied, IReadOnlyList<string> Errors);

public static class Codesys4Source
{
    /// <summary>
    /// Makes a deep copy through a JSON round trip, so a caller can preview or apply on the copy
    /// without changing the original.
    /// </summary>
    internal static InterfaceConfig Copy(InterfaceConfig iface) =>
        JsonConvert.DeserializeObject<InterfaceConfig>(JsonConvert.SerializeObject(iface))!;

    public static Codesys4SourceStatus Preview(InterfaceConfig iface, Codesys4Project project,
        bool contentChanged = false)
    {
        var conflicts = new List<Codesys4Conflict>();
        // ToDictionary throws if the project has two signals with the same name.
        var projected = project.Signals.ToDictionary(s => s.Name, StringComparer.Ordinal);
        foreach (var signal in iface.Signals)
        {
            // A configured signal with no project signal of that name becomes a missing conflict,
            // which carries only the configured description.
            if (!projected.TryGetValue(signal.Name, out var source))
                conflicts.Add(new Codesys4Conflict(Codesys4ConflictKind.SignalMissingFromProject,
                    signal.Name, Describe(signal), null));
            else if (!SameSignal(signal, source))
                conflicts.Add(new Codesys4Conflict(Codesys4ConflictKind.SignalMismatch,
                    signal.Name, Describe(signal), Describe(source)));
        }
        // This reverse pass catches project signals that the interface has not configured yet.
        var configured = iface.Signals.Select(s => s.Name).ToHashSet(StringComparer.Ordinal);
        foreach (var signal in project.Signals)
            if (!configured.Contains(signal.Name))
                conflicts.Add(new Codesys4Conflict(Codesys4ConflictKind.SourceSignalNotConfigured,
                    signal.Name, null, Describe(signal)));

        var settings = iface.Modbus;
        // IsServer or a non-TCP transport counts as a difference, because Apply always sets a TCP
        // client.
        bool settingsDiffer = settings == null
            || settings.Port != project.Settings.Port
            || settings.UnitId != project.Settings.UnitId
            || settings.WordOrder != project.Settings.WordOrder
            || settings.IsServer
            || settings.Transport != ModbusTransport.Tcp;

        // contentChanged lets a caller force a non-Unchanged status even when the signals and
        // settings agree.
        var status = contentChanged || settingsDiffer || conflicts.Count > 0
            ? Codesys4ConflictKind.SignalMismatch
            : "Unchanged";
        return new Codesys4SourceStatus(status, conflicts.AsReadOnly(), null, project.SourceHash);
    }

    public static Codesys4ApplyResult Apply(InterfaceConfig iface, Codesys4Project project)
    {
        var errors = new List<string>();
        if (!string.Equals(iface.Type, InterfaceType.Modbus, StringComparison.OrdinalIgnoreCase))
            errors.Add("Only Modbus source updates are supported");
        // Duplicate names would make the name lookups below ambiguous, so they are rejected.
        if (iface.Signals.Select(s => s.Name).Distinct(StringComparer.Ordinal).Count() != iface.Signals.Count)
            errors.Add("Configured interface has duplicate signal names");
        foreach (var source in project.Signals)
        {
            var existing = iface.Signals.FirstOrDefault(s => s.Name == source.Name);
            // Project signals that are not configured yet need no check; Apply later creates them
            // with the project's direction.
            if (existing == null) continue;
            var modelType = SignalDirection.ResolveOpaqueAddress(existing.Type, existing.DataType);
            if (!string.Equals(modelType, source.ModelType, StringComparison.OrdinalIgnoreCase))
                errors.Add($"Signal '{source.Name}': configured direction '{modelType}' does not match source direction '{source.ModelType}'");
            else if (!string.IsNullOrWhiteSpace(existing.DataType) && !string.Equals(existing.DataType, source.DataType, StringComparison.OrdinalIgnoreCase))
                errors.Add($"Signal '{source.Name}': configured type '{existing.DataType}' does not match source type '{source.DataType}'");
        }
        // Returning here, before any assignment, keeps iface unchanged whenever an error is
        // reported.
        if (errors.Count > 0) return new Codesys4ApplyResult(false, errors.AsReadOnly());

        // The new list follows the project's order and holds only project signals, so configured
        // signals absent from the project are dropped.
        var signals = project.Signals.Select(signal =>
        {
            var existing = iface.Signals.FirstOrDefault(s => s.Name == signal.Name);
            var updated = existing == null
                ? new SignalConfig()
                : JsonConvert.DeserializeObject<SignalConfig>(JsonConvert.SerializeObject(existing))!;
            updated.Name = signal.Name;
            updated.ProtocolAddress = signal.ProtocolAddress;
            // An existing signal keeps its configured Type, which the check above showed resolves
            // to the source direction.
            updated.Type = existing == null ? signal.ModelType : updated.Type;
            updated.DataType = signal.DataType;
            return updated;
        }).ToList();
        var settings = iface.Modbus == null
            ? new ModbusSettings()
            : JsonConvert.DeserializeObject<ModbusSettings>(JsonConvert.SerializeObject(iface.Modbus))!;
        settings.Port = project.Settings.Port;
        settings.UnitId = project.Settings.UnitId;
        settings.WordOrder = project.Settings.WordOrder;
        settings.IsServer = false;
        settings.Transport = ModbusTransport.Tcp;
        iface.Signals = signals;
        iface.Modbus = settings;
        return new Codesys4ApplyResult(true, Array.Empty<string>());
    }

    /// <summary>
    /// If the stored address cannot be parsed, the signal counts as mismatched.
    /// </summary>
    private static bool SameSignal(SignalConfig existing, Codesys4Signal signal) =>
        ModbusAddress.TryParse(existing.ProtocolAddress, out var current, out _)
        && current.Equals(signal.Address)
        && string.Equals(existing.DataType, signal.DataType, StringComparison.OrdinalIgnoreCase)
        && string.Equals(SignalDirection.ResolveOpaqueAddress(existing.Type, existing.DataType), signal.ModelType, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Joins address, data type and direction with slashes, so the two sides of a conflict read the
    /// same way.
    /// </summary>
    private static string Describe(SignalConfig signal) => $"{signal.ProtocolAddress}/{signal.DataType}/{signal.Type}";
    private static string Describe(Codesys4Signal signal) => $"{signal.ProtocolAddress}/{signal.DataType}/{signal.ModelType}";
}

/*
 * Builds a SolidCraft design snapshot from four tool results: an inspect result, a component list,
 * a joint list and exported geometry bytes keyed by body name. Parse reads the component list into
 * a private ComponentModel. It resolves each component body name to a uuid, taken from the
 * identity result when one is given and otherwise from inspect feature keys. It then expands every
 * body across its component's occurrences, with a world matrix chained through parent occurrences,
 * and drops any key that resolves more than once. Joints are copied into normalized JSON records
 * with defaults filled in, and the static readers keep no state between calls.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace dalnebex.Connect.Protocols.SolidCraft;

/// <summary>
/// SolidCraft design snapshot. Counterpart to
/// <see cref="CadLive.CadDesignState"/>: the live bodies plus the assembly graph and the
/// kinematic-joint record read from the joint list.
/// Built from well-defined tool results only; the analysis lives in <see cref="Parse"/>.
/// </summary>
internal sealed class SolidCraftDesignState : CadLive.CadDesignState
{
    public SolidCraftDesignState()
    { }

    /// <summary>
    /// Row-major 4x4 identity as a flat 16-element array. A new array is returned on every call, so
    /// a caller that writes into it changes no other matrix.
    /// </summary>
    public static double[] Identity() => new double[]
    {
        1, 0, 0, 0,
        0, 1, 0, 0,
        0, 0, 1, 0,
        0, 0, 0, 1
    };

    // -- static accessors (unit-testable against recorded SolidCraft results) ------------------

    /// <summary>The (name, uuid) pairs of an inspect result's bodies. A feature key that repeats
    /// gets an ordinal suffix from its second occurrence on.</summary>
    public static IReadOnlyList<(string Name, string Uuid)> ReadInspectBodies(JsonElement inspect)
    {
        var result = new List<(string Name, string Uuid)>();
        if (!inspect.TryGetProperty("bodies", out var bodies) || bodies.ValueKind != JsonValueKind.Array)
            return result;
        // Counts how often each feature key has been seen. Only bodies that pass the name and
        // feature checks are counted, so skipped entries do not shift the suffixes.
        var seen = new Dictionary<string, int>(StringComparer.Ordinal);
        foreach (var body in bodies.EnumerateArray())
        {
            var name = body.TryGetProperty("name", out var nameEl) && nameEl.ValueKind == JsonValueKind.String
                ? nameEl.GetString() : null;
            // A body with a missing or empty name, or with no feature property, is left out
            // entirely.
            if (string.IsNullOrEmpty(name) || !body.TryGetProperty("feature", out var feature))
                continue;
            var key = KeyOf(feature);
            // Example: features "F1", "F1", "F2" yield "F1", "F1#2", "F2", and a third "F1" would
            // yield "F1#3".
            var count = seen.TryGetValue(key, out var previous) ? previous + 1 : 1;
            seen[key] = count;
            result.Add((name, count == 1 ? key : key + "#" + count.ToString(CultureInfo.InvariantCulture)));
        }
        return result;
    }

    /// <summary>The body names of an inspect result, in the order the result lists them.</summary>
    public static IReadOnlyList<string> ReadInspectBodyNames(JsonElement inspect)
    {
        // Unlike ReadInspectBodies this needs no feature property, so it may list names that
        // ReadInspectBodies leaves out. Parse uses it to find inspect bodies that the identity map
        // lacks.
        var names = new List<string>();
        if (!inspect.TryGetProperty("bodies", out var bodies) || bodies.ValueKind != JsonValueKind.Array)
            return names;
        foreach (var body in bodies.EnumerateArray())
        {
            if (body.TryGetProperty("name", out var nameEl) && nameEl.ValueKind == JsonValueKind.String)
            {
                var name = nameEl.GetString();
                if (!string.IsNullOrEmpty(name))
                    names.Add(name);
            }
        }
        return names;
    }

    /// <summary>The redo counter. 0 for an unreadable inspect result.</summary>
    public static long ReadRedo(JsonElement inspect)
    {
        // TryGetInt64 succeeds only for an integral number that fits in a long, so a fractional or
        // out-of-range number also gives 0.
        return inspect.TryGetProperty("redo", out var el) && el.TryGetInt64(out var r) ? r : 0;
    }

    /// <summary>The live design's revision. -1 when absent.</summary>
    public static long ReadRevision(JsonElement inspect)
    {
        // As with the redo counter, a fractional or out-of-range number also reads as -1.
        return inspect.TryGetProperty("revision", out var el) && el.TryGetInt64(out var r) ? r : -1;
    }

    /// <summary>
    /// Empty string, never null, when the name is missing, not a string, or null.
    /// </summary>
    public static string ReadName(JsonElement inspect)
    {
        return inspect.TryGetProperty("name", out var el) && el.ValueKind == JsonValueKind.String
            ? el.GetString() ?? "" : "";
    }

    /// <summary>
    /// Unlike ReadName, a missing or non-string path stays null.
    /// </summary>
    public static string? ReadPath(JsonElement inspect)
    {
        return inspect.TryGetProperty("path", out var el) && el.ValueKind == JsonValueKind.String
            ? el.GetString() : null;
    }

    /// <summary>Parse a design from the SolidCraft results.
    /// <paramref name="identity"/> carries structural body identity; null falls back to
    /// names and feature keys from the inspect result.</summary>
    public static SolidCraftDesignState Parse(JsonElement inspect, JsonElement componentList,
        JsonElement jointList, IReadOnlyDictionary<string, byte[]> exports,
        ScIdentityResult? identity = null)
    {
        // Collected across the occurrence and body passes and stored on the design in the order
        // added.
        var warnings = new List<string>();

        var model = ComponentModel.Read(componentList);

        var uuidByName = new Dictionary<string, string>(StringComparer.Ordinal);
        var unknownNames = new HashSet<string>(StringComparer.Ordinal);
        // With an identity result, its name-to-uuid map is copied as is. Inspect bodies that the
        // map lacks are remembered so the body pass skips them without a warning.
        if (identity != null)
        {
            foreach (var kv in identity.UuidOfName) uuidByName[kv.Key] = kv.Value;
            // a body inspect reports that facts cannot see at all
            foreach (var name in ReadInspectBodyNames(inspect))
            {
                if (!uuidByName.ContainsKey(name)) unknownNames.Add(name);
            }
        }
        else
        {
            // Fallback uuids are the inspect feature keys with ordinal suffixes. TryAdd keeps the
            // first uuid when two inspect bodies share a name.
            foreach (var kv in ReadInspectBodies(inspect)) uuidByName.TryAdd(kv.Name, kv.Uuid);
        }

        // occurrences — the rendering / POV geometry facts
        var occurrences = new List<ScOccurrence>();
        // Components are visited in ascending id order and occurrences in component-list order.
        // The sort below then orders the whole list by occurrence id.
        foreach (var comp in model.Components.Values.OrderBy(c => c.Id))
        {
            foreach (var occ in comp.Occurrences)
            {
                // Holds the first occurrence id of the parent component, not a component id, or 0
                // when the parent is 0, unknown or has no occurrences.
                var parentComponentId = model.FirstOccurrenceOf(occ.ParentComponent);
                // When the parent component is placed more than once, only its first occurrence is
                // recorded as the parent, and a warning notes that choice.
                if (occ.ParentComponent != 0 && model.Components.TryGetValue(occ.ParentComponent, out var parent)
                    && parent.Occurrences.Count > 1)
                {
                    warnings.Add($"occurrence {occ.Id}: the component is {parent.Id}"
                                 + $" (referenced {parent.Occurrences.Count} times by the assembly graph) —"
                                 + " the FIRST occurrence is the representative (shot 178)");
                }
                occurrences.Add(new ScOccurrence(occ.Id, occ.Name, comp.Id, parentComponentId, occ.Matrix));
            }
        }
        occurrences.Sort((a, b) => a.Id.CompareTo(b.Id));

        // bodies — component membership from the gateway's component-list
        var resolved = new List<(ScBody Body, string Name, double[] World)>();
        foreach (var comp in model.Components.Values.OrderBy(c => c.Id))
        {
            // Component 0 is the root: its bodies get pseudo-occurrence 0 and the identity
            // transform. Any other component contributes one copy of each body per occurrence.
            IReadOnlyList<int> occIds = comp.Id != 0
                ? comp.Occurrences.Select(o => o.Id).ToList()
                : new[] { 0 };
            // A non-root component with no occurrences is skipped, and its bodies produce no
            // warning.
            if (occIds.Count == 0)
                continue;
            var world = comp.Id == 0 ? Identity() : model.WorldOf(occIds[0]);
            foreach (var bodyName in comp.Bodies)
            {
                // Bodies without a uuid are dropped. The warning is suppressed for names already
                // known to be absent from the identity map.
                if (!uuidByName.TryGetValue(bodyName, out var uuid))
                {
                    if (!unknownNames.Contains(bodyName))
                        warnings.Add($"body {bodyName} in component {comp.Id}: skipped — no unique body uuid");
                    continue;
                }

                // Example: a body in component 4 with occurrences 7 and 9 yields keys (7, uuid)
                // and (9, uuid). Each key gets the world matrix that WorldOf gives its own
                // occurrence.
                foreach (var occId in occIds)
                    resolved.Add((new ScBody(new ScBodyKey(occId, uuid), bodyName), bodyName,
                        comp.Id == 0 ? world : model.WorldOf(occId)));
            }
        }

        // ambiguous keys — 2 shapes with one uuid under one occurrence
        var ambiguousKeys = resolved.GroupBy(c => c.Body.Key)
            .Where(g => g.Count() > 1)
            .Select(g => g.Key)
            .ToHashSet();
        var bodies = new List<ScBody>();
        var geometry = new List<ScGeometry>();
        // A key resolved more than once is dropped in every copy and appears only in
        // AmbiguousKeys. This happens, for instance, when two body names share one uuid under the
        // same occurrence, or one name is listed twice in a component.
        foreach (var (body, name, world) in resolved)
        {
            if (ambiguousKeys.Contains(body.Key)) continue; // no unambiguous record — not entitled
            bodies.Add(body);
            // Geometry is looked up by body name, so every occurrence of a body shares the same
            // bytes and hash but keeps its own world matrix. A body with no export gets a body
            // record but no geometry.
            if (exports.TryGetValue(name, out var bytes))
                geometry.Add(new ScGeometry(body.Key, world, Sha256Hex(bytes), bytes));
        }

        // joints — the kinematic record
        var (joints, jointDiagnostics) = ReadJoints(jointList);

        // Missing inspect fields give an empty name, a null path and revision -1. Without an
        // identity result, the frozen set and the question and problem lists are empty.
        // AmbiguousKeys is sorted by occurrence and then ordinally by key, so its order is stable.
        var design = new SolidCraftDesignState
        {
            Name = ReadName(inspect),
            Path = ReadPath(inspect),
            Revision = ReadRevision(inspect),
            Occurrences = occurrences,
            Bodies = bodies,
            Geometry = geometry,
            AmbiguousKeys = ambiguousKeys.OrderBy(k => k.Occurrence).ThenBy(k => k.Key, StringComparer.Ordinal)
                .ToList(),
            Joints = joints,
            JointDiagnostics = jointDiagnostics,
            Warnings = warnings,
            FrozenUuids = identity?.FrozenUuids ?? new HashSet<string>(StringComparer.Ordinal),
            IdentityQuestions = identity?.Questions ?? Array.Empty<ScIdentityQuestion>(),
            IdentityProblems = identity?.Problems ?? Array.Empty<ScIdentityProblem>()
        };
        return design;
    }

    /// <summary>
    /// Returns the SHA-256 of the bytes as 64 lowercase hex characters. Convert.ToHexString yields
    /// uppercase, hence the lowercase conversion.
    /// </summary>
    public static string Sha256Hex(byte[] bytes)
        => Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();

    /// <summary>
    /// Integral numbers are printed in invariant culture, so 12 becomes "12". Non-integral numbers,
    /// objects, arrays and other kinds keep their raw JSON text.
    /// </summary>
    private static string KeyOf(JsonElement feature)
    {
        return feature.ValueKind switch
        {
            JsonValueKind.String => feature.GetString() ?? "",
            JsonValueKind.Number => feature.TryGetInt64(out var n)
                ? n.ToString(CultureInfo.InvariantCulture)
                : feature.GetRawText(),
            _ => feature.GetRawText()
        };
    }

    /// <summary>
    /// Returns joint records sorted by id, plus diagnostics that copy the fallback, rejected and
    /// ignored arrays from the joint list. Each of those arrays is empty when absent.
    /// </summary>
    private static (List<ScJoint> Joints, JsonObject Diagnostics) ReadJoints(JsonElement jointList)
    {
        var joints = new List<ScJoint>();
        var diagnostics = new JsonObject
        {
            ["fallback"] = CloneArray(jointList, "fallback"),
            ["rejected"] = CloneArray(jointList, "rejected"),
            ["ignored"] = CloneArray(jointList, "ignored")
        };
        if (!jointList.TryGetProperty("joint", out var arr) || arr.ValueKind != JsonValueKind.Array)
            return (joints, diagnostics);

        foreach (var el in arr.EnumerateArray())
        {
            // An entry without an integer Id is skipped.
            if (!el.TryGetProperty("Id", out var idEl) || !idEl.TryGetInt32(out var id))
                continue;
            // The base uuid is read from the entry's name property.
            var baseUuid = el.TryGetProperty("name", out var b) && b.ValueKind == JsonValueKind.String
                ? b.GetString() ?? "" : "";
            var attachedUuid = el.TryGetProperty("attachedUuid", out var a) && a.ValueKind == JsonValueKind.String
                ? a.GetString() ?? "" : "";
            var derivedMotor = el.TryGetProperty("derivedMotorDegrees", out var dm) && dm.TryGetInt32(out var dmv)
                ? dmv : 0;
            var motor = el.TryGetProperty("motor", out var mm) && mm.TryGetInt32(out var mv) ? mv : 0;
            // Only a JSON true enables the motor; false, a missing property or any other kind
            // reads as disabled.
            var motorEnabled = el.TryGetProperty("motorEnabled", out var me) && me.ValueKind == JsonValueKind.True;

            // Repeats the parsed fields with defaults filled in, so every joint's raw record has
            // the same set of properties whatever the source omitted.
            var raw = new JsonObject
            {
                ["Id"] = id,
                ["name"] = baseUuid,
                ["attachedUuid"] = attachedUuid,
                ["derivedMotorDegrees"] = derivedMotor,
                ["motor"] = motor,
                ["basePicked"] = Frame(el, "basePicked"),
                ["attachedInitial"] = Frame(el, "attachedInitial"),
                ["values"] = Values(el),
                ["motorEnabled"] = motorEnabled
            };
            joints.Add(new ScJoint(id, baseUuid, attachedUuid, derivedMotor, motor, motorEnabled, raw));
        }
        joints.Sort((x, y) => x.Id.CompareTo(y.Id));
        return (joints, diagnostics);
    }

    /// <summary>
    /// Re-parsing the raw text gives a JsonNode detached from the source document, so the copy
    /// stays usable after that document is disposed.
    /// </summary>
    private static JsonArray CloneArray(JsonElement root, string property)
    {
        return root.TryGetProperty(property, out var value) && value.ValueKind == JsonValueKind.Array
            ? (JsonArray)JsonNode.Parse(value.GetRawText())!
            : new JsonArray();
    }

    /// <summary>
    /// A missing frame falls back to origin (0,0,0) and axis (0,0,1), and so does a frame without
    /// an origin or axisZ array. Arrays that are present are copied as they stand, with no check of
    /// length or contents.
    /// </summary>
    private static JsonObject Frame(JsonElement joint, string property)
    {
        var result = new JsonObject
        {
            ["origin"] = new JsonArray(0.0, 0.0, 0.0),
            ["axisZ"] = new JsonArray(0.0, 0.0, 1.0)
        };
        if (!joint.TryGetProperty(property, out var frame) || frame.ValueKind != JsonValueKind.Object)
            return result;
        if (frame.TryGetProperty("origin", out var origin) && origin.ValueKind == JsonValueKind.Array)
            result["origin"] = (JsonArray)JsonNode.Parse(origin.GetRawText())!;
        if (frame.TryGetProperty("axisZ", out var axisZ) && axisZ.ValueKind == JsonValueKind.Array)
            result["axisZ"] = (JsonArray)JsonNode.Parse(axisZ.GetRawText())!;
        return result;
    }

    /// <summary>
    /// Each value becomes an object with name, Type, Value and Unit. Strings default to empty,
    /// Value defaults to 0.0 when not a number, and Unit is null unless it is an array.
    /// </summary>
    private static JsonArray Values(JsonElement joint)
    {
        var result = new JsonArray();
        if (!joint.TryGetProperty("values", out var values) || values.ValueKind != JsonValueKind.Array)
            return result;
        foreach (var value in values.EnumerateArray())
        {
            var item = new JsonObject
            {
                ["name"] = value.TryGetProperty("name", out var n) && n.ValueKind == JsonValueKind.String
                    ? n.GetString() : "",
                ["Type"] = value.TryGetProperty("Type", out var t) && t.ValueKind == JsonValueKind.String
                    ? t.GetString() : "",
                ["Value"] = value.TryGetProperty("Value", out var v) && v.TryGetDouble(out var dv) ? dv : 0.0,
                ["Unit"] = value.TryGetProperty("Unit", out var u) && u.ValueKind == JsonValueKind.Array
                    ? JsonNode.Parse(u.GetRawText()) : null
            };
            result.Add(item);
        }
        return result;
    }

    /// <summary>
    /// Example: [[1,0,0,0],[0,1,0,0],[0,0,1,0],[5,6,7,1]] and the same 16 numbers listed flat read
    /// alike. A non-number inside a nested row becomes 0.0, but one at top level is skipped. Any
    /// count other than 16 returns the identity.
    /// </summary>
    private static double[] ReadMatrix(JsonElement occurrence)
    {
        if (!occurrence.TryGetProperty("matrix", out var matrix) || matrix.ValueKind != JsonValueKind.Array)
            return Identity();
        // 16 row-major floats; SolidCraft returns them either flat or one array per row
        var values = new List<double>(16);
        foreach (var element in matrix.EnumerateArray())
        {
            if (element.ValueKind == JsonValueKind.Array)
            {
                foreach (var num in element.EnumerateArray())
                    values.Add(num.TryGetDouble(out var d) ? d : 0.0);
            }
            else if (element.TryGetDouble(out var d))
            {
                values.Add(d);
            }
        }
        return values.Count == 16 ? values.ToArray() : Identity();
    }

    /// <summary>
    /// Computes result[r][c] as the sum over k of b[r][k] * a[k][c], which is the row-major product
    /// b·a with the second argument on the left. Both inputs need at least 16 elements.
    /// </summary>
    internal static double[] Multiply(double[] a, double[] b)
    {
        var result = new double[16];
        for (var r = 0; r < 4; r++)
        for (var c = 0; c < 4; c++)
        {
            double sum = 0;
            for (var k = 0; k < 4; k++)
                sum += a[k * 4 + c] * b[r * 4 + k];
            result[r * 4 + c] = sum;
        }
        return result;
    }

    /// <summary>Reader for the get_component_list gateway result (spec
    /// ConstraintSolver/sc-wire-protocol.md:209): components with member bodies + occurrences, and
    /// the assembly graph that knows which references create MULTIPLE occurrences.</summary>
    private sealed class ComponentModel
    {
        /// <summary>
        /// Components keyed by id; a later entry with the same id replaces the earlier one.
        /// </summary>
        public Dictionary<int, ComponentInfo> Components { get; } = new();
        /// <summary>
        /// Every occurrence across all components, keyed by id, so WorldOf can follow parent links.
        /// A repeated occurrence id keeps the last one read.
        /// </summary>
        private readonly Dictionary<int, OccurrenceInfo> _occurrences = new();

        public static ComponentModel Read(JsonElement componentList)
        {
            var model = new ComponentModel();
            if (!componentList.TryGetProperty("component", out var arr) || arr.ValueKind != JsonValueKind.Array)
                return model;

            foreach (var el in arr.EnumerateArray())
            {
                if (!el.TryGetProperty("Id", out var idEl) || !idEl.TryGetInt32(out var id))
                    continue;
                var comp = new ComponentInfo(id);
                if (el.TryGetProperty("bodies", out var bodies) && bodies.ValueKind == JsonValueKind.Array)
                {
                    foreach (var b in bodies.EnumerateArray())
                    {
                        if (b.ValueKind == JsonValueKind.String)
                        {
                            var name = b.GetString();
                            if (name != null && name.Length > 0) comp.Bodies.Add(name);
                        }
                    }
                }
                if (el.TryGetProperty("occurrences", out var occs) && occs.ValueKind == JsonValueKind.Array)
                {
                    foreach (var o in occs.EnumerateArray())
                    {
                        if (!o.TryGetProperty("Id", out var oidEl) || !oidEl.TryGetInt32(out var oid))
                            continue;
                        var name = o.TryGetProperty("name", out var n) && n.ValueKind == JsonValueKind.String
                            ? n.GetString() ?? "" : "";
                        // A missing or non-integer parent reads as 0, the root.
                        var parent = o.TryGetProperty("parent", out var p) && p.TryGetInt32(out var pv) ? pv : 0;
                        var occ = new OccurrenceInfo(oid, name, parent, ReadMatrix(o));
                        comp.Occurrences.Add(occ);
                        model._occurrences[oid] = occ;
                    }
                }
                model.Components[id] = comp;
            }
            return model;
        }

        /// <summary>
        /// Returns 0 for the root, an unknown component or one with no occurrences, and WorldOf
        /// treats 0 as the end of the chain.
        /// </summary>
        public int FirstOccurrenceOf(int componentId)
        {
            if (componentId == 0 || !Components.TryGetValue(componentId, out var comp))
                return 0;
            return comp.Occurrences.Count > 0 ? comp.Occurrences[0].Id : 0;
        }

        /// <summary>
        /// Walks up through each parent component's first occurrence, calling Multiply(occ.Matrix,
        /// world) at each step, so world becomes leaf·parent·…·top in row-major order. Example:
        /// occurrence 5 with matrix A, whose parent's first occurrence 3 has matrix B and parent 0,
        /// gives A·B. An unknown id yields the identity.
        /// </summary>
        public double[] WorldOf(int occurrenceId)
        {
            var world = Identity();
            var guard = 0;
            var occId = occurrenceId;
            while (occId != 0 && _occurrences.TryGetValue(occId, out var occ))
            {
                // Caps the walk at 64 matrices, so a cycle in the parent links cannot loop
                // forever.
                if (guard++ >= 64) break;
                world = Multiply(occ.Matrix, world);
                occId = FirstOccurrenceOf(occ.ParentComponent);
            }
            return world;
        }
    }

    /// <summary>
    /// Bodies and Occurrences are mutable lists that Read fills after the record is created.
    /// </summary>
    private sealed record ComponentInfo(int Id)
    {
        public List<string> Bodies { get; } = new();
        public List<OccurrenceInfo> Occurrences { get; } = new();
    }

    /// <summary>
    /// Matrix is the 16-value row-major local transform from ReadMatrix, and it is the identity
    /// when the source is absent or malformed.
    /// </summary>
    private sealed record OccurrenceInfo(int Id, string Name, int ParentComponent, double[] Matrix);
}

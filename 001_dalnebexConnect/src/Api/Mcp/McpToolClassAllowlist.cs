/*
 * Maps MCP tool names to the class labels control-read, write-scene or external-io through one
 * static dictionary, and answers lookups against it, falling back to a fixed label for any name
 * not listed.
 */
using System;
using System.Collections.Generic;

namespace dalnebex.Connect.Api.Mcp;

/// <summary>
/// Optional safety classification for MCP tools. A tool missing from this
/// map is classified as Unclassified.
/// </summary>
public static class McpToolClassAllowlist
{
    /// <summary>
    /// ClassOf returns this for any name absent from Classes; it is not itself a key, so IsKnown
    /// stays false for it.
    /// </summary>
    public const string Unclassified = "unclassified";

    /// <summary>
    /// For example, "simulate" yields "write-scene", while "Simulate" yields "unclassified" because
    /// the comparer is ordinal and case-sensitive.
    /// </summary>
    public static string ClassOf(string name) =>
        Classes.TryGetValue(name, out var cls) ? cls : Unclassified;

    /// <summary>
    /// True only for exact listed names, so callers can tell unknown tools from classified ones
    /// without comparing labels.
    /// </summary>
    public static bool IsKnown(string name) => Classes.ContainsKey(name);

    /// <summary>
    /// Ordinal keys mean case and culture never merge names, and a null name throws from the
    /// dictionary in both lookups.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, string> Classes =
        new Dictionary<string, string>(StringComparer.Ordinal)
        {
            // control-read tools.
            ["engine_status"] = "control-read",
            ["engine_ping"] = "control-read",
            ["write_list"] = "control-read",
            ["engine_get_state"] = "control-read",
            ["engine_get_step"] = "control-read",
            ["engine_list_methods"] = "control-read",
            ["engine_get_method_signature"] = "control-read",
            ["api_snapshot"] = "control-read",
            ["api_describe_type"] = "control-read",
            ["api_describe_method"] = "control-read",

            // write-scene tools.
            ["engine_call"] = "write-scene",
            ["run_program"] = "write-scene",
            ["load_model"] = "write-scene",
            ["reset_simulation"] = "write-scene",
            ["simulate"] = "write-scene",
            ["simulate_until"] = "write-scene",
            ["signal_raise"] = "write-scene",
            ["signal_lower"] = "write-scene",
            ["signal_pulse"] = "write-scene",
            ["signal_force"] = "write-scene",
            ["write_set"] = "write-scene",
            ["write_set_array"] = "write-scene",
            ["read_list"] = "write-scene",
            ["ignore_set"] = "write-scene",
            ["ignore_clear"] = "write-scene",
            ["ignore_list"] = "write-scene",
            ["step_into"] = "write-scene",
            ["step_over"] = "write-scene",
            ["step_out"] = "write-scene",

            // external-io tools.
            ["shutdown_server"] = "external-io",
            ["idle_simulation"] = "external-io",
            ["forward_simulation"] = "external-io",
        };
}

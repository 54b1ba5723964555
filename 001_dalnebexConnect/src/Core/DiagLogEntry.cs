/*
 * Describes one diagnostic log record that serializes to compact JSON with short property names,
 * and shares one serializer options instance for writing it.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace dalnebex.Connect.Core
{
    public sealed record DiagLogEntry
    {
        /// <summary>
        /// Null properties are left out and nothing is indented, so each entry serializes to a
        /// single line.
        /// </summary>
        private static readonly JsonSerializerOptions jsonOptions = new()
        {
            DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
            WriteIndented = false
        };

        public static JsonSerializerOptions JsonOptions
        {
            get { return jsonOptions; }
        }

        [JsonPropertyName("t")] public string T { get; init; } = string.Empty;
        [JsonPropertyName("src")] public string Src { get; init; } = string.Empty;
        [JsonPropertyName("lvl")] public string Lvl { get; init; } = "info";
        [JsonPropertyName("kind")] public string Kind { get; init; } = string.Empty;
        [JsonPropertyName("state")] public JsonNode? State { get; init; }
        [JsonPropertyName("component")] public string? Component { get; init; }
        /// <summary>
        /// Cat and Msg default to empty strings rather than null, so they are written as "" unless
        /// set to null; Component, Stack, Tab, Rep and State are omitted when unset.
        /// </summary>
        [JsonPropertyName("cat")] public string? Cat { get; init; } = string.Empty;
        [JsonPropertyName("msg")] public string? Msg { get; init; } = string.Empty;
        [JsonPropertyName("stack")] public string? Stack { get; init; }
        [JsonPropertyName("tab")] public string? Tab { get; init; }
        [JsonPropertyName("rep")] public int? Rep { get; init; }
    }
}

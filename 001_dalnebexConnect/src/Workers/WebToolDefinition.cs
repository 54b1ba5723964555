using System.Text.Json;
using System.Text.Json.Serialization;

namespace dalnebex.Connect.Workers;

/// <summary>One web tool a viewer tab advertises in its catalog: name, description, input schema and hints;
/// <c>listed</c> false keeps a callable tool out of <c>tools/list</c>.</summary>
public sealed record WebToolDefinition(
    [property: JsonPropertyName("name")] string Name,
    [property: JsonPropertyName("description")] string Description,
    [property: JsonPropertyName("inputSchema")] JsonElement InputSchema,
    [property: JsonPropertyName("readOnlyHint")] bool? ReadOnlyHint = null,
    [property: JsonPropertyName("timeoutMs")] int? TimeoutMs = null,
    [property: JsonPropertyName("listed")] bool Listed = true);

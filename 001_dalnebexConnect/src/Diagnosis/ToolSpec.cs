using System.Text.Json;

namespace dalnebex.Connect.Diagnosis;

/// <summary>
///     Provider-neutral tool declaration lent from the Viewer registry for a chat turn.
/// </summary>
/// <param name="Name">Registry tool name.</param>
/// <param name="Description">Tool description (MCP-derived or fixed internal).</param>
/// <param name="ParametersSchema">JSON-Schema object describing the tool arguments.</param>
public sealed record ToolSpec(string Name, string Description, JsonElement ParametersSchema);

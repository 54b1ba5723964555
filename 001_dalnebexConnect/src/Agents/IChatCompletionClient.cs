/*
 * Defines the completion client abstraction that ClaudeCliChatCompletionClient implements,
 * together with the option and message records whose JSON names follow a role, content, tool_calls
 * and tool_call_id shape.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace dalnebex.Connect.Agents;

public interface IChatCompletionClient
{
    Task<ChatCompletionResponse> CompleteAsync(ChatCompletionRequest request, CancellationToken ct);
}

public sealed partial record ChatCompletionClientOptions(
    string Endpoint,
    string ApiKey,
    int TimeoutSeconds);

/// <summary>
/// Optional members that are null are left out when the message is serialized.
/// </summary>
public sealed record ChatCompletionMessage(
    [property: JsonPropertyName("role")] string Role,
    [property: JsonPropertyName("content"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? Content = null,
    [property: JsonPropertyName("tool_calls"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] JsonElement? ToolCalls = null,
    [property: JsonPropertyName("tool_call_id"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? ToolCallId = null);

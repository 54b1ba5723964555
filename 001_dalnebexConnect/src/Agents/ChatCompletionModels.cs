/*
 * Immutable records for a chat-completion call: the request with optional tools and extra payload
 * fields, the parsed reply and token counts, and the exception the client raises on failure.
 */
using System.Text.Json;
using dalnebex.Connect.Diagnosis;

namespace dalnebex.Connect.Agents;

public sealed record ChatTokenUsage(int InputTokens, int OutputTokens, int TotalTokens);

public sealed record ChatCompletionRequest(
    string Model,
    IReadOnlyList<ChatCompletionMessage> Messages,
    IReadOnlyList<ToolSpec>? Tools = null,
    object? ToolChoice = null,
    bool JsonResponse = false,
    int? MaxTokens = null,
    IReadOnlyDictionary<string, JsonElement>? ExtraParams = null)
{
    /// <summary>
    /// Matching ignores case, so "Model" is rejected like "model"; temperature is included although
    /// the client always sets it itself.
    /// </summary>
    public static readonly IReadOnlySet<string> ReservedPayloadFields = new HashSet<string>(
        new[] { "model", "messages", "tools", "tool_choice", "max_tokens", "temperature", "response_format" },
        StringComparer.OrdinalIgnoreCase);
}

public sealed record ChatCompletionResponse(
    string Model,
    string FinishReason,
    ChatCompletionMessage Message,
    ChatTokenUsage? Usage);

public sealed class ChatCompletionException : Exception
{
    public ChatCompletionException(string message, Exception? inner = null) : base(message, inner) { }
}

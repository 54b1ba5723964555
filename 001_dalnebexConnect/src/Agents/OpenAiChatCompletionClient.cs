/*
 * The client turns a ChatCompletionRequest into a JSON body and posts it to the configured
 * endpoint under a bearer key and a timeout. It reads the first choice of the reply into a
 * ChatCompletionResponse. Extra parameters are checked before anything is built, so bad keys fail
 * before any network traffic. Parse reads the message, model and finish reason. ParseUsage and
 * TryInt then add token counts when the reply carries them.
 */
using System.Net;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using dalnebex.Connect.Diagnosis;

namespace dalnebex.Connect.Agents;

// Hand-rolled OpenAI chat-completions client (no SDK dependency).
//
// Works with the OpenAI API and with OpenAI-compatible endpoints.
//
// Designed for tool-calling loops:
//   - assistant turn carries either content (final answer) or tool_calls (model wants to invoke a tool)
//   - the caller appends the assistant message + tool-result messages to its history and re-invokes
//     CompleteAsync; the client itself is stateless.
//
// ExtraParams lets callers forward provider- or version-specific knobs without the client having
// to know about each one. Keys must not collide with the typed fields above
// (model/messages/tools/tool_choice/max_tokens/temperature/response_format), which is enforced.
//
// Transport and response errors propagate as ChatCompletionException.
public sealed class OpenAiChatCompletionClient : IChatCompletionClient
{
    private readonly HttpClient _http;
    private readonly ChatCompletionClientOptions _options;

    public OpenAiChatCompletionClient(HttpClient http, ChatCompletionClientOptions options)
    {
        _http = http;
        _options = options;
    }

    public async Task<ChatCompletionResponse> CompleteAsync(ChatCompletionRequest request, CancellationToken ct)
    {
        // Runs outside the try below, so a bad key surfaces as ArgumentException, not
        // ChatCompletionException.
        ValidateExtraParams(request.ExtraParams);

        var payload = new Dictionary<string, object?>
        {
            ["model"] = request.Model,
            ["temperature"] = 0, // tool-calling determinism > creativity
            ["messages"] = request.Messages,
        };

        // An empty or null tool list sends neither tools nor tool_choice, so ToolChoice is ignored
        // in that case.
        if (request.Tools is { Count: > 0 })
        {
            payload["tools"] = request.Tools.Select(tool => new
            {
                type = "function",
                function = new { name = tool.Name, description = tool.Description, parameters = tool.ParametersSchema },
            }).ToArray();
            payload["tool_choice"] = request.ToolChoice ?? "auto";
        }

        if (request.JsonResponse)
        {
            payload["response_format"] = new { type = "json_object" };
        }

        // The pattern binds maxTokens only when MaxTokens has a value; null leaves the field out.
        if (request.MaxTokens is { } maxTokens)
        {
            payload["max_tokens"] = maxTokens;
        }

        // Added last. Reserved names were already rejected, so these entries can only add new
        // fields, never replace a typed one.
        if (request.ExtraParams is not null)
        {
            foreach (var (key, value) in request.ExtraParams)
            {
                payload[key] = value;
            }
        }

        using var httpRequest = new HttpRequestMessage(HttpMethod.Post, _options.Endpoint.TrimEnd('/') + "/chat/completions")
        {
            Content = new StringContent(JsonSerializer.Serialize(payload), Encoding.UTF8, "application/json"),
        };
        httpRequest.Headers.TryAddWithoutValidation("Authorization", "Bearer " + _options.ApiKey);

        // The linked source cancels when either the caller's token fires or TimeoutSeconds elapse,
        // and it covers both the send and the body read.
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
        timeout.CancelAfter(TimeSpan.FromSeconds(_options.TimeoutSeconds));

        try
        {
            using var response = await _http.SendAsync(httpRequest, timeout.Token).ConfigureAwait(false);
            // Only the numeric status goes into the message; the error body is not read.
            if (!response.IsSuccessStatusCode)
            {
                throw new ChatCompletionException($"Chat completion failed: HTTP {(int)response.StatusCode}");
            }

            var json = await response.Content.ReadAsStringAsync(timeout.Token).ConfigureAwait(false);
            return Parse(json);
        }
        catch (ChatCompletionException) { throw; }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or OperationCanceledException)
        {
            // If the caller cancelled, this rethrows as OperationCanceledException so cancellation
            // stays visible. A timeout or transport failure is wrapped instead.
            ct.ThrowIfCancellationRequested();
            throw new ChatCompletionException("Chat completion failed: see inner exception", ex);
        }
    }

    private static ChatCompletionResponse Parse(string json)
    {
        try
        {
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;

            if (!root.TryGetProperty("choices", out var choices) || choices.ValueKind != JsonValueKind.Array || choices.GetArrayLength() == 0)
            {
                throw new ChatCompletionException("Chat completion response is missing choices[0]");
            }

            var choice0 = choices[0];
            // GetProperty throws KeyNotFoundException when message is absent, and
            // InvalidOperationException when choices[0] is not an object. Both are caught below
            // and reported as a missing choice.
            var messageJson = choice0.GetProperty("message");
            // Role falls back to "assistant" when it is absent or not a string.
            var role = messageJson.TryGetProperty("role", out var roleEl) && roleEl.ValueKind == JsonValueKind.String
                ? roleEl.GetString() ?? "assistant"
                : "assistant";
            // Content stays null for a tool-call turn, where the API sends null or omits it.
            var content = messageJson.TryGetProperty("content", out var contentEl) && contentEl.ValueKind == JsonValueKind.String
                ? contentEl.GetString()
                : null;
            // Clone copies the array out of the JsonDocument, which is disposed when Parse
            // returns. Without the clone, later reads of ToolCalls would fail.
            JsonElement? toolCalls = messageJson.TryGetProperty("tool_calls", out var tcEl) && tcEl.ValueKind == JsonValueKind.Array
                ? tcEl.Clone()
                : null;

            var message = new ChatCompletionMessage(role, content, toolCalls);

            // Model and finish reason become null when they are absent or not strings.
            var model = root.TryGetProperty("model", out var modelEl) && modelEl.ValueKind == JsonValueKind.String
                ? modelEl.GetString()
                : null;
            var finishReason = choice0.TryGetProperty("finish_reason", out var frEl) && frEl.ValueKind == JsonValueKind.String
                ? frEl.GetString()
                : null;

            // usage is optional. When present, normalize into ChatTokenUsage; when missing or malformed, leave null.
            var usage = ParseUsage(root);

            return new ChatCompletionResponse(model, finishReason, message, usage);
        }
        catch (ChatCompletionException) { throw; }
        catch (Exception ex) when (ex is JsonException or KeyNotFoundException or InvalidOperationException)
        {
            // Invalid JSON and a wrong-shaped reply produce the same message as a missing choice,
            // with the cause kept as the inner exception.
            throw new ChatCompletionException("Chat completion response is missing choices[0]", ex);
        }
    }

    /// <summary>
    /// Returns null when usage is absent, not an object, or lacks valid prompt and completion
    /// counts.
    /// </summary>
    private static ChatTokenUsage? ParseUsage(JsonElement root)
    {
        if (!root.TryGetProperty("usage", out var usageEl) || usageEl.ValueKind != JsonValueKind.Object)
        {
            return null;
        }

        // Require both prompt_tokens and completion_tokens; one alone leaves InputTokens/OutputTokens ambiguous.
        if (!TryInt(usageEl, "prompt_tokens", out var inputTokens) || !TryInt(usageEl, "completion_tokens", out var outputTokens))
        {
            return null;
        }

        // A declared total wins even if it disagrees with the sum. Without one, prompt 12 and
        // completion 30 give a total of 42.
        var total = TryInt(usageEl, "total_tokens", out var declaredTotal) ? declaredTotal : inputTokens + outputTokens;
        return new ChatTokenUsage(inputTokens, outputTokens, total);
    }

    private static bool TryInt(JsonElement parent, string name, out int value)
    {
        value = 0;
        // Fails for a missing field, a non-integer, a value outside Int32 range, or a negative
        // value. A non-numeric kind makes TryGetInt32 throw InvalidOperationException, which Parse
        // turns into ChatCompletionException.
        return parent.TryGetProperty(name, out var el) && el.TryGetInt32(out value) && value >= 0;
    }

    private static void ValidateExtraParams(IReadOnlyDictionary<string, JsonElement>? extraParams)
    {
        if (extraParams is null)
        {
            return;
        }

        foreach (var (key, value) in extraParams)
        {
            if (string.IsNullOrWhiteSpace(key))
            {
                throw new ArgumentException("ExtraParams keys must not be null or whitespace", nameof(ChatCompletionRequest.ExtraParams));
            }

            // Uses the case-insensitive set, so "Max_Tokens" is rejected too.
            if (ChatCompletionRequest.ReservedPayloadFields.Contains(key))
            {
                throw new ArgumentException(
                    "ExtraParams key collides with a first-class request field; pass it as a typed field instead: " + key,
                    nameof(ChatCompletionRequest.ExtraParams));
            }

            // A default JsonElement has kind Undefined; it is rejected here rather than when the
            // payload is serialized.
            if (value.ValueKind == JsonValueKind.Undefined)
            {
                throw new ArgumentException("ExtraParams has an undefined JsonElement value for key " + key, nameof(ChatCompletionRequest.ExtraParams));
            }
        }
    }
}

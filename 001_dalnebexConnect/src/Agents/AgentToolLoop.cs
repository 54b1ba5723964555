/*
 * Runs a bounded chat-completion loop in which the model may request read-only tools on each turn,
 * then makes one closing call with tools disabled to get the answer. RunAsync validates the
 * request and keeps one growing message list. On each turn it sizes the call from the remaining
 * token budget, sends it through the injected client, parses the tool calls and passes each one to
 * the IAgentToolInvoker, then appends the truncated results as "tool" messages. Usage comes from
 * the response or from a character-based estimate. Crossing the budget, estimating usage while a
 * budget is set, or running out of turns marks the result as limit-reached. The final call gets
 * what the budget leaves, capped by the finalization reserve, and falls back to the last assistant
 * text when nothing is left.
 */
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using dalnebex.Connect.Diagnosis;

namespace dalnebex.Connect.Agents;

/// <summary>Sequential READ-only tool loop followed by one final answer call that cannot call tools.</summary>
public sealed class AgentToolLoop
{
    /// <summary>
    /// Shared empty JSON object, recorded as the arguments of a turn whose argument text could not
    /// be parsed, so every turn record holds an object.
    /// </summary>
    private static readonly JsonElement EmptyArguments = ParseEmptyArguments();

    private readonly IChatCompletionClient _client;
    private readonly ILogger? _logger;

    public AgentToolLoop(IChatCompletionClient client, ILogger? logger = null)
    {
        _client = client;
        _logger = logger;
    }

    public async Task<AgentToolLoopResult> RunAsync(
        AgentToolLoopRequest request,
        IAgentToolInvoker toolInvoker,
        CancellationToken ct)
    {
        if (request.Tools.Count == 0)
            throw new ArgumentException("Read-only tool loops require at least one tool. Use CompleteAsync for chat-only calls.", nameof(request));
        if (request.MaxTurns is < 1 or > 16)
            throw new ArgumentOutOfRangeException(nameof(request), "MaxTurns must be between 1 and 16.");
        // The reserve must fit strictly inside the budget. With a budget of 4000, a reserve of
        // 4000 is rejected because no tokens would remain for tool turns.
        if (request.MaxBudgetTokens is { } configuredBudget &&
            (request.FinalizationReserveTokens <= 0 || request.FinalizationReserveTokens >= configuredBudget))
            throw new ArgumentException("FinalizationReserveTokens must be positive and lower than MaxBudgetTokens.", nameof(request));

        // The whole list is sent on every call and grows by the assistant tool-call message and
        // its tool results each turn, so input size rises turn by turn.
        var messages = new List<ChatCompletionMessage>
        {
            new("system", request.SystemPrompt),
            new("user", request.UserPrompt)
        };
        var trace = new List<string>();
        var turns = new List<AgentToolTurn>();
        string? model = null;
        var totalTokens = 0;
        var usageEstimated = false;
        var limitReached = false;
        // Becomes true only when the last allowed iteration finishes running its tools; every
        // earlier break leaves it false.
        var exhaustedTurns = false;
        string? lastAssistantContent = null;

        for (var iteration = 0; iteration < request.MaxTurns; iteration++)
        {
            // Stays null when no budget is configured, so calls then run without a per-call token
            // cap.
            int? callMax = null;
            if (request.MaxBudgetTokens is { } budget)
            {
                // Example: budget 10000, reserve 2000, used 5000 gives remaining 3000. With a
                // worst-case input of 2500 and MaxTokensPerCall 1024, callMax is min(1024, 500) =
                // 500. An input of 3000 or more gives callMax at or below zero, and the loop stops
                // before calling.
                var remaining = budget - request.FinalizationReserveTokens - totalTokens;
                var worstCaseInput = WorstCaseInputTokens(messages, request.Tools);
                callMax = Math.Min(request.MaxTokensPerCall, remaining - worstCaseInput);
                if (callMax <= 0)
                {
                    limitReached = true;
                    break;
                }
            }
            // Only the first turn may force a tool; later turns let the model decide.
            var firstToolChoice = iteration == 0 ? BuildFirstToolChoice(request.FirstToolChoice, request.Tools) : "auto";
            var response = await _client.CompleteAsync(
                new ChatCompletionRequest(
                    request.Model,
                    messages,
                    request.Tools,
                    firstToolChoice,
                    JsonResponse: false,
                    MaxTokens: callMax,
                    ExtraParams: request.ExtraParams),
                ct).ConfigureAwait(false);
            var usageWasEstimated = false;
            totalTokens += GetUsage(response, messages, out usageWasEstimated);
            usageEstimated |= usageWasEstimated;
            model = response.Model ?? model;
            // Keeps the latest non-null assistant text so the partial-answer fallback has
            // something to return when finalization cannot run.
            lastAssistantContent = response.Message.Content ?? lastAssistantContent;
            // Checked after the call: if this turn pushed usage into the reserve, the loop stops
            // so the reserve stays for the final call.
            if (request.MaxBudgetTokens is { } totalBudget && totalTokens > totalBudget - request.FinalizationReserveTokens)
            {
                limitReached = true;
                break;
            }
            // Under a budget, estimated usage cannot enforce the limit reliably, so the loop stops
            // after the first turn whose usage was estimated.
            if (usageWasEstimated && request.MaxBudgetTokens is not null)
            {
                limitReached = true;
                break;
            }

            // The loop ends when the model stops asking for tools or the tool-call payload is
            // malformed. That response is not appended; only its text survives in
            // lastAssistantContent.
            if (response.FinishReason == "length" || response.FinishReason != "tool_calls" ||
                !TryParseToolCalls(response.Message, out var calls))
                break;

            // The assistant message carrying the calls must come before the tool messages that
            // refer to its call ids.
            messages.Add(response.Message);
            // Calls run one after another, in the order the model listed them.
            foreach (var call in calls)
            {
                trace.Add(call.Name);
                string raw;
                // Unparseable or non-object arguments never reach the invoker; the model receives
                // an error string as the result.
                if (!TryParseToolArguments(call.ArgumentsJson, out var arguments))
                {
                    raw = "Error: invalid tool arguments";
                    arguments = EmptyArguments;
                }
                else
                {
                    try
                    {
                        // Cancellation from the caller's token propagates. Any other exception,
                        // including a cancellation not caused by ct, is logged and turned into an
                        // error result so the loop continues.
                        raw = await toolInvoker.InvokeAsync(call.Name, arguments, ct).ConfigureAwait(false);
                    }
                    catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
                    catch (Exception faulted)
                    {
                        _logger?.LogWarning(faulted, "Agent tool {Tool} failed while answering", call.Name);
                        raw = "Error: Tool-Aufruf nicht verfügbar";
                    }
                }
                // Truncation happens before hashing and sending, so the recorded length and digest
                // describe exactly what the model saw.
                var result = DiagnosisToolProvider.TruncateResult(raw, request.ToolResultMaxChars);
                var digest = Convert.ToHexString(
                        System.Security.Cryptography.SHA256.HashData(Encoding.UTF8.GetBytes(result)))
                    .ToLowerInvariant();
                // Turn numbers are 1-based; the arguments are cloned so the record owns its own
                // JSON.
                turns.Add(new AgentToolTurn(iteration + 1, call.Name, arguments.Clone(), result.Length, digest));
                // The call id lets the model pair this result with its request.
                messages.Add(new ChatCompletionMessage("tool", result, null, call.Id));
                arguments = default;
            }

            if (iteration == request.MaxTurns - 1)
                exhaustedTurns = true;
        }

        // Running out of turns also counts as reaching a limit.
        limitReached |= exhaustedTurns;
        messages.Add(new ChatCompletionMessage("user", request.FinalizePrompt));
        int? finalMax = null;
        if (request.MaxBudgetTokens is { } totalBudget2)
        {
            // Tools are left out of the worst case because the final call sends none.
            var worstCaseInput = WorstCaseInputTokens(messages, null);
            // Example: budget 10000, used 7000, worst-case input 1500 and reserve 2000 give
            // min(2000, 1500) = 1500. Without a budget finalMax stays null, the check below is
            // false, and the final call always runs.
            finalMax = Math.Min(request.FinalizationReserveTokens, totalBudget2 - totalTokens - worstCaseInput);
        }
        if (finalMax <= 0)
        {
            // The fallback is the last assistant text if there is any; otherwise a fixed notice,
            // wrapped as a JSON object with summary and low confidence when a JSON response was
            // requested.
            var partial = lastAssistantContent ?? (request.JsonResponse
                ? """{"summary":"Sicherer Teilstand: Es stand nicht genug Token-Budget für eine abschließende Antwort bereit.","confidence":"low"}"""
                : "Sicherer Teilstand: Es stand nicht genug Token-Budget für eine abschließende Antwort bereit.");
            return new AgentToolLoopResult(partial, model, trace.Count > 0 ? trace : null, turns, totalTokens, usageEstimated, LimitReached: true);
        }
        // Tools and ToolChoice are null, so this call cannot start further tool use.
        var finalResponse = await _client.CompleteAsync(
            new ChatCompletionRequest(
                request.Model,
                messages,
                Tools: null,
                ToolChoice: null,
                request.JsonResponse,
                MaxTokens: finalMax,
                ExtraParams: request.ExtraParams),
            ct).ConfigureAwait(false);
        var finalUsageEstimated = false;
        totalTokens += GetUsage(finalResponse, messages, out finalUsageEstimated);
        usageEstimated |= finalUsageEstimated;
        // This check uses the full budget, reserve included, and overshooting throws instead of
        // returning a result.
        if (request.MaxBudgetTokens is { } finalBudget && totalTokens > finalBudget)
            throw new ChatCompletionException("Agent tool turn breached the configured token budget");
        if (string.IsNullOrWhiteSpace(finalResponse.Message.Content))
            throw new ChatCompletionException("Agent finalization returned no content");

        return new AgentToolLoopResult(
            finalResponse.Message.Content,
            finalResponse.Model ?? model,
            trace.Count > 0 ? trace : null,
            turns,
            totalTokens,
            usageEstimated,
            limitReached);
    }

    /// <summary>
    /// "auto" and "required" pass through unchanged. A value matching a tool name exactly (ordinal)
    /// becomes a function-choice object, and any other value falls back to "auto".
    /// </summary>
    private static object? BuildFirstToolChoice(string configured, IReadOnlyList<ToolSpec> tools)
    {
        if (configured is "auto" or "required")
            return configured;
        if (!tools.Any(tool => string.Equals(tool.Name, configured, StringComparison.Ordinal)))
            return "auto";
        return new
        {
            type = "function",
            function = new { name = configured }
        };
    }

    /// <summary>
    /// Provider usage wins when present. Otherwise about four characters count as one token: 1000
    /// message characters plus a 200-character reply give (1200 + 3) / 4 = 300, and empty text
    /// still counts as 1.
    /// </summary>
    private static int GetUsage(ChatCompletionResponse response, IReadOnlyList<ChatCompletionMessage> messages, out bool estimated)
    {
        if (response.Usage is not null)
        {
            estimated = false;
            return response.Usage.TotalTokens;
        }
        estimated = true;
        var characters = messages.Sum(message => message.Content?.Length ?? 0) + (response.Message.Content?.Length ?? 0);
        return Math.Max(1, (characters + 3) / 4);
    }

    /// <summary>
    /// Upper bound that treats each UTF-8 byte of the serialized messages and tools as one token,
    /// with null properties omitted; the result is at least 1.
    /// </summary>
    private static int WorstCaseInputTokens(
        IReadOnlyList<ChatCompletionMessage> messages,
        IReadOnlyList<ToolSpec>? tools)
    {
        var serializerOptions = new JsonSerializerOptions
        {
            DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull
        };
        var serialized = JsonSerializer.Serialize(messages, serializerOptions);
        var bytes = Encoding.UTF8.GetByteCount(serialized);
        if (tools is not null)
            bytes += Encoding.UTF8.GetByteCount(JsonSerializer.Serialize(tools, serializerOptions));
        return Math.Max(1, bytes);
    }

    /// <summary>
    /// All or nothing: one malformed entry rejects the whole set and returns false. An empty or
    /// non-array ToolCalls also returns false, and calls is never null.
    /// </summary>
    private static bool TryParseToolCalls(ChatCompletionMessage message, out IReadOnlyList<ParsedToolCall> calls)
    {
        var parsed = new List<ParsedToolCall>();
        calls = parsed;
        if (message.ToolCalls is not { ValueKind: JsonValueKind.Array } array || array.GetArrayLength() == 0)
            return false;
        foreach (var item in array.EnumerateArray())
        {
            if (!item.TryGetProperty("id", out var id) || id.ValueKind != JsonValueKind.String || string.IsNullOrWhiteSpace(id.GetString()) ||
                !item.TryGetProperty("function", out var function) || function.ValueKind != JsonValueKind.Object ||
                !function.TryGetProperty("name", out var name) || name.ValueKind != JsonValueKind.String || string.IsNullOrWhiteSpace(name.GetString()) ||
                !function.TryGetProperty("arguments", out var arguments) || arguments.ValueKind != JsonValueKind.String)
                return false;
            parsed.Add(new ParsedToolCall(id.GetString()!, name.GetString()!, arguments.GetString() ?? "{}"));
        }
        return true;
    }

    /// <summary>
    /// Only a JSON object is accepted; arrays, scalars and malformed text return false. The root is
    /// cloned because the document is disposed on return.
    /// </summary>
    private static bool TryParseToolArguments(string json, out JsonElement arguments)
    {
        arguments = default;
        try
        {
            using var document = JsonDocument.Parse(json);
            if (document.RootElement.ValueKind != JsonValueKind.Object)
                return false;
            arguments = document.RootElement.Clone();
            return true;
        }
        catch (JsonException)
        {
            return false;
        }
    }

    /// <summary>
    /// Cloned so the element outlives the disposed document.
    /// </summary>
    private static JsonElement ParseEmptyArguments()
    {
        using var document = JsonDocument.Parse("{}");
        return document.RootElement.Clone();
    }

    private sealed record ParsedToolCall(string Id, string Name, string ArgumentsJson);
}

/*
 * Runs the Claude command-line program to answer a chat completion request and turns its strict
 * JSON reply into a ChatCompletionResponse. CompleteAsync lets one call at a time through a static
 * gate shared by all instances. It builds a text prompt from the conversation and tools, then runs
 * the process in a fresh temporary directory with fixed arguments. The stdout must be a JSON
 * envelope whose string "result" is itself a JSON object with action "tool_call" or "final", and
 * each level must have an exact property set. A contract violation on the first attempt causes one
 * retry whose prompt quotes the error; a second violation becomes a ChatCompletionException.
 */
using System.Text;
using System.Text.Json;
using dalnebex.Connect.Diagnosis;

namespace dalnebex.Connect.Agents;

public sealed class ClaudeCliChatCompletionClient : IChatCompletionClient
{
    /// <summary>
    /// When the definition's model equals this value (ordinal comparison), BuildArguments passes no
    /// --model.
    /// </summary>
    private const string DefaultModel = "cli-default";
    /// <summary>
    /// Passed as an appended system prompt. It states the only two shapes ParseToolCall and
    /// ParseFinal accept, and both reject extra properties, so any change here must be matched
    /// there.
    /// </summary>
    private const string ContractInstruction =
        "Respond with ONLY a single JSON object. Do not use Markdown or code fences. " +
        "For a tool request use exactly {\"action\":\"tool_call\",\"toolCall\":{\"name\":\"<advertised tool name>\",\"argumentsJson\":\"<JSON object encoded as a string>\"}}. " +
        "For a final answer use exactly {\"action\":\"final\",\"final\":{\"content\":\"<answer>\"}}. Do not add properties. Request at most one tool per response.";

    private readonly AgentBackendDefinition _definition;
    private readonly string _apiKey;
    private readonly string? _executablePath;
    private readonly TimeSpan _timeout;
    /// <summary>
    /// Because this is static, at most one CLI process runs at a time across every instance in the
    /// process.
    /// </summary>
    private static readonly SemaphoreSlim ProcessGate = new(1, 1);

    /// <summary>
    /// Resolves the executable through ClaudeCliAvailability and takes the timeout from the
    /// definition's request timeout in seconds. A null path is accepted here and only fails in
    /// CompleteAsync.
    /// </summary>
    public ClaudeCliChatCompletionClient(AgentBackendDefinition definition, string apiKey)
        : this(
            definition,
            apiKey,
            ClaudeCliAvailability.ResolveExecutable(null),
            TimeSpan.FromSeconds(definition.Limits.RequestTimeoutSeconds))
    {
    }

    internal ClaudeCliChatCompletionClient(AgentBackendDefinition definition, string apiKey, string? executablePath, TimeSpan timeout)
    {
        _definition = definition;
        _apiKey = apiKey;
        _executablePath = executablePath;
        _timeout = timeout;
    }

    public async Task<ChatCompletionResponse> CompleteAsync(ChatCompletionRequest request, CancellationToken ct)
    {
        // Checked before the gate, so a missing executable fails without waiting behind other
        // calls.
        if (string.IsNullOrWhiteSpace(_executablePath))
            throw new ChatCompletionException("Claude CLI executable was not found. Install Claude Code, add claude to PATH, or set CLAUDE_CODE_PATH.");

        // The wait sits outside the try, so Release in the finally only runs once the gate was
        // actually acquired; a cancelled wait releases nothing.
        await ProcessGate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            var prompt = BuildPrompt(request);
            // Two attempts at most. Only contract exceptions are retried; timeouts, non-zero exits
            // and start failures propagate from the first attempt.
            for (var attempt = 0; attempt < 2; attempt++)
            {
                try
                {
                    return await CompleteAttemptAsync(request, prompt, ct).ConfigureAwait(false);
                }
                catch (ClaudeCliContractException ex) when (attempt == 0)
                {
                    prompt = BuildPrompt(request, ex.Message);
                }
                catch (ClaudeCliContractException ex)
                {
                    throw new ChatCompletionException(
                        "Claude CLI did not return the required dalnebex.Connect response contract.", ex);
                }
            }

            throw new ChatCompletionException(
                "Claude CLI did not return the required dalnebex.Connect response contract.");
        }
        finally
        {
            ProcessGate.Release();
        }
    }

    /// <summary>
    /// --output-format json produces the envelope that ParseResponse reads "result" and "usage"
    /// from, and the prompt is written as plain text.
    /// </summary>
    internal IReadOnlyList<string> BuildArguments()
    {
        var arguments = new List<string>
        {
            "--print",
            "--input-format", "text",
            "--output-format", "json",
            "--no-session-persistence",
            "--disable-slash-commands",
            "--permission-mode", "dontAsk",
            "--append-system-prompt", ContractInstruction,
            "--tools", "",
            "--strict-mcp-config",
            "--no-chrome"
        };

        // Example: a blank model or "cli-default" adds nothing, while "x" appends "--model" and
        // "x".
        if (!string.IsNullOrWhiteSpace(_definition.Model) &&
            !string.Equals(_definition.Model, DefaultModel, StringComparison.Ordinal))
        {
            arguments.Add("--model");
            arguments.Add(_definition.Model!);
        }

        return arguments;
    }

    /// <summary>
    /// Every call resends the whole conversation, because each process run starts with no session.
    /// A null Tools list is written as "[]". validationError is only set on the retry.
    /// </summary>
    internal static string BuildPrompt(ChatCompletionRequest request, string? validationError = null)
    {
        var prompt = new StringBuilder();
        prompt.AppendLine("You are the selected backend in a stateless dalnebex.Connect tool-calling loop.");
        prompt.AppendLine("Use only the advertised dalnebex.Connect tools. Do not use filesystem, shell, or MCP capabilities.");
        prompt.AppendLine();
        prompt.AppendLine("Conversation:");
        foreach (var message in request.Messages)
            AppendMessage(prompt, message);

        prompt.AppendLine("Advertised tools:");
        prompt.AppendLine(JsonSerializer.Serialize((request.Tools ?? Array.Empty<ToolSpec>()).Select(
            tool => new { name = tool.Name, description = tool.Description, input_schema = tool.ParametersSchema })));
        prompt.AppendLine("Each tool's input_schema describes the object encoded in argumentsJson.");
        // Serialize<object> serializes by runtime type, so a string or object choice both work; a
        // null choice is written as the JSON string "auto".
        prompt.Append("Tool choice: ").AppendLine(JsonSerializer.Serialize<object>(request.ToolChoice ?? "auto"));
        // Matches ParseToolCall, which rejects any tool call when Tools is null or empty.
        if (request.Tools is not { Count: > 0 })
            prompt.AppendLine("No tools are advertised. Always return a final action.");
        // This only instructs the model; ParseFinal does not check that the content is JSON.
        if (request.JsonResponse)
            prompt.AppendLine("The final content must itself be valid JSON.");

        prompt.AppendLine("The application performs every requested tool call, then sends the original conversation again followed by prior results. Do not assume permission for mutations.");
        // Carries the message of the failed check, for example "Claude CLI returned an unknown
        // action.", back to the model.
        if (!string.IsNullOrWhiteSpace(validationError))
            prompt.Append("The previous response did not match the contract: ").Append(validationError).AppendLine(". Reply again.");
        return prompt.ToString();
    }

    private async Task<ChatCompletionResponse> CompleteAttemptAsync(ChatCompletionRequest request, string prompt, CancellationToken ct)
    {
        // Gives each attempt its own working directory, named with a 32-hex-digit GUID. It is
        // passed twice to RunAsync and deleted in the finally.
        var invocationDirectory = Path.Combine(Path.GetTempPath(), "dalnebex.Connect-claude-cli-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(invocationDirectory);
        try
        {
            ClaudeCliProcessResult result;
            try
            {
                result = await ClaudeCliProcessRunner.RunAsync(
                    _executablePath!, BuildArguments(), prompt, invocationDirectory, _apiKey, _timeout, ct, invocationDirectory).ConfigureAwait(false);
            }
            catch (TimeoutException ex)
            {
                throw new ChatCompletionException("Claude CLI timed out and its process tree was terminated.", ex);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                throw;
            }
            catch (Exception ex)
            {
                throw new ChatCompletionException("Claude CLI could not be started or communicated with.", ex);
            }

            // The exit output is only checked for an authentication failure and is not included in
            // the message. Because this is not a contract exception, it is not retried.
            if (result.ExitCode != 0)
            {
                var detail = result.Stderr + "\n" + result.Stdout;
                throw new ChatCompletionException(ClaudeCliAvailability.IsAuthenticationFailure(detail)
                    ? "Claude CLI authentication failed."
                    : "Claude CLI could not be started or communicated with.");
            }

            return ParseResponse(result.Stdout, request);
        }
        finally
        {
            // Cleanup errors are swallowed so they cannot replace the response or the original
            // exception.
            try { Directory.Delete(invocationDirectory, recursive: true); } catch { }
        }
    }

    /// <summary>
    /// Two-level parse, for example
    /// {"result":"{\"action\":\"final\",\"final\":{\"content\":\"hi\"}}"}. JsonException and
    /// InvalidOperationException become contract exceptions so that CompleteAsync retries.
    /// </summary>
    private static ChatCompletionResponse ParseResponse(string stdout, ChatCompletionRequest request)
    {
        try
        {
            using var outer = JsonDocument.Parse(stdout);
            var root = outer.RootElement;
            if (root.ValueKind != JsonValueKind.Object || !root.TryGetProperty("result", out var resultElement)
                || resultElement.ValueKind != JsonValueKind.String)
                throw new ClaudeCliContractException("Claude CLI JSON output did not contain a string result.");

            // An empty result string fails to parse and becomes a contract exception.
            using var inner = JsonDocument.Parse(resultElement.GetString() ?? string.Empty);
            var action = inner.RootElement;
            if (action.ValueKind != JsonValueKind.Object || !action.TryGetProperty("action", out var actionElement)
                || actionElement.ValueKind != JsonValueKind.String)
                throw new ClaudeCliContractException("Claude CLI response did not contain an action.");

            // Usage comes from the outer envelope, not from the model's action object.
            var usage = ParseUsage(root);
            return actionElement.GetString() switch
            {
                "tool_call" => ParseToolCall(action, request, usage),
                "final" => ParseFinal(action, request, usage),
                _ => throw new ClaudeCliContractException("Claude CLI returned an unknown action.")
            };
        }
        catch (ClaudeCliContractException)
        {
            throw;
        }
        catch (Exception ex) when (ex is JsonException or InvalidOperationException)
        {
            throw new ClaudeCliContractException("Claude CLI result was not valid JSON.", ex);
        }
    }

    /// <summary>
    /// Rebuilds the call as a one-element tool_calls array with a generated id, null content and
    /// finish reason "tool_calls". The name must match an advertised tool exactly and
    /// case-sensitively. argumentsJson must decode to an object, so "{\"a\":1}" passes and "[1]" is
    /// rejected.
    /// </summary>
    private static ChatCompletionResponse ParseToolCall(JsonElement action, ChatCompletionRequest request, ChatTokenUsage? usage)
    {
        RequireOnlyProperties(action, "action", "toolCall");
        if (request.Tools is not { Count: > 0 })
            throw new ClaudeCliContractException("Claude CLI requested a tool although no tools were advertised.");
        if (!action.TryGetProperty("toolCall", out var toolCall) || toolCall.ValueKind != JsonValueKind.Object)
            throw new ClaudeCliContractException("Claude CLI tool_call did not contain toolCall.");
        RequireOnlyProperties(toolCall, "name", "argumentsJson");

        if (!toolCall.TryGetProperty("name", out var nameElement) || nameElement.ValueKind != JsonValueKind.String ||
            string.IsNullOrWhiteSpace(nameElement.GetString()))
            throw new ClaudeCliContractException("Claude CLI toolCall did not contain a valid name.");
        var name = nameElement.GetString()!;
        if (!request.Tools.Any(tool => string.Equals(tool.Name, name, StringComparison.Ordinal)))
            throw new ClaudeCliContractException("Claude CLI requested an unadvertised dalnebex.Connect tool.");
        if (!toolCall.TryGetProperty("argumentsJson", out var argumentsElement) || argumentsElement.ValueKind != JsonValueKind.String)
            throw new ClaudeCliContractException("Claude CLI toolCall did not contain argumentsJson as a string.");
        var argumentsJson = argumentsElement.GetString() ?? string.Empty;
        // Parsed only for validation; the original string is forwarded unchanged.
        using (var arguments = JsonDocument.Parse(argumentsJson))
        {
            if (arguments.RootElement.ValueKind != JsonValueKind.Object)
                throw new ClaudeCliContractException("Claude CLI argumentsJson did not decode to a JSON object.");
        }

        var callPayload = JsonSerializer.SerializeToElement(new[]
        {
            new
            {
                // The CLI contract has no call id, so a new one is generated here for every call.
                id = "claude_cli_" + Guid.NewGuid().ToString("N"),
                type = "function",
                function = new { name, arguments = argumentsJson }
            }
        });

        return new ChatCompletionResponse(
            request.Model,
            "tool_calls",
            new ChatCompletionMessage("assistant", null, callPayload),
            usage);
    }

    /// <summary>
    /// Needs exactly one "content" string that is not blank, and maps it to an assistant message
    /// with finish reason "stop".
    /// </summary>
    private static ChatCompletionResponse ParseFinal(JsonElement action, ChatCompletionRequest request, ChatTokenUsage? usage)
    {
        RequireOnlyProperties(action, "action", "final");
        if (!action.TryGetProperty("final", out var final) || final.ValueKind != JsonValueKind.Object)
            throw new ClaudeCliContractException("Claude CLI final did not contain final.");
        RequireOnlyProperties(final, "content");
        if (!final.TryGetProperty("content", out var content) || content.ValueKind != JsonValueKind.String || string.IsNullOrWhiteSpace(content.GetString()))
            throw new ClaudeCliContractException("Claude CLI final did not contain authored content.");

        return new ChatCompletionResponse(request.Model, "stop", new ChatCompletionMessage("assistant", content.GetString()), usage);
    }

    /// <summary>
    /// Returns null unless both counts are non-negative Int32 values whose sum fits in an int. For
    /// example, 2,000,000,000 + 200,000,000 exceeds 2,147,483,647 and yields null instead of an
    /// overflowed total.
    /// </summary>
    private static ChatTokenUsage? ParseUsage(JsonElement outer) =>
        outer.TryGetProperty("usage", out var usage) && usage.ValueKind == JsonValueKind.Object
            && TryNonNegativeInt(usage, "input_tokens", out var input)
            && TryNonNegativeInt(usage, "output_tokens", out var output)
            && (long)input + output <= int.MaxValue
            ? new ChatTokenUsage(input, output, input + output)
            : null;

    private static bool TryNonNegativeInt(JsonElement parent, string name, out int value)
    {
        value = 0;
        // The value is reset to 0 before the lookup, and negative numbers are rejected.
        return parent.TryGetProperty(name, out var element) && element.TryGetInt32(out value) && value >= 0;
    }

    /// <summary>
    /// Requires exactly the allowed names, each once. An extra property or a repeated name throws
    /// "unsupported property", and a missing name throws the schema error.
    /// </summary>
    private static void RequireOnlyProperties(JsonElement value, params string[] allowed)
    {
        var remaining = new HashSet<string>(allowed, StringComparer.Ordinal);
        foreach (var property in value.EnumerateObject())
            if (!remaining.Remove(property.Name))
                throw new ClaudeCliContractException("Claude CLI response contained an unsupported property: " + property.Name);
        if (remaining.Count > 0)
            throw new ClaudeCliContractException("Claude CLI response did not match the required schema.");
    }

    /// <summary>
    /// Wraps each message between "&lt;Label" and "&lt;/Label" lines. Content is JSON-string
    /// encoded so multi-line text stays on one line. Assistant messages include their tool calls,
    /// and tool results include their call id.
    /// </summary>
    private static void AppendMessage(StringBuilder prompt, ChatCompletionMessage message)
    {
        var label = message.Role switch
        {
            "system" => "System",
            "user" => "User",
            "assistant" => "Assistant",
            "tool" => "Tool result",
            _ => throw new ChatCompletionException("Unsupported chat message role: " + message.Role)
        };
        prompt.Append("<").AppendLine(label);
        if (message.Role == "assistant")
            prompt.AppendLine(JsonSerializer.Serialize(new { content = message.Content, toolCalls = message.ToolCalls }));
        else if (message.Role == "tool")
        {
            prompt.Append("ToolCallId: ").AppendLine(JsonSerializer.Serialize(message.ToolCallId));
            prompt.AppendLine(JsonSerializer.Serialize(message.Content ?? string.Empty));
        }
        else
            prompt.AppendLine(JsonSerializer.Serialize(message.Content ?? string.Empty));
        prompt.Append("</").AppendLine(label);
    }

    /// <summary>
    /// Marks a reply that breaks the contract. It is the only exception type CompleteAsync retries,
    /// and it never leaves this class because it is wrapped before rethrowing.
    /// </summary>
    private sealed class ClaudeCliContractException : Exception
    {
        public ClaudeCliContractException(string message, Exception? inner = null) : base(message, inner) { }
    }
}

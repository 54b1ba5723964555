// Stand-in for an OpenAI-compatible chat service: the chat-completions request as read, the reply as sent, and the
// built-in rules that compute a reply from the request (see OpenAiCompatibleStandIn).
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace dalnebex.Stubs.Servers.OpenAiCompatible;

public sealed record ChatMessage(string Role, string? Content, JsonArray? ToolCalls, string? ToolCallId);

public sealed record ChatTool(string Name, string? Description, JsonNode? Parameters);

/// <summary>One tool result in the conversation, with the name of the tool whose call it answers.</summary>
public sealed record ChatToolResult(string Tool, string CallId, string Content);

/// <summary>A chat-completions request: model, messages, tools, tool_choice, response_format, max_tokens.</summary>
public sealed class ChatRequest
{
    public required JsonObject Body { get; init; }
    public required string Model { get; init; }
    public required IReadOnlyList<ChatMessage> Messages { get; init; }
    public required IReadOnlyList<ChatTool> Tools { get; init; }
    /// <summary>"auto", "none", "required", or the name of a forced function; null when absent.</summary>
    public string? ToolChoice { get; init; }
    public bool ForcedTool { get; init; }
    public bool JsonObject { get; init; }
    public int? MaxTokens { get; init; }

    public string? SystemText => Messages.FirstOrDefault(m => m.Role is "system" or "developer")?.Content;
    public string? LastUser => Messages.LastOrDefault(m => m.Role == "user")?.Content;

    /// <summary>Every tool result of the conversation, in order.</summary>
    public IReadOnlyList<ChatToolResult> ToolResults => ResultsFrom(0);

    /// <summary>Tool results that came after the last user message (answers to this turn's calls).</summary>
    public IReadOnlyList<ChatToolResult> ToolResultsSinceLastUser
    {
        get
        {
            var lastUser = -1;
            for (var i = 0; i < Messages.Count; i++)
                if (Messages[i].Role == "user") lastUser = i;
            return ResultsFrom(lastUser + 1);
        }
    }

    private List<ChatToolResult> ResultsFrom(int start)
    {
        var names = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var call in Messages.Where(m => m.ToolCalls is not null).SelectMany(m => m.ToolCalls!))
            if (call?["id"]?.GetValue<string>() is { } id && call["function"]?["name"]?.GetValue<string>() is { } name)
                names[id] = name;
        return Messages.Skip(start).Where(m => m.Role == "tool")
            .Select(m => new ChatToolResult(names.GetValueOrDefault(m.ToolCallId ?? "", "unknown"), m.ToolCallId ?? "", m.Content ?? ""))
            .ToList();
    }

    public static bool TryParse(JsonObject body, out ChatRequest request, out string error)
    {
        request = null!;
        error = "";
        if (body["model"] is not JsonValue model || model.GetValueKind() != System.Text.Json.JsonValueKind.String)
            return Fail("model is required", out error);
        if (body["messages"] is not JsonArray rawMessages || rawMessages.Count == 0)
            return Fail("messages must be a non-empty array", out error);
        var messages = new List<ChatMessage>();
        foreach (var node in rawMessages)
        {
            if (node is not JsonObject m || m["role"]?.GetValue<string>() is not { } role)
                return Fail("every message needs a role", out error);
            if (role == "tool" && m["tool_call_id"] is null)
                return Fail("tool messages need tool_call_id", out error);
            // Only string content is kept. Content sent as an array of parts becomes null here,
            // while the real chat-completions API accepts content given as an array of text parts.
            messages.Add(new ChatMessage(role, m["content"] is JsonValue c ? c.ToString() : null,
                m["tool_calls"] as JsonArray, m["tool_call_id"]?.GetValue<string>()));
        }
        var tools = new List<ChatTool>();
        if (body["tools"] is JsonArray rawTools)
            foreach (var node in rawTools)
            {
                if (node?["function"]?["name"]?.GetValue<string>() is not { } name)
                    return Fail("every tool needs function.name", out error);
                tools.Add(new ChatTool(name, node["function"]?["description"]?.GetValue<string>(), node["function"]?["parameters"]));
            }
        string? choice = null;
        var forced = false;
        switch (body["tool_choice"])
        {
            case JsonValue value:
                choice = value.GetValue<string>();
                if (choice is not ("auto" or "none" or "required"))
                    return Fail("tool_choice must be auto, none, required or a function", out error);
                break;
            case JsonObject function:
                choice = function["function"]?["name"]?.GetValue<string>();
                forced = true;
                if (choice is null || tools.All(t => t.Name != choice))
                    return Fail("tool_choice names a function that is not in tools", out error);
                break;
        }
        if (choice is not null && tools.Count == 0)
            return Fail("tool_choice needs tools", out error);
        // Only a response_format of type json_object changes the reply. The service also accepts
        // the json_schema type, but this stub answers such a request in plain text.
        request = new ChatRequest
        {
            Body = body,
            Model = model.GetValue<string>(),
            Messages = messages,
            Tools = tools,
            ToolChoice = choice,
            ForcedTool = forced,
            JsonObject = body["response_format"]?["type"]?.GetValue<string>() == "json_object",
            MaxTokens = body["max_tokens"] is JsonValue max && max.TryGetValue<int>(out var n) ? n : null,
        };
        return true;
    }

    private static bool Fail(string message, out string error)
    {
        error = message;
        return false;
    }
}

/// <summary>The assistant's turn: text or tool calls (name and arguments), and why it stopped.</summary>
public sealed record ChatReply(string? Content, IReadOnlyList<(string Name, JsonObject Arguments)>? Calls = null, string? FinishReason = null)
{
    public JsonObject ToJson(ChatRequest request)
    {
        var content = Content;
        var finish = FinishReason ?? (Calls is { Count: > 0 } ? "tool_calls" : "stop");
        JsonArray? toolCalls = null;
        if (Calls is { Count: > 0 })
        {
            toolCalls = new JsonArray();
            for (var i = 0; i < Calls.Count; i++)
                toolCalls.Add(new JsonObject
                {
                    ["id"] = "call_" + Tokens.Hash(request.Messages.Count + ":" + i + ":" + Calls[i].Name)[..16],
                    ["type"] = "function",
                    ["function"] = new JsonObject { ["name"] = Calls[i].Name, ["arguments"] = Calls[i].Arguments.ToJsonString() },
                });
        }
        else if (content is not null && request.MaxTokens is { } max && Tokens.Count(content) > max)
        {
            content = Tokens.Truncate(content, max);
            finish = "length";
        }
        var prompt = request.Messages.Sum(m => Tokens.Count(m.Role) + Tokens.Count(m.Content) + Tokens.Count(m.ToolCalls?.ToJsonString()))
                     + request.Tools.Sum(t => Tokens.Count(t.Name) + Tokens.Count(t.Description) + Tokens.Count(t.Parameters?.ToJsonString()));
        var completion = Tokens.Count(content) + (toolCalls is null ? 0 : Tokens.Count(toolCalls.ToJsonString()));
        // The id is a hash of the request body, so equal requests always get equal ids here, while
        // the service gives each completion its own id. The tool call ids above are derived the
        // same way, from the message count, position and tool name.
        return new JsonObject
        {
            ["id"] = "chatcmpl-" + Tokens.Hash(request.Body.ToJsonString())[..24],
            ["object"] = "chat.completion",
            ["created"] = DateTimeOffset.UtcNow.ToUnixTimeSeconds(),
            ["model"] = request.Model,
            ["choices"] = new JsonArray(new JsonObject
            {
                ["index"] = 0,
                ["message"] = new JsonObject { ["role"] = "assistant", ["content"] = content, ["tool_calls"] = toolCalls },
                ["finish_reason"] = finish,
            }),
            ["usage"] = new JsonObject { ["prompt_tokens"] = prompt, ["completion_tokens"] = completion, ["total_tokens"] = prompt + completion },
        };
    }
}

/// <summary>The built-in rules. A forced function is called; with "required" a tool is called; with "auto" a tool is
/// called until this turn has tool results; otherwise (or with "none" / no tools) the answer is final. The tool called
/// is the one the latest user (else system) text names first, else the first tool; its arguments come from its schema.
/// A final answer summarises the conversation's tool results (a JSON object in json_object mode).</summary>
public static class ChatResponder
{
    public static ChatReply Reply(ChatRequest request)
    {
        if (request.Tools.Count > 0 && request.ToolChoice != "none")
        {
            var call = request.ForcedTool
                || request.ToolChoice == "required"
                || request.ToolResultsSinceLastUser.Count == 0;
            if (call)
            {
                var tool = request.ForcedTool ? request.Tools.First(t => t.Name == request.ToolChoice) : ChooseTool(request);
                var context = request.LastUser ?? request.SystemText ?? "";
                return new ChatReply(null, [(tool.Name, SchemaArguments.Build(tool.Parameters, context))]);
            }
        }
        return new ChatReply(request.JsonObject ? FinalJson(request).ToJsonString() : FinalText(request));
    }

    public static ChatTool ChooseTool(ChatRequest request)
    {
        foreach (var text in new[] { request.LastUser, request.SystemText })
        {
            if (string.IsNullOrEmpty(text)) continue;
            var named = request.Tools
                .Select(t => (Tool: t, At: Regex.Match(text, @"(?<![\w])" + Regex.Escape(t.Name) + @"(?![\w])")))
                .Where(x => x.At.Success)
                .OrderBy(x => x.At.Index)
                .FirstOrDefault();
            if (named.Tool is not null) return named.Tool;
        }
        return request.Tools[0];
    }

    public static string FinalText(ChatRequest request)
    {
        var results = request.ToolResults;
        if (results.Count == 0)
            return "Answer to: " + Excerpt(request.LastUser ?? request.SystemText ?? "", 300);
        var text = new StringBuilder($"Findings from {results.Count} tool result(s):");
        foreach (var result in results)
            text.Append("\n- ").Append(result.Tool).Append(": ").Append(Excerpt(result.Content, 300));
        return text.ToString();
    }

    public static JsonObject FinalJson(ChatRequest request)
    {
        var results = request.ToolResults;
        var findings = new JsonArray(results.Select(r => (JsonNode)new JsonObject { ["tool"] = r.Tool, ["result"] = Excerpt(r.Content, 300) }).ToArray());
        return new JsonObject
        {
            ["summary"] = results.Count == 0
                ? "Answer to: " + Excerpt(request.LastUser ?? "", 200)
                : $"{results.Count} tool result(s) read: " + string.Join(", ", results.Select(r => r.Tool).Distinct()),
            ["findings"] = findings,
            ["sources"] = new JsonArray(results.Select(r => r.Tool).Distinct().Select(t => (JsonNode)t!).ToArray()),
        };
    }

    public static string Excerpt(string text, int max)
    {
        var flat = Regex.Replace(text, @"\s+", " ").Trim();
        return flat.Length <= max ? flat : flat[..max] + "…";
    }
}

/// <summary>Tool-call arguments built from a JSON schema: required properties, and optional ones the text names, get values;
/// a string property named in the text as "name exactly X", "name: X" or "name=X" gets X, an enum its first member,
/// another string the text itself; numbers their minimum (else 1), booleans false, arrays one item.</summary>
public static class SchemaArguments
{
    public static JsonObject Build(JsonNode? schema, string text) =>
        Value(schema, "", text, 0) as JsonObject ?? new JsonObject();

    private static JsonNode? Value(JsonNode? schema, string name, string text, int depth)
    {
        var type = schema?["type"] is JsonValue t ? t.GetValue<string>() : schema?["properties"] is not null ? "object" : null;
        if (schema?["enum"] is JsonArray { Count: > 0 } members) return members[0]?.DeepClone();
        switch (type)
        {
            case "object":
                var result = new JsonObject();
                if (depth > 4 || schema?["properties"] is not JsonObject properties) return result;
                var required = (schema["required"] as JsonArray)?.Select(n => n?.GetValue<string>()).OfType<string>().ToHashSet() ?? new();
                foreach (var (property, propertySchema) in properties)
                    if (required.Contains(property) || Named(text, property) is not null)
                        result[property] = Value(propertySchema, property, text, depth + 1);
                return result;
            case "array":
                var count = schema?["minItems"] is JsonValue min && min.TryGetValue<int>(out var m) ? Math.Max(1, m) : 1;
                var items = new JsonArray();
                for (var i = 0; i < count; i++) items.Add(Value(schema?["items"], name, text, depth + 1));
                return items;
            case "integer":
            case "number":
                var low = schema?["minimum"] is JsonValue lo && lo.TryGetValue<double>(out var l) ? l : 1;
                var high = schema?["maximum"] is JsonValue hi && hi.TryGetValue<double>(out var h) ? h : double.MaxValue;
                var number = Math.Min(low, high);
                return type == "integer" ? JsonValue.Create((long)Math.Ceiling(number)) : JsonValue.Create(number);
            case "boolean":
                return JsonValue.Create(false);
            default:
                if (schema?["format"]?.GetValue<string>() == "date-time")
                    return JsonValue.Create(DateTimeOffset.UtcNow.ToString("o"));
                return JsonValue.Create(Named(text, name) ?? ChatResponder.Excerpt(text, 200));
        }
    }

    /// <summary>The value the text gives a property as "name exactly X", "name: X" or "name=X"; null when it gives none.</summary>
    private static string? Named(string text, string name)
    {
        if (name.Length == 0) return null;
        var named = Regex.Match(text, @"\b" + Regex.Escape(name) + @"\b\s*(?:exactly\s+|:\s*|=\s*)([^\s,;]+)", RegexOptions.IgnoreCase);
        return named.Success ? named.Groups[1].Value.TrimEnd('.', '!', '?', '"', '\'') : null;
    }
}

/// <summary>Token counting as the stand-in does it: words and single punctuation marks.</summary>
public static class Tokens
{
    private static readonly Regex Token = new(@"\w+|[^\s\w]", RegexOptions.Compiled);

    /// <summary>
    /// Counts words and single punctuation marks, with no per-message overhead. The usage figures
    /// and the max_tokens cut therefore differ from the service, which counts the subword tokens of
    /// the model's tokenizer.
    /// </summary>
    public static int Count(string? text) => string.IsNullOrEmpty(text) ? 0 : Token.Matches(text).Count;

    public static string Truncate(string text, int max)
    {
        var matches = Token.Matches(text);
        return matches.Count <= max ? text : max <= 0 ? "" : text[..(matches[max - 1].Index + matches[max - 1].Length)];
    }

    public static string Hash(string text) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(text))).ToLowerInvariant();
}

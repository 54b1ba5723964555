// Stand-in for an OpenAI-compatible chat service (OpenAI, Requesty and other routers) as the gateway reaches it:
// POST {base}/chat/completions and POST {base}/embeddings, with answers computed from each request.
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace dalnebex.Stubs.Servers.OpenAiCompatible;

/// <summary>An OpenAI-compatible HTTP API on loopback under <see cref="BasePath"/> (default <c>/v1</c>).
/// <list type="bullet">
/// <item><c>POST {base}/chat/completions</c>: the reply is worked out by <see cref="ChatResponder"/> from the request
/// (forced or chosen tool calls with arguments built from the tool's schema, final answers from the tool results,
/// JSON objects for <c>response_format: json_object</c>, usage counted from the input). Tests and later stand-in users
/// put their own rules in front with <see cref="Responders"/>.</item>
/// <item><c>POST {base}/embeddings</c>: deterministic hashed bag-of-words vectors (<see cref="Embeddings"/>).</item>
/// </list>
/// With an <see cref="ApiKey"/> set, requests without <c>Authorization: Bearer {ApiKey}</c> get 401.
/// Bodies that are not JSON objects, or lack model/messages/input, get 400.</summary>
public sealed class OpenAiCompatibleStandIn : PortalHost
{
    private OpenAiCompatibleStandIn(string basePath, string? apiKey)
    {
        BasePath = "/" + basePath.Trim('/');
        ApiKey = apiKey;
    }

    public string BasePath { get; }
    public string? ApiKey { get; }

    /// <summary>The endpoint a client is configured with: the base URL including <see cref="BasePath"/>.</summary>
    public string Endpoint => BaseUri.AbsoluteUri.TrimEnd('/') + BasePath;

    /// <summary>Rules tried in order before the built-in ones; the first non-null reply is sent.</summary>
    public List<Func<ChatRequest, ChatReply?>> Responders { get; } = new();

    /// <summary>Vector length of the embeddings.</summary>
    public int EmbeddingDimensions { get; init; } = 256;

    public static async Task<OpenAiCompatibleStandIn> StartAsync(string basePath = "/v1", string? apiKey = null, int embeddingDimensions = 256)
    {
        var server = new OpenAiCompatibleStandIn(basePath, apiKey) { EmbeddingDimensions = embeddingDimensions };
        await server.StartCoreAsync();
        return server;
    }

    protected override void Map(WebApplication app)
    {
        app.MapPost(BasePath + "/chat/completions", async (HttpContext context) =>
        {
            if (await ReadAsync(context) is not { } body) return Refusal(context);
            if (!ChatRequest.TryParse(body, out var request, out var error))
                return Error(400, error);
            ChatReply? reply = null;
            foreach (var responder in Responders.ToArray())
                if ((reply = responder(request)) is not null) break;
            reply ??= ChatResponder.Reply(request);
            return Results.Content(reply.ToJson(request).ToJsonString(), "application/json");
        });
        app.MapPost(BasePath + "/embeddings", async (HttpContext context) =>
        {
            if (await ReadAsync(context) is not { } body) return Refusal(context);
            if (!Embeddings.TryParseInputs(body, out var inputs, out var error))
                return Error(400, error);
            var model = body["model"]?.GetValue<string>() ?? "";
            var data = new JsonArray();
            var tokens = 0;
            for (var i = 0; i < inputs.Count; i++)
            {
                tokens += Tokens.Count(inputs[i]);
                data.Add(new JsonObject
                {
                    ["object"] = "embedding",
                    ["index"] = i,
                    ["embedding"] = new JsonArray(Embeddings.Vector(inputs[i], EmbeddingDimensions).Select(v => (JsonNode)v).ToArray()),
                });
            }
            var reply = new JsonObject
            {
                ["object"] = "list",
                ["model"] = model,
                ["data"] = data,
                ["usage"] = new JsonObject { ["prompt_tokens"] = tokens, ["total_tokens"] = tokens },
            };
            return Results.Content(reply.ToJsonString(), "application/json");
        });
    }

    /// <summary>The request body as a JSON object; null when unauthorised (401) or not a JSON object (400).</summary>
    private async Task<JsonObject?> ReadAsync(HttpContext context)
    {
        if (ApiKey is not null && context.Request.Headers.Authorization.ToString() != "Bearer " + ApiKey)
        {
            context.Items["refusal"] = 401;
            return null;
        }
        try
        {
            if (JsonNode.Parse(await new StreamReader(context.Request.Body).ReadToEndAsync(context.RequestAborted)) is JsonObject body)
                return body;
        }
        catch (System.Text.Json.JsonException) { }
        context.Items["refusal"] = 400;
        return null;
    }

    private static IResult Refusal(HttpContext context) => context.Items["refusal"] is 401
        ? Error(401, "invalid api key")
        : Error(400, "the body must be a JSON object");

    private static IResult Error(int status, string message) =>
        Results.Json(new { error = new { message, type = status == 401 ? "authentication_error" : "invalid_request_error" } }, statusCode: status);
}

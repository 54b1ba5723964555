/*
 * Assembles the tool catalogue for one agent request and dispatches the model's tool calls.
 * CreateSessionAsync lists the gateway's tools and drops the "dt_"-prefixed ones, plain
 * historian_query, and any name that GatewayTools.IsWrite flags. It then adds rag_search when the
 * gateway lacks it, plus the aggregated historian and signal documentation tools when those
 * services were injected. The resulting AgentToolSession holds that catalogue and an allow-set of
 * its names. InvokeAsync rejects names outside the set, handles the local tools by reading their
 * JSON arguments and calling the matching service, and forwards every other name to the gateway
 * with copied arguments, joining the text blocks of its reply.
 */
using System.Text.Json;
using dalnebex.Connect.Api.Mcp;
using dalnebex.Connect.Diagnosis;

namespace dalnebex.Connect.Agents;

/// <summary>Builds one request-bound, read-only MCP tool surface for an embedded agent.</summary>
public sealed class AgentToolProvider
{
    /// <summary>
    /// These names match the literals InvokeAsync uses to route calls to local handlers.
    /// </summary>
    private const string RagToolName = "rag_search";
    private const string HistorianToolName = "historian_query_aggregated";
    private readonly GatewayTools _gatewayTools;
    private readonly IRagSearchService _ragSearch;
    private readonly AgentHistorianTool? _historian;
    private readonly ISignalDocumentationService? _signalDocs;

    public AgentToolProvider(
        GatewayTools gatewayTools,
        IRagSearchService ragSearch,
        AgentHistorianTool? historian = null,
        ISignalDocumentationService? signalDocs = null)
    {
        _gatewayTools = gatewayTools;
        _ragSearch = ragSearch;
        _historian = historian;
        _signalDocs = signalDocs;
    }

    /// <summary>
    /// Cloned so the static schemas, built once at type initialization, outlive the disposed
    /// document.
    /// </summary>
    private static JsonElement ParseSchema(string json)
    {
        using var document = JsonDocument.Parse(json);
        return document.RootElement.Clone();
    }
    /// <summary>
    /// Input schemas shown to the model. The required lists mirror the argument checks InvokeAsync
    /// makes for rag_search and the signal lookup; historian arguments are passed whole to the
    /// historian tool.
    /// </summary>
    private static readonly JsonElement RagSchema = ParseSchema("""
        {"type":"object",
         "properties":{"question":{"type":"string","description":"Technische Suchfrage"},
                       "assetHint":{"type":"string","description":"Optionaler Anlagen- oder Themenhinweis, z.B. 1337/01"}},
         "required":["question"]}
        """);
    private static readonly JsonElement HistorianSchema = ParseSchema("""
        {"type":"object",
         "properties":{"measurement":{"type":"string","description":"A MEASUREMENT_GRAPH measurement name"},
                       "field":{"type":"string","description":"A measured field"},
                       "start":{"type":"string","description":"UTC range start"},
                        "end":{"type":"string","description":"UTC range end"},
                        "window":{"type":"string","description":"Optional lower-case InfluxDB duration without m/M, for example 30s, 15s, 1m, 5s, 1h, or 6w"},
                        "aggregateFunction":{"type":"string","enum":["mean","sum","distinct_count"],
                          "description":"Optional numeric aggregate; preserves event-change semantics; distinct_count counts distinct values instead and ignores window/forecast"},
                        "forecast":{"type":"boolean","description":"Optional read-only numeric projection for events entered in this session or the current scrub-preview path available to the historian tool. Supported only with aggregateFunction=mean; includes projected observations and an AR(1)/MAD/R² residual band. Rejected together with window, distinct_count, or explicit start/end; windows are 10 to 1000 DataPoints column-major frames sampled at 50 ms, capped at 512 events. An explanatory continuation is not an action outcome and carries no safety claim."}},
         "required":["measurement","field"]}
        """);
    private static readonly JsonElement SignalDocsSchema = ParseSchema("""
        {"type":"object",
         "properties":{"keysOrPlcAddress":{"type":"string","description":"Exactly one read-only PLC symbol/address or Integra signal key"}},
         "required":["keysOrPlcAddress"]}
        """);

    public async Task<AgentToolSession> CreateSessionAsync(CancellationToken ct)
    {
        var list = await _gatewayTools.ListToolsAsync(ct).ConfigureAwait(false);
        // Each session gets its own clone of every gateway input schema.
        var tools = list.Tools
            .Where(tool =>
                !tool.Name.StartsWith("dt_", StringComparison.Ordinal) &&
                tool.Name != "historian_query" &&
                !GatewayTools.IsWrite(tool.Name))
            .Select(tool => new ToolSpec(
                tool.Name,
                tool.Description ?? string.Empty,
                tool.InputSchema.Clone()))
            .ToList();
        // A gateway-listed rag_search is kept as listed, but calls to it still reach the local
        // handler, because InvokeAsync matches that name before the gateway path.
        if (tools.All(tool => !string.Equals(tool.Name, RagToolName, StringComparison.Ordinal)))
        {
            tools.Add(new ToolSpec(
                RagToolName,
                "Search read-only indexed technical documentation.",
                RagSchema.Clone()));
        }
        if (_historian is not null)
        {
            tools.Add(new ToolSpec(
                HistorianToolName,
                _historian.Description,
                HistorianSchema.Clone()));
        }
        // InvokeAsync routes this tool to its local handler when its name is signal_docs_lookup.
        if (_signalDocs is not null)
        {
            tools.Add(new ToolSpec(
                _signalDocs.ToolName,
                _signalDocs.Description,
                SignalDocsSchema.Clone()));
        }
        var catalogue = tools.ToDictionary(tool => tool.Name, StringComparer.Ordinal);
        return new AgentToolSession(_gatewayTools, _ragSearch, _historian, _signalDocs, tools.ToArray());
    }
}

/// <summary>Read-only tool catalogue and invoker for one agent request.</summary>
public sealed class AgentToolSession : IAgentToolInvoker
{
    private readonly GatewayTools _gatewayTools;
    private readonly IRagSearchService _ragSearch;
    private readonly AgentHistorianTool? _historian;
    private readonly ISignalDocumentationService? _signalDocs;
    /// <summary>
    /// Ordinal set of catalogue names that decides which calls may run.
    /// </summary>
    private readonly HashSet<string> _allowed;

    internal AgentToolSession(
        GatewayTools gatewayTools,
        IRagSearchService ragSearch,
        AgentHistorianTool? historian,
        ISignalDocumentationService? signalDocs,
        ToolSpec[] tools)
    {
        _gatewayTools = gatewayTools;
        _ragSearch = ragSearch;
        _historian = historian;
        _signalDocs = signalDocs;
        Tools = tools;
        _allowed = tools.Select(tool => tool.Name).ToHashSet(StringComparer.Ordinal);
    }

    public IReadOnlyList<ToolSpec> Tools { get; }

    public async Task<string> InvokeAsync(string name, JsonElement arguments, CancellationToken ct)
    {
        // The write and "dt_" filters are applied again at call time. Rejection returns an error
        // string rather than throwing, so the loop can show it to the model.
        if (!_allowed.Contains(name) || name.StartsWith("dt_", StringComparison.Ordinal) ||
            GatewayTools.IsWrite(name))
            return DiagnosisToolProvider.ToolError.UnknownTool;

        if (name == "rag_search")
        {
            // question must be a non-blank string; assetHint is optional, ignored unless it is a
            // string, and sent as a single document hint.
            if (!arguments.TryGetProperty("question", out var questionProperty) ||
                questionProperty.ValueKind != JsonValueKind.String || string.IsNullOrWhiteSpace(questionProperty.GetString()))
                return DiagnosisToolProvider.ToolError.InvalidArguments;
            string? assetHint = null;
            if (arguments.TryGetProperty("assetHint", out var assetHintProperty) &&
                assetHintProperty.ValueKind == JsonValueKind.String)
                assetHint = assetHintProperty.GetString();

            var result = await _ragSearch
                .SearchAsync(questionProperty.GetString()!, docHints: assetHint is null ? null : [assetHint], ct: ct)
                .ConfigureAwait(false);
            // Returns at most the first 8 chunks, labelled D1 to D8 in order. Text longer than
            // 1200 characters is cut at 1200 and a marker is appended.
            return JsonSerializer.Serialize(new
            {
                hits = result.Chunks.Take(8).Select((chunk, index) => new
                {
                    ref_num = $"D{index + 1}",
                    title = chunk.Title,
                    page = chunk.Page,
                    text = chunk.Text.Length > 1200 ? chunk.Text[..1200] + " [gekürzt]" : chunk.Text
                })
            });
        }

        // Historian arguments pass through unchanged; without an injected historian a fixed
        // unavailability error is returned.
        if (name == "historian_query_aggregated")
            return _historian is null
                ? DiagnosisToolProvider.ToolError.HistorianUnavailable
                : await _historian.QueryAggregatedAsync(arguments, ct).ConfigureAwait(false);

        if (name == "signal_docs_lookup")
        {
            // A missing signal documentation service is reported the same way as bad arguments.
            if (_signalDocs is null ||
                !arguments.TryGetProperty("keysOrPlcAddress", out var lookup) ||
                lookup.ValueKind != JsonValueKind.String || string.IsNullOrWhiteSpace(lookup.GetString()))
                return DiagnosisToolProvider.ToolError.InvalidArguments;
            return await _signalDocs.SearchAsync(lookup.GetString()!, ct).ConfigureAwait(false);
        }

        // Gateway path: arguments must be a JSON object, and each property is cloned into the
        // dictionary so the request does not reference the caller's elements.
        var copiedArguments = new Dictionary<string, JsonElement>(StringComparer.Ordinal);
        if (arguments.ValueKind != JsonValueKind.Object)
            return DiagnosisToolProvider.ToolError.InvalidArguments;
        foreach (var property in arguments.EnumerateObject())
            copiedArguments[property.Name] = property.Value.Clone();

        // Gateway call runs synchronously and does not receive ct.
        var response = _gatewayTools.Call(new ModelContextProtocol.Protocol.CallToolRequestParams
        {
            Name = name,
            Arguments = copiedArguments
        });
        // Only non-empty text blocks are kept, joined with newlines; other content kinds are
        // dropped, and an empty join yields a fixed error string.
        var text = string.Join(
            "\n",
            response.Content.OfType<ModelContextProtocol.Protocol.TextContentBlock>()
                .Select(block => block.Text)
                .Where(value => !string.IsNullOrEmpty(value)));
        return text.Length == 0 ? "Error: Tool returned no text" : text;
    }
}

using System.Collections.Immutable;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using ModelContextProtocol.Protocol;
using dalnebex.Connect.Agents;
using dalnebex.Connect.Api.Mcp;
using dalnebex.Connect.Core;
using dalnebex.Connect.Licensing;
using dalnebex.Connect.Workers;

namespace dalnebex.Connect.Diagnosis;

/// <summary>
///     Server implementation of the Viewer tool registry consumed by diagnosis chat turns.
/// </summary>
/// <remarks>
///     <para>
///         Read-only gateway tools delegate to <see cref="GatewayTools" />; the browser <c>search_signal_docs</c> tool
///         delegates to the shared signal-documentation search core, as does the MCP tool. Read-only web/browser tools are
///         forwarded through the target-aware <see cref="WebViewerBridge" />; mutations are rejected: diagnosis
///         makes no plant writes.
///     </para>
/// </remarks>
public sealed partial class DiagnosisToolProvider : IDiagnosisToolProvider, IAgentToolInvoker
{
    /// <summary>
    ///     Diagnosis-visible read/navigation viewer tools. Render/camera/screenshot and local export handler are not listed,
    ///     even when a connected browser reports them read-only.
    /// </summary>
    internal static readonly HashSet<string> DiagnosisWebTools = new(StringComparer.Ordinal)
    {
        WebToolRegistry.LogsRecentTool,
        WebToolRegistry.ClickElementTool,
        WebToolRegistry.ListComponentsTool,
        WebToolRegistry.FindComponentTool,
        WebToolRegistry.GetSelectedTool,
        WebToolRegistry.ViewPlantTool,
        WebToolRegistry.LogsClearTool
    };

    /// <summary>
    /// Error bodies are returned to the model as the tool's output; nothing here is thrown.
    /// </summary>
    private const string UnknownToolError = "{\"error\":\"unknown_tool\"}";
    private const string ReadOnlyError = "{\"error\":\"read_only_tool_required\"}";
    private const string ToolsDisabledError = "{\"error\":\"tools_disabled\"}";
    private const string InvalidArgumentsError = "{\"error\":\"invalid_arguments\"}";

    internal const string AiDisabledError =
        "{\"error\":\"ai_disabled\",\"message\":\"AI_DISABLED: AI control is switched off in the connected viewer tab (Settings > AI).\"}";

    private const string LicenseRequiredError = "{\"error\":\"LICENSE_REQUIRED\"}";
    /// <summary>
    /// The suffix is 15 characters and counts against the limit in TruncateResult.
    /// </summary>
    private const string TruncationSuffix = "\n...[truncated]";
    private const string GatewayBlockSeparator = "\n";
    private const string EmptyGatewayResultError = "empty_result";
    private const string ToolFailedError = "tool_failed";

    /// <summary>
    /// The schema is parsed once; ListReadOnlyTools hands out clones of it.
    /// </summary>
    private static readonly JsonElement SignalDocsSchema = ParseSchema(
        "{\"type\":\"object\",\"properties\":{\"query\":{\"type\":\"string\",\"description\":\"Natural-language signal or alarm search text.\"}},\"required\":[\"query\"]}");

    private readonly GatewayTools _gatewayTools;
    private readonly WebToolRegistry _webTools;
    private readonly WebViewerBridge _webViewerBridge;
    private readonly ISignalDocumentationService _signalDocs;
    private readonly DiagnosisOptions _options;
    private readonly LicenseService _license;
    private readonly Microsoft.Extensions.Logging.ILogger<DiagnosisToolProvider>? _logger;

    /// <summary>Initializes a new instance of the <see cref="DiagnosisToolProvider" /> class.</summary>
    /// <param name="gatewayTools">Built-in Connect MCP gateway tools.</param>
    /// <param name="webTools">Browser tool registry.</param>
    /// <param name="webViewerBridge">Live browser-tool bridge.</param>
    /// <param name="signals">Signal store for browser signal search.</param>
    /// <param name="config">Configuration store for browser signal search.</param>
    /// <param name="index">Graph index for browser signal search.</param>
    /// <param name="embeddings">Embedding provider for browser signal search.</param>
    /// <param name="options">Diagnosis tool options.</param>
    /// <param name="license">License service providing effective feature gates.</param>
    /// <param name="logger">Optional logger.</param>
    /// <param name="signalDocs">Optional signal-documentation search service.</param>
    public DiagnosisToolProvider(
        GatewayTools gatewayTools,
        WebToolRegistry webTools,
        WebViewerBridge webViewerBridge,
        SignalStore signals,
        ConfigStore config,
        VectorIndex index,
        IEmbeddingProvider embeddings,
        DiagnosisOptions options,
        LicenseService license,
        Microsoft.Extensions.Logging.ILogger<DiagnosisToolProvider>? logger = null,
        ISignalDocumentationService? signalDocs = null)
    {
        _gatewayTools = gatewayTools;
        _webTools = webTools;
        _webViewerBridge = webViewerBridge;
        // The signals, config, index and embeddings arguments are used only when no search service
        // is injected.
        _signalDocs = signalDocs ?? new SignalDocumentationService(signals, config, index, embeddings);
        _options = options;
        _license = license;
        _logger = logger;
    }

    /// <inheritdoc />
    public async Task<string> InvokeAsync(string name, JsonElement arguments, CancellationToken ct)
    {
        // AI assistant and MCP gateway are proper gates: AI chat tools follow the connected viewer tab and never use WebViewerBridge.SelectedBrowserId.
        if (!_license.Features.AiAssistant || !_license.Features.Mcp)
        {
            // The gates run in a fixed order: licence features first, then the Tools option, then
            // gateway permission. A caller lacking the licence always gets this error, even with
            // tools off.
            return JsonSerializer.Serialize(LicenseFeatureGate.Error(LicenseFeatureGate.ErrorAiAssistant));
        }

        if (!_options.Tools)
        {
            return ToolsDisabledError;
        }

        if (!_license.GatewayAllowed)
        {
            return LicenseRequiredError;
        }

        // Write tools are refused before the arguments are read, even when the arguments are
        // malformed.
        if (GatewayTools.IsWrite(name))
        {
            return ReadOnlyError;
        }

        // Any prefixed web name outside the allowlist is refused as read-only, whether or not it
        // exists.
        if (name.StartsWith(WebToolRegistry.ToolPrefix, StringComparison.Ordinal) &&
            !DiagnosisWebTools.Contains(name))
        {
            return ReadOnlyError;
        }

        // The arguments must be a JSON object; an empty object passes.
        if (!TryReadArguments(arguments, out Dictionary<string, JsonElement> argumentMap))
        {
            return InvalidArgumentsError;
        }

        try
        {
            string result;
            if (name == WebToolRegistry.SignalDocsTool)
            {
                // The query must be a non-blank string.
                if (!argumentMap.TryGetValue("query", out JsonElement query) ||
                    query.ValueKind != JsonValueKind.String ||
                    string.IsNullOrWhiteSpace(query.GetString()))
                {
                    return InvalidArgumentsError;
                }

                result = await _signalDocs.SearchAsync(query.GetString(), ct).ConfigureAwait(false);
            }
            else if (GatewayTools.ReadOnlySnapshot().Any(tool => tool.Name == name))
            {
                result = AdaptGatewayResult(_gatewayTools.Call(new CallToolRequestParams
                    { Name = name, Arguments = argumentMap }));
            }
            else if (DiagnosisWebTools.Contains(name))
            {
                // Diagnosis/chat tools follow the connected viewer tab, not SelectedBrowserId.
                ResolvedTab? tab = _webViewerBridge.ResolveTarget().Tab;
                // With no connected tab, the call is reported as an unknown tool.
                if (tab is null)
                {
                    return UnknownToolError;
                }

                // A tab with AI control switched off blocks every tool call.
                if (tab.Ai == false)
                {
                    // Only an explicit false blocks; a null Ai lets the call proceed.
                    return AiDisabledError;
                }

                // The definition must come from the tab's own catalog and still pass
                // IsDiagnosisSafe.
                WebToolDefinition? definition = tab.Catalog.FirstOrDefault(candidate =>
                    candidate.Name == name);
                if (definition is null)
                {
                    return UnknownToolError;
                }

                if (!IsDiagnosisSafe(definition))
                {
                    return ReadOnlyError;
                }

                // browserId is null, so the call goes to the resolved tab's target.
                result = await _webViewerBridge.CallBrowserAsync(
                    name,
                    argumentMap,
                    WebViewerBridge.DefaultCallTimeout,
                    browserId: null,
                    target: tab.Target,
                    purpose: BrowserCallPurpose.Ai,
                    ct).ConfigureAwait(false);
            }
            else
            {
                return UnknownToolError;
            }

            // Results from all three tool kinds are capped the same way.
            return TruncateResult(result, _options.ToolResultMaxChars);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // Only caller cancellation propagates. Other cancellations end up as tool_failed.
            throw;
        }
        catch (AiDisabledException)
        {
            // The browser refused the catalog tool because AI control is off.
            return AiDisabledError;
        }
        catch (Exception ex)
        {
            // Log the server-side failure detail (stack/reason) for diagnosis, but return only
            // a generic error to the model/caller.
            _logger?.LogWarning(ex, "Diagnosis tool invocation failed for {Name}.", name);
            // The exception detail goes only to the log.
            return JsonSerializer.Serialize(new { error = ToolFailedError });
        }
    }

    internal static ToolSpec[] FilterWebTools(IEnumerable<WebToolDefinition> definitions)
    {
        return definitions.Where(IsDiagnosisSafe).Select(definition =>
            new ToolSpec(definition.Name, definition.Description, definition.InputSchema.Clone())).ToArray();
    }

    internal static bool IsDiagnosisSafe(WebToolDefinition definition)
    {
        // ReadOnlyHint must be exactly true; a null hint excludes the tool.
        return DiagnosisWebTools.Contains(definition.Name) && definition.ReadOnlyHint == true;
    }

    /// <summary>
    /// The result never exceeds maxChars. With a limit of 100 and a 150-char result, 85 chars plus
    /// the 15-char suffix are kept.
    /// </summary>
    internal static string TruncateResult(string result, int maxChars)
    {
        if (result.Length <= maxChars)
        {
            return result;
        }

        if (maxChars <= TruncationSuffix.Length)
        {
            // With a limit of 15 or less, only a prefix of the suffix is returned, and 0 gives "".
            // maxChars must not be negative, because Substring rejects a negative length.
            return TruncationSuffix.Substring(0, maxChars);
        }

        return result[..(maxChars - TruncationSuffix.Length)] + TruncationSuffix;
    }

    private static bool TryReadArguments(JsonElement arguments, out Dictionary<string, JsonElement> result)
    {
        // The map is assigned even on failure, so the out value is never null.
        result = new Dictionary<string, JsonElement>(StringComparer.Ordinal);
        if (arguments.ValueKind != JsonValueKind.Object)
        {
            return false;
        }

        foreach (JsonProperty property in arguments.EnumerateObject())
        {
            // Values are cloned so they outlive the caller's JsonDocument.
            result[property.Name] = property.Value.Clone();
        }

        return true;
    }

    private static string AdaptGatewayResult(CallToolResult result)
    {
        // Only text blocks are kept, and empty texts are dropped. With no text left, the
        // empty_result body is returned.
        IEnumerable<string> blocks = result.Content.OfType<TextContentBlock>().Select(block => block.Text);
        string joined = string.Join(GatewayBlockSeparator, blocks.Where(value => !string.IsNullOrEmpty(value)));
        return joined.Length > 0 ? joined : JsonSerializer.Serialize(new { error = EmptyGatewayResultError });
    }

    private static JsonElement ParseSchema(string json)
    {
        using JsonDocument document = JsonDocument.Parse(json);
        // Clone detaches the element from the document, which the using statement disposes.
        return document.RootElement.Clone();
    }
}

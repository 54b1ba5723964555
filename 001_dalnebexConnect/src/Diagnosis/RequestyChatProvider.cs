/*
 * Answers diagnosis requests through an OpenAI-compatible chat-completions client, using a prompt
 * built from the query, the retrieved document chunks and optional machine state, and hands the
 * reply to DiagnosisAnswerParser. AnswerAsync refuses to run without an API key. CallChatAsync
 * first tries a tool-calling loop and falls back to one plain completion when tools are off, the
 * model is not listed as tool-capable, no tools are available or the loop fails with a
 * chat-completion error. The client built in the constructor serves both paths.
 */
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using dalnebex.Connect.Agents;
using Microsoft.Extensions.Logging;

namespace dalnebex.Connect.Diagnosis;

/// <summary>
/// IDiagnosisChatProvider implementation that calls Requesty.ai's OpenAI-compatible
/// chat-completions endpoint.
/// </summary>
public sealed class RequestyChatProvider : IDiagnosisChatProvider
{
    // per-chunk char cap in prompt
    private const int MaxChunkCharsInPrompt = 4_000;
    private readonly DiagnosisOptions _options;
    private readonly IDiagnosisToolProvider? _toolProvider;
    private readonly ILogger? _logger;
    private readonly IChatCompletionClient _chatClient;
    private readonly AgentToolLoop _toolLoop;

    public RequestyChatProvider(
        HttpClient http,
        DiagnosisOptions options,
        IDiagnosisToolProvider? toolProvider = null,
        ILogger<RequestyChatProvider>? logger = null)
    {
        _options = options;
        _toolProvider = toolProvider;
        _logger = logger;
        // A null API key is passed on as an empty string, but Status then reports Disabled, so
        // AnswerAsync throws before any request is sent.
        _chatClient = new OpenAiChatCompletionClient(http, new ChatCompletionClientOptions(options.RequestyBaseUrl, options.RequestyApiKey ?? string.Empty, options.RequestTimeoutSeconds));
        _toolLoop = new AgentToolLoop(_chatClient, logger);
        var first = _options.RejectedToolChoiceFirstCall;
        if (first is not null) _logger?.LogWarning(caa.fqz.CbK(), first);
    }

    public string Name => caa.fqz.rS();

    public ChatProviderStatus Status => !string.IsNullOrWhiteSpace(_options.RequestyApiKey)
        ? ChatProviderStatus.Ready
        : ChatProviderStatus.Disabled;

    public string? StatusDetail => Status == ChatProviderStatus.Ready ? null : caa.fqz.Cbk();

    public async Task<DiagnoseResult> AnswerAsync(DiagnoseChatContext context, CancellationToken ct)
    {
        if (Status != ChatProviderStatus.Ready)
        {
            throw new DiagnosisProviderException(caa.fqz.amH(), caa.fqz.CBR());
        }

        var (answerJson, model, toolTrace) = await CallChatAsync(context.Request, context.QueryText, context.Chunks, ct).ConfigureAwait(false);
        return DiagnosisAnswerParser.Parse(answerJson, model, context.Chunks, toolTrace, _logger);
    }

    private string BuildMachineStateBlock(DiagnoseRequest request)
    {
        if (!_options.MachineContext || string.IsNullOrWhiteSpace(request.MachineContext)) return caa.fqz.Ex();
        var context = request.MachineContext.Trim();
        // The trimmed machine context is capped at 2,600 characters; a 3,000-character context
        // keeps only its first 2,600 before being wrapped.
        if (context.Length > 2_600) context = context[..2_600];
        return caa.fqz.CbL() + context + caa.fqz.Cbl();
    }

    private async Task<(string AnswerJson, string Model, IReadOnlyList<string>? ToolTrace)> CallChatAsync(
        DiagnoseRequest request,
        string queryText,
        IReadOnlyList<DocChunk> chunks,
        CancellationToken ct)
    {
        var docsBlock = new StringBuilder();
        for (int i = 0; i < chunks.Count; i++)
        {
            // Each chunk is labelled with its 1-based position, title and, when present, page
            // number, and its text is cut to MaxChunkCharsInPrompt, so a 5,000-character chunk
            // contributes only its first 4,000.
            var chunk = chunks[i];
            var page = chunk.Page is { } p ? caa.fqz.CRS() + p : caa.fqz.Ex();
            var text = chunk.Text.Length > MaxChunkCharsInPrompt ? chunk.Text[..MaxChunkCharsInPrompt] : chunk.Text;
            docsBlock.AppendLine($"{caa.fqz.CRs()}{i + 1}{caa.fqz.CRT()}{chunk.Title}{page}");
            docsBlock.AppendLine(text);
            docsBlock.AppendLine();
        }

        var userPrompt = $"{caa.fqz.CRt()}{queryText}{caa.fqz.CRU()}{docsBlock}{BuildMachineStateBlock(request)}";

        // The tool loop is tried only when tools are enabled, a tool provider was injected and the
        // configured model appears in ToolCapableModels, compared case-insensitively; a null
        // result drops through to the plain completion below.
        if (_options.Tools &&
            _toolProvider is not null &&
            _options.ToolCapableModels.Contains(_options.Model, StringComparer.OrdinalIgnoreCase))
        {
            var toolResult = await CallToolEnabledChatAsync(caa.fqz.CRu(), userPrompt, ct).ConfigureAwait(false);
            if (toolResult is not null) return toolResult.Value;
        }

        try
        {
            var response = await _chatClient.CompleteAsync(new ChatCompletionRequest(
                _options.Model,
                new[]
                {
                    new ChatCompletionMessage(caa.fqz.CkD(), caa.fqz.CRV()),
                    new ChatCompletionMessage(caa.fqz.BUr(), userPrompt)
                },
                null,
                null,
                true), ct).ConfigureAwait(false);

            // Blank content is treated as an upstream failure rather than handed to the parser.
            if (string.IsNullOrWhiteSpace(response.Message.Content))
                throw new DiagnosisUpstreamException(caa.fqz.CLE());
            return (response.Message.Content, response.Model, null);
        }
        catch (ChatCompletionException ex)
        {
            // ChatCompletionException is rewrapped so callers see DiagnosisUpstreamException with
            // the original as inner exception; this plain path returns no tool trace.
            throw new DiagnosisUpstreamException(ex.Message, ex);
        }
    }

    private async Task<(string AnswerJson, string Model, IReadOnlyList<string> ToolTrace)?> CallToolEnabledChatAsync(string systemPrompt, string userPrompt, CancellationToken ct)
    {
        ToolSpec[] tools;
        try
        {
            // A failure listing tools is logged and returns null, as does an empty tool list, so
            // the caller falls back to the plain completion.
            tools = _toolProvider!.ListReadOnlyTools();
        }
        catch (Exception ex)
        {
            _logger?.LogWarning(ex, caa.fqz.CRv());
            return null;
        }
        if (tools.Length == 0) return null;

        try
        {
            var result = await _toolLoop.RunAsync(new AgentToolLoopRequest(_options.Model, systemPrompt, userPrompt, tools, _options.ToolMaxIterations, _options.ToolResultMaxChars, _options.ToolChoiceFirstCall, caa.fqz.CRW(), JsonResponse: true), _toolProvider, ct).ConfigureAwait(false);
            return (result.Content, result.Model, result.ToolTrace);
        }
        catch (ChatCompletionException)
        {
            // Only ChatCompletionException from the loop triggers the fallback; any other
            // exception propagates to the caller of AnswerAsync.
            return null;
        }
    }
}

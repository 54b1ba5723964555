using Microsoft.Extensions.Configuration;
using dalnebex.Connect.Core;

namespace dalnebex.Connect.Diagnosis;

/// <summary>
/// Resolved diagnose-* configuration (CHAT_* keys).
/// </summary>
public sealed partial class DiagnosisOptions
{
    /// <summary>
    /// Added once to the whole pipeline bound, not once per round.
    /// </summary>
    private const int PipelineMarginSeconds = 15;
    /// <summary>
    /// Example: a 30 s request timeout with tools on and 6 iterations gives 30 × 7 + 15 = 225 s.
    /// The largest settings, 300 × 9 + 15 = 2715 s, are cut to 600.
    /// </summary>
    private const int MaxAdvertisedTimeoutSeconds = 600;

    // ── Effective-timeout cluster (computed) ───────────────────────────────────
    //
    // One effective, client-advertised timeout: the advertised `timeout` MUST equal the
    // limit the provider will actually be allowed to consume — otherwise the client gives up
    // first and the caller sees a generic "request timed out" with no usable diagnostic.
    //
    // Sequential pipeline bound: every tool round plus one final answer round, each with its own
    // request timeout, plus a small margin for temp-file write, argument parse, JSONL logging and
    // process tear-down, capped at MaxAdvertisedTimeoutSeconds.
    internal int CloudChatTimeoutSeconds => Math.Min(
        MaxAdvertisedTimeoutSeconds,
        (Tools ? RequestTimeoutSeconds * (ToolMaxIterations + 1) : RequestTimeoutSeconds) + PipelineMarginSeconds);

    /// <summary>
    /// The effective timeout the MCP `diagnose` tool advertises, driven by the configured chat
    /// provider so it is one consistent value. ClaudeCli timeout OR Cloud
    /// per-request timeout × (tool rounds + 1) + margin, whichever applies.
    /// </summary>
    /// <remarks>
    /// When `ChatProvider=Both` an individual call may run on either pipeline, so this must
    /// never silently advertise the shorter bound: it returns `max(Cloud bound, ClaudeCli timeout)`.
    /// </remarks>
    public int ChatTimeoutSeconds => ChatProvider switch
    {
        ChatProviders.ClaudeCli => ClaudeCliTimeoutSeconds,
        ChatProviders.Both => Math.Max(CloudChatTimeoutSeconds, ClaudeCliTimeoutSeconds),
        _ => CloudChatTimeoutSeconds,
    };

    public bool Enabled { get; }
    public string CommentStore { get; }
    public string Project { get; }
    public string DocsPath { get; }
    public string DataDir { get; }
    public string RuntimeDir { get; }

    /// <summary>
    /// The runtime directory the doc *index* lives in: the runtime origin for the
    /// single-corpus shape, the per-project runtime for the multi-corpus shape (the index and
    /// its state file are per-project), or — when startup validation activated an accepted
    /// bundle generation (<c>DataDir\releases\&lt;gen&gt;</c>) — that generation's <c>runtime</c>
    /// directory, so the search/freshness/read services serve the active bundle rather than the
    /// DataDir-origin runtime. Comment storage keeps using <see cref="RuntimeDir"/>.
    /// </summary>
    public string IndexRuntimeDir { get; }
    public string CommentsDir { get; }
    public string RequestyBaseUrl { get; }
    public string? RequestyApiKey { get; }
    public string Model { get; }
    public string EmbeddingModel { get; }
    public int TopK { get; }

    /// <summary>Rerank provider: <c>embedding</c> (default) or <c>off</c> (config kill-switch — byte-identical behaviour without rerank).</summary>
    public string RerankProvider { get; }

    /// <summary>Oversampled candidate count from dense and lexical retrieval each, before fusion/rerank (<c>CHAT_RETRIEVAL_TOP_K</c>).</summary>
    public int RetrievalTopK { get; }

    /// <summary>Chunks surfaced to the chat model after rerank (<c>CHAT_RERANK_TOP_K</c>); clamped to <see cref="RetrievalTopK"/>.</summary>
    public int RerankTopK { get; }

    /// <summary>Absolute path to the local cross-encoder reranker model (<c>CHAT_RERANK_MODEL_PATH</c>).</summary>
    public string RerankModelPath { get; }

    public int MaxChunksPerDoc { get; }
    public bool MachineContext { get; }
    public bool GlobalContext { get; }
    public double DocHintBoost { get; }
    public bool Tools { get; }
    public int ToolMaxIterations { get; }
    public int ToolResultMaxChars { get; }
    public IReadOnlyList<string> ToolCapableModels { get; }

    /// <summary>Validated <c>tool_choice</c> for the FIRST tool-round call only. Always one of <c>"auto"</c>, <c>"required"</c>, or a valid provider function name — every later round, and the final answer round, stay "auto" so terminal rounds can still emit the strict-JSON envelope.</summary>
    public string ToolChoiceFirstCall { get; }

    /// <summary>Raw, unusable <c>CHAT_TOOL_CHOICE_FIRST_CALL</c> value when configuration validation fell back to <see cref="ToolChoiceFirstCall"/>'s default; <c>null</c> when unset or valid. A write/log diagnostic — never a request input.</summary>
    internal string? RejectedToolChoiceFirstCall { get; }
    public int RequestTimeoutSeconds { get; }
    public string ChatProvider { get; }
    public bool AllowProviderOverride { get; }
    public string ClaudeCliCorpusPath { get; }
    public bool ClaudeCliReleasedCorpus { get; }
    public bool ClaudeCliAcknowledgeDataLeavesMachine { get; }
    public string? ClaudeCliPath { get; }
    public string? ClaudeCliApiKey { get; }
    public string? ClaudeCliModel { get; }
    public int ClaudeCliTimeoutSeconds { get; }
    public int ClaudeCliMaxConcurrent { get; }
    public int ClaudeCliMaxTurns { get; }
    public bool ClaudeCliComparisonLog { get; }
    public string ClaudeCliMirrorDir { get; }
    public string InfluxUrl { get; }
    public string InfluxOrg { get; }
    public string InfluxBucket { get; }
    public string InfluxToken { get; }
    public string InfluxMeasurement { get; }

    public DiagnosisOptions(IConfiguration configuration, RagBundleStartupState? startupState = null)
    {
        // DIAGNOSE_ENABLED stays GLOBAL (one on/off for diagnose): a startup fault activates no
        // bundle generation, so it can only switch diagnose off globally — never per-corpus.
        Enabled = string.Equals(configuration["DIAGNOSE_ENABLED"], "Y", StringComparison.OrdinalIgnoreCase)
            && !(startupState?.IsFaulted == true && startupState.ActiveGenerationRoot is null);
        // Gated-only-at-the-write-site: anything other than the literal "db" — unset,
        // empty, typos, "JSONL", "sqlite" — selects the JSON-files default, preserving the
        // historical lenient posture (DIAGNOSE_ENABLED parsing is lenient too). The literal
        // "db" means the per-project (or unprojected) comments.db path.
        CommentStore = (configuration["COMMENT_STORE"] ?? "json").Trim().ToLowerInvariant();

        // A whitespace-only COMMENT_DIR counts as unset, so the machine-wide common application
        // data folder is used.
        string? dataDirOverride = configuration["COMMENT_DIR"];
        DataDir = !string.IsNullOrWhiteSpace(dataDirOverride)
            ? dataDirOverride
            : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                "dalnebex", "toolmanual", "diagnose-data");
        // RuntimeDir always sits at the DataDir origin, whatever the project or bundle generation.
        RuntimeDir = Path.Combine(DataDir, "runtime");

        string? projectRaw = configuration["CHAT_PROJECT"];
        // Only a null or empty CHAT_PROJECT selects the single-corpus shape. A whitespace value
        // still goes through ValidateProjectName.
        Project = string.IsNullOrEmpty(projectRaw) ? null : ProjectPaths.ValidateProjectName(projectRaw);

        // Checked before any directory is derived, so a conflicting configuration fails
        // construction instead of the override being silently ignored.
        string? docsOverride = configuration["CHAT_TM_DOCS_PATH"];
        if (Project is not null && !string.IsNullOrWhiteSpace(docsOverride))
            throw new InvalidOperationException(
                "CHAT_TM_DOCS_PATH must be empty in the per-project shape (the project's indexed docs are fixed).");

        // Per-project shape: comment data lives in the project's subdirectory.
        string commentsDir;
        if (Project is not null)
        {
            string commentRoot = Path.Combine(DataDir, "projects");
            commentsDir = ProjectPaths.ResolveProjectDataDir(commentRoot, Project);
            CommentsDir = commentsDir;
        }
        else
        {
            commentsDir = DataDir;
            CommentsDir = DataDir;
        }

        // A validated startup generation supersedes the legacy layout for doc origin and index:
        // the active immutable bundle is the index's source of truth. Comment storage
        // (`CommentsDir` above, `RuntimeDir` here) is untouched — it is mutable by design and
        // lives at the DataDir origin, not in any bundle generation.
        string? startupGenerationRoot = startupState?.ActiveGenerationRoot;
        if (!string.IsNullOrEmpty(startupGenerationRoot))
        {
            DocsPath = Path.Combine(startupGenerationRoot, "docs");
            IndexRuntimeDir = Path.Combine(startupGenerationRoot, "runtime");
        }
        else
        {
            // Without a generation, per-project docs and index sit under the project data dir.
            // Single-corpus uses a non-blank CHAT_TM_DOCS_PATH, else DataDir\docs, and shares
            // RuntimeDir for the index.
            DocsPath = Project is not null
                ? Path.Combine(commentsDir, "docs")
                : (!string.IsNullOrWhiteSpace(docsOverride) ? docsOverride : Path.Combine(DataDir, "docs"));
            IndexRuntimeDir = Project is not null
                ? Path.Combine(commentsDir, "runtime")
                : RuntimeDir;
        }

        // Trailing slashes are stripped, so ".../v1/" and ".../v1" give the same value.
        RequestyBaseUrl = (configuration["CHAT_BASE_URL"] ?? "https://router.requesty.ai/v1").TrimEnd('/');
        RequestyApiKey = configuration["CHAT_API_KEY"];
        Model = configuration["CHAT_MODEL"] ?? "nebius/moonshotai/Kimi-K2.6";
        EmbeddingModel = configuration["CHAT_EMBED_MODEL"] ?? "openrouter/qwen/qwen3-embedding-8b";
        // Out-of-range values fall back to the default instead of being clamped: CHAT_TOP_K=40
        // gives 8, not 30.
        TopK = int.TryParse(configuration["CHAT_TOP_K"], out var top) && top is > 0 and <= 30 ? top : 8;
        RerankProvider = (configuration["CHAT_RERANK_PROVIDER"] ?? ChunkReranker.ProviderEmbedding).Trim().ToLowerInvariant();
        RetrievalTopK = int.TryParse(configuration["CHAT_RETRIEVAL_TOP_K"], out var rTop) && rTop is > 0 and <= 50 ? rTop : 30;
        // Must follow RetrievalTopK so the cap sees the resolved value. CHAT_RETRIEVAL_TOP_K=4
        // with CHAT_RERANK_TOP_K=10 gives 4, and both unset give 6.
        RerankTopK = int.TryParse(configuration["CHAT_RERANK_TOP_K"], out var rrTop) && rrTop is > 0 and <= 20
            ? Math.Min(rrTop, RetrievalTopK)
            : Math.Min(6, RetrievalTopK);
        string? rrModelPath = configuration["CHAT_RERANK_MODEL_PATH"];
        // The default sits under RuntimeDir, not IndexRuntimeDir, so one model folder serves every
        // project and bundle generation.
        RerankModelPath = !string.IsNullOrEmpty(rrModelPath)
            ? rrModelPath
            : Path.Combine(RuntimeDir, "models", ChunkReranker.DefaultModelFolderName);
        // Zero is in range here, unlike the other counts. A value of 21 falls back to 3.
        MaxChunksPerDoc = int.TryParse(configuration["CHAT_MAX_CHUNKS_PER_DOC"], out var mcpd) && mcpd is >= 0 and <= 20
            ? mcpd
            : 3;
        // On by default: anything but "N", including unset, enables it. GlobalContext and Tools
        // below are off unless set to "Y".
        MachineContext = !string.Equals(configuration["CHAT_INCLUDE_MACHINE_CONTEXT"], "N", StringComparison.OrdinalIgnoreCase);
        GlobalContext = string.Equals(configuration["CHAT_GLOBAL_CONTEXT"], "Y", StringComparison.OrdinalIgnoreCase);
        // Invariant culture reads "0.2" the same on every locale. "0,2" fails to parse and gives
        // 0.15, as does 0.6.
        DocHintBoost = double.TryParse(configuration["CHAT_DOC_HINT_BOOST"],
            System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var boost)
            && boost is >= 0 and <= 0.5
            ? boost
            : 0.15;
        Tools = string.Equals(configuration["CHAT_TOOLS"], "Y", StringComparison.OrdinalIgnoreCase);
        // This one clamps instead of falling back: 20 becomes 8 and 0 becomes 1. Only unparsable
        // text gives 6.
        ToolMaxIterations = Math.Clamp(
            int.TryParse(configuration["CHAT_TOOL_MAX_ITERATIONS"], out var ti) ? ti : 6, 1, 8);
        ToolResultMaxChars = int.TryParse(configuration["CHAT_TOOL_RESULT_MAX_CHARS"], out var trc) && trc > 0
            ? trc
            : 6000;
        string[] toolModels = configuration.GetSection("CHAT_TOOL_MODELS").Get<string[]>()
                              ?? Array.Empty<string>();
        // The plain value is split only when binding produced no entries. For example, "a; b,a"
        // ends up as a and b after trimming and case-insensitive de-duplication.
        if (toolModels.Length == 0)
        {
            string? single = configuration["CHAT_TOOL_MODELS"];
            if (single is { Length: > 0 })
                toolModels = single.Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries);
        }
        ToolCapableModels = toolModels
            .Select(model => model.Trim())
            .Where(model => model.Length > 0)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();

        // Validate CHAT_TOOL_CHOICE_FIRST_CALL once at load, never per request.
        // Trimmed; an unset or empty value falls back to "auto" silently (the documented default).
        // "auto" and "required" are the two non-specific OpenAI-wire tool-choice modes, both
        // accepted (case-insensitive). "none", which is a real OpenAI-wire mode, is rejected:
        // it would disable tool-calling entirely on the first call AND every later round,
        // silently removing retrieval rather than forcing it, which contradicts this knob's whole
        // purpose. A value that cannot be a provider function name at all is likewise
        // rejected; any other valid function name is accepted verbatim. Everything rejected falls
        // back to "auto" for safety — retrieval stays possible, merely not forced.
        string? rawToolChoice = configuration["CHAT_TOOL_CHOICE_FIRST_CALL"]?.Trim();
        string? rejectedToolChoiceFirstCall = null;
        if (string.IsNullOrEmpty(rawToolChoice)
            || string.Equals(rawToolChoice, ToolChoiceValues.Auto, StringComparison.OrdinalIgnoreCase))
        {
            ToolChoiceFirstCall = ToolChoiceValues.Auto;
        }
        else if (string.Equals(rawToolChoice, ToolChoiceValues.Required, StringComparison.OrdinalIgnoreCase))
        {
            ToolChoiceFirstCall = ToolChoiceValues.Required;
        }
        else if (string.Equals(rawToolChoice, ToolChoiceValues.None, StringComparison.OrdinalIgnoreCase)
                 || !IsValidToolFunctionName(rawToolChoice))
        {
            ToolChoiceFirstCall = ToolChoiceValues.Auto;
            rejectedToolChoiceFirstCall = rawToolChoice;
        }
        else
        {
            // A valid function name keeps its configured case, whereas "AUTO" or "Required" are
            // normalized to the constants.
            ToolChoiceFirstCall = rawToolChoice;
        }
        RejectedToolChoiceFirstCall = rejectedToolChoiceFirstCall;
        // Outside 1–300 this gives 30. It is a per-request limit, multiplied by the tool rounds in
        // CloudChatTimeoutSeconds.
        RequestTimeoutSeconds = int.TryParse(configuration["CHAT_TIMEOUT_SECONDS"], out var to)
                                && to is > 0 and <= 300
            ? to
            : 30;

        // Provider switch — validated once, here: anything that is not a known provider is the
        // default Cloud, never a carried-through arbitrary string.
        string rawProvider = (configuration["CHAT_PROVIDER"] ?? ChatProviders.Cloud).Trim().ToLowerInvariant();
        // Compared after trimming and lower-casing, so ChatProvider only ever holds one of the
        // three constants.
        bool providerKnown = rawProvider is ChatProviders.Cloud
                                            or ChatProviders.ClaudeCli
                                            or ChatProviders.Both;
        ChatProvider = providerKnown ? rawProvider : ChatProviders.Cloud;
        AllowProviderOverride = string.Equals(configuration["ALLOW_PROVIDER_OVERRIDE"], "Y", StringComparison.OrdinalIgnoreCase);
        ClaudeCliCorpusPath = configuration["CLAUDE_CLI_CORPUS_PATH"]?.Trim() ?? "";
        ClaudeCliReleasedCorpus = string.Equals(configuration["CLAUDE_CLI_RELEASED_CORPUS"], "Y", StringComparison.OrdinalIgnoreCase);
        ClaudeCliAcknowledgeDataLeavesMachine = string.Equals(configuration["CLAUDE_CLI_ACKNOWLEDGE_DATA_LEAVES_MACHINE"], "Y", StringComparison.OrdinalIgnoreCase);
        // Blank values become null rather than empty, so presence is a null check.
        ClaudeCliPath = string.IsNullOrWhiteSpace(configuration["CLAUDE_CLI_PATH"]) ? null : configuration["CLAUDE_CLI_PATH"]!.Trim();
        ClaudeCliApiKey = string.IsNullOrWhiteSpace(configuration["CLAUDE_CLI_API_KEY"]) ? null : configuration["CLAUDE_CLI_API_KEY"]!.Trim();
        ClaudeCliModel = string.IsNullOrWhiteSpace(configuration["CLAUDE_CLI_MODEL"]) ? null : configuration["CLAUDE_CLI_MODEL"]!.Trim();
        // Capped to MaxAdvertisedTimeoutSeconds, the same ceiling the advertised timeout uses.
        ClaudeCliTimeoutSeconds = Math.Clamp(
            int.TryParse(configuration["CLAUDE_CLI_TIMEOUT_SECONDS"], out var cst) ? cst : 120, 30, MaxAdvertisedTimeoutSeconds);
        // Out-of-range values clamp: a concurrency of 10 gives 4 and 0 gives 1. Below, a max-turns
        // value of 1 gives 2.
        ClaudeCliMaxConcurrent = Math.Clamp(
            int.TryParse(configuration["CLAUDE_CLI_MAX_CONCURRENT"], out var cmc) ? cmc : 1, 1, 4);
        ClaudeCliMaxTurns = Math.Clamp(
            int.TryParse(configuration["CLAUDE_CLI_MAX_TURNS"], out var cmt) ? cmt : 12, 2, 40);
        ClaudeCliComparisonLog = string.Equals(configuration["CLAUDE_CLI_COMPARISON_LOG"], "Y", StringComparison.OrdinalIgnoreCase);
        // Built from IndexRuntimeDir, so the mirror follows the active project or bundle
        // generation. The comparison log stays under RuntimeDir.
        ClaudeCliMirrorDir = Path.Combine(IndexRuntimeDir, "claudecli-mirror");

        InfluxUrl = (configuration["CHAT_INFLUX_URL"] ?? "http://127.0.0.1:8086").TrimEnd('/');
        InfluxOrg = configuration["CHAT_INFLUX_ORG"] ?? "dalnebex";
        InfluxBucket = configuration["CHAT_INFLUX_BUCKET"] ?? "diagnose";
        InfluxToken = configuration["CHAT_INFLUX_TOKEN"] ?? "";
        InfluxMeasurement = configuration["CHAT_INFLUX_MEASUREMENT"] ?? "diagnose_events";
    }

    /// <summary>Identifier shape a provider's function/tool name must take (`^[A-Za-z0-9_-]{1,64}$`, no regex dependency needed).</summary>
    private static bool IsValidToolFunctionName(string value)
        => value.Length <= 64 && value.All(character => char.IsAsciiLetterOrDigit(character) || character is '_' or '-');
}

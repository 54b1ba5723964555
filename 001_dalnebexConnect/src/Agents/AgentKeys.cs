namespace dalnebex.Connect.Agents;

/// <summary>
/// Configuration keys of the agents section, the folders below the project data folder and the
/// fragments of the validation messages that <see cref="AgentOptions"/> reports.
/// </summary>
public static class AgentKeys
{
    public const string Enabled = "AGENTS:ENABLED";
    public const string EnabledValue = "true";
    public const string ApiKey = "AGENTS:API_KEY";
    public const string Endpoint = "AGENTS:ENDPOINT";
    public const string Model = "AGENTS:MODEL";
    public const string Backends = "AGENTS:BACKENDS";
    public const string Default = "AGENTS:DEFAULT_BACKEND";
    public const string Classes = "AGENTS:CLASSES";
    public const string DeliveredApiKeys = "AGENTS:DELIVERED_API_KEYS";
    public const string QueueCapacity = "AGENTS:QUEUE_CAPACITY";
    public const string MaxRunsPerMinute = "AGENTS:MAX_RUNS_PER_MINUTE";
    public const string RunDeadlineSeconds = "AGENTS:RUN_DEADLINE_SECONDS";
    public const string FinalizationReserveTokens = "AGENTS:FINALIZATION_RESERVE_TOKENS";
    public const string MaxTokensPerCall = "AGENTS:MAX_TOKENS_PER_CALL";
    public const string ToolResultMaxChars = "AGENTS:TOOL_RESULT_MAX_CHARS";

    // Keys inside one AGENTS:BACKENDS:<id> section.
    public const string Transport = "TRANSPORT";
    public const string ModelProvider = "MODEL_PROVIDER";
    public const string Kind = "KIND";
    public const string BackendEndpoint = "ENDPOINT";
    public const string BackendModel = "MODEL";
    public const string ApiKeyEnvVar = "API_KEY_ENV";
    public const string Region = "REGION";
    public const string ToolCalling = "TOOL_CALLING";
    public const string Params = "PARAMS";
    public const string RequestTimeoutSeconds = "REQUEST_TIMEOUT_SECONDS";
    public const string BackendMaxTokensPerCall = "MAX_TOKENS_PER_CALL";
    public const string MaxConcurrent = "MAX_CONCURRENT";

    // Paths and fragments of the validation messages.
    public const string DeliveredApiKeysPath = DeliveredApiKeys;
    /// <summary>
    /// The paths in messages are the configuration keys themselves.
    /// </summary>
    public const string DefaultPath = Default;
    public const string ClassesPath = Classes;
    /// <summary>
    /// Contains the literal "&lt;id&gt;": "AGENTS:BACKENDS:&lt;id&gt;:PARAMS".
    /// </summary>
    public const string ParamsPath = Backends + ":<id>:" + Params;
    public const string DetailSeparator = ": ";
    public const string RequiredSuffix = " is required";
    public const string ParamsMustBeScalarSuffix = " must be a scalar value";
    public const string EmptyDeliveredApiKeyPrefix = "delivered API key is empty for backend ";
    public const string InvalidBackendPrefix = "invalid backend ";
    public const string UnknownBackendSuffix = " names an unknown backend: ";
    public const string UnknownClassSuffix = " names an unknown agent class: ";
    public const string UnknownClassBackendPrefix = "unknown backend for agent class ";
    public const string UnsupportedTransportPrefix = "unsupported transport of backend ";
    public const string UnsupportedModelProviderPrefix = "unsupported model provider of backend ";
    public const string UnsupportedKindPrefix = "unsupported kind of backend ";
    public const string CloudRequiresTlsPrefix = "cloud backend needs an https endpoint: ";
    public const string Isa88ClosedPrefix = "isa88 backend must be native, deterministic and single-run: ";
    public const string MissingPrivacyDeclarationPrefix = "backend does not declare its model and region: ";
    public const string ReservedParamPrefix = "reserved request field in the params of backend ";

    // Folders below <DataDir>: projects/<project>/agent/runs.
    public const string ProjectsDir = "projects";
    public const string AgentDir = "agent";
    public const string RunsDir = "runs";
}

/// <summary>Identifiers of the builtin backends and the kinds/transports the validation checks.</summary>
public static class AgentBackendIds
{
    /// <summary>
    /// Taken from the client's default, so both share one value.
    /// </summary>
    public const string DefaultCloudEndpoint = ChatCompletionClientOptions.DefaultEndpoint;
    public const string DefaultCloudModel = "gpt-5.4";
    /// <summary>The id of the legacy single-endpoint backend (<see cref="BuiltinBackendCatalog.CreateLegacy"/>).</summary>
    public const string CloudNative = "default";
    /// <summary>The backend used when none is configured; a key of the builtin catalog.</summary>
    public const string LocalQwen = BuiltinBackendCatalog.DefaultBackendId;
    public const string CloudKind = "user-openai-compatible";
    public const string Isa88 = "isa88";
    public const string Native = "native";
    public const string Deterministic = "deterministic";
}

/// <summary>Where the privacy declaration (model, region) of a configured backend comes from.</summary>
public static class AgentPrivacyBasis
{
    public const string BackendDeclared = "configured";
    public const string OverrideDeclared = "configured-override";
}

public static class AgentStrings
{
    public const string ProjectRequiredWhenEnabled = "Agents are enabled but no project is selected.";
    public const string ProjectPathEscapesBoundary = "The agent folder leaves the project data folder.";
}

/// <summary>Readiness of a backend as reported by the registry (values of <see cref="AgentBackendReadiness"/>).</summary>
public static class AgentReadiness
{
    /// <summary>
    /// These equal the AgentBackendReadiness strings, so values of either class compare equal.
    /// ClaudeCliVersionInvalid has its own value, which AgentBackendReadiness does not list.
    /// </summary>
    public const string Ready = AgentBackendReadiness.Ready;
    public const string BackendInvalid = AgentBackendReadiness.InvalidConfiguration;
    public const string ApiKeyMissing = AgentBackendReadiness.MissingApiKey;
    public const string ClaudeCliAbsent = AgentBackendReadiness.MissingBinary;
    public const string ClaudeCliVersionInvalid = "claude_cli_version_invalid";
    public const string ClaudeCliNotAuthenticated = AgentBackendReadiness.Unauthenticated;
}

/// <summary>Status texts of <see cref="ClaudeCliBackendAvailability"/>; they are readiness values.</summary>
public static class Messages
{
    /// <summary>
    /// Availability statuses are readiness strings, so callers can compare them with
    /// AgentBackendReadiness directly.
    /// </summary>
    public const string Ready = AgentReadiness.Ready;
    public const string HostOnlyUnsupported = AgentBackendReadiness.UnsupportedPlatform;
    public const string NoAllowedWindows11ExecutableFound = AgentReadiness.ClaudeCliAbsent;
    public const string DoctorFailed = AgentReadiness.ClaudeCliNotAuthenticated;
}

/// <summary>
/// Failure codes are a separate vocabulary from readiness: claude_cli_absent, not missing_binary.
/// </summary>
public static class AgentFailureCodes
{
    public const string AuthoringBackendNotConfigured = "authoring_backend_not_configured";
    public const string BackendClassInvalid = "backend_class_invalid";
    public const string BackendNotFound = "backend_not_found";
    public const string CloudApiKeyMissing = "cloud_api_key_missing";
    public const string ClaudeCliAbsent = "claude_cli_absent";
    public const string ClaudeCliVersionInvalid = "claude_cli_version_invalid";
    public const string ClaudeCliNotAuthenticated = "claude_cli_not_authenticated";
    public const string ClaudeCliUnavailable = "claude_cli_unavailable";
}

/// <summary>
/// Aliases of AgentBackendVerificationStates; the persisted Status field is compared against these.
/// </summary>
public static class AgentBackendVerificationStatuses
{
    public const string Unverified = AgentBackendVerificationStates.Unverified;
    public const string Verified = AgentBackendVerificationStates.Verified;
    public const string Failed = AgentBackendVerificationStates.Failed;
}

public static class ProtocolCodes
{
    public const string ToolCallingUnsupported = "backend_tool_calling_unsupported";
}

public static class CredentialKinds
{
    /// <summary>
    /// Used both as a backend kind and as the credential marker of a keyless backend.
    /// </summary>
    public const string None = "none";
}

public static class AgentPermissionTiers
{
    public const string ReadOnly = "read-only";
    public const string ReadOnlyWrite = "read-only+write";
}

public static class AgentTriggerTypes
{
    /// <summary>
    /// The only trigger type exempt from the scheduler flag in consent.
    /// </summary>
    public const string Manual = "manual";
}

public static class AgentOutputFormats
{
    public const string Markdown = "markdown";
    public const string Json = "json";
    public const string DecisionEnvelopeV1 = "decision_envelope_v1";
}

public static class AgentConfigService
{
    /// <summary>
    /// The consent document's file name, and the backup name kept for the v1 document.
    /// </summary>
    public const string ConsentFileName = "egress-consent.json";
    public const string ConsentV1BackupFileName = "egress-consent.v1.bak.json";
}

/// <summary>A run or verification was refused before it reached the backend.</summary>
public sealed class AgentAdmissionException : Exception
{
    /// <summary>
    /// The exception message is the code itself.
    /// </summary>
    public AgentAdmissionException(string code, string? attemptedBackendId = null, AgentBackendSnapshot? backend = null)
        : base(code)
    {
        Code = code;
        AttemptedBackendId = attemptedBackendId;
        Backend = backend;
    }

    public string Code { get; }
    public string? AttemptedBackendId { get; }
    public AgentBackendSnapshot? Backend { get; }
}

public sealed record AgentBackendStatusItem(
    string Id,
    string Transport,
    string ModelProvider,
    string Model,
    string? Region,
    bool ToolCalling,
    string Readiness,
    string ConfigSource,
    AgentBackendVerificationStatus Verification);

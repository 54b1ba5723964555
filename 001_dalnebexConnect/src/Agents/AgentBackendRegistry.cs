/*
 * Maps agent classes and backend ids to configured definitions, resolves each backend's API key,
 * reports readiness and caches one chat client per backend id. The methods chain as resolve
 * (ResolveForClass or ResolveById), then check (GetReadiness or EnsureReadinessAsync), then map a
 * non-ready status to a failure code with ReadinessError, then call GetClient. The client cache is
 * shared across threads for the registry's lifetime.
 */
using System.Collections.Concurrent;
using Microsoft.Extensions.Logging;

namespace dalnebex.Connect.Agents;

public sealed class AgentBackendRegistry
{
    private readonly AgentOptions _options;
    private readonly IAgentBackendClientFactory _clientFactory;
    private readonly ClaudeCliBackendAvailability _claudeCliAvailability;
    private readonly ILogger<AgentBackendRegistry> _logger;
    /// <summary>
    /// Keyed by backend id with ordinal comparison; nothing here ever removes an entry.
    /// </summary>
    private readonly ConcurrentDictionary<string, IChatCompletionClient> _clients = new(StringComparer.Ordinal);

    /// <summary>
    /// Convenience constructor that supplies a fresh ClaudeCliBackendAvailability.
    /// </summary>
    public AgentBackendRegistry(
        AgentOptions options,
        IAgentBackendClientFactory clientFactory,
        ILogger<AgentBackendRegistry> logger)
        : this(options, clientFactory, logger, new ClaudeCliBackendAvailability())
    {
    }

    public AgentBackendRegistry(
        AgentOptions options,
        IAgentBackendClientFactory clientFactory,
        ILogger<AgentBackendRegistry> logger,
        ClaudeCliBackendAvailability claudeCliAvailability)
    {
        _options = options;
        _clientFactory = clientFactory;
        _claudeCliAvailability = claudeCliAvailability;
        _logger = logger;
        // Validation errors are logged once, at construction, and only when agents are enabled.
        if (_options.Enabled)
        {
            foreach (var error in _options.BackendValidationErrors)
                _logger.LogWarning("Invalid agent backend configuration: {Error}", error);
        }
    }

    /// <summary>
    /// Degraded means agents are enabled and at least one backend failed validation.
    /// </summary>
    public bool IsDegraded => _options.Enabled && _options.BackendValidationErrors.Count > 0;
    /// <summary>
    /// Sorted by id with ordinal comparison into a new array on every access.
    /// </summary>
    public IReadOnlyList<AgentBackendDefinition> Definitions =>
        _options.Backends.Values.OrderBy(item => item.Id, StringComparer.Ordinal).ToArray();

    public ResolvedAgentBackend ResolveForClass(string agentClass)
    {
        // A null or blank class falls back to report; otherwise the class is trimmed and
        // lowercased, so " Authoring " becomes "authoring".
        var normalizedClass = string.IsNullOrWhiteSpace(agentClass) ? AgentClasses.Report : agentClass.Trim().ToLowerInvariant();
        string backendId;
        // An explicit class mapping wins. Without one, authoring is rejected, report falls back to
        // the default backend, and any other class is invalid.
        if (_options.ClassBackends.TryGetValue(normalizedClass, out var configured))
            backendId = configured;
        else if (normalizedClass == AgentClasses.Authoring)
            throw new AgentAdmissionException(AgentFailureCodes.AuthoringBackendNotConfigured);
        else if (normalizedClass == AgentClasses.Report)
            backendId = _options.DefaultBackend;
        else
            throw new AgentAdmissionException(AgentFailureCodes.BackendClassInvalid);

        return ResolveById(backendId);
    }

    public ResolvedAgentBackend ResolveById(string backendId)
    {
        // An unknown id fails admission and carries the id in the exception.
        if (!_options.Backends.TryGetValue(backendId, out var definition))
            throw new AgentAdmissionException(AgentFailureCodes.BackendNotFound, backendId);

        var (apiKey, source) = ResolveApiKey(definition);
        var snapshot = new AgentBackendSnapshot(
            definition.Id,
            definition.Transport,
            definition.ModelProvider,
            definition.Model,
            definition.Region);
        return new ResolvedAgentBackend(definition, snapshot, apiKey, source);
    }

    public string GetReadiness(ResolvedAgentBackend backend)
    {
        // Marks the backend invalid when any validation error's text contains its id anywhere,
        // using ordinal matching.
        if (_options.BackendValidationErrors.Any(error => error.Contains(backend.Definition.Id, StringComparison.Ordinal)))
            return AgentReadiness.BackendInvalid;
        // CLI backends report the availability's current status without probing.
        if (backend.Definition.Kind == "claude-cli")
            return _claudeCliAvailability.Status;
        // HTTP backends are ready only when a non-blank key was resolved.
        return string.IsNullOrWhiteSpace(backend.ApiKey) ? AgentReadiness.ApiKeyMissing : AgentReadiness.Ready;
    }

    public Task<string> EnsureReadinessAsync(ResolvedAgentBackend backend, CancellationToken ct = default)
    {
        // Only CLI backends are probed; the others return the synchronous readiness as a completed
        // task.
        if (backend.Definition.Kind != "claude-cli")
            return Task.FromResult(GetReadiness(backend));
        return _claudeCliAvailability.ProbeAsync(backend.Definition, backend.ApiKey, ct);
    }

    /// <summary>
    /// Any status not listed, including BackendInvalid and Ready, maps to ClaudeCliUnavailable.
    /// </summary>
    public static string ReadinessError(string readiness) => readiness switch
    {
        AgentReadiness.ApiKeyMissing => AgentFailureCodes.CloudApiKeyMissing,
        AgentReadiness.ClaudeCliAbsent => AgentFailureCodes.ClaudeCliAbsent,
        AgentReadiness.ClaudeCliVersionInvalid => AgentFailureCodes.ClaudeCliVersionInvalid,
        AgentReadiness.ClaudeCliNotAuthenticated => AgentFailureCodes.ClaudeCliNotAuthenticated,
        _ => AgentFailureCodes.ClaudeCliUnavailable
    };

    public IChatCompletionClient GetClient(ResolvedAgentBackend backend)
    {
        // A CLI backend may run without a key, but an HTTP backend with a blank key is rejected
        // before the cache is touched.
        if (backend.Definition.Kind != "claude-cli" && string.IsNullOrWhiteSpace(backend.ApiKey))
            throw new AgentAdmissionException(AgentFailureCodes.CloudApiKeyMissing, backend.Snapshot.BackendId, backend.Snapshot);
        // The first client created for an id is kept, so later key changes for that id do not
        // reach it. A null key is passed on as an empty string.
        return _clients.GetOrAdd(
            backend.Snapshot.BackendId,
            _ => _clientFactory.Create(backend.Definition, backend.ApiKey ?? string.Empty));
    }

    /// <summary>
    /// Precedence is instance key, then the definition's environment variable, then a delivered
    /// key, then "ambient" for CLI backends, else "missing". Only the environment value is trimmed.
    /// </summary>
    private (string? ApiKey, string Source) ResolveApiKey(AgentBackendDefinition definition)
    {
        if (!string.IsNullOrWhiteSpace(_options.InstanceApiKey))
            return (_options.InstanceApiKey, "legacy");

        var environmentKey = Environment.GetEnvironmentVariable(definition.ApiKeyEnvVar);
        if (!string.IsNullOrWhiteSpace(environmentKey))
            return (environmentKey.Trim(), "environment");

        if (_options.DeliveredApiKeys.TryGetValue(definition.Id, out var delivered))
            return (delivered, "delivered");

        if (definition.Kind == "claude-cli")
            return (null, "ambient");

        return (null, "missing");
    }
}

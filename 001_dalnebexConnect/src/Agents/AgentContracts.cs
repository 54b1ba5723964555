/*
 * Declares shared agent vocabulary: the readiness and verification state strings, the outcomes of
 * starting an agent run, and seams for building a chat client from a backend definition and for
 * invoking a tool by name with JSON arguments.
 */
using System.Text.Json;

namespace dalnebex.Connect.Agents;

/// <summary>
/// These values are lowercase snake_case strings rather than an enum, so callers must compare them
/// as exact text.
/// </summary>
public static class AgentBackendReadiness
{
    public const string Ready = "ready";
    public const string MissingApiKey = "missing_api_key";
    public const string MissingBinary = "missing_binary";
    public const string Unauthenticated = "unauthenticated";
    public const string UnsupportedPlatform = "unsupported_platform";
    public const string InvalidConfiguration = "invalid_configuration";
}

public static class AgentBackendVerificationStates
{
    public const string Unverified = "unverified";
    public const string Verified = "verified";
    public const string Failed = "failed";
}

public enum AgentRunStartStatus { Started, Existing, NotFound, Disabled, NotReady, ConsentDenied, Overlap, RateLimited, QueueFull, ConsentRequired }

public interface IAgentBackendClientFactory
{
    IChatCompletionClient Create(AgentBackendDefinition definition, string apiKey);
}

public interface IAgentToolInvoker
{
    Task<string> InvokeAsync(string name, JsonElement arguments, CancellationToken ct);
}

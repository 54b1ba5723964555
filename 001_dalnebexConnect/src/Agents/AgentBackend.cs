/*
 * Declares the immutable shape of a configured agent backend and its limits. It also exposes the
 * fixed sets of accepted transport, model provider and kind values; these records do not check
 * themselves against those sets.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Diagnostics.CodeAnalysis;
using System.Net.Http.Json;
using System.Text.Json;

namespace dalnebex.Connect.Agents;

/// <summary>
/// MaxConcurrent is 1 when the caller omits it.
/// </summary>
public sealed record AgentBackendLimits(int RequestTimeoutSeconds, int MaxTokensPerCall, int MaxConcurrent = 1);

public sealed record AgentBackendDefinition(
    string Id,
    string Transport,
    string ModelProvider,
    string Kind,
    string? Endpoint,
    string Model,
    string? ApiKeyEnvVar,
    string? Region,
    bool ToolCalling,
    IReadOnlyDictionary<string, JsonElement> RequiredParams,
    AgentBackendLimits Limits,
    string ConfigSource)
{
    /// <summary>
    /// Ordinal comparison makes membership case-sensitive, so "HTTP" or "Anthropic" would not
    /// match.
    /// </summary>
    public static readonly IReadOnlySet<string> AllowedTransports = new HashSet<string>([ "cli", "http" ], StringComparer.Ordinal);
    public static readonly IReadOnlySet<string> AllowedModelProviders = new HashSet<string>([ "anthropic", "google", "openai" ], StringComparer.Ordinal);
    public static readonly IReadOnlySet<string> AllowedKinds = new HashSet<string>([ "coding", "generic" ], StringComparer.Ordinal);
}

/*
 * Result of resolving a backend: its definition, snapshot, nullable key and key source.
 */
namespace dalnebex.Connect.Agents;

public sealed record ResolvedAgentBackend(
    AgentBackendDefinition Definition,
    AgentBackendSnapshot Snapshot,
    string? ApiKey,
    string ApiKeySource);

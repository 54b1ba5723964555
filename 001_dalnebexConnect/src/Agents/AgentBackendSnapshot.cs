/*
 * Identifying fields of a backend, copied from its definition by AgentBackendRegistry.
 */
namespace dalnebex.Connect.Agents;

public sealed record AgentBackendSnapshot(
    string BackendId,
    string Transport,
    string ModelProvider,
    string Model,
    string Region);

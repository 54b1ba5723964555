/*
 * Immutable audit record of one agent tool call, keyed by run and turn, holding its arguments and
 * a result hash.
 */
using System;
using System.Text.Json;

namespace dalnebex.Connect.Agents;

public sealed record AgentAuditEntry(
    DateTimeOffset Timestamp,
    string RunId,
    string Agent,
    int Turn,
    string Tool,
    JsonElement Arguments,
    string ResultHash,
    string? RagContextReference = null,
    AgentBackendSnapshot? Backend = null);

/*
 * Defines the lifecycle audit record written as one JSON line per event, and the closed set of
 * event names such records may carry.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Diagnostics.CodeAnalysis;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Channels;
using Microsoft.Extensions.Configuration;

namespace dalnebex.Connect.Agents;

/// <summary>
/// Status and Error default to null. Under the web serializer defaults used for writing, they still
/// appear in the JSON as null properties.
/// </summary>
public sealed record AgentRunAuditEvent(
    string Schema,
    string Event,
    DateTimeOffset Timestamp,
    string RunId,
    string Agent,
    string AttemptedBackendId,
    AgentBackendSnapshot Backend,
    string? Status = null,
    string? Error = null);

public static class AgentRunAuditEvents
{
    public const string Admitted = "admitted";
    public const string Started = "started";
    public const string Rejected = "rejected";
    public const string Completed = "completed";
    public const string Cancelled = "cancelled";
    public const string Interrupted = "interrupted";
    public const string LimitReached = "limit_reached";
    /// <summary>
    /// Lifecycle appends are checked against this set, which holds all seven constants above. A new
    /// event constant must also be added here, or appends using it throw.
    /// </summary>
    public static readonly IReadOnlySet<string> All = new HashSet<string>(
        [Admitted, Started, Rejected, Completed, Cancelled, Interrupted, LimitReached],
        StringComparer.Ordinal);
}

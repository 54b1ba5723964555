using System;
using System.Collections.Generic;

namespace dalnebex.Connect.Agents;

/// <summary>
/// One accepted, versioned backend egress consent identity.
/// </summary>
public sealed record AgentEgressConsentEntry(
    string BackendId,
    string Transport,
    string? ModelProvider,
    string? Model,
    string? Region,
    IReadOnlyList<string> DataClasses,
    string Retention,
    bool SchedulerAllowed,
    DateTimeOffset AcceptedAt,
    DateTimeOffset? ExpiresAt,
    bool Revoked);

/// <summary>
/// Versioned document holding the accepted backend egress consents.
/// </summary>
public sealed record AgentEgressConsent(
    string Schema,
    IReadOnlyList<AgentEgressConsentEntry> Entries);

/*
 * Immutable records for the bridge connection layer. The two connection records pin their JSON
 * keys with JsonPropertyName, so System.Text.Json uses lowercase keys such as "id". The grant and
 * ping records carry no attributes. A snapshot nests at most one active connection and a read-only
 * list of standby connections.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace dalnebex.Connect.Workers;

/// <summary>
/// Pure data types for the lifecycle layer — no Kestrel dependency so the
/// parsing/serialisation paths are directly unit-testable.
/// </summary>
public sealed record BridgeConnectionInfo(
    [property: JsonPropertyName("id")] long Id,
    [property: JsonPropertyName("visible")] bool? Visible,
    [property: JsonPropertyName("claimed")] bool Claimed,
    [property: JsonPropertyName("claimId")] string? ClaimId,
    [property: JsonPropertyName("legacy")] bool Legacy,
    [property: JsonPropertyName("tools")] int Tools,
    [property: JsonPropertyName("connectedAt")] DateTimeOffset ConnectedAt,
    [property: JsonPropertyName("ai")] bool? Ai = null,
    [property: JsonPropertyName("announced")] bool Announced = true,
    [property: JsonPropertyName("tabId")] string? TabId = null);

/// <summary>
/// Active is nullable, so a snapshot can describe a state with no active connection while Standby
/// still lists others.
/// </summary>
public sealed record BridgeConnectionsSnapshot(
    [property: JsonPropertyName("clients")] int Clients,
    [property: JsonPropertyName("generation")] long Generation,
    [property: JsonPropertyName("active")] BridgeConnectionInfo? Active,
    [property: JsonPropertyName("standby")] IReadOnlyList<BridgeConnectionInfo> Standby);

/// <summary>
/// Without JsonPropertyName, default System.Text.Json options would write keys like "Token" and
/// "ExpiresAt", unlike the lowercase connection records.
/// </summary>
public sealed record ClaimTokenGrant(string Token, string ClaimId, DateTimeOffset ExpiresAt);

public sealed record BridgePingResult(long Generation, string ClaimId, string Result);

using System.Collections.Generic;
using System.Text.Json.Nodes;

namespace dalnebex.Connect.Protocols.Ros;

/// <summary>
/// Result wrapper for RosApi operations. Returned by request-style methods so callers can
/// distinguish "server said null" from "command failed or timed out".
/// </summary>
internal sealed record RosApiResult<T>(T? Value, string? Error)
{
    /// <summary>True when <see cref="Error"/> is null; the operation completed and <see cref="Value"/> is valid.</summary>
    public bool Success => Error is null;
}

/// <summary>
/// One ROS message type's introspection result: field names, field types, array lengths
/// and human-readable example payloads.
/// </summary>
internal sealed record RosTypeDef(
    string Type,
    IReadOnlyList<string> FieldNames,
    IReadOnlyList<string> FieldTypes,
    IReadOnlyList<int> FieldArrayLen,
    IReadOnlyList<string> Examples);

/// <summary>Topics a ROS node subscribes to and publishes, plus the services it offers.</summary>
internal sealed record RosNodeDetails(
    IReadOnlyList<string> Subscribing,
    IReadOnlyList<string> Publishing,
    IReadOnlyList<string> Services);

/// <summary>Single rosbridge message: either an inbound op (topic/service/etc.) or an error fallback.</summary>
internal sealed record RosFrame(RosFrameKind Kind, JsonObject Raw)
{
    /// <summary>
    /// Every property is init-only and nullable, so a field missing from the message stays null
    /// instead of taking a default value.
    /// </summary>
    public string? Error { get; init; }
    public string? Op { get; init; }
    public string? Topic { get; init; }
    public string? Service { get; init; }
    public string? Id { get; init; }
    public JsonObject? Msg { get; init; }
    /// <summary>
    /// Values holds the parsed JSON node and ValuesText is a separate string form; either one may
    /// be null on its own.
    /// </summary>
    public JsonNode? Values { get; init; }
    public string? ValuesText { get; init; }
    /// <summary>
    /// Result, Num and Total are nullable so that an absent field is not mistaken for false or
    /// zero.
    /// </summary>
    public bool? Result { get; init; }
    public string? Level { get; init; }
    public string? StatusMessage { get; init; }
    public int? Num { get; init; }
    public int? Total { get; init; }
    public string? Data { get; init; }
}

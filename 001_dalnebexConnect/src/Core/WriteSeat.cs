using System.Diagnostics.CodeAnalysis;

namespace dalnebex.Connect.Core;

////////////////////////////////////////////////////////////////////////////////
/// <summary>Result of a write-seat acquire attempt.</summary>
////////////////////////////////////////////////////////////////////////////////
public readonly record struct WriteSeatDecision(
    bool Ok,
    string Holder = null,
    DateTimeOffset? Since = null,
    long Generation = 0,
    string DisplacedHolderId = null,
    string Reason = null,
    long RetryAfterMs = 0,
    long TakenOverAgoMs = 0);

////////////////////////////////////////////////////////////////////////////////
/// <summary>A single connected session in the holders snapshot.</summary>
////////////////////////////////////////////////////////////////////////////////
public sealed record WriteSeatHolder(string Id, string Kind, DateTimeOffset Since);

////////////////////////////////////////////////////////////////////////////////
/// <summary>Diagnostic snapshot for a write-seat pool.</summary>
////////////////////////////////////////////////////////////////////////////////
public sealed record WriteSeatInfo(
    int Max,
    int Used,
    long Generation,
    IReadOnlyList<WriteSeatHolder> Holders,
    string Product,
    string FailClosed = null);

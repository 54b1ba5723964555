using System.Text.Json.Serialization;

namespace dalnebex.Connect.Diagnostics;

/// <summary>Parameters for a loop-probe round-trip measurement between an output and an input signal.</summary>
public sealed record LoopProbeRequest(
    string OutSignal,
    string InSignal,
    int Samples = 200,
    int PauseMs = 100,
    int TimeoutMs = 2000);

/// <summary>Acceptance for the loop-probe measurement.</summary>
public sealed record LoopProbeStartResult(bool Started, string? Error = null, string? Message = null);

/// <summary>Probe progress and results.</summary>
public sealed record LoopProbeStatus(
    string State,
    string? Reason,
    string? OutSignal,
    string? InSignal,
    int Requested,
    int Completed,
    int Samples,
    int Timeouts,
    double? MeanMs,
    double? MinMs,
    double? MaxMs,
    double? P95Ms,
    DateTimeOffset? StartedUtc,
    DateTimeOffset? FinishedUtc,
    string? ProbeId = null);

/// <summary>Internal progress message with probe identity.</summary>
internal sealed record LoopProbeMessage(
    [property: JsonPropertyName("type")] string? Type,
    [property: JsonPropertyName("state")] string? State,
    [property: JsonPropertyName("outSignal")] string? OutSignal,
    [property: JsonPropertyName("inSignal")] string? InSignal,
    [property: JsonPropertyName("probeId")] string? ProbeId);

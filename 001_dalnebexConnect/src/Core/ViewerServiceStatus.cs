/*
 * Immutable snapshot of the viewer service's state, readiness, process, restart count, loaded
 * project and simulation pace; the trailing stall fields default to not stalled and unknown.
 */
namespace dalnebex.Connect.Core;

public sealed record ViewerServiceStatus(
    string State,
    bool Ready,
    string Reason,
    int? Pid,
    int Restarts,
    DateTimeOffset Since,
    string Project,
    string Document,
    string BrowserPath,
    long Generation,
    double? SimTime,
    double? ExecutedStepsPerSecond,
    string RenderingMode,
    bool Stalled = false,
    double? LastReportAgeSeconds = null,
    double? LoopPace = null);

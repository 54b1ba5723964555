/*
 * Outcome of a submit request, with an optional job id, URL and attribution.
 */
namespace dalnebex.Connect.Core;

public sealed record UsdSubmitResult(UsdSubmitStatus Status, string? JobId = null, string? Url = null, SimReadyAttribution? Attribution = null);

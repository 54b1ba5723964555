/*
 * Point-in-time copy of a job's status, progress, result and error fields.
 */
namespace dalnebex.Connect.Core;

public sealed record UsdJobSnapshot(string Status, double Progress, string? Url, SimReadyAttribution? Attribution, string? Error, string? Code, int? HttpCode);

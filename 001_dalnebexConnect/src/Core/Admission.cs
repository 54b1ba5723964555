/*
 * Builds admission outcomes only through four factories, which keep each Code string paired with
 * IsAdmitted; only Success leaves Code null and RejectedNames empty.
 */
using System;
using System.Collections.Generic;

namespace dalnebex.Connect.Core;

// Pure value object for whether adding a signal mapping would violate limits.
// Codes: Invalid · Tombstoned · LimitReached.
public sealed record SignalAdmissionResult(
    bool IsAdmitted, string? Code,
    int Limit, int AdmittedCount,
    IReadOnlyList<string> RejectedNames)
{
    public static SignalAdmissionResult Success(int limit, int admittedCount) => new(
        true, null, limit, admittedCount, Array.Empty<string>());

    public static SignalAdmissionResult LimitReached(int limit, int admittedCount, IReadOnlyList<string> names) => new(
        false, "limit_reached", limit, admittedCount, names);

    /// <summary>
    /// Per-name rejections report zero for Limit and AdmittedCount, so those two fields carry
    /// meaning only for Success and LimitReached.
    /// </summary>
    public static SignalAdmissionResult Invalid(string name) => new(
        false, "invalid", 0, 0, new[] { name });

    public static SignalAdmissionResult Tombstoned(string name) => new(
        false, "tombstoned", 0, 0, new[] { name });
}

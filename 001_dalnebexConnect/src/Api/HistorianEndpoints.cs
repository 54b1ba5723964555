/*
 * Serves the read-only historian routes under /api/historian, all gated on the "historian" license
 * feature. The routes report status, list signals and run queries. A query reads repeated "signal"
 * values, mandatory from/to timestamps and an optional duration, then asks the service for a plan
 * and executes it. Validation exceptions thrown by the service become 400 responses.
 */
using System.Globalization;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Primitives;
using dalnebex.Connect.Historian;
using dalnebex.Connect.Licensing;

namespace dalnebex.Connect.Api;

public static class HistorianEndpoints
{
    public static void MapHistorianEndpoints(this WebApplication app)
    {
        // The license requirement on the group applies to every route mapped on it below.
        var group = app.MapGroup("/api/historian").RequireLicenseFeature("historian");

        group.MapGet("/status", (IHistorianQueryService historian) => Results.Ok(historian.GetStatus()));

        group.MapGet("/signals", async (IHistorianQueryService historian, CancellationToken ct) =>
        {
            try
            {
                var signals = await historian.GetSignalsAsync(ct);
                return Results.Ok(signals);
            }
            catch (HistorianValidationException exception)
            {
                return Results.BadRequest(new { error = exception.Message });
            }
        });

        group.MapGet("/query", async (
            HttpRequest request,
            IHistorianQueryService historian,
            CancellationToken ct) =>
        {
            // Repeated "signal" parameters are collected and blank ones are dropped. An empty list
            // is still passed to CreatePlan, which does its own validation.
            var signals = request.Query["signal"]
                .Where(value => !string.IsNullOrWhiteSpace(value))
                .Select(value => value!)
                .ToArray();

            // Both bounds are required; a missing parameter fails to parse and yields 400.
            if (!TryDate(request.Query["from"], out var fromUtc) ||
                !TryDate(request.Query["to"], out var toUtc))
            {
                return Results.BadRequest(new
                {
                    error = "from and to must be ISO-8601 timestamps; naive values are interpreted as UTC."
                });
            }

            TimeSpan? duration = null;
            // A blank duration is treated the same as an absent one.
            if (request.Query.TryGetValue("duration", out var durationValue) &&
                !string.IsNullOrWhiteSpace(durationValue))
            {
                if (!TryDuration(durationValue!, out var parsedDuration))
                {
                    return Results.BadRequest(new
                    {
                        error = "duration must be a number with ms, s, m, h, or d; mo and y are intentionally unsupported."
                    });
                }

                duration = parsedDuration;
            }

            try
            {
                var plan = historian.CreatePlan(signals, fromUtc, toUtc, duration);
                var result = await historian.QueryAsync(plan, ct);
                return Results.Ok(result);
            }
            catch (HistorianValidationException exception)
            {
                return Results.BadRequest(new { error = exception.Message });
            }
        });
    }

    private static bool TryDate(StringValues value, out DateTimeOffset timestamp)
    {
        // AssumeUniversal treats timestamps without an offset as UTC, and AdjustToUniversal shifts
        // an explicit offset to zero. For example, 12:00+02:00 becomes 10:00+00:00.
        return DateTimeOffset.TryParse(
            value.ToString(),
            CultureInfo.InvariantCulture,
            DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal,
            out timestamp);
    }

    private static bool TryDuration(string value, out TimeSpan duration)
    {
        duration = default;

        // A trailing "ms" is the only two-character suffix; otherwise the last character is the
        // unit. For example, "1.5h" gives amount 1.5 and unit "h", which is 90 minutes.
        var suffixLength = value.EndsWith("ms", StringComparison.OrdinalIgnoreCase) ? 2 : 1;
        // At least one character must precede the suffix, and the amount must parse and be
        // positive. A bare "5" fails here, because its length equals the suffix length.
        if (value.Length <= suffixLength ||
            !double.TryParse(value[..^suffixLength], NumberStyles.Float, CultureInfo.InvariantCulture, out var amount) ||
            amount <= 0)
        {
            return false;
        }

        // Huge amounts such as "1e20d" exceed the TimeSpan range and are caught as
        // OverflowException.
        try
        {
            duration = value[^suffixLength..].ToLowerInvariant() switch
            {
                "ms" => TimeSpan.FromMilliseconds(amount),
                "s" => TimeSpan.FromSeconds(amount),
                "m" => TimeSpan.FromMinutes(amount),
                "h" => TimeSpan.FromHours(amount),
                "d" => TimeSpan.FromDays(amount),
                _ => TimeSpan.Zero
            };
        }
        catch (OverflowException)
        {
            return false;
        }

        // An unknown unit maps to TimeSpan.Zero and is rejected here. For example, "15" reads as
        // amount 1 with unit "5" and fails.
        return duration > TimeSpan.Zero;
    }
}

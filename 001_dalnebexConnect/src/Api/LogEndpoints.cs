/*
 * Registers a GET /logs route that reads the injected LogBuffer and returns its latest sequence
 * number, its interface list and a filtered slice of entries as one JSON object.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using dalnebex.Connect.Core;

namespace dalnebex.Connect.Api;

public static class LogEndpoints
{
    public static void MapLogEndpoints(this WebApplication app)
    {
        app.MapGet(
            "/logs",
            (
                LogBuffer buffer,
                long? since,
                int? count,
                string? level,
                string? iface)
            =>
            {
                var latest = buffer.LatestSeq;
                var interfaces = buffer.Interfaces();
                // A missing since starts at 0, and a count outside 1 to 2000 falls back to 200, so
                // count=5000 or count=0 both yield 200.
                var entries = buffer.Snapshot(
                    since ?? 0,
                    count is > 0 and <= 2000 ? count.Value : 200,
                    level,
                    iface);

                return Results.Ok(new
                {
                    latestSeq = latest,
                    interfaces,
                    entries
                });
            });
    }
}

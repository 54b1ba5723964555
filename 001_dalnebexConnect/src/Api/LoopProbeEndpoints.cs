/*
 * Exposes a LoopProbe over HTTP: POST asks it to start a run, and GET reports its current status.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using dalnebex.Connect.Diagnostics;

namespace dalnebex.Connect.Api;

public static class LoopProbeEndpoints
{
    public static void MapLoopProbeEndpoints(this WebApplication app)
    {
        app.MapPost("/diagnostics/loop-probe", (LoopProbeRequest request, LoopProbe probe) =>
        {
            var started = probe.Start(request);
            if (started.Started)
            {
                // A successful start answers 202 Accepted, pointing at the GET route and carrying
                // the status at that moment.
                return Results.Accepted("/diagnostics/loop-probe", probe.Status);
            }

            var body = new { error = started.Error, message = started.Message };
            // A failed start maps the "loop-probe-running" error to 409 and any other error to
            // 400.
            return started.Error == "loop-probe-running"
                ? Results.Conflict(body)
                : Results.BadRequest(body);
        });

        app.MapGet("/diagnostics/loop-probe", (LoopProbe probe) => Results.Ok(probe.Status));
    }
}

/*
 * Validates a simulation action name, checks that the viewer service is supported and on its
 * current generation, sends the action through the bridge's service tool with empty arguments, and
 * turns the reply or each failure into an HTTP result: 400, 501, 409, 504 or 502, or 200 with the
 * parsed answer.
 */
using System.IO;
using System.Net.WebSockets;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Http;
using dalnebex.Connect.Core;
using dalnebex.Connect.Workers;

namespace dalnebex.Connect.Api;

/// <summary>
/// Runs one simulation control action (start, pause, resume, stop, reset) in the viewer service tab through
/// the service tool of <see cref="WebViewerBridge"/>. The action carries no arguments, so it can never
/// smuggle a test run past the command-class checks of the general service call.
/// </summary>
public static class SimulationActionRunner
{
    /// <summary>The simulation actions the kiosk accepts.</summary>
    public static readonly IReadOnlyList<string> Actions = ["start", "pause", "resume", "stop", "reset"];

    /// <summary>
    /// Each call waits at most 15 seconds; a TimeoutException from the bridge becomes 504.
    /// </summary>
    private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(15);

    public static async Task<IResult> RunAsync(
        string? action,
        ViewerServiceSupervisor supervisor,
        WebViewerBridge bridge,
        CancellationToken cancellationToken)
    {
        // The name is trimmed and lowercased, so " Start " is accepted as "start"; null, or
        // anything outside Actions, gets a 400 that lists the allowed names.
        var name = action?.Trim().ToLowerInvariant();
        if (name is null || !Actions.Contains(name))
        {
            return Results.BadRequest(new
            {
                error = "invalid_simulation_action",
                detail = "Allowed actions are " + string.Join(", ", Actions) + ".",
            });
        }

        if (!supervisor.IsSupported)
        {
            return Results.Json(new
            {
                error = Mcp.DalnebexMcpServer.SkiaPause.OpenSimUnavailableMessage,
                state = Mcp.DalnebexMcpServer.SkiaPause.OpenSimUnavailableState,
            }, statusCode: StatusCodes.Status501NotImplemented);
        }

        // The generation read here is checked at once and then handed to CallServiceAsync; a
        // ServiceRestartedException from that call maps to 409.
        var generation = supervisor.Generation;
        if (!supervisor.IsCurrentGeneration(generation))
        {
            return Results.Conflict(new { error = "viewer_service_not_running", state = supervisor.Status.State });
        }

        // Serializes to {"name":"start","arguments":{}}, so the arguments object is always empty.
        var args = JsonSerializer.SerializeToElement(new { name, arguments = new { } });
        try
        {
            var answer = await bridge.CallServiceAsync(WebViewerBridge.ServiceToolUri, args, Timeout, cancellationToken, generation);
            // The answer is parsed so that it is returned as JSON rather than as a string; text
            // that does not parse leads to the 502 below.
            var envelope = JsonNode.Parse(answer);
            return Results.Ok(envelope);
        }
        catch (ServiceRestartedException)
        {
            return Results.Conflict(new { error = WebViewerBridge.StaleGenerationFenceMessage });
        }
        catch (ServiceToolRefusedException exception)
        {
            // The refusal message passes through SecretRedactor before it reaches the client.
            return Results.Json(new
            {
                error = "service_tool_refused",
                detail = SecretRedactor.Redact(exception.Message),
            }, statusCode: StatusCodes.Status409Conflict);
        }
        catch (Exception exception) when (exception is InvalidOperationException or WebSocketException or IOException)
        {
            // Connection-level errors during the call become 409 rather than 500.
            return Results.Conflict(new { error = "Viewer service connection changed during the call." });
        }
        catch (TimeoutException)
        {
            return Results.Json(new { error = "Remote service tool did not complete within the service timeout." },
                statusCode: StatusCodes.Status504GatewayTimeout);
        }
        catch (JsonException)
        {
            return Results.Json(new { error = "Remote service tool returned an invalid JSON-RPC response." },
                statusCode: StatusCodes.Status502BadGateway);
        }
    }
}

/*
 * Serves the internal viewer-service endpoints. The call endpoint checks a tool call's size, its
 * optional `gen` staleness value and its command class, forwards it through WebViewerBridge,
 * redacts `error` strings in the reply and maps each failure to an HTTP status. Simulation calls
 * go straight to SimulationActionRunner. The status endpoints report supervisor state and start or
 * stop the viewer. Attestation swaps a viewer token for a callback token, but only for loopback
 * callers that hold a gateway license and send a matching or absent Origin.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using dalnebex.Connect.Api.Mcp;
using dalnebex.Connect.Core;
using dalnebex.Connect.Licensing;
using dalnebex.Connect.Workers;
using System.IO;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace dalnebex.Connect.Api;

/// <summary>
/// Body of the status POST: only Action is read for stop, and Project, Document, Performance and
/// TrustProjectCode are handed to ViewerServiceStartOptions only on start.
/// </summary>
public sealed record ViewerServiceCommand(
    string Action,
    string? Project = null,
    string? Document = null,
    string? Performance = null,
    bool? TrustProjectCode = null);

/// <summary>
/// The token is given to ViewerServiceSupervisor.TryAttest, which yields the callback token on
/// success.
/// </summary>
public sealed record ViewerServiceAttestation(string Token);

/// <summary>
/// The action string is passed unchanged to SimulationActionRunner.RunAsync.
/// </summary>
public sealed record ViewerServiceSimulationCommand(string Action);

public static class ViewerServiceEndpoints
{
    public const string StartedHeader = "X-Viewer-Service-Started";

    /// <summary>
    /// Redacts the strings under every <c>error</c> key, recursively, so no credential
    /// leaves in an error text verbatim.
    /// </summary>
    /// <param name="node">The parsed reply; it is changed in place.</param>
    private static void RedactErrors(JsonNode node)
    {
        // Any node that is neither object nor array, a JSON null included, falls through both
        // tests and is left as it is.
        if (node is JsonObject @object)
        {
            // ToArray takes a snapshot, so replacing a value below does not change the collection
            // being enumerated.
            foreach (var entry in @object.ToArray())
            {
                // Only an `error` holding a string is replaced; an `error` holding an object or
                // array is searched recursively like any other value.
                if (entry.Key == "error" && entry.Value is JsonValue value && value.TryGetValue<string>(out var text))
                {
                    @object[entry.Key] = SecretRedactor.Redact(text);
                    continue;
                }

                RedactErrors(entry.Value!);
            }
        }
        else if (node is JsonArray array)
        {
            foreach (var item in array)
            {
                RedactErrors(item!);
            }
        }
    }

    public static void MapViewerServiceEndpoints(this WebApplication app)
    {
        app.MapPost("/api/internal/viewer-service/call", async (
            JsonElement args,
            ViewerServiceSupervisor supervisor,
            WebViewerBridge bridge,
            GatewayTools gateway,
            CancellationToken cancellationToken) =>
        {
            // The limit is 1048576 bytes of UTF-8 in the raw argument text, so multi-byte
            // characters count by their encoded size.
            if (Encoding.UTF8.GetByteCount(args.GetRawText()) > 1048576)
            {
                return Results.BadRequest(new { error = "Service tool arguments must not exceed 1 MB." });
            }

            // `gen` is a staleness assertion only: it is checked and stripped before the call
            // is forwarded.
            long? expectedGeneration = null;
            // A `gen` key is looked for only on a top-level object; without one,
            // expectedGeneration stays null and the duplicate-key test is skipped.
            if (args.ValueKind == JsonValueKind.Object && args.TryGetProperty("gen", out var gen))
            {
                // Duplicate top-level keys are refused so no second `gen` slips through.
                if (gen.ValueKind != JsonValueKind.Number
                    || !gen.TryGetInt64(out var requested)
                    || args.EnumerateObject().Select(p => p.Name).Distinct().Count()
                        != args.EnumerateObject().Count())
                {
                    // For example, {"gen":1,"gen":2} yields one distinct name against two
                    // properties and is refused here, as are 1.5 and "7".
                    return Results.BadRequest(new { error = "Service tool argument gen must be one integer." });
                }
                // With supervisor.Generation at 7, gen 7 goes on and gen 6 gets 409 with the
                // stale-generation message before anything is forwarded.
                if (requested != supervisor.Generation)
                {
                    return Results.Conflict(new { error = WebViewerBridge.StaleGenerationFenceMessage });
                }

                expectedGeneration = requested;
                // The arguments are rebuilt without `gen`, so the tool never sees it; the value
                // travels separately as expectedGeneration.
                args = JsonSerializer.SerializeToElement(args.EnumerateObject()
                    .Where(p => p.Name != "gen")
                    .ToDictionary(p => p.Name, p => p.Value));
            }

            if (!WebViewerBridge.IsServiceCallAllowed(WebViewerBridge.ServiceToolUri, args))
            {
                return Results.BadRequest(new { error = "Service tool calls need a tool name and object arguments." });
            }

            // GetProperty here relies on IsServiceCallAllowed having already accepted the
            // arguments as holding a tool name.
            if (args.GetProperty("name").GetString() == "start")
            {
                string testRunClass = McpCommandClassPolicy.TestRunClass(args);
                // A class above the signal level is refused even when writes are allowed, and the
                // class is echoed in the reply.
                if (McpCommandClassPolicy.IsAboveSignal(testRunClass))
                {
                    return Results.Json(
                        new { error = "sim_command_refused", commandClass = testRunClass },
                        statusCode: StatusCodes.Status403Forbidden);
                }
                // Only the safe class passes when gateway writes are off; every other class below
                // signal needs WritesAllowed.
                if (testRunClass != McpCommandClassPolicy.ClassSafe && !gateway.WritesAllowed)
                {
                    return Results.Json(
                        new { error = McpCommandClassPolicy.DeniedError, detail = McpCommandClassPolicy.DeniedRemedy },
                        statusCode: StatusCodes.Status403Forbidden);
                }
            }

            if (!supervisor.IsCurrentGeneration(supervisor.Generation))
            {
                return Results.Conflict(new { error = "Viewer service connection changed during the call." });
            }

            // Every `error` string in the reply is redacted before it leaves.
            try
            {
                // The call is limited to 15 seconds; a TimeoutException from it becomes 504 below.
                string answer = await bridge.CallServiceAsync(
                    WebViewerBridge.ServiceToolUri,
                    args,
                    TimeSpan.FromSeconds(15),
                    cancellationToken,
                    expectedGeneration);
                // Parsing here rejects a reply that is not valid JSON, which throws JsonException
                // and is answered with 502.
                using var document = JsonDocument.Parse(answer);
                var element = document.RootElement;
                var envelope = JsonNode.Parse(element.GetRawText());
                RedactErrors(envelope!);
                return Results.Ok(envelope);
            }
            catch (dalnebex.Connect.Workers.ServiceRestartedException)
            {
                return Results.Conflict(new
                {
                    error = WebViewerBridge.StaleGenerationFenceMessage
                });
            }
            catch (dalnebex.Connect.Workers.ServiceToolRefusedException ex)
            {
                // When the message begins with the caller-validation prefix, that prefix is cut
                // off and the rest becomes the reason.
                string reason = ex.Message.StartsWith(
                    WebViewerBridge.CallerValidationRefusalPrefix, StringComparison.Ordinal)
                    ? ex.Message[WebViewerBridge.CallerValidationRefusalPrefix.Length..]
                    : ex.Message;
                // A reason beginning with the test-run classification prefix is reported as 400
                // caller validation; any other refusal is 409 service_tool_refused.
                bool callerValidation = reason.StartsWith(
                    WebViewerBridge.TestRunClassificationRefusalPrefix, StringComparison.Ordinal);
                return Results.Json(new
                {
                    error = callerValidation
                        ? "Service tool arguments failed caller validation."
                        : "service_tool_refused",
                    detail = SecretRedactor.Redact(reason),
                }, statusCode: callerValidation ? StatusCodes.Status400BadRequest : StatusCodes.Status409Conflict);
            }
            catch (Exception ex) when (ex is InvalidOperationException or System.Net.WebSockets.WebSocketException or IOException)
            {
                // Socket, I/O and invalid-operation failures are all reported with the same 409
                // text as the generation check before the call.
                return Results.Conflict(new
                {
                    error = "Viewer service connection changed during the call."
                });
            }
            catch (TimeoutException)
            {
                return Results.Json(new
                {
                    error = "Remote service tool did not complete within the service timeout."
                }, statusCode: StatusCodes.Status504GatewayTimeout);
            }
            catch (JsonException)
            {
                return Results.Json(new
                {
                    error = "Remote service tool returned an invalid JSON-RPC response."
                }, statusCode: StatusCodes.Status502BadGateway);
            }
        });

        app.MapPost("/api/internal/viewer-service/simulation/call", (
            ViewerServiceSimulationCommand command,
            ViewerServiceSupervisor supervisor,
            WebViewerBridge bridge,
            CancellationToken cancellationToken) => SimulationActionRunner.RunAsync(
                command.Action, supervisor, bridge, cancellationToken));

        // The status body is sent even when unsupported, with 501 instead of 200, so callers still
        // receive the state.
        app.MapGet("/api/internal/viewer-service/status", (ViewerServiceSupervisor supervisor) =>
            Results.Json(supervisor.Status, statusCode: supervisor.IsSupported
                ? StatusCodes.Status200OK
                : StatusCodes.Status501NotImplemented));

        app.MapPost("/api/internal/viewer-service/status", async (
            ViewerServiceCommand command,
            ViewerServiceSupervisor supervisor,
            HttpContext context,
            CancellationToken cancellationToken) =>
        {
            // On an unsupported platform neither start nor stop is tried, and the reply is 501
            // with the same message and state as the attestation endpoint.
            if (!supervisor.IsSupported)
            {
                return Results.Json(new
                {
                    error = DalnebexMcpServer.SkiaPause.OpenSimUnavailableMessage,
                    state = DalnebexMcpServer.SkiaPause.OpenSimUnavailableState
                }, statusCode: StatusCodes.Status501NotImplemented);
            }

            // Trimming and lower-casing accept " Start " as start; a null Action becomes a null
            // switch value and falls to the 400 default.
            switch (command.Action?.Trim().ToLowerInvariant())
            {
                case "start":
                    try
                    {
                        var started = await supervisor.TryStartOnRequestAsync(new ViewerServiceStartOptions(
                            command.Project,
                            command.Document,
                            command.Performance,
                            command.TrustProjectCode), cancellationToken);
                        // TryStartOnRequestAsync returning true marks a fresh start with "start";
                        // false marks a join to a running service with "attach".
                        context.Response.Headers[WebViewerBridge.AttachReadinessHeader]
                            = started ? "start" : "attach";
                    }
                    catch (ArgumentException exception)
                    {
                        // Only ArgumentException is turned into 400 here; other exceptions from
                        // the start attempt are not caught in this handler.
                        return Results.BadRequest(new { error = "invalid_viewer_start", detail = exception.Message });
                    }

                    break;
                case "stop":
                    await supervisor.StopOnRequestAsync(cancellationToken);
                    break;
                default:
                    return Results.BadRequest(new { error = "invalid_viewer_action", detail = "Allowed actions are start and stop." });
            }

            // Both start and stop answer with the status read after the action finishes.
            return Results.Ok(supervisor.Status);
        });

        app.MapPost("/api/internal/viewer-service/attest", (
            ViewerServiceAttestation body,
            HttpContext context,
            ViewerServiceSupervisor supervisor,
            ViewerServiceOptions options,
            LicenseService license) =>
        {
            // The checks run in order (loopback, license, support, Origin, token), and the first
            // one that fails decides the reply.
            if (!ApiKeyMiddleware.IsLoopbackPeer(context))
            {
                return Results.Json(new { error = "Viewer service attestation requires loopback access." }, statusCode: StatusCodes.Status403Forbidden);
            }

            if (!license.GatewayAllowed)
            {
                return Results.Json(new { error = LicenseService.LicenseRequiredMessage }, statusCode: StatusCodes.Status403Forbidden);
            }

            if (!supervisor.IsSupported)
            {
                return Results.Json(new
                {
                    error = DalnebexMcpServer.SkiaPause.OpenSimUnavailableMessage,
                    state = DalnebexMcpServer.SkiaPause.OpenSimUnavailableState
                }, statusCode: StatusCodes.Status501NotImplemented);
            }

            // A request with no Origin header passes this check; a present one must equal the
            // scheme, host and port of options.Origin, ignoring case, with any path removed.
            if (context.Request.Headers.TryGetValue("Origin", out var origin)
                && !string.Equals(origin.ToString(), options.Origin.GetLeftPart(UriPartial.Authority), StringComparison.OrdinalIgnoreCase))
            {
                return Results.Json(new { error = "Cross-origin viewer attestation is forbidden." }, statusCode: StatusCodes.Status403Forbidden);
            }

            // A token the supervisor rejects as invalid or stale gets 403, and no callback token
            // is issued.
            if (!supervisor.TryAttest(body.Token, out string callbackToken))
            {
                return Results.Json(new { error = "Viewer service attestation token is invalid or stale." }, statusCode: StatusCodes.Status403Forbidden);
            }

            // no-store keeps browsers and proxies from caching the response that carries the
            // callback token.
            context.Response.Headers.CacheControl = "no-store";
            return Results.Ok(new { callbackToken });
        });
    }
}

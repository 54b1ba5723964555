/*
 * Serves the agent approval mode state on a GET route. The request is answered only when
 * LocalPageRequest.IsOwnPage accepts it; otherwise it gets a 403 carrying the refusal reason. An
 * OPTIONS route on the same path always returns 403. Both routes carry DisableCorsAttribute.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Cors;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using dalnebex.Connect.Core;
using dalnebex.Connect.Licensing;

namespace dalnebex.Connect.Api;

/// <summary>
/// Agent approval mode endpoint, readable only from Connect's own local page;
/// the CORS preflight is always refused.
/// </summary>
public static class AgentApprovalEndpoints
{
    public static void MapAgentApprovalEndpoints(this WebApplication app, int connectPort)
    {
        var hostSelection = app.Services.GetRequiredService<WebHostSelection>();
        // In Dev mode the dev server port is handed to IsOwnPage alongside connectPort. In any
        // other mode the extra-port list is empty.
        int[] devProxyPorts = hostSelection.Mode == WebHostMode.Dev
            ? [hostSelection.DevPort]
            : Array.Empty<int>();

        app
            .MapGet(RestConventions.ApiPathPrefix(RestConventions.AgentApprovalModeSubPath), async (
                HttpContext context,
                ConfigStore configStore,
                LicenseService license) =>
            {
                if (!LocalPageRequest.IsOwnPage(context, connectPort, devProxyPorts, out var refusal))
                    return Results.Json(new { error = refusal }, statusCode: StatusCodes.Status403Forbidden);

                // Only the first element of the ReadAsync tuple, the projected state, is used. A
                // null version becomes an empty string. gatewayAllowed comes from the license
                // service, not the config, but is captured in the same projection.
                var (state, _, _) = await configStore.ReadAsync(
                    config => new
                    {
                        alwaysAllowLocalAgents = config.AlwaysAllowLocalAgents,
                        alwaysAllowLocalAgentsVersion = config.AlwaysAllowLocalAgentsVersion ?? string.Empty,
                        gatewayAllowed = license.GatewayAllowed
                    },
                    context.RequestAborted);
                return Results.Ok(state);
            })
            .WithMetadata(new DisableCorsAttribute());

        // This route shares the GET path and answers every preflight with 403, whatever its origin
        // or headers.
        app
            .MapMethods(
                RestConventions.ApiPathPrefix(RestConventions.AgentApprovalModeSubPath),
                [HttpMethods.Options],
                () => Results.StatusCode(StatusCodes.Status403Forbidden))
            .WithMetadata(new DisableCorsAttribute());
    }
}

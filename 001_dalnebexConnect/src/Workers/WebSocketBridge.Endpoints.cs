using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.DependencyInjection;
using dalnebex.Connect.Api;

namespace dalnebex.Connect.Workers;

/// <summary>Maps the viewer signal socket <see cref="ConnectPaths.WebSocket"/> onto the <see cref="WebSocketBridge"/>.</summary>
public static class WebSocketBridgeEndpoints
{
    /// <summary>Query parameter naming the viewer session (a fresh one is made when absent).</summary>
    public const string SessionQuery = "session";

    public static IEndpointConventionBuilder MapViewerSocket(this IEndpointRouteBuilder app)
        => app.Map(ConnectPaths.WebSocket, async (HttpContext context) =>
        {
            // Plain HTTP requests to the socket path are answered with 400 and never reach the
            // bridge.
            if (!context.WebSockets.IsWebSocketRequest)
            {
                context.Response.StatusCode = StatusCodes.Status400BadRequest;
                return;
            }
            var bridge = context.RequestServices.GetRequiredService<WebSocketBridge>();
            using var socket = await context.WebSockets.AcceptWebSocketAsync();
            // An absent session query gives an empty string, which HandleClientAsync replaces with
            // a fresh session id.
            await bridge.HandleClientAsync(socket, context.Request.Query[SessionQuery].ToString(), context.RequestAborted);
        });
}

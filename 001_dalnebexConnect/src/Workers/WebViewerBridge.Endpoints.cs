/*
 * Serves the browser bridge path. The viewer service channel gets the first chance at each
 * request. Any other request must be a WebSocket upgrade. Its Origin header is then classified,
 * and the result decides whether the socket is refused, sent to operator pairing, or accepted and
 * handed to the bridge as a Local or Remote owner. The pairing path always leases a slot before
 * any socket is accepted.
 */
using System.Net.WebSockets;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using dalnebex.Connect.Api;
using dalnebex.Connect.Security;

namespace dalnebex.Connect.Workers;

/// <summary>
/// Maps the browser bridge socket <see cref="BridgeAuth.WebSocketPath"/> onto the <see cref="WebViewerBridge"/>.
/// Loopback, same-origin, configured, paired and dalnebex origins are admitted; an unlisted pairable (TLS)
/// origin goes to the operator through <see cref="BridgePairingService"/> and its socket is closed with the
/// verdict's close code; any other origin is refused with 403.
/// </summary>
public static class WebViewerBridgeEndpoints
{
    public static IEndpointConventionBuilder MapBrowserBridge(this IEndpointRouteBuilder app)
        => app.Map(BridgeAuth.WebSocketPath, async (HttpContext context) =>
        {
            // The viewer service channel shares this path; a request it handles ends here.
            if (await ViewerServiceChannel.TryHandleAsync(context))
                return;
            if (!context.WebSockets.IsWebSocketRequest)
            {
                // Plain HTTP on the bridge path gets 400.
                context.Response.StatusCode = StatusCodes.Status400BadRequest;
                return;
            }
            var policy = context.RequestServices.GetRequiredService<OriginPolicy>();
            var originHeader = context.Request.Headers.Origin.Count > 0 ? context.Request.Headers.Origin.ToString() : null;
            var reason = policy.Classify(originHeader, context.Request.Host, context.Request.Scheme,
                allowSameOrigin: true, includePaired: true);
            var bridge = context.RequestServices.GetRequiredService<WebViewerBridge>();
            switch (reason)
            {
                // A rejected origin is passed on normalized, and may be null; pairing decides
                // between 403, 429 and a socket closed with a verdict code.
                case OriginReason.Rejected:
                    await PairAsync(context, Program.NormalizeOrigin(originHeader), bridge);
                    return;
                // A request with no Origin header is refused only when it comes from a
                // non-loopback peer. A header-less loopback request falls out of the switch and is
                // served.
                case OriginReason.NoOrigin when !ApiKeyMiddleware.IsLoopbackPeer(context):
                    context.Response.StatusCode = StatusCodes.Status403Forbidden;
                    return;
            }
            // Loopback, same-origin and header-less requests count as Local; every other admitted
            // reason counts as Remote.
            var owner = reason is OriginReason.Loopback or OriginReason.SameOrigin or OriginReason.NoOrigin
                ? BridgeOwnerOrigin.Local : BridgeOwnerOrigin.Remote;
            // The using disposes the socket once the bridge returns, which happens when the tab
            // disconnects.
            using var socket = await context.WebSockets.AcceptWebSocketAsync();
            await bridge.HandleBrowserClientAsync(socket, owner, context.RequestAborted);
        });

    /// <summary>An unlisted origin: only a pairable one is asked about; an allowed verdict is served.</summary>
    private static async Task PairAsync(HttpContext context, string? origin, WebViewerBridge bridge)
    {
        if (!BridgePairingService.IsPairableOrigin(origin))
        {
            context.Response.StatusCode = StatusCodes.Status403Forbidden;
            return;
        }
        var pairing = context.RequestServices.GetRequiredService<BridgePairingService>();
        // Disposing the lease frees the slot on every exit, and only after a served socket has
        // finished.
        using var lease = pairing.EnterPairingSocket(origin!);
        // A busy slot is answered with 429 before any WebSocket is accepted.
        if (lease.Slot != BridgePairingService.PairingSocketSlot.Entered)
        {
            context.Response.StatusCode = StatusCodes.Status429TooManyRequests;
            return;
        }
        var verdict = pairing.Evaluate(origin!);
        // The socket is accepted even for a refusal, so the browser receives the verdict as a
        // close code.
        using var socket = await context.WebSockets.AcceptWebSocketAsync();
        if (verdict == BridgeOriginVerdict.Allowed)
        {
            await bridge.HandleBrowserClientAsync(socket, BridgeOwnerOrigin.Remote, context.RequestAborted);
            return;
        }
        // ShouldLog decides which refusals get logged.
        if (pairing.ShouldLog(origin!, verdict))
            context.RequestServices.GetRequiredService<ILoggerFactory>().CreateLogger(typeof(WebViewerBridgeEndpoints))
                .LogInformation("Bridge Origin {Origin} not admitted: {Verdict}.", origin, verdict);
        var (code, text) = BridgePairingCloseCodes.For(verdict);
        // Closing is bounded both by the request abort and by the CloseDeadline. A failed or
        // timed-out close is ignored, because the connection ends either way.
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(context.RequestAborted);
        deadline.CancelAfter(BridgePairingEndpoint.CloseDeadline);
        try { await socket.CloseAsync((WebSocketCloseStatus)code, text, deadline.Token); }
        catch (Exception ex) when (ex is WebSocketException or OperationCanceledException) { }
    }
}

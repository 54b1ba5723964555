using System.Linq;
using System.Collections.Generic;
using Microsoft.AspNetCore.Http;

namespace dalnebex.Connect.Api;

/// <summary>
/// Gate for /__open: every check must pass, and refusal always names the first one that failed.
/// </summary>
internal static class LocalPageRequest
{
    internal static bool IsOwnPage(HttpContext context, int listenerPort,
        IReadOnlyCollection<int> devProxyPorts, out string refusal)
    {
        // Loopback peer only.
        if (!ApiKeyMiddleware.IsLoopbackPeer(context))
        {
            refusal = "refused /__open: peer is not loopback";
            return false;
        }

        var host = context.Request.Host;
        // A Host header without a port counts as 80, so it passes only if 80 is the listener,
        // local or a dev proxy port.
        var port = host.Port ?? 80;
        // A local port of zero or less never matches the Host port below; && binds tighter than
        // ||, so any one failing clause refuses.
        var localPort = context.Connection.LocalPort;
        // The Host header must name an expected local host, and its port must be
        // the listener port, the local port or one of the dev proxy ports.
        if (!Program.IsExpectedLocalHost(host, listenerPort, localPort)
            && !devProxyPorts.Any(devPort => Program.IsExpectedLocalHost(host, devPort, 0))
            || port <= 0
            || (port != listenerPort && (localPort <= 0 || port != localPort)
                && !devProxyPorts.Contains(port)))
        {
            refusal = "refused /__open: Host header is not loopback";
            return false;
        }

        // Only a top-level navigation typed or opened directly by the user is accepted.
        if (context.Request.Headers["Sec-Fetch-Site"].ToString() != "none")
        {
            refusal = "refused /__open: Sec-Fetch-Site is not none";
            return false;
        }
        if (context.Request.Headers["Sec-Fetch-Mode"].ToString() != "navigate")
        {
            refusal = "refused /__open: Sec-Fetch-Mode is not navigate";
            return false;
        }
        // When an Origin is present, only loopback origins on a known port are accepted.
        if (context.Request.Headers.ContainsKey("Origin"))
        {
            var origin = context.Request.Headers.Origin.ToString();
            // Non-positive ports are dropped so an unknown local port cannot match an Origin
            // ending in ":0". The match is exact text: no trailing slash and no https.
            var allowed = new[] { listenerPort, localPort }.Concat(devProxyPorts)
                .Where(p => p > 0)
                .Distinct();
            if (!allowed.Any(p =>
                    origin == $"http://127.0.0.1:{p}"
                    || origin == $"http://localhost:{p}"
                    || origin == $"http://[::1]:{p}"))
            {
                refusal = "refused /__open: Origin is not loopback";
                return false;
            }
        }

        // Callers get an empty refusal only on success.
        refusal = string.Empty;
        return true;
    }
}

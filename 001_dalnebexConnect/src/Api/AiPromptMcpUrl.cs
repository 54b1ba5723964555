using System.Net;

namespace dalnebex.Connect.Api;

/// <summary>
/// The URL of Connect's MCP endpoint as the launched AI-prompt CLIs reach it: always over
/// loopback, on the port the server really listens on.
/// </summary>
internal static class AiPromptMcpUrl
{
    /// <summary>Path the MCP streamable-HTTP endpoint is mapped at.</summary>
    internal const string Path = "/mcp";

    internal static string Resolve(ICollection<string>? addresses, int port)
    {
        foreach (var address in addresses ?? Array.Empty<string>())
        {
            if (!Uri.TryCreate(address.Replace("://+", "://localhost").Replace("://*", "://localhost"), UriKind.Absolute, out var uri)
                || uri.Port != port
                || !string.Equals(uri.Scheme, Uri.UriSchemeHttp, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            if (uri.IsLoopback || IPAddress.TryParse(uri.Host, out var ip) && (ip.Equals(IPAddress.Any) || ip.Equals(IPAddress.IPv6Any)))
            {
                return "http://127.0.0.1:" + port + Path;
            }
        }

        // Second pass takes any scheme, such as https, and keeps it. The host is still pinned to
        // 127.0.0.1.
        foreach (var address in addresses ?? Array.Empty<string>())
        {
            if (Uri.TryCreate(address.Replace("://+", "://localhost").Replace("://*", "://localhost"), UriKind.Absolute, out var uri) && uri.Port == port
                && (uri.IsLoopback || IPAddress.TryParse(uri.Host, out var ip) && (ip.Equals(IPAddress.Any) || ip.Equals(IPAddress.IPv6Any))))
            {
                return uri.Scheme + "://127.0.0.1:" + port + Path;
            }
        }

        // With no matching address, plain HTTP on loopback is assumed.
        return "http://127.0.0.1:" + port + Path;
    }
}

using System;
using ModelContextProtocol.Server;

namespace dalnebex.Connect.Api.Mcp;

/// <summary>
/// Adapts <see cref="McpToolProxy.RegisterSession"/> to a per-server
/// registration call that returns a handle ending the session.
/// </summary>
public sealed class McpSessionLifecycleAdapter
{
    private readonly McpToolProxy _proxy;

    public McpSessionLifecycleAdapter(McpToolProxy proxy)
    {
        _proxy = proxy;
    }

    public IDisposable Register(McpServer server)
    {
        // Returns the proxy's handle unchanged, so what disposal ends is decided by
        // RegisterSession.
        return _proxy.RegisterSession(server);
    }
}

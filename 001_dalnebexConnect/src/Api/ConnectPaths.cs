namespace dalnebex.Connect.Api;

/// <summary>Fixed request paths of the gateway's own sockets and endpoints.</summary>
public static class ConnectPaths
{
    /// <summary>The viewer signal socket (<see cref="Workers.WebSocketBridge"/>).</summary>
    public const string WebSocket = "/ws";

    /// <summary>The MCP streamable-HTTP endpoint.</summary>
    public const string Mcp = "/mcp";
}

/// <summary>The session cookies issued in exchange for a query key.</summary>
public static class CookieNames
{
    /// <summary>
    /// Name of the cookie that carries the gateway API key once a query key has been exchanged for
    /// it.
    /// </summary>
    public const string ApiKey = "rv_connect_key";
    public const string DevKey = "rv_connect_dev";
}

/// <summary>Configuration keys (appsettings.json / environment) of the gateway's access keys.</summary>
public static class ConnectSettings
{
    /// <summary>The gateway API key (root <c>ApiKey</c> of appsettings.json).</summary>
    public const string ApiKey = "ApiKey";

    /// <summary>The dev key (<c>Dev.ApiKey</c> of appsettings.json, env <c>Dev__ApiKey</c>).</summary>
    public const string DevApiKey = "Dev:ApiKey";
}

/// <summary>The browser bridge socket of the services bridge (<see cref="Workers.WebViewerBridge"/>).</summary>
public static class BridgeAuth
{
    /// <summary>
    /// ApiPaths.BridgePairing aliases this constant, so changing it moves the bridge socket and its
    /// pairing route together.
    /// </summary>
    public const string WebSocketPath = "/dalnebex.connect/bridge";
}

/// <summary>Routes of the host API addressed by constant.</summary>
public static class ApiPaths
{
    public const string DiscoveryStart = "/api/interfaces/{interfaceId}/discover";
    public const string Import = "/api/interfaces/{interfaceId}/import";
    public const string Bind = "/api/interfaces/{interfaceId}/discover/bind";
    public const string RuntimeConfig = "/api/runtime-config";
    /// <summary>
    /// Aliases of the constants above, so the host API routes cannot drift from the sockets they
    /// name.
    /// </summary>
    public const string Mcp = ConnectPaths.Mcp;
    public const string BridgePairing = BridgeAuth.WebSocketPath; // the browser bridge socket: pairable origins are admitted there
    public const string Studio = "/api/studio";
}

public sealed partial class ApiKeyMiddleware
{
    /// <summary>Header carrying the gateway API key.</summary>
    internal const string HeaderName = ApiKeyHeader;

    /// <summary>Query parameter carrying the gateway API key on a query-key WebSocket.</summary>
    internal const string QueryKey = ApiKeyQueryParameter;

    /// <summary>Configuration key of the dev key.</summary>
    internal const string DevKeyEnvVar = ConnectSettings.DevApiKey;

    /// <summary>
    /// Fetch Metadata request header. "same-origin" marks a request from the gateway's own pages.
    /// "none" marks a user-initiated navigation such as a typed URL.
    /// </summary>
    internal const string FetchSiteHeaderName = "Sec-Fetch-Site";
    internal const string SameOriginFetchSite = "same-origin";
    internal const string NoneFetchSite = "none";
}

using System.Net;

namespace dalnebex.Connect.Api;

using System.Security.Cryptography;
using System.Text;
using dalnebex.Connect.Core;

public sealed partial class ApiKeyMiddleware
{
    /// <summary>
    /// Header and query parameter names are matched without regard to case.
    /// </summary>
    const string ApiKeyHeader = "X-API-Key";
    const string AuthorizationHeader = "Authorization";
    internal const string BearerPrefix = "Bearer ";
    const string ApiKeyQueryParameter = "apikey";
    const string DevKeyHeader = "X-Dev-Key";
    const string DevKeyQueryParameter = "devkey";

    // /health is served without authentication.
    static readonly PathString HealthPath = new("/health");

    // Paths under these prefixes are served only to loopback peers, or to remote
    // clients that hold a dev proof.
    static readonly PathString[] LoopbackOnlyPrefixes = [new("/connect"), new("/dalnebex.connect/bridge")];

    /// <summary>
    /// Requests under this path never take part in the query-key-for-cookie exchange.
    /// </summary>
    static readonly PathString McpPath = new(ConnectPaths.Mcp);

    /// <summary>
    /// Signed session cookie of the form "&lt;expiry unix seconds&gt;.&lt;signature&gt;". The
    /// purpose string is part of the signed message, so a gateway cookie never validates as a dev
    /// cookie, even when both keys are equal.
    /// </summary>
    internal sealed class SessionCookie(string name, string purpose)
    {
        internal static readonly SessionCookie Gateway = new(CookieNames.ApiKey, "api-key");
        internal static readonly SessionCookie Dev = new(CookieNames.DevKey, "dev-key");
        /// <summary>
        /// The expiry is fixed when the cookie is issued. For example, a cookie issued at unix time
        /// 1000 expires at 1000 + 32400 = 33400.
        /// </summary>
        internal static readonly TimeSpan Lifetime = TimeSpan.FromHours(9);
        internal string Name { get; } = name;

        internal void Issue(HttpContext context, string configuredKey)
        {
            var expiresAt = DateTimeOffset.UtcNow.Add(Lifetime);
            // Strict SameSite keeps the cookie off cross-site requests. Secure follows the request
            // scheme, so a plain-HTTP loopback session can still hold the cookie.
            context.Response.Cookies.Append(Name, Encode(configuredKey, expiresAt), new CookieOptions
            {
                HttpOnly = true, SameSite = SameSiteMode.Strict,
                Secure = context.Request.IsHttps, Path = "/",
                Expires = expiresAt, IsEssential = true
            });
        }

        internal bool IsValid(HttpRequest request, string configuredKey)
        {
            // A missing or empty cookie never authenticates.
            if (!request.Cookies.TryGetValue(Name, out var cookie) || string.IsNullOrEmpty(cookie))
                return false;
            var separator = cookie.IndexOf('.');
            // Rejects a value with no '.', a leading '.', an empty signature, or a non-numeric
            // expiry.
            if (separator <= 0 || separator == cookie.Length - 1 || !long.TryParse(
                    cookie.AsSpan(0, separator), out var seconds))
                return false;
            var expiresAt = DateTimeOffset.FromUnixTimeSeconds(seconds);
            // The expiry comes from the cookie itself, but it is covered by the signature below,
            // so editing it breaks the match.
            if (expiresAt <= DateTimeOffset.UtcNow) return false;
            // The signature is recomputed from the configured key, so changing that key
            // invalidates every outstanding cookie.
            var expected = Encoding.UTF8.GetBytes(Sign(configuredKey, expiresAt));
            var presented = Encoding.UTF8.GetBytes(cookie[(separator + 1)..]);
            // Arrays of different lengths compare false.
            return CryptographicOperations.FixedTimeEquals(expected, presented);
        }

        internal string Encode(string configuredKey, DateTimeOffset expiresAt)
            => $"{expiresAt.ToUnixTimeSeconds()}.{Sign(configuredKey, expiresAt)}";

        string Sign(string configuredKey, DateTimeOffset expiresAt)
        {
            // The message is "<purpose>:<seconds>", for example "api-key:33400".
            var message = Encoding.UTF8.GetBytes($"{purpose}:{expiresAt.ToUnixTimeSeconds()}");
            var signature = HMACSHA256.HashData(Encoding.UTF8.GetBytes(configuredKey), message);
            // Base64url without padding. A 32-byte HMAC gives 44 base64 characters including one
            // '=', so the result is 43 characters.
            return Convert.ToBase64String(signature).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        }
    }

    readonly RequestDelegate _next;
    readonly string _apiKey;
    readonly string _devApiKey;
    readonly ILogger<ApiKeyMiddleware> _logger;

    public ApiKeyMiddleware(RequestDelegate next, IConfiguration configuration, ILogger<ApiKeyMiddleware> logger)
    {
        _next = next;
        _logger = logger;
        // A missing setting becomes empty, which disables that grant, because KeysMatch never
        // matches an empty configured key.
        _apiKey = configuration[ConnectSettings.ApiKey] ?? string.Empty;
        _devApiKey = configuration[ConnectSettings.DevApiKey] ?? string.Empty;
    }

    /// <summary>
    /// Authenticates the request, then tags it with the access proof it carried
    /// so downstream capability gates can tell the operator dev grant apart from
    /// plain API-key or loopback clients.
    /// </summary>
    /// <remarks>
    /// <para>
    /// Precedence: a dev proof (header, dev cookie, or dev query on a query-key
    /// WebSocket) wins, but only with the remote dev opt-in. Otherwise an API-key
    /// proof (header, gateway cookie, or query on a query-key WebSocket) applies,
    /// else a loopback peer is tagged as loopback. Remote requests without proof,
    /// or on loopback-only paths without a dev proof, are refused.
    /// </para>
    /// </remarks>
    public async Task InvokeAsync(HttpContext context, ConfigStore configStore)
    {
        var request = context.Request;

        // The health probe stays unauthenticated and untagged.
        if (request.Path.Equals(HealthPath, StringComparison.OrdinalIgnoreCase))
        {
            await _next(context);
            return;
        }

        // This is read on every request, so a change to the remote dev opt-in applies to the next
        // request.
        var devRemoteAllowed = configStore.Config.DevRemoteAllowed;

        // Highest-precedence dev grant (only when opted in): dev header, dev cookie,
        // then the dev query key on a query-key WebSocket.
        var devProof = AuthenticateDev(context, _devApiKey, devRemoteAllowed);

        // API-key grant: key header, gateway cookie, then the query key on a
        // query-key WebSocket. Evaluated independently of the dev grant.
        var apiProof = Authenticate(context, _apiKey);

        var loopbackPeer = IsLoopbackPeer(context);
        // Dev proof outranks API-key proof, and both outrank a bare loopback peer.
        var proof = devProof != ConnectAccessProof.None ? devProof
            : apiProof != ConnectAccessProof.None ? apiProof
            : loopbackPeer ? ConnectAccessProof.Loopback
            : ConnectAccessProof.None;

        // This runs before the refusal check because a document navigation's query key does not
        // count as API-key proof. Authenticate accepts query keys only on WebSocket routes. A
        // match answers with a cookie and a redirect instead of a 401.
        if (TryExchangeQueryKeyForCookie(context, devRemoteAllowed)) return;

        // Loopback peers always pass. Remote peers need some proof, and on loopback-only paths
        // that proof must be a dev proof.
        if (!loopbackPeer && (proof == ConnectAccessProof.None
                              || (IsLoopbackOnlyPath(request.Path) && !ConnectAccess.IsDevProof(proof))))
        {
            LogRefusedDevKeyQuery(context);
            await RejectAsync(context);
            return;
        }

        // Downstream capability gates read the proof from this item. It is set only on requests
        // that reach the next middleware, apart from /health.
        context.Items[ConnectAccess.ProofItemKey] = proof;
        await _next(context);
    }

    static async Task RejectAsync(HttpContext context)
    {
        context.Response.StatusCode = StatusCodes.Status401Unauthorized;
        // Writes a JSON body of {"error":"unauthorized"} with status 401.
        await context.Response.WriteAsJsonAsync(new { error = "unauthorized" });
    }

    void LogRefusedDevKeyQuery(HttpContext context)
    {
        // A warning is logged only for refused requests that carried a devkey query parameter. The
        // query string is redacted before logging.
        if (!context.Request.Query.ContainsKey(DevKeyQueryParameter))
            return;

        _logger.LogWarning(
            "Refused request carrying " + DevKeyQueryParameter + " query key on {Path}{QueryString}",
            context.Request.Path.Value, Program.RedactSensitiveQuery(context.Request.QueryString.Value));
    }

    /// <summary>
    /// True when <paramref name="path"/> lies under one of the loopback-only prefixes.
    /// </summary>
    internal static bool IsLoopbackOnlyPath(PathString path)
    {
        // StartsWithSegments matches whole segments, so "/connect/x" matches but "/connectx" does
        // not.
        foreach (var prefix in LoopbackOnlyPrefixes)
            if (path.StartsWithSegments(prefix, StringComparison.OrdinalIgnoreCase))
                return true;
        return false;
    }

    /// <summary>
    /// Any forwarding header disqualifies the request, even from a loopback socket, because a local
    /// reverse proxy relaying a remote client would otherwise look like loopback.
    /// </summary>
    internal static bool IsLoopbackPeer(HttpContext context)
        => !HasUnconsumedProxyHeaders(context.Request)
           && IsLoopbackAddress(context.Connection.RemoteIpAddress);

    internal static bool IsLoopbackAddress(IPAddress? address)
    {
        if (address is null)
            return false;

        if (IPAddress.IsLoopback(address))
            return true;

        return address.IsIPv4MappedToIPv6 && IPAddress.IsLoopback(address.MapToIPv4());
    }

    internal static bool HasUnconsumedProxyHeaders(HttpRequest request)
    {
        // Only the presence of the header is checked, not its value.
        if (request.Headers.ContainsKey("X-Forwarded-For"))
            return true;

        return request.Headers.ContainsKey("Forwarded");
    }

    /// <summary>
    /// API-key-only access proof: the key via the <c>X-API-Key</c> or Bearer header,
    /// a valid gateway cookie, or the query key on a query-key WebSocket.
    /// A pure dev key is never accepted here.
    /// Key comparisons are constant-time.
    /// </summary>
    internal static ConnectAccessProof Authenticate(HttpContext context, string configuredKey)
    {
        // An empty configured key means no API-key proof is ever granted.
        if (string.IsNullOrEmpty(configuredKey))
            return ConnectAccessProof.None;

        var request = context.Request;

        // A request carrying the key in a header (curl, server-to-server
        // clients, API consumers).
        if (MatchesHeader(request, configuredKey))
            return ConnectAccessProof.Header;

        // The gateway cookie is issued after a document navigation carried the
        // query key, so later requests need not replay the key.
        if (SessionCookie.Gateway.IsValid(request, configuredKey))
            return ConnectAccessProof.Cookie;

        // A query key outside the WebSocket routes falls through to None here.
        if (IsQueryKeyWebSocket(context) && MatchesQuery(request, configuredKey))
            return ConnectAccessProof.Query;

        return ConnectAccessProof.None;
    }

    /// <summary>
    /// Checks only the header forms, never the cookie or the query key.
    /// </summary>
    internal static bool TryAuthenticate(HttpRequest request, string configuredKey)
        // Exposed for call sites that do not need adoption of the browser cookie.
        => MatchesHeader(request, configuredKey);

    static bool MatchesHeader(HttpRequest request, string configuredKey)
    {
        // A repeated header joins its values with commas, so it does not match.
        if (request.Headers.TryGetValue(ApiKeyHeader, out var headerKey)
            && KeysMatch(configuredKey, headerKey.ToString()))
            return true;

        if (request.Headers.TryGetValue(AuthorizationHeader, out var authorization))
        {
            var value = authorization.ToString();
            // The "Bearer " prefix is case-insensitive, and whitespace around the token is
            // trimmed.
            if (value.StartsWith(BearerPrefix, StringComparison.OrdinalIgnoreCase)
                && KeysMatch(configuredKey, value[BearerPrefix.Length..].Trim()))
                return true;
        }
        return false;
    }

    static bool MatchesQuery(HttpRequest request, string configuredKey)
        => request.Query.TryGetValue(ApiKeyQueryParameter, out var queryKey)
            && KeysMatch(configuredKey, queryKey.ToString());

    // Query-key access is confined to the WebSocket upgrade routes below. Any
    // other request still needs the header or a cookie issued by a prior
    // query-key document navigation.
    static bool IsQueryKeyWebSocket(HttpContext context)
        => context.WebSockets.IsWebSocketRequest && (
            context.Request.Path.Equals(ConnectPaths.WebSocket, StringComparison.OrdinalIgnoreCase)
            || context.Request.Path.Equals(ConnectPaths.Mcp, StringComparison.OrdinalIgnoreCase)
            || context.Request.Path.Equals(BridgeAuth.WebSocketPath, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Dev access proof: a valid dev key via the <c>X-Dev-Key</c> header, a valid
    /// dev cookie, or the dev query key on a query-key WebSocket — but only when
    /// remote dev access is allowed.
    /// Key comparisons are constant-time.
    /// </summary>
    internal static ConnectAccessProof AuthenticateDev(HttpContext context, string configuredDevKey, bool devRemoteAllowed)
    {
        // Without the opt-in, a correct dev key still yields no proof.
        if (!devRemoteAllowed || string.IsNullOrEmpty(configuredDevKey))
            return ConnectAccessProof.None;

        var request = context.Request;

        if (request.Headers.TryGetValue(DevKeyHeader, out var headerKey)
            && KeysMatch(configuredDevKey, headerKey.ToString()))
            return ConnectAccessProof.DevHeader;

        // The dev session cookie is issued after a document navigation carried
        // the dev query key.
        if (SessionCookie.Dev.IsValid(request, configuredDevKey))
            return ConnectAccessProof.DevCookie;

        // The dev query key is accepted only on the query-key WebSocket routes.
        if (IsQueryKeyWebSocket(context) && MatchesDevQuery(request, configuredDevKey))
            return ConnectAccessProof.DevQuery;

        return ConnectAccessProof.None;
    }

    internal static bool PresentsGatewayKey(
        HttpContext context, string configuredKey)
    {
        // This repeats the gateway-key conditions of TryExchangeQueryKeyForCookie, so callers
        // agree with what the exchange would accept.
        if (string.IsNullOrEmpty(configuredKey))
            return false;
        if (Authenticate(context, configuredKey) != ConnectAccessProof.None)
            return true;

        // A GET document navigation carrying the gateway query key outside the
        // MCP and loopback-only paths also counts as presenting the key.
        if (!context.WebSockets.IsWebSocketRequest
            && HttpMethods.IsGet(context.Request.Method)
            && !context.Request.Path.StartsWithSegments(
                McpPath, StringComparison.OrdinalIgnoreCase)
            && !IsLoopbackOnlyPath(context.Request.Path)
            && IsDocumentNavigation(context.Request)
            && MatchesQuery(context.Request, configuredKey))
            return true;

        return false;
    }

    internal static bool HasDevKeyProof(HttpContext context, string configuredDevKey, bool devRemoteAllowed)
        => AuthenticateDev(context, configuredDevKey, devRemoteAllowed) != ConnectAccessProof.None;

    /// <summary>
    /// True when this GET browser document request carries a valid dev query key
    /// and remote dev access is allowed.
    /// </summary>
    internal static bool PresentsDevKeyNavigation(
        HttpContext context, string configuredDevKey, bool devRemoteAllowed)
    {
        if (!devRemoteAllowed || string.IsNullOrEmpty(configuredDevKey))
            return false;
        var request = context.Request;
        return HttpMethods.IsGet(request.Method)
            && !context.WebSockets.IsWebSocketRequest
            && IsDocumentNavigation(request)
            && MatchesDevQuery(request, configuredDevKey);
    }

    /// <summary>
    /// The lookup is case-insensitive, and a repeated devkey joins with commas and fails the match.
    /// </summary>
    static bool MatchesDevQuery(HttpRequest request, string configuredDevKey)
        => request.Query.TryGetValue(DevKeyQueryParameter, out var devKey)
            && KeysMatch(configuredDevKey, devKey.ToString());

    internal static bool KeysMatch(string configuredKey, string presentedKey)
    {
        // An empty value on either side never matches, so an unset key cannot be satisfied by an
        // empty header or query.
        if (string.IsNullOrEmpty(configuredKey) || string.IsNullOrEmpty(presentedKey))
            return false;

        return CryptographicOperations.FixedTimeEquals(
            Encoding.UTF8.GetBytes(configuredKey),
            Encoding.UTF8.GetBytes(presentedKey));
    }

    /// <summary>
    /// A GET browser document navigation (outside the MCP path) that carries a
    /// valid dev or gateway query key gets the matching session cookie and is
    /// redirected to the same document without the keys.
    /// </summary>
    bool TryExchangeQueryKeyForCookie(HttpContext context, bool devRemoteAllowed)
    {
        var request = context.Request;
        // Only GET navigations that are not WebSocket requests are exchanged, so API calls and
        // form posts keep their query untouched.
        if (context.WebSockets.IsWebSocketRequest || !HttpMethods.IsGet(request.Method))
            return false;
        if (request.Path.StartsWithSegments(McpPath, StringComparison.OrdinalIgnoreCase)
            || !IsDocumentNavigation(request))
            return false;
        // Dev query key exchange: issues the dev session cookie, then redirects to
        // the same document with the query keys stripped.
        if (devRemoteAllowed && MatchesDevQuery(request, _devApiKey ?? string.Empty))
        {
            // The dev exchange is checked first, so a URL carrying both keys yields only the dev
            // cookie. The redirect strips both keys anyway.
            SessionCookie.Dev.Issue(context, _devApiKey!);
            RedirectWithoutKeys(context);
            return true;
        }

        // Gateway query key exchange, never on loopback-only paths.
        if (string.IsNullOrEmpty(_apiKey) || IsLoopbackOnlyPath(request.Path)
            || !MatchesQuery(request, _apiKey))
            return false;

        // A gateway cookie is never issued on loopback-only paths, matching PresentsGatewayKey.
        SessionCookie.Gateway.Issue(context, _apiKey);
        RedirectWithoutKeys(context);
        return true;
    }

    /// <summary>
    /// Redirect back to the same document with both gateway and dev query keys
    /// removed; later requests rely on the issued cookie.
    /// </summary>
    static void RedirectWithoutKeys(HttpContext context)
    {
        var request = context.Request;
        // PathBase is kept so the redirect works when the app is mounted under a sub-path. A false
        // permanent flag gives a 302.
        context.Response.Redirect(request.PathBase + request.Path + StripKeys(request.Query), false);
    }

    static bool IsDocumentNavigation(HttpRequest request)
    {
        // Fetch metadata is preferred when present. Otherwise an Accept header naming text/html
        // counts as a document request.
        if (request.Headers.TryGetValue("Sec-Fetch-Dest", out var dest))
            return string.Equals(dest.ToString(), "document", StringComparison.OrdinalIgnoreCase);
        return request.Headers.Accept.ToString().Contains("text/html", StringComparison.OrdinalIgnoreCase);
    }

    static string StripKeys(IQueryCollection query)
    {
        // Repeated parameters stay as separate pairs, for example "?a=1&apikey=k&a=2" becomes
        // "?a=1&a=2". A null value is written as "a=".
        var pairs = query
            .Where(pair => !string.Equals(pair.Key, ApiKeyQueryParameter, StringComparison.OrdinalIgnoreCase)
                && !string.Equals(pair.Key, DevKeyQueryParameter, StringComparison.OrdinalIgnoreCase))
            .SelectMany(pair => pair.Value.Cast<string?>()
                .Select(value => Uri.EscapeDataString(pair.Key) + "="
                    + Uri.EscapeDataString(value ?? string.Empty)))
            .ToArray();
        // With no parameters left, the redirect carries no "?".
        return pairs.Length == 0 ? string.Empty : "?" + string.Join('&', pairs);
    }
}

using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using dalnebex.Connect.Api;
using dalnebex.Connect.Core;

namespace dalnebex.Connect.Security;

/// <summary>The single pre-endpoint trust boundary for all connector HTTP/WebSocket
/// protocols. Preflight and the runtime configuration stay open. Protocol routes go through
/// origin admission and host access. Other requests are classified by Origin or fetch site, and
/// callers without a key must reach an allowed host.</summary>
public sealed class RequestGate
{
    /// <summary>Repeat rejections of the same path+origin are logged at most once per interval, so a
    /// refused browser cannot spin an endless warning loop or flood the log.</summary>
    private static readonly TimeSpan LogInterval = TimeSpan.FromSeconds(10);
    /// <summary>
    /// Caps the distinct keys tracked, so varied paths or origins cannot grow the map without
    /// bound.
    /// </summary>
    private const int MaxLogKeys = 256;

    private readonly OriginPolicy _policy;
    private readonly ConfigStore _store;
    private readonly EmbeddedShellAssets? _shell;
    private readonly ILogger _logger;
    private readonly string? _apiKey;
    private readonly string? _devApiKey;
    private readonly bool _pairingEnabled;
    private readonly System.Collections.Concurrent.ConcurrentDictionary<string, DateTimeOffset> _logged =
        new(StringComparer.Ordinal);

    public RequestGate(OriginPolicy policy, ConfigStore store, EmbeddedShellAssets shell,
        ILogger logger, string? apiKey, string? devApiKey, bool pairingEnabled)
    {
        _policy = policy;
        _store = store;
        _shell = shell;
        _logger = logger;
        _apiKey = apiKey;
        _devApiKey = devApiKey;
        _pairingEnabled = pairingEnabled;
    }

    internal static bool IsAlwaysOpen(HttpRequest request) =>
        HttpMethods.IsOptions(request.Method) ||
        request.Path.Equals(ApiPaths.RuntimeConfig, StringComparison.OrdinalIgnoreCase);

    internal bool IsStaticShell(HttpRequest request) =>
        (HttpMethods.IsGet(request.Method) || HttpMethods.IsHead(request.Method)) &&
        (request.Path.Equals("/", StringComparison.Ordinal) ||
         request.Path.Equals("/index.html", StringComparison.OrdinalIgnoreCase) ||
         (_shell?.Contains(request.Path) ?? false));

    public async Task InvokeAsync(HttpContext context, RequestDelegate next)
    {
        var request = context.Request;
        // Bypasses origin and host checks entirely, including the gateway-key host check below.
        if (IsAlwaysOpen(request))
        {
            await next(context);
            return;
        }
        var mcpRoute = request.Path.StartsWithSegments(ApiPaths.Mcp);
        var bridgePairingRoute = request.Path.StartsWithSegments(ApiPaths.BridgePairing);
        var studioRoute = request.Path.StartsWithSegments(ApiPaths.Studio);
        // Protocol routes skip the classification below and set OriginAdmission themselves.
        var protocolRoute = mcpRoute || bridgePairingRoute;
        var origin = request.Headers.Origin.Count > 0 ? request.Headers.Origin.ToString() : null;
        var devKeyProof = ApiKeyMiddleware.HasDevKeyProof(context, _devApiKey, _store.Config.DevRemoteAllowed);

        if (protocolRoute)
        {
            if (!AdmitProtocolRoute(context, bridgePairingRoute, origin, devKeyProof))
                return;
            await next(context);
            return;
        }

        // Classify even operator-key callers, so a foreign browser artifact is rejected.
        var admission = OriginReason.NoOrigin;
        string? normalizedOrigin = null;
        // Static shell requests never enter these branches, so their admission stays NoOrigin.
        if (devKeyProof && origin != null && !IsStaticShell(request))
        {
            normalizedOrigin = Program.NormalizeOrigin(origin);
            // A same-host origin is admitted before the policy is consulted.
            if (OriginPolicy.IsSameHostOrigin(origin, request.Host))
                admission = OriginReason.SameOrigin;
            else
            {
                admission = _policy.Classify(origin, request.Host, request.Scheme,
                    allowSameOrigin: true, includePaired: true);
                // Official web origins may still reach the FMU trust route.
                if (!studioRoute && admission == OriginReason.Rejected && IsOfficialTrustRoute(request, normalizedOrigin))
                    admission = OriginReason.Configured;
                if (admission == OriginReason.Rejected)
                {
                    Reject(context, "browser origin denied", origin);
                    return;
                }
            }
        }
        // An operator-key caller without an Origin is still refused when the browser reports a
        // cross-site fetch.
        else if (devKeyProof && origin == null && !IsStaticShell(request) &&
            request.Headers[ApiKeyMiddleware.FetchSiteHeaderName].ToString() is { Length: > 0 } raw)
        {
            // Only the same-origin and none fetch sites pass. A missing fetch-site header is not
            // checked here.
            if (raw != ApiKeyMiddleware.SameOriginFetchSite && raw != ApiKeyMiddleware.NoneFetchSite)
            {
                Reject(context, "cross-site browser request", origin);
                return;
            }
        }
        else if (!devKeyProof && !IsStaticShell(request))
        {
            var fetchSite = request.Headers[ApiKeyMiddleware.FetchSiteHeaderName].ToString();
            if (origin != null)
            {
                admission = _policy.Classify(origin, request.Host, request.Scheme,
                    allowSameOrigin: true, includePaired: true);
                normalizedOrigin = Program.NormalizeOrigin(origin);
                // Official web origins may still reach the FMU trust route.
                if (!studioRoute && admission == OriginReason.Rejected && IsOfficialTrustRoute(request, normalizedOrigin))
                    admission = OriginReason.Configured;
            }
            else if (fetchSite.Length > 0)
            {
                var sameSite = fetchSite == ApiKeyMiddleware.SameOriginFetchSite ||
                    fetchSite == ApiKeyMiddleware.NoneFetchSite;
                admission = sameSite ? OriginReason.SameOrigin : OriginReason.Rejected;
            }
            if (admission == OriginReason.Rejected)
            {
                Reject(context, "cross-site browser request", origin);
                return;
            }
        }
        else if (origin != null)
            normalizedOrigin = Program.NormalizeOrigin(origin);

        // Callers without an operator or gateway key must reach an allowed host.
        if (!devKeyProof && !ApiKeyMiddleware.PresentsGatewayKey(context, _apiKey) &&
            !ApiKeyMiddleware.PresentsDevKeyNavigation(context, _devApiKey, _store.Config.DevRemoteAllowed))
        {
            if (!_policy.IsHostAllowed(request.Host))
            {
                Reject(context, "gateway key required", origin);
                return;
            }
        }

        // Only admitted requests store an admission. Rejected requests return before this point.
        context.Items[OriginAdmission.ItemKey] = new OriginAdmission(normalizedOrigin, admission);
        await next(context);
    }

    /// <summary>Admits the protocol routes. A denied origin only passes as a pairable Bridge
    /// WebSocket upgrade. Host access is enforced unless the operator dev key is proven or remote
    /// MCP clients are allowed.</summary>
    private bool AdmitProtocolRoute(HttpContext context, bool isWebViewer, string? originHeader, bool hasDevProof)
    {
        var request = context.Request;
        // Paired origins are counted only on the Bridge pairing route.
        var classified = _policy.Classify(originHeader, request.Host, request.Scheme, isWebViewer,
            includePaired: isWebViewer);
        var normalizedOrigin = Program.NormalizeOrigin(originHeader);
        if (classified == OriginReason.Rejected)
        {
            // Off the Bridge pairing route, or with pairing disabled, there is no pairing
            // candidate.
            var webViewerPairingOrigin = isWebViewer && _pairingEnabled ? normalizedOrigin : null;
            if (BridgePairingService.IsPairableOrigin(webViewerPairingOrigin) &&
                BridgePairingEndpoint.IsWebSocketUpgrade(request))
            {
                // The request continues with a Rejected classification, and the endpoint reads the
                // candidate from Items.
                context.Items[BridgePairingEndpoint.PairingCandidateKey] = webViewerPairingOrigin!;
            }
            else
            {
                Reject(context, "protocol client origin denied", originHeader);
                return false;
            }
        }
        // MCP skips the host check when remote MCP clients are allowed. Bridge pairing always
        // needs host access or dev-key proof.
        var requiresHostAccess = isWebViewer || !_store.Config.McpClientRemoteAllowed;
        if (requiresHostAccess && !hasDevProof && !_policy.IsHostAllowed(request.Host))
        {
            Reject(context, "gateway key required", originHeader);
            return false;
        }
        context.Items[OriginAdmission.ItemKey] = new OriginAdmission(normalizedOrigin, classified);
        return true;
    }

    private static bool IsOfficialTrustRoute(HttpRequest request, string? origin) =>
        origin != null && OriginPolicy.IsFmuTrustPath(request.Path) &&
        (HttpMethods.IsPost(request.Method) || HttpMethods.IsDelete(request.Method)) &&
        OriginPolicy.IsOfficialWebOrigin(origin);

    private void Reject(HttpContext context, string why, string? originHeader)
    {
        // The 403 is set before any throttling, so suppression only affects logging, never the
        // response.
        context.Response.StatusCode = StatusCodes.Status403Forbidden;
        // Log once per distinct rejection, then stay quiet for LogInterval. A refused browser caused
        // by a misconfiguration cannot stop retrying, so without this a single config mistake becomes
        // an endless warning loop or a log flood.
        var path = context.Request.Path.Value ?? string.Empty;
        var host = context.Request.Host.Value;
        // Newline separators keep a path and origin from merging into another pair's key.
        var key = $"{path}\n{originHeader}\n{host}";
        var now = DateTimeOffset.UtcNow;
        // When full, entries older than LogInterval are swept first. If the map is still full,
        // this rejection goes unlogged.
        if (_logged.Count >= MaxLogKeys)
        {
            foreach (var entry in _logged.Where(e => now - e.Value > LogInterval).Select(e => e.Key).ToList())
                _logged.TryRemove(entry, out _);
            if (_logged.Count >= MaxLogKeys)
                return;
        }
        if (_logged.TryGetValue(key, out var last) && now - last < LogInterval)
            return;
        _logged[key] = now;
        _logger.LogWarning("Request rejected: {Path} ({Reason}; Origin={Origin}, Host={Host})",
            path, why, Program.RedactSensitiveQuery(originHeader), host);
    }
}

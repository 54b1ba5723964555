/*
 * Serves a synced static client build from a data directory and passes every other request on to
 * the rest of the pipeline. The active build root comes from the sync manifest's BuildGeneration.
 * Each root is checked once with Validate and then remembered in a dictionary that all requests
 * share. A file is served only if it is listed in the manifest under "client/" and its SHA-256
 * digest matches the listed hash; otherwise the response is 404. Extensionless, non-reserved paths
 * asking for HTML fall back to index.html.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Microsoft.AspNetCore.StaticFiles;
using System.Collections.Concurrent;
using System.Security.Cryptography;


namespace dalnebex.Connect.Delivery;

/// <summary>Serves the repository's hash-verified local static app build, with explicit SPA fallback.</summary>
public static partial class LocalBuildFiles
{
    /// <summary>Checks the whole build directory for links, a missing index page, rejected paths and source references.</summary>
    public static void Validate(string root)
    {
        DeliveryPaths.NoLinks(root);
        if (!File.Exists(Path.Combine(root, "index.html"))) throw new IOException("Missing local index.html.");
        foreach (var file in DeliveryPaths.Files(root))
        {
            var relative = Path.GetRelativePath(root, file);
            // Backslashes are turned into forward slashes so the segment check also works on
            // Windows separators. Any dot-prefixed segment, a .map file or a source extension
            // rejects the whole build.
            if (HasRejectedDotSegment(relative.Replace('\\', '/')) || Path.GetExtension(file).Equals(".map", StringComparison.OrdinalIgnoreCase) || IsSourceExtension(file)) throw new IOException("Local build contains a rejected path or extension.");
            // Only .js, .mjs and .html files are read in full. For example, a bundle containing
            // "sourceMappingURL=app.js.map" makes Validate throw.
            if ((Path.GetExtension(file) is ".js" or ".mjs" or ".html") && System.Text.RegularExpressions.Regex.IsMatch(File.ReadAllText(file), @"sourceMappingURL|webpack://|/src/", System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.CultureInvariant)) throw new IOException("Local build contains source-map or source references.");
        }
    }
    /// <summary>
    /// First path segments that belong to other parts of the app. They are compared
    /// case-insensitively, so "/API/x" counts as reserved.
    /// </summary>
    private static readonly HashSet<string> Reserved = new(StringComparer.OrdinalIgnoreCase) { "api", "ws", "healthz", "discovery", "group-management", "media", "configuration", "camera", "robot-detection", "robot-runtime", "training", "automation", "configuration-agent", "git", "webrtc", "replay", "workstation-gateway", "hmi", "oee", "mqtt", "connect", "usage", "mcp", "openapi.json", ".well-known" };
    /// <summary>
    /// ".well-known" is allowed only as a directory in front of an image file. So
    /// ".well-known/logo.png" passes, while ".well-known/config.json", a bare ".well-known" and
    /// "a/.env" are rejected.
    /// </summary>
    private static bool HasRejectedDotSegment(string path) { var parts = path.Split('/', StringSplitOptions.RemoveEmptyEntries); var image = new[] { ".jpg", ".png", ".svg", ".webp" }.Contains(Path.GetExtension(parts.LastOrDefault() ?? ""), StringComparer.OrdinalIgnoreCase); return parts.Where((part, index) => part.StartsWith('.') && !(part == ".well-known" && index < parts.Length - 1 && image)).Any(); }
    private static bool IsSourceExtension(string path) => new[] { ".ts", ".tsx", ".jsx", ".cs" }.Contains(Path.GetExtension(path), StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Only the first segment counts. "/" gives an empty segment, which is not reserved.
    /// </summary>
    public static bool IsReserved(string path) => Reserved.Contains(path.TrimStart('/').Split('/')[0]);
    /// <summary>
    /// "/dashboard/42" can fall back to index.html. "/dashboard/app.js" and "/assets/x" cannot.
    /// </summary>
    public static bool CanFallback(string path) => IsSafeRequest(path) && !IsReserved(path) && !path.StartsWith("/assets", StringComparison.OrdinalIgnoreCase) && !Path.HasExtension(path);
    public static string? ActiveRoot(string target, string dataRoot, bool validate = true) => RootOf(RepoSync.ReadManifest(target), dataRoot, validate);
    private static string? RootOf(SyncManifest? manifest, string dataRoot, bool validate)
    {
        // The "D" format requires 32 hex digits with hyphens. A missing or differently formatted
        // generation yields null, which callers turn into 404 or false.
        if (manifest?.BuildGeneration is not { } generation || !Guid.TryParseExact(generation, "D", out _)) return null;
        // dataRoot is made absolute so that the root matches the fully resolved candidate paths in
        // the containment check.
        var root = Path.Combine(Path.GetFullPath(dataRoot), caa.fqz.BcO(), caa.fqz.Bco(), generation);
        // The per-request callers pass false and rely on the validation cached in UseLocalBuild
        // instead.
        if (validate) Validate(root);
        return root;
    }
    public static bool ContainsAsset(string target, string dataRoot, string relative)
    {
        // The relative asset path has no leading slash, so one is prepended to apply the same
        // check that requests get.
        if (!IsSafeRequest("/" + relative)) return false;
        try
        {
            var manifest = RepoSync.ReadManifest(target);
            var root = RootOf(manifest, dataRoot, false);
            // The asset must be listed in the manifest, with an exact ordinal match after the
            // "client/" prefix.
            if (root is null || !manifest!.Files.Any(f => f.Path == "client/" + relative)) return false;
            var full = Path.Combine(root, relative);
            DeliveryPaths.NoLinks(full);
            return File.Exists(full);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Text.Json.JsonException) { return false; }
    }
    /// <summary>Adds a path-bounded local serving layer after every configured API or delivery route.</summary>
    public static void UseLocalBuild(this WebApplication app, string target, string dataRoot)
    {
        var contentTypes = new FileExtensionContentTypeProvider();
        // Keyed by root, so a new build generation gets a fresh Validate.
        var verified = new ConcurrentDictionary<string, bool>(StringComparer.Ordinal);
        app.Use(async (context, next) =>
        {
            var path = context.Request.Path.Value ?? "/";
            var endpoint = context.GetEndpoint();
            var explicitEndpoint = endpoint is not null;
            var prefixRoute = IsEndpointPrefix(app, path);
            var repositoryAsset = context.Request.Path.StartsWithSegments("/client-assets", StringComparison.OrdinalIgnoreCase);
            var explicitPrefix = IsReserved(path) && !repositoryAsset;
            // The request goes on to later middleware if it matched an endpoint, its first segment
            // is a literal route prefix or reserved, it is an /assets path not in the manifest, or
            // it is under /client or /static. /assets files listed in the manifest are served
            // here.
            if (explicitEndpoint || prefixRoute || explicitPrefix || (context.Request.Path.StartsWithSegments("/assets") && !ContainsAsset(target, dataRoot, path.TrimStart('/'))) || context.Request.Path.StartsWithSegments("/client") || context.Request.Path.StartsWithSegments("/static"))
            {
                await next(context);
                return;
            }

            var request = context.Request.Path.Value ?? "/";
            // Methods other than GET and HEAD get 404 rather than 405.
            if (!IsSafeRequest(request) || (!HttpMethods.IsGet(context.Request.Method) && !HttpMethods.IsHead(context.Request.Method)))
            {
                context.Response.StatusCode = StatusCodes.Status404NotFound;
                return;
            }

            try
            {
                var manifest = RepoSync.ReadManifest(target);
                var root = RootOf(manifest, dataRoot, false);
                if (root is null)
                {
                    context.Response.StatusCode = StatusCodes.Status404NotFound;
                    return;
                }
                // If Validate throws, the catch below returns 404 and the root is not cached, so
                // the next request validates again.
                if (!verified.ContainsKey(root))
                {
                    Validate(root);
                    verified.TryAdd(root, true);
                }
                // GetFullPath resolves ".." segments. The separator in the prefix check stops a
                // sibling such as "root-other" from matching. For example, with root /d/x the
                // request "/../y" resolves to /d/y and is rejected.
                var candidate = Path.GetFullPath(Path.Combine(root, request.TrimStart('/')));
                if (!candidate.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase) && candidate != root)
                {
                    context.Response.StatusCode = StatusCodes.Status404NotFound;
                    return;
                }
                DeliveryPaths.NoLinks(candidate);
                // A browser navigation to /settings with Accept text/html gets index.html. A fetch
                // of the same path with Accept application/json gets 404.
                if (!File.Exists(candidate) && CanFallback(request) && (request == "/" || context.Request.Headers.Accept.Any(a => a?.Contains("text/html", StringComparison.OrdinalIgnoreCase) == true))) candidate = Path.Combine(root, "index.html");
                if (!File.Exists(candidate)) { context.Response.StatusCode = StatusCodes.Status404NotFound; return; }
                // Checked again because candidate may now point to index.html.
                DeliveryPaths.NoLinks(candidate);
                var relative = "client/" + Path.GetRelativePath(root, candidate).Replace('\\', '/');
                // Manifest paths use forward slashes and the "client/" prefix. A file on disk that
                // is missing from the manifest gets 404.
                var expected = manifest?.Files.FirstOrDefault(f => f.Path == relative)?.Hash;
                if (expected is null) { context.Response.StatusCode = StatusCodes.Status404NotFound; return; }
                using var file = new FileStream(candidate, FileMode.Open, FileAccess.Read, FileShare.Read);
                // The digest is lowercase hex and is compared ordinally, so it only matches
                // manifest hashes stored in lowercase.
                var digest = Convert.ToHexString(SHA256.HashData(file)).ToLowerInvariant();
                if (digest != expected) { context.Response.StatusCode = StatusCodes.Status404NotFound; return; }
                // Hashing read the stream to its end, so it is rewound before the body is copied.
                file.Position = 0;
                contentTypes.TryGetContentType(candidate, out var type);
                context.Response.ContentType = type ?? "application/octet-stream";
                // Only paths starting with "/assets/" (case-sensitive) get a one-year immutable
                // cache. Everything else, including the index.html fallback, is no-store.
                context.Response.Headers.CacheControl = request.StartsWith("/assets/", StringComparison.Ordinal) ? "public,max-age=31536000,immutable" : "no-store";
                // The cookie is set only on HTML responses. It is marked Secure only when the
                // request came over HTTPS.
                if (candidate.EndsWith(".html", StringComparison.OrdinalIgnoreCase)) context.Response.Cookies.Append("__Host-rv-connect-csrf", "1", new CookieOptions { Path = "/", SameSite = SameSiteMode.Strict, Secure = context.Request.IsHttps, IsEssential = true });
                context.Response.ContentLength = file.Length;
                // HEAD responses carry the headers and length but no body.
                if (!HttpMethods.IsHead(context.Request.Method)) await file.CopyToAsync(context.Response.Body, context.RequestAborted);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Text.Json.JsonException)
            {
                // I/O, access and manifest JSON errors all become 404.
                context.Response.StatusCode = StatusCodes.Status404NotFound;
            }
        });
    }
    /// <summary>Tells whether the path's first segment is the literal first segment of a mapped route.</summary>
    public static bool IsEndpointPrefix(WebApplication app, string path)
    {
        // "/robots/7" gives "robots", and "/" gives an empty string.
        var prefix = path.TrimStart('/').Split('/')[0];
        // Route parameters such as "{id}" are skipped as first segments. A literal route
        // "/robots/{id}" makes every "/robots/..." request pass through. The endpoints are
        // enumerated on every call.
        return ((IEndpointRouteBuilder)app).DataSources.SelectMany(s => s.Endpoints).OfType<RouteEndpoint>().Select(e => e.RoutePattern.RawText?.TrimStart('/').Split('/')[0]).Any(p => p is not null && !p.StartsWith('{') && p.Equals(prefix, StringComparison.OrdinalIgnoreCase));
    }
}

/// <summary>
/// Each Files entry pairs a "client/"-prefixed path with the hash that UseLocalBuild compares
/// against the served file's lowercase SHA-256 hex digest.
/// </summary>
public sealed record SyncManifest(int Version, string Transaction, string BuildGeneration, IReadOnlyList<SyncFile> Files);
public sealed record SyncFile(string Path, string Hash, string Revision);

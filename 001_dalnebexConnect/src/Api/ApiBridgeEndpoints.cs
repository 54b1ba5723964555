using System;
using System.Diagnostics;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using dalnebex.Connect.Config;
using dalnebex.Connect.Core;
using dalnebex.Connect.Protocols.RestApi;
using dalnebex.Connect.Security;
using dalnebex.Connect.Workers;

namespace dalnebex.Connect.Api;

/// <summary>
/// A dedicated local surface. Forwarded REST responses with unknown MIME type
/// are served as downloads and cannot execute in the UI realm.
/// </summary>
public static partial class ApiBridgeEndpoints
{
    public static void UseApiBridgeHeaders(this WebApplication app)
    {
        // One timing log line for every /bridge request: interface route value, raw path,
        // status and duration; the duration covers a streaming body's full write.
        app.Use(async (context, next) =>
        {
            // Non-bridge requests get neither the timing line nor the headers set below.
            if (!context.Request.Path.StartsWithSegments(FixedString.BridgePathPrefix)) { await next(context); return; }
            var timer = Stopwatch.StartNew();
            // This runs just before the headers are sent, so rate-limit headers added by the
            // endpoint are already there to list.
            context.Response.OnStarting(() =>
            {
                Protect(context.Response);
                if (context.RequestServices.GetRequiredService<OriginPolicy>().IsCorsOriginAllowed(context.Request.Headers.Origin.ToString()))
                {
                    // These headers are exposed only for allowed origins. Otherwise browser
                    // scripts cannot read these non-safelisted headers.
                    var exposed = context.Response.Headers.Keys.Where(IsRateLimitHeader).Concat(new[] { FixedString.AiProofHeaderName, FixedString.XConnectKeyLowercase });
                    context.Response.Headers.AccessControlExposeHeaders = string.Join(FixedString.CommaSeparator, exposed);
                }
                return Task.CompletedTask;
            });
            // In finally so a throwing or aborted stream still logs its duration;
            // the exception still propagates.
            try { await next(context); }
            finally
            {
                // Proof logs as 0 when the endpoint set none. The route value is null when no
                // route matched.
                app.Logger.LogInformation(FixedString.BridgeTimingAccessLogFormat,
                    context.Request.RouteValues[FixedString.InterfaceParameterName], RawPath(context.Request), context.Response.StatusCode,
                    timer.ElapsedMilliseconds,
                    context.Items.TryGetValue(FixedString.AiProofItemKey, out var proof) ? proof : 0L);
            }
        });
    }

    public static void MapApiBridgeEndpoints(this WebApplication app)
    {
        app.MapGet(FixedString.BridgeRoutePattern, ForwardAsync);
    }

    // The EXACT incoming path: workers match their literal base path and the
    // catch-all is decoded only once. Never derive this from normalized Request.Path.
    private static string RawPath(HttpRequest request)
    {
        var rawTarget = request.HttpContext.Features.Get<IHttpRequestFeature>()?.RawTarget;
        if (string.IsNullOrEmpty(rawTarget))
        {
            // This fallback rebuilds the path in escaped form, so it may not match the literal
            // target byte for byte.
            var path = request.PathBase.Add(request.Path).ToUriComponent();
            rawTarget = path;
        }
        else if (rawTarget[0] != '/')
        {
            // Origin-form targets only; absolute-form/proxy requests get no path.
            return FixedString.Empty;
        }
        // Only the first '?' splits, so "/a/b?x=1?y" gives "/a/b".
        return rawTarget.Split('?', 2)[0];
    }

    private static bool IsRateLimitHeader(string name) => name.StartsWith(FixedString.RateLimitHeaderPrefix, StringComparison.OrdinalIgnoreCase);

    // The browser must render some upstream formats offline, but SVG can
    // execute script and run in the UI realm. Unknown/dangerous types use an
    // octet-stream download disposition.
    private static bool IsPassiveContent(string? type) => type?.ToLowerInvariant() is FixedString.ApplicationJsonMime or FixedString.ApplicationJsonUtf8Mime or FixedString.TextJsonMime or FixedString.TextPlainMime or FixedString.TextPlainUtf8Mime or FixedString.ImagePngMime or FixedString.ImageJpegMime or FixedString.ImageGifMime or FixedString.ImageWebpMime or FixedString.ApplicationPdfMime;

    private static void Protect(HttpResponse response)
    {
        response.Headers.XContentTypeOptions = FixedString.NoSniffHeaderValue;
        // This is applied in OnStarting and again after Clear, since Clear discards headers
        // already set.
        response.Headers.ContentSecurityPolicy = FixedString.ParentFrameAncestorsCsp;
    }

    private static Task ErrorAsync(HttpContext context, int status, string error)
    {
        // Clear throws if the response has already started, so this only works before anything is
        // sent.
        context.Response.Clear();
        context.Response.StatusCode = status;
        Protect(context.Response);
        return context.Response.WriteAsJsonAsync(new { error }, context.RequestAborted);
    }
}

using System.Diagnostics.CodeAnalysis;
using System.Net;
using System.IO.Compression;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.ResponseCompression;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Microsoft.Net.Http.Headers;
using dalnebex.Connect.Api;
using Yarp.ReverseProxy.Forwarder;

namespace dalnebex.Connect.Core;

/// <summary>
/// The --dev debug tether. Reverse-proxies every path Connect does not serve itself to
/// the dev UI server on loopback. A dev app that cannot be reached yields a 502.
/// </summary>
public static class DevProxy
{
    // Connect's own surface; these paths are never forwarded, even when --dev is on.
    private static readonly PathString[] AlwaysReserved = [new PathString("/api"), new PathString("/ws"), new PathString("/docs")];

    // Reserved when the documentation endpoint is mounted.
    private static readonly PathString Docs = new PathString("/docs");

    /// <summary>
    /// The request paths Connect itself serves, which the reverse proxy must never
    /// swallow.
    /// </summary>
    public static bool IsReservedPath(PathString path, DevProxyReservations reservations)
    {
        if (reservations.DocsMounted && path.StartsWithSegments(Docs, StringComparison.OrdinalIgnoreCase))
            return true;
        foreach (var prefix in AlwaysReserved)
        {
            if (path.StartsWithSegments(prefix, StringComparison.OrdinalIgnoreCase))
                return true;
        }
        return false;
    }

    /// <summary>
    /// Registers the dev proxy's services. Dev mode only: in fallback mode nothing is
    /// registered.
    /// </summary>
    public static void AddDevProxy(this IServiceCollection services, WebHostSelection selection)
    {
        if (selection.Mode != WebHostMode.Dev)
            return;
        services.AddHttpForwarder();
        services.AddDevProxyCompression();
    }

    /// <summary>
    /// Response compression with Brotli and Gzip at the fastest level; responses carrying
    /// 206 are never compressed.
    /// </summary>
    internal static IServiceCollection AddDevProxyCompression(this IServiceCollection services)
    {
        services.AddSingleton<IResponseCompressionProvider, DevProxyCompressionProvider>();
        services.AddResponseCompression(options =>
        {
            options.EnableForHttps = true;
            options.Providers.Clear();
            options.Providers.Add<BrotliCompressionProvider>();
            options.Providers.Add<GzipCompressionProvider>();
            options.MimeTypes = CompressedMimeTypes;
            options.ExcludedMimeTypes = UncompressedMimeTypes;
        });
        services.Configure<BrotliCompressionProviderOptions>(options => options.Level = CompressionLevel.Fastest);
        services.Configure<GzipCompressionProviderOptions>(options => options.Level = CompressionLevel.Fastest);
        return services;
    }

    /// <summary>
    /// The content types the compression middleware compresses.
    /// </summary>
    private static readonly string[] CompressedMimeTypes =
    [
        "text/plain", "text/css",
        "application/javascript", "text/javascript",
    ];

    private static readonly string[] UncompressedMimeTypes =
    [
        "application/vnd.dalnebex.connect.ng+javascript",
    ];

    /// <summary>
    /// Wires the dev SPA tether. No-op outside dev mode.
    /// </summary>
    public static bool UseDevProxy(this WebApplication app, WebHostSelection selection)
    {
        if (selection.Mode != WebHostMode.Dev)
            return false;

        var target = $"http://127.0.0.1:{selection.DevPort}";
        var reservations = app.Services.GetRequiredService<DevProxyReservations>();
        var configStore = app.Services.GetRequiredService<ConfigStore>();
        var devKeyConfigured = !string.IsNullOrEmpty(app.Configuration[ApiKeyMiddleware.DevKeyEnvVar]);
        var forwarder = app.Services.GetRequiredService<IHttpForwarder>();
        var logger = app.Services.GetRequiredService<ILoggerFactory>().CreateLogger("dalnebex.Connect.DevProxy");
        var client = new HttpMessageInvoker(new SocketsHttpHandler
        {
            UseProxy = false,
            AllowAutoRedirect = false,
            AutomaticDecompression = DecompressionMethods.None,
            UseCookies = false,
            ConnectTimeout = TimeSpan.FromSeconds(5),
        });
        // Activity-based inactivity timeout rather than a total one: a Blazor websocket
        // is healthy indefinitely while data flows in either direction.
        var requestOptions = new ForwarderRequestConfig
        {
            ActivityTimeout = TimeSpan.FromMinutes(30),
        };
        var transformer = new DevProxyTransformer();

        async Task Forward(HttpContext context)
        {
            var error = await forwarder.SendAsync(context, target, client, requestOptions, transformer);
            if (error != ForwarderError.None && !context.Response.HasStarted)
            {
                context.Response.StatusCode = StatusCodes.Status502BadGateway;
                await context.Response.WriteAsync(
                    $"dalnebex Connect dev server not reachable on port {selection.DevPort} ({error}).");
            }
        }

        // Forwarded responses go through their own branch with response compression.
        var compressedForwardBuilder = ((IApplicationBuilder)app).New();
        compressedForwardBuilder.UseResponseCompression();
        compressedForwardBuilder.Run(Forward);
        var compressedForward = compressedForwardBuilder.Build();

        app.Use(async (context, next) =>
        {
            if (!WouldForward(context, selection, reservations))
            {
                await next(context);
                return;
            }
            // The dev SPA must be loopback or hold a developer proof.
            if (!ApiKeyMiddleware.IsLoopbackPeer(context) && !ConnectAccess.HasDevProof(context))
            {
                var reason = !configStore.Config.DevRemoteAllowed ? "remote_connections_disabled"
                    : !devKeyConfigured ? "dev_key_not_configured"
                    : "unauthenticated_client";
                logger.LogWarning("dev proxy: rejecting non-loopback request {Path} ({Reason})", context.Request.Path.Value, reason);
                context.Response.StatusCode = StatusCodes.Status403Forbidden;
                await context.Response.WriteAsJsonAsync(new
                {
                    error = "remote_access_not_permitted",
                    message = "The dev UI proxy is on loopback only: remote connections are disabled or no remote access is allowed and no developer key is configured (" + reason + ").",
                });
                return;
            }
            if (IsUpgradeRequest(context))
                await Forward(context);
            else
                await compressedForward(context);
        });
        return true;
    }

    /// <summary>
    /// Whether a request carries an upgrade, a websocket key or is a CONNECT request.
    /// </summary>
    internal static bool IsUpgradeRequest(HttpContext context)
    {
        var headers = context.Request.Headers;
        return headers.ContainsKey(HeaderNames.Upgrade)
            || headers.ContainsKey(HeaderNames.SecWebSocketKey)
            || HttpMethods.IsConnect(context.Request.Method);
    }

    /// <summary>
    /// Whether a request is forwarded: dev mode active, no matched endpoint and no
    /// reserved path.
    /// </summary>
    public static bool WouldForward(HttpContext context, WebHostSelection selection, DevProxyReservations reservations)
        => selection.Mode == WebHostMode.Dev
           && context.GetEndpoint() is null
           && !IsReservedPath(context.Request.Path, reservations);

    /// <summary>
    /// Default request transform, minus a header that must not reach the dev server.
    /// </summary>
    private sealed class DevProxyTransformer : HttpTransformer
    {
        private const string RemovedRequestHeader = "X-Api-Key";

        public override async ValueTask TransformRequestAsync(HttpContext httpContext, HttpRequestMessage proxyRequest, string destinationPrefix, CancellationToken cancellationToken)
        {
            await base.TransformRequestAsync(httpContext, proxyRequest, destinationPrefix, cancellationToken);
            proxyRequest.Headers.Remove(RemovedRequestHeader);
        }
    }
}

/// <summary>
/// Skips response compression for 206 responses; every other response defers to the
/// framework's default provider selection.
/// </summary>
internal sealed class DevProxyCompressionProvider : IResponseCompressionProvider
{
    private readonly ResponseCompressionProvider _inner;

    public DevProxyCompressionProvider(IServiceProvider services, IOptions<ResponseCompressionOptions> options)
        => _inner = new ResponseCompressionProvider(services, options);

    public ICompressionProvider? GetCompressionProvider(HttpContext context)
        => _inner.GetCompressionProvider(context);

    public bool CheckRequestAcceptsCompression(HttpContext context)
        => _inner.CheckRequestAcceptsCompression(context);

    public bool ShouldCompressResponse(HttpContext context)
        // 206 Partial Content is never compressed.
        => context.Response.StatusCode != (int)HttpStatusCode.PartialContent
           && _inner.ShouldCompressResponse(context);
}

/*
 * Sets up a multiuser relay. AddMultiuserRelay binds and validates the "Multiuser" settings,
 * registers the options value, relay bridge and blob store as singletons, and runs the same bridge
 * as a hosted service. Map then adds a WebSocket /relay endpoint served by the bridge, a PUT that
 * lets a room's host upload an opaque scene blob, and a GET/HEAD that lets room members download
 * it. Map resolves these services, so AddMultiuserRelay must run first. Both blob routes ask the
 * bridge to authorize the key in a header before touching the store.
 */
using System.Globalization;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Options;
using Microsoft.Net.Http.Headers;
using dalnebex.Connect.Workers;

namespace dalnebex.Connect.Api;

public static partial class MultiuserEndpoints
{
    public static IServiceCollection AddMultiuserRelay(
        this IServiceCollection services,
        IConfiguration configuration)
    {
        // ValidateOnStart makes a bad setting stop the host at startup. The wait limit is capped
        // at int.MaxValue milliseconds, about 24.8 days.
        services.AddOptions<MultiuserRelayOptions>()
            .Bind(configuration.GetSection("Multiuser"))
            .Validate(o =>
                o.MaxMessageBytes > 0 &&
                o.MaxConnectionsPerIp > 0 &&
                o.MaxHostRoomsPerIp > 0 &&
                o.JoinRateMax > 0 &&
                o.JoinRateWindow > TimeSpan.Zero &&
                o.HostGrace > TimeSpan.Zero &&
                o.EmptyRoomTimeout > TimeSpan.Zero &&
                o.MaxReliableQueue > 0 &&
                o.HostRateMax > 0 &&
                o.ClientRateMax > 0 &&
                o.MaxPreJoinMessages > 0 &&
                o.MaxRooms > 0 &&
                o.SendTimeout > TimeSpan.Zero &&
                o.HeartbeatInterval > TimeSpan.Zero &&
                o.ZombieTimeout > TimeSpan.Zero &&
                o.MaxAvatarBytes > 0 &&
                o.MaxNameLength > 0 &&
                o.MaxShortFieldLength > 0 &&
                o.MaxBlobBytes > 0L &&
                o.MaxTotalBlobBytes > 0L &&
                o.MaxConcurrentBlobUploads > 0 &&
                o.BlobUploadWait > TimeSpan.Zero &&
                o.BlobUploadWait.TotalMilliseconds <= int.MaxValue,
                "Multiuser relay limits must be positive, HostGrace must be positive, and BlobUploadWait must be positive and no longer than 24 days.")
            .ValidateOnStart();
        // Registers the bound options object itself, so handlers can take MultiuserRelayOptions
        // directly; TryAdd keeps any earlier registration.
        services.TryAddSingleton(sp =>
            sp.GetRequiredService<IOptions<MultiuserRelayOptions>>().Value);
        services.TryAddSingleton<MultiuserRelayBridge>();
        services.TryAddSingleton<MultiuserBlobStore>();
        // The hosted service resolves the singleton bridge, so the background service and the
        // request handlers share one instance.
        services.AddHostedService(sp => sp.GetRequiredService<MultiuserRelayBridge>());
        return services;
    }

    public static void Map(WebApplication app)
    {
        // Resolve the blob store at startup rather than on the first request.
        _ = app.Services.GetRequiredService<MultiuserBlobStore>();

        app.Map("/relay", async (HttpContext context,
                MultiuserRelayBridge bridge,
                MultiuserRelayOptions options) =>
        {
            // A plain HTTP request to /relay gets 400 with no body.
            if (!context.WebSockets.IsWebSocketRequest)
            {
                context.Response.StatusCode = StatusCodes.Status400BadRequest;
                return;
            }

            // Keepalives use the configured heartbeat interval.
            using var ws = await context.WebSockets.AcceptWebSocketAsync(
                new WebSocketAcceptContext
                {
                    KeepAliveInterval = options.HeartbeatInterval
                });
            // A null remote address falls back to "local", and RequestAborted ends the session
            // when the connection drops.
            await bridge.HandleClientAsync(ws,
                context.Connection.RemoteIpAddress?.ToString() ?? "local",
                context.RequestAborted);
        });

        // Host-only opaque scene snapshot upload.
        app.MapPut("/{roomId}/scene/blob", async (
            string roomId,
            HttpContext context,
            MultiuserRelayBridge bridge,
            MultiuserBlobStore store,
            MultiuserRelayOptions options) =>
        {
            // The host key is checked before any body is read. Connection: close stops a
            // connection whose upload body was left unread from being reused.
            if (!bridge.AuthorizeHost(
                    roomId,
                    context.Request.Headers["X-Connect-Host-Key"].ToString()))
            {
                context.Response.Headers.Connection = HeaderNames.Close;
                context.Response.StatusCode = StatusCodes.Status403Forbidden;
                return;
            }

            // Cap the request body at the configured limit when the feature is still writable,
            // and reject an oversized declared length up front.
            var bodySize = context.Features.Get<IHttpMaxRequestBodySizeFeature>();
            // The feature becomes read-only once body reading has begun; then only the limit
            // passed to StoreAsync applies.
            if (bodySize is { IsReadOnly: false })
            {
                bodySize.MaxRequestBodySize = options.MaxBlobBytes;
            }
            // With MaxBlobBytes of 1000, a declared Content-Length of 1001 gets 413 before any
            // byte is read; a body sent without a length skips this check.
            if (context.Request.ContentLength is { } contentLength &&
                contentLength > options.MaxBlobBytes)
            {
                context.Response.Headers.Connection = HeaderNames.Close;
                context.Response.StatusCode =
                    StatusCodes.Status413PayloadTooLarge;
                return;
            }

            try
            {
                // The store also receives MaxBlobBytes, which covers bodies that declared no
                // length.
                await store.StoreAsync(roomId, context.Request.Body,
                    options.MaxBlobBytes, context.RequestAborted);

                // The room may have gone while the upload was in flight; then drop the blob.
                if (!bridge.AuthorizeHost(
                        roomId,
                        context.Request.Headers["X-Connect-Host-Key"].ToString()))
                {
                    // The blob is deleted when the host key no longer authorizes after the upload,
                    // so no blob outlives its authorization.
                    store.Delete(roomId);
                    context.Response.StatusCode = StatusCodes.Status403Forbidden;
                    return;
                }

                context.Response.StatusCode = StatusCodes.Status204NoContent;
            }
            catch (MultiuserBlobLimitException ex)
            {
                context.Response.Headers.Connection = HeaderNames.Close;
                // The limit exception supplies its own status code.
                context.Response.StatusCode = ex.StatusCode;
            }
            catch (MultiuserBlobRoomRemovedException)
            {
                context.Response.Headers.Connection = HeaderNames.Close;
                context.Response.StatusCode = StatusCodes.Status403Forbidden;
            }
            catch (MultiuserBlobConflictException)
            {
                context.Response.Headers.Connection = HeaderNames.Close;
                context.Response.StatusCode = StatusCodes.Status409Conflict;
            }
            catch (MultiuserBlobBusyException)
            {
                context.Response.Headers.Connection = HeaderNames.Close;
                context.Response.StatusCode = StatusCodes.Status503ServiceUnavailable;
                // Retry-After is BlobUploadWait rounded up to whole seconds, at least 1: 2.5 s
                // gives "3" and 200 ms gives "1".
                context.Response.Headers.RetryAfter = Math.Max(1L,
                        (long)Math.Ceiling(options.BlobUploadWait.TotalSeconds))
                    .ToString(CultureInfo.InvariantCulture);
            }
            catch (BadHttpRequestException ex) when (
                ex.StatusCode == StatusCodes.Status413PayloadTooLarge)
            {
                // The server's request-body limit, tripped mid-read, surfaces as this exception
                // with status 413.
                context.Response.Headers.Connection = HeaderNames.Close;
                context.Response.StatusCode =
                    StatusCodes.Status413PayloadTooLarge;
            }
        });

        // Authenticated room member snapshot retrieval.
        app.MapMethods("/{roomId}/scene/blob", new[] { "GET", "HEAD" }, async (
            string roomId,
            HttpContext context,
            MultiuserRelayBridge bridge,
            MultiuserBlobStore store) =>
        {
            // Downloads need a member key from X-Connect-Room-Key, not the host key.
            if (!bridge.AuthorizeMember(roomId,
                    context.Request.Headers["X-Connect-Room-Key"].ToString()))
            {
                context.Response.StatusCode = StatusCodes.Status403Forbidden;
                return;
            }

            // A room with no stored blob gets 404; await using disposes the stream on every path.
            await using var source = store.OpenRead(roomId);
            if (source is null)
            {
                context.Response.StatusCode = StatusCodes.Status404NotFound;
                return;
            }

            context.Response.StatusCode = StatusCodes.Status200OK;
            context.Response.ContentType = "application/octet-stream";
            // Length and no-store are sent for both GET and HEAD, so HEAD reports the size and
            // only GET copies the bytes.
            context.Response.ContentLength = source.Length;
            context.Response.Headers.CacheControl = "no-store";
            if (!HttpMethods.IsHead(context.Request.Method))
            {
                await source.CopyToAsync(context.Response.Body, context.RequestAborted);
            }
        });
    }
}

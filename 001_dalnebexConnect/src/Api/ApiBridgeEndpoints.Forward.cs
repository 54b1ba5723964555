/*
 * Forwards a bridge GET to the REST-API interface worker named in the route and streams the
 * upstream answer back. A missing or non-REST worker gives 404, and a worker that is not connected
 * gives 503. Upstream failures map to 504 or 502, and a null result maps to 404. A client
 * disconnect ends the request without writing anything. On success the status, the rate-limit
 * headers, a vetted content type and the length are copied, and every forwarded response is
 * stamped with a number from a counter shared by all requests.
 */
using System;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using dalnebex.Connect.Core;
using dalnebex.Connect.Protocols.RestApi;
using dalnebex.Connect.Workers;

namespace dalnebex.Connect.Api;

public static partial class ApiBridgeEndpoints
{
    /// <summary>
    /// Process-wide counter that all requests share; the atomic increment gives each forwarded
    /// response a distinct number, starting at 1.
    /// </summary>
    private static long _proofSequence;

    // GET /bridge/{interfaceId}/{**path}: forwards to the REST-API interface worker named by the
    // route value. The worker receives the raw path and matches its own literal base path.
    private static async Task ForwardAsync(HttpContext context, string interfaceId, WorkerManager workers)
    {
        var worker = workers.GetWorker(interfaceId);
        if (worker is not RestApiWorker rest)
        {
            await ErrorAsync(context, StatusCodes.Status404NotFound, "bridge-interface-not-found");
            return;
        }
        if (rest.Status != WorkerStatus.Connected)
        {
            await ErrorAsync(context, StatusCodes.Status503ServiceUnavailable, "bridge-interface-not-connected");
            return;
        }

        HttpResponseMessage? upstream;
        try
        {
            // The client's abort token is passed on, so the upstream call stops when the browser
            // goes away.
            upstream = await rest.ForwardGetAsync(RawPath(context.Request), context.Request.QueryString.Value, context.RequestAborted);
        }
        catch (OperationCanceledException) when (context.RequestAborted.IsCancellationRequested)
        {
            // The client has disconnected, so no error body is written.
            return;
        }
        catch (Exception ex) when (ex is OperationCanceledException or TimeoutException)
        {
            // A cancellation the client did not cause, such as HttpClient's own timeout surfacing
            // as TaskCanceledException, counts as an upstream timeout.
            await ErrorAsync(context, StatusCodes.Status504GatewayTimeout, "bridge-upstream-timeout");
            return;
        }
        catch (HttpRequestException)
        {
            await ErrorAsync(context, StatusCodes.Status502BadGateway, "bridge-upstream-unreachable");
            return;
        }
        if (upstream is null)
        {
            // The path is outside the worker's base path or its host allow-list.
            await ErrorAsync(context, StatusCodes.Status404NotFound, "bridge-path-not-forwarded");
            return;
        }

        using (upstream)
        {
            var response = context.Response;
            response.StatusCode = (int)upstream.StatusCode;
            // Only headers that IsRateLimitHeader accepts are copied, and the rest are dropped;
            // content headers sit in Content.Headers and are handled below.
            foreach (var header in upstream.Headers)
            {
                if (IsRateLimitHeader(header.Key))
                {
                    response.Headers[header.Key] = header.Value.ToArray();
                }
            }

            var contentType = upstream.Content.Headers.ContentType?.ToString();
            // A type that is not passive is sent as an octet-stream attachment, so the browser
            // downloads the body instead of rendering it.
            if (IsPassiveContent(contentType))
            {
                response.ContentType = contentType;
            }
            else
            {
                response.ContentType = FixedString.OctetStreamMime;
                response.Headers.ContentDisposition = FixedString.AttachmentDisposition;
            }
            // The length is set only when upstream declared one; otherwise it stays unset.
            if (upstream.Content.Headers.ContentLength is { } length)
            {
                response.ContentLength = length;
            }

            // The proof is set before the body is copied because headers must be in place before
            // the first body bytes are written; the item carries the same number for the access
            // log.
            var proof = Interlocked.Increment(ref _proofSequence);
            context.Items[FixedString.AiProofItemKey] = proof;
            response.Headers[FixedString.AiProofHeaderName] = proof.ToString(System.Globalization.CultureInfo.InvariantCulture);

            await using var body = await upstream.Content.ReadAsStreamAsync(context.RequestAborted);
            await body.CopyToAsync(response.Body, context.RequestAborted);
        }
    }
}

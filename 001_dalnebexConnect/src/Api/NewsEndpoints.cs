using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using dalnebex.Connect.Core;
using dalnebex.Connect.Security;

namespace dalnebex.Connect.Api;

/// <summary>
/// The news ticker's seen-tracking API, backed by the <see cref="NewsSeenStore"/>.
/// <list type="bullet">
/// <item><c>GET /api/news</c> — one consent-gated fetch of the portal's Connect channel
/// (<see cref="PortalNewsClient"/>); the envelope carries only UNSEEN items so the
/// marked-seen items simply drop off on refresh.</item>
/// <item><c>POST /api/news/seen { "ids": ["…"] }</c> — records ids as seen; gated on the
/// browser-caller check and size-capped.</item>
/// </list>
/// </summary>
public static class NewsEndpoints
{
    /// <summary>
    /// Maps the news routes onto the Connect server.
    /// </summary>
    public static void MapNewsEndpoints(this WebApplication app)
    {
        app.MapGet("/api/news", GetNewsAsync);
        app.MapPost("/api/news/seen", PostSeenAsync);
    }

    /// <summary>
    /// Egress-consent gate + fetch failure-isolation: any failure (portal down, parse error, timeout)
    /// degrades to an EMPTY ticker, never a broken UI. A fetch we DID complete primes the known set;
    /// the failure path does not.
    /// </summary>
    private static async Task<IResult> GetNewsAsync(
        NewsEgressOptions egress,
        IServiceProvider services,
        NewsSeenStore seenStore,
        CancellationToken cancellationToken)
    {
        // With egress off, the portal is never contacted and the seen store is never primed.
        // Callers still get a valid empty envelope.
        if (!egress.NewsEgressAllowed)
        {
            return Results.Ok(EmptyEnvelope);
        }

        try
        {
            // The client is resolved inside the try, so a failure to construct it also degrades to
            // the empty ticker.
            var client = services.GetRequiredService<PortalNewsClient>();
            var items = await client.GetConnectNewsAsync(cancellationToken);
            if (items is null)
            {
                // No usable news object — degrade to an empty ticker WITHOUT priming.
                return Results.Ok(EmptyEnvelope);
            }

            // Prime "known" + read "seen" in one store call, then build the envelope from that
            // snapshot: the ticker shows exactly what's new.
            var seen = await seenStore.RememberKnownIdsAndGetSeenAsync(items.Select(item => item.Id), cancellationToken);
            // The filter uses the seen snapshot from the same store call. Ids that were only just
            // remembered as known still show until they are marked seen.
            return Results.Ok(new NewsEnvelope(1, items.Where(item => !seen.Contains(item.Id)).ToArray()));
        }
        catch (Exception exception) when (exception is not OutOfMemoryException and not StackOverflowException)
        {
            services.GetRequiredService<ILoggerFactory>().CreateLogger(typeof(NewsEndpoints)).LogDebug(
                exception, "News fetch failed unexpectedly; serving an empty envelope.");
            return Results.Ok(EmptyEnvelope);
        }
    }

    /// <summary>
    /// The mark-seen write path of the news channel. The caller must pass the browser-caller
    /// check; the body cap is ENFORCED HERE, not just relied on by the browser's fetch.
    /// </summary>
    private static async Task<IResult> PostSeenAsync(
        HttpRequest request,
        IConfiguration configuration,
        NewsSeenStore seenStore,
        OriginPolicy policy,
        CancellationToken cancellationToken)
    {
        if (!IsOriginAllowed(request, configuration, policy))
        {
            return Results.StatusCode(StatusCodes.Status403Forbidden);
        }

        // Content-Type: a plain cross-origin form POST can't (simple content types) — the
        // classic mark-seen CSRF shape; only application/json (possibly parameterized) passes.
        if (!System.Net.Http.Headers.MediaTypeHeaderValue.TryParse(request.ContentType, out var contentType) ||
            !string.Equals(contentType.MediaType, "application/json", StringComparison.OrdinalIgnoreCase))
        {
            return Results.StatusCode(StatusCodes.Status415UnsupportedMediaType);
        }

        // 16 KiB transport-body cap: rejected up front from Content-Length, else bounded
        // while reading.
        const int maxBodyBytes = MaxRequestBodyBytes;
        // ContentLength is null for chunked or unsized bodies. The lifted comparison is then
        // false, and the bounded read below enforces the cap instead.
        if (request.ContentLength > maxBodyBytes)
        {
            return Results.StatusCode(StatusCodes.Status413PayloadTooLarge);
        }

        var body = await ReadBodyAsync(request.Body, cancellationToken);
        if (body is null)
        {
            return Results.StatusCode(StatusCodes.Status413PayloadTooLarge);
        }

        // Strict deserialization: a missing/invalid "ids" (JSON null included) is a 400, NOT
        // an empty success — unknown extra fields are tolerated for forward compatibility.
        SeenRequest? parsed;
        try
        {
            // An empty body throws JsonException and becomes a 400. A literal JSON null
            // deserializes to null and is rejected by the check below.
            parsed = System.Text.Json.JsonSerializer.Deserialize<SeenRequest>(body, JsonOptions);
        }
        catch (System.Text.Json.JsonException)
        {
            return Results.BadRequest();
        }

        // An empty ids array passes and still reaches the store. Duplicates are not removed here.
        if (parsed?.Ids is null
            || parsed.Ids.Length > MaxIdsPerRequest
            || parsed.Ids.Any(static id => string.IsNullOrEmpty(id) || id.Length > MaxIdLength))
        {
            return Results.BadRequest();
        }

        await seenStore.MarkSeenAsync(parsed.Ids, cancellationToken);
        return Results.NoContent();
    }

    /// <summary>
    /// Request-body caps: ~100 UUID-sized ids is a ~3.6 KiB body, so 16 KiB is generous;
    /// the 100-id cap bounds how much work one request can do.
    /// </summary>
    private const int MaxRequestBodyBytes = 16 * 1024;

    private const int MaxIdsPerRequest = 100;
    private const int MaxIdLength = 64;

    /// <summary>
    /// Reads the request body incrementally up to <see cref="MaxRequestBodyBytes"/>, returning
    /// <c>null</c> once it would exceed the cap. A read may return a short count, so fill a
    /// pooled scratch buffer in a loop rather than trusting a single read.
    /// </summary>
    private static async Task<byte[]?> ReadBodyAsync(Stream body, CancellationToken cancellationToken)
    {
        var buffer = System.Buffers.ArrayPool<byte>.Shared.Rent(4096);
        try
        {
            using var contents = new MemoryStream();
            while (true)
            {
                // Rent may return an array larger than 4096, so each read uses the whole rented
                // length.
                var read = await body.ReadAsync(buffer.AsMemory(0, buffer.Length), cancellationToken);
                if (read == 0)
                {
                    return contents.ToArray();
                }

                // This is checked before writing, so the buffer never holds more than the cap and
                // a body of exactly 16,384 bytes is accepted. For example, 15,000 bytes held plus
                // a 4,096-byte read is 19,096, which returns null.
                if (contents.Length + read > MaxRequestBodyBytes)
                {
                    return null;
                }

                await contents.WriteAsync(buffer.AsMemory(0, read), cancellationToken);
            }
        }
        finally
        {
            // This runs on every exit, including the over-cap null return and a cancelled read, so
            // the rented array always goes back to the pool.
            System.Buffers.ArrayPool<byte>.Shared.Return(buffer);
        }
    }

    /// <summary>
    /// The news channel's mark-seen gate: the same browser-caller check as the update
    /// endpoints, evaluated as a non-write route.
    /// </summary>
    private static bool IsOriginAllowed(HttpRequest request, IConfiguration configuration, OriginPolicy? policy = null) =>
        UpdateEndpoints.IsBrowserCallerAcceptable(request, configuration, false, null, policy);

    /// <summary>The shared empty schema-v1 envelope (the record is immutable).</summary>
    private static readonly NewsEnvelope EmptyEnvelope = new(1, []);

    /// <summary>camelCase binding like the wire format; unknown extra fields are ignored.</summary>
    private static readonly System.Text.Json.JsonSerializerOptions JsonOptions =
        new(System.Text.Json.JsonSerializerDefaults.Web);

    /// <summary>The POST body shape.</summary>
    private sealed record SeenRequest(string[] Ids);
}

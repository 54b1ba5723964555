/*
 * Exposes JT file import over HTTP behind a license feature gate. A POST takes a multipart or
 * raw-body upload, checks the rate limit, size, up axis and LOD, then hands the stream to the
 * conversion service, which either answers from cache or starts a job; GET polls that job and
 * DELETE cancels it. Size is checked in layers: the declared ContentLength, then the form file
 * length, then the service's own result. Every oversize rejection goes through TooLarge, so all
 * 413 bodies share one shape.
 */
using Microsoft.AspNetCore.Http.Features;
using dalnebex.Connect.Core;
using dalnebex.Connect.Licensing;

namespace dalnebex.Connect.Api;

/// <summary>
/// In-process rate limiter (fixed window) for import. Imports are CPU-bound
/// and unmetered; this is just a runaway-loop / runaway-upload guard.
/// </summary>
public sealed class JtImportRateLimiter
{
    private readonly int _maxCalls;
    private readonly TimeSpan _window = TimeSpan.FromMinutes(1);
    /// <summary>
    /// Timestamps are enqueued in arrival order, so the oldest is always at the front and pruning
    /// from the front alone is enough.
    /// </summary>
    private readonly Queue<DateTime> _calls = new();
    private readonly object _lock = new();

    public JtImportRateLimiter(JtImportOptions options) => _maxCalls = options.RateLimitPerMinute;

    public bool TryAcquire()
    {
        // Pruning, counting and enqueueing happen under one lock, so two concurrent requests
        // cannot both see a free slot and both pass.
        lock (_lock)
        {
            var now = DateTime.UtcNow;
            // This keeps a sliding last-minute count. With a max of 3 and calls at 0s, 10s and
            // 20s, a call at 61s drops the 0s entry and is accepted. An entry exactly 60s old is
            // kept.
            while (_calls.Count > 0 && now - _calls.Peek() > _window)
                _calls.Dequeue();
            // Refused calls are not recorded, so they do not extend the block. A max of zero or
            // less refuses every call.
            if (_calls.Count >= _maxCalls)
                return false;
            _calls.Enqueue(now);
            return true;
        }
    }
}

public static class JtImportEndpoints
{
    public static void MapJtImportEndpoints(this WebApplication app)
    {
        var group = app.MapGroup(ConnectRoutes.Prefix)
            .RequireLicenseFeature(LicenseFeatureId.JtImport);

        // Multipart or raw body upload. Returns 200 + cache hit, 202 + jobId
        // for cold conversions, or 413 + structured limit body.
        group.MapPost(ConnectRoutes.ImportJtSegment, async (
            HttpRequest request,
            JtConversionService service,
            JtImportOptions options,
            JtImportRateLimiter rateLimiter,
            LicenseService license,
            CancellationToken ct) =>
        {
            // A disabled feature answers 404, so the route looks absent. It is checked before the
            // limiter, so disabled calls use no slots.
            if (!options.Enabled) return Results.NotFound();
            if (!rateLimiter.TryAcquire())
                return Results.Json(
                    new { error = "Import rate limit exceeded. Try again later." },
                    statusCode: StatusCodes.Status429TooManyRequests);

            // limit.Source records whether the effective limit came from configuration or license;
            // TooLarge uses it to pick its wording and codes.
            var limit = CadImportLimit.Effective(options.MaxUploadBytes, license.JtMaxBytes);
            var tier = license.GetStatus().LicenseType;

            // Pre-flight check via ContentLength for non-form requests; the form path is checked after extraction.
            if (request.ContentLength is long preflight &&
                !request.HasFormContentType &&
                preflight > limit.Bytes)
            {
                return TooLarge(limit.Bytes, limit.Source, preflight, tier);
            }

            // Configuration ceiling is a hard cap regardless of license; without
            // it Kestrel's MaxRequestBodySize would be the only floor and license
            // could push the limit past the operator's intent.
            if (request.ContentLength is long configPreflight &&
                configPreflight > options.MaxUploadBytes)
            {
                // This runs after the effective-limit check, so when both limits are exceeded the
                // effective limit's source is reported. It also covers form requests, whose whole
                // body, boundaries included, counts here.
                return TooLarge(options.MaxUploadBytes, CadLimitSource.Configuration, configPreflight, tier);
            }

            // Query parameters win. Form fields only fill values the query left empty.
            string? lodStr = request.Query[ConnectRoutes.LodParam];
            string? upStr = request.Query[ConnectRoutes.UpDirectionParam];
            Stream bodyStream = request.Body;

            if (request.HasFormContentType)
            {
                var form = await request.ReadFormAsync(ct);
                // Only the first uploaded file is used; any others are ignored.
                var file = form.Files.FirstOrDefault();
                if (file is null)
                    return Results.BadRequest(new { error = "No file was uploaded." });
                if (string.IsNullOrEmpty(lodStr))
                    lodStr = form[ConnectRoutes.LodParam];
                if (string.IsNullOrEmpty(upStr))
                    upStr = form[ConnectRoutes.UpDirectionParam];
                // Form uploads skipped the effective-limit preflight, so the file's own length is
                // checked here.
                if (file.Length > limit.Bytes)
                    return TooLarge(limit.Bytes, limit.Source, file.Length, tier);
                bodyStream = file.OpenReadStream();
            }

            // Input is trimmed and lowercased, so " Y " is accepted as y. A missing value defaults
            // to z.
            var up = string.IsNullOrWhiteSpace(upStr) ? JtUpAxes.Z : upStr.Trim().ToLowerInvariant();
            if (up != JtUpAxes.Z && up != JtUpAxes.Y)
                return Results.BadRequest(new { error = $"Invalid up direction '{up}'. Expected 'z' or 'y'." });

            // The configured default is used as-is but still goes through the same validation.
            var lod = string.IsNullOrWhiteSpace(lodStr) ? options.DefaultLod : lodStr.Trim().ToLowerInvariant();
            if (!JtImportOptions.IsValidLod(lod))
                return Results.BadRequest(new { error = $"Invalid LOD '{lod}'. Expected 'fine', 'medium' or 'coarse'." });

            // A TooLarge result from the service carries its own limit, source and observed byte
            // count, which are passed straight to TooLarge.
            var result = await service.SubmitAsync(bodyStream, lod, up, limit, ct);
            return result.Status switch
            {
                JtSubmitStatus.CacheHit => Results.Ok(new { status = CadJobStatus.Done, result = "/files/" + result.Url }),
                JtSubmitStatus.Accepted => Results.Json(new { jobId = result.JobId }, statusCode: StatusCodes.Status202Accepted),
                JtSubmitStatus.TooLarge => TooLarge(result.LimitBytes, result.LimitSource, result.ObservedBytes, tier),
                JtSubmitStatus.Empty => Results.Json(new { error = "Uploaded file is empty (0 bytes)." }, statusCode: 422),
                _ => Results.StatusCode(StatusCodes.Status500InternalServerError),
            };
        });

        // Job status poll. The 'result' URL is a file pointer ONLY (no port, no host).
        group.MapGet(ConnectRoutes.ImportJtSegmentJobStatus, (string jobId, JtConversionService service, JtImportOptions options) =>
        {
            if (!options.Enabled) return Results.NotFound();
            // An unknown or expired job id gives 404 with the id echoed back.
            if (!service.TryGetJob(jobId, out var job))
                return Results.NotFound(new { error = $"Job '{jobId}' not found." });
            // Status and fields are read from a single snapshot, so they stay consistent with each
            // other.
            var s = job.Snapshot();
            return s.Status switch
            {
                CadJobStatus.Done => Results.Ok(new { status = CadJobStatus.Done, result = s.ResultUrl }),
                CadJobStatus.Error => Results.Ok(new { status = CadJobStatus.Error, message = s.Message, errorCode = s.ErrorCode }),
                _ => Results.Ok(new { status = "running" }),
            };
        });

        // Cancel.
        group.MapDelete(ConnectRoutes.ImportJtSegmentJobStatus, (string jobId, JtConversionService service, JtImportOptions options) =>
        {
            if (!options.Enabled) return Results.NotFound();
            // Returns 204 whether or not the job existed.
            service.CancelJob(jobId);
            return Results.NoContent();
        });
    }

    private static IResult TooLarge(long limitBytes, CadLimitSource source, long requestedBytes, string tier)
    {
        // Only a License source gets the license wording, family, code and hint; any other source
        // gets the configuration ones.
        var fromLicense = source == CadLimitSource.License;
        var message = fromLicense
            ? $"JT file size {requestedBytes} bytes exceeds license limit of {limitBytes} bytes."
            : $"JT file exceeds configured limit of {limitBytes} bytes.";
        var body = new
        {
            family = fromLicense ? ErrorFamily.LicenseCap : ErrorFamily.ConfigCap,
            code = fromLicense ? CadLimitCodes.LicenseCap : CadLimitCodes.ConfigCap,
            status = StatusCodes.Status413PayloadTooLarge,
            hint = fromLicense ? HintTarget.License : HintTarget.Configuration,
            message,
            detail = message,
            limitBytes,
            requestedBytes,
            tier,
        };
        // The body is sent as application/problem+json with status 413, and the same status also
        // appears inside the body.
        return Results.Json(body, contentType: "application/problem+json", statusCode: StatusCodes.Status413PayloadTooLarge);
    }
}

/*
 * Handles CAD import over HTTP: a POST that checks size, format and tessellation settings before
 * passing the upload stream to StepConversionService, a GET that polls a job, and a DELETE that
 * cancels one. All three routes sit in a license-gated group and return 404 while options.Enabled
 * is false. Upload size is checked in layers: declared Content-Length, then the multipart file
 * part's own length, then the service, which can still return TooLarge with the bytes it observed.
 * TooLarge builds every 413 body, and ResolveTessellation turns a quality label or explicit
 * deflections into the numbers the service needs.
 */
using System.Security.Cryptography;
using System.Text.Json;
using dalnebex.Connect.Core;
using dalnebex.Connect.Licensing;

namespace dalnebex.Connect.Api;

/// <summary>
/// CAD import endpoints for browser CAD -> RVC conversion.
/// </summary>
public static partial class StepImportEndpoints
{
    public static void MapStepImportEndpoints(this WebApplication app)
    {
        RouteGroupBuilder group = app
            .MapGroup(ApiRoutes.Conversion.StepImport)
            .RequireLicenseFeature(LicenseFeatureKeys.CadImport);

        // POST: binary body (octet-stream) for the File System Access API path, or multipart/form-data for
        // legacy <input type="file">. Oversized bodies -> 413.
        group.MapPost(ApiRoutes.Conversion.Submit, async (HttpRequest request, StepConversionService service,
                StepImportOptions options, StepImportRateLimiter rateLimiter, LicenseService license, CancellationToken ct) =>
        {
            // The flag is read on every request, so switching the feature off makes each route
            // answer 404 like an unknown path.
            if (!options.Enabled)
            {
                return Results.NotFound();
            }

            // Throttling runs before the body is touched, so a rejected request costs no form
            // parsing or upload read.
            if (!rateLimiter.TryAcquire())
            {
                return Results.Json(new { error = CadImportText.RateLimited }, statusCode: 429);
            }

            // limit.Source records whether configuration or the license set the effective cap;
            // TooLarge uses it to choose between license wording and generic wording.
            CadLimit limit = CadImportLimit.Effective(options.MaxUploadBytes, license.CadMaxBytes);
            string tier = license.GetStatus().LicenseType;

            // Fast 413 via Content-Length, without having to read the whole body beforehand.
            if (request.ContentLength is long declared)
            {
                // A multipart Content-Length also counts boundaries and form fields, so it is not
                // compared with the effective limit; the file part's own length is checked once
                // the form is read.
                if (!request.HasFormContentType && declared > limit.Bytes)
                {
                    return TooLarge(limit.Bytes, limit.Source, declared, tier);
                }
                // This cap applies to both content types: a declared 600 MB body against a 500 MB
                // configured maximum returns 413 with Configuration as the source, whatever the
                // license allows.
                if (declared > options.MaxUploadBytes)
                {
                    // Hard memory cap (the service rechecks anyway).
                    return TooLarge(options.MaxUploadBytes, CadLimitSource.Configuration, declared, tier);
                }
            }

            // Query values are read first, and form fields only fill those left empty, so the
            // query string wins when both are present.
            string quality = request.Query[ApiRoutes.Conversion.Quality].ToString();
            string linStr = request.Query[ApiRoutes.Conversion.Lin].ToString();
            string angStr = request.Query[ApiRoutes.Conversion.Ang].ToString();
            string upStr = request.Query[ApiRoutes.Conversion.Up].ToString();
            Stream uploadStream = request.Body;

            if (request.HasFormContentType)
            {
                // Legacy: multipart form, the first file part is taken (backwards compatibility to plain file inputs).
                IFormCollection form = await request.ReadFormAsync(ct);
                // Only the first file part is used; any further parts are ignored.
                IFormFile? filePart = form.Files.FirstOrDefault();
                if (filePart is null)
                {
                    return Results.BadRequest(new { error = CadImportText.NoPartFound });
                }
                if (string.IsNullOrEmpty(quality)) quality = form[ApiRoutes.Conversion.Quality].ToString();
                if (string.IsNullOrEmpty(linStr)) linStr = form[ApiRoutes.Conversion.Lin].ToString();
                if (string.IsNullOrEmpty(angStr)) angStr = form[ApiRoutes.Conversion.Ang].ToString();
                if (string.IsNullOrEmpty(upStr)) upStr = form[ApiRoutes.Conversion.Up].ToString();
                // Length is known here because ReadFormAsync has already buffered the form.
                if (filePart.Length > limit.Bytes)
                {
                    return TooLarge(limit.Bytes, limit.Source, filePart.Length, tier);
                }
                uploadStream = filePart.OpenReadStream();
            }

            // The up value serves as the file extension: a missing value becomes ".stp", and "
            // .STEP " becomes ".step". Anything else, such as ".iges", returns 400.
            string ext = string.IsNullOrWhiteSpace(upStr) ? ".stp" : upStr.Trim().ToLowerInvariant();
            if (ext is not ".step" and not ".stp")
            {
                return Results.BadRequest(new { error = CadImportText.UploadFormatNotLiveConvertible + ext + CadImportText.ReexportSuffix });
            }

            quality = string.IsNullOrWhiteSpace(quality) ? "medium" : quality.Trim().ToLowerInvariant();
            if (!IsSafeQualityLabel(quality))
            {
                return Results.BadRequest(new { error = CadImportText.CacheKeyPrefix + quality + CadImportText.CacheKeySuffix });
            }

            (double Lin, double Ang)? tess = ResolveTessellation(quality, linStr, angStr);
            // Null comes back only when explicit deflections are missing or invalid and the label
            // is not low, medium or high. A label like "ultra" can pass IsSafeQualityLabel and
            // still end here unless lin and ang are both given.
            if (tess is null)
            {
                return Results.BadRequest(new { error = CadImportText.CacheKeyInvalid + quality + CadImportText.CacheKeyRule });
            }

            // The resolved numbers and the limit go to the service, which can still report
            // TooLarge with its own observed byte count.
            StepSubmitResult result = await service.SubmitAsync(
                uploadStream, quality, tess.Value.Lin, tess.Value.Ang, ext, limit, ct);

            // Accepted returns 202 with a job id that the client polls through the GET route; any
            // status not listed becomes a bare 500.
            return result.Status switch
            {
                StepSubmitStatus.CacheHit => Results.Ok(new { status = CadImportText.StatusDone, url = CadImportText.StreamRvcPrefix + result.Url }),
                StepSubmitStatus.Accepted => Results.Json(new { jobId = result.JobId }, statusCode: 202),
                StepSubmitStatus.TooLarge => TooLarge(result.LimitBytes, result.LimitSource, result.ObservedBytes, tier),
                StepSubmitStatus.Empty => Results.Json(new { error = CadImportText.UploadEmpty }, statusCode: 422),
                _ => Results.StatusCode(500)
            };
        });

        group.MapGet(ApiRoutes.Conversion.Job, (string jobId, StepConversionService service, StepImportOptions options) =>
        {
            if (!options.Enabled)
            {
                return Results.NotFound();
            }
            // An unknown job id returns 404 with the id echoed in the message.
            if (!service.TryGetJob(jobId, out StepJob? job))
            {
                return Results.NotFound(new { error = CadImportText.JobNotFound + jobId + CadImportText.JobNotFoundSuffix });
            }

            StepJobSnapshot snap = job.Snapshot();
            // Only "done" and "failed" are matched; every other snapshot status is reported as
            // running with its percent.
            return snap.Status switch
            {
                "done" => Results.Ok(new { status = CadImportText.StatusDone, url = snap.ResultUrl }),
                "failed" => Results.Ok(new
                {
                    status = CadImportText.StatusFailed,
                    error = snap.Message,
                    errorCode = snap.ErrorCode
                }),
                _ => Results.Ok(new { status = CadImportText.StatusRunning, percent = snap.Percent })
            };
        });

        // Cancel: hands the job to the service for cancellation.
        group.MapDelete(ApiRoutes.Conversion.Job, (string jobId, StepConversionService service, StepImportOptions options) =>
        {
            if (!options.Enabled)
            {
                return Results.NotFound();
            }
            // The outcome of CancelJob is not checked, so the route answers 204 even for an
            // unknown id.
            service.CancelJob(jobId);
            return Results.NoContent();
        });
    }

    /// <summary>
    /// Structured 413 payload: i18n intent (<c>errorCode</c>, UI renders text locally),
    /// the English text in <c>message</c>/<c>detail</c> as a fallback/log string and
    /// <c>licenseTier</c> for upgrade CTA and client diagnostics.
    /// </summary>
    private static IResult TooLarge(long limitBytes, CadLimitSource source, long requestedBytes, string tier)
    {
        // The source alone decides errorCode, error, phase and the English text. With a license
        // limit of 1000 and a request of 1500, the message reads "CAD file requests 1500 bytes.
        // Your license has a 1000-byte limit."
        bool license = source == CadLimitSource.License;
        string enError = license
            ? $"CAD file requests {requestedBytes} bytes. Your license has a {limitBytes}-byte limit."
            : $"CAD file too large ({limitBytes} bytes maximum).";

        // message and detail carry the same string, and the body is sent with the problem+json
        // content type.
        return Results.Json(new
        {
            errorCode = license ? CadImportText.ErrorCodeTooLargeByLicense : CadImportText.ErrorCodeLimitExceeded,
            error = license ? CadImportText.ErrorTooLargeByLicense : CadImportText.ErrorTooLarge,
            status = 413,
            phase = license ? CadImportText.PhaseLicense : CadImportText.ErrorCodeTooLargePhaseUpload,
            message = enError,
            detail = enError,
            maxBytes = limitBytes,
            requestedBytes,
            licenseTier = tier
        }, contentType: CadImportText.ProblemJsonContentType, statusCode: 413);
    }

    /// <summary>Explicit positive linear/angular deflections win; otherwise the quality preset
    /// (low/medium/high) supplies them. Unknown labels yield null.</summary>
    private static (double Lin, double Ang)? ResolveTessellation(string quality, string linStr, string angStr)
    {
        // Both values must parse with the invariant culture and be above zero, or the preset is
        // used. A comma decimal such as "0,5" fails to parse, and lin="0.5" with an empty ang also
        // falls back to the preset.
        if (double.TryParse(linStr, System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out double lin) && lin > 0
            && double.TryParse(angStr, System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out double ang) && ang > 0)
        {
            return (lin, ang);
        }

        // Both deflections shrink from low to high; any other label yields null, which the caller
        // turns into 400.
        return quality switch
        {
            "low" => (2.0, 0.6),
            "medium" => (0.8, 0.4),
            "high" => (0.3, 0.25),
            _ => null
        };
    }
}

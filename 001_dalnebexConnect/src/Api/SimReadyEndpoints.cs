/*
 * Registers the SimReady routes: the asset index, per-asset thumbnails, submitting a conversion,
 * polling a job, downloading its .glb and cancelling it. Every route first checks
 * UsdImportOptions.Enabled and answers a bare 404 when it is off, so the feature looks absent.
 * Failures go through Error, which always returns a JSON body holding the message and a short code
 * under the chosen status. A client submits to convert and gets either a finished URL (cache hit)
 * or a jobId. It then polls jobs/{jobId}, fetches the .glb once the status is "Completed", and may
 * DELETE the job at any time.
 */
using dalnebex.Connect.Core;

namespace dalnebex.Connect.Api;

/// <summary>
/// SimReady asset-library proxy and USD-import endpoints: the index, per-asset thumbnails,
/// conversion jobs and the .glb result of a finished conversion.
/// </summary>
public static class SimReadyEndpoints
{
    /// <summary>Thumbnails are immutable per (dataset, commit, asset) — cache them hard.</summary>
    internal const string ThumbCacheControl = "private, max-age=31536000, immutable";

    /// <summary>
    /// Extension method called on the WebApplication at startup; each handler's parameters are
    /// bound from the route, the JSON body or registered services.
    /// </summary>
    public static void MapSimReadyEndpoints(this WebApplication app)
    {
        app.MapGet("/api/usd/simready/index", (
            UsdImportOptions options,
            SimReadyIndexService index) =>
        {
            if (!options.Enabled)
            {
                return Results.NotFound();
            }

            // GetIndex may return null while no index exists yet; the ready flag is passed to the
            // client unchanged.
            var simReadyIndex = index.GetIndex(out var ready);
            var buildState = index.BuildState;

            if (simReadyIndex is null)
            {
                // No index yet: once the build has stopped with an error, report that error;
                // otherwise report the build progress.
                var failed = !buildState.Building && buildState.LastError is not null;
                // Example: a build that has stopped (Building false) with LastError set gives 502
                // with code fetch_failed. A build still running, or stopped with no error, gives
                // 202 with the processed and total counts.
                return failed
                    ? Results.Json(new { error = "Could not build the SimReady index: " + buildState.LastError, code = "fetch_failed" }, statusCode: StatusCodes.Status502BadGateway)
                    : Results.Json(new { status = "building", processed = buildState.Processed, total = buildState.Total }, statusCode: StatusCodes.Status202Accepted);
            }

            // A built index is returned with 200 even while a rebuild runs, so clients keep a
            // usable list.
            return Results.Ok(new
            {
                entries = simReadyIndex.Entries,
                skipped = simReadyIndex.Skipped,
                excludedLicense = simReadyIndex.ExcludedLicense,
                builtAt = simReadyIndex.BuiltAt,
                repoCommit = simReadyIndex.RepoCommit,
                rateLimited = simReadyIndex.RateLimited,
                ready,
                // True while a rebuild is in flight behind this document.
                updating = buildState.Building,
            });
        });

        app.MapGet("/api/usd/simready/{dataset}/{commit}/{asset}/thumbnail", async (
            string dataset, string commit, string asset, HttpContext http,
            UsdImportOptions options, SimReadyPackageFetcher fetcher, CancellationToken ct) =>
        {
            if (!options.Enabled)
            {
                return Results.NotFound();
            }

            // The '/' inside dataset and asset arrive escaped (%2F), which the server leaves in the route values.
            (dataset, asset) = (dataset.Replace("%2F", "/", StringComparison.OrdinalIgnoreCase), asset.Replace("%2F", "/", StringComparison.OrdinalIgnoreCase));
            // Validation runs on the unescaped values, so the ids are checked exactly as the
            // fetcher will receive them.
            if (!SimReadyIds.AreValid(dataset, commit, asset))
            {
                return InvalidIds();
            }

            try
            {
                var bytes = await fetcher.GetThumbnailAsync(dataset, commit, asset, ct);
                // Set only on success, before the result writes the body, so only real image bytes
                // get the immutable header.
                http.Response.Headers.CacheControl = ThumbCacheControl;
                return Results.Bytes(bytes, SimReadyPackageFetcher.PngContentType);
            }
            catch (SimReadyException ex)
            {
                // A missing thumbnail must not be marked immutable like an image.
                if (ex.HttpCode == 404)
                {
                    http.Response.Headers.CacheControl = "private, no-store";
                }
                // SimReadyException carries its own HTTP status and code, which are passed through
                // unchanged; statuses other than 404 leave Cache-Control unset.
                return Error(ex.HttpCode, ex.Code, ex.Message);
            }
            catch (HttpRequestException ex)
            {
                // Upstream fetch failure.
                return Error(StatusCodes.Status502BadGateway, "fetch_failed", ex.Message);
            }
        });

        app.MapPost("/api/usd/simready/convert", (
            SimReadyConvertRequest? body,
            UsdImportOptions options,
            UsdConversionService service,
            UsdConverterLocator converter,
            SimReadyRateLimiter limiter) =>
        {
            if (!options.Enabled)
            {
                return Results.NotFound();
            }

            // A missing body arrives as null and gets the same 400 invalid_name as bad ids.
            if (body is null || !SimReadyIds.AreValid(body.Dataset, body.Commit, body.Asset))
            {
                return InvalidIds();
            }

            // Order matters: validation first, then converter availability (503), then the rate
            // limiter, so requests rejected earlier never reach TryAcquire.
            if (!converter.IsAvailable)
            {
                return Error(StatusCodes.Status503ServiceUnavailable, "no_converter", ConverterLocator.Text.NoConverter);
            }

            if (!limiter.TryAcquire())
            {
                return Error(StatusCodes.Status429TooManyRequests, "rate_limited", Resources.Rest.SimReadyConvertRate);
            }

            // CacheHit maps to 200 with status "done" and the URL, Accepted maps to 202 with the
            // jobId, and any other status maps to 429 queue_full.
            var result = service.Submit(body.Dataset, body.Commit, body.Asset);
            return result.Status switch
            {
                UsdSubmitStatus.CacheHit => Results.Ok(new
                {
                    status = "done",
                    url = result.Url,
                    attribution = result.Attribution,
                    cacheHit = true,
                }),
                UsdSubmitStatus.Accepted => Results.Json(new { jobId = result.JobId }, statusCode: StatusCodes.Status202Accepted),
                _ => Error(StatusCodes.Status429TooManyRequests, "queue_full", Resources.Rest.JobQueueFull),
            };
        });

        app.MapGet("/api/usd/simready/jobs/{jobId}", (
            string jobId, UsdImportOptions options, UsdConversionService service) =>
        {
            if (!options.Enabled)
            {
                return Results.NotFound();
            }

            // An unknown id gives 404 with a message that names the id.
            if (!service.TryGetJob(jobId, out var job))
            {
                return Results.NotFound(new { error = "Unknown job " + jobId + "." });
            }

            // One snapshot feeds every field, so status, progress, URL and error all come from the
            // same read.
            var snapshot = job.Snapshot();
            return Results.Ok(new
            {
                status = snapshot.Status,
                progress = snapshot.Progress,
                url = snapshot.Url,
                attribution = snapshot.Attribution,
                error = snapshot.Error,
                code = snapshot.Code,
                httpCode = snapshot.HttpCode,
            });
        });

        app.MapGet("/api/usd/simready/jobs/{jobId}/glb", (
            string jobId, UsdImportOptions options, UsdConversionService service) =>
        {
            if (!options.Enabled)
            {
                return Results.NotFound();
            }

            if (!service.TryGetJob(jobId, out var job))
            {
                return Results.NotFound(new { error = "Unknown job " + jobId + "." });
            }

            // Any of three conditions gives 409 not_ready: the status is not "Completed", no path
            // was recorded, or the file is not on disk.
            if (job.Snapshot().Status != "Completed" || job.GlbPath is null || !System.IO.File.Exists(job.GlbPath))
            {
                return Error(StatusCodes.Status409Conflict, "not_ready", "The conversion has not finished.");
            }

            // The download file name is the job's asset name plus ".glb".
            return Results.File(job.GlbPath, "model/gltf-binary", job.Asset + ".glb");
        });

        app.MapDelete("/api/usd/simready/jobs/{jobId}", (
            string jobId, UsdImportOptions options, UsdConversionService service) =>
        {
            if (!options.Enabled)
            {
                return Results.NotFound();
            }

            // No lookup first: the route answers 204 whether or not the id names a job.
            service.CancelJob(jobId);
            return Results.NoContent();
        });
    }

    private static IResult InvalidIds() =>
        Error(StatusCodes.Status400BadRequest, "invalid_name", Resources.Rest.SimReadySufIds);

    /// <summary>
    /// Shared error shape used by every failing route here: { error, code } with the given status.
    /// </summary>
    private static IResult Error(int status, string code, string message) =>
        Results.Json(new { error = message, code }, statusCode: status);
}

/*
 * Serves the HTTP routes for FMU archives. It handles upload keyed by a SHA-256, metadata lookup,
 * granting and revoking trust, and deletion. It also manages leased instances: provisioning,
 * renewal, restart and release. An upload passes the rate limiter, then size checks, then
 * FmuStore.ImportAsync, and the import status decides the response. A trust change runs an origin
 * check, updates the store, then restarts the interfaces using that archive through WorkerManager.
 * An archive cannot be deleted while any interface uses it, and releasing the last lease on an
 * interface removes that interface.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using dalnebex.Connect.Config;
using dalnebex.Connect.Protocols.Fmi;
using dalnebex.Connect.Security;
using dalnebex.Connect.Workers;

namespace dalnebex.Connect.Api;

public static class FmuEndpoints
{
    /// <summary>
    /// Origin allow-list passed to UpdateEndpoints.IsBrowserCallerAcceptable when trust is granted
    /// or revoked.
    /// </summary>
    internal static readonly IReadOnlyList<string> OfficialWebOrigins = new[] { "https://webui.example" };

    public static void MapFmuEndpoints(this WebApplication app)
    {
        app.MapPost("/api/models/fmu", async (HttpRequest request, FmuStore store, FmuOptions options,
            FmuUploadRateLimiter rateLimiter, FmuInstanceService instances, CancellationToken ct) =>
        {
            // The rate limit is checked before anything is read, so a rejected upload costs no
            // body read.
            if (!rateLimiter.TryAcquire())
            {
                return Results.Json(new { error = "upload_rate_limited" }, statusCode: 429);
            }

            var limit = options.MaxUploadBytes;
            // The declared Content-Length is only trusted for raw bodies, because a multipart
            // length also counts the form framing. Multipart uploads are checked on file.Length
            // after parsing instead. Example: with a 100 MB limit, a raw body declaring 150 MB
            // gets a 413 before any read.
            if (request.ContentLength is { } declared && !request.HasFormContentType && declared > limit)
            {
                return TooLarge(limit, declared);
            }

            // The hash is looked up in order: query "sha256", then the X-Content-Sha256 header,
            // then, for multipart only, a form field "sha256".
            var sha = (string?)request.Query["sha256"];
            if (string.IsNullOrWhiteSpace(sha))
            {
                sha = (string?)request.Headers["X-Content-Sha256"];
            }

            Stream body = request.Body;
            if (request.HasFormContentType)
            {
                var form = await request.ReadFormAsync(ct);
                // Only the first file part is used, and any further parts are ignored.
                var file = form.Files.FirstOrDefault();
                if (file is null)
                {
                    return Results.BadRequest(new { error = "part 'file': required" });
                }

                if (string.IsNullOrWhiteSpace(sha))
                {
                    sha = form["sha256"];
                }

                if (file.Length > limit)
                {
                    return TooLarge(limit, file.Length);
                }

                // From here the upload is read from the file part, not from the raw request body.
                body = file.OpenReadStream();
            }

            // Whichever source supplied the hash, a blank one is rejected before the store is
            // touched.
            if (string.IsNullOrWhiteSpace(sha))
            {
                return Results.BadRequest(new { error = "sha256: required (query or X-Content-Sha256 header)" });
            }

            // The limit is passed again so the import itself can report TooLarge. This covers
            // bodies whose size was not known up front, and ObservedBytes then fills the 413
            // response.
            var result = await store.ImportAsync(body, sha, limit, ct);
            // Created gives 201 with created=true, CacheHit gives 200 with created=false, and any
            // other status gives 422, with Reason defaulting to "invalid".
            return result.Status switch
            {
                FmuImportStatus.Created => Results.Json(Describe(result.Meta!, store, instances, created: true),
                    statusCode: 201),
                FmuImportStatus.CacheHit => Results.Ok(Describe(result.Meta!, store, instances, created: false)),
                FmuImportStatus.TooLarge => TooLarge(limit, result.ObservedBytes),
                _ => Results.Json(new { error = result.Reason ?? "invalid", detail = result.Message }, statusCode: 422)
            };
        });

        // Returns the same description as an upload, with created left null.
        app.MapGet("/api/models/fmu/{sha}", (string sha, FmuStore store, FmuInstanceService instances) =>
        {
            var meta = store.GetMeta(sha);
            return meta is null
                ? Results.NotFound(new { error = "fmu_not_found" })
                : Results.Ok(Describe(meta, store, instances));
        });

        // UI-only trust administration: same origin/CSRF provenance as interface mutations.
        app.MapPost("/api/models/fmu/{sha}/trust", (string sha, HttpContext context, FmuStore store,
            FmuInstanceService instances, WorkerManager workers, IConfiguration configuration) =>
            SetTrustAsync(sha, context, store, instances, workers, configuration, trusted: true));

        // Same origin rules as granting; revoking also restarts the interfaces using the archive.
        app.MapDelete("/api/models/fmu/{sha}/trust", (string sha, HttpContext context, FmuStore store,
            FmuInstanceService instances, WorkerManager workers, IConfiguration configuration) =>
            SetTrustAsync(sha, context, store, instances, workers, configuration, trusted: false));

        app.MapDelete("/api/models/fmu/{sha}", async (string sha, FmuStore store, FmuInstanceService instances,
            CancellationToken ct) =>
        {
            // NormalizeSha returns null for input it cannot accept, which gets the same 404 as an
            // unknown archive.
            var normalized = FmuStore.NormalizeSha(sha);
            if (normalized is null || store.GetMeta(normalized) is null)
            {
                return Results.NotFound(new { error = "fmu_not_found" });
            }

            // Deletion is refused while any interface references the archive. Only the count of
            // those interfaces is reported.
            var using_ = instances.InterfacesUsing(normalized);
            if (using_.Count > 0)
            {
                return Results.Conflict(new
                {
                    error = "fmu_in_use",
                    interfaces = using_.Count,
                    hint = "remove or replace these interfaces first"
                });
            }

            await store.DeleteAsync(normalized, ct);
            return Results.Ok(new { deleted = true });
        });

        // The body is deserialized with the Web defaults of System.Text.Json (camelCase names,
        // case-insensitive matching). Malformed JSON becomes a 400 carrying the parser's message.
        app.MapPost("/api/models/fmu/instances", async (HttpRequest request, FmuInstanceService instances,
            CancellationToken ct) =>
        {
            FmuInstanceRequest? spec;
            try
            {
                spec = await System.Text.Json.JsonSerializer.DeserializeAsync<FmuInstanceRequest>(request.Body,
                    new System.Text.Json.JsonSerializerOptions(System.Text.Json.JsonSerializerDefaults.Web), ct);
            }
            catch (System.Text.Json.JsonException exception)
            {
                return Results.BadRequest(new { error = "body: invalid JSON: " + exception.Message });
            }

            // ProvisionAsync builds the complete HTTP result itself, so it is returned unchanged.
            var result = await instances.ProvisionAsync(spec!, ct);
            return result;
        });

        app.MapPost("/api/models/fmu/instances/{leaseId}/renew",
            (string leaseId, FmuLeaseRegistry leases) =>
        {
            // Renew returns null for a lease that is unknown or already expired, which becomes a
            // 404. Otherwise the new expiry is echoed back.
            var lease = leases.Renew(leaseId);
            return lease is null
                ? Results.NotFound(new { error = "lease_not_found", detail = "lease does not exist or has expired" })
                : Results.Ok(new { lease.LeaseId, lease.InterfaceId, lease.ExpiresAt });
        });

        // The optional "cause" query value is forwarded unchanged to RestartAsync along with the
        // worker manager.
        app.MapPost("/api/models/fmu/instances/{leaseId}/restart",
            (string leaseId, string? cause, FmuInstanceService instances, WorkerManager workers, CancellationToken ct) =>
                instances.RestartAsync(leaseId, workers, ct, cause));

        app.MapDelete("/api/models/fmu/instances/{leaseId}", async (string leaseId, FmuLeaseRegistry leases,
            FmuInstanceService instances, CancellationToken ct) =>
        {
            // Release returns null for an unknown lease. Otherwise it returns the interface id and
            // whether this was that interface's last lease.
            var release = leases.Release(leaseId);
            if (release is null)
            {
                return Results.NotFound(new { error = "lease_not_found" });
            }

            var (interfaceId, last) = release.Value;
            // Only releasing the last lease removes the interface. The lease is already released
            // at this point, so a removal timeout is answered through ConfigStoreGuard.Busy
            // without restoring the lease.
            if (last)
            {
                try
                {
                    await instances.RemoveInterfaceAsync(interfaceId, ct);
                }
                catch (TimeoutException exception)
                {
                    return ConfigStoreGuard.Busy(exception);
                }
            }

            return Results.Ok(new { released = true, interfaceId, removed = last });
        });
    }

    /// <summary>
    /// Order matters here: origin check first, then archive existence, then the store update, then
    /// restarts. An unknown archive therefore leaves both the store and the workers untouched.
    /// </summary>
    private static async Task<IResult> SetTrustAsync(string sha, HttpContext context, FmuStore store,
        FmuInstanceService instances, WorkerManager workers, IConfiguration configuration, bool trusted)
    {
        // Trust changes the sim/worker boundary and restarts running instances of
        // this exact archive, so only the official web UI may request it.
        if (!UpdateEndpoints.IsBrowserCallerAcceptable(context.Request, configuration, true,
                OfficialWebOrigins, context.RequestServices.GetService<OriginPolicy>()))
        {
            // The 403 body echoes the request's Origin header to show the caller what was
            // rejected.
            return Results.Json(new
            {
                error = "update_origin_denied",
                detail = "FMU trust requires the official V6 web UI "
                         + $"(Origin '{context.Request.Headers.Origin}'; Referer/Sec-Fetch-Site missing or foreign on this host"
                         + ")."
            }, statusCode: 403);
        }

        // Normalizing first means the store update and the restart lookup both use the same
        // canonical hash.
        var normalized = FmuStore.NormalizeSha(sha);
        if (normalized is null || store.GetMeta(normalized) is null)
        {
            return Results.NotFound(new { error = "fmu_not_found" });
        }

        if (trusted)
        {
            // The caller's Origin header is stored alongside the trust record.
            await store.SetTrustedAsync(normalized, context.Request.Headers.Origin.ToString());
        }
        else
        {
            await store.RevokeTrustAsync(normalized);
        }

        // A running worker pins its effective FMU policy; restart the affected
        // interfaces so the next instance runs with the new effective policy.
        var affected = instances.InterfacesUsing(normalized).Select(i => i.Id).ToList();
        // The outcome's Restarted and Quiesced values are passed straight through to the response.
        var outcome = await workers.TryRestartInterfacesAsync(affected, true);

        return Results.Ok(new
        {
            sha256 = normalized,
            trusted,
            restarted = outcome.Restarted,
            quiesced = outcome.Quiesced
        });
    }

    /// <summary>
    /// Shared response shape for upload and lookup. created is true or false after an upload and
    /// null for a plain lookup, and trusted is true whenever the store holds a trust record.
    /// </summary>
    private static object Describe(FmuMeta meta, FmuStore store, FmuInstanceService instances,
        bool? created = null)
    {
        var trust = store.GetTrust(meta.Sha256);
        return new
        {
            sha256 = meta.Sha256,
            created,
            // Persistent operator trust.
            trusted = trust is not null,
            trustedAt = trust?.TrustedAt,
            interfaces = instances.InterfacesUsing(meta.Sha256).Count,
            model = new
            {
                modelName = meta.ModelName,
                guid = meta.Guid,
                fmiVersion = meta.FmiVersion,
                modelIdentifier = meta.ModelIdentifier,
                generationTool = meta.GenerationTool,
                generationDateAndTime = meta.GenerationDateAndTime,
                byteLength = meta.ByteLength,
                metaVersion = meta.MetaVersion
            },
            variables = meta.Variables.Select(v =>
            {
                // Each variable is mapped separately. The semantic key, direction and reference
                // mode appear only when mapping succeeds, and reason appears only when it fails.
                var mapped = FmiVariableMap.TryMap(v, out var semanticKey, out var semanticDirection,
                    out var referenceSupported, out var reason);
                return new
                {
                    name = v.Name,
                    valueReference = v.ValueReference,
                    causality = v.Causality,
                    variability = v.Variability,
                    type = v.Type,
                    start = v.Start,
                    unit = v.Unit,
                    description = v.Description,
                    initial = v.Initial,
                    min = v.Min,
                    max = v.Max,
                    declaredType = v.DeclaredType,
                    enumItems = v.EnumItems?.Select(i => new { name = i.Name, value = i.Value }).ToList(),
                    startOverrideAllowed = FmiStartOverrideRules.IsAllowed(v, out _),
                    startCausesRestart = FmiStartOverrideRules.RequiresRestart(v),
                    canMap = mapped,
                    semanticKey = mapped ? semanticKey : null,
                    semanticDirection = mapped ? semanticDirection : null,
                    referenceSupported = mapped
                        ? referenceSupported ? "automatic" : "semantic_name_controls_unsupported"
                        : null,
                    reason = mapped ? null : reason
                };
            }).ToList()
        };
    }

    /// <summary>
    /// Serves all three size rejections: declared length, multipart file length, and the size
    /// reported by the store. The status is 413 both in the problem+json body and on the response.
    /// </summary>
    private static IResult TooLarge(long limitBytes, long requestedBytes) => Results.Json(new
    {
        error = "fmu_too_large",
        status = 413,
        title = "FMU archive too large",
        detail = $"FMU archive is {requestedBytes} bytes; the configured limit is {limitBytes} bytes.",
        maxUploadBytes = limitBytes,
        requestedBytes = requestedBytes
    }, contentType: "application/problem+json",
        statusCode: 413);
}

using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Json;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using dalnebex.Connect.Core;
using dalnebex.Connect.Protocols.Fmi;

namespace dalnebex.Connect.Api
{
    /// <summary>
    /// The shared `If-Match` revision precondition of the config write path: when the header is present it overrides the
    /// body's `expectedRevision`, absent keeps the body's, and `*` opts out.
    /// </summary>
    internal static class ConfigIfMatch
    {
        public const string Header = "If-Match";

        /// <summary>
        /// Reads the header: null when absent or the wildcard; an unparseable value sets <paramref name="error"/>.
        /// Quotes and a weak `W/` marker are stripped.
        /// </summary>
        public static ConfigPrecondition? Read(HttpRequest request, out IResult? error)
        {
            error = null;
            // A header that is present but has no values counts as absent, so the body's
            // `expectedRevision` still applies.
            if (!request.Headers.TryGetValue(Header, out var raw) || raw.Count == 0)
            {
                return null;
            }

            var text = raw.ToString().Trim();
            if (text == "*")
            {
                return null;
            }

            // A weak `W/` marker is dropped, so `W/"cfg:3"` and `"cfg:3"` give the same
            // precondition.
            if (text.StartsWith("W/", StringComparison.Ordinal))
            {
                text = text[2..];
            }

            text = text.Trim('"', ' ');
            // the LAST colon: a config synthesizes `<name>:<hash>` instance ids that themselves contain a colon
            var colon = text.LastIndexOf(':');
            // `colon > 0` needs a non-empty instance. `NumberStyles.None` takes plain digits only,
            // so signs, spaces and values beyond `long` fail. Example: `"cfg:ab12:7"` gives
            // instance `cfg:ab12` and revision 7.
            if (colon > 0 && long.TryParse(text[(colon + 1)..], NumberStyles.None, CultureInfo.InvariantCulture, out var revision))
            {
                return new ConfigPrecondition(text[..colon], revision);
            }

            // Returns null as in the absent case, so callers must check `error` before treating
            // null as "no precondition".
            error = Results.Json(new { error = "malformed.data", message = $"{Header} must be `<instance>:<revision>`" }, statusCode: StatusCodes.Status400BadRequest);
            return null;
        }

        /// <summary>
        /// Stamps the live revision and instance headers on the response.
        /// </summary>
        public static void Stamp(HttpContext http, long revision, string instance)
        {
            http.Response.Headers["X-DalnebexConnect-Revision"] = revision.ToString(CultureInfo.InvariantCulture);
            http.Response.Headers["X-DalnebexConnect-Instance"] = instance;
        }

        /// <summary>
        /// The 409 revision mismatch answer, carrying the live pair so the caller re-reads the view.
        /// </summary>
        public static IResult Mismatch(HttpContext http, long liveRevision, string liveInstance)
        {
            Stamp(http, liveRevision, liveInstance);
            return Results.Json(MismatchBody(liveRevision, liveInstance), statusCode: StatusCodes.Status409Conflict);
        }

        /// <summary>
        /// The 409 revision mismatch body, shared so every answer carrying it stays the same.
        /// </summary>
        public static object MismatchBody(long liveRevision, string liveInstance) =>
            new { result = CResult.Failed, error = "revision.mismatch", message = ConfigApplyResult.RevisionMismatchDetail, revision = liveRevision, instance = liveInstance };

        /// <summary>
        /// Decorates an already-built result with the live view headers.
        /// </summary>
        public static IResult Stamped(IResult inner, long revision, string instance) => new StampedResult(inner, revision, instance);

        /// <summary>
        /// Headers are set when the result executes, just before the inner result writes, so they
        /// reach the response even if this result is built early.
        /// </summary>
        private sealed class StampedResult(IResult inner, long revision, string instance) : IResult
        {
            public Task ExecuteAsync(HttpContext httpContext)
            {
                Stamp(httpContext, revision, instance);
                return inner.ExecuteAsync(httpContext);
            }
        }
    }

    /// <summary>
    /// The HTTP write path to a config: one call, one apply; body limits are enforced at this boundary.
    /// </summary>
    public static class ConfigOpsEndpoints
    {
        /// <summary>
        /// Checked after deserializing; an empty list is refused separately with its own 400.
        /// </summary>
        public const int MaxOps = 10_000;
        /// <summary>
        /// 4 * 1024 * 1024 = 4,194,304 bytes; a body of exactly this size is accepted.
        /// </summary>
        public const long MaxBodyBytes = 4L * 1024 * 1024;

        public static void MapConfigOpsEndpoints(this WebApplication app)
        {
            app.MapPost("/api/config/ops", async (ConfigStore store, HttpContext http, IOptions<JsonOptions> json, CancellationToken ct) => {
                // A null body with no reject means an empty body, which ApplyAsync answers with
                // the "at least one operation" 400.
                var (body, earlyReject) = await ReadBodyAsync(http, store, json.Value.SerializerOptions, ct);
                if (earlyReject != null)
                {
                    return earlyReject;
                }

                // Optional service; without it the plan runs with no FMU metadata lookup.
                var fmuStore = http.RequestServices.GetService<FmuStore>();
                // Only the apply runs inside the guard; body-read refusals are answered before any
                // store lock is sought.
                return await ConfigStoreGuard.GuardAsync(() => ApplyAsync(body, store, http, fmuStore, ct));
            });
        }

        /// <summary>
        /// Streams the request body into a size-capped buffer and deserializes it itself - so an oversize request is our clean
        /// 413 answer and never a broken pipe while Kestrel still waits for the in-flight body.
        /// </summary>
        private static async Task<(ConfigOpsRequest? Body, IResult? Reject)> ReadBodyAsync(HttpContext http, ConfigStore store, JsonSerializerOptions options, CancellationToken ct)
        {
            var declared = http.Request.ContentLength;
            // A missing Content-Length is null and compares false, so chunked bodies fall through
            // to the streaming cap below.
            if (declared > MaxBodyBytes)
            {
                return (null, TooLarge(http, store, declared));
            }

            // Lines the server's own body limit up with ours; once reading has started the feature
            // is read-only and is left alone.
            if (http.Features.Get<Microsoft.AspNetCore.Http.Features.IHttpMaxRequestBodySizeFeature>() is { IsReadOnly: false } limits)
            {
                limits.MaxRequestBodySize = MaxBodyBytes;
            }

            // a declared charset other than UTF-8 is refused rather than read as UTF-8
            if (!string.IsNullOrEmpty(http.Request.ContentType)
                && System.Net.Http.Headers.MediaTypeHeaderValue.TryParse(http.Request.ContentType, out var mediaType)
                && !string.IsNullOrWhiteSpace(mediaType.CharSet)
                && !mediaType.CharSet.Trim('"', ' ').Equals("utf-8", StringComparison.OrdinalIgnoreCase)
                && !mediaType.CharSet.Trim('"', ' ').Equals("utf-8", StringComparison.OrdinalIgnoreCase))
            {
                return (null, Header(http, store.Revision, store.Instance, Results.Json(new { error = CHttpErrors.UnsupportedMediaType, message = "Write bodies are application/json (UTF-8)" }, statusCode: StatusCodes.Status415UnsupportedMediaType)));
            }

            using var buffer = new MemoryStream();
            try
            {
                var chunk = new byte[16 * 1024];
                int read;
                while ((read = await http.Request.Body.ReadAsync(chunk, ct)) > 0)
                {
                    // Checked before writing, so the buffer never holds more than MaxBodyBytes.
                    if (buffer.Length + read > MaxBodyBytes)
                    {
                        // Only part of the body has been read, so no received size is reported.
                        return (null, TooLarge(http, store, null));
                    }

                    buffer.Write(chunk, 0, read);
                }
            }
            catch (BadHttpRequestException exception) when (exception.StatusCode == StatusCodes.Status413PayloadTooLarge)
            {
                // The server's own limit tripped mid-read; it is answered with the same 413 body.
                return (null, TooLarge(http, store, null));
            }

            // Empty is not malformed JSON: it returns no body and no reject.
            if (buffer.Length == 0)
            {
                return (null, null);
            }

            buffer.Position = 0;
            try
            {
                // A literal `null` body deserializes to null and gets the same "at least one
                // operation" 400.
                return (await JsonSerializer.DeserializeAsync<ConfigOpsRequest>(buffer, options, ct), null);
            }
            catch (JsonException exception)
            {
                return (null, Header(http, store.Revision, store.Instance, Results.BadRequest(new { error = CHttpErrors.BadRequest, message = "Malformed JSON: " + exception.Message })));
            }
        }

        /// <summary>
        /// The 413 answer, carrying the limit and - when it was declared up front - the size that blew it, so a curl tells its
        /// caller WHICH limit it hit instead of falling through to Kestrel's generic 413.
        /// </summary>
        private static IResult TooLarge(HttpContext http, ConfigStore store, long? declaredBytes) => Header(http, store.Revision, store.Instance, Results.Json(
            new { error = "payload.too.large", message = $"Body exceeds the {MaxBodyBytes} byte write limit", maxBodyBytes = MaxBodyBytes, receivedBytes = declaredBytes },
            statusCode: StatusCodes.Status413PayloadTooLarge));

        /// <summary>
        /// The single write path: plans the ops (with the optional FMU metadata lookup), applies them, and after an accepted
        /// create reads the mirror warnings.
        /// </summary>
        public static async Task<ConfigOpsResponse> RunAsync(ConfigStore store, IReadOnlyList<ConfigOpRequest> ops, long? expectedRevision, string? expectedInstance, CancellationToken ct, FmuStore? fmuStore = null)
        {
            var results = new List<ConfigOpResult>(ops.Count);
            // Null when no FmuStore is registered, so planning gets no metadata lookup.
            Func<string, FmuMeta>? getMeta = fmuStore == null ? null : fmuStore.GetMeta;
            var applied = await store.ApplyAsync(
                expectedRevision: expectedRevision,
                plan: ConfigOps.Plan(ops, results, getMeta),
                validation: ConfigValidationProfile.Ops,
                expectedInstance: expectedInstance,
                ct: ct);

            IReadOnlyList<string> warnings = [];
            // `o?.Op` guards null entries and null ops from the JSON list; StartsWith also matches
            // op names that extend these two prefixes.
            if (applied.Outcome == ConfigApplyOutcome.Committed
                && ops.Any(o => o?.Op != null && (o.Op.StartsWith("signal.create", StringComparison.Ordinal) || o.Op.StartsWith("config.create", StringComparison.Ordinal))))
            {
                // only the two creating kinds can tip a config INTO a mirror ambiguity its own per-op checks pass; patches and
                // shared resources never can, so they skip this committed-snapshot read on the hot path
                warnings = (await store.ReadAsync(MirrorResolver.Warnings, ct)).Item1;
            }

            return new ConfigOpsResponse(applied, results, warnings);
        }

        private static async Task<IResult> ApplyAsync(ConfigOpsRequest? body, ConfigStore store, HttpContext http, FmuStore? fmuStore, CancellationToken ct)
        {
            if (body?.Ops == null || body.Ops.Count == 0)
            {
                return Header(http, store.Revision, store.Instance, Results.BadRequest(new { error = CHttpErrors.BadRequest, message = "`ops` must contain at least one operation" }));
            }

            if (body.Ops.Count > MaxOps)
            {
                return Header(http, store.Revision, store.Instance, Results.BadRequest(new { error = CHttpErrors.BadRequest, message = $"At most {MaxOps} operations per request" }));
            }

            // `If-Match` OVERRIDES the body's `expectedRevision`; absent header -> body field (null = unconditional);
            // `*` = opt out per request
            var precondition = ConfigIfMatch.Read(http.Request, out var preconditionError);
            if (preconditionError != null)
            {
                return Header(http, store.Revision, store.Instance, preconditionError);
            }

            // Each field falls back separately, but a parsed header always supplies both, so then
            // neither body field is used.
            var response = await RunAsync(store, body.Ops, precondition?.Revision ?? body.ExpectedRevision, precondition?.Instance ?? body.ExpectedInstance, ct, fmuStore);
            var applied = response.Applied;
            // Any outcome other than Rejected or RevisionMismatch answers 200: "applied" when
            // Committed, otherwise "noop".
            var result = applied.Outcome switch
            {
                ConfigApplyOutcome.Rejected => Results.BadRequest(new { error = "ops.rejected", message = ConfigApplyResult.OpsRejectedDetail, errors = applied.Errors, results = response.Results, revision = applied.Revision, instance = applied.Instance }),
                // an `If-Match` precondition answers with the shared mismatch body; the body-field path keeps its
                // established `stale.revision` wire code
                ConfigApplyOutcome.RevisionMismatch when precondition != null => ConfigIfMatch.Mismatch(http, applied.Revision, applied.Instance),
                ConfigApplyOutcome.RevisionMismatch => Results.Json(new { error = "stale.revision", message = ConfigApplyResult.RevisionMismatchDetail, revision = applied.Revision, instance = applied.Instance }, statusCode: StatusCodes.Status409Conflict),
                _ => Results.Ok(new { status = applied.Outcome == ConfigApplyOutcome.Committed ? "applied" : "noop", revision = applied.Revision, instance = applied.Instance, results = response.Results, warnings = response.Warnings })
            };
            // Headers carry the revision and instance reported by the apply, not the pre-request
            // pair.
            return Header(http, applied.Revision, applied.Instance, result);
        }

        /// <summary>
        /// Sets the headers on the live response at once, unlike Stamped, which waits until the
        /// result executes.
        /// </summary>
        private static IResult Header(HttpContext http, long revision, string instance, IResult result)
        {
            http.Response.Headers["X-DalnebexConnect-Revision"] = revision.ToString(CultureInfo.InvariantCulture);
            http.Response.Headers["X-DalnebexConnect-Instance"] = instance;
            return result;
        }

        /// <summary>
        /// The write body: an optional expected revision and instance, and the ops to apply.
        /// </summary>
        public sealed class ConfigOpsRequest
        {
            /// <summary>
            /// Null means unconditional unless an `If-Match` header is sent.
            /// </summary>
            public long? ExpectedRevision { get; set; }
            public string? ExpectedInstance { get; set; }
            public List<ConfigOpRequest>? Ops { get; set; }
        }
    }

    /// <summary>
    /// The write path's answer: the apply result, the per-op results and the warnings.
    /// </summary>
    public sealed record ConfigOpsResponse(ConfigApplyResult Applied, IReadOnlyList<ConfigOpResult> Results, IReadOnlyList<string> Warnings);

    /// <summary>
    /// The store's exceptions become the package's one HTTP language: a lock acquire timeout is a transient collision, so
    /// it answers 503 rather than surfacing an unmapped 500.
    /// </summary>
    public static class ConfigStoreGuard
    {
        /// <summary>
        /// Only TimeoutException is mapped; every other exception propagates unchanged.
        /// </summary>
        public static async Task<IResult> GuardAsync(Func<Task<IResult>> write)
        {
            try
            {
                return await write();
            }
            catch (TimeoutException exception)
            {
                return Busy(exception);
            }
        }

        public static IResult Busy(TimeoutException exception) => Results.Json(
            new { error = CErrorDomains.Busy, code = CErrorDomains.Busy, result = CResult.Failed, message = exception.Message },
            statusCode: StatusCodes.Status503ServiceUnavailable);
    }
}

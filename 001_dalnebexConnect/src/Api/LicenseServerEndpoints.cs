/*
 * Maps the license server's HTTP routes onto LeaseService, LicenseServerRuntime and related
 * services, turning JSON bodies, query values and the bearer header into service calls and
 * wrapping each result as JSON. Map builds one token bucket limiter and attaches it through a
 * filter on an empty-prefix route group, so every route mapped on that group draws from the same
 * budget of ten requests per minute. /health and the /v1/admin routes are mapped on the app
 * directly and bypass the limiter. Every /v1/admin route except /v1/admin/info is chained with
 * RequireLocalAdmin.
 */
using dalnebex.Connect.LicenseServer;
using dalnebex.Connect.Licensing;
using System.Threading.RateLimiting;

namespace dalnebex.Connect.Api;

/// <summary>
///     HTTPS API of the license server: the LAN endpoints lease holders talk to (/health, /v1/info,
///     /v1/pair, /v1/entitlement, /v1/lease …), the localhost admin endpoints the desk UI uses
///     (/v1/admin/status, /v1/admin/leases, /v1/admin/log, /v1/admin/clients, /v1/admin/pair-codes,
///     DELETE /v1/admin/lease/{id}). Mutating endpoints use POST and read the body directly.
///     Anonymous endpoints share one rate-limit bucket; 429 responses mirror the §14 envelope.
/// </summary>
public static class LicenseServerEndpoints {

    /// <summary>
    /// Returns whatever follows a case-insensitive "Bearer " prefix, so "bearer abc" yields "abc".
    /// A missing header or any other scheme gives an empty string, which is passed on to
    /// LeaseService as is rather than rejected here.
    /// </summary>
    private static string ClientKey(HttpContext context) {
        string auth = context.Request.Headers.Authorization.ToString();
        return auth.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) ? auth[7..] : "";
    }

    /// <summary>
    /// These records are bound from the JSON request body. Parameters with defaults take those
    /// values when the property is absent.
    /// </summary>
    public sealed record PairRequest(string Code, string InstanceKey);

    public sealed record EntitlementRequest(string InstanceKey, string? EntitlementId = null, string? KnownFloatingJti = null);

    public sealed record AcquireRequest(string InstanceKey, string HolderId, string? ReplacesHolderId = null, string Hostname = "", string Version = "");

    public sealed record HeartbeatRequest(string LeaseId, string HolderKey, string? KnownFloatingJti = null);

    public sealed record ReleaseRequest(string LeaseId, string HolderKey, bool RevocationAck = false);

    public sealed record PairCodeRequest(string? Name = null);

    public sealed record FloatingImportRequest(string Token, bool Force = false);

    public sealed record FloatingActivateRequest(string LicenseKey, bool Force = false);

    public sealed record RemovePoolRequest(bool Force = false);

    public sealed record FloatingOfflineRequestBody(string? LicenseKey = null);

    public static void Map(WebApplication app) {
        // journal health for probes (api.md: /health is the journal health probe)
        app.MapGet("/health", (LeaseJournal journal) => Results.Json(new {
            status = journal.IsAvailable ? "ok" : "degraded",
            service = "license-server",
            journal = journal.Error
        }, statusCode: journal.IsAvailable ? 200 : 503));

        // one bucket shared by all anonymous clients (protocol §2)
        var limiter = new TokenBucketRateLimiter(new TokenBucketRateLimiterOptions {
            TokenLimit = 10,                 // requests per minute
            TokensPerPeriod = 10,
            ReplenishmentPeriod = TimeSpan.FromMinutes(1),
            AutoReplenishment = true,
            QueueLimit = 0
        });

        // The empty prefix leaves each path unchanged; the group exists only so the rate-limit
        // filter covers the endpoints mapped on it.
        RouteGroupBuilder group = app.MapGroup("");
        // QueueLimit is 0, so AttemptAcquire never waits. With the bucket empty, the request gets
        // 429 at once; the eleventh call within a minute is refused until replenishment adds ten
        // tokens. The lease is disposed after the handler finishes.
        group.AddEndpointFilter(async (context, next) => {
            using RateLimitLease permit = limiter.AttemptAcquire();
            return permit.IsAcquired
                ? await next(context)
                : Results.Json(new { code = "rate_limited", message = "slow down", details = "" }, statusCode: 429);
        });

        // --- LAN endpoints (lease protocol §4, §2: rate-limited, never per-seat) ---
        group.MapGet("/v1/info", async (LeaseService leases) => Results.Ok(await leases.InfoAsync()));

        // Pairing uses only the code and instance key from the body and reads no bearer key.
        group.MapPost("/v1/pair", async (PairRequest request, LeaseService leases) =>
            Results.Ok(await leases.PairAsync(request.Code, request.InstanceKey)));

        // The bearer key from ClientKey is passed alongside the body fields, so an unauthenticated
        // caller reaches the service with an empty key.
        group.MapPost("/v1/entitlement",
            async (EntitlementRequest request, HttpContext http, LeaseService leases) =>
                Results.Ok(await leases.EntitlementAsync(ClientKey(http), request.InstanceKey, request.EntitlementId, request.KnownFloatingJti)));

        group.MapPost("/v1/lease", async (AcquireRequest request, HttpContext http, LeaseService leases) =>
            Results.Ok(await leases.AcquireAsync(ClientKey(http), request.InstanceKey, request.HolderId,
                request.ReplacesHolderId, request.Hostname, request.Version)));

        group.MapPost("/v1/lease/heartbeat",
            async (HeartbeatRequest request, HttpContext http, LeaseService leases) =>
                Results.Ok(await leases.HeartbeatAsync(ClientKey(http), request.LeaseId, request.HolderKey, request.KnownFloatingJti)));

        // A release answers 204 with no body, since the service returns nothing to report.
        group.MapPost("/v1/lease/release", async (ReleaseRequest request, HttpContext http, LeaseService leases) => {
            await leases.ReleaseAsync(ClientKey(http), request.LeaseId, request.HolderKey, request.RevocationAck);
            return Results.NoContent();
        });

        // v2 runtime-binding challenge-response (authorization-binding.md §3, protocol §4): the
        // holder presents a server nonce; the server answers with runtime fingerprints it
        // serialized on the holder's behalf, signed for exactly that nonce and this connection.
        group.MapPost("/v1/runtime/proof", (HttpContext http, LicenseServerRuntime runtime, string nonce) => {
            // The nonce is bound from the query string because no route or body parameter supplies
            // it. An invalid nonce, or a runtime without an identity, gets 400 before any proof is
            // computed.
            if (!LicenseRuntimeIdentity.ValidNonce(nonce) || runtime.Identity == null)
                return Results.BadRequest(new { detail = "runtimeProof invalid" });
            // The binding covers the remote and local address and port of this TCP connection, so
            // the proof is tied to the socket that asked for it.
            string binding = LicenseRuntimeIdentity.ConnectionBinding(
                http.Connection.RemoteIpAddress, http.Connection.RemotePort,
                http.Connection.LocalIpAddress, http.Connection.LocalPort);
            return Results.Ok(runtime.Identity.Prove(nonce, binding));
        });

        // admin: the launcher learns the fixed pairing port from this (ssot-files §3)
        app.MapGet("/v1/admin/info", async (HttpContext context, LeaseService leases, LicenseServerHostOptions options,
            LicenseServerListeners listeners) => {
            // The header carries the absolute path of the server directory, escaped so that
            // characters such as spaces arrive as %20 and the value stays a valid header value.
            context.Response.Headers["X-Jls-Directory"] = Uri.EscapeDataString(Path.GetFullPath(options.Directory));
            return Results.Ok(new {
                server = await leases.InfoAsync(),
                certificateSha256 = listeners.CertificateSha256,
                lanPort = listeners.LanPort,
                adminPort = listeners.AdminPort
            });
        });

        // --- admin endpoints (localhost, the desk UI) ---
        app.MapGet("/v1/admin/status", async (LeaseService leases) => Results.Ok(await leases.InfoAsync()))
            .RequireLocalAdmin();

        app.MapGet("/v1/admin/leases", async (LeaseService leases) => Results.Ok(await leases.LeasesAsync()))
            .RequireLocalAdmin();

        app.MapGet("/v1/admin/clients", async (LeaseService leases) => Results.Ok(await leases.ClientsAsync()))
            .RequireLocalAdmin();

        // The since parameter is optional; null is passed straight to Read.
        app.MapGet("/v1/admin/log", (LicenseServerLog log, string? since) => {
            try {
                return Results.Ok(new { entries = log.Read(since) });
            } catch (ArgumentException) {
                // An ArgumentException from Read, such as one raised by an unparsable since value,
                // is reported as status 400 with ProtocolError instead of escaping as an argument
                // error.
                throw new LeaseServerException(400, LicenseCodes.ProtocolError, null);
            }
        }).RequireLocalAdmin();

        // The new code is returned together with the listener certificate hash, so both travel to
        // the operator in one response.
        app.MapPost("/v1/admin/pair-codes", async (PairCodeRequest request, LeaseService leases, LicenseServerListeners listeners) => {
            var code = await leases.CreatePairCodeAsync(request.Name);
            return Results.Ok(new { code, certificateSha256 = listeners.CertificateSha256 });
        }).RequireLocalAdmin();

        // The id comes from the route; the service result is returned unchanged as 200.
        app.MapDelete("/v1/admin/client/{id}", async (string id, LeaseService leases) => Results.Ok(await leases.UnpairAsync(id)))
            .RequireLocalAdmin();

        app.MapDelete("/v1/admin/lease/{leaseId}", async (string leaseId, LeaseService leases) =>
            Results.Ok(await leases.RevokeAsync(leaseId))).RequireLocalAdmin();

        // --- floating pool admin (floating.md §2.1.1) ---
        app.MapPost("/v1/admin/floating/import", async (FloatingImportRequest request, LeaseService leases) =>
            Results.Ok(await leases.ImportAsync(request.Token, request.Force))).RequireLocalAdmin();

        // one-shot server activation with the biz portal (authorization-binding.md §8.3-F)
        app.MapPost("/v1/admin/floating/activate",
            async (FloatingActivateRequest request, FloatingActivationClient activation, CancellationToken token) =>
                Results.Ok(await activation.ActivateAsync(request.LicenseKey, token, request.Force)))
            .RequireLocalAdmin();

        // biz-portal offline fallback (authorization-binding.md §8.3-F): a
        // signed authorization request JSON the operator takes to another machine.
        app.MapPost("/v1/admin/floating/offline-request",
            (FloatingOfflineRequestBody request, Connect.Licensing.HardwareFingerprint hardware, ServerSigningKey key) =>
                Results.Ok(FloatingOfflineRequest.Create(request.LicenseKey, hardware, key)))
            .RequireLocalAdmin();

        // The body is nullable and marked FromBody explicitly, so a DELETE sent without a body
        // binds null and Force falls back to false.
        app.MapDelete("/v1/admin/floating/{poolId}", async (string poolId, [Microsoft.AspNetCore.Mvc.FromBody] RemovePoolRequest? request, LeaseService leases) =>
            Results.Ok(await leases.RemovePoolAsync(poolId, request?.Force ?? false))).RequireLocalAdmin();
    }
}

/*
 * Maps the HTTP endpoints for licensing: status reads, a loopback-only runtime proof, offline
 * token import and activation-code generation, online activation and deactivation through the
 * activation client, and community registration. Each handler gets its services by minimal-API
 * parameter injection and turns the service result into a status code and a small JSON body. Most
 * failure bodies carry the same code under both "error" and "reason". Online activation and
 * deactivation stop early when the license service is in client mode. Portal rejections share
 * RejectionPayload, which adds the blocking devices and the portal address.
 */
using System.Net;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Connections.Features;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using dalnebex.Connect.Core;
using dalnebex.Connect.Licensing;
using Microsoft.AspNetCore.Http.Features;

namespace dalnebex.Connect.Api;

public static class LicenseEndpoints
{
    /// <summary>
    /// Human-readable text put in "error" on the 503 replies for an unavailable fingerprint; the
    /// machine code of the failure goes in "reason" beside it.
    /// </summary>
    private const string FingerprintUnavailableMessage = "Hardware fingerprint unavailable on this machine - contact support";

    public static void MapLicenseEndpoints(this Microsoft.AspNetCore.Builder.WebApplication app)
    {
        // Status is computed from the admitted signal count, and the with-expression adds seat
        // state. GetService returns null when no WriteSeatRegistry is registered, and WriteSeats
        // is then null instead of the request failing.
        app.MapGet("/api/license/status", (
            Microsoft.AspNetCore.Http.HttpContext context,
            LicenseService license,
            SignalStore signals) =>
            Microsoft.AspNetCore.Http.Results.Ok(license.GetStatus(signals.AdmittedCount) with
            {
                // Make PLC write seat state visible to the admin console so that seat
                // exhaustion is diagnosable instead of silently denying writes.
                WriteSeats = context.RequestServices.GetService<WriteSeatRegistry>()?.StatusInfo
            }));
        app.MapGet("/api/license/runtime-proof", (
            Microsoft.AspNetCore.Http.HttpContext context,
            LicenseRuntimeIdentity identity,
            string nonce) =>
        {
            // The proof answers one nonce on one connection, so it must not be kept by any cache
            // and replayed.
            context.Response.Headers.CacheControl = "no-store";
            // Endpoints are read from the raw socket when the connection exposes it. Otherwise
            // each value falls back to HttpContext.Connection, one field at a time.
            var socket = context.Features.Get<IConnectionSocketFeature>()?.Socket;
            var peer = socket?.RemoteEndPoint is IPEndPoint ep ? ep : null;
            var local = socket?.LocalEndPoint is IPEndPoint ep2 ? ep2 : null;
            var peerAddress = peer?.Address ?? context.Connection.RemoteIpAddress;
            // A non-loopback peer and a nonce rejected by ValidNonce both return the same
            // ProofUnavailable body, so the caller cannot tell which check failed.
            if (peerAddress is null || !IPAddress.IsLoopback(peerAddress) || !LicenseRuntimeIdentity.ValidNonce(nonce))
                return Microsoft.AspNetCore.Http.Results.BadRequest(new { error = LicenseRuntimeIdentity.ProofUnavailable });
            // The binding takes both addresses and both ports, which ties the proof to this TCP
            // connection and not only to the nonce.
            var binding = LicenseRuntimeIdentity.ConnectionBinding(
                peerAddress, peer?.Port ?? context.Connection.RemotePort,
                local?.Address ?? context.Connection.LocalIpAddress, local?.Port ?? context.Connection.LocalPort);
            return Microsoft.AspNetCore.Http.Results.Ok(identity.Prove(nonce, binding));
        });
        app.MapGet("/api/license/local-status", (
            Microsoft.AspNetCore.Http.HttpContext context,
            LicenseService license,
            LicenseStore store,
            SignalStore signals) =>
        {
            // Only loopback callers get the header with the license store directory; remote
            // callers get the same body without it. EscapeDataString keeps the path within
            // characters that are valid in a header.
            var peer = context.Connection.RemoteIpAddress;
            if (peer is not null && IPAddress.IsLoopback(peer))
                context.Response.Headers["X-Dalnebex-License-Store"] = Uri.EscapeDataString(Path.GetFullPath(Path.GetDirectoryName(store.LicensePath)!));
            return Microsoft.AspNetCore.Http.Results.Ok(license.GetStatus(signals.AdmittedCount) with
            {
                WriteSeats = context.RequestServices.GetService<WriteSeatRegistry>()?.StatusInfo
            });
        });
        app.MapPost("/api/license/activate", (
            LicenseTokenRequest request,
            LicenseService license) =>
        {
            // A license key that IsLicenseKey does not accept is passed as null, so a malformed
            // key is dropped and the token is still imported.
            var result = license.ImportActivation(
                request.Token,
                OfflineActivationRequest.IsLicenseKey(request.LicenseKey) ? request.LicenseKey : null);
            // A StaleStore error maps to 409 Conflict; every other import error is a 400.
            return result.IsValid
                ? Microsoft.AspNetCore.Http.Results.Ok(new { ok = true, state = license.State.ToString() })
                : Microsoft.AspNetCore.Http.Results.Json(
                    new { error = result.Error, reason = result.Error },
                    statusCode: result.Error == LicenseService.StaleStore ? StatusCodes.Status409Conflict : StatusCodes.Status400BadRequest);
        });

        app.MapGet("/api/license/fingerprint-code", (
            Microsoft.AspNetCore.Http.HttpContext context,
            HardwareFingerprint hardwareFingerprint,
            IConfiguration configuration,
            ILoggerFactory loggerFactory) =>
        {
            context.Response.Headers.CacheControl = "no-store";
            // The fingerprint is read once here; its components feed the activation code and its
            // unavailable list feeds the log below.
            var fingerprint = hardwareFingerprint.GetFingerprint();
            var query = context.Request.Query;
            // FirstOrDefault gives null for any absent query value, so Create receives the four
            // optional parameters as possibly null. The tool version is the assembly's
            // informational version, or the default when that attribute is missing.
            var activation = OfflineActivationRequest.Create(
                query[OfflineActivationRequest.FingerprintParameter].FirstOrDefault(),
                query[OfflineActivationRequest.ChallengeParameter].FirstOrDefault(),
                query[OfflineActivationRequest.ToolVersionParameter].FirstOrDefault(),
                query[OfflineActivationRequest.ContextParameter].FirstOrDefault(),
                Environment.MachineName, fingerprint.Components, DateTimeOffset.UtcNow,
                typeof(LicenseEndpoints).Assembly
                    .GetCustomAttributes(typeof(AssemblyInformationalVersionAttribute), false)
                    .Cast<AssemblyInformationalVersionAttribute>()
                    .FirstOrDefault()?.InformationalVersion ?? LicenseDefaults.DefaultToolVersion);

            // An unavailable fingerprint is a machine-side condition, so it is a 503, while any
            // other Create error is a 400 at the next check.
            if (activation.Error == OfflineActivationRequest.FingerprintUnavailable)
            {
                // Safe diagnostics only: component labels and activation
                // failure reasons. Never component values or tokens.
                loggerFactory.CreateLogger(typeof(LicenseEndpoints).FullName!).LogWarning(
                    "Hardware fingerprint unavailable; unavailable component(s): {Components}. If the backend is run via IIS Express or VS2022, it may be non-elevated; run the installed Windows service instead.",
                    fingerprint.UnavailableComponents.Count == 0
                        ? "(none reported)"
                        : string.Join(',', fingerprint.UnavailableComponents));
                return Microsoft.AspNetCore.Http.Results.Json(new
                {
                    error = FingerprintUnavailableMessage,
                    reason = activation.Error
                }, statusCode: StatusCodes.Status503ServiceUnavailable);
            }

            if (activation.Error is not null)
                return Microsoft.AspNetCore.Http.Results.BadRequest(new { error = activation.Error, reason = activation.Error });

            // The portal URL comes from the configured key and falls back to the built-in default.
            return Microsoft.AspNetCore.Http.Results.Ok(new
            {
                activationCode = activation.Code,
                portalUrl = configuration[LicenseDefaults.PortalUrlEnvironment] ?? LicenseDefaults.DefaultPortalUrl
            });
        });

        app.MapPost("/api/activation/online/activate", async (
            LicenseActivationRequest request,
            LicenseActivationClient activationClient,
            LicenseService license,
            HardwareFingerprint hardwareFingerprint,
            ILoggerFactory loggerFactory,
            IConfiguration configuration,
            CancellationToken cancellationToken) =>
        {
            // Client mode refuses before the portal is contacted at all.
            if (license.IsClientMode) return ClientModeRefused();

            var result = await activationClient.ActivateAsync(request.LicenseKey, request.TermsVersion, cancellationToken);
            if (result.IsSuccess)
                return Microsoft.AspNetCore.Http.Results.Ok(new { ok = true, state = license.State.ToString() });

            if (result.Failure == LicenseActivationFailure.FingerprintUnavailable)
            {
                // The fingerprint is read again here only to log which component labels were
                // unavailable.
                var fp = hardwareFingerprint.GetFingerprint();
                loggerFactory.CreateLogger(typeof(LicenseEndpoints).FullName!).LogWarning(
                    "Hardware fingerprint unavailable; unavailable component(s): {Components}.",
                    fp.UnavailableComponents.Count == 0 ? "(none reported)" : string.Join(',', fp.UnavailableComponents));
                return Microsoft.AspNetCore.Http.Results.Json(new { error = FingerprintUnavailableMessage, reason = result.ErrorCode }, statusCode: StatusCodes.Status503ServiceUnavailable);
            }

            var error = new { error = result.ErrorCode, reason = result.ErrorCode };
            // Store contention or a concurrent license change gives 409, a portal rejection gives
            // 400 with the device list, an unreachable portal gives 503, and any other failure
            // gives 502.
            return result.Failure switch
            {
                LicenseActivationFailure.StoreBusy or LicenseActivationFailure.LicenseChangedConcurrently
                    => Microsoft.AspNetCore.Http.Results.Json(error, statusCode: StatusCodes.Status409Conflict),
                LicenseActivationFailure.PortalRejected
                    => Microsoft.AspNetCore.Http.Results.BadRequest(RejectionPayload(result, configuration)),
                LicenseActivationFailure.PortalUnreachable
                    => Microsoft.AspNetCore.Http.Results.Json(error, statusCode: StatusCodes.Status503ServiceUnavailable),
                _ => Microsoft.AspNetCore.Http.Results.Json(error, statusCode: StatusCodes.Status502BadGateway)
            };
        });

        app.MapPost("/api/activation/online/deactivate", async (
            LicenseDeactivationRequest request,
            LicenseActivationClient activationClient,
            LicenseService license,
            IConfiguration configuration,
            CancellationToken cancellationToken) =>
        {
            if (license.IsClientMode) return ClientModeRefused();

            var result = await activationClient.DeactivateAsync(request.LicenseKey, cancellationToken);
            if (result.IsSuccess)
                return Microsoft.AspNetCore.Http.Results.Ok(new { ok = true, state = license.State.ToString() });

            var error = new { error = result.ErrorCode, reason = result.ErrorCode };
            // Unlike activation, an unavailable fingerprint here is neither logged nor given the
            // support message; it joins the 503 branch with the plain error code.
            return result.Failure switch
            {
                LicenseActivationFailure.StoreBusy or LicenseActivationFailure.LicenseChangedConcurrently
                    => Microsoft.AspNetCore.Http.Results.Json(error, statusCode: StatusCodes.Status409Conflict),
                LicenseActivationFailure.PortalRejected
                    => Microsoft.AspNetCore.Http.Results.BadRequest(RejectionPayload(result, configuration)),
                LicenseActivationFailure.FingerprintUnavailable or LicenseActivationFailure.PortalUnreachable
                    => Microsoft.AspNetCore.Http.Results.Json(error, statusCode: StatusCodes.Status503ServiceUnavailable),
                _ => Microsoft.AspNetCore.Http.Results.Json(error, statusCode: StatusCodes.Status502BadGateway)
            };
        });

        app.MapPost("/api/activation/community/register", async (
            LicenseRegistrationRequest request,
            LicenseService license,
            CancellationToken cancellationToken) =>
        {
            // A missing consent flag counts as no consent.
            var result = await license.RegisterCommunityAsync(
                request.Email, request.ProductUpdatesConsent ?? false, request.TermsVersion, cancellationToken);
            if (!result.IsAccepted)
            {
                var error = new { error = result.ErrorCode, reason = result.ErrorCode };
                // A stale store gives 409, a corrupt portal state file gives 400, and any other
                // refusal is a 503.
                if (result.ErrorCode == LicenseService.StaleStore) return Microsoft.AspNetCore.Http.Results.Json(error, statusCode: StatusCodes.Status409Conflict);
                if (result.ErrorCode == LicenseActivationClient.PortalStateFileCorrupt) return Microsoft.AspNetCore.Http.Results.BadRequest(error);
                return Microsoft.AspNetCore.Http.Results.Json(error, statusCode: StatusCodes.Status503ServiceUnavailable);
            }

            var payload = new { accepted = true, startedNew = result.StartedNew,
                status = result.StartedNew ? "registration-accepted" : "registration-in-progress",
                registration = result.Registration };
            // A newly started registration answers 202 with a Location pointing at local-status
            // for polling; a registration already in progress answers 200 with the same body.
            return result.StartedNew
                ? Microsoft.AspNetCore.Http.Results.Accepted("/api/license/local-status", payload)
                : Microsoft.AspNetCore.Http.Results.Ok(payload);
        });
    }

    /// <summary>
    /// The reason tells the user that licensing on this machine is managed from the designated
    /// server.
    /// </summary>
    private static Microsoft.AspNetCore.Http.IResult ClientModeRefused() =>
        Microsoft.AspNetCore.Http.Results.BadRequest(new
        {
            error = LicenseService.ClientModeRefused,
            reason = "This machine follows a designated license server; change it on the server under Settings."
        });

    // A rejected activation returns the reason, every blocking device and the portal address.
    private static Dictionary<string, object> RejectionPayload(LicenseActivationResult result, IConfiguration configuration)
    {
        // "devices" is added only for a non-null, non-empty list. For example, two devices give an
        // array of two objects, each with hostname and activatedAt. A null or empty list leaves
        // the key out.
        var payload = new Dictionary<string, object> { ["error"] = result.ErrorCode, ["reason"] = result.ErrorCode };
        if (result.Devices is { Count: > 0 })
            payload["devices"] = result.Devices.Select(device => new { hostname = device.Hostname, activatedAt = device.ActivatedAt }).ToArray();
        payload["portalUrl"] = configuration[LicenseDefaults.PortalUrlEnvironment] ?? LicenseDefaults.DefaultPortalUrl;
        return payload;
    }

    /// <summary>
    /// Bound from the JSON body of the activate request; LicenseKey may be omitted and is then
    /// null.
    /// </summary>
    public sealed record LicenseTokenRequest(string Token, string? LicenseKey = null);

    /// <summary>
    /// TermsVersion is optional and passed to ActivateAsync unchanged, null included.
    /// </summary>
    public sealed record LicenseActivationRequest(string LicenseKey, string? TermsVersion = null);

    public sealed record LicenseDeactivationRequest(string LicenseKey);
    /// <summary>
    /// ProductUpdatesConsent is nullable so the field can be left out of the body; the register
    /// handler reads null as false.
    /// </summary>
    public sealed record LicenseRegistrationRequest(
        string Email,
        bool? ProductUpdatesConsent = null,
        string? TermsVersion = null);
}

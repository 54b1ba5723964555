/*
 * Refreshes the locally saved customer key against the `api/bootstrap` service and keeps the
 * license token bound to that key in step with the answer. `CustomerKeyClient` reads a snapshot of
 * the key store under its lock, sends the key credential and hardware fingerprint outside the
 * lock, then re-enters the lock to apply the result. There it either removes the bound license or
 * imports a new activation token. Ownership of the license token is tracked through `Owner` and
 * `PendingOwner`, which `ReconcileOwnership` settles at the start of each locked section.
 * `CustomerKeyRefreshWorker` repeats the refresh in the background, waiting a day between rounds
 * or the service's cooldown.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace dalnebex.Connect.Licensing;

/// <summary>
/// Last-known-good customer configuration and activation cache.
/// </summary>
public sealed class CustomerKeyClient
{
    /// <summary>
    /// Web defaults read and write camelCase property names case-insensitively, so `KeyGeneration`
    /// binds to `keyGeneration`; the anonymous `hardware_bundle` name is sent as written.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    private readonly HttpClient _http;
    private readonly CustomerKeyStore _keys;
    private readonly HardwareFingerprint _fingerprint;
    private readonly LicenseService _license;

    public CustomerKeyClient(HttpClient http, CustomerKeyStore keys, HardwareFingerprint fingerprint, LicenseService license)
    {
        _http = http;
        _keys = keys;
        _fingerprint = fingerprint;
        _license = license;
    }

    /// <summary>Remove the local key and the license token bound to it.</summary>
    public void ClearSavedKey()
    {
        try
        {
            // Reconciling, removing the token and clearing the key all happen inside one store
            // lock, so no refresh can interleave between them.
            _keys.Locked(state =>
            {
                ReconcileOwnership(state);
                // The license is removed only when this key's owner record holds the token
                // currently installed; a token that belongs to something else is left in place.
                if (state.Owner is { } owner && owner.Jti == _license.CurrentTokenId)
                {
                    var removed = _license.RemoveLicense(state.Owner.Jti);
                    if (!removed.IsValid) throw new IOException(removed.Error ?? "activation removal failed");
                }
                _keys.ClearLocked();
                return true;
            });
        }
        catch (IOException ex) when (ex.Message == "activation removal failed")
        {
            // When removal fails with exactly this message, the key is still cleared, using the
            // unlocked `Clear` because the locked callback has already been left.
            _keys.Clear();
        }
    }

    /// <summary>Refresh from the saved customer key; network failure preserves existing cache.</summary>
    public async Task<CustomerBootstrapResult> RefreshAsync(CancellationToken cancellationToken = default)
    {
        // Revision, owner and token id are captured here and compared again after the network
        // call, because the lock is not held while the request is in flight.
        var request = _keys.Locked(state =>
        {
            ReconcileOwnership(state);
            return (state.Key, state.Revision, state.Owner, _license.CurrentTokenId);
        });
        if (request.Key is null) return new CustomerBootstrapResult("missing_key");
        if (_fingerprint.Current() is not { } bundle)
            return new CustomerBootstrapResult("missing_environment_fingerprint");

        using var message = new HttpRequestMessage(HttpMethod.Post, "api/bootstrap")
        {
            Content = JsonContent.Create(new { key = request.Key.Credential, hardware_bundle = bundle }, options: Json),
        };
        HttpResponseMessage sent;
        // Transport errors and timeouts become `update_unavailable`. Cancellation requested by the
        // caller's own token propagates as an exception instead.
        try { sent = await _http.SendAsync(message, cancellationToken).ConfigureAwait(false); }
        catch (Exception exception) when (exception is HttpRequestException or TaskCanceledException && !cancellationToken.IsCancellationRequested) { return new CustomerBootstrapResult("update_unavailable"); }
        using var response = sent;
        if (response.StatusCode == HttpStatusCode.TooManyRequests)
            return new CustomerBootstrapResult("cooldown", RetryAfter: response.Headers.RetryAfter?.Delta ?? TimeSpan.FromMinutes(1));
        Bootstrap payload;
        try
        {
            // Error bodies are parsed too, because revocation reasons arrive in 403/410 bodies. A
            // parse failure on a success status is not caught here and propagates as
            // `JsonException`.
            payload = await response.Content.ReadFromJsonAsync<Bootstrap>(Json, cancellationToken).ConfigureAwait(false)
                ?? throw new JsonException("empty bootstrap response");
        }
        catch (JsonException) when (!response.IsSuccessStatusCode)
        {
            return new CustomerBootstrapResult(response.StatusCode == HttpStatusCode.Unauthorized ? "invalid_key" : "update_unavailable");
        }
        // Both conditions are needed. For example, a 403 whose reason is anything else falls
        // through to `payload.Error` on the next line.
        var revoked = response.StatusCode is HttpStatusCode.Forbidden or HttpStatusCode.Gone && payload.Reason is "key_revoked" or "key_expired";
        if (!response.IsSuccessStatusCode && !revoked) return new CustomerBootstrapResult(payload.Error ?? "update_unavailable");

        return _keys.Locked(state =>
        {
            ReconcileOwnership(state);
            // If the key, owner or installed token changed meanwhile, the server's answer is
            // discarded rather than applied to a different state.
            if (state.Revision != request.Revision || state.Owner != request.Owner || _license.CurrentTokenId != request.Item4)
                return new CustomerBootstrapResult("local_credentials_changed");
            if (revoked || payload.License?.Status == "revoked")
            {
                if (request.Owner is { } removable && removable.Jti == request.Item4)
                {
                    var removed = _license.RemoveLicense(request.Owner.Jti);
                    if (!removed.IsValid) return new CustomerBootstrapResult(removed.Error ?? "license_removal_failed");
                    state.Owner = null;
                }
                // A hard revocation forgets the key. A success response with license status
                // `revoked` keeps the key and saves the state with the owner cleared.
                if (revoked) _keys.ClearLocked();
                else _keys.Save(state);
                return new CustomerBootstrapResult(revoked ? "revoked" : "revoked", payload.License?.Status);
            }
            if (payload.License?.Status == "active")
            {
                // An installed token that this key does not own is never overwritten by an
                // activation.
                if (request.Item4 is not null && request.Owner?.Jti != request.Item4)
                    return new CustomerBootstrapResult("local_owner_changed");
                if (payload.License.Token is null || payload.License.KeyGeneration is null or < 0)
                    return new CustomerBootstrapResult("invalid_license_response");
                var imported = _license.ImportCustomerActivation(
                    payload.License.Token,
                    request.Key.Masked,
                    request.Item4,
                    claims => {
                        state.PendingOwner = new(claims.TokenId, payload.License.KeyGeneration.Value);
                        _keys.Save(state);
                    });
                if (!imported.IsValid) return new CustomerBootstrapResult(imported.Error ?? "activation_import_failed");
                state.Owner = state.PendingOwner;
                state.PendingOwner = null;
                _keys.Save(state);
            }
            // Without an entitlement block, the commercial flag comes from the Git status. An
            // `Until` of yesterday forces it to false regardless.
            var commercial = payload.Entitlement?.Commercial ?? payload.Git?.Status == "active";
            var until = payload.Entitlement?.Until;
            if (until is { } entitlementEnd && entitlementEnd <= DateTimeOffset.UtcNow) commercial = false;
            return new(
                "active",
                payload.License?.Status,
                commercial,
                payload.Entitlement?.Until ?? payload.License?.ExpiresAt,
                commercial && payload.Git?.Status == "active" ? payload.Git.Repos : null);
        });
    }

    /// <summary>
    /// A pending owner is promoted only if its jti is the installed token; otherwise it is dropped
    /// and the drop is saved. The promotion itself is saved by whichever caller later saves the
    /// state.
    /// </summary>
    private void ReconcileOwnership(CustomerKeyStore.State state)
    {
        if (state.PendingOwner is null) return;
        if (state.PendingOwner.Jti == _license.CurrentTokenId)
        {
            state.Owner = state.PendingOwner;
            state.PendingOwner = null;
            return;
        }
        state.PendingOwner = null;
        _keys.Save(state);
    }

    private sealed record Bootstrap(LicensePart? License, GitPart? Git, EntitlementPart? Entitlement, string? Error, string? Reason);
    private sealed record LicensePart(string? Status, string? Token, long? KeyGeneration, DateTimeOffset? ExpiresAt);
    private sealed record GitPart(string? Status, CustomerRepo[]? Repos);
    private sealed record EntitlementPart(bool Connect, bool Commercial, DateTimeOffset? Until);
}

/// <summary>Background refresh that never blocks editor startup and backs off when the service asks for a cooldown.</summary>
public sealed class CustomerKeyRefreshWorker : BackgroundService
{
    private readonly CustomerKeyClient _client;
    private readonly ILogger<CustomerKeyRefreshWorker> _logger;
    public CustomerKeyRefreshWorker(CustomerKeyClient client, ILogger<CustomerKeyRefreshWorker> logger)
    {
        _client = client;
        _logger = logger;
    }
    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        try
        {
        while (!stoppingToken.IsCancellationRequested)
        {
            // Each round waits a day unless the service asked for a cooldown. The delay is clamped
            // to between one second and one day; for example, Retry-After 0 becomes 1s and 48h
            // becomes 24h.
            var delay = TimeSpan.FromHours(24);
            try
            {
                var result = await _client.RefreshAsync(stoppingToken);
                if (result.Status == "cooldown") delay = result.RetryAfter ?? TimeSpan.FromMinutes(1);
                if (delay < TimeSpan.FromSeconds(1)) delay = TimeSpan.FromSeconds(1);
                if (delay > TimeSpan.FromHours(24)) delay = TimeSpan.FromHours(24);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException or ArgumentException) { _logger.LogWarning("Customer bootstrap refresh failed"); }
            // On shutdown this throws `OperationCanceledException`, which the outer handler
            // absorbs only when `stoppingToken` caused it.
            await Task.Delay(delay, stoppingToken);
        }
        }
        catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
        {
            // Host shutdown; any other task cancellation/fault remains observable.
        }
    }
}

using System.Net.Http.Json;
using System.Text.Json;
using dalnebex.Connect.Licensing;
using dalnebex.Connect.Licensing.WriteSeats;

namespace dalnebex.Connect.LicenseServer.Client;

public sealed partial class LeaseClient
{
    /// <summary>
    /// A holder refused with 410 may not try to acquire again until 60 seconds after that refusal.
    /// </summary>
    private static readonly TimeSpan RevocationCooldown = TimeSpan.FromSeconds(60);
    /// <summary>
    /// After a 409 refusal the holder waits 15 seconds before the next acquire. The wait ends early
    /// only once a seat is actually adopted.
    /// </summary>
    private static readonly TimeSpan ExhaustedRetry = TimeSpan.FromSeconds(15);

    /// <summary>
    /// Fetches the signed entitlement of this paired instance. A refusal drops the entitlement at once; an
    /// outage keeps it only until its signed deadline.
    /// </summary>
    private async Task RenewEntitlementAsync(CancellationToken cancellationToken)
    {
        var t0 = time.GetTimestamp();
        var utc = time.GetUtcNow();
        // The attempt is stamped before the request, so a failed renewal still waits a full
        // interval before PollAsync retries.
        entitlementAttempt = t0;
        // The field starts at zero, so on the first call the interval falls back to 60 seconds.
        if (entitlementInterval <= TimeSpan.Zero) entitlementInterval = TimeSpan.FromSeconds(60);
        try
        {
            using var response = await Post("entitlement", new
            {
                instanceKey = config.InstanceKey,
                entitlementId,
                knownFloatingJti = entitlementJti
            }, cancellationToken).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
            {
                var status = (int)response.StatusCode;
                // These statuses mean the server refuses this instance, so the entitlement is
                // dropped without waiting for its deadline.
                if (status is 401 or 403 or 404 or 410)
                {
                    string error;
                    try { error = await Error(response, cancellationToken).ConfigureAwait(false); }
                    catch (Exception exception) when (exception is JsonException or NotSupportedException or InvalidOperationException) { error = Branding.LicenseServerUnreachable; }
                    Entitlement.Lose(error);
                }
                else
                {
                    // 503 (no floating entitlement, journal down) and other failures keep a held entitlement until its deadline.
                    try { Entitlement.Error = status == 503 ? await Error(response, cancellationToken).ConfigureAwait(false) : Branding.LicenseServerUnreachable; }
                    catch (Exception exception) when (exception is JsonException or NotSupportedException or InvalidOperationException) { Entitlement.Error = Branding.LicenseServerUnreachable; }
                }
                return;
            }
            var json = await response.Content.ReadFromJsonAsync<JsonElement>(cancellationToken).ConfigureAwait(false);
            var root = Root(json, entitlementRoot);
            // An entitlement carries no holder and is always checked against generation 1.
            var result = chain.Validate(root, json.GetProperty("proof").GetString()!, config.InstanceKey, config.ClientKeyId, null, 1);
            if (!result.IsValid)
            {
                Entitlement.Lose(result.Error ?? Branding.LicenseServerUnreachable);
                return;
            }
            var claims = result.Claims!;
            // Deadline throws JsonException when timeoutSeconds disagrees with the signed TTL. The
            // catch below turns that into a loss.
            var deadline = Deadline(json, claims, t0, utc);
            if (!deadline.Valid)
            {
                Entitlement.Lose(Branding.LicenseServerUnreachable);
                return;
            }
            // State is committed only after validation and the deadline pass, so a rejected
            // response leaves the previous root and JTI for the next request.
            entitlementRoot = root;
            entitlementJti = claims.FloatingJti;
            entitlementId = claims.Id;
            // A heartbeatSeconds of 5 becomes 15 and 900 becomes 300. A missing or non-integer
            // value gives 60.
            entitlementInterval = TimeSpan.FromSeconds(json.TryGetProperty("heartbeatSeconds", out var retry) && retry.TryGetInt32(out var seconds)
                ? Math.Clamp(seconds, 15, 300) : 60);
            Entitlement.Adopt(claims, deadline, ++entitlementRevision);
        }
        catch (Exception exception) when (IsOutage(exception, cancellationToken))
        {
            // An outage only records the error. The held entitlement stays until CheckExpiry finds
            // its signed deadline passed.
            Entitlement.Error = Branding.LicenseServerUnreachable;
        }
        catch (Exception exception) when (exception is JsonException or InvalidOperationException or KeyNotFoundException or FormatException)
        {
            Entitlement.Lose(Branding.LicenseServerUnreachable);
        }
    }

    /// <summary>Books (or, with <paramref name="replaces"/>, moves) a seat; callers hold the request gate.</summary>
    private async Task<SeatAcquireResult> AcquireCore(string holder, Entry? replaces, CancellationToken cancellationToken)
    {
        // This is taken before the gate so that cooldown and backoff stamps measure from the start
        // of this attempt.
        var t0 = time.GetTimestamp();
        lock (gate)
        {
            // Once admission is blocked, every acquire fails closed.
            if (stopping) return new SeatAcquireResult(false, null, Holders());
            if (cooldowns.TryGetValue(holder, out var revokedAt))
            {
                if (time.GetElapsedTime(revokedAt) < RevocationCooldown) return new SeatAcquireResult(false, null, Holders());
                // An expired cooldown is removed, so later calls skip this check.
                cooldowns.Remove(holder);
            }
            if (acquireRetries.TryGetValue(holder, out var refusedAt) && time.GetElapsedTime(refusedAt) < ExhaustedRetry)
                return new SeatAcquireResult(false, null, Holders());
        }
        var utc = time.GetUtcNow();
        try
        {
            using var response = await Post("lease", new
            {
                instanceKey = config.InstanceKey,
                holderId = WireHolder(holder),
                replacesHolderId = replaces is null ? null : WireHolder(replaces.Lease.HolderKey),
                hostname = Environment.MachineName
            }, cancellationToken).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
            {
                // On a 409 the server's list of holders is preferred. The local list is used only
                // when the server sent none.
                var holders = Array.Empty<SeatHolderInfo>() as IReadOnlyList<SeatHolderInfo>;
                if ((int)response.StatusCode == 409)
                {
                    lock (gate) acquireRetries[holder] = t0;
                    try
                    {
                        var refusal = await response.Content.ReadFromJsonAsync<JsonElement>(cancellationToken).ConfigureAwait(false);
                        if (refusal.ValueKind == JsonValueKind.Object && refusal.TryGetProperty("holders", out var list) && list.ValueKind == JsonValueKind.Array)
                            holders = list.EnumerateArray().Select(ReadHolder).ToArray();
                    }
                    catch (Exception exception) when (exception is JsonException or NotSupportedException or InvalidOperationException or KeyNotFoundException or FormatException) { }
                }
                else if ((int)response.StatusCode == 410)
                {
                    lock (gate) cooldowns[holder] = t0;
                }
                lock (gate) return new SeatAcquireResult(false, null, holders.Count > 0 ? holders : Holders());
            }
            var json = await response.Content.ReadFromJsonAsync<JsonElement>(cancellationToken).ConfigureAwait(false);
            return AdoptSeat(holder, json, t0, utc, replaces);
        }
        catch (Exception exception) when (IsOutage(exception, cancellationToken))
        {
            lock (gate) return new SeatAcquireResult(false, null, Holders());
        }
        catch (Exception exception) when (exception is JsonException or InvalidOperationException or KeyNotFoundException or FormatException)
        {
            lock (gate) return new SeatAcquireResult(false, null, Holders());
        }
    }
}

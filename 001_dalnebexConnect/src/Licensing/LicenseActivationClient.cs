/*
 * Activates and deactivates this device's license through Portal HTTP calls, or, for a customer
 * key, through the customer key store and client instead. Both public flows first refuse client
 * mode and blank keys, then read a hardware fingerprint and post a JSON body. Every transport,
 * status or parsing problem becomes a LicenseActivationResult rather than an exception.
 * Non-success responses go through ReadRejectionAsync, which reads a size-capped body for an error
 * code and, on a seat limit, a sanitized list of current seat holders. Local state changes only
 * after the Portal accepts: activation imports the returned token, and deactivation removes the
 * token id captured before the call.
 */
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace dalnebex.Connect.Licensing;

/// <summary>Transport boundary around <see cref="LicenseActivationClient"/>.</summary>
public sealed partial class LicenseActivationClient
{
    /// <summary>
    /// Written with the web defaults, so property names become camelCase; the key is sent trimmed,
    /// and the fingerprint travels as its raw component list together with the machine name.
    /// </summary>
    private sealed record PortalActivationRequest(
        string LicenseKey,
        IReadOnlyList<string> FingerprintComponents,
        string Hostname,
        [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? TermsVersion);

    // Keep this plaintext DTO local. Do not add this record to telemetry, diagnostics,
    // structured logging, exception messages, UI payloads, or tests that serialize secrets.
    private sealed record PortalActivationResponse(string Token);

    // Deactivation deliberately carries only the precomputed aggregate hash.
    // The raw FingerprintComponents never leave the device for this call.
    private sealed record PortalDeactivationRequest(string LicenseKey, string Fingerprint);

    // Upper bound for a rejection body read from the Portal.
    private const int MaxRejectionBodyBytes = 16 * 1024;
    /// <summary>
    /// Length caps for seat holder strings, counted in UTF-16 characters after trimming; a hostname
    /// that is too long drops its whole entry, while an activatedAt that is too long is only left
    /// null.
    /// </summary>
    private const int MaxHostnameLength = 63;
    private const int MaxActivatedAtLength = 40;
    /// <summary>
    /// At most this many seat holders are kept from one rejection, however long the Portal's array
    /// is.
    /// </summary>
    private const int MaxDevices = 10;

    /// <summary>
    /// Web defaults write camelCase names and match names case-insensitively when reading, so the
    /// response's Token binds from a token field; one instance serves every request and response
    /// here.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);
    private readonly HttpClient httpClient;
    private readonly HardwareFingerprint hardwareFingerprint;
    private readonly LicenseService licenseService;
    /// <summary>
    /// Both optional collaborators must be present for the customer key path; if either is missing,
    /// a pasted customer key fails with ActivationUnavailable instead of falling through to the
    /// Portal.
    /// </summary>
    private readonly CustomerKeyClient? customer;
    private readonly CustomerKeyStore? customerKeys;

    public LicenseActivationClient(HttpClient httpClient, HardwareFingerprint hardwareFingerprint,
        LicenseService licenseService, CustomerKeyClient? customer = null, CustomerKeyStore? customerKeys = null)
    {
        this.httpClient = httpClient;
        this.hardwareFingerprint = hardwareFingerprint;
        this.licenseService = licenseService;
        this.customer = customer;
        this.customerKeys = customerKeys;
    }

    /// <summary>
    /// Activates the license key against the Portal and imports the returned token.
    /// Callers render only the structured result.
    /// </summary>
    public Task<LicenseActivationResult> ActivateAsync(string licenseKey, CancellationToken cancellationToken) =>
        ActivateAsync(licenseKey, termsVersion: null, cancellationToken);

    /// <summary>
    /// Activate with optional terms capture. <paramref name="termsVersion"/> only travels in
    /// the request body and is omitted when null.
    /// </summary>
    public async Task<LicenseActivationResult> ActivateAsync(string licenseKey, string? termsVersion,
        CancellationToken cancellationToken)
    {
        // Client mode is refused before any input is inspected or any network call is made.
        if (licenseService.IsClientMode)
        {
            return LicenseActivationResult.Failed(LicenseActivationFailure.PortalRejected,
                LicenseActivationClientStrings.ClientModeBlocked);
        }

        if (string.IsNullOrWhiteSpace(licenseKey))
        {
            return LicenseActivationResult.Failed(LicenseActivationFailure.PortalRejected,
                LicenseActivationClientStrings.MissingLicenseKey);
        }

        // A pasted customer key adopts the customer license locally instead of going to the Portal.
        if (CustomerKey.IsCustomerKey(licenseKey.Trim()))
        {
            if (customer is null || customerKeys is null)
            {
                return LicenseActivationResult.Failed(LicenseActivationFailure.PortalRejected,
                    LicenseActivationClientStrings.ActivationUnavailable);
            }
            // Only an ArgumentException from the store is handled, and it is reported as an
            // invalid license store; the refresh runs only after the key was set.
            try { customerKeys.Set(licenseKey); }
            catch (ArgumentException)
            {
                return LicenseActivationResult.Failed(LicenseActivationFailure.PortalRejected,
                    LicenseActivationClientStrings.InvalidLicenseStore);
            }
            var adopt = await customer.RefreshAsync(cancellationToken);
            // Success needs both the overall status and the license status to equal Success;
            // otherwise the overall status is appended in upper case, so a run where only the
            // license status failed still appends the overall Success value.
            return adopt.Status == CustomerBootstrapStatuses.Success
                && adopt.LicenseStatus == CustomerBootstrapStatuses.Success
                    ? LicenseActivationResult.Success()
                    : LicenseActivationResult.Failed(LicenseActivationFailure.PortalRejected,
                        LicenseActivationClientStrings.CustomerAdoptRejected + adopt.Status.ToUpperInvariant());
        }

        // Checked before any network call, so an unusable fingerprint never reaches the Portal.
        var fingerprint = hardwareFingerprint.GetFingerprint();
        if (!fingerprint.IsValid)
        {
            return LicenseActivationResult.Failed(LicenseActivationFailure.FingerprintUnavailable,
                LicenseActivationClientStrings.FingerprintUnavailable);
        }

        HttpResponseMessage response;
        try
        {
            response = await httpClient.PostAsJsonAsync(LicenseActivationClientStrings.PortalActivateEndpoint,
                new PortalActivationRequest(licenseKey.Trim(), fingerprint.Components, Environment.MachineName, termsVersion),
                JsonOptions, cancellationToken);
        }
        catch (Exception exception) when (exception is HttpRequestException or OperationCanceledException)
        {
            return LicenseActivationResult.Failed(LicenseActivationFailure.PortalUnreachable,
                LicenseActivationClientStrings.PortalUnreachable);
        }

        // Disposes the response on every return path below, including the rejection and token
        // failures.
        using (response)
        {
            if (!response.IsSuccessStatusCode)
            {
                // Seat holders are forwarded only for the seat limit code; a missing, unknown or
                // unreadable error falls to the generic rejection.
                var (error, devices) = await ReadRejectionAsync(response, cancellationToken);
                return error switch
                {
                    // The seat limit rejection carries the current seat holders.
                    LicenseActivationPortalErrors.SeatLimitReached => LicenseActivationResult.Failed(
                        LicenseActivationFailure.PortalRejected,
                        LicenseActivationClientStrings.SeatLimitReached, devices),
                    LicenseActivationPortalErrors.LicenseExpired => LicenseActivationResult.Failed(
                        LicenseActivationFailure.PortalRejected,
                        LicenseActivationClientStrings.LicenseExpired),
                    LicenseActivationPortalErrors.LicenseDateUnknown => LicenseActivationResult.Failed(
                        LicenseActivationFailure.PortalRejected,
                        LicenseActivationClientStrings.LicenseDateUnknown),
                    _ => LicenseActivationResult.Failed(LicenseActivationFailure.PortalRejected,
                        LicenseActivationClientStrings.PortalRejected)
                };
            }

            PortalActivationResponse? payload;
            try
            {
                // NotSupportedException covers a response whose content type is not JSON; a
                // literal null body yields a null payload, which the next check handles.
                payload = await response.Content.ReadFromJsonAsync<PortalActivationResponse>(JsonOptions, cancellationToken);
            }
            catch (Exception exception) when (exception is JsonException or NotSupportedException or OperationCanceledException)
            {
                return LicenseActivationResult.Failed(LicenseActivationFailure.InvalidToken, LicenseActivationClientStrings.InvalidToken);
            }

            if (string.IsNullOrWhiteSpace(payload?.Token))
            {
                return LicenseActivationResult.Failed(LicenseActivationFailure.InvalidToken, LicenseActivationClientStrings.InvalidToken);
            }

            // Import errors map three ways: StoreBusy keeps the store's own message,
            // NoLicenseFound or CredentialStoreFailed become StoreUnavailable, and any other error
            // is treated as a bad token.
            var imported = licenseService.ImportActivation(payload.Token, licenseKey);
            if (imported.IsValid) return LicenseActivationResult.Success();
            if (imported.Error == LicenseConstants.StoreBusy)
            {
                return LicenseActivationResult.Failed(LicenseActivationFailure.StoreBusy, imported.Error);
            }
            return imported.Error is LicenseConstants.NoLicenseFound or LicenseConstants.CredentialStoreFailed
                ? LicenseActivationResult.Failed(LicenseActivationFailure.StoreUnavailable, LicenseActivationClientStrings.StoreUnavailable)
                : LicenseActivationResult.Failed(LicenseActivationFailure.InvalidToken, LicenseActivationClientStrings.InvalidToken);
        }
    }

    /// <summary>
    /// Ask the Portal to revoke a device activation and, only after a successful
    /// remote deactivation, remove the currently loaded local license record.
    /// </summary>
    public async Task<LicenseActivationResult> DeactivateAsync(string licenseKey, CancellationToken cancellationToken)
    {
        if (licenseService.IsClientMode)
        {
            return LicenseActivationResult.Failed(LicenseActivationFailure.PortalRejected,
                LicenseActivationClientStrings.ClientModeBlocked);
        }

        // Captured before validation and before the network await; a null id becomes an empty
        // string, which is what RemoveLicense receives when CurrentTokenId is null.
        var expectedTokenId = licenseService.CurrentTokenId ?? string.Empty;
        if (string.IsNullOrWhiteSpace(licenseKey))
        {
            return LicenseActivationResult.Failed(LicenseActivationFailure.PortalRejected,
                LicenseActivationClientStrings.DeactivateMissingLicenseKey);
        }

        var fingerprint = hardwareFingerprint.GetFingerprint();
        if (!fingerprint.IsValid)
        {
            return LicenseActivationResult.Failed(LicenseActivationFailure.FingerprintUnavailable,
                LicenseActivationClientStrings.FingerprintUnavailable);
        }

        HttpResponseMessage response;
        try
        {
            // Unlike activation, neither the hostname nor a terms version is sent.
            response = await httpClient.PostAsJsonAsync(LicenseActivationClientStrings.PortalDeactivateEndpoint,
                new PortalDeactivationRequest(licenseKey.Trim(),
                    AggregateFingerprintHash(fingerprint.Components)), JsonOptions, cancellationToken);
        }
        catch (Exception exception) when (exception is HttpRequestException or OperationCanceledException)
        {
            return LicenseActivationResult.Failed(LicenseActivationFailure.PortalUnreachable,
                LicenseActivationClientStrings.PortalDeactivateUnreachable);
        }

        // The response is disposed before any local change, and any non-success status returns
        // early, leaving the local license untouched.
        using (response)
        {
            if (!response.IsSuccessStatusCode)
            {
                // Seat holders are ignored here, and only an expired license gets its own message.
                var (error, _) = await ReadRejectionAsync(response, cancellationToken);
                return LicenseActivationResult.Failed(LicenseActivationFailure.PortalRejected,
                    error == LicenseActivationPortalErrors.LicenseExpired
                        ? LicenseActivationClientStrings.DeactivateLicenseExpired
                        : LicenseActivationClientStrings.DeactivationRejected);
            }
        }

        // Remove exactly the token captured before the remote call, never a later import.
        var removed = licenseService.RemoveLicense(expectedTokenId);
        if (removed.IsValid) return LicenseActivationResult.Success();
        // StoreBusy and StaleLicenseState pass the store's message through with their own failure
        // kinds; every other error becomes a generic deactivation store failure, even though the
        // Portal already accepted the deactivation.
        return removed.Error switch
        {
            LicenseConstants.StoreBusy => LicenseActivationResult.Failed(LicenseActivationFailure.StoreBusy, removed.Error),
            LicenseConstants.StaleLicenseState => LicenseActivationResult.Failed(LicenseActivationFailure.LicenseChangedConcurrently, removed.Error),
            _ => LicenseActivationResult.Failed(LicenseActivationFailure.StoreUnavailable, LicenseActivationClientStrings.DeactivateStoreUnavailable)
        };
    }

    /// <summary>
    /// Returns the Portal's error code and optional seat holders from a rejection body, or (null,
    /// null) when the body is too large, is not a JSON object, or fails to read or parse.
    /// </summary>
    private static async Task<
        (string? Error, IReadOnlyList<LicenseSeatHolder>? SeatHolders)
    > ReadRejectionAsync(
        HttpResponseMessage response,
        CancellationToken cancellationToken)
    {
        try
        {
            await using var stream = await response.Content.ReadAsStreamAsync(cancellationToken);
            // The extra byte beyond the cap makes an oversized body detectable: a 20,000-byte body
            // stops after 16,385 bytes, exceeds 16,384, and is discarded rather than parsed in
            // truncated form.
            var buffer = new byte[MaxRejectionBodyBytes + 1];
            var total = 0;
            while (total < buffer.Length)
            {
                var read = await stream.ReadAsync(buffer.AsMemory(total), cancellationToken);
                // Zero bytes means end of stream, so any body shorter than the buffer ends the
                // loop here.
                if (read == 0) break;
                total += read;
            }
            if (total > MaxRejectionBodyBytes)
            {
                return (null, null);
            }

            using var document = JsonDocument.Parse(buffer.AsMemory(0, total));
            var root = document.RootElement;
            // Arrays or scalars at the root carry no error code.
            if (root.ValueKind != JsonValueKind.Object) return (null, null);

            // A non-string error value is treated as absent.
            var error = root.TryGetProperty("error", out var code) && code.ValueKind == JsonValueKind.String
                ? code.GetString()
                : null;
            // A devices property that is not an array yields null from SanitizeDevices.
            var holders = root.TryGetProperty("devices", out var devices)
                ? SanitizeDevices(devices)
                : null;
            return (error, holders);
        }
        catch (Exception)
        {
            return (null, null);
        }
    }

    // Portal 409 shape: [{ hostname, activatedAt }]; only bounded, printable values are kept.
    internal static IReadOnlyList<LicenseSeatHolder>? SanitizeDevices(JsonElement devices)
    {
        if (devices.ValueKind != JsonValueKind.Array) return null;
        var holders = new List<LicenseSeatHolder>();
        foreach (var device in devices.EnumerateArray())
        {
            // The cap is checked before each add, so at most ten entries are kept and later array
            // items are never examined.
            if (holders.Count >= MaxDevices) break;
            if (device.ValueKind != JsonValueKind.Object) continue;
            var hostname = ReadPrintable(device, "hostname", MaxHostnameLength);
            // An entry without a usable hostname is dropped entirely, while a bad or missing
            // activatedAt only leaves that field null.
            if (hostname is null) continue;
            holders.Add(new LicenseSeatHolder(hostname, ReadPrintable(device, "activatedAt", MaxActivatedAtLength)));
        }
        // An empty result is returned as null, so callers only test for null.
        return holders.Count > 0 ? holders : null;
    }

    private static string? ReadPrintable(JsonElement owner, string name, int maxLength)
    {
        // Trimming happens before the length check, so "  host  " is kept as "host", and an empty
        // or whitespace-only value is rejected.
        if (!owner.TryGetProperty(name, out var value) || value.ValueKind != JsonValueKind.String) return null;
        var raw = value.GetString()?.Trim();
        if (string.IsNullOrEmpty(raw) || raw.Length > maxLength) return null;
        foreach (var ch in raw)
        {
            var cat = char.GetUnicodeCategory(ch);
            // The range spans line and paragraph separators, control, format, surrogate and
            // private-use characters; one such character, or an unassigned one, rejects the whole
            // value instead of being stripped.
            if (cat is >= System.Globalization.UnicodeCategory.LineSeparator and <= System.Globalization.UnicodeCategory.PrivateUse
                or System.Globalization.UnicodeCategory.OtherNotAssigned) return null;
        }
        return raw;
    }

    /// <summary>
    /// Each component is trimmed and lower-cased, then joined in list order with the fingerprint
    /// separator. The result is hashed with SHA-256 over its ASCII bytes and returned as 64
    /// lowercase hex characters; ASCII encoding turns any non-ASCII character into a question mark
    /// before hashing.
    /// </summary>
    private static string AggregateFingerprintHash(IReadOnlyList<string> components)
    {
        var aggregate = string.Join(LicenseConstants.FingerprintSeparator,
            components.Select(component => component.Trim().ToLowerInvariant()));
        var hash = SHA256.HashData(Encoding.ASCII.GetBytes(aggregate));
        return Convert.ToHexString(hash).ToLowerInvariant();
    }
}

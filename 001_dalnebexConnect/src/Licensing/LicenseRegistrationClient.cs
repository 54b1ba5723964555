/*
 * Sends device registration and status requests to the license Portal over an injected HttpClient,
 * and turns HTTP, timeout, cancellation and JSON errors into result records instead of exceptions.
 * Both methods follow the same path. Each calls a relative endpoint and maps any non-success HTTP
 * status to Unreachable. It then reads the JSON body with shared web-style options and decides
 * success from its status field.
 */
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace dalnebex.Connect.Licensing;

/// <summary>Performs Portal-only registration and status calls while normalizing transport errors.</summary>
public sealed class LicenseRegistrationClient
{
    /// <summary>
    /// Web defaults write camelCase property names such as requestId and productUpdatesConsent, and
    /// read case-insensitively; one static instance serves both requests and responses.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    private readonly HttpClient httpClient;

    /// <summary>Initializes a client using the seam-owned preconfigured HTTP client.</summary>
    public LicenseRegistrationClient(HttpClient httpClient)
    {
        this.httpClient = httpClient;
    }

    /// <summary>Sends the exact Portal-only activation request shape.</summary>
    public async Task<LicenseRegistrationPortalResult> RegisterAsync(
        string email,
        string requestId,
        string hostname,
        IReadOnlyList<string> fingerprintComponents,
        bool productUpdatesConsent,
        string termsVersion,
        CancellationToken cancellationToken)
    {
        try
        {
            // The relative path resolves against the HttpClient's BaseAddress, so the injected
            // client must already have one set.
            using var response = await this.httpClient.PostAsJsonAsync(
                "api/connect/register",
                new PortalRegisterRequest(email, requestId, hostname, fingerprintComponents, productUpdatesConsent, termsVersion),
                JsonOptions,
                cancellationToken);

            if (!response.IsSuccessStatusCode)
            {
                return LicenseRegistrationPortalResult.Failed(LicenseRegistrationPortalFailure.Unreachable);
            }

            var status = await response.Content.ReadFromJsonAsync<PortalStatusResponse>(JsonOptions, cancellationToken);
            // Only the exact, case-sensitive value "issued" counts as success; "Issued", a missing
            // field or a JSON null body all give InvalidResponse.
            return string.Equals(status?.Status, "issued", StringComparison.Ordinal)
                ? LicenseRegistrationPortalResult.Success()
                : LicenseRegistrationPortalResult.Failed(LicenseRegistrationPortalFailure.InvalidResponse);
        }
        catch (Exception exception) when (exception is HttpRequestException or OperationCanceledException)
        {
            // Caller cancellation is reported as Unreachable too, not rethrown, so by the result
            // alone it looks the same as a timeout, which HttpClient also surfaces as a
            // cancellation.
            return LicenseRegistrationPortalResult.Failed(LicenseRegistrationPortalFailure.Unreachable);
        }
        catch (Exception exception) when (exception is JsonException or NotSupportedException)
        {
            return LicenseRegistrationPortalResult.Failed(LicenseRegistrationPortalFailure.InvalidResponse);
        }
    }

    /// <summary>Queries the Portal status for one device Request ID.</summary>
    public async Task<LicenseRegistrationPortalStatus> GetStatusAsync(string requestId, CancellationToken cancellationToken)
    {
        try
        {
            // The Request ID is escaped as a query value, so "a b&c" is sent as
            // requestId=a%20b%26c and cannot add extra parameters.
            using var response = await this.httpClient.GetAsync(
                $"api/connect/status?requestId={Uri.EscapeDataString(requestId)}",
                cancellationToken);

            if (!response.IsSuccessStatusCode)
            {
                return LicenseRegistrationPortalStatus.Failed(LicenseRegistrationPortalFailure.Unreachable);
            }

            var status = await response.Content.ReadFromJsonAsync<PortalStatusResponse>(JsonOptions, cancellationToken);
            // Unlike registration, any non-blank status is accepted and passed through for the
            // caller to interpret; a missing token becomes an empty string, so a successful result
            // never carries a null token.
            return !string.IsNullOrWhiteSpace(status?.Status)
                ? LicenseRegistrationPortalStatus.Success(status.Status, status.Token ?? string.Empty)
                : LicenseRegistrationPortalStatus.Failed(LicenseRegistrationPortalFailure.InvalidResponse);
        }
        catch (Exception exception) when (exception is HttpRequestException or OperationCanceledException)
        {
            return LicenseRegistrationPortalStatus.Failed(LicenseRegistrationPortalFailure.Unreachable);
        }
        catch (Exception exception) when (exception is JsonException or NotSupportedException)
        {
            return LicenseRegistrationPortalStatus.Failed(LicenseRegistrationPortalFailure.InvalidResponse);
        }
    }

    /// <summary>
    /// A null fingerprint list or terms version is left out of the JSON body entirely rather than
    /// sent as null.
    /// </summary>
    private sealed record PortalRegisterRequest(
        string Email,
        string RequestId,
        string Hostname,
        [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        IReadOnlyList<string>? FingerprintComponents,
        bool ProductUpdatesConsent,
        [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        string? TermsVersion);

    /// <summary>
    /// Status can still be null when the field is absent, which the callers' null-conditional
    /// checks handle.
    /// </summary>
    private sealed record PortalStatusResponse(string Status, string? Token);
}

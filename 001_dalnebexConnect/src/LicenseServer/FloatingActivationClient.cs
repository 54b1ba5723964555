using System.Net.Http.Json;
using System.Text.Json;
using dalnebex.Connect.Licensing;

namespace dalnebex.Connect.LicenseServer;

/// <summary>
/// One-shot activation of this licence server with the vendor portal: the portal answers with a floating token
/// bound to this machine and this server's signing key, which is then imported like any other (same checks).
/// </summary>
public sealed class FloatingActivationClient
{
    public const string ActivateEndpoint = "api/floating/activate";
    private const int MaxBodyBytes = 64 * 1024;
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    private readonly HttpClient http;
    private readonly HardwareFingerprint fingerprint;
    private readonly ServerSigningKey key;
    private readonly LeaseService leases;

    public FloatingActivationClient(HttpClient http, HardwareFingerprint fingerprint, ServerSigningKey key, LeaseService leases)
    {
        this.http = http;
        this.fingerprint = fingerprint;
        this.key = key;
        this.leases = leases;
    }

    public async Task<object> ActivateAsync(string licenseKey, CancellationToken cancellationToken, bool force = false)
    {
        if (string.IsNullOrWhiteSpace(licenseKey) || licenseKey.Length > 256) throw new LeaseServerException(400, "invalid request");
        var current = fingerprint.GetFingerprint();
        if (!current.IsValid) throw new LeaseServerException(503, "hardware fingerprint unavailable");
        HttpResponseMessage response;
        try
        {
            response = await http.PostAsJsonAsync(ActivateEndpoint, new
            {
                licenseKey = licenseKey.Trim(),
                fingerprintComponents = current.Components,
                serverKey = key.PublicJwk,
                hostname = Environment.MachineName
            }, Json, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception exception) when (exception is HttpRequestException or TaskCanceledException)
        {
            throw new LeaseServerException(503, "license portal unreachable");
        }
        using (response)
        {
            var body = await response.Content.ReadAsByteArrayAsync(cancellationToken).ConfigureAwait(false);
            if (body.Length > MaxBodyBytes) throw new LeaseServerException(502, "license portal answer too large");
            string? error = null, token = null;
            try
            {
                using var document = JsonDocument.Parse(body);
                if (document.RootElement.ValueKind == JsonValueKind.Object)
                {
                    Es256TokenVerifier.String(document.RootElement, "error", out var code);
                    Es256TokenVerifier.String(document.RootElement, "token", out var value);
                    error = code.Length > 0 ? code : null;
                    token = value.Length > 0 ? value : null;
                }
            }
            catch (JsonException) { }
            if (!response.IsSuccessStatusCode)
                throw new LeaseServerException(400, "floating activation rejected", new { error = error ?? ((int)response.StatusCode).ToString(System.Globalization.CultureInfo.InvariantCulture) });
            if (token is null) throw new LeaseServerException(502, "license portal answer invalid");
            return await leases.ImportAsync(token, force).ConfigureAwait(false);
        }
    }
}

/// <summary>The offline activation request an operator carries to the portal from another machine.</summary>
public static class FloatingOfflineRequest
{
    public static object Create(string? licenseKey, HardwareFingerprint fingerprint, ServerSigningKey key)
    {
        var current = fingerprint.GetFingerprint();
        if (!current.IsValid) throw new LeaseServerException(503, "hardware fingerprint unavailable");
        if (licenseKey is { Length: > 256 }) throw new LeaseServerException(400, "invalid request");
        return new
        {
            version = 1,
            kind = "floating-activation-request",
            licenseKey = string.IsNullOrWhiteSpace(licenseKey) ? null : licenseKey.Trim(),
            fingerprintComponents = current.Components,
            serverKey = key.PublicJwk,
            hostname = Environment.MachineName,
            createdAt = DateTimeOffset.UtcNow
        };
    }
}

/*
 * Keeps the LAN lease credentials a client gets by pairing with a local license server, and builds
 * HTTP clients that talk only to that server's pinned certificate. Pairing posts the one-time code
 * with this installation's key, writes the returned client key pair to a per-port JSON file and
 * returns it. Loading reads that file back only after checking who owns and can write it. Each
 * entry point runs Validate on the URL and pin before using them.
 */
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using dalnebex.Connect.Licensing;

namespace dalnebex.Connect.LicenseServer.Client;

/// <summary>Local LAN-lease state obtained by short-lived pairing; the one-time code is never stored.</summary>
public sealed partial record LeaseClientConfiguration(
    string Url,
    string CertificateSha256,
    string InstanceKey,
    string ClientKeyId,
    string ClientKey)
{
    public static string PathFor(string directory, int port) => Path.Combine(directory, $".dalnebex-license-server-lease-{port}.json");

    public static LeaseClientConfiguration? Load(string directory, int port = 5100)
    {
        var path = PathFor(directory, port);
        if (!File.Exists(path)) return null;
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Delete);
        // Anything over 16 KiB is rejected before it is inspected or parsed.
        if (stream.Length > 16 * 1024) throw new IOException("The LAN client configuration is implausibly large.");

        // The profile stores a client pair key pair, so trusted access and replacement must be explicit.
        var runtimeSecurity = new LicenseRuntimeFileSecurity(null);
        var access = runtimeSecurity.InspectFile(stream, path);
        HashSet<string> trusted = new(StringComparer.Ordinal) { runtimeSecurity.ProcessOwner };
        // Windows ACLs commonly record the local administrator account rather than LocalSystem.
        if (runtimeSecurity.Windows) trusted.UnionWith(["BUILTIN\\Administrators", "NT AUTHORITY\\SYSTEM"]);
        else trusted.Add("root");
        // The file is refused if it is a link, is unprotected, has an untrusted owner or has any
        // untrusted writer; the checks use the open stream that is then deserialized.
        if (access.IsLink || !access.Protected || !trusted.Contains(access.Owner)
            || access.Writers.Any(w => !trusted.Contains(w)))
            throw new LicenseRuntimeSecurityException(null, null);

        var value = System.Text.Json.JsonSerializer.Deserialize<LeaseClientConfiguration>(stream)
            ?? throw new IOException("The LAN client configuration is invalid.");
        Validate(value.Url, value.CertificateSha256);
        // Blank key fields are rejected, so a loaded configuration always carries all three keys.
        if (string.IsNullOrWhiteSpace(value.ClientKey) || string.IsNullOrWhiteSpace(value.ClientKeyId) ||
            string.IsNullOrWhiteSpace(value.InstanceKey)) throw new IOException("The LAN client configuration is invalid.");
        return value;
    }

    public static HttpClient CreateHttpClient(string url, string pin)
    {
        Validate(url, pin);
        // Convert.FromHexString throws on non-hex or odd-length input; the callback accepts only a
        // certificate whose raw-bytes SHA-256 equals this value, compared in fixed time, and
        // ignores normal chain validation.
        byte[] expected = Convert.FromHexString(pin);
        return new(new HttpClientHandler
        {
            // Never follow a redirect while the connection trusts the local server's pinned certificate.
            AllowAutoRedirect = false,
            UseProxy = false,
            ServerCertificateCustomValidationCallback = (_, certificate, _, _) => certificate is not null &&
                CryptographicOperations.FixedTimeEquals(SHA256.HashData(certificate.RawData), expected)
        })
        { BaseAddress = new Uri(url), Timeout = TimeSpan.FromSeconds(5) };
    }

    public static async Task<LeaseClientConfiguration> PairAsync(string directory, int port, string url,
        string code, string pin, CancellationToken cancellationToken)
    {
        Validate(url, pin);
        using var client = CreateHttpClient(url, pin);
        return await PairAsync(directory, port, url, code, pin, client, cancellationToken).ConfigureAwait(false);
    }

    // The caller owns (or inspects) the pinned handler; production uses the caller-provided endpoint.
    internal static async Task<LeaseClientConfiguration> PairAsync(string directory, int port,
        string url, string code, string pin, HttpClient client, CancellationToken cancellationToken)
    {
        Validate(url, pin);
        string instance = LicenseRuntimeIdentity.GetInstallationKey(directory, port);
        // The relative path resolves against the client's BaseAddress, which CreateHttpClient sets
        // from the URL.
        using var response = await client.PostAsJsonAsync("/v1/pair", new { code, instanceKey = instance }, cancellationToken);
        if (!response.IsSuccessStatusCode) throw new ArgumentException("The one-time pairing code was rejected.");
        var result = await response.Content.ReadFromJsonAsync<System.Text.Json.JsonElement>(cancellationToken);
        // The pin is stored upper-cased; Convert.FromHexString accepts either case, so pinning is
        // unaffected.
        var value = new LeaseClientConfiguration(url, pin.ToUpperInvariant(), instance,
            result.GetProperty("clientKeyId").GetString()!, result.GetProperty("clientKey").GetString()!);
        var bytes = System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(value);
        // The serialized bytes hold the client key, so they are zeroed even when the write throws.
        try { LicenseServerFiles.WritePrivate(PathFor(directory, port), bytes); }
        finally { CryptographicOperations.ZeroMemory(bytes); }
        return value;
    }

    /// <summary>
    /// File.Delete does not fail when the file is absent, so clearing an unpaired port does
    /// nothing.
    /// </summary>
    public static void Clear(string directory, int port = 5100) => File.Delete(PathFor(directory, port));
}

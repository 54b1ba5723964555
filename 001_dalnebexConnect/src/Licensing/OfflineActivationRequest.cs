using System.Text;
using System.Text.Json;

namespace dalnebex.Connect.Licensing;

/// <summary>The offline activation code a user takes to the licence portal, or why none can be made.</summary>
public sealed record OfflineActivationCode(string? Code, string? Error);

/// <summary>
/// Builds the offline activation code: base64url JSON with this machine's hashed fingerprint components, the
/// host name, the tool version and the portal's optional challenge/context. The portal answers with a signed
/// token that is imported like any other (POST /api/license/activate).
/// </summary>
public static class OfflineActivationRequest
{
    public const string FingerprintParameter = "fingerprint";
    public const string ChallengeParameter = "challenge";
    public const string ToolVersionParameter = "toolVersion";
    public const string ContextParameter = "context";

    public const string FingerprintUnavailable = "fingerprint-unavailable";
    public const string FingerprintMismatch = "fingerprint-mismatch";
    public const string InvalidChallenge = "invalid-challenge";
    public const string InvalidToolVersion = "invalid-tool-version";
    public const string InvalidContext = "invalid-context";

    /// <summary>
    /// The prefix is seven characters, so a total length of 23..127 leaves 16..120 after it.
    /// </summary>
    private const string LicenseKeyPrefix = "rv_lic_";

    /// <summary>A licence key as the portal issues it: <c>rv_lic_</c> plus 16..120 URL-safe characters.</summary>
    public static bool IsLicenseKey(string? value) =>
        value is not null && value.StartsWith(LicenseKeyPrefix, StringComparison.Ordinal)
        && value.Length is >= 23 and <= 127
        && value.Skip(LicenseKeyPrefix.Length).All(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '_');

    public static OfflineActivationCode Create(string? fingerprint, string? challenge, string? toolVersion, string? context,
        string host, IReadOnlyList<string> components, DateTimeOffset now, string version)
    {
        // With too few components to reach the match threshold, no code is produced at all.
        if (components.Count < HardwareFingerprint.RequiredMatches) return new(null, FingerprintUnavailable);
        var normalized = components.Select(c => c.Trim().ToLowerInvariant()).ToArray();
        // A supplied fingerprint must equal one of two things, compared after lowercasing: the
        // SHA-256 hex of all normalized components joined by the separator, or a single component.
        if (!string.IsNullOrWhiteSpace(fingerprint))
        {
            var expected = fingerprint.Trim().ToLowerInvariant();
            var aggregate = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(
                Encoding.ASCII.GetBytes(string.Join(LicenseConstants.FingerprintSeparator, normalized)))).ToLowerInvariant();
            if (expected != aggregate && !normalized.Contains(expected)) return new(null, FingerprintMismatch);
        }
        // Null or empty passes. Spaces are outside the allowed set, so a blank but non-empty value
        // is rejected here. All validation finishes before serialization.
        if (!Plain(challenge, 128)) return new(null, InvalidChallenge);
        if (!Plain(toolVersion, 64)) return new(null, InvalidToolVersion);
        if (!Plain(context, 64)) return new(null, InvalidContext);
        // The host is cut to 63 characters, and tool_version falls back to the running version
        // when none is given.
        var payload = JsonSerializer.SerializeToUtf8Bytes(new
        {
            v = 1,
            host = host.Length > 63 ? host[..63] : host,
            fingerprint_components = normalized,
            challenge = string.IsNullOrWhiteSpace(challenge) ? null : challenge,
            context = string.IsNullOrWhiteSpace(context) ? null : context,
            tool_version = string.IsNullOrWhiteSpace(toolVersion) ? version : toolVersion,
            created_at = now.ToUniversalTime().ToString("O")
        });
        return new(Es256TokenVerifier.Encode(payload), null);
    }

    private static bool Plain(string? value, int maximum) =>
        string.IsNullOrEmpty(value) || (value.Length <= maximum && value.All(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '_' or '.' or '+'));
}

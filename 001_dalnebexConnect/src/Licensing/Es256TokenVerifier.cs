/*
 * Verifies compact ES256 JWS tokens and holds the licensing constants around them. Verify checks
 * the input in a fixed order: size, shape, base64url decoding, JSON, header claims, key lookup and
 * then the signature, and it stops at the first failure with its own message. Only the cheap
 * checks run before any key is loaded. TryDecodeBase64Url and String are the helpers it uses, and
 * both are public. The remaining static classes hold only string constants and two key sets that
 * are always empty.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace dalnebex.Connect.Licensing;

/// <summary>A JWS whose ES256 signature checked out against a pinned key.</summary>
public sealed record VerifiedToken(JsonElement Payload, string KeyId, JsonElement Header);

/// <summary>
/// Verifies compact JWS tokens signed with ES256 (P-256, SHA-256, IEEE P1363 signature), the form
/// <c>ServerSigningKey.Sign</c> writes: <c>base64url(header).base64url(payload).base64url(r||s)</c>.
/// </summary>
public static class Es256TokenVerifier
{
    public const string Algorithm = "ES256";
    /// <summary>
    /// The limit is 65,536 characters. It is checked after trimming and before splitting or
    /// decoding, so an oversized input costs no base64 or JSON work.
    /// </summary>
    private const int MaxTokenLength = 64 * 1024;

    /// <summary>
    /// Checks the header (<c>alg</c> ES256, <c>typ</c> equal to <paramref name="expectedType"/>), looks the
    /// header <c>kid</c> up in <paramref name="publicKeys"/> (PEM SubjectPublicKeyInfo; a header without
    /// <c>kid</c> uses the empty key id) and verifies the signature. Returns null with a reason on failure.
    /// </summary>
    public static VerifiedToken? Verify(string? token, string expectedType, IReadOnlyDictionary<string, string> publicKeys, out string failure)
    {
        failure = "License token could not be validated.";
        if (string.IsNullOrWhiteSpace(token)) { failure = "License token is empty."; return null; }
        // Whitespace is trimmed, then a leading byte-order mark, then whitespace again. A mark
        // behind leading spaces is removed, and so are spaces that follow it.
        token = token.Trim().TrimStart('\uFEFF').Trim();
        if (token.Length > MaxTokenLength) { failure = "License token is too large."; return null; }
        var parts = token.Split('.');
        // Both a two-segment token and one with an empty middle such as "a..c" fail here, so a
        // token with an empty payload never reaches decoding.
        if (parts.Length != 3 || parts.Any(string.IsNullOrEmpty)) { failure = "License token is malformed."; return null; }
        // The signature segment is decoded here, but its length is checked only after the key
        // lookup.
        if (!TryDecodeBase64Url(parts[0], out var headerBytes) || !TryDecodeBase64Url(parts[1], out var payloadBytes) || !TryDecodeBase64Url(parts[2], out var signature))
        { failure = "License token is malformed."; return null; }

        JsonElement header, payload;
        try
        {
            // The element is cloned because the document that backs it is disposed at the end of
            // the using. Without the clone, reading header or payload later would fail.
            using (var headerDocument = JsonDocument.Parse(headerBytes)) header = headerDocument.RootElement.Clone();
            using (var payloadDocument = JsonDocument.Parse(payloadBytes)) payload = payloadDocument.RootElement.Clone();
        }
        catch (JsonException) { failure = "License token is malformed."; return null; }
        // Valid JSON that is not an object, such as a payload of "[]", is rejected here before any
        // property is read.
        if (header.ValueKind != JsonValueKind.Object || payload.ValueKind != JsonValueKind.Object) { failure = "License token is malformed."; return null; }
        // The comparison is ordinal, so "es256" is rejected. A missing or blank alg also fails,
        // through String.
        if (!String(header, "alg", out var alg) || alg != Algorithm) { failure = "License token algorithm is not supported."; return null; }
        if (!String(header, "typ", out var typ) || typ != expectedType) { failure = "License token type does not match."; return null; }

        // A header with no kid looks up the empty key id. A kid that is present must be a
        // non-blank string, so a blank kid cannot reach the empty-id entry.
        string keyId = string.Empty;
        if (header.TryGetProperty("kid", out var kid))
        {
            if (kid.ValueKind != JsonValueKind.String || string.IsNullOrWhiteSpace(kid.GetString())) { failure = "License token key id is invalid."; return null; }
            keyId = kid.GetString()!;
        }
        // The lookup uses the comparer of the caller's dictionary. A key id mapped to a blank PEM
        // counts as unknown.
        if (!publicKeys.TryGetValue(keyId, out var pem) || string.IsNullOrWhiteSpace(pem)) { failure = "License token was signed by an unknown key."; return null; }
        // A P-256 P1363 signature is r and s at 32 bytes each, so any other length is rejected
        // before a key is imported.
        if (signature.Length != 64) { failure = "License token signature is invalid."; return null; }

        try
        {
            using var key = ECDsa.Create();
            key.ImportFromPem(pem);
            // KeySize 256 rules out other curves such as P-384, even when their PEM imports
            // cleanly.
            if (key.KeySize != 256) { failure = "License verification key is not a P-256 key."; return null; }
            // The signing input is the header and payload segments exactly as received, not a
            // re-encoding of the parsed JSON. Different text that decodes to the same JSON would
            // not verify.
            var signed = Encoding.ASCII.GetBytes(parts[0] + "." + parts[1]);
            if (!key.VerifyData(signed, signature, HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation))
            { failure = "License token signature is invalid."; return null; }
        }
        catch (Exception exception) when (exception is CryptographicException or ArgumentException)
        {
            // A PEM that fails to import and an argument error during verification both end up
            // with this message.
            failure = "License verification key could not be loaded.";
            return null;
        }

        // On success the failure text is empty, so callers can rely on the return value alone.
        failure = string.Empty;
        return new VerifiedToken(payload, keyId, header);
    }

    /// <summary>base64url without padding.</summary>
    public static string Encode(byte[] data) =>
        Convert.ToBase64String(data).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    /// <summary>
    /// Only the base64url alphabet is accepted, so '+', '/', '=' padding and any whitespace make
    /// the decode fail.
    /// </summary>
    public static bool TryDecodeBase64Url(string? text, out byte[] data)
    {
        // On every false return, data is the empty array and never null.
        data = Array.Empty<byte>();
        if (text is null) return false;
        foreach (var character in text)
            if (!(char.IsAsciiLetterOrDigit(character) || character is '-' or '_')) return false;
        var padded = text.Replace('-', '+').Replace('_', '/');
        switch (padded.Length % 4)
        {
            // A remainder of 1 can never come from whole bytes, so it fails at once. A 6-character
            // segment, by contrast, has remainder 2 and is padded to 8.
            case 1: return false;
            case 2: padded += "=="; break;
            case 3: padded += "="; break;
        }
        // Input that passes the alphabet and length checks but is still rejected by the decoder
        // returns false and does not throw.
        try { data = Convert.FromBase64String(padded); return true; }
        catch (FormatException) { return false; }
    }

    /// <summary>Reads a non-empty string property.</summary>
    public static bool String(JsonElement element, string name, out string value)
    {
        value = string.Empty;
        if (element.ValueKind != JsonValueKind.Object || !element.TryGetProperty(name, out var property) || property.ValueKind != JsonValueKind.String)
            return false;
        // Even when the method returns false for a blank string, value holds that blank text and
        // not the empty string.
        value = property.GetString() ?? string.Empty;
        return !string.IsNullOrWhiteSpace(value);
    }
}

/// <summary>Trust anchors for local licence tokens.</summary>
public static class LicensePublicKeyPin
{
    /// <summary>JWS <c>typ</c> of a local licence token.</summary>
    public const string ExpectedSenderConstraint = "rv-connect-license+jws";

    /// <summary>
    /// The vendor's public keys (key id → PEM). They are not part of this repository and none is made here:
    /// the set is empty, so no local token verifies and the gateway stays unlicensed.
    /// </summary>
    public static IReadOnlyDictionary<string, string> CompiledPublicKeys() =>
        new Dictionary<string, string>(StringComparer.Ordinal);
}

/// <summary>Trust anchors for floating licence tokens (licence server import, lease chain roots).</summary>
public static class EmbeddedLicenseKeys
{
    /// <summary>Vendor keys are not in the repository; the set is empty and no floating token verifies.</summary>
    public static IReadOnlyDictionary<string, string> Load() => LicensePublicKeyPin.CompiledPublicKeys();
}

public static class EnvTokenVerifier
{
    /// <summary>JWS <c>typ</c> of a floating licence token.</summary>
    public const string Algorithm = "rv-connect-floating+jws";
}

/// <summary>Claim values a vendor-signed licence token must carry.</summary>
public static class ConnectLicenseContract
{
    public const string Issuer = "portal.vendor.example";
    public const string Audience = "rv-connect";
    public const string RequiredSenderConstraint = "rv-connect-device";
    public const string ConnectInterfaceProduct = "connect-interface";
    public const string WebCommercialProduct = "web-commercial";
    public const string CommunityType = "community";
    public const string AnnualType = "annual";
    public const string LifetimeType = "lifetime";
    public const string SchemaPayloadLimitClaim = "max_jt_bytes";
    public const string MaxSignalsClaim = "max_signals";
    public const string EmailClaim = "email";
}

/// <summary>File names inside the licence directory.</summary>
public static class LicensePathNames
{
    public const string License = "license.jws";
    public const string ClockState = "license.state";
    public const string MaskedKey = "license.key";
    public const string Registration = "registration.json";
}

/// <summary>Error codes of the licence store.</summary>
public static class LicenseConstants
{
    public const string StoreBusy = "license-store-busy";
    public const string NoLicenseFound = "no-license-found";
    public const string CredentialStoreFailed = "license-store-unavailable";
    public const string StaleLicenseState = "license-changed-concurrently";
    public const string FingerprintSeparator = "|";
}

public static class LicenseDefaults
{
    public const string PortalUrlEnvironment = "DALNEBEX_CONNECT_PORTAL_URL";
    /// <summary>
    /// This constant is an alias, so it always equals
    /// LicenseActivationOptions.DefaultPortalLicensesUrl.
    /// </summary>
    public const string DefaultPortalUrl = LicenseActivationOptions.DefaultPortalLicensesUrl;
    public const string DefaultToolVersion = "0.0.0";
}

/// <summary>Product identifiers the status reports.</summary>
public static class RuntimeIdentity
{
    public const string ProductIdentifier = "dalnebex.Connect.Runtime";
}

public static class LicenseDirectoryLockStrings
{
    /// <summary>
    /// Judging by the opening quote here and the closing quote in BusySuffix, the directory path
    /// goes between the two.
    /// </summary>
    public const string BusyPrefix = "The license directory '";
    public const string BusySuffix = "' is in use by another dalnebex.Connect process.";
    public const string LockFileName = ".rv-connect.lock";
    public const string OwnershipDenied = "The license directory must be owned by root when dalnebex.Connect runs as root.";
    public const string OwnershipDeniedRoot = "No existing parent of the license directory could be checked for root ownership.";
}

public static class LicenseActivationPortalErrors
{
    /// <summary>
    /// These are the portal's upper-case codes. Their kebab-case client counterparts are in
    /// LicenseActivationClientStrings.
    /// </summary>
    public const string SeatLimitReached = "SEAT_LIMIT_REACHED";
    public const string LicenseExpired = "LICENSE_EXPIRED";
    public const string LicenseDateUnknown = "LICENSE_DATE_UNKNOWN";
}

public static class LicenseActivationClientStrings
{
    public const string PortalActivateEndpoint = "connect/activate";
    public const string PortalDeactivateEndpoint = "connect/deactivate";
    public const string ClientModeBlocked = "client-mode";
    public const string MissingLicenseKey = "missing-license-key";
    public const string ActivationUnavailable = "activation-unavailable";
    public const string InvalidLicenseStore = "invalid-customer-key";
    public const string CustomerAdoptRejected = "CUSTOMER_";
    public const string FingerprintUnavailable = "fingerprint-unavailable";
    public const string PortalUnreachable = "portal-unreachable";
    public const string SeatLimitReached = "seat-limit-reached";
    public const string LicenseExpired = "license-expired";
    public const string LicenseDateUnknown = "license-date-unknown";
    public const string PortalRejected = "portal-rejected";
    public const string InvalidToken = "invalid-token";
    public const string StoreUnavailable = "license-store-unavailable";
    /// <summary>
    /// The deactivation codes repeat activation values, so a code string alone cannot show which
    /// operation produced it.
    /// </summary>
    public const string DeactivateMissingLicenseKey = "missing-license-key";
    public const string PortalDeactivateUnreachable = "portal-unreachable";
    public const string DeactivateLicenseExpired = "license-expired";
    public const string DeactivationRejected = "deactivation-rejected";
    public const string DeactivateStoreUnavailable = "license-store-unavailable";
}

/// <summary>Status values of the customer portal bootstrap.</summary>
public static class CustomerBootstrapStatus
{
    public const string Ok = "active";
}

public static class CustomerBootstrapStatuses
{
    /// <summary>
    /// This is an alias of CustomerBootstrapStatus.Ok, so both compare equal to "active".
    /// </summary>
    public const string Success = CustomerBootstrapStatus.Ok;
}

/*
 * Holds one frozen diagnostics zip and the metadata shown to the user before upload. All of it is
 * computed once, in the constructor. The random id lets the store find the snapshot, and the
 * SHA-256 hash ties a consent to these exact bytes. The upload result and a per-snapshot lock also
 * live here, so concurrent sends of one snapshot run one at a time.
 */
namespace dalnebex.Connect.Core;

/// <summary>One frozen submission preview. <see cref="Id"/> is unguessable.</summary>
public sealed class DiagnosticsSnapshot
{
    /// <summary>
    /// Never exposed directly: callers get a clone through CopyZip, so the bytes covered by Hash
    /// cannot be changed from outside.
    /// </summary>
    private readonly byte[] _zip;

    public string      Id          { get; }
    public string      Hash        { get; }
    public DateTimeOffset ExpiresAt { get; }
    public int         SizeBytes   => _zip.Length;
    public DiagnosticsScope                    Scope          { get; }
    public IReadOnlyList<string>                Preview        { get; }
    public string                               Note           { get; }
    public string                               Email          { get; }
    public string?                              LicenseId      { get; }
    public string                               Kind           { get; }
    public bool                                 LogIncluded    { get; }
    public string                               ConnectVersion { get; }
    public IReadOnlyList<string>                WebVersions    { get; }

    /// <summary>Set after a confirmed upload.</summary>
    internal DiagnosticsUploadResult? Sent { get; set; }

    /// <summary>Serialises sends of this snapshot.</summary>
    internal SemaphoreSlim SendLock { get; } = new(1, 1);

    internal DiagnosticsSnapshot(
        byte[] zip, DateTimeOffset expiresAt, DiagnosticsScope scope,
        string[] preview, string note, string email, string? licenseId,
        string connectVersion, string[] webVersions,
        string kind, bool logIncluded)
    {
        _zip        = zip;
        // 16 random bytes give 24 base64 characters ending in "==". Trimming the padding leaves 22
        // characters, and swapping '+' and '/' makes the id usable in a URL path.
        Id = Convert.ToBase64String(
                System.Security.Cryptography.RandomNumberGenerator.GetBytes(16))
             .TrimEnd('=').Replace('+', '-').Replace('/', '_');
        // Lowercase hex SHA-256 of the zip, 64 characters. The store's Consent method requires the
        // caller to present this value, so consent always refers to the previewed bytes.
        Hash        = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(zip))
                         .ToLowerInvariant();
        ExpiresAt   = expiresAt;
        Scope       = scope;
        Preview     = Array.AsReadOnly(preview);
        Note        = note;
        Email       = email;
        LicenseId   = licenseId;
        Kind        = kind;
        LogIncluded = logIncluded;
        ConnectVersion = connectVersion;
        WebVersions    = Array.AsReadOnly(webVersions);
    }

    /// <summary>Defensive copy for the upload client.</summary>
    public byte[] CopyZip() => (byte[])_zip.Clone();
}

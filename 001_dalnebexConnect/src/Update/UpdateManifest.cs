using System;
using System.Net.Http;
using System.Text.Json;

namespace dalnebex.Connect.Update;

/// <summary>
/// Parsed view over the update contract's <c>manifest.json</c>.
/// </summary>
public sealed record UpdateManifest
{
    /// <summary>
    /// Initializes a new instance of the <see cref="UpdateManifest"/> class.
    /// </summary>
    public UpdateManifest(
        string Semver,
        int? Build,
        string BuildDate,
        string Url,
        string Sha256,
        bool Unsigned = false)
    {
        this.Semver = Semver;
        this.Build = Build;
        this.BuildDate = BuildDate;
        this.Url = Url;
        this.Sha256 = Sha256;
        this.Unsigned = Unsigned;
    }

    /// <summary>Gets the full manifest semantic version.</summary>
    public string Semver { get; init; }

    /// <summary>Gets the build number, when present.</summary>
    public int? Build { get; init; }

    /// <summary>Gets the build date contract string.</summary>
    public string BuildDate { get; init; }

    /// <summary>Gets the artifact download URL.</summary>
    public string Url { get; init; }

    /// <summary>Gets the lower-case artifact SHA-256 fingerprint.</summary>
    public string Sha256 { get; init; }

    /// <summary>Gets a value indicating whether the selected artifact is unsigned.</summary>
    public bool Unsigned { get; init; }
}

/// <summary>
/// Parse result for an update manifest.
/// </summary>
public sealed record ManifestResult
{
    /// <summary>
    /// Gets the HTTP 404 or missing-artifact result.
    /// </summary>
    public static ManifestResult NotFound { get; } = new(ManifestStatus.NotFound, Manifest: null);

    /// <summary>
    /// Gets the malformed-manifest result.
    /// </summary>
    public static ManifestResult Invalid { get; } = new(ManifestStatus.Invalid, Manifest: null);

    /// <summary>
    /// Gets the unreachable-feed result.
    /// </summary>
    public static ManifestResult Unreachable { get; } = new(ManifestStatus.Unreachable, Manifest: null);

    /// <summary>
    /// Initializes a new instance of the <see cref="ManifestResult"/> class.
    /// </summary>
    public ManifestResult(ManifestStatus Status, UpdateManifest Manifest)
    {
        this.Status = Status;
        this.Manifest = Manifest;
    }

    /// <summary>
    /// Gets the read status.
    /// </summary>
    public ManifestStatus Status { get; init; }

    /// <summary>
    /// Gets the selected <c>win-x64</c> manifest when successfully parsed.
    /// </summary>
    public UpdateManifest Manifest { get; init; }

    /// <summary>
    /// Gets the plain result reason.
    /// </summary>
    public string ToReason()
    {
        // NotFound and Ok carry no reason text, so callers get null for them.
        return Status switch
        {
            ManifestStatus.Invalid => UpdatePhrasingStrings.manifestInvalid,
            ManifestStatus.Unreachable => UpdatePhrasingStrings.manifestUnreachable,
            _ => null,
        };
    }
}

/// <summary>
/// Parser for v2 and v1 <c>manifest.json</c> contracts.
/// </summary>
public static class UpdateManifestParser
{
    /// <summary>
    /// Only the win-x64 entry under "platforms" is read. Entries for other platforms are ignored,
    /// even when they are well-formed.
    /// </summary>
    private const string WindowsPlatformKey = "win-x64";

    /// <summary>
    /// Parses manifest bytes using the feed's exact v2 shape with v1 fallback fields.
    /// </summary>
    public static ManifestResult Parse(string json)
    {
        JsonDocument document;
        try
        {
            document = JsonDocument.Parse(json);
        }
        catch (JsonException)
        {
            return ManifestResult.Invalid;
        }

        // The document rents pooled buffers. Every value is copied out as a string or number
        // before disposal, so nothing returned refers back to it.
        using (document)
        {
            JsonElement root = document.RootElement;
            // A missing, blank or unparsable semver makes the whole manifest Invalid, even when
            // the artifact fields are fine.
            if (root.ValueKind is not JsonValueKind.Object ||
                !TryReadString(root, "semver", out string semver) ||
                !SemanticVersion.TryParse(semver, out SemanticVersion version))
            {
                return ManifestResult.Invalid;
            }

            // build_date is optional. If it is missing, blank or not a string, it becomes null and
            // does not make the manifest Invalid.
            string buildDate = TryReadString(root, "build_date", out string buildDateValue)
                ? buildDateValue
                : null;

            int? build = TryReadInt(root, "build");
            // The presence of a "platforms" key alone selects v2. A malformed platforms value
            // yields Invalid; it does not fall back to the top-level v1 fields.
            Artifact artifact = root.TryGetProperty("platforms", out JsonElement platforms)
                ? ReadV2Artifact(platforms)
                : ReadV1Artifact(root);
            if (artifact is null)
            {
                return ManifestResult.Invalid;
            }

            // An artifact-level build wins over the top-level one. For example, top-level 40 with
            // win-x64 build 42 gives 42. The semver is stored in its normalized ToString form.
            // Unsigned is set only by a JSON true literal; "true" as a string or 1 stays false.
            var manifest = new UpdateManifest(
                version.ToString(),
                artifact.Build ?? build,
                buildDate,
                artifact.Url,
                artifact.Sha256,
                root.TryGetProperty("unsigned", out JsonElement unsignedElement) &&
                    unsignedElement.ValueKind is JsonValueKind.True);

            return new ManifestResult(ManifestStatus.Ok, manifest);
        }
    }

    private static Artifact ReadV2Artifact(JsonElement platforms)
    {
        if (platforms.ValueKind is not JsonValueKind.Object ||
            !platforms.TryGetProperty(WindowsPlatformKey, out JsonElement winX64) ||
            winX64.ValueKind is not JsonValueKind.Object)
        {
            return null;
        }

        // A v2 platform entry must meet the same url and sha256 rules as a v1 root.
        return ReadV1Artifact(winX64);
    }

    private static Artifact ReadV1Artifact(JsonElement element)
    {
        if (!TryReadString(element, "url", out string url) ||
            !TryReadString(element, "sha256", out string sha256) ||
            !IsAbsoluteHttpUrl(url) ||
            !IsSha256(sha256))
        {
            return null;
        }

        // The hash is lower-cased so it can be compared ordinally with a lower-case hex digest.
        return new Artifact(url, sha256.ToLowerInvariant(), TryReadInt(element, "build"));
    }

    private static bool IsAbsoluteHttpUrl(string value)
    {
        // Relative URLs and non-HTTP schemes such as file or ftp are rejected.
        return Uri.TryCreate(value, UriKind.Absolute, out Uri uri) &&
               (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps);
    }

    private static bool IsSha256(string value)
    {
        // 64 hex characters encode the 32 bytes of a SHA-256 digest. Either letter case is
        // accepted here and lower-cased later.
        if (value.Length != 64)
        {
            return false;
        }

        foreach (char character in value)
        {
            bool isHex = character is >= '0' and <= '9'
                or >= 'a' and <= 'f'
                or >= 'A' and <= 'F';
            if (!isHex)
            {
                return false;
            }
        }

        return true;
    }

    private static bool TryReadString(JsonElement element, string name, out string value)
    {
        value = null;
        if (!element.TryGetProperty(name, out JsonElement property) ||
            property.ValueKind is not JsonValueKind.String)
        {
            return false;
        }

        string text = property.GetString();
        // Empty or whitespace-only strings count as missing.
        if (string.IsNullOrWhiteSpace(text))
        {
            return false;
        }

        value = text;
        return true;
    }

    private static int? TryReadInt(JsonElement element, string name)
    {
        // Fractions and values outside int range give null rather than an error. For example, 3.5
        // or 3000000000 both yield no build.
        if (!element.TryGetProperty(name, out JsonElement property) ||
            property.ValueKind is not JsonValueKind.Number ||
            !property.TryGetInt32(out int value))
        {
            return null;
        }

        return value;
    }

    private sealed record Artifact(string Url, string Sha256, int? Build);
}

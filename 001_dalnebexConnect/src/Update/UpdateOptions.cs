using System;
using Microsoft.Extensions.Configuration;

namespace dalnebex.Connect.Update;

/// <summary>
/// Configuration values for manifest and download requests.
/// </summary>
public sealed class UpdateOptions
{
    /// <summary>
    /// Initializes options from configuration keys, falling back to defaults for missing or malformed values.
    /// </summary>
    public UpdateOptions(IConfiguration configuration)
    {
        string rawBaseUrl = configuration["Update:BaseUrl"];
        // A missing, relative or malformed Update:BaseUrl falls back to the default feed.
        BaseUrl = Uri.TryCreate(rawBaseUrl, UriKind.Absolute, out Uri parsedBaseUrl)
            ? EnsureTrailingSlash(parsedBaseUrl)
            : new Uri("https://updates.example/updates/");

        RequestTimeout = TimeSpan.FromSeconds(ReadPositiveInt(configuration, "Update:RequestTimeoutSeconds", 15));
        HealthTimeout = TimeSpan.FromSeconds(ReadPositiveInt(configuration, "Update:HealthTimeoutSeconds", 120));
        HealthStabilityWindow = TimeSpan.FromSeconds(ReadPositiveInt(configuration, "Update:HealthStabilityWindowSeconds", 5));
    }

    /// <summary>
    /// Initializes options with explicit values.
    /// </summary>
    public UpdateOptions(
        Uri baseUrl,
        TimeSpan? requestTimeout = null,
        TimeSpan? healthTimeout = null,
        TimeSpan? healthStabilityWindow = null)
    {
        BaseUrl = EnsureTrailingSlash(baseUrl);
        RequestTimeout = requestTimeout ?? TimeSpan.FromSeconds(15);
        HealthTimeout = healthTimeout ?? TimeSpan.FromSeconds(120);
        HealthStabilityWindow = healthStabilityWindow ?? TimeSpan.FromSeconds(5);
    }

    /// <summary>Gets the update feed base URL with a trailing slash.</summary>
    public Uri BaseUrl { get; }

    /// <summary>Gets the per-request timeout for ordinary manifest and download traffic.</summary>
    public TimeSpan RequestTimeout { get; }

    /// <summary>Gets the health wait ceiling.</summary>
    public TimeSpan HealthTimeout { get; }

    /// <summary>Gets the heartbeat stability window.</summary>
    public TimeSpan HealthStabilityWindow { get; }

    private static Uri EnsureTrailingSlash(Uri uri)
    {
        // The trailing slash matters for relative resolution. Against ".../updates",
        // "manifest.json" would replace the "updates" segment; against ".../updates/" it is
        // appended.
        return uri.AbsoluteUri.EndsWith('/') ? uri : new Uri(uri.AbsoluteUri + "/");
    }

    private static int ReadPositiveInt(IConfiguration configuration, string key, int fallback)
    {
        // Zero, negative and non-numeric values use the fallback. For example, "0" for
        // RequestTimeoutSeconds gives 15 seconds.
        return int.TryParse(configuration[key], out int value) && value > 0 ? value : fallback;
    }
}

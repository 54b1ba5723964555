/*
 * Builds one immutable, validated set of license registration timings and the Portal address,
 * either from configuration or from explicit values. The configuration constructor takes the
 * Portal URI from LicenseActivationOptions and reads the request timeout in whole seconds,
 * defaulting to 15 seconds. It then forwards to the main constructor, which throws on bad values
 * at once so later code can rely on them.
 */
using Microsoft.Extensions.Configuration;

namespace dalnebex.Connect.Licensing;

/// <summary>Carries the registration options.</summary>
public sealed class LicenseRegistrationOptions
{
    /// <summary>Carries the default poll interval.</summary>
    public static readonly TimeSpan DefaultPollInterval = TimeSpan.FromSeconds(5);

    /// <summary>Carries the default registration lifetime.</summary>
    public static readonly TimeSpan DefaultRegistrationLifetime = TimeSpan.FromMinutes(35);

    /// <summary>Carries the default maximum failure backoff.</summary>
    public static readonly TimeSpan DefaultMaximumBackoff = TimeSpan.FromSeconds(30);

    /// <summary>Initializes a new configuration instance.</summary>
    public LicenseRegistrationOptions(IConfiguration configuration)
        : this(
            new LicenseActivationOptions(configuration).PortalBaseUri,
            TimeSpan.FromSeconds(configuration.GetValue<int?>("dalnebex:Connect:License:RequestTimeoutSeconds") ?? 15))
    {
    }

    /// <summary>Initializes a new configuration instance.</summary>
    public LicenseRegistrationOptions(
        Uri portalBaseUri,
        TimeSpan requestTimeout,
        TimeSpan? pollInterval = null,
        TimeSpan? registrationLifetime = null,
        TimeSpan? maximumBackoff = null)
    {
        if (!portalBaseUri.IsAbsoluteUri || (portalBaseUri.Scheme != Uri.UriSchemeHttp && portalBaseUri.Scheme != Uri.UriSchemeHttps))
        {
            throw new ArgumentException("License Portal base URI must be an absolute HTTP(S) URI.", nameof(portalBaseUri));
        }

        // Request timeout must lie in (0, 5 minutes]: a configured value of 300 seconds passes,
        // while 301 or 0 throws.
        if (requestTimeout <= TimeSpan.Zero || requestTimeout > TimeSpan.FromMinutes(5))
        {
            throw new ArgumentOutOfRangeException(nameof(requestTimeout));
        }

        PortalBaseUri = portalBaseUri;
        RequestTimeout = requestTimeout;
        // Null falls back to the default, but an explicit zero or negative value throws naming
        // that parameter; these three durations have no upper bound, unlike the request timeout.
        PollInterval = ValidateDuration(pollInterval ?? DefaultPollInterval, nameof(pollInterval));
        RegistrationLifetime = ValidateDuration(registrationLifetime ?? DefaultRegistrationLifetime, nameof(registrationLifetime));
        MaximumBackoff = ValidateDuration(maximumBackoff ?? DefaultMaximumBackoff, nameof(maximumBackoff));
    }

    /// <summary>Carries the portal base uri.</summary>
    public Uri PortalBaseUri { get; }

    /// <summary>Carries the request timeout.</summary>
    public TimeSpan RequestTimeout { get; }

    /// <summary>Carries the poll interval.</summary>
    public TimeSpan PollInterval { get; }

    /// <summary>Carries the registration lifetime.</summary>
    public TimeSpan RegistrationLifetime { get; }

    /// <summary>Carries the maximum backoff.</summary>
    public TimeSpan MaximumBackoff { get; }

    /// <summary>
    /// Returns the value unchanged so it can be assigned inline.
    /// </summary>
    private static TimeSpan ValidateDuration(TimeSpan value, string parameterName)
    {
        if (value <= TimeSpan.Zero)
        {
            throw new ArgumentOutOfRangeException(parameterName);
        }

        return value;
    }
}

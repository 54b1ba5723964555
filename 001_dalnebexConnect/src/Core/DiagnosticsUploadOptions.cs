/*
 * Resolves the portal base URI for diagnostics uploads from configuration and reuses the licensing
 * timeout.
 */
using Microsoft.Extensions.Configuration;
using dalnebex.Connect.Licensing;

namespace dalnebex.Connect.Core;

public sealed class DiagnosticsUploadOptions
{
    public const string DefaultPortalBaseUrl = "https://portal.example";

    public Uri PortalBaseUri { get; }
    public TimeSpan Timeout { get; }

    public DiagnosticsUploadOptions(
        IConfiguration configuration, LicenseActivationOptions licensing)
    {
        // The prefixed key wins over the bare one. A blank value falls back to the default, while
        // an unparsable or non-HTTP(S) value makes construction throw.
        var configured = configuration["DalnebexConnect:PortalBaseUrl"]
            ?? configuration["PortalBaseUrl"];
        if (string.IsNullOrWhiteSpace(configured))
            PortalBaseUri = new(DefaultPortalBaseUrl);
        else if (!Uri.TryCreate(configured, UriKind.Absolute, out var uri)
                 || uri.Scheme is not "http" and not "https")
            throw new InvalidOperationException("PortalBaseUrl ist ungültig.");
        else PortalBaseUri = uri;
        Timeout = licensing.Timeout;
    }
}

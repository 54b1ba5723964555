/*
 * Reads licensing endpoints and a request timeout from configuration and validates them once at
 * construction, throwing InvalidOperationException on a bad value. Each URL comes from the first
 * configured key in its fallback list, then from a built-in default.
 */
using System;
using Microsoft.Extensions.Configuration;
using DalneBexLicensing;

namespace dalnebex.Connect.Licensing
{
    public sealed class LicenseActivationOptions
    {
        public const string DefaultPortalBaseUrl = "https://download.vendor.example";
        public const string DefaultPortalLicensesUrl = "https://portal.vendor.example/licenses";

        public const string DefaultFloatingPortalBaseUrl = "https://portal.vendor.example";
        public const int DefaultTimeoutSeconds = 15;

        public LicenseActivationOptions(IConfiguration configuration)
        {
            string rawPortal = configuration[AG.ajU()]
                ?? configuration[AG.aiB()]
                ?? configuration[AG.ajV()]
                ?? AG.ajW();
            // Only absolute http or https URIs pass; a relative path or another scheme throws.
            if (!Uri.TryCreate(rawPortal, UriKind.Absolute, out Uri portal) ||
                (portal.Scheme != Uri.UriSchemeHttp && portal.Scheme != Uri.UriSchemeHttps))
            {
                throw new InvalidOperationException(AG.ajY());
            }

            PortalBaseUri = portal;
            // The floating portal checks its own two keys first, then the main portal's keys. It
            // therefore follows the main portal unless set separately, and only its final default
            // differs.
            string rawFloatingPortal = configuration[AG.aiC()]
                ?? configuration[AG.ajZ()]
                ?? configuration[AG.ajU()]
                ?? configuration[AG.aiB()]
                ?? configuration[AG.ajV()]
                ?? AG.aju();
            if (!Uri.TryCreate(rawFloatingPortal, UriKind.Absolute, out Uri floating) ||
                (floating.Scheme != Uri.UriSchemeHttp && floating.Scheme != Uri.UriSchemeHttps))
            {
                throw new InvalidOperationException(AG.akb());
            }

            FloatingPortalBaseUri = floating;
            int timeoutSeconds = configuration.GetValue<int?>(AG.ajb()) ?? DefaultTimeoutSeconds;
            // The range is 1 to 300 seconds inclusive. 0 or 301 throws, and an absent value uses
            // 15.
            if (timeoutSeconds < 1 || timeoutSeconds > 300)
            {
                throw new InvalidOperationException(AG.akd());
            }
            Timeout = TimeSpan.FromSeconds(timeoutSeconds);
        }

        public Uri PortalBaseUri { get; }
        public Uri FloatingPortalBaseUri { get; }
        public TimeSpan Timeout { get; }
    }
}

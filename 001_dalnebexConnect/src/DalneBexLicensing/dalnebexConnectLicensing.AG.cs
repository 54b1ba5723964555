using dalnebex.Connect.Licensing;

namespace DalneBexLicensing
{
    /// <summary>String table of the licensing runtime: lease claim names, product classes, configuration keys and messages.</summary>
    internal static class AG
    {
        // Lease entitlement claims (as LeaseService writes them).
        public static string Ajf() => "licenseType";
        public static string Aib() => "maxSignals";
        public static string Ahh() => "cadMaxBytes";
        public static string Ahi() => "jtMaxBytes";
        public static string ain() => "floatingExpiresAt";

        // Product classes (FloatingTokenValidator.ClassName).
        public static string aBs() => "LicensedConnectClient";
        public static string aCi() => "LicensedConnectClientWeb";
        public static string aBt() => "LicensedConnectClientInterface";

        // Licence types on the wire.
        public static string aBX() => ConnectLicenseContract.LifetimeType;
        /// <summary>
        /// These two forward to ConnectLicenseContract, so the wire values are defined in one
        /// place; aDc keeps its literal here.
        /// </summary>
        public static string aCL() => ConnectLicenseContract.AnnualType;
        public static string aDc() => "annual-grace";

        // Lease entitlement errors.
        public static string aAh() => "No entitlement has been received from the license server yet.";
        public static string aAi() => "The license server lease expired.";

        // Portal configuration (LicenseActivationOptions).
        public static string ajU() => "dalnebex:Connect:License:PortalBaseUrl";
        /// <summary>
        /// The environment-variable form of the portal URL setting, upper-case with underscores as
        /// environment names are written.
        /// </summary>
        public static string aiB() => "DALNEBEX_CONNECT_PORTAL_BASE_URL";
        public static string ajV() => "License:PortalBaseUrl";
        public static string aiC() => "dalnebex:Connect:License:FloatingPortalBaseUrl";
        public static string ajZ() => "DALNEBEX_CONNECT_FLOATING_PORTAL_BASE_URL";
        public static string ajb() => "dalnebex:Connect:License:RequestTimeoutSeconds";
        /// <summary>
        /// The defaults come from LicenseActivationOptions rather than being repeated in this
        /// table.
        /// </summary>
        public static string ajW() => LicenseActivationOptions.DefaultPortalBaseUrl;
        public static string aju() => LicenseActivationOptions.DefaultFloatingPortalBaseUrl;
        public static string ajY() => "License portal base URL must be an absolute HTTP(S) URI.";
        public static string akb() => "Floating license portal base URL must be an absolute HTTP(S) URI.";
        /// <summary>
        /// This message states the 1 to 300 second range; keep the text in step with that range if
        /// it changes.
        /// </summary>
        public static string akd() => "License portal request timeout must be between 1 and 300 seconds.";
    }
}

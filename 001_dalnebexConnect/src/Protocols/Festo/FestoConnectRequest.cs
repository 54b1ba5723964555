using System;
using dalnebex.Connect.Config;

namespace dalnebex.Connect.Protocols.Festo
{
    /// <summary>
    /// Everything the host needs to open one RSC connection: endpoint plus the three
    /// transport timeouts (connect, send and receive) and the TLS certificate policy.
    /// It carries no credentials.
    /// </summary>
    internal sealed record FestoConnectRequest(
        string Host,
        int Port,
        bool Encrypt,
        int ConnectTimeoutMs,
        int SendTimeoutMs,
        int ReceiveTimeoutMs,
        bool ValidateCertificate)
    {
        /// <summary>Projects the configured settings onto a host contract.</summary>
        /// <remarks>The timeout setting is seconds expressed as a <c>double</c>; it is converted
        /// to milliseconds and clamped to at least one second and at most <c>int.MaxValue</c>.</remarks>
        public static FestoConnectRequest From(FestoSettings settings)
        {
            // Seconds become milliseconds, with a floor of one second and a ceiling of
            // int.MaxValue so the cast cannot overflow. For example, 2.5 gives 2500, and 0 or a
            // negative value gives 1000.
            var timeoutMs = (int)System.Math.Clamp(settings.ConnectionTimeoutSeconds * 1000d, 1000d, int.MaxValue);
            // The one clamped value serves as the connect, send and receive timeout.
            return new FestoConnectRequest(
                settings.Host, settings.Port, settings.UseTls, timeoutMs, timeoutMs, timeoutMs,
                settings.ValidateCertificate);
        }
    }
}

using System.Net;
using System.Security.Cryptography.X509Certificates;
using dalnebex.Connect.Licensing;

namespace dalnebex.Connect.LicenseServer;

/// <summary>Everything needed to stand the license server up with both listeners.</summary>
/// <param name="Directory">The license server directory.</param>
/// <param name="Port">Licensing port.</param>
/// <param name="AdminPort">Administration port.</param>
/// <param name="UseTls">Whether the listeners use TLS.</param>
/// <param name="BindAddress">The address to bind to, or null for the default.</param>
/// <param name="Certificate">The shared server certificate, or null when none is supplied.</param>
/// <param name="Fingerprint">The hardware fingerprint, or null when none is supplied.</param>
/// <param name="TimeProvider">The lease clock, or null when none is supplied.</param>
/// <param name="LeaseOptions">Lifetimes and limits, or null when none are supplied.</param>
public sealed record LicenseServerHostOptions(
    string Directory,
    int Port = 5110,
    int AdminPort = 5111,
    bool UseTls = true,
    IPAddress? BindAddress = null,
    X509Certificate2? Certificate = null,
    HardwareFingerprint? Fingerprint = null,
    TimeProvider? TimeProvider = null,
    LeaseOptions? LeaseOptions = null);

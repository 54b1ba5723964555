using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace dalnebex.Connect.LicenseServer;

/// <summary>
///     The server certificate.
/// </summary>
public static class LicenseServerCertificate
{
    /// <summary>Loads the certificate, creating a 3072-bit RSA self-signed one on first start.</summary>
    /// <param name="directory">The <c>tls/</c> directory. An existing <c>server.pfx</c> there is used as is.</param>
    public static X509Certificate2 LoadOrCreate(string directory, string? certificatePath = null, string? password = null)
    {
        var path = certificatePath ?? Path.Combine(directory, "server.pfx");
        if (!File.Exists(path) && certificatePath is not null)
        {
            // An explicit path that does not exist is an operator error, not an invitation to invent a certificate.
            throw new IOException("The specified server certificate does not exist.");
        }

        // Reached only for the default tls/server.pfx path. An existing file is never regenerated.
        if (!File.Exists(path))
        {
            using var rsa = RSA.Create(3072);
            var request = new CertificateRequest("CN=dalnebex.Connect LicenseServer", rsa,
                HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);

            var san = new SubjectAlternativeNameBuilder();
            san.AddDnsName("localhost");
            san.AddDnsName(Environment.MachineName);
            san.AddIpAddress(IPAddress.Loopback);
            san.AddIpAddress(IPAddress.IPv6Loopback);
            request.CertificateExtensions.Add(san.Build());
            // Marks the certificate as a non-CA leaf in a critical extension.
            request.CertificateExtensions.Add(new X509BasicConstraintsExtension(false, false, 0, true));
            request.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.DigitalSignature | X509KeyUsageFlags.KeyEncipherment,
                true));
            // This OID is TLS server authentication, so the certificate is valid only for the
            // server side of a handshake.
            request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension([new Oid("1.3.6.1.5.5.7.3.1")], false));

            // Backdated one day so peers whose clocks run slightly behind still accept it. It
            // expires three years after creation.
            using var created = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(3));
            // The PFX holds the private key, so the buffer is zeroed after writing whether or not
            // the write succeeds.
            var bytes = created.Export(X509ContentType.Pfx);
            try
            {
                LicenseServerFiles.WritePrivate(path, bytes);
            }
            finally
            {
                CryptographicOperations.ZeroMemory(bytes);
            }
        }

        // Also the path for an operator-supplied file, which is loaded with the given password.
        var content = File.ReadAllBytes(path);
        // Outside Windows the key is held in memory for the process lifetime.
        var flags = OperatingSystem.IsWindows() ? X509KeyStorageFlags.MachineKeySet | X509KeyStorageFlags.Exportable | X509KeyStorageFlags.PersistKeySet : X509KeyStorageFlags.EphemeralKeySet;
        X509Certificate2 certificate;
        try
        {
            certificate = new X509Certificate2(content, password, flags);
        }
        finally
        {
            // Wiped even if parsing throws, so the key material does not linger in this array.
            CryptographicOperations.ZeroMemory(content);
        }

        // A certificate without its key cannot serve TLS. Dispose it before throwing so the loaded
        // key is not leaked.
        if (!certificate.HasPrivateKey)
        {
            certificate.Dispose();
            throw new CryptographicException("The server certificate has no accessible private key.");
        }

        return certificate;
    }

    /// <summary>The SHA-256 hash of the certificate as uppercase hex.</summary>
    public static string Pin(X509Certificate2 certificate) => Convert.ToHexString(SHA256.HashData(certificate.RawData));
}

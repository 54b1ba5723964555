/*
 * Turns a license server error code into the command layer's result. Each known code gets a fixed
 * exit code, message and remedy, and any other code gets a generic fallback. The caller's
 * structured data can be attached to the chosen result. A single switch expression picks the
 * result, and a record copy adds the data.
 */
using dalnebex.Connect.Cli;

namespace dalnebex.Connect.LicenseServer;

/// <summary>
///     Maps the license server's error codes to command results.
/// </summary>
public static class LicenseServerErrors
{
    /// <summary>Maps a raised error code and its structured data to the envelope result handed back to the command layer.</summary>
    public static CliResult Describe(string code, object? data = null)
    {
        // Case order matters here. Exact codes are matched first. Any other code starting with
        // RegistryError.Prefix maps to Rejected, and everything left over maps to Error. For
        // example, an unknown registry-prefixed code yields Rejected with the generic registry
        // text, but a code equal to one of the constants above keeps that constant's mapping even
        // if it has the prefix. Four codes (server unreachable, TLS handshake, transport
        // unreachable, validation failed) take their wording from CliResult.FromError.
        var result = code switch
        {
            LicenseError.ServerUnreachable => CliResult.FromError(code, null),
            LicenseError.TlsHandshakeFailed => CliResult.FromError(code, null),
            LicenseError.CredentialMismatch => new CliResult(CliExitCode.Unlicensed, code,
                "The download session does not exist.", "Obtain a new session from POST /v1/download-sessions."),
            LicenseError.CertificatePinMismatch => new CliResult(CliExitCode.Error, code,
                "The stored certificate pin does not match the server.", "Update LicenseServerCertificatePin with the value the server operator provides."),
            LicenseError.ArtifactNotFound => new CliResult(CliExitCode.Rejected, code,
                "The requested artifact is not on the server.", "Check the download session and that the server holds the requested release."),
            LicenseError.LeaseConflict => new CliResult(CliExitCode.Rejected, code,
                "The version slot has a lease held by another machine.", "Cancel that machine's registry job or release the lease there."),
            LicenseError.TransportOffline => new CliResult(CliExitCode.Rejected, code,
                "The developer transport is not running.", "Run 'dalnebex.Connect transport start' first."),
            LicenseError.TransportMismatch => new CliResult(CliExitCode.Rejected, code,
                "The transport binary does not match the server's required version or checksum.", "Run 'dalnebex.Connect transport sync' and start the transport again."),
            LicenseError.ConversionCapacity => new CliResult(CliExitCode.Rejected, code,
                "The transport has no free conversion slot.", "Retry in about one second."),
            LicenseError.TransportUnreachable => CliResult.FromError(code, null),
            LicenseError.ValidationFailed => CliResult.FromError(code, null),
            LicenseError.JobNotFound => new CliResult(CliExitCode.Rejected, code,
                "The job does not exist or its retention expired.", "Start a new conversion; jobs are retained briefly."),
            LicenseError.AdminEndpoint => new CliResult(CliExitCode.Usage, code,
                "This request requires the administration port.", "Use the command's AdminAddress property or 'server serve' on both ports."),
            _ when code.StartsWith(RegistryError.Prefix, StringComparison.Ordinal) =>
                new CliResult(CliExitCode.Rejected, code, "The server rejected the request.", "See details for the raw registry error."),
            _ => new CliResult(CliExitCode.Error, code, "The server operation failed.", "See details."),
        };
        // Non-null data is set on a copy made by a with-expression. With null data, the chosen
        // result is returned unchanged, so whatever Data it already carries stays.
        return data is null ? result : result with { Data = data };
    }
}

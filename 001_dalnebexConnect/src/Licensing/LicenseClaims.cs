using System;
using System.Collections.Generic;

namespace dalnebex.Connect.Licensing
{
    /// <summary>
    /// Claims decoded from the signed license token.
    /// </summary>
    /// <param name="Issuer">Token issuer.</param>
    /// <param name="Audience">Token audience.</param>
    /// <param name="Version">Payload version.</param>
    /// <param name="TokenId">Token id.</param>
    /// <param name="MaxSignals">Signal ceiling.</param>
    /// <param name="LicenseType">License type.</param>
    /// <param name="Email">License-holder email.</param>
    /// <param name="LicenseId">License id.</param>
    /// <param name="SignDate">Issuance timestamp.</param>
    /// <param name="ExpiresAt">Hard expiration; <c>null</c> = no time limit.</param>
    /// <param name="FingerprintComponents">Fingerprint component whitelist.</param>
    /// <param name="KeyId">Signing key id.</param>
    /// <param name="CadMaxBytes">CAD request-body ceiling (bytes); <c>null</c> = no limit.</param>
    /// <param name="JtMaxBytes">JT-specific body ceiling (bytes).</param>
    /// <param name="Product">Licensed product; defaults to <see cref="ConnectLicenseProduct.Legacy"/>.</param>
    /// <param name="ProductRaw">Raw product claim string.</param>
    /// <param name="MaxWriteSessions">Concurrent write-session ceiling.</param>
    /// <param name="LicenseMode">License mode; defaults to "local".</param>
    /// <param name="FloatingSeats">Concurrent-seat cap.</param>
    /// <param name="ServerKey">Server public key.</param>
    /// <param name="CustomerId">Customer binding id.</param>
    public sealed record LicenseClaims(
        string Issuer,
        string Audience,
        int Version,
        string TokenId,
        int MaxSignals,
        ConnectLicenseType LicenseType,
        string Email,
        string LicenseId,
        DateTimeOffset SignDate,
        DateTimeOffset? ExpiresAt,
        IReadOnlyList<string> FingerprintComponents,
        string KeyId,
        long? CadMaxBytes = null,
        long? JtMaxBytes = null,
        ConnectLicenseProduct Product = ConnectLicenseProduct.Legacy,
        string? ProductRaw = null,
        int? MaxWriteSessions = null,
        string LicenseMode = "local",
        int? FloatingSeats = null,
        System.Text.Json.JsonElement? ServerKey = null,
        string? CustomerId = null)
    {
    }
}

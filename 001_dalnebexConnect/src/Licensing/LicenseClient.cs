using System.Diagnostics.CodeAnalysis;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;
using dalnebex.Connect.Core;

namespace dalnebex.Connect.Licensing;

/// <summary>A customer activation key: <c>ak_</c> plus 24+ URL-safe characters. The full value is only
/// reachable as <see cref="Credential"/>; <see cref="Masked"/> and <see cref="ToString"/> are for records
/// and diagnostics.</summary>
public sealed class CustomerKey
{
    private readonly string value;
    private CustomerKey(string value, string id) { this.value = value; KeyId = id; }

    /// <summary>The id part captured from the key.</summary>
    public string KeyId { get; }

    /// <summary><c>ak_</c> plus the id and a mask marker, for diagnostics and our records.</summary>
    public string Masked { get => "ak_" + KeyId + "***"; }

    internal string Credential => value;

    public override string ToString() => Masked;

    /// <summary>True for a token shaped like a customer key, so callers never guess a parser branch.</summary>
    public static bool IsCustomerKey(string value) => value.StartsWith("ak_", StringComparison.Ordinal);

    /// <summary>Parses a customer key; rejects anything not shaped <c>ak_</c>+24 or more URL-safe characters.</summary>
    public static CustomerKey Parse(string value)
    {
        Match match = Format.Match(value.Trim());
        if (!match.Success)
            throw new ArgumentException("A customer key must be ak_ followed by at least 24 URL-safe characters (A-Z a-z 0-9 _ -).");
        SecretRedactor.Register(value.Trim());
        return new CustomerKey(value.Trim(), match.Groups[1].Value);
    }

    private static readonly Regex Format = new("^ak_([A-Za-z0-9_-]{4})[A-Za-z0-9_-]{20,}$", RegexOptions.CultureInvariant);
}

/// <summary>Where the entitlement portal is: RV_PLC_PORTAL, else configuration, else the default. An origin
/// that is not https (or loopback http), or that carries credentials, a query or a fragment, is rejected.</summary>
public sealed class CustomerKeyOptions
{
    /// <summary>The portal's web origin, always ending in a slash.</summary>
    public Uri Portal { get; }

    public CustomerKeyOptions(Microsoft.Extensions.Configuration.IConfiguration configuration)
    {
        string value = Environment.GetEnvironmentVariable("RV_PLC_PORTAL")
            ?? configuration["dalnebex:plc:portal"]
            ?? "https://plc.dalnebex.io";
        if (!Uri.TryCreate(value.TrimEnd('/') + "/", UriKind.Absolute, out Uri? origin)
            || !string.IsNullOrEmpty(origin.UserInfo)
            || !string.IsNullOrEmpty(origin.Query) || !string.IsNullOrEmpty(origin.Fragment)
            || (origin.Scheme != Uri.UriSchemeHttps
                && !(origin.Scheme == Uri.UriSchemeHttp && origin.IsLoopback)))
            throw new ArgumentException("The portal must be an http(s) origin with no credentials or query (set RV_PLC_PORTAL).");
        Portal = origin;
    }
}

/// <summary>One repository a customer key grants, as reported by the portal.</summary>
/// <param name="FullName">owner/name.</param>
/// <param name="CloneUrl">The https clone URL.</param>
/// <param name="Lfs">Whether the repository uses Git LFS.</param>
public sealed record CustomerRepo(string FullName, string CloneUrl, bool Lfs);

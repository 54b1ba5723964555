/*
 * Validates a signed floating-license token and turns it into a FloatingToken. It first checks the
 * ES256 signature against the known public keys, then checks the general entitlement, then checks
 * the floating-only claims. Validate also requires this machine's hardware fingerprint to match
 * the token, while ValidateChainRoot skips that check. Parsing failures of four exception types
 * become a generic error result instead of being thrown.
 */
using System.Security.Cryptography;
using System.Text.Json;

namespace dalnebex.Connect.Licensing;

public sealed record FloatingValidationResult(
  FloatingToken? Floating,
  string? Error)
{
  /// <summary>
  /// ValidateClaims pairs a null Floating with an error message, and a non-null Floating with a
  /// null error, so this flag alone tells the two cases apart.
  /// </summary>
  public bool IsValid => Floating is not null;
}

public sealed class FloatingTokenValidator
{
  private readonly IReadOnlyDictionary<string,string> publicKeys;
  private readonly HardwareFingerprint fingerprint;
  public FloatingTokenValidator(HardwareFingerprint? fingerprint = null,
    IReadOnlyDictionary<string,string>? publicKeys = null)
  {
    // With no fingerprint supplied, CreateForOs throws PlatformNotSupportedException on systems
    // other than Windows and Linux, so the constructor fails there.
    this.fingerprint = fingerprint ?? new HardwareFingerprint(HardwareInfoProviderFactory.CreateForOs(null));
    this.publicKeys = publicKeys ?? EmbeddedLicenseKeys.Load();
  }
  public FloatingValidationResult Validate(string? token) => ValidateCore(token, true);
  internal FloatingValidationResult ValidateChainRoot(string? token) => ValidateCore(token, false);
  private FloatingValidationResult ValidateCore(string? token, bool bindMachine)
  {
    // Only these four exception types become the generic message, and any other exception reaches
    // the caller.
    try { return ValidateClaims(token, bindMachine); } catch (Exception ex) when (ex is InvalidOperationException or FormatException or OverflowException or ArgumentException) { return new(null,"Invalid license token."); }
  }
  private FloatingValidationResult ValidateClaims(string? token, bool bindMachine)
  {
    var verified = Es256TokenVerifier.Verify(token,EnvTokenVerifier.Algorithm,publicKeys,out string failure);
    if(verified is null) return new(null,failure);
    var root=verified.Payload; var entitlement=LicenseStore.Validate(root,verified.KeyId,true);
    if(!entitlement.IsValid) return new(null,entitlement.Error);
    var claims=entitlement.Claims;
    // A floating token needs claims version 2, a string licenseMode equal to "floating", and a
    // license type defined in the enum.
    if(claims.Version!=2||!Es256TokenVerifier.String(root,"licenseMode",out var mode)||mode!="floating"||!Enum.IsDefined(claims.LicenseType))
      return new(null,"This token is not a valid floating license.");
    // Seats must be a non-negative Int32, so zero passes. Also required are a string customerId, a
    // floatingServerKey that TryPublicKey accepts, and at least two fingerprint components in the
    // token.
    if(!root.TryGetProperty("seats",out var seatsElement)||!seatsElement.TryGetInt32(out int seats)||seats<0||!Es256TokenVerifier.String(root,"customerId",out var customerId)||!root.TryGetProperty("floatingServerKey",out var jwk)||!TryPublicKey(jwk,out var serverPem)||((IReadOnlyCollection<string>)claims.FingerprintComponents).Count<2)
      return new(null,"Invalid license token.");
    if(bindMachine)
    {
      var current=fingerprint.GetFingerprint();
      if(!current.IsValid)return new(null,"This computer does not expose enough stable hardware identifiers. Floating licenses require at least two Motherboard Serial, CPU ID or SSD Serial values.");
      // Matching goes through HardwareFingerprint.Matches, which needs two shared hashes rather
      // than all of them.
      if(!HardwareFingerprint.Matches(current.Components,claims.FingerprintComponents))return new(null,"Hardware fingerprint does not match the floating license.");
    }
    // Clone lets the stored JSON elements stay usable on their own, apart from the parsed token
    // document.
    claims=claims with{LicenseMode=mode,FloatingSeats=seats,CustomerId=customerId,ServerKey=jwk.Clone()};
    var normalized=token!.Trim().TrimStart('\uFEFF').Trim();
    // clientKey is optional, and the FloatingToken gets null when it is absent.
    return new(new FloatingToken(normalized,claims,ClassName(claims.Product),root.TryGetProperty("clientKey",out var client)?client.Clone():null),null);
  }
  /// <summary>
  /// Any product not listed here, including unknown values, maps to the Mini class name.
  /// </summary>
  internal static string ClassName(ConnectLicenseProduct product) => product switch
  {
    ConnectLicenseProduct.Legacy => "LicensedConnectClient",
    ConnectLicenseProduct.WebCommercial => "LicensedConnectClientWeb",
    ConnectLicenseProduct.ConnectInterface => "LicensedConnectClientInterface",
    _ => "LicensedConnectClientMini"
  };
  /// <summary>
  /// Accepts only a public EC P-256 JWK, since a "d" member rejects it, and x and y must each
  /// decode from base64url to exactly 32 bytes. The result is exported as SubjectPublicKeyInfo PEM,
  /// and pem stays empty whenever false is returned.
  /// </summary>
  internal static bool TryPublicKey(JsonElement jwk,out string pem)
  {
    pem=string.Empty;
    try
    {
      if(jwk.ValueKind!=JsonValueKind.Object || jwk.TryGetProperty("d",out _) || !Es256TokenVerifier.String(jwk,"kty",out var kty) || kty!="EC" ||
        !Es256TokenVerifier.String(jwk,"crv",out var crv) || crv!="P-256" || !Es256TokenVerifier.String(jwk,"x",out var x) || !Es256TokenVerifier.String(jwk,"y",out var y) ||
        !Es256TokenVerifier.TryDecodeBase64Url(x,out var bytesX) || bytesX.Length!=32 || !Es256TokenVerifier.TryDecodeBase64Url(y,out var bytesY) || bytesY.Length!=32)return false;
      // An invalid curve point makes this creation or the export throw, which the catch below
      // turns into false.
      using var key=ECDsa.Create(new ECParameters{Curve=ECCurve.NamedCurves.nistP256,Q=new ECPoint{X=bytesX,Y=bytesY}});
      pem=key.ExportSubjectPublicKeyInfoPem();return true;
    }catch(Exception ex)when(ex is CryptographicException or ArgumentException or InvalidOperationException){return false;}
  }
}

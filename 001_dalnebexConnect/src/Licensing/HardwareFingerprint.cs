/*
 * Builds a fingerprint from the CPU id, motherboard serial and system disk signature that a
 * provider reads. Each readable value is normalized, placeholder values are dropped, and the rest
 * are hashed to lowercase SHA-256 hex. The result is computed once per instance and cached.
 * Matches compares a local list with a token's list and needs at least two shared hashes.
 */
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using System.Security.Cryptography;
using System.Text;

namespace dalnebex.Connect.Licensing;

public sealed record HardwareFingerprintResult(bool IsValid,
    IReadOnlyList<string> Components,
    HardwareFingerprintError? Error,
    IReadOnlyList<string> UnavailableComponents)
{
  public static HardwareFingerprintResult Valid(IReadOnlyList<string> components,
      IReadOnlyList<string> unavailableComponents) =>
      new(true, components, null, unavailableComponents);

  public static HardwareFingerprintResult Invalid(HardwareFingerprintError error,
      IReadOnlyList<string> unavailableComponents) =>
      new(false, Array.Empty<string>(), error, unavailableComponents);
}

public sealed partial class HardwareFingerprint
{
  /// <summary>
  /// Entries are compared after Normalize, which uppercases and strips trailing dots, so "To be
  /// filled by O.E.M." matches the third entry.
  /// </summary>
  private static readonly HashSet<string> PlaceholderValues = new(StringComparer.Ordinal)
  {
    "DEFAULT STRING",
    "NONE",
    "TO BE FILLED BY O.E.M",
    "UNKNOWN"
  };

  /// <summary>
  /// Serves both as the minimum number of distinct components and as the minimum overlap that
  /// Matches needs.
  /// </summary>
  public const int RequiredMatches = 2;
  private readonly IHardwareInfoProvider provider;
  private readonly Lazy<HardwareFingerprintResult> cachedFingerprint;

  public HardwareFingerprint(IHardwareInfoProvider provider)
  {
    this.provider = provider;
    // ExecutionAndPublication makes CreateFingerprint run once even with concurrent callers, and
    // every caller then sees the same result.
    cachedFingerprint = new Lazy<HardwareFingerprintResult>(
        CreateFingerprint,
        LazyThreadSafetyMode.ExecutionAndPublication);
  }

  public HardwareFingerprintResult GetFingerprint() => cachedFingerprint.Value;

  public static bool Matches(IReadOnlyList<string> localComponents,
      IReadOnlyList<string> tokenComponents)
  {
    // If either list has fewer than two entries, the result is false before any comparison.
    if (localComponents.Count < RequiredMatches || tokenComponents.Count < RequiredMatches)
      return false;

    // Case is ignored, and local duplicates are removed so they count once. For example, local [a,
    // A, b] against token [a, b] gives two distinct hits, so the result is true.
    var tokenComparisonSet = new HashSet<string>(tokenComponents, StringComparer.OrdinalIgnoreCase);
    return localComponents
        .Distinct(StringComparer.OrdinalIgnoreCase)
        .Count(tokenComparisonSet.Contains) >= RequiredMatches;
  }

  public static string Normalize(string value)
  {
    // For example, "  ab\t  c. " trims to "ab\t  c.", uppercases to "AB\t  C.", collapses its
    // whitespace to "AB C.", and ends as "AB C".
    var normalized = value.Trim().ToUpperInvariant();
    if (normalized.Length == 0)
    {
      return string.Empty;
    }

    var builder = new StringBuilder(normalized.Length);
    var previousWasWhitespace = false;

    foreach (var character in normalized)
    {
      if (char.IsWhiteSpace(character))
      {
        if (!previousWasWhitespace)
          builder.Append(' ');
        previousWasWhitespace = true;
      }
      else
      {
        builder.Append(character);
        previousWasWhitespace = false;
      }
    }

    // Whitespace is already collapsed by this point, so TrimEnd only strips trailing dots and a
    // single space.
    return builder.ToString().TrimEnd('.', ' ');
  }

  private HardwareFingerprintResult CreateFingerprint()
  {
    (string Name,string? Value)[] raw=
    [("CPU",SafeRead(provider.GetCpuId)),
     ("Motherboard Serial",SafeRead(provider.GetMotherboardSerial)),
     ("SSD Serial",SafeRead(provider.GetSystemDiskSignature))];

    var digestValues=new List<string>(raw.Length);
    var unavailable=new List<string>(raw.Length);
    foreach(var item in raw)
    {
      // A null value means the source was unreadable, blank or a placeholder, and its display name
      // goes into the unavailable list.
      var normalized=NormalizeUsableValue(item.Value);
      if(normalized==null)
        unavailable.Add(item.Name);
      else
      {
        var digest=SHA256.HashData(Encoding.UTF8.GetBytes(normalized));
        digestValues.Add(Convert.ToHexString(digest).ToLowerInvariant());
      }
    }

    // Two sources with an identical value give the same hash and count only once toward the
    // minimum.
    var components=digestValues
        .Distinct(StringComparer.OrdinalIgnoreCase)
        .ToArray();

    // An invalid result carries empty components but still reports which sources were unavailable.
    if(components.Length<RequiredMatches)
      return HardwareFingerprintResult.Invalid(HardwareFingerprintError.InsufficientComponents,unavailable);

    return HardwareFingerprintResult.Valid(components,unavailable);
  }

  private static string? SafeRead(Func<string?> read)
  {
    try
    {
      return read();
    }
    catch
    {
      return null;
    }
  }

  internal static string? NormalizeUsableValue(string? value)
  {
    if(string.IsNullOrWhiteSpace(value))
      return null;

    var normalized=Normalize(value);
    // A value that normalizes to empty or to a placeholder is treated as unusable.
    return normalized.Length!=0 && !PlaceholderValues.Contains(normalized)
        ? normalized
        : null;
  }
}

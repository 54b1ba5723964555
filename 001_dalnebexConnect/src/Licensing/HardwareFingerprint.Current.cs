namespace dalnebex.Connect.Licensing;

public sealed partial class HardwareFingerprint
{
  /// <summary>The hashed components the portal binds to (the <c>hardware_bundle</c>); null when too few are available.</summary>
  public IReadOnlyList<string>? Current()
  {
    // Uses the cached result and yields null, not an empty list, when too few components exist.
    var fingerprint = GetFingerprint();
    return fingerprint.IsValid ? fingerprint.Components : null;
  }
}

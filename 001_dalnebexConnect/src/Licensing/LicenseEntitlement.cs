/*
 * Immutable record of a license's state, type and id, optional expiry, signal and CAD/JT size
 * limits, and product.
 */
namespace dalnebex.Connect.Licensing;

public sealed record LicenseEntitlement(
  LicenseState State,
  string LicenseType,
  string LicenseId,
  DateTimeOffset? ExpiresAt,
  int MaxSignals,
  long CadMaxBytes,
  long JtMaxBytes,
  ConnectLicenseProduct Product,
  string ProductRaw);

/*
 * A single-use consent nonce and its expiry, issued for one snapshot.
 */
namespace dalnebex.Connect.Core;

public sealed record DiagnosticsConsent(
    string Nonce,
    DateTimeOffset ExpiresAt);

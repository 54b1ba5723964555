/*
 * Outcome of a backend verification with optional timestamps and error, plus rate-limited and busy
 * flags.
 */
namespace dalnebex.Connect.Agents;

public sealed record AgentBackendVerificationStatus(
    string Status,
    DateTimeOffset? VerifiedAt = null,
    DateTimeOffset? ExpiresAt = null,
    string? Error = null);

public sealed record AgentBackendVerifyResult(
    AgentBackendVerificationStatus Verification,
    bool RateLimited = false,
    bool Busy = false);

/*
 * Holds a single flag telling whether news egress is allowed.
 */
namespace dalnebex.Connect.Api;

public sealed record NewsEgressOptions(bool NewsEgressAllowed);

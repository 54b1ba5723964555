/*
 * Types for checking bridge origins: verdicts and reasons, pairing decisions, and a prompter that
 * answers through a callback. It also holds persistence whose UpdateAsync passes two string lists
 * to a mutate action and returns the resulting lists.
 */
using System.Collections.Concurrent;
using System.Text.Json;

namespace dalnebex.Connect.Security;

public enum BridgeOriginVerdict
{
    Allowed,
    Pending,
    Denied,
    Cooldown,
    Unavailable,
    NotPairable,
    Busy,
}

public enum BridgePairingDecision
{
    Allow,
    Deny,
    Timeout,
}

public interface IBridgePairingPersistence
{
    BridgeOriginLists Read();
    Task<BridgeOriginLists> UpdateAsync(Action<List<string>, List<string>> mutate, CancellationToken ct);
}

public interface IBridgePairingPrompter
{
    void Prompt(string origin, Action<BridgePairingDecision> onDecision);
}

public enum OriginReason
{
    Rejected,
    NoOrigin,
    Loopback,
    SameOrigin,
    Configured,
    Paired,
    Dalnebex,
}

using System.Collections.Concurrent;
using System.Text.Json;

namespace dalnebex.Connect.Api.Mcp;

/// <summary>Everything a call policy needs to decide on one tool invocation.</summary>
/// <param name="SessionId">MCP session id, or <c>null</c> for stateless transports (HTTP).</param>
/// <param name="Tool">Tool name, e.g. <c>sim.reset</c>.</param>
/// <param name="ToolClass">Raw <c>[McpMeta("connect/toolClass")]</c> value.</param>
/// <param name="Arguments">Raw JSON arguments the model supplied (empty when none).</param>
public sealed record McpCallContext(
    string? SessionId,
    string Tool,
    string ToolClass,
    IDictionary<string, JsonElement> Arguments);

/// <summary>Verdict of a call policy.</summary>
/// <param name="Kind">Allow / Deny / Ask.</param>
/// <param name="Text">Deny reason, or the question for <see cref="McpCallDecisionKind.Ask"/>.</param>
public readonly record struct McpCallDecision(McpCallDecisionKind Kind, string? Text = null)
{
    public static McpCallDecision Allow() => new(McpCallDecisionKind.Allow);
    public static McpCallDecision Deny(string text) => new(McpCallDecisionKind.Deny, text);
    public static McpCallDecision Ask(string question) => new(McpCallDecisionKind.Ask, question);
}

/// <summary>The policy to ship with the Connect API: every tool call is allowed.</summary>
public sealed class DefaultMcpCallPolicy : IMcpCallPolicy
{
    /// <summary>The shared instance.</summary>
    public static readonly DefaultMcpCallPolicy Instance = new();

    public McpCallDecision Decide(McpCallContext call) => McpCallDecision.Allow();
}

/// <summary>
/// The composite <see cref="IMcpCallPolicy"/> the MCP dispatch pipeline always calls:
/// a per-session policy on top of a process-wide fallback.
/// </summary>
public sealed class McpCallPolicies
{
    private sealed record Registration(IMcpCallPolicy Policy, IMcpAskResponder? Responder);

    /// <summary>
    /// Ordinal comparison keeps session ids that differ only in case apart.
    /// </summary>
    private readonly ConcurrentDictionary<string, Registration> _bySession =
        new(StringComparer.Ordinal);

    /// <summary>Applies when no per-session policy is registered. Defaults to allow-all.</summary>
    public IMcpCallPolicy Fallback { get; set; } = DefaultMcpCallPolicy.Instance;

    /// <summary>The host's ask-builtin, used when no per-session policy is registered.</summary>
    public IMcpAskResponder? FallbackResponder { get; set; }

    /// <summary>Registers a session's policy; dispose the return to unregister it.</summary>
    public IDisposable Register(string sessionId, IMcpCallPolicy policy, IMcpAskResponder? responder = null)
    {
        var registration = new Registration(policy, responder);
        // Overwrites any earlier registration for the same session id; that earlier handle's
        // Dispose then no longer matches the stored value.
        _bySession[sessionId] = registration;
        return new Unregister(this, sessionId, registration);
    }

    /// <summary>Removes a session's policy.</summary>
    public void Remove(string sessionId) => _bySession.TryRemove(sessionId, out _);

    /// <summary>
    /// Resolves the session policy (falling back to <see cref="Fallback"/>) and applies
    /// it. Returns <c>null</c> when the call may proceed, or the reason to abort the
    /// invocation with — a <see cref="McpCallDecisionKind.Deny"/> reason, a denied ask,
    /// or an ask with nobody to answer it.
    /// </summary>
    public async ValueTask<string?> EvaluateAsync(McpCallContext call, CancellationToken cancellationToken)
    {
        // A null session id, as on stateless HTTP, or an unregistered one always resolves to the
        // fallback pair read at this moment.
        var registration = call.SessionId is not null && _bySession.TryGetValue(call.SessionId, out var found)
            ? found
            : new Registration(Fallback, FallbackResponder);

        var decision = registration.Policy.Decide(call);
        switch (decision.Kind)
        {
            case McpCallDecisionKind.Allow:
                return null;
            case McpCallDecisionKind.Deny:
                return decision.Text ?? $"Tool '{call.Tool}' ({call.ToolClass}) was denied by the connect policy.";
            // Ask, and any kind value outside Allow and Deny, lands here and needs a responder.
            default:
                // With no responder the call is aborted rather than allowed, so an Ask never
                // proceeds silently.
                if (registration.Responder is null)
                {
                    return $"Tool '{call.Tool}' ({call.ToolClass}) requires user approval, " +
                           "but no registered call policy carries an ask responder. The JavaScript policy can " +
                           "declare 'hasAsk: true' in its MCP handshake block and return 'mcp.ask(prompt)' " +
                           "to route this decision through the host's browser IDE.";
                }
                // Only this branch awaits; the cancellation token reaches nothing but the
                // responder.
                var approved = await registration.Responder
                    .AskAsync(call, decision.Text ?? $"Connect wants to run '{call.Tool}'.", cancellationToken)
                    .ConfigureAwait(false);
                // Null tells the caller to proceed; any string is the text to abort the invocation
                // with.
                return approved ? null
                    : $"The user declined running tool '{call.Tool}' ({call.ToolClass}).";
        }
    }

    private sealed class Unregister(McpCallPolicies owner, string sessionId, Registration registration) : IDisposable
    {
        /// <summary>
        /// Removes the entry only while it still equals the registration this handle created, so
        /// disposing an old handle after the session re-registered leaves the newer entry in place.
        /// </summary>
        public void Dispose() =>
            owner._bySession.TryRemove(
                new KeyValuePair<string, Registration>(sessionId, registration));
    }
}

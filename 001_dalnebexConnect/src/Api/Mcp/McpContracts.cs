/*
 * Declares MCP call contracts: a policy returns allow, deny or ask for each call, a responder
 * answers asks, and pending calls track their state.
 */
namespace dalnebex.Connect.Api.Mcp;

public interface IMcpAskResponder
{
    ValueTask<bool> AskAsync(McpCallContext call, string question, CancellationToken cancellationToken);
}

public interface IMcpCallPolicy
{
    McpCallDecision Decide(McpCallContext call);
}

public enum McpCallDecisionKind { Allow, Deny, Ask }

public enum McpPendingState { Running, Done, DoneError, Expired, Cancelled, Blocked }

namespace dalnebex.Connect.Api.Mcp;

/// <summary>
/// Outcome of a notification broadcast to the active MCP sessions.
/// </summary>
internal readonly record struct BroadcastResult(
    int ActiveSessions,
    int NotificationsSent);

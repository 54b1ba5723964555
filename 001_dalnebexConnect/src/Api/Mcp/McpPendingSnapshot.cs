namespace dalnebex.Connect.Api.Mcp;

// Where the wasm call a pending tracks was started: the viewer connection, its
// incarnation, the tab id and whether the target is fixed.
public sealed record McpPendingTarget(long ConnectionId, long Incarnation, string TabId, bool Fixed);

// State of a pending call as reported to a "web_call_pending" query.
public sealed record McpPendingSnapshot(
    long CallId,
    string? Tool,
    McpPendingState State,
    string? Text = null,
    McpPendingTarget? Target = null);

namespace dalnebex.Connect.Api.Mcp;

/// <summary>
/// Snapshot of the MCP session state, compared by value.
/// </summary>
public readonly record struct McpTrayState(
    int Sessions,
    string? ClientName,
    int ToolCount, bool WritesAllowed);

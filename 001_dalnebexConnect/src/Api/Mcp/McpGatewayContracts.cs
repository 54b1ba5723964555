namespace dalnebex.Connect.Api.Mcp;

/// <summary>Gateway state that the Connect-own tools attach to browser answers.</summary>
public sealed record McpGatewayState(bool BrowserConnected, bool WritesAllowed, int PendingCalls)
{
    /// <summary>
    /// This is the key WithGateway overwrites, so a browser property of this name is always
    /// replaced.
    /// </summary>
    public const string PropertyName = "gateway";
}

/// <summary>Names of the tools Connect answers itself (see <see cref="McpConnectOwnTools"/>).</summary>
public static class ToolClassification
{
    /// <summary>
    /// These must stay equal to StatusToolName, TabListToolName and CallPendingToolName in
    /// McpConnectOwnTools. Nothing ties them together at compile time.
    /// </summary>
    public const string Status = "web_status";
    public const string TabList = "web_tab_list";
    public const string CallPending = "web_call_pending";
}

public static class ToolMessages
{
    public const string NoBrowserOffline = "No viewer tab is connected to the gateway. Open the web viewer and switch AI control on.";
    /// <summary>
    /// Starts with "AI_DISABLED:", the marker style that ExpiredPrefix in the REST facade follows.
    /// </summary>
    public const string AiDisabled = "AI_DISABLED: AI control is switched off in the connected viewer tab (Settings > AI).";
    public const string PendingCallIdRequired = "callId is required (the callId of a running:true answer).";
    public const string WasmCallStillRunning = "The call is still running in the viewer; poll web_call_pending again.";
    public const string CallWasCancelled = "The call was cancelled; the viewer may still finish it.";
    public const string NoRunningCallFound = "No running call with this callId was found; it finished, expired or belongs to another session.";
}

public static class McpToolPrefix
{
    /// <summary>
    /// Shared by WebToolRegistry.ToolPrefix and the REST job tool names, so changing it renames all
    /// of them together.
    /// </summary>
    public const string Prefix = "web_";
}

public static class McpRoutingConfiguration
{
    /// <summary>The argument that names the viewer tab a browser tool runs in.</summary>
    public const string TargetArgument = "tab";
    /// <summary>The tab value that binds the call to the tab of this session.</summary>
    public const string BindTool = "bind";
}

public static class McpTargetMetadata
{
    public const string Description = "Public id of the viewer tab to call (see web_tab_list). Default: the tab of this session, else the default tab.";
    public const string InvalidTargetErrorMessage = "Unknown viewer tab. Call web_tab_list for the public ids of the connected tabs.";
}

public static class PropSchemaKeys
{
    public const string Properties = "properties";
}

public static class WebToolHostState
{
    public const string NotReadOnlyMessage = "This viewer tool changes the project and is not allowed here; only read-only tools may run.";
}

public static class McpProtocolContract
{
    /// <summary>The MCP server name; the AI prompt CLIs register the server under the same name.</summary>
    public const string ServerName = "dalnebex-connect";
    public const string FallbackServerVersion = "0.0.0";
}

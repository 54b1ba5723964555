namespace dalnebex.Connect.Api.Mcp;

// Names and answers of the gateway tools that the REST facade (/command) maps to HTTP
// status codes.
internal static partial class McpConnectOwnTools
{
    // Job tools the REST facade calls; without a connected viewer the gateway answers them
    // with OfflineMessage(tool, port).
    // Viewer catalog tools, so they carry the web tool prefix the proxy dispatches to the viewer.
    internal const string StartJob = McpToolPrefix.Prefix + "start_job";
    /// <summary>
    /// With McpToolPrefix.Prefix as "web_", these resolve to "web_start_job", "web_job_status",
    /// "web_cancel_job" and "web_client_activity". That is the same form WebToolRegistry uses for
    /// the viewer catalog names.
    /// </summary>
    internal const string Status = McpToolPrefix.Prefix + "job_status";
    internal const string Cancel = McpToolPrefix.Prefix + "cancel_job";
    internal const string Activity = McpToolPrefix.Prefix + "client_activity";

    // REST error code when no Web-Viewer browser is connected (503).
    internal const string Offline = "viewer_offline";

    // Leading marker of a viewer answer refused because the session has expired and the
    // viewer fell back to read-only, in the style of AI_DISABLED: (403).
    internal const string ExpiredPrefix = "EXPIRED:";

    // The gateway's answer to a project-changing tool while only read-only tools may run (403).
    internal const string Quickstart = WebToolHostState.NotReadOnlyMessage;

    // REST error code of that refusal.
    internal const string ReadOnlyError = "read_only";
}

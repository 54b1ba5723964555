namespace dalnebex.Connect.Api.Mcp
{
    public sealed partial class WebToolRegistry
    {
        /// <summary>Prefix of the browser catalog tools the viewer publishes.</summary>
        public const string ToolPrefix = McpToolPrefix.Prefix;

        /// <summary>
        /// Each name resolves to "web_" plus the suffix, e.g. "web_logs_recent".
        /// </summary>
        public const string LogsRecentTool = ToolPrefix + "logs_recent";
        public const string LogsClearTool = ToolPrefix + "logs_clear";
        public const string ClickElementTool = ToolPrefix + "click_element";
        public const string ListComponentsTool = ToolPrefix + "list_components";
        public const string FindComponentTool = ToolPrefix + "find_component";
        public const string GetSelectedTool = ToolPrefix + "get_selected";
        public const string ViewPlantTool = ToolPrefix + "view_plant";

        /// <summary>The signal-documentation search tool that diagnosis and agents add beside the gateway tools.</summary>
        public const string SignalDocsTool = "signal_docs_search";
    }
}

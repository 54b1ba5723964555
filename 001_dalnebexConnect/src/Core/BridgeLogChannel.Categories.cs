namespace dalnebex.Connect.Core;

// Logger categories the bridge log channel routes, and the Streaming clients that own them.
public sealed partial class BridgeLogChannel
{
    /// <summary>The level floor and the named categories of the log file.</summary>
    internal static class LogFile
    {
        /// <summary>
        /// This is also the Streaming floor: MinimumLevel returns this value, and ShouldMirror
        /// drops any line ranked below it.
        /// </summary>
        public const string MinLevel = "info";
        public const string LicenseCategory = "dalnebex.Connect.Licensing.LicenseService";
        public const string CadCacheCategory = "dalnebex.Connect.Cad.Cache";
        public const string StepCategory = "dalnebex.Connect.Import.Step";
        /// <summary>
        /// Listed in both OwnerScopedCategories and ExcludedCategories, so the MCP client owns it,
        /// yet Publish never mirrors it.
        /// </summary>
        public const string LlmCategory = "dalnebex.Connect.Llm";
        public const string ImportCategory = "dalnebex.Connect.Import";
        public const string TessellationCategory = "dalnebex.Connect.Cad.Tessellation";
    }

    /// <summary>The MCP category tree; its CAD sub-tree belongs to the CAD viewer.</summary>
    internal static class McpCategory
    {
        public const string Prefix = "dalnebex.Connect.Mcp";
        /// <summary>
        /// Every name in this sub-tree also starts with Prefix, so the two prefixes overlap.
        /// </summary>
        public const string Cad = Prefix + ".Cad";
    }

    /// <summary>The Streaming clients that can own a category.</summary>
    internal static class ClientScope
    {
        public const string CadViewer = "cad-viewer";
        public const string McpClient = "mcp-client";
    }

    internal static class SessionTranscript
    {
        public const string Category = "dalnebex.Connect.SessionTranscript";
    }

    internal static class CadRefiner
    {
        public const string Category = "dalnebex.Connect.Cad.Refiner";
    }

    internal static class CadScriptEngine
    {
        public const string CategoryScript = "dalnebex.Connect.Cad.Script";
        public const string CategoryCache = "dalnebex.Connect.Cad.Script.Cache";
        public const string CategoryTransaction = "dalnebex.Connect.Cad.Script.Transaction";
        public const string CategoryChaos = "dalnebex.Connect.Cad.Script.Chaos";
    }

    /// <summary>Raw wire transcripts: never mirrored to a client.</summary>
    internal static class ProtocolTranscript
    {
        public const string OutboundCategory = "dalnebex.Connect.ProtocolTranscript.Outbound";
        public const string InboundCategory = "dalnebex.Connect.ProtocolTranscript.Inbound";
    }
}

namespace dalnebex.Connect.Diagnosis;

public sealed partial class DiagnosisToolProvider
{
    /// <summary>Tool results that report why a tool call was not run.</summary>
    internal static class ToolError
    {
        /// <summary>
        /// These JSON bodies are returned to the model as the tool result instead of being thrown.
        /// </summary>
        public const string UnknownTool = "{\"error\":\"unknown_tool\"}";
        public const string InvalidArguments = "{\"error\":\"invalid_arguments\"}";
        public const string HistorianUnavailable = "{\"error\":\"historian_unavailable\"}";
    }
}

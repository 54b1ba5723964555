using dalnebex.Connect.Api.Mcp;

namespace dalnebex.Connect.Diagnosis;

public sealed partial class DiagnosisToolProvider
{
    /// <summary>
    /// The tools a diagnosis turn may call: the read-only gateway tools, the signal
    /// documentation search and the diagnosis-safe browser tools of the connected tab.
    /// Empty while tools are switched off or the licence does not admit them.
    /// </summary>
    public ToolSpec[] ListReadOnlyTools()
    {
        // All four gates must pass, the same ones InvokeAsync checks. If any fails, no tool is
        // offered at all.
        if (!_options.Tools || !_license.Features.AiAssistant || !_license.Features.Mcp || !_license.GatewayAllowed)
        {
            return Array.Empty<ToolSpec>();
        }

        var tools = GatewayTools.ReadOnlySnapshot()
            .Select(static tool => new ToolSpec(tool.Name, tool.Description ?? string.Empty, tool.InputSchema.Clone()))
            .ToList();
        tools.Add(new ToolSpec(
            WebToolRegistry.SignalDocsTool,
            "Searches the signal configuration and the indexed documentation for a signal, PLC address or alarm text.",
            SignalDocsSchema.Clone()));

        var tab = _webViewerBridge.ResolveTarget().Tab;
        // A connected tab whose Ai is true or null supplies its own catalog. Otherwise the
        // registry snapshot is used.
        var catalog = tab is { Ai: not false } ? tab.Catalog : _webTools.DefinitionSnapshot();
        tools.AddRange(FilterWebTools(catalog));
        // Duplicates are matched by exact name and the first one is kept, so gateway tools and the
        // signal-docs tool shadow same-named web tools.
        return tools
            .GroupBy(static tool => tool.Name, StringComparer.Ordinal)
            .Select(static group => group.First())
            .ToArray();
    }
}

using System.Collections.Generic;

namespace dalnebex.Connect.Agents;

/// <summary>
/// Versioned, portable agent-as-data record.
/// </summary>
/// <param name="AgentClass">
/// Runtime capability of the agent; defaults to <c>report</c>.
/// </param>
public sealed record AgentDefinition(
    string Schema,
    string Name,
    string DisplayName,
    string Description,
    string Instructions,
    IReadOnlyList<string> Tools,
    string PermissionTier,
    AgentTrigger Trigger,
    string OutputFormat,
    int MaxTurns,
    AgentBudget MaxBudget,
    bool Enabled,
    string AgentClass = "report");

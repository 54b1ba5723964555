/*
 * Checks a portable agent definition against the v1 rules and collects every failure as a readable
 * message instead of stopping at the first. Validate runs independent checks on the schema tag,
 * agent class, name, text lengths, permission tier, tools, trigger, output format, turns and token
 * budget. EnsureValid calls Validate and throws once if anything failed. A tool passes if it is in
 * the fixed read-only set or GatewayTools.IsWrite reports it as a write tool, but write tools are
 * rejected under the ReadOnly tier.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using dalnebex.Connect.Api.Mcp;

namespace dalnebex.Connect.Agents;

/// <summary>
/// Schema validation for portable agent definitions. Enforces human-triggered
/// agents, bounded budget/turns and a tool allow-list.
/// </summary>
public static partial class AgentDefinitionValidator
{
    public const string SchemaV1 = "rv-agent/v1";

    /// <summary>
    /// Ordinal comparison makes tool names case-sensitive, so "Inspect" is not accepted.
    /// </summary>
    private static readonly HashSet<string> ReadOnlyTools = new(System.StringComparer.Ordinal)
    {
        "inspect", "watch", "trace", "sync", "config", "plugins", "chain_create"
    };

    private static readonly HashSet<string> ReservedNames = new(System.StringComparer.OrdinalIgnoreCase)
    {
        "incident", "help", "status", "config", "subscribe", "unsubscribe", "agent", "alert",
        "pvis", "enable", "version"
    };

    /// <summary>
    /// The first character must be a lowercase letter or digit, followed by 1 to 62 letters, digits
    /// or hyphens, for 2 to 63 characters in total; "a" and "-ab" fail, while "ab-1" passes.
    /// </summary>
    [GeneratedRegex("^[a-z0-9][a-z0-9-]{1,62}$", RegexOptions.CultureInvariant)]
    private static partial Regex SlugRegex();

    /// <summary>Returns validation errors; empty list means valid.</summary>
    public static IReadOnlyList<string> Validate(AgentDefinition definition)
    {
        var errors = new List<string>();
        if (definition.Schema != SchemaV1)
            errors.Add($"schema must be {SchemaV1}");
        if (!AgentClasses.All.Contains(definition.AgentClass))
            errors.Add("agentClass is not supported");
        if (!SlugRegex().IsMatch(definition.Name) || ReservedNames.Contains(definition.Name))
            errors.Add("name must be a lowercase slug (2-63 chars) and not a reserved alert-bot command");
        if (string.IsNullOrWhiteSpace(definition.DisplayName) || definition.DisplayName.Length > 120)
            errors.Add("displayName required (max 120 chars)");
        if (string.IsNullOrWhiteSpace(definition.Instructions) || definition.Instructions.Length > 16000)
            errors.Add("instructions required (max 16000 chars)");
        if (definition.PermissionTier is not (AgentPermissionTiers.ReadOnly or AgentPermissionTiers.ReadOnlyWrite))
            errors.Add($"permissionTier is not supported (supported: {AgentPermissionTiers.ReadOnly}, {AgentPermissionTiers.ReadOnlyWrite})");
        // Count and uniqueness are checked once for the whole list, but the loop below still
        // reports each bad tool separately, so a repeated unknown tool produces one message per
        // occurrence.
        if (definition.Tools.Count == 0 || definition.Tools.Count > 16 || definition.Tools.Distinct(System.StringComparer.Ordinal).Count() != definition.Tools.Count)
            errors.Add("tools must be non-empty, unique and at most 16");
        foreach (string tool in definition.Tools)
        {
            // The prefix test runs first, so any tool starting with "pvis" gets this message even
            // if it would otherwise count as a write tool.
            if (tool.StartsWith("pvis", System.StringComparison.Ordinal))
                errors.Add("tool is a raw PVI command surface; only curated read tools are allowed: " + tool);
            else if (!ReadOnlyTools.Contains(tool) && !GatewayTools.IsWrite(tool))
                errors.Add("tool is not in the read-only allow-list: " + tool);
            else if (definition.PermissionTier == AgentPermissionTiers.ReadOnly && GatewayTools.IsWrite(tool))
                errors.Add($"write tool requires permissionTier '{AgentPermissionTiers.ReadOnlyWrite}': " + tool);
        }
        if (definition.Trigger.Type != AgentTriggerTypes.Manual)
            errors.Add("trigger is not supported; plugin v1 agents are human-triggered only");
        if (definition.OutputFormat != AgentOutputFormats.Markdown
            && definition.OutputFormat != AgentOutputFormats.Json
            && definition.OutputFormat != AgentOutputFormats.DecisionEnvelopeV1)
            errors.Add($"output is not supported (supported: {AgentOutputFormats.Markdown}, {AgentOutputFormats.Json}, {AgentOutputFormats.DecisionEnvelopeV1})");
        // Both bounds are inclusive: 1 and 16 turns pass, while 0 and 17 fail.
        if (definition.MaxTurns is < 1 or > 16)
            errors.Add("maxTurns must be 1-16");
        if (definition.MaxBudget.Tokens is < 1024 or > 2_000_000)
            errors.Add("maxBudget.tokens must be 1024-2000000");
        return errors;
    }

    public static void EnsureValid(AgentDefinition definition)
    {
        // All messages are joined into one exception, for example "schema must be rv-agent/v1;
        // maxTurns must be 1-16".
        IReadOnlyList<string> errors = Validate(definition);
        if (errors.Count > 0)
            throw new System.ArgumentException(string.Join("; ", errors), nameof(definition));
    }
}

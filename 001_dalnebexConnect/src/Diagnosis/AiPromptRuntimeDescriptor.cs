namespace dalnebex.Connect.Diagnosis;

/// <summary>
/// The Claude Code CLI flags the AI prompt relay needs (the CLI's --help must list all of them) and the
/// read-only permission mode it runs in.
/// </summary>
internal static class AiPromptRuntimeDescriptor
{
    /// <summary>
    /// Also the initial AI prompt reason and the reason used when no executable is found.
    /// </summary>
    public const string UnavailableReason = "The Claude CLI has not been probed for the AI prompt yet.";
    public const string PermissionModeFlag = "--permission-mode";
    public const string ToolsFlag = "--tools";
    public const string JsonSchemaFlag = "--json-schema";
    public const string ExcludeDynamicSystemPromptSectionsFlag = "--exclude-dynamic-system-prompt-sections";
    public const string MaxTurnsFlag = "--max-turns";
    public const string MaxBudgetFlag = "--max-budget-usd";
    public const string NoToolsFlag = "--disallowedTools";
    public const string OutputFormatFlag = "--output-format";
    /// <summary>
    /// ProbeTransportAsync passes "dontAsk" as a literal, so changing this value does not change
    /// that probe.
    /// </summary>
    public const string DefaultReadOnlyPermissionMode = "dontAsk";
    /// <summary>The model value meaning "use the CLI's own model": no --model is passed.</summary>
    public const string ProvidedAndConstrainedModel = "default";
}

/*
 * Immutable records holding the settings, per-turn entries and final outcome of a tool loop; they
 * contain no logic, so all limits and defaults are interpreted by their consumers.
 */
using dalnebex.Connect.Diagnosis;
using System.Collections.Generic;
using System.Text.Json;

namespace dalnebex.Connect.Agents
{
    /// <summary>
    /// The first eight parameters are required; the last five default, with MaxBudgetTokens and
    /// ExtraParams left null.
    /// </summary>
    public sealed record AgentToolLoopRequest(
        string Model,
        string SystemPrompt,
        string UserPrompt,
        IReadOnlyList<ToolSpec> Tools,
        int MaxTurns,
        int ToolResultMaxChars,
        string FirstToolChoice,
        string FinalizePrompt,
        bool JsonResponse = false,
        int? MaxBudgetTokens = null,
        int FinalizationReserveTokens = 0,
        int MaxTokensPerCall = 4096,
        IReadOnlyDictionary<string, JsonElement>? ExtraParams = null);

    /// <summary>
    /// Keeps only a character count and hash of each result.
    /// </summary>
    public sealed record AgentToolTurn(
        int Turn,
        string Tool,
        JsonElement Arguments,
        int ResultChars,
        string ResultHash);

    /// <summary>
    /// Record equality compares these lists by reference for List&lt;T&gt;, not by contents.
    /// </summary>
    public sealed record AgentToolLoopResult(
        string Content,
        string Model,
        IReadOnlyList<string> ToolTrace,
        IReadOnlyList<AgentToolTurn> Turns,
        int TotalTokens,
        bool UsageEstimated,
        bool LimitReached);
}

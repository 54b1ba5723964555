/*
 * Immutable records describing agent triggers and token budgets.
 */
namespace dalnebex.Connect.Agents;

/// <summary>
/// Cron and Tz are optional and default to null.
/// </summary>
public sealed record AgentTrigger(string Type, string? Cron = null, string? Tz = null);

public sealed record AgentBudget(int Tokens);

using System.Text.Json.Serialization;

namespace dalnebex.Connect.Workers;

/// <summary>One connected viewer tab as listed by <c>web_tab_list</c>.</summary>
public sealed record TabListEntry(
    string TabId,
    string Kind,
    bool Visible,
    bool? Ai,
    bool IsDefault,
    bool MultiTab,
    bool Callable,
    bool Paused,
    DateTimeOffset ConnectedAt,
    string? State = null,
    TabReportView? Report = null);

/// <summary>The grant a live tab key carries: its tab, incarnation and whether SolidCraft tools may be exposed.</summary>
public sealed record TabGrant(string TabId, long Incarnation, bool SolidCraftAllowed);

/// <summary>Outcome of presenting a tab key: whether one was presented, and the grant of the live tab it names.</summary>
public sealed record TabAuthentication(bool Presented, TabGrant? Grant);

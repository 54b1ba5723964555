using System.Text.Json;
using System.Text.Json.Serialization;

namespace dalnebex.Connect.Workers;

/// <summary>
/// Strict constructor for the optional web-UI-local <c>tab_view</c> of a reported tab.
/// Labels are stripped of control characters, trimmed and width-capped; <c>Follower</c> is a
/// tri-state (null when the field is absent or not a boolean). A <c>seat</c> outside the
/// known values is ignored, not rejected. When no field is present, no view is produced.
/// </summary>
public sealed record TabReportView(string? Project, string? Document, string? Mode, bool? Follower, string? Seat)
{
    private static readonly string[] Seats = [IStationContext.Main, "west", "east", "operator"];
    internal const int MaxLength = 120;

    internal static TabReportView? From(JsonElement root)
    {
        string? project = Text(root, "project");
        string? document = Text(root, "document");
        string? mode = Text(root, "mode");
        // Only JSON true or false set the flag. A string "true", a number or null leaves it null.
        bool? follower = root.TryGetProperty("follower", out var value) &&
                         value.ValueKind is JsonValueKind.True or JsonValueKind.False
            ? value.ValueKind == JsonValueKind.True : (bool?)null;
        string? seat = Text(root, "seat");
        // Matching is ordinal and case-sensitive, so "West" drops the seat without rejecting the
        // other fields.
        if (seat is not null && !Seats.Contains(seat, StringComparer.Ordinal)) seat = null;
        // With every field absent, the caller gets no view.
        return project is null && document is null && mode is null && follower is null && seat is null
            ? null : new TabReportView(project, document, mode, follower, seat);
    }

    private static string? Text(JsonElement root, string name)
    {
        if (!root.TryGetProperty(name, out var value) || value.ValueKind != JsonValueKind.String) return null;
        // Control characters are removed before trimming, so a label that is only controls and
        // spaces ends up empty. A null string counts as empty.
        var text = new string((value.GetString() ?? string.Empty).Where(static c => !char.IsControl(c)).ToArray()).Trim();
        // The cap applies after trimming and counts UTF-16 code units, so a 130-character label
        // keeps its first 120 and may end in a space.
        if (text.Length > MaxLength) text = text[..MaxLength];
        // An empty label counts as absent, which matters for the all-null check below.
        return text.Length == 0 ? null : text;
    }
}

/// <summary>A tab holding a seat, with the document it shows.</summary>
public sealed record SeatHolderTab(
    [property: JsonPropertyName("tab")] string? Tab,
    [property: JsonPropertyName("document")] string? Document);

/// <summary>
/// The target of a resolved tab: the connection identity, its incarnation and the
/// catalog revision.
/// </summary>
internal readonly record struct BridgeTarget(long ConnectionId, long Incarnation, long CatalogRev);

/// <summary>
/// One resolved tab of a multi-tab connection: its id, target, default/ai/multi-tab flags
/// (Ai null when <c>ai</c> is absent), its tool catalog and its owner generation.
/// </summary>
internal sealed record ResolvedTab(
    string TabId,
    BridgeTarget Target,
    bool IsDefault,
    bool? Ai,
    bool MultiTab,
    IReadOnlyList<WebToolDefinition> Catalog,
    long OwnerGeneration);

/// <summary>
/// Outcome of resolving a source tab: the resolved tab, or an error code and message.
/// </summary>
internal sealed record TabResolution(ResolvedTab? Tab, string? ErrorCode, string? ErrorMessage);

/// <summary>Bridge-internal carrier for a <see cref="TabResolution"/> failure.</summary>
internal sealed class TabTargetException : InvalidOperationException
{
    public string Code { get; }
}

/// <summary>
/// A service's immutable publication of its advertised web-tool registry, with its
/// generation and sequence.
/// </summary>
public sealed record CatalogPublication(
    long Generation,
    long Sequence,
    IReadOnlyList<WebToolDefinition> Tools);

/*
 * Supplies the fixed wording of the pairing prompt and turns lists of paired and denied origins
 * into submenu rows. Each row carries its origin and paired flag beside its display text and
 * tooltip. RemoveConfirmation picks its text from that same paired flag.
 */
namespace dalnebex.Connect.Security;

/// <summary>
/// A row of the Origins submenu.
/// </summary>
public sealed record BridgeOriginMenuLine(string Text, string? Tooltip, bool Paired, string? Origin);

/// <summary>
/// Shared wording for the pairing prompt and the Origins submenu.
/// </summary>
public static class BridgePairingText
{
    public const int PromptTimeoutSeconds = 60;

    public const string Title = "dalnebex CONNECT — AI Bridge";
    public const string MenuLabel = "AI Bridge origins";
    public const string AllowButton = "Allow";
    public const string DenyButton = "Deny";
    public const string Question = "Allow this web page to use the AI Bridge?";

    public static string Explanation(string origin) =>
        "This web page is asking the AI Bridge to run a control. Allow it only if you opened it from a simulator you trust.\n\n" +
        origin;

    /// <summary>
    /// The seconds are printed as given, so 42 gives "No answer closes the connection in 42 s (deny
    /// for now)."
    /// </summary>
    public static string TimeoutHint(int secondsLeft) =>
        $"No answer closes the connection in {secondsLeft} s (deny for now).";

    /// <summary>The submenu's rows: the paired origins first, then the denied ones.</summary>
    public static IReadOnlyList<BridgeOriginMenuLine> ForOriginsMenu(IReadOnlyList<string> paired,
        IReadOnlyList<string> denied)
    {
        var lines = new List<BridgeOriginMenuLine>();
        foreach (var origin in paired.OrderBy(o => o, StringComparer.Ordinal))
        {
            lines.Add(new BridgeOriginMenuLine("✓ " + origin, "Click to remove.", Paired: true, origin));
        }

        foreach (var origin in denied.OrderBy(o => o, StringComparer.Ordinal))
        {
            lines.Add(new BridgeOriginMenuLine("✗ " + origin, "Click to allow from now.", Paired: false, origin));
        }

        // This happens only when both lists are empty. The placeholder row has no tooltip and a
        // null Origin, which sets it apart from a real row.
        if (lines.Count == 0)
        {
            lines.Add(new BridgeOriginMenuLine("(no origins yet)", null, Paired: false, null));
        }

        return lines;
    }

    public static string RemoveConfirmation(string origin, bool paired) => paired
        ? $"Remove {origin}?\n\nThe page keeps its settings but asks again before using the AI Bridge."
        : $"Allow {origin}?\n\nIt will still ask each time, until you add it to dalnebex.connect.security.allowedOrigins.";
}

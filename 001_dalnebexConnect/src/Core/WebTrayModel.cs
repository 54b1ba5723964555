namespace dalnebex.Connect.Core;

/// <summary>
/// One line of the tray status. ClickTarget carries where a click on the line leads, so a
/// view never has to parse it back out of the display text.
/// </summary>
public sealed record WebTrayLine(string Text, string? Tooltip = null, string? ClickTarget = null, bool Warning = false);

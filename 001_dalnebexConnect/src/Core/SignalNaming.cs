namespace dalnebex.Connect.Core;

/// <summary>
/// Name parts of the signals a worker generates itself: <c>{interface}.axis{n}</c>,
/// <c>{interface}.conn.enable</c>, <c>{interface}.{family}.busy</c> and so on.
/// </summary>
public static class SignalNaming
{
    /// <summary>Between the interface id and the rest of a generated name.</summary>
    public const string Separator = ".";

    /// <summary>Axis slot stem: <c>{interface}.axis1</c> … (1-based).</summary>
    public const string Axis = "axis";

    /// <summary>Protocol-address form of one axis slot (<c>axis{n}</c>); four characters long.</summary>
    public const string PerAxisPrefix = "axis";

    /// <summary>Connection group of a bridge interface.</summary>
    public const string Conn = "conn";

    /// <summary>Command: keep the connection up.</summary>
    public const string Enable = "enable";

    /// <summary>Reported connection state.</summary>
    public const string ActualState = "actualState";

    /// <summary>Command-family feedback suffixes (appended to the family name).</summary>
    public const string Busy = ".busy";
    /// <summary>
    /// Busy, Ok and Error carry their own leading dot. Adding Separator in front would double it.
    /// </summary>
    public const string Ok = ".ok";
    public const string Error = ".error";
}

namespace dalnebex.Connect.Core;

/// <summary>
/// The shape every worker's discovery result shares: one direction vocabulary ("input" = the value
/// comes into Connect, "output" = Connect writes it) and the display name as the last path segment.
/// </summary>
public static class DiscoveryContract
{
    public const string DirectionInput = "input";
    public const string DirectionOutput = "output";
    public const string DirectionBoth = "both";

    /// <summary>Connect reads the device value.</summary>
    public const string DirectionRead = DirectionInput;
    /// <summary>Connect writes the device value.</summary>
    public const string DirectionWrite = DirectionOutput;

    /// <summary>Maps the spellings the protocols use (Input/In/Read, Output/Out/Write, ReadWrite/both)
    /// onto the contract's directions; anything else reads as input.</summary>
    public static string NormalizeDirection(string? direction)
    {
        string d = direction?.Trim() ?? string.Empty;
        if (d.Equals(DirectionBoth, StringComparison.OrdinalIgnoreCase)
            || d.Equals(SignalDirection.ToBeDecided, StringComparison.OrdinalIgnoreCase)
            || d.Equals("InOut", StringComparison.OrdinalIgnoreCase))
            return DirectionBoth;
        if (d.Equals(DirectionOutput, StringComparison.OrdinalIgnoreCase)
            || d.Equals(SignalDirection.Out, StringComparison.OrdinalIgnoreCase)
            || d.Equals(SignalDirection.Write, StringComparison.OrdinalIgnoreCase))
            return DirectionOutput;
        return DirectionInput;
    }

    /// <summary>The text after the last <paramref name="separator"/>; the whole name when it has none
    /// or ends with one.</summary>
    public static string LastSegment(string? name, char separator)
    {
        if (string.IsNullOrEmpty(name)) return string.Empty;
        string trimmed = name.TrimEnd(separator);
        if (trimmed.Length == 0) return name;
        int i = trimmed.LastIndexOf(separator);
        return i < 0 ? trimmed : trimmed[(i + 1)..];
    }
}

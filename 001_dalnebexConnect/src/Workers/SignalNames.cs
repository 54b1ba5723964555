namespace dalnebex.Connect.Workers;

/// <summary>
/// Name parts of the Flystick inputs under a tracked body's prefix, in the dotted style of
/// <see cref="QuatPoseSignals"/>: <c>{prefix}.Button{k}</c>, <c>{prefix}.Button{k}.Count</c>,
/// <c>{prefix}.JoyX</c>, <c>{prefix}.JoyY</c>.
/// </summary>
internal static class SignalNames
{
    /// <summary>Segment before the 1-based button number.</summary>
    public const string FlystickButtonSeg = ".Button";

    /// <summary>Suffix of a button's press-count signal.</summary>
    public const string FlystickCountSuffix = ".Count";

    /// <summary>Joystick axes.</summary>
    public const string FlystickJoyX = ".JoyX";
    /// <summary>
    /// Each part carries its leading dot and is appended straight to the prefix, so the prefix
    /// itself must not end in a dot.
    /// </summary>
    public const string FlystickJoyY = ".JoyY";
}

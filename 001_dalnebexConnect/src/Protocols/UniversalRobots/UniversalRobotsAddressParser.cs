/*
 * Matches a trimmed address against one anchored, case-insensitive regex and builds a
 * UniversalRobotsAddress from whichever alternative matched. For axis and I/O stems it then checks
 * the number range. The record derives the rest from Kind, Index and Item: write direction, the
 * I/O bit, the wire type string and a canonical spelling. Status and runtime addresses carry their
 * member in Item with Index 0.
 */
using System.Globalization;
using System.Text.RegularExpressions;

namespace dalnebex.Connect.Protocols.UniversalRobots;

/// <summary>A parsed Universal Robots RTDE address.</summary>
/// <param name="Kind">The address kind.</param>
/// <param name="Index">Axis number (1-based) or I/O bit (0 to 7); unused for status/runtime.</param>
/// <param name="Item">Status/runtime member for <see cref="UrAddressKind.Status"/> / <see cref="UrAddressKind.Runtime"/>.</param>
internal readonly record struct UniversalRobotsAddress(UrAddressKind Kind, int Index, string Item = "")
{
    /// <summary>Outputs are written by Connect (RTDE inputs), everything else is read.</summary>
    public bool IsWrite => Kind is UrAddressKind.DigitalOut or UrAddressKind.ConfigurableOut;

    /// <summary>Bit in actual_digital_input_bits / actual_digital_output_bits (configurable I/O are bits 8 to 15).</summary>
    public int Bit => Kind is UrAddressKind.ConfigurableOut or UrAddressKind.ConfigurableIn ? Index + 8 : Index;

    /// <summary>
    /// Among status and runtime items only "running" is a bool; every other item reads as an int.
    /// </summary>
    public string WireType => Kind switch
    {
        UrAddressKind.Axis => UniversalRobotsAddressParser.AxisType,
        UrAddressKind.DigitalOut or UrAddressKind.ConfigurableOut => UniversalRobotsAddressParser.WriteBoolType,
        UrAddressKind.DigitalIn or UrAddressKind.ConfigurableIn => UniversalRobotsAddressParser.ReadBoolType,
        _ => Item == UniversalRobotsAddressParser.RuntimeRunning ? UniversalRobotsAddressParser.ReadBoolType : UniversalRobotsAddressParser.ReadIntType,
    };

    /// <summary>
    /// Gives the canonical lowercase form: "AXIS01" parses to Index 1 and normalizes to "axis1",
    /// and the alias robot_mode becomes "status.robotMode".
    /// </summary>
    public string Normalized => Kind switch
    {
        UrAddressKind.Axis => "axis" + Index.ToString(CultureInfo.InvariantCulture),
        UrAddressKind.DigitalOut => "do" + Index.ToString(CultureInfo.InvariantCulture),
        UrAddressKind.ConfigurableOut => "co" + Index.ToString(CultureInfo.InvariantCulture),
        UrAddressKind.DigitalIn => "di" + Index.ToString(CultureInfo.InvariantCulture),
        UrAddressKind.ConfigurableIn => "ci" + Index.ToString(CultureInfo.InvariantCulture),
        UrAddressKind.Status => "status." + Item,
        _ => "runtime." + Item,
    };
}

/// <summary>
/// Parses the Universal Robots addresses: <c>axisN</c> (actual joint angle, 1 to 6), <c>doN</c> /
/// <c>coN</c> (standard / configurable digital output, 0 to 7, written), <c>diN</c> / <c>ciN</c>
/// (standard / configurable digital input, 0 to 7, read), <c>status.robotMode</c>,
/// <c>status.safetyMode</c>, <c>runtime.state</c> and <c>runtime.running</c> (the first three also under their RTDE
/// names <c>robot_mode</c>, <c>safety_mode</c>, <c>runtime_state</c>).
/// </summary>
internal static partial class UniversalRobotsAddressParser
{
    /// <summary>
    /// Axis numbers run from 1 to MaxAxes; I/O numbers run from 0 to BitsPerBank - 1, that is 0 to
    /// 7.
    /// </summary>
    public const int MaxAxes = 6;
    public const int BitsPerBank = 8;

    /// <summary>
    /// The Read types are used for read addresses and WriteBoolType for the outputs Connect writes.
    /// </summary>
    public const string AxisType = "PLCOutputFloat";
    public const string ReadBoolType = "PLCOutputBool";
    public const string ReadIntType = "PLCOutputInt";
    public const string WriteBoolType = "PLCInputBool";

    public const string StatusRobotMode = "robotMode";
    public const string StatusSafetyMode = "safetyMode";
    public const string RuntimeState = "state";
    public const string RuntimeRunning = "running";

    /// <summary>
    /// The capture groups are 1 for the stem, 2 for one or two digits, 3 for the status item, 4 for
    /// the runtime item and 5 for the RTDE alias. "axis123" fails the match, while "axis07" matches
    /// and is then rejected by the range check.
    /// </summary>
    [GeneratedRegex(@"^(?:(axis|do|co|di|ci)(\d{1,2})|status\.(robotmode|safetymode)|runtime\.(state|running)|(robot_mode|safety_mode|runtime_state))$",
        RegexOptions.CultureInvariant | RegexOptions.IgnoreCase)]
    private static partial Regex AddressRegex();

    public static bool TryParse(string? address, out UniversalRobotsAddress parsed, out string? error)
    {
        parsed = default;
        // Null becomes "", which fails the match and gives the generic error.
        string a = address?.Trim() ?? "";
        Match m = AddressRegex().Match(a);
        if (!m.Success)
        {
            error = $"Universal Robots address '{a}' is not supported. Use axisN (1 to {MaxAxes}), doN/coN/diN/ciN (0 to {BitsPerBank - 1}), " +
                    "status.robotMode, status.safetyMode, runtime.state or runtime.running (or robot_mode, safety_mode, runtime_state)";
            return false;
        }
        // Aliases map onto the same items as the dotted forms, so robot_mode and status.robotMode
        // parse equal.
        if (m.Groups[5].Success) // the RTDE variable names of the status items
        {
            string v = m.Groups[5].Value.ToLowerInvariant();
            parsed = v == "runtime_state" ? new UniversalRobotsAddress(UrAddressKind.Runtime, 0, RuntimeState)
                : new UniversalRobotsAddress(UrAddressKind.Status, 0, v == "robot_mode" ? StatusRobotMode : StatusSafetyMode);
        }
        else if (m.Groups[3].Success)
        {
            // Compared ignoring case because the regex lets STATUS.ROBOTMODE through; the item is
            // stored in its canonical camelCase spelling.
            parsed = new UniversalRobotsAddress(UrAddressKind.Status, 0,
                m.Groups[3].Value.Equals("robotmode", StringComparison.OrdinalIgnoreCase) ? StatusRobotMode : StatusSafetyMode);
        }
        else if (m.Groups[4].Success)
        {
            // Lowercasing makes "runtime.RUNNING" store "running", which matches RuntimeRunning,
            // so WireType gives ReadBoolType.
            parsed = new UniversalRobotsAddress(UrAddressKind.Runtime, 0, m.Groups[4].Value.ToLowerInvariant());
        }
        else
        {
            // Every stem alternative in the regex matches one of the switch arms below, with "ci"
            // falling to the default.
            string stem = m.Groups[1].Value.ToLowerInvariant();
            int n = int.Parse(m.Groups[2].Value, CultureInfo.InvariantCulture);
            UrAddressKind kind = stem switch
            {
                "axis" => UrAddressKind.Axis,
                "do" => UrAddressKind.DigitalOut,
                "co" => UrAddressKind.ConfigurableOut,
                "di" => UrAddressKind.DigitalIn,
                _ => UrAddressKind.ConfigurableIn,
            };
            (int min, int max) = kind == UrAddressKind.Axis ? (1, MaxAxes) : (0, BitsPerBank - 1);
            // "axis0" and "do8" fail here with the allowed range in the message, for example "axis
            // number must be 1 to 6".
            if (n < min || n > max)
            {
                error = $"Universal Robots address '{a}': {stem} number must be {min} to {max}";
                return false;
            }
            // Item stays "" for axis and I/O addresses.
            parsed = new UniversalRobotsAddress(kind, n);
        }
        error = null;
        return true;
    }
}

using System.Globalization;
using System.Text.RegularExpressions;
using dalnebex.Connect.Config;
using dalnebex.Connect.Core;
using dalnebex.Connect.Workers;

namespace dalnebex.Connect.Protocols.RoboDk;

/// <summary>A parsed RoboDK address.</summary>
/// <param name="Kind">The address kind.</param>
/// <param name="Number">Axis number (1-based); unused for the other kinds.</param>
/// <param name="Param">Station parameter name for <see cref="RoboDkAddressKind.Param"/>.</param>
internal readonly record struct RoboDkAddress(RoboDkAddressKind Kind, int Number, string Param)
{
    /// <summary>The wire type the address fixes, or null for a parameter (its type follows the signal).</summary>
    public string? FixedWireType => Kind switch
    {
        RoboDkAddressKind.Axis => RoboDkAddressParser.AxisType,
        RoboDkAddressKind.Param => null,
        RoboDkAddressKind.SimSpeed => RoboDkAddressParser.SpeedType,
        _ => RoboDkAddressParser.CommandType,
    };

    /// <summary>
    /// Canonical lower-case text of the address. Axis numbers lose leading zeros and case, so
    /// "AXIS03" gives "axis3". A parameter name keeps its case, so "PARAM:Speed" gives
    /// "param:Speed".
    /// </summary>
    public string Normalized => Kind switch
    {
        RoboDkAddressKind.Axis => "axis" + Number.ToString(CultureInfo.InvariantCulture),
        RoboDkAddressKind.Param => RoboDkAddressParser.ParamPrefix + Param,
        RoboDkAddressKind.ProgRun => "prog:run",
        RoboDkAddressKind.ProgStop => "prog:stop",
        RoboDkAddressKind.ProgLoop => "prog:loop",
        _ => RoboDkAddressParser.SimSpeed,
    };

    /// <summary>The fixed type; for a parameter the signal type when it names a direction, else a
    /// read string parameter.</summary>
    public string EffectiveWireType(string? signalType)
        => FixedWireType ?? (SignalDirection.HasDirection(signalType) ? signalType!.Trim() : RoboDkAddressParser.DefaultParamType);
}

/// <summary>
/// Parses the RoboDK addresses: <c>axisN</c> (joint, 1 to 12), <c>param:NAME</c> (station parameter,
/// read or written by the signal's direction), <c>prog:run</c> / <c>prog:stop</c> / <c>prog:loop</c>
/// and <c>simspeed</c> (simulation speed).
/// </summary>
internal static partial class RoboDkAddressParser
{
    public const int MaxAxes = 12;
    public const string ParamPrefix = "param:";
    public const string SimSpeed = "simspeed";

    public const string AxisType = "PLCOutputFloat";
    public const string CommandType = "PLCInputBool";
    public const string SpeedType = "PLCInputFloat";
    public const string DefaultParamType = "PLCOutputString";

    /// <summary>
    /// IgnoreCase lets "AXIS1" or "Prog:Run" match. The alternatives are anchored, so only one
    /// group can succeed. Up to three digits pass the pattern, so axis0 or axis99 get the range
    /// error below instead of the generic one.
    /// </summary>
    [GeneratedRegex(@"^axis(\d{1,3})$|^param:(.+)$|^prog:(run|stop|loop)$|^(simspeed)$",
        RegexOptions.CultureInvariant | RegexOptions.IgnoreCase)]
    private static partial Regex AddressRegex();

    public static bool TryParse(string? address, out RoboDkAddress parsed, out string? error)
    {
        parsed = default;
        string a = address?.Trim() ?? "";
        Match m = AddressRegex().Match(a);
        if (!m.Success)
        {
            error = $"RoboDK address '{a}' is not supported. Use axisN (N 1 to {MaxAxes}), param:NAME, prog:run / prog:stop / prog:loop or {SimSpeed}";
            return false;
        }
        if (m.Groups[1].Success)
        {
            // At most three digits, so this parse cannot overflow.
            int n = int.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture);
            if (n < 1 || n > MaxAxes)
            {
                error = $"RoboDK address '{a}': axis number must be 1 to {MaxAxes}";
                return false;
            }
            parsed = new RoboDkAddress(RoboDkAddressKind.Axis, n, "");
        }
        else if (m.Groups[2].Success)
        {
            string param = m.Groups[2].Value.Trim();
            // The pattern only needs one character after "param:". "param:   " trims to empty
            // here, and inner spaces are rejected.
            if (param.Length == 0 || param.Any(char.IsWhiteSpace))
            {
                error = $"RoboDK address '{a}': param: needs a parameter name without spaces";
                return false;
            }
            parsed = new RoboDkAddress(RoboDkAddressKind.Param, 0, param);
        }
        else if (m.Groups[3].Success)
        {
            // IgnoreCase lets "RUN" or "Loop" through, so the group is lowered before matching.
            parsed = new RoboDkAddress(m.Groups[3].Value.ToLowerInvariant() switch
            {
                "run" => RoboDkAddressKind.ProgRun,
                "stop" => RoboDkAddressKind.ProgStop,
                _ => RoboDkAddressKind.ProgLoop,
            }, 0, "");
        }
        else parsed = new RoboDkAddress(RoboDkAddressKind.SimSpeed, 0, "");
        error = null;
        return true;
    }
}

/// <summary>
/// The signal names a RoboDK interface registers by itself: default joint signals up to the axis
/// count and, with a configured program, the program feedback.
/// </summary>
internal static class RoboDkAutoSignals
{
    public const string ProgramFamily = "prog";

    /// <summary>
    /// A missing or negative count gives 0, and counts above MaxAxes are capped: 20 gives 12.
    /// </summary>
    public static int AxisCount(InterfaceConfig iface) => Math.Clamp(iface.RoboDk?.AxisCount ?? 0, 0, RoboDkAddressParser.MaxAxes);

    public static bool HasProgram(InterfaceConfig iface) => !string.IsNullOrWhiteSpace(iface.RoboDk?.ProgramName);

    public static IEnumerable<string> Names(InterfaceConfig iface)
    {
        foreach (string axis in AutoSignalRegistry.DefaultAxisNames(iface, AxisCount(iface)))
            yield return axis;
        // Program feedback signals exist only when a program name is configured.
        if (!HasProgram(iface)) yield break;
        foreach (string name in CommandFeedback.Names(iface.Id, ProgramFamily))
            yield return name;
    }
}

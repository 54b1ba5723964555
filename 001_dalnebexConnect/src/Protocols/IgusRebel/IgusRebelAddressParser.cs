using System.Globalization;
using System.Text.RegularExpressions;

namespace dalnebex.Connect.Protocols.IgusRebel;

/// <summary>A parsed igus Rebel CRI address.</summary>
/// <param name="Kind">The address kind.</param>
/// <param name="Number">Axis number (1-based), digital output number (1-based) or GSIG index (0-based); unused otherwise.</param>
internal readonly record struct IgusRebelAddress(IgusAddressKind Kind, int Number)
{
    /// <summary>Digital output bit within the DOUT mask.</summary>
    public int Bit => Number - 1;

    /// <summary>The wire type an address fixes: robot feedback is read, commands and states are written.</summary>
    public string WireType => Kind switch
    {
        IgusAddressKind.Axis => IgusRebelAddressParser.AxisType,
        IgusAddressKind.DigitalOut => IgusRebelAddressParser.FeedbackBoolType,
        IgusAddressKind.Override => IgusRebelAddressParser.OverrideType,
        _ => IgusRebelAddressParser.CommandBoolType,
    };

    public string Normalized => Kind switch
    {
        IgusAddressKind.Axis => "axis" + Number.ToString(CultureInfo.InvariantCulture),
        IgusAddressKind.DigitalOut => "dout" + Number.ToString(CultureInfo.InvariantCulture),
        IgusAddressKind.GlobalSignal => "gsig" + Number.ToString(CultureInfo.InvariantCulture),
        IgusAddressKind.Override => IgusRebelAddressParser.Override,
        IgusAddressKind.Active => IgusRebelAddressParser.Active,
        IgusAddressKind.MoveJoint => IgusRebelAddressParser.MoveJoint,
        _ => IgusRebelAddressParser.MoveCart,
    };
}

/// <summary>
/// Parses the igus Rebel addresses: <c>axisN</c> (joint angle, 1 to 6), <c>doutN</c> (digital output,
/// 1 to 64), <c>gsigN</c> (global signal, 0 to 99), <c>override</c>, <c>active</c>, and the move
/// triggers <c>Move_Joint</c> / <c>Move_Cartesian</c>.
/// </summary>
internal static partial class IgusRebelAddressParser
{
    public const string Override = "override";
    public const string Active = "active";
    public const string MoveJoint = "Move_Joint";
    public const string MoveCart = "Move_Cartesian";

    public const string AxisType = "PLCOutputFloat";
    public const string FeedbackBoolType = "PLCOutputBool";
    public const string CommandBoolType = "PLCInputBool";
    public const string OverrideType = "PLCInputInt";
    /// <summary>Type of the move setpoints (joint targets, Cartesian pose).</summary>
    public const string SetpointType = "PLCInputFloat";

    public const int MaxDigitalOutputs = 64;
    public const int MaxGlobalSignals = 100;

    [GeneratedRegex(@"^(?:(axis|dout|gsig_?)(\d{1,3})|(override|active|move_joint|move_cartesian))$",
        RegexOptions.CultureInvariant | RegexOptions.IgnoreCase)]
    private static partial Regex AddressRegex();

    public static bool TryParse(string? address, out IgusRebelAddress parsed, out string? error)
    {
        parsed = default;
        string a = address?.Trim() ?? "";
        Match m = AddressRegex().Match(a);
        if (!m.Success)
        {
            error = $"igus Rebel address '{a}' is not supported. Use axisN (1 to {CriProtocol.JointCount}), doutN (1 to {MaxDigitalOutputs}), " +
                    $"gsigN (0 to {MaxGlobalSignals - 1}), override, active, {MoveJoint} or {MoveCart}";
            return false;
        }

        if (m.Groups[3].Success)
        {
            parsed = new IgusRebelAddress(m.Groups[3].Value.ToLowerInvariant() switch
            {
                "override" => IgusAddressKind.Override,
                "active" => IgusAddressKind.Active,
                "move_joint" => IgusAddressKind.MoveJoint,
                _ => IgusAddressKind.MoveCart,
            }, 0);
            error = null;
            return true;
        }

        int n = int.Parse(m.Groups[2].Value, CultureInfo.InvariantCulture);
        string stem = m.Groups[1].Value.ToLowerInvariant().TrimEnd('_');
        (IgusAddressKind kind, int min, int max) = stem switch
        {
            "axis" => (IgusAddressKind.Axis, 1, CriProtocol.JointCount),
            "dout" => (IgusAddressKind.DigitalOut, 1, MaxDigitalOutputs),
            _ => (IgusAddressKind.GlobalSignal, 0, MaxGlobalSignals - 1),
        };
        if (n < min || n > max)
        {
            error = $"igus Rebel address '{a}': {stem} number must be {min} to {max}";
            return false;
        }
        parsed = new IgusRebelAddress(kind, n);
        error = null;
        return true;
    }
}

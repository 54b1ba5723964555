using System.Text.Json;
using dalnebex.Connect.Config;
using dalnebex.Connect.Core;
using dalnebex.Connect.Protocols.UnderAutomation;
using UnderAutomation.Yaskawa.License;

namespace dalnebex.Connect.Protocols.Yaskawa;

/// <summary>Synthetic Status.* carrier over one RobotStatusData snapshot per poll.</summary>
internal sealed record YaskawaStatus(bool Servo, bool Running, bool Alarm, bool Hold, bool Teach, bool Play)
{
    /// <summary>
    /// Names match case-sensitively, and "busy"/"b1", "error"/"b2" and "operating"/"b3" alias
    /// Running, Alarm and Servo. Any other name throws.
    /// </summary>
    internal bool Get(string name) => name switch
    {
        "servo" => Servo, "running" => Running, "alarm" => Alarm,
        "hold" => Hold, "teach" => Teach, "play" => Play,
        "busy" or "b1" => Running, "error" or "b2" => Alarm, "operating" or "b3" => Servo,
        _ => throw new ArgumentOutOfRangeException(DiagnosticKeys.YaskawaStatusMember)
    };
}

/// <summary>Seam around the YRC driver, so the protocol can run without a robot.</summary>
internal interface IYaskawaClient : IDisposable
{
    /// <summary>The driver's licence state as text.</summary>
    string LicenseState { get; }
    void Connect(YaskawaSettings settings);
    int[] ReadJointPulses();
    YaskawaStatus ReadStatus();
    byte[] ReadIo(int firstByte, int count);
    void WriteNetworkInput(ushort firstGroup, byte[] pair);
    object ReadVariable(char kind, int index);
    void WriteVariable(char kind, int index, object value);
}

internal sealed class YaskawaClient : IYaskawaClient
{
    private readonly global::UnderAutomation.Yaskawa.YaskawaRobot _robot = new();

    public string LicenseState => global::UnderAutomation.Yaskawa.YaskawaRobot.LicenseInfo.State.ToString();

    public void Connect(YaskawaSettings settings)
    {
        // The licence is registered again before every connect attempt.
        UnderAutomationLicense.RegisterYaskawa();
        var parameters = CreateParameters(settings);
        try { _robot.Connect(parameters); }
        // A refused licence is reported as the licence diagnostic.
        catch (InvalidLicenseException) { throw new InvalidOperationException(DiagnosticKeys.YaskawaLicenseExplicit); }
    }

    /// <summary>Only the high-speed Ethernet server is enabled; the standard server, HTTP and FTP
    /// stay off.</summary>
    internal static global::UnderAutomation.Yaskawa.ConnectParameters CreateParameters(YaskawaSettings settings) => new()
    {
        IP = settings.Address,
        PingBeforeConnect = false,
        HighSpeedEServer = { Enable = true, DataPort = settings.Port, DataTimeoutMilliseconds = settings.TimeoutMs },
        EServer = { Enable = false },
        Http = { Enable = false },
        Ftp = { Enable = false }
    };

    public int[] ReadJointPulses() => _robot.HighSpeedEServer.GetRobotJointPosition().Axes;

    public YaskawaStatus ReadStatus()
    {
        var status = _robot.HighSpeedEServer.GetStatusInformation();
        // Hold is true when any of the three hold sources is active: command, external or pendant.
        return new YaskawaStatus(
            status.ServoOn, status.Running, status.Alarming,
            status.InHoldStatusByCommand || status.InHoldStatusExternally || status.InHoldStatusPendant,
            status.Teach, status.Play);
    }

    public byte[] ReadIo(int firstByte, int count) => _robot.HighSpeedEServer.ReadIO(firstByte, count).Value;

    /// <summary>Writes one pair of network input groups, starting at an odd group from 1 to 255.</summary>
    public void WriteNetworkInput(ushort firstGroup, byte[] pair)
    {
        // Valid first groups are 1, 3, 5 … 255, and exactly two bytes are written. For example,
        // first group 3 writes groups 3 and 4.
        if (firstGroup is < 1 or > 255 || firstGroup % 2 != 1 || pair.Length != 2)
            throw new ArgumentException(DiagnosticKeys.YaskawaNetworkInWidth);
        _robot.HighSpeedEServer.WriteIoNetworkInput(firstGroup, pair);
    }

    // Reads come back as float; writes convert with Convert and throw OverflowException out of range.
    public object ReadVariable(char kind, int index) => kind switch
    {
        'B' => _robot.HighSpeedEServer.ReadByte(index, 1).Value[0],
        'I' => _robot.HighSpeedEServer.ReadInteger(index, 1).Value[0],
        'D' => _robot.HighSpeedEServer.ReadDoubleInteger(index, 1).Value[0],
        'R' => _robot.HighSpeedEServer.ReadReal(index, 1).Value[0],
        _ => throw new ArgumentOutOfRangeException(DiagnosticKeys.YaskawaVariableKind)
    };

    public void WriteVariable(char kind, int index, object value)
    {
        switch (kind)
        {
            // Convert rounds fractional values to even before range-checking, so 2.5 writes 2 and
            // 3.5 writes 4.
            case 'B': _robot.HighSpeedEServer.WriteByte(index, [Convert.ToByte(value)]); break;
            case 'I': _robot.HighSpeedEServer.WriteInteger(index, [Convert.ToInt16(value)]); break;
            case 'D': _robot.HighSpeedEServer.WriteDoubleInteger(index, [Convert.ToInt32(value)]); break;
            case 'R': _robot.HighSpeedEServer.WriteReal(index, [Convert.ToSingle(value)]); break;
            default: throw new ArgumentOutOfRangeException(DiagnosticKeys.YaskawaVariableKind);
        }
    }

    /// <summary>
    /// Disposing disconnects the robot, so a disposed client cannot be reused.
    /// </summary>
    public void Dispose() => _robot.Disconnect();
}

/// <summary>A parsed Yaskawa address: an axis, a general I/O byte or bit, a variable, or a synthetic
/// Status.* member.</summary>
internal sealed record YaskawaAddress(YaskawaAddressKind Kind, string Normalized, int Number = 0,
    int Bit = 0, char VariableType = '\0', string Status = "")
{
    /// <summary>
    /// Only variables and I/O numbers 2701 to 2956 inclusive (256 numbers) accept writes. Axes and
    /// Status.* are read-only.
    /// </summary>
    internal bool IsWritable => Kind == YaskawaAddressKind.Variable || Kind == YaskawaAddressKind.Io && Number is >= 2701 and <= 2956;
    /// <summary>
    /// Axes and R variables map to float, other variables to int. Writable I/O maps to the input
    /// bool and everything else to the output bool.
    /// </summary>
    internal string WireType => Kind == YaskawaAddressKind.Axis ? "PLCOutputFloat" :
        Kind == YaskawaAddressKind.Variable ? VariableType == 'R' ? "PLCOutputFloat" : "PLCOutputInt" :
        IsWritable ? "PLCInputBool" : "PLCOutputBool";

    /// <summary>Uses the configured type when it names a direction, otherwise the wire type. A
    /// variable may also be configured in its input form.</summary>
    internal bool TryResolveType(string? configured, out string type)
    {
        type = SignalDirection.HasDirection(configured) ? configured! : WireType;
        return type.Equals(WireType, StringComparison.OrdinalIgnoreCase) ||
            Kind == YaskawaAddressKind.Variable && type.Equals(WireType.Replace("Output", "Input"), StringComparison.OrdinalIgnoreCase);
    }
}

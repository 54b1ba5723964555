// Stand-in for the FANUC FOCAS robot communication wrapper (FanucCommunication over Fwlib32, not served by
// NuGet): connect/disconnect, the configured Data* io tags as bool and int collections, and the drive
// positions, over an in-memory robot controller image (FanucRobotMemory) registered under address:port.
// Values the caller changes in BoolValues/IntValues are written to the robot on the next UpdateSignals,
// which then reads every configured tag back. A tag the controller does not have fails the exchange; a
// controller taken offline refuses Connect and fails every exchange, as a lost FOCAS handle does.
using System.Collections.Concurrent;
using System.Text.RegularExpressions;

/// <summary>
/// The in-memory image of one FANUC controller: io tags by kind and index, and the drive positions in degrees.
/// Digital ports (DO/DI/RO/RI/UO/UI/SDO/SDI/WO/WI) hold 0/1, analog and group ports (AO/AI/GO/GI) hold a
/// 16-bit value; port indices run 1..PortCount.
/// </summary>
public sealed class FanucRobotMemory
{
    private static readonly ConcurrentDictionary<string, FanucRobotMemory> Registry = new(StringComparer.OrdinalIgnoreCase);
    private static readonly Regex TagRegex = new("^(sdo|sdi|do|di|uo|ui|ao|ai|ro|ri|wo|wi|go|gi)(\\d+)$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    private readonly Dictionary<string, int> _ports = new(StringComparer.OrdinalIgnoreCase);
    private float[] _drives;

    public FanucRobotMemory(int axisCount = 6, int portCount = 512)
    {
        _drives = new float[axisCount];
        PortCount = portCount;
    }

    public object SyncRoot { get; } = new();
    public int PortCount { get; }

    /// <summary>False: the controller is unreachable (refuses Connect, fails the exchange of connected clients).</summary>
    public bool Online { get; set; } = true;

    /// <summary>Number of FOCAS sessions opened on this controller so far.</summary>
    public int Connects { get; internal set; }

    public static void Register(string address, int port, FanucRobotMemory robot) => Registry[Key(address, port)] = robot;

    public static void Unregister(string address, int port) => Registry.TryRemove(Key(address, port), out _);

    internal static FanucRobotMemory? Find(string address, int port)
        => Registry.TryGetValue(Key(address, port), out var robot) ? robot : null;

    private static string Key(string address, int port) => address.Trim() + ":" + port;

    public int Get(string tag)
    {
        lock (SyncRoot) return _ports.TryGetValue(Canonical(tag), out var v) ? v : 0;
    }

    public void Set(string tag, int value)
    {
        lock (SyncRoot) _ports[Canonical(tag)] = Clamp(tag, value);
    }

    public void SetDrives(params float[] degrees)
    {
        lock (SyncRoot) _drives = (float[])degrees.Clone();
    }

    internal float[] Drives()
    {
        lock (SyncRoot) return (float[])_drives.Clone();
    }

    /// <summary>The canonical port name (lower case); throws for a name the controller has no port for.</summary>
    internal string Canonical(string tag)
    {
        var m = TagRegex.Match(tag?.Trim() ?? "");
        if (!m.Success || !int.TryParse(m.Groups[2].Value, out var index) || index < 1 || index > PortCount)
            throw new InvalidOperationException($"EW_NUMBER: no io port '{tag}' (1..{PortCount})");
        return m.Groups[1].Value.ToLowerInvariant() + index;
    }

    private static int Clamp(string tag, int value)
    {
        var kind = TagRegex.Match(tag.Trim()).Groups[1].Value.ToLowerInvariant();
        return kind is "ao" or "ai" or "go" or "gi" ? Math.Clamp(value, 0, 65535) : value != 0 ? 1 : 0;
    }
}

public class FanucCommunication
{
    private readonly object _sync = new();
    private readonly Dictionary<string, int> _lastRead = new(StringComparer.OrdinalIgnoreCase);
    private FanucRobotMemory? _robot;

    public FanucCommunication(string address, int port)
    {
        Address = address;
        Port = port;
    }

    public string Address { get; }
    public int Port { get; }

    /// <summary>The io tags (do1, di3, ao2, …) exchanged on every UpdateSignals.</summary>
    public List<string> Signals { get; set; } = [];

    public Dictionary<string, bool> BoolValues { get; } = new(StringComparer.OrdinalIgnoreCase);
    public Dictionary<string, int> IntValues { get; } = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Joint positions in degrees after UpdateAxis; null before the first read.</summary>
    public float[]? DrivesPos { get; private set; }

    public event Action<string>? OnDebugMessage;

    public bool Connect()
    {
        lock (_sync)
        {
            if (string.IsNullOrWhiteSpace(Address) || Port is < 1 or > 65535)
            {
                OnDebugMessage?.Invoke($"invalid robot endpoint '{Address}:{Port}'");
                return false;
            }
            var robot = FanucRobotMemory.Find(Address, Port);
            if (robot is null || !robot.Online)
            {
                OnDebugMessage?.Invoke($"EW_SOCKET: no controller answers at {Address}:{Port}");
                return false;
            }
            lock (robot.SyncRoot) robot.Connects++;
            _robot = robot;
            _lastRead.Clear();
            OnDebugMessage?.Invoke($"connected to {Address}:{Port} ({Signals.Count} signals)");
            return true;
        }
    }

    /// <summary>Writes the values changed since the last read, then reads all configured tags.</summary>
    public void UpdateSignals()
    {
        lock (_sync)
        {
            var robot = RequireConnected();
            lock (robot.SyncRoot)
            {
                foreach (var tag in Signals)
                {
                    var known = _lastRead.TryGetValue(tag, out var last);
                    if (IntValues.TryGetValue(tag, out var i) && (!known || i != last))
                        Write(robot, tag, i);
                    else if (BoolValues.TryGetValue(tag, out var b) && (!known || (b ? 1 : 0) != (last != 0 ? 1 : 0)))
                        Write(robot, tag, b ? 1 : 0);
                }
                foreach (var tag in Signals)
                {
                    var value = robot.Get(tag);
                    _lastRead[tag] = value;
                    IntValues[tag] = value;
                    BoolValues[tag] = value != 0;
                }
            }
        }
    }

    private void Write(FanucRobotMemory robot, string tag, int value)
    {
        robot.Set(tag, value);
        OnDebugMessage?.Invoke($"write {tag}={value}");
    }

    public void UpdateAxis()
    {
        lock (_sync)
        {
            DrivesPos = RequireConnected().Drives();
        }
    }

    public void Disconnect()
    {
        lock (_sync)
        {
            if (_robot is null) return;
            _robot = null;
            OnDebugMessage?.Invoke($"disconnected from {Address}:{Port}");
        }
    }

    private FanucRobotMemory RequireConnected()
    {
        var robot = _robot ?? throw new InvalidOperationException("robot not connected");
        if (!robot.Online) throw new IOException($"EW_SOCKET: connection to {Address}:{Port} lost");
        return robot;
    }
}

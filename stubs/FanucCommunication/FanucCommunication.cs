// Stand-in for the FANUC FOCAS robot communication wrapper (FanucCommunication over Fwlib32, not served by
// NuGet): connect/disconnect, the configured Data* io tags as bool and int collections, and the drive
// positions, over an in-memory robot image. Values the caller changes in BoolValues/IntValues are written
// to the robot on the next UpdateSignals, which then reads every configured tag back.
public class FanucCommunication
{
    private readonly object _sync = new();
    private readonly Dictionary<string, int> _robot = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, int> _lastRead = new(StringComparer.OrdinalIgnoreCase);
    private float[] _drives = new float[6];
    private bool _connected;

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
            _connected = true;
            foreach (var tag in Signals) _robot.TryAdd(tag, 0);
            OnDebugMessage?.Invoke($"connected to {Address}:{Port} ({Signals.Count} signals)");
            return true;
        }
    }

    /// <summary>Writes changed values, then reads all configured tags.</summary>
    public void UpdateSignals()
    {
        lock (_sync)
        {
            RequireConnected();
            foreach (var tag in Signals)
            {
                _lastRead.TryGetValue(tag, out var last);
                if (IntValues.TryGetValue(tag, out var i) && i != last) { _robot[tag] = i; OnDebugMessage?.Invoke($"write {tag}={i}"); }
                else if (BoolValues.TryGetValue(tag, out var b) && (b ? 1 : 0) != (last != 0 ? 1 : 0)) { _robot[tag] = b ? 1 : 0; OnDebugMessage?.Invoke($"write {tag}={b}"); }
            }
            foreach (var tag in Signals)
            {
                _robot.TryGetValue(tag, out var value);
                _lastRead[tag] = value;
                IntValues[tag] = value;
                BoolValues[tag] = value != 0;
            }
        }
    }

    public void UpdateAxis()
    {
        lock (_sync)
        {
            RequireConnected();
            DrivesPos = (float[])_drives.Clone();
        }
    }

    public void Disconnect()
    {
        lock (_sync)
        {
            if (!_connected) return;
            _connected = false;
            OnDebugMessage?.Invoke($"disconnected from {Address}:{Port}");
        }
    }

    private void RequireConnected()
    {
        if (!_connected) throw new InvalidOperationException("robot not connected");
    }
}

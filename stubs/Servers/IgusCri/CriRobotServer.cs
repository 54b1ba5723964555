// Stand-in for an igus ReBeL robot controller's CRI port (Common Robot Interface: TCP text messages
// CRISTART <counter> <TYPE> … CRIEND): a robot image whose joints and Cartesian pose move toward the targets of
// the move commands it receives, with override, active control, global signals, digital outputs and an alive
// watchdog; it streams STATUS messages computed from that image, EXECEND when a move arrives and VERSION on request.
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace dalnebex.Stubs.Servers.IgusCri;

/// <summary>One message the robot received: its type (CMD sub-command for CMD messages), the body and whether the
/// robot carried it out.</summary>
public sealed record CriCommand(string Type, string Body, bool Accepted);

/// <summary>A CRI robot on 127.0.0.1 and a free port.</summary>
public sealed class CriRobotServer : IDisposable
{
    public const int JointCount = 6;
    public const int ExternalAxisCount = 3;
    public const int GlobalSignalCount = 100;

    /// <summary>Joint speed at 100 % move velocity and 100 % override, in degrees per second.</summary>
    public const double MaxJointSpeed = 120;

    /// <summary>Rotation speed of Cartesian moves, in degrees per second at 100 % override.</summary>
    public const double CartRotationSpeed = 90;

    private readonly TcpListener _listener;
    private readonly CancellationTokenSource _stop = new();
    private readonly object _gate = new();
    private readonly List<Connection> _clients = new();
    private readonly List<CriCommand> _commands = new();
    private readonly double[] _joints = new double[JointCount + ExternalAxisCount];
    private readonly double[] _jointTarget = new double[JointCount + ExternalAxisCount];
    private readonly double[] _pose = new double[6];
    private readonly double[] _poseTarget = new double[6];
    private readonly bool[] _gsig = new bool[GlobalSignalCount];
    private readonly int _statusIntervalMs;
    private string _mode = "joint";
    private bool _movingJoint, _movingCart;
    private double _jointSpeed, _cartSpeed;
    private double _override = 50;
    private bool _active;
    private bool _estop;
    private ulong _dout, _din;
    private long _lastReceivedTicks = Environment.TickCount64;
    private long _aliveMessages;
    private int _connections, _watchdogStops, _quits, _movesFinished;
    private volatile bool _offline, _silent;
    private int _txCounter;

    private sealed class Connection(TcpClient tcp)
    {
        public TcpClient Tcp { get; } = tcp;
        public SemaphoreSlim SendLock { get; } = new(1, 1);
    }

    private CriRobotServer(int statusIntervalMs)
    {
        _statusIntervalMs = Math.Max(5, statusIntervalMs);
        _listener = new TcpListener(IPAddress.Loopback, 0);
    }

    /// <summary>Starts the robot; it streams a STATUS message every <paramref name="statusIntervalMs"/>.</summary>
    public static CriRobotServer Start(int statusIntervalMs = 20)
    {
        var server = new CriRobotServer(statusIntervalMs);
        server._listener.Start();
        _ = server.AcceptLoopAsync();
        _ = server.CycleLoopAsync();
        return server;
    }

    public string Host => "127.0.0.1";
    public int Port => ((IPEndPoint)_listener.LocalEndpoint).Port;

    /// <summary>Protocol version the robot reports on CMD GetVersion.</summary>
    public string Version { get; set; } = "V18.2";

    /// <summary>The robot stops a move when nothing (not even ALIVEJOG) arrived for this long; 0 disables it.</summary>
    public int AliveTimeoutMs { get; set; } = 1000;

    public int Connections => Volatile.Read(ref _connections);
    public int ConnectedClients { get { lock (_clients) return _clients.Count; } }
    public long AliveMessages => Interlocked.Read(ref _aliveMessages);
    public int WatchdogStops => Volatile.Read(ref _watchdogStops);
    public int QuitMessages => Volatile.Read(ref _quits);
    public int MovesFinished => Volatile.Read(ref _movesFinished);

    /// <summary>While set, the robot drops every connection and closes new ones at once (a lost robot).</summary>
    public bool Offline
    {
        get => _offline;
        set { _offline = value; if (value) DropClients(); }
    }

    /// <summary>While set, the robot keeps the connections but sends nothing (a hung controller).</summary>
    public bool Silent { get => _silent; set => _silent = value; }

    /// <summary>Messages other than ALIVEJOG, in arrival order.</summary>
    public IReadOnlyList<CriCommand> Commands { get { lock (_gate) return _commands.ToArray(); } }

    public double[] Joints { get { lock (_gate) return _joints[..JointCount]; } }
    public double[] Pose { get { lock (_gate) return (double[])_pose.Clone(); } }
    public double Override { get { lock (_gate) return _override; } }
    public bool Active { get { lock (_gate) return _active; } }
    public bool IsMoving { get { lock (_gate) return _movingJoint || _movingCart; } }
    public bool GetGlobalSignal(int index) { lock (_gate) return _gsig[index]; }
    public ulong DigitalOutputs { get { lock (_gate) return _dout; } }

    /// <summary>Sets a digital output (1-based, as the robot program would).</summary>
    public void SetDigitalOutput(int number, bool on)
    {
        lock (_gate) _dout = on ? _dout | 1UL << (number - 1) : _dout & ~(1UL << (number - 1));
    }

    public void SetJoints(params double[] joints)
    {
        lock (_gate)
        {
            for (int i = 0; i < Math.Min(joints.Length, JointCount); i++) _joints[i] = _jointTarget[i] = joints[i];
            _movingJoint = false;
        }
    }

    public void SetEmergencyStop(bool on)
    {
        lock (_gate)
        {
            _estop = on;
            if (on) StopMotion();
        }
    }

    /// <summary>Sends raw text to every connected client (e.g. a malformed message).</summary>
    public void SendRaw(string text) => _ = BroadcastAsync(text);

    public void DropClients()
    {
        lock (_clients)
        {
            foreach (var c in _clients) c.Tcp.Dispose();
            _clients.Clear();
        }
    }

    private async Task AcceptLoopAsync()
    {
        while (!_stop.IsCancellationRequested)
        {
            TcpClient tcp;
            try { tcp = await _listener.AcceptTcpClientAsync(_stop.Token); }
            catch { return; }
            if (_offline) { tcp.Dispose(); continue; }
            tcp.NoDelay = true;
            Interlocked.Increment(ref _connections);
            var connection = new Connection(tcp);
            lock (_clients) _clients.Add(connection);
            lock (_gate) _lastReceivedTicks = Environment.TickCount64;
            _ = ServeAsync(connection);
        }
    }

    private async Task ServeAsync(Connection connection)
    {
        var pending = new StringBuilder();
        var buffer = new byte[4096];
        try
        {
            var stream = connection.Tcp.GetStream();
            while (!_stop.IsCancellationRequested && !_offline)
            {
                int n = await stream.ReadAsync(buffer, _stop.Token);
                if (n == 0) break;
                pending.Append(Encoding.ASCII.GetString(buffer, 0, n));
                while (TryCut(pending, out var message))
                {
                    var reply = Handle(message, out bool quit);
                    if (reply is not null) await SendAsync(connection, reply);
                    if (quit) return;
                }
            }
        }
        catch { }
        finally
        {
            lock (_clients) _clients.Remove(connection);
            connection.Tcp.Dispose();
        }
    }

    private static bool TryCut(StringBuilder pending, out string message)
    {
        var text = pending.ToString();
        int end = text.IndexOf("CRIEND", StringComparison.Ordinal);
        message = "";
        if (end < 0) return false;
        int cut = end + "CRIEND".Length;
        message = text[..cut];
        pending.Remove(0, cut);
        return true;
    }

    /// <summary>Carries out one received message; returns the reply body to send, if any.</summary>
    private string? Handle(string message, out bool quit)
    {
        quit = false;
        var tokens = message.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
        int start = Array.LastIndexOf(tokens, "CRISTART");
        lock (_gate)
        {
            _lastReceivedTicks = Environment.TickCount64;
            if (start < 0 || tokens.Length - start < 4 || !int.TryParse(tokens[start + 1], out _))
            {
                _commands.Add(new CriCommand("?", message.Trim(), false));
                return null;
            }
            var body = tokens[(start + 2)..^1];
            switch (body[0])
            {
                case "ALIVEJOG":
                    Interlocked.Increment(ref _aliveMessages);
                    return null;
                case "QUIT":
                    _commands.Add(new CriCommand("QUIT", "", true));
                    Interlocked.Increment(ref _quits);
                    quit = true;
                    return null;
                case "CMD" when body.Length > 1:
                    var (accepted, reply) = Command(body);
                    _commands.Add(new CriCommand(body[1], string.Join(' ', body[2..]), accepted));
                    return reply;
                default:
                    _commands.Add(new CriCommand(body[0], string.Join(' ', body[1..]), false));
                    return null;
            }
        }
    }

    private (bool Accepted, string? Reply) Command(string[] body)
    {
        var args = body[2..];
        switch (body[1])
        {
            case "GetVersion":
                return (true, "VERSION " + Version);
            case "Override" when args.Length == 1 && Num(args[0], out var ovr) && ovr is >= 0 and <= 100:
                _override = ovr;
                return (true, null);
            case "SetActive" when args.Length == 1 && bool.TryParse(args[0], out var active):
                _active = active;
                if (!active) StopMotion();
                return (true, null);
            case "GSIG" when args.Length == 2 && int.TryParse(args[0], out var index) && index is >= 0 and < GlobalSignalCount
                                && bool.TryParse(args[1], out var on):
                _gsig[index] = on;
                return (true, null);
            case "DOUT" when args.Length == 2 && int.TryParse(args[0], out var number) && number is >= 1 and <= 64
                                && bool.TryParse(args[1], out var set):
                _dout = set ? _dout | 1UL << (number - 1) : _dout & ~(1UL << (number - 1));
                return (true, null);
            case "Move" when args.Length == 11 && args[0] == "Joint" && Nums(args[1..], out var j):
                if (!CanMove() || !(j[9] > 0 && j[9] <= 100)) return (false, null);
                Array.Copy(j, _jointTarget, JointCount + ExternalAxisCount);
                _jointSpeed = MaxJointSpeed * j[9] / 100;
                _movingJoint = true; _movingCart = false; _mode = "joint";
                return (true, null);
            case "Move" when args.Length == 12 && args[0] == "Cart" && args[11] == "#base" && Nums(args[1..11], out var c):
                if (!CanMove() || !(c[9] > 0)) return (false, null);
                Array.Copy(c, _poseTarget, 6);
                _cartSpeed = c[9];
                _movingCart = true; _movingJoint = false; _mode = "cartbase";
                return (true, null);
            default:
                return (false, null);
        }
    }

    private bool CanMove() => _active && !_estop;

    private void StopMotion()
    {
        Array.Copy(_joints, _jointTarget, _joints.Length);
        Array.Copy(_pose, _poseTarget, _pose.Length);
        _movingJoint = _movingCart = false;
    }

    private async Task CycleLoopAsync()
    {
        using var timer = new PeriodicTimer(TimeSpan.FromMilliseconds(_statusIntervalMs));
        long last = Environment.TickCount64;
        try
        {
            while (await timer.WaitForNextTickAsync(_stop.Token))
            {
                long now = Environment.TickCount64;
                string status;
                bool arrived;
                lock (_gate)
                {
                    arrived = Step((now - last) / 1000.0, now);
                    status = Status();
                }
                last = now;
                if (_silent) continue;
                // the status that shows the arrival goes out before the execution end
                await BroadcastAsync(Frame(status));
                if (arrived) await BroadcastAsync(Frame("EXECEND"));
            }
        }
        catch { }
    }

    /// <summary>Advances the motion by <paramref name="dt"/> seconds; true when a move arrived.</summary>
    private bool Step(double dt, long now)
    {
        if ((_movingJoint || _movingCart) && AliveTimeoutMs > 0 && now - _lastReceivedTicks > AliveTimeoutMs)
        {
            StopMotion();
            _watchdogStops++;
            return false;
        }
        // Each tick advances the motion by a fixed step for the elapsed time, so a move starts and
        // stops at full speed with no acceleration or deceleration ramp. A physical arm cannot do
        // that.
        double scale = _override / 100 * dt;
        // Joint moves change only the joint values, and Cartesian moves change only the pose. No
        // kinematics links the two, so after a joint move Pose keeps its old value. On a real
        // robot, both describe the same arm and change together.
        if (_movingJoint)
        {
            bool done = true;
            for (int i = 0; i < _joints.Length; i++)
                done &= Toward(ref _joints[i], _jointTarget[i], _jointSpeed * scale);
            if (done) { _movingJoint = false; _movesFinished++; return true; }
        }
        else if (_movingCart)
        {
            double dist = Math.Sqrt(Sq(_poseTarget[0] - _pose[0]) + Sq(_poseTarget[1] - _pose[1]) + Sq(_poseTarget[2] - _pose[2]));
            double turn = Math.Max(Math.Abs(_poseTarget[3] - _pose[3]), Math.Max(Math.Abs(_poseTarget[4] - _pose[4]), Math.Abs(_poseTarget[5] - _pose[5])));
            double fraction = Math.Min(1, Math.Min(dist > 0 ? _cartSpeed * scale / dist : 1, turn > 0 ? CartRotationSpeed * scale / turn : 1));
            if (fraction >= 1)
            {
                Array.Copy(_poseTarget, _pose, 6);
                _movingCart = false; _movesFinished++;
                return true;
            }
            for (int i = 0; i < 6; i++) _pose[i] += (_poseTarget[i] - _pose[i]) * fraction;
        }
        return false;
    }

    private static double Sq(double v) => v * v;

    private static bool Toward(ref double value, double target, double step)
    {
        if (Math.Abs(target - value) <= step) { value = target; return true; }
        value += Math.Sign(target - value) * step;
        return false;
    }

    private string Status()
    {
        var sb = new StringBuilder("STATUS MODE ").Append(_mode);
        sb.Append(" POSJOINTSETPOINT"); foreach (var v in _jointTarget) sb.Append(' ').Append(F(v));
        sb.Append(" POSJOINTCURRENT"); foreach (var v in _joints) sb.Append(' ').Append(F(v));
        sb.Append(" POSCARTROBOT"); foreach (var v in _pose) sb.Append(' ').Append(F(v));
        sb.Append(" OVERRIDE ").Append(F(_override));
        // Nothing ever writes _din, so the DIN field of every STATUS message reads 0. A real
        // controller reports the state of its physical digital inputs here.
        sb.Append(" DIN ").Append(_din.ToString(CultureInfo.InvariantCulture));
        sb.Append(" DOUT ").Append(_dout.ToString(CultureInfo.InvariantCulture));
        sb.Append(" ESTOP ").Append(_estop ? 1 : 0);
        sb.Append(" KINSTATE ").Append(_estop ? 13 : 0);
        sb.Append(" ERROR");
        for (int i = 0; i < JointCount + ExternalAxisCount; i++) sb.Append(_estop ? " estop" : " no_error");
        return sb.ToString();
    }

    private string Frame(string body) =>
        "CRISTART " + (Interlocked.Increment(ref _txCounter) % 10000).ToString(CultureInfo.InvariantCulture) + " " + body + " CRIEND";

    private async Task BroadcastAsync(string text)
    {
        Connection[] clients;
        lock (_clients) clients = _clients.ToArray();
        foreach (var c in clients) await SendAsync(c, text);
    }

    private async Task SendAsync(Connection connection, string text)
    {
        if (!text.StartsWith("CRISTART", StringComparison.Ordinal) && !text.Contains("CRIEND", StringComparison.Ordinal)) text = Frame(text);
        var bytes = Encoding.ASCII.GetBytes(text);
        await connection.SendLock.WaitAsync();
        try { await connection.Tcp.GetStream().WriteAsync(bytes, _stop.Token); }
        catch { }
        finally { connection.SendLock.Release(); }
    }

    private static string F(double v) => v.ToString("0.0###", CultureInfo.InvariantCulture);

    private static bool Num(string text, out double value) =>
        double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out value);

    private static bool Nums(string[] texts, out double[] values)
    {
        values = new double[texts.Length];
        for (int i = 0; i < texts.Length; i++)
            if (!Num(texts[i], out values[i])) return false;
        return true;
    }

    public void Dispose()
    {
        _stop.Cancel();
        _listener.Stop();
        DropClients();
    }
}

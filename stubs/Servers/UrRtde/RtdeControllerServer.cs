// Stand-in for a Universal Robots controller's RTDE port (Real-Time Data Exchange, protocol versions 1 and 2, TCP
// 30004): a robot image whose output recipes are decoded from the setup requests and streamed as data packages
// computed from the image; input data packages are decoded by their recipe and applied to the image.
using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace dalnebex.Stubs.Servers.UrRtde;

/// <summary>An RTDE controller on 127.0.0.1 and a free port over an in-memory robot image.</summary>
public sealed class RtdeControllerServer : IDisposable
{
    public const byte RequestProtocolVersion = (byte)'V';
    public const byte GetUrControlVersion = (byte)'v';
    public const byte TextMessage = (byte)'M';
    public const byte DataPackage = (byte)'U';
    public const byte SetupOutputs = (byte)'O';
    public const byte SetupInputs = (byte)'I';
    public const byte Start = (byte)'S';
    public const byte Pause = (byte)'P';

    /// <summary>
    /// Only these nine output names are known here; any other name gets NOT_FOUND in the setup
    /// reply and no recipe, even where a real controller offers that variable.
    /// </summary>
    private static readonly Dictionary<string, string> OutputTypes = new(StringComparer.Ordinal)
    {
        ["timestamp"] = "DOUBLE", ["actual_q"] = "VECTOR6D", ["target_q"] = "VECTOR6D", ["actual_TCP_pose"] = "VECTOR6D",
        ["actual_digital_input_bits"] = "UINT64", ["actual_digital_output_bits"] = "UINT64",
        ["robot_mode"] = "INT32", ["safety_mode"] = "INT32", ["runtime_state"] = "UINT32",
    };

    /// <summary>
    /// Only the four standard and configurable digital output registers can be set up as inputs;
    /// every other input variable a real controller offers is reported as NOT_FOUND by this stub.
    /// </summary>
    private static readonly Dictionary<string, string> InputTypes = new(StringComparer.Ordinal)
    {
        ["standard_digital_output_mask"] = "UINT8", ["standard_digital_output"] = "UINT8",
        ["configurable_digital_output_mask"] = "UINT8", ["configurable_digital_output"] = "UINT8",
    };

    private readonly TcpListener _listener;
    private readonly CancellationTokenSource _stop = new();
    private readonly List<TcpClient> _clients = new();
    private readonly Dictionary<string, Session> _inputOwners = new(StringComparer.Ordinal);
    private readonly List<string> _log = new();
    private readonly object _gate = new();
    private readonly long _started = Environment.TickCount64;
    private readonly double[] _joints = new double[6];
    private ulong _inputBits, _outputBits;
    private int _robotMode = 7, _safetyMode = 1; // RUNNING, NORMAL
    private uint _runtimeState = 1;              // STOPPED
    private volatile bool _offline;
    private int _connections, _inputPackages, _outputPackages;

    private RtdeControllerServer() => _listener = new TcpListener(IPAddress.Loopback, 0);

    public static RtdeControllerServer StartNew()
    {
        var server = new RtdeControllerServer();
        server._listener.Start();
        _ = server.AcceptLoopAsync();
        return server;
    }

    public string Host => "127.0.0.1";
    public int Port => ((IPEndPoint)_listener.LocalEndpoint).Port;
    public int Connections => Volatile.Read(ref _connections);
    public int InputPackages => Volatile.Read(ref _inputPackages);
    public int OutputPackages => Volatile.Read(ref _outputPackages);

    /// <summary>The requests answered, as "V 2", "O 20 timestamp,actual_q", "I ...", "S", "P".</summary>
    public IReadOnlyList<string> Log { get { lock (_gate) return _log.ToArray(); } }

    /// <summary>Highest protocol version the controller accepts.</summary>
    public ushort MaxProtocolVersion { get; set; } = 2;

    /// <summary>While set, the controller drops every connection and closes new ones at once (a lost robot).</summary>
    public bool Offline
    {
        get => _offline;
        set
        {
            _offline = value;
            if (!value) return;
            lock (_clients)
            {
                foreach (var c in _clients) c.Dispose();
                _clients.Clear();
            }
        }
    }

    /// <summary>Joint angles in radians.</summary>
    public void SetJoint(int index, double radians) { lock (_gate) _joints[index] = radians; }
    public void SetInputBit(int bit, bool on) { lock (_gate) _inputBits = on ? _inputBits | 1UL << bit : _inputBits & ~(1UL << bit); }
    public bool GetOutputBit(int bit) { lock (_gate) return (_outputBits >> bit & 1) != 0; }
    public void SetModes(int robotMode, int safetyMode, uint runtimeState)
    {
        lock (_gate) { _robotMode = robotMode; _safetyMode = safetyMode; _runtimeState = runtimeState; }
    }

    /// <summary>Marks an input variable as controlled by another RTDE client.</summary>
    public void Reserve(string input) { lock (_gate) _inputOwners[input] = new Session(); }

    private sealed class Session
    {
        public ushort Version;
        public readonly Dictionary<byte, (double Hz, string[] Names, string[] Types)> Outputs = new();
        public readonly Dictionary<byte, (string[] Names, string[] Types)> Inputs = new();
        public volatile bool Running;
    }

    private void Record(string line) { lock (_gate) _log.Add(line); }

    private async Task AcceptLoopAsync()
    {
        while (!_stop.IsCancellationRequested)
        {
            TcpClient client;
            try { client = await _listener.AcceptTcpClientAsync(_stop.Token); }
            catch { return; }
            if (_offline) { client.Dispose(); continue; }
            Interlocked.Increment(ref _connections);
            lock (_clients) _clients.Add(client);
            _ = ServeAsync(client);
        }
    }

    private async Task ServeAsync(TcpClient client)
    {
        var session = new Session();
        var sendLock = new SemaphoreSlim(1, 1);
        using var done = CancellationTokenSource.CreateLinkedTokenSource(_stop.Token);
        try
        {
            using (client)
            {
                var stream = client.GetStream();
                async Task Send(byte type, byte[] payload)
                {
                    var package = new byte[3 + payload.Length];
                    BinaryPrimitives.WriteUInt16BigEndian(package, (ushort)package.Length);
                    package[2] = type;
                    payload.CopyTo(package, 3);
                    await sendLock.WaitAsync(done.Token);
                    try { await stream.WriteAsync(package, done.Token); }
                    finally { sendLock.Release(); }
                }
                _ = StreamAsync(session, Send, done.Token);
                var header = new byte[3];
                while (!done.IsCancellationRequested && !_offline)
                {
                    await stream.ReadExactlyAsync(header, done.Token);
                    var payload = new byte[BinaryPrimitives.ReadUInt16BigEndian(header) - 3];
                    await stream.ReadExactlyAsync(payload, done.Token);
                    if (Answer(session, header[2], payload) is { } reply) await Send(header[2], reply);
                }
            }
        }
        catch { }
        finally
        {
            done.Cancel();
            lock (_gate)
                foreach (var name in _inputOwners.Where(o => o.Value == session).Select(o => o.Key).ToList())
                    _inputOwners.Remove(name);
        }
    }

    /// <summary>The reply payload for one request, or null when the request has none (input data packages).</summary>
    private byte[]? Answer(Session s, byte type, byte[] payload)
    {
        switch (type)
        {
            case RequestProtocolVersion:
            {
                var version = BinaryPrimitives.ReadUInt16BigEndian(payload);
                bool ok = version >= 1 && version <= MaxProtocolVersion;
                if (ok) s.Version = version;
                Record("V " + version);
                return [(byte)(ok ? 1 : 0)];
            }
            case GetUrControlVersion:
            {
                // The version reply is fixed, unlike a real controller, which reports its own
                // software: the four big-endian uint32 fields come out as 5, 12, 0 and 0, whatever
                // MaxProtocolVersion is set to.
                var reply = new byte[16];
                BinaryPrimitives.WriteUInt32BigEndian(reply, 5);
                BinaryPrimitives.WriteUInt32BigEndian(reply.AsSpan(4), 12);
                return reply;
            }
            case SetupOutputs:
            {
                double hz = s.Version >= 2 ? BinaryPrimitives.ReadDoubleBigEndian(payload) : 125;
                var names = Encoding.ASCII.GetString(payload, s.Version >= 2 ? 8 : 0, payload.Length - (s.Version >= 2 ? 8 : 0)).Split(',');
                var types = names.Select(n => OutputTypes.GetValueOrDefault(n, "NOT_FOUND")).ToArray();
                Record($"O {hz.ToString(System.Globalization.CultureInfo.InvariantCulture)} {string.Join(',', names)}");
                byte id = 0;
                // Any frequency above 0 and up to 500 Hz is accepted for every session, with no
                // cap from a control rate of its own.
                if (s.Version >= 1 && hz > 0 && hz <= 500 && !types.Contains("NOT_FOUND"))
                {
                    id = (byte)(s.Outputs.Count + s.Inputs.Count + 1);
                    s.Outputs[id] = (hz, names, types);
                }
                return [id, .. Encoding.ASCII.GetBytes(string.Join(',', types))];
            }
            case SetupInputs:
            {
                var names = Encoding.ASCII.GetString(payload).Split(',');
                string[] types;
                lock (_gate)
                    types = names.Select(n => !InputTypes.TryGetValue(n, out var t) ? "NOT_FOUND"
                        : _inputOwners.TryGetValue(n, out var owner) && owner != s ? "IN_USE" : t).ToArray();
                Record("I " + string.Join(',', names));
                byte id = 0;
                if (s.Version >= 1 && types.All(InputTypes.ContainsValue))
                {
                    id = (byte)(s.Outputs.Count + s.Inputs.Count + 1);
                    s.Inputs[id] = (names, types);
                    lock (_gate) foreach (var n in names) _inputOwners[n] = s;
                }
                return [id, .. Encoding.ASCII.GetBytes(string.Join(',', types))];
            }
            case Start:
                Record("S");
                s.Running = s.Outputs.Count > 0 || s.Inputs.Count > 0;
                return [(byte)(s.Running ? 1 : 0)];
            case Pause:
                Record("P");
                s.Running = false;
                return [1];
            case DataPackage:
                if (s.Running && payload.Length >= 1 && s.Inputs.TryGetValue(payload[0], out var recipe)) Apply(recipe.Names, recipe.Types, payload.AsSpan(1));
                return null;
            default:
                Record("? " + (char)type);
                return null;
        }
    }

    /// <summary>Decodes one input package by its recipe and applies the masked digital outputs.</summary>
    private void Apply(string[] names, string[] types, ReadOnlySpan<byte> data)
    {
        if (data.Length != types.Sum(t => t == "UINT8" ? 1 : 0)) return; // every input variable served here is UINT8
        var values = new Dictionary<string, byte>();
        for (int i = 0; i < names.Length; i++) values[names[i]] = data[i];
        lock (_gate)
        {
            ApplyBank(values, "standard_digital_output", 0);
            ApplyBank(values, "configurable_digital_output", 8);
        }
        Interlocked.Increment(ref _inputPackages);
    }

    private void ApplyBank(Dictionary<string, byte> values, string name, int shift)
    {
        if (!values.TryGetValue(name + "_mask", out var mask) || !values.TryGetValue(name, out var value)) return;
        _outputBits = _outputBits & ~((ulong)mask << shift) | (ulong)(value & mask) << shift;
    }

    /// <summary>Sends a data package per output recipe at its frequency while the session runs.</summary>
    private async Task StreamAsync(Session s, Func<byte, byte[], Task> send, CancellationToken ct)
    {
        var next = new Dictionary<byte, long>();
        try
        {
            while (!ct.IsCancellationRequested)
            {
                await Task.Delay(2, ct);
                if (!s.Running) continue;
                foreach (var (id, recipe) in s.Outputs.ToArray())
                {
                    long now = Environment.TickCount64;
                    if (next.TryGetValue(id, out var due) && now < due) continue;
                    next[id] = now + (long)(1000 / recipe.Hz);
                    await send(DataPackage, Package(id, recipe.Names, recipe.Types));
                    Interlocked.Increment(ref _outputPackages);
                }
            }
        }
        catch { }
    }

    private byte[] Package(byte id, string[] names, string[] types)
    {
        var data = new List<byte> { id };
        lock (_gate)
        {
            for (int i = 0; i < names.Length; i++)
            {
                switch (names[i])
                {
                    case "timestamp": Double(data, (Environment.TickCount64 - _started) / 1000.0); break;
                    // target_q repeats the joint image here, so it never differs from actual_q.
                    case "actual_q" or "target_q": foreach (var q in _joints) Double(data, q); break;
                    // The TCP pose is always six zeros; it is not computed from the joint angles.
                    case "actual_TCP_pose": for (int k = 0; k < 6; k++) Double(data, 0); break;
                    case "actual_digital_input_bits": Big(data, _inputBits, 8); break;
                    case "actual_digital_output_bits": Big(data, _outputBits, 8); break;
                    case "robot_mode": Big(data, (ulong)(uint)_robotMode, 4); break;
                    case "safety_mode": Big(data, (ulong)(uint)_safetyMode, 4); break;
                    case "runtime_state": Big(data, _runtimeState, 4); break;
                }
            }
        }
        return data.ToArray();
    }

    private static void Double(List<byte> data, double value) => Big(data, (ulong)BitConverter.DoubleToInt64Bits(value), 8);

    private static void Big(List<byte> data, ulong value, int bytes)
    {
        for (int k = bytes - 1; k >= 0; k--) data.Add((byte)(value >> (8 * k)));
    }

    public void Dispose()
    {
        _stop.Cancel();
        _listener.Stop();
        Offline = true;
    }
}

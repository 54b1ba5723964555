// Stand-in for a RoboDK station's API server (TCP, default port 20500), as the roboDk worker (RoboDkWorker through
// RoboDkClient) talks to it: CMD_START + "1 0" -> READY, then one command per request, each a '\n'-terminated name
// followed by its arguments (lines, 32-bit big-endian ints, 64-bit big-endian item pointers); every answer but
// G_Param's ends with a 32-bit status (0 = ok; 1 = invalid item; 2/3/10-99 carry a message line; 9 = no licence).
// The answers come from a station image: robots (joints), programs (a duration and the joints they drive a robot to),
// station parameters, simulation speed (per mille) and run mode. A running program moves its robot's joints from
// where they were to the program's target over its duration scaled by the simulation speed; Stop halts it there.
// It listens on 127.0.0.1 on a free port (or the port a test names to come back after a loss).
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace dalnebex.Stubs.Servers.RoboDk;

public sealed class RoboDkStationStandIn : IAsyncDisposable
{
    public const int ItemTypeRobot = 2;
    public const int ItemTypeProgram = 8;

    private sealed class Item(ulong pointer, string name, int type)
    {
        public ulong Pointer { get; } = pointer;
        public string Name { get; } = name;
        public int Type { get; } = type;
        public double[] Joints = [];           // robot
        public ulong Robot;                    // program: the robot it drives
        public double[] Target = [];           // program: where it drives the robot
        public double DurationMs;              // program: run time at simulation speed 1.0
        public double[] From = [];
        public double ElapsedMs;               // program: simulated run time so far
        public long LastTick;
        public bool Running;
    }

    private readonly object gate = new();
    private readonly List<Item> items = new();
    private readonly Dictionary<string, string> parameters = new(StringComparer.Ordinal);
    private readonly ConcurrentDictionary<TcpClient, byte> clients = new();
    private readonly ConcurrentQueue<string> commands = new();
    private TcpListener? listener;
    private Task? acceptLoop;
    private ulong nextPointer = 0x7f00_0000_1000;
    private int connections;

    public int Port { get; private set; }
    /// <summary>API connections that completed the handshake.</summary>
    public int Connections => Volatile.Read(ref connections);
    /// <summary>The simulation speed as the wire carries it (per mille of real time).</summary>
    public int SimulationSpeed { get; private set; } = 1000;
    public int RunMode { get; private set; }
    public int ProgramStarts { get; private set; }
    public int ProgramStops { get; private set; }
    /// <summary>Status answered to every command after the handshake instead of running it (e.g. 9: no licence).</summary>
    public int? ForcedStatus { get; set; }
    /// <summary>Every command name received, in order.</summary>
    public IReadOnlyList<string> Commands => commands.ToArray();

    public void AddRobot(string name, params double[] joints)
    {
        lock (gate) items.Add(new Item(nextPointer += 0x40, name, ItemTypeRobot) { Joints = (double[])joints.Clone() });
    }

    /// <summary>A program that drives <paramref name="robot"/> to <paramref name="target"/> in <paramref name="durationMs"/>.</summary>
    public void AddProgram(string name, string robot, double durationMs, params double[] target)
    {
        lock (gate)
        {
            var r = Find(robot, ItemTypeRobot) ?? throw new ArgumentException("no robot " + robot);
            items.Add(new Item(nextPointer += 0x40, name, ItemTypeProgram) { Robot = r.Pointer, Target = (double[])target.Clone(), DurationMs = durationMs });
        }
    }

    public void SetParam(string name, string value) { lock (gate) parameters[name] = value; }
    public string? GetParam(string name) { lock (gate) return parameters.TryGetValue(name, out var v) ? v : null; }

    public double[] Joints(string robot)
    {
        lock (gate) { Advance(); return (double[])Find(robot, ItemTypeRobot)!.Joints.Clone(); }
    }

    public bool IsRunning(string program)
    {
        lock (gate) { Advance(); return Find(program, ItemTypeProgram)!.Running; }
    }

    public void Start(int port = 0)
    {
        listener = new TcpListener(IPAddress.Loopback, port);
        listener.Start();
        Port = ((IPEndPoint)listener.LocalEndpoint).Port;
        acceptLoop = AcceptAsync(listener);
    }

    /// <summary>The station goes away: every API connection is cut (the listener stays).</summary>
    public void DropConnections()
    {
        foreach (var c in clients.Keys)
        {
            try { c.Client?.Close(0); } catch (ObjectDisposedException) { }    // a reset, as when the station dies
            c.Dispose();
        }
        clients.Clear();
    }

    public async ValueTask DisposeAsync()
    {
        listener?.Stop();
        DropConnections();
        if (acceptLoop != null) { try { await acceptLoop; } catch { } }
    }

    private async Task AcceptAsync(TcpListener l)
    {
        while (true)
        {
            TcpClient client;
            try { client = await l.AcceptTcpClientAsync(); }
            catch { return; }
            clients[client] = 0;
            _ = Task.Run(() => ServeAsync(client));
        }
    }

    private async Task ServeAsync(TcpClient client)
    {
        try
        {
            using var _ = client;
            var stream = client.GetStream();
            var r = new WireReader(stream);
            if (await r.LineAsync() != "CMD_START" || await r.LineAsync() != "1 0") return;
            await stream.WriteAsync(Encoding.UTF8.GetBytes("READY\n"));
            Interlocked.Increment(ref connections);
            while (true)
            {
                var command = await r.LineAsync();
                commands.Enqueue(command);
                var w = new WireWriter();
                await AnswerAsync(command, r, w);
                await stream.WriteAsync(w.ToArray());
            }
        }
        catch (Exception ex) when (ex is IOException or SocketException or ObjectDisposedException or EndOfStreamException) { }
        finally { clients.TryRemove(client, out _); }
    }

    private async Task AnswerAsync(string command, WireReader r, WireWriter w)
    {
        switch (command)
        {
            case "S_RunMode":
            {
                int mode = await r.IntAsync();
                if (Forced(w)) return;
                lock (gate) RunMode = mode;
                w.Int(0);
                return;
            }
            case "G_Item2":
            {
                string name = await r.LineAsync();
                int type = await r.IntAsync();
                Item? item;
                lock (gate) item = name.Length == 0 ? items.FirstOrDefault(i => i.Type == type) : Find(name, type);
                w.Item(item?.Pointer ?? 0); w.Int(item?.Type ?? -1);
                if (!Forced(w)) w.Int(0);
                return;
            }
            case "G_Name":
            {
                ulong p = await r.ItemAsync();
                Item? item;
                lock (gate) item = items.FirstOrDefault(i => i.Pointer == p);
                w.Line(item?.Name ?? "");
                if (!Forced(w)) w.Int(item is null ? 1 : 0);
                return;
            }
            case "G_Thetas":
            {
                ulong p = await r.ItemAsync();
                double[] joints;
                bool ok;
                lock (gate)
                {
                    Advance();
                    var robot = items.FirstOrDefault(i => i.Pointer == p && i.Type == ItemTypeRobot);
                    ok = robot is not null;
                    joints = robot?.Joints ?? [];
                }
                w.Int(joints.Length);
                foreach (var j in joints) w.Double(j);
                if (!Forced(w)) w.Int(ok ? 0 : 1);
                return;
            }
            case "G_Param":
            {
                string name = await r.LineAsync();
                lock (gate) w.Line(parameters.TryGetValue(name, out var v) ? v : "UNKNOWN " + name);
                return;
            }
            case "S_Param":
            {
                string name = await r.LineAsync();
                string value = await r.LineAsync();
                if (Forced(w)) return;
                lock (gate) parameters[name] = value;
                w.Int(0);
                return;
            }
            case "SimulateSpeed":
            {
                int speed = await r.IntAsync();
                if (Forced(w)) return;
                lock (gate) { Advance(); SimulationSpeed = speed; }
                w.Int(0);
                return;
            }
            case "RunProg":
            {
                ulong p = await r.ItemAsync();
                if (ForcedStatus is not null) { w.Int(-1); Forced(w); return; }
                lock (gate)
                {
                    Advance();
                    var prog = items.FirstOrDefault(i => i.Pointer == p && i.Type == ItemTypeProgram);
                    if (prog is null) { w.Int(-1); w.Int(1); return; }
                    var robot = items.First(i => i.Pointer == prog.Robot);
                    prog.From = (double[])robot.Joints.Clone();
                    prog.ElapsedMs = 0;
                    prog.LastTick = Stopwatch.GetTimestamp();
                    prog.Running = true;
                    ProgramStarts++;
                    w.Int(prog.Target.Length); w.Int(0);
                }
                return;
            }
            case "Stop":
            {
                ulong p = await r.ItemAsync();
                if (Forced(w)) return;
                lock (gate)
                {
                    Advance();
                    var item = items.FirstOrDefault(i => i.Pointer == p);
                    if (item is null) { w.Int(1); return; }
                    foreach (var prog in items.Where(i => i.Running && (i == item || i.Robot == item.Pointer))) prog.Running = false;
                    ProgramStops++;
                    w.Int(0);
                }
                return;
            }
            case "IsBusy":
            {
                ulong p = await r.ItemAsync();
                bool busy, ok;
                lock (gate)
                {
                    Advance();
                    var item = items.FirstOrDefault(i => i.Pointer == p);
                    ok = item is not null;
                    busy = item is not null && items.Any(i => i.Running && (i == item || i.Robot == item.Pointer));
                }
                w.Int(busy ? 1 : 0);
                if (!Forced(w)) w.Int(ok ? 0 : 1);
                return;
            }
            default:
                // An unknown command: the station answers status 3 with its message; the stream cannot be
                // followed further since the arguments are unknown.
                w.Int(3); w.Line("Unknown command " + command);
                return;
        }
    }

    private bool Forced(WireWriter w)
    {
        if (ForcedStatus is not int status) return false;
        w.Int(status);
        if (status is 2 or 3 or (>= 10 and < 100)) w.Line("Station refused the command (status " + status.ToString(CultureInfo.InvariantCulture) + ")");
        return true;
    }

    private Item? Find(string name, int type) => items.FirstOrDefault(i => i.Type == type && i.Name == name);

    // Moves the running programs on by the time passed, scaled by the simulation speed.
    private void Advance()
    {
        long now = Stopwatch.GetTimestamp();
        foreach (var prog in items.Where(i => i.Running))
        {
            prog.ElapsedMs += (now - prog.LastTick) * 1000.0 / Stopwatch.Frequency * SimulationSpeed / 1000.0;
            prog.LastTick = now;
            var robot = items.First(i => i.Pointer == prog.Robot);
            double f = prog.DurationMs <= 0 ? 1 : Math.Min(1, prog.ElapsedMs / prog.DurationMs);
            for (int a = 0; a < robot.Joints.Length && a < prog.Target.Length && a < prog.From.Length; a++)
                robot.Joints[a] = prog.From[a] + (prog.Target[a] - prog.From[a]) * f;
            if (f >= 1) prog.Running = false;
        }
    }

    private sealed class WireReader(NetworkStream stream)
    {
        private readonly byte[] one = new byte[1];

        public async Task<string> LineAsync()
        {
            var bytes = new List<byte>();
            while (true)
            {
                await FillAsync(one);
                if (one[0] == (byte)'\n') return Encoding.UTF8.GetString(bytes.ToArray());
                bytes.Add(one[0]);
            }
        }

        public async Task<int> IntAsync()
        {
            var b = new byte[4];
            await FillAsync(b);
            return BinaryPrimitives.ReadInt32BigEndian(b);
        }

        public async Task<ulong> ItemAsync()
        {
            var b = new byte[8];
            await FillAsync(b);
            return BinaryPrimitives.ReadUInt64BigEndian(b);
        }

        private async Task FillAsync(byte[] b)
        {
            int got = 0;
            while (got < b.Length)
            {
                int n = await stream.ReadAsync(b.AsMemory(got));
                if (n == 0) throw new EndOfStreamException();
                got += n;
            }
        }
    }

    private sealed class WireWriter
    {
        private readonly MemoryStream buffer = new();
        public void Line(string s) { var b = Encoding.UTF8.GetBytes(s.Replace('\n', ' ') + "\n"); buffer.Write(b); }
        public void Int(int v) { Span<byte> b = stackalloc byte[4]; BinaryPrimitives.WriteInt32BigEndian(b, v); buffer.Write(b); }
        public void Item(ulong v) { Span<byte> b = stackalloc byte[8]; BinaryPrimitives.WriteUInt64BigEndian(b, v); buffer.Write(b); }
        public void Double(double v) { Span<byte> b = stackalloc byte[8]; BinaryPrimitives.WriteDoubleBigEndian(b, v); buffer.Write(b); }
        public byte[] ToArray() => buffer.ToArray();
    }
}

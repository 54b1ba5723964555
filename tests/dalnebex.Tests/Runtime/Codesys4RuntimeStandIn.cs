// Stand-in for the CODESYS 4 runtime Windows service and its service controller (WindowsC4ServiceController):
// Start runs the application installed in <RuntimeDir>/PlcLogic/Application (the Application.ipl image the c4-cli
// stand-in writes) as a Modbus/TCP server on 127.0.0.1 (the FluentModbus stand-in) that holds the build id and a
// cycle counter in its input registers; Stop stops it; Inspect reports the runtime version.
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using dalnebex.Connect.Plc.Codesys4;
using FluentModbus;

namespace dalnebex.Tests.Runtime;

internal sealed class Codesys4RuntimeStandIn(string runtimeDir, Version version) : IServiceController, IDisposable
{
    private sealed class Listener : ITcpClientProvider
    {
        private readonly TcpListener _listener;
        public Listener(int port)
        {
            _listener = new TcpListener(IPAddress.Loopback, port);
            // ReuseAddress lets a stop followed by a start bind the same port again while the old
            // socket is still closing.
            _listener.Server.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            _listener.Start();
        }
        public Task<TcpClient> AcceptTcpClientAsync() => _listener.AcceptTcpClientAsync();
        public void Dispose() => _listener.Stop();
    }

    /// <summary>
    /// Guards _server, _listener, _cycle and Calls; the timer callback takes server.Lock, not this.
    /// </summary>
    private readonly object _gate = new();
    private ModbusTcpServer? _server;
    private Listener? _listener;
    private Timer? _cycle;

    /// <summary>A runtime whose task does not run: the application loads, but its counter stays put.</summary>
    public bool TaskStopped { get; set; }
    public List<string> Calls { get; } = [];
    /// <summary>
    /// True only between a start that found an application image and the next stop.
    /// </summary>
    public bool Running { get { lock (_gate) return _server is not null; } }

    public bool IsAdministrator => true;

    public Task<C4ServiceInfo> InspectAsync(string serviceName, CancellationToken ct) =>
        Task.FromResult(new C4ServiceInfo(Path.Combine(runtimeDir, "CODESYSControlService.exe"), version));

    public Task StopAsync(string serviceName, CancellationToken ct)
    {
        lock (_gate)
        {
            // Every call is recorded, even one that finds nothing running, so tests can assert the
            // exact stop/start order.
            Calls.Add("stop " + serviceName);
            _cycle?.Dispose();
            _server?.Dispose();
            _listener?.Dispose();
            (_cycle, _server, _listener) = (null, null, null);
        }
        return Task.CompletedTask;
    }

    public Task StartAsync(string serviceName, CancellationToken ct)
    {
        lock (_gate)
        {
            Calls.Add("start " + serviceName);
            // A start while already serving changes nothing beyond the recorded call.
            if (_server is not null) return Task.CompletedTask;
            var ipl = Path.Combine(runtimeDir, "PlcLogic", "Application", Codesys4ArtifactContract.IplFileName);
            if (!File.Exists(ipl)) return Task.CompletedTask;     // a runtime with no application serves nothing
            // Every field read below must be present in the image, or GetProperty throws and
            // nothing is started.
            using var image = JsonDocument.Parse(File.ReadAllText(ipl));
            var root = image.RootElement;
            var unit = (byte)root.GetProperty("unitId").GetInt32();
            var buildRegister = root.GetProperty("buildIdRegister").GetInt32();
            var counterRegister = root.GetProperty("counterRegister").GetInt32();
            var server = new ModbusTcpServer();
            _listener = new Listener(root.GetProperty("port").GetInt32());
            server.Start(_listener);
            // The register buffer is shared with the server's request handling, so writes take its
            // lock.
            lock (server.Lock)
                server.GetInputRegisters(unit).SetBigEndian(buildRegister, unchecked((short)root.GetProperty("buildId").GetInt32()));
            _server = server;
            // Ticks every 50 ms from the start. The unchecked add wraps, so 32767 + 1 becomes
            // -32768.
            _cycle = new Timer(_ =>
            {
                // Checked on each tick, so setting TaskStopped freezes the counter while the
                // server keeps answering.
                if (TaskStopped) return;
                lock (server.Lock)
                {
                    var registers = server.GetInputRegisters(unit);
                    registers.SetBigEndian(counterRegister, unchecked((short)(registers.GetBigEndian(counterRegister) + 1)));
                }
            }, null, 0, 50);
        }
        return Task.CompletedTask;
    }

    /// <summary>
    /// The empty service name is recorded as "stop " in Calls.
    /// </summary>
    public void Dispose() => StopAsync("", CancellationToken.None).GetAwaiter().GetResult();
}

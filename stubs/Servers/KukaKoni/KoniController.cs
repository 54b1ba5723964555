// Stand-in for a KUKA KR C controller's KONI TCP port as Connect's KUKA (KSS) worker speaks it: every 1024-byte
// request carries the packed $IN bits (LSB first); the controller answers with 1144 bytes: its packed $OUT bits and
// six little-endian double axis positions (degrees) at offset 1024. A small robot image computes each answer from the
// requests: KRL rules copy inputs to outputs and jog axes while an input is set.
using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;

namespace dalnebex.Stubs.Servers.KukaKoni;

/// <summary>A KONI controller image on 127.0.0.1 and a free port.</summary>
public sealed class KoniController : IDisposable
{
    public const int RequestSize = 1024;
    public const int ResponseSize = 1144;
    public const int AxisOffset = 1024;
    public const int AxisCount = 6;
    public const int Bits = RequestSize * 8;

    private readonly TcpListener _listener;
    private readonly CancellationTokenSource _stop = new();
    private readonly bool[] _in = new bool[Bits + 1];
    private readonly bool[] _out = new bool[Bits + 1];
    private readonly double[] _axes = new double[AxisCount];
    private readonly List<(int Input, int Output)> _mirrors = new();
    private readonly List<(int Input, int Axis, double Step)> _jogs = new();
    private readonly List<TcpClient> _clients = new();
    private readonly object _gate = new();
    private volatile bool _offline;
    private int _connections;
    private long _requests;
    private long _lastAcceptTicks;

    private KoniController() => _listener = new TcpListener(IPAddress.Loopback, 0);

    public static KoniController Start()
    {
        var controller = new KoniController();
        controller._listener.Start();
        _ = controller.AcceptLoop();
        return controller;
    }

    public string Host => "127.0.0.1";
    public int Port => ((IPEndPoint)_listener.LocalEndpoint).Port;
    public int Connections => Volatile.Read(ref _connections);
    public long Requests => Interlocked.Read(ref _requests);

    /// <summary>When the last served connection was accepted (UTC).</summary>
    public DateTime LastAcceptUtc => new(Interlocked.Read(ref _lastAcceptTicks), DateTimeKind.Utc);

    /// <summary>While set, connections are accepted and closed at once (controller not serving KONI).</summary>
    public bool Offline
    {
        get => _offline;
        set => _offline = value;
    }

    /// <summary>$OUT[number] (1-based) as the robot program sets it.</summary>
    public void SetOutput(int number, bool value) { lock (_gate) _out[number] = value; }
    public bool GetOutput(int number) { lock (_gate) return _out[number]; }

    /// <summary>$IN[number] (1-based) as the last request set it.</summary>
    public bool GetInput(int number) { lock (_gate) return _in[number]; }

    /// <summary>Actual position of axis A{number} (1-based), degrees.</summary>
    public void SetAxis(int number, double degrees) { lock (_gate) _axes[number - 1] = degrees; }
    public double GetAxis(int number) { lock (_gate) return _axes[number - 1]; }

    /// <summary>KRL rule, run after each request: $OUT[output] = $IN[input].</summary>
    public void Mirror(int input, int output) { lock (_gate) _mirrors.Add((input, output)); }

    /// <summary>KRL rule, run after each request: while $IN[input], axis A{axis} moves by <paramref name="step"/> degrees.</summary>
    public void Jog(int input, int axis, double step) { lock (_gate) _jogs.Add((input, axis, step)); }

    /// <summary>Closes every open connection (cable pulled); new ones are accepted unless <see cref="Offline"/>.</summary>
    public void DropConnections()
    {
        lock (_gate)
        {
            foreach (var c in _clients) c.Dispose();
            _clients.Clear();
        }
    }

    private async Task AcceptLoop()
    {
        while (!_stop.IsCancellationRequested)
        {
            TcpClient client;
            try { client = await _listener.AcceptTcpClientAsync(_stop.Token); }
            catch { return; }
            if (_offline) { client.Dispose(); continue; }
            Interlocked.Exchange(ref _lastAcceptTicks, DateTime.UtcNow.Ticks);
            Interlocked.Increment(ref _connections);
            lock (_gate) _clients.Add(client);
            _ = Serve(client);
        }
    }

    private async Task Serve(TcpClient client)
    {
        var request = new byte[RequestSize];
        var response = new byte[ResponseSize];
        try
        {
            var stream = client.GetStream();
            while (!_stop.IsCancellationRequested)
            {
                await stream.ReadExactlyAsync(request, _stop.Token);
                Cycle(request, response);
                Interlocked.Increment(ref _requests);
                await stream.WriteAsync(response, _stop.Token);
            }
        }
        catch
        {
            // peer closed, dropped or stopped
        }
        finally
        {
            lock (_gate) _clients.Remove(client);
            client.Dispose();
        }
    }

    /// <summary>One interpolation cycle: take $IN, run the KRL rules, answer $OUT and the axes.</summary>
    private void Cycle(byte[] request, byte[] response)
    {
        lock (_gate)
        {
            for (var n = 1; n <= Bits; n++)
                _in[n] = (request[(n - 1) >> 3] & (1 << ((n - 1) & 7))) != 0;
            foreach (var (input, output) in _mirrors)
                _out[output] = _in[input];
            // Axes move one step per request, so the jog speed follows how often the client polls,
            // unlike a real controller, which moves its axes over time whether or not requests
            // arrive.
            foreach (var (input, axis, step) in _jogs)
                if (_in[input]) _axes[axis - 1] += step;

            Array.Clear(response);
            for (var n = 1; n <= Bits; n++)
                if (_out[n]) response[(n - 1) >> 3] |= (byte)(1 << ((n - 1) & 7));
            for (var i = 0; i < AxisCount; i++)
                BinaryPrimitives.WriteDoubleLittleEndian(response.AsSpan(AxisOffset + i * 8, 8), _axes[i]);
        }
    }

    public void Dispose()
    {
        _stop.Cancel();
        _listener.Stop();
        DropConnections();
    }
}

// Stand-in for a KUKA KR C robot controller running an RSI Ethernet object against a sensor (Connect's KUKA RSI
// server): every interpolation cycle it sends one <Rob> datagram (actual axis positions, digital outputs, analog
// outputs, IPOC time stamp) from 127.0.0.1 to the sensor port and reads the <Sen> reply: the digital inputs
// (ST_DIGIN), analog inputs (ANAIN_E#) and axis corrections (RKorr A#, added to the axes) land in the robot image; the
// IPOC echo is checked against the packet sent.
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;

namespace dalnebex.Stubs.Servers.KukaRsi;

/// <summary>An RSI robot image that plays the controller side on loopback: one cycle per <see cref="Cycle"/> call, or
/// every <see cref="CycleMs"/> on its own thread between <see cref="Run"/> and <see cref="Pause"/>.</summary>
public sealed partial class RsiRobotController : IDisposable
{
    private readonly Socket _socket;
    private readonly IPEndPoint _sensor;
    private readonly string _axisTag;
    private readonly object _gate = new();
    private readonly byte[] _buffer = new byte[64 * 1024];
    private Thread? _thread;
    private volatile bool _running;
    private long _firstAnswerTicks;

    public RsiRobotController(int sensorPort, string axisTag = "AIPos", int axisCount = 6, int analogChannels = 0)
    {
        _sensor = new IPEndPoint(IPAddress.Loopback, sensorPort);
        _axisTag = axisTag;
        Axes = new double[axisCount];
        AnalogOut = new double[analogChannels];
        AnalogIn = new double[analogChannels];
        _socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
        _socket.Bind(new IPEndPoint(IPAddress.Loopback, 0));
    }

    /// <summary>Actual axis positions A1..An (degrees).</summary>
    public double[] Axes { get; }
    /// <summary>$OUT bits sent as ST_DIGOUT.</summary>
    public ulong DigitalOut { get; set; }
    /// <summary>Analog outputs sent as ANAOUT_E1..n.</summary>
    public double[] AnalogOut { get; }
    /// <summary>ST_DIGIN of the last reply.</summary>
    public ulong DigitalIn { get; private set; }
    /// <summary>ANAIN_E1..n of the last reply.</summary>
    public double[] AnalogIn { get; }
    /// <summary>IPOC of the next packet; advances by the cycle each packet.</summary>
    public ulong Ipoc { get; set; } = 1_000_000;
    public int CycleMs { get; set; } = 4;
    public long Sent { get; private set; }
    public long Answered { get; private set; }
    public long IpocMismatches { get; private set; }
    public string? LastReply { get; private set; }

    /// <summary>When the first reply after the last <see cref="Run"/> came (UTC); null before it.</summary>
    public DateTime? FirstAnswerUtc
    {
        get
        {
            var ticks = Interlocked.Read(ref _firstAnswerTicks);
            return ticks == 0 ? null : new DateTime(ticks, DateTimeKind.Utc);
        }
    }

    /// <summary>Starts sending one packet every <see cref="CycleMs"/> (the controller's interpolation cycle).</summary>
    public void Run()
    {
        Pause();
        Interlocked.Exchange(ref _firstAnswerTicks, 0);
        _running = true;
        _thread = new Thread(() =>
        {
            while (_running)
            {
                if (Cycle(Math.Max(200, CycleMs * 5)) != null)
                    Interlocked.CompareExchange(ref _firstAnswerTicks, DateTime.UtcNow.Ticks, 0);
                Thread.Sleep(Math.Max(1, CycleMs));
            }
        }) { IsBackground = true, Name = "RSI robot" };
        _thread.Start();
    }

    /// <summary>Stops sending (the controller left the RSI loop); returns once the last cycle is done.</summary>
    public void Pause()
    {
        _running = false;
        _thread?.Join();
        _thread = null;
    }

    /// <summary>The &lt;Rob&gt; datagram of the current image.</summary>
    public string RobPacket()
    {
        var sb = new StringBuilder("<Rob Type=\"KUKA\">");
        sb.Append('<').Append(_axisTag);
        for (var i = 0; i < Axes.Length; i++)
            sb.Append(CultureInfo.InvariantCulture, $" A{i + 1}=\"{Axes[i]:0.0###}\"");
        sb.Append("/>");
        sb.Append(CultureInfo.InvariantCulture, $"<ST_DIGOUT>{unchecked((long)DigitalOut)}</ST_DIGOUT>");
        for (var i = 0; i < AnalogOut.Length; i++)
            sb.Append(CultureInfo.InvariantCulture, $"<ANAOUT_E{i + 1}>{AnalogOut[i]:0.0#####}</ANAOUT_E{i + 1}>");
        sb.Append(CultureInfo.InvariantCulture, $"<IPOC>{Ipoc}</IPOC></Rob>");
        return sb.ToString();
    }

    /// <summary>Sends one &lt;Rob&gt; packet and takes the reply into the image; the reply text, or null when none came.</summary>
    public string? Cycle(int replyTimeoutMs = 200)
    {
        lock (_gate)
        {
            var ipoc = Ipoc;
            var reply = Exchange(RobPacket(), replyTimeoutMs);
            Ipoc += (ulong)Math.Max(1, CycleMs);
            if (reply == null) return null;
            var echo = IpocRegex().Match(reply);
            if (!echo.Success || echo.Groups[1].Value != ipoc.ToString(CultureInfo.InvariantCulture)) IpocMismatches++;
            var digin = DiginRegex().Match(reply);
            if (digin.Success) DigitalIn = unchecked((ulong)long.Parse(digin.Groups[1].Value, CultureInfo.InvariantCulture));
            foreach (Match m in AnainRegex().Matches(reply))
            {
                var channel = int.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture);
                if (channel >= 1 && channel <= AnalogIn.Length) AnalogIn[channel - 1] = double.Parse(m.Groups[2].Value, CultureInfo.InvariantCulture);
            }
            foreach (Match m in KorrRegex().Matches(reply))
            {
                var axis = int.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture);
                if (axis >= 1 && axis <= Axes.Length) Axes[axis - 1] += double.Parse(m.Groups[2].Value, CultureInfo.InvariantCulture);
            }
            return reply;
        }
    }

    /// <summary>Sends any datagram (e.g. a broken one) and returns the reply text, or null when none came.</summary>
    public string? SendRaw(string datagram, int replyTimeoutMs = 200)
    {
        lock (_gate) return Exchange(datagram, replyTimeoutMs);
    }

    private string? Exchange(string datagram, int replyTimeoutMs)
    {
        _socket.SendTo(Encoding.UTF8.GetBytes(datagram), _sensor);
        Sent++;
        _socket.ReceiveTimeout = Math.Max(1, replyTimeoutMs);
        try
        {
            EndPoint from = new IPEndPoint(IPAddress.Any, 0);
            var n = _socket.ReceiveFrom(_buffer, ref from);
            Answered++;
            LastReply = Encoding.UTF8.GetString(_buffer, 0, n);
            return LastReply;
        }
        catch (SocketException)
        {
            return null; // nobody listening yet, or no answer within the cycle
        }
    }

    public void Dispose()
    {
        Pause();
        _socket.Dispose();
    }

    [GeneratedRegex(@"<IPOC>\s*(\d+)\s*</IPOC>")]
    private static partial Regex IpocRegex();

    [GeneratedRegex(@"<ST_DIGIN>\s*(-?\d+)\s*</ST_DIGIN>")]
    private static partial Regex DiginRegex();

    [GeneratedRegex(@"<ANAIN_E(\d+)>\s*([-0-9.eE+]+)\s*</ANAIN_E\d+>")]
    private static partial Regex AnainRegex();

    [GeneratedRegex(@"<RKorr\s+A(\d+)=""([-0-9.eE+]+)""")]
    private static partial Regex KorrRegex();
}

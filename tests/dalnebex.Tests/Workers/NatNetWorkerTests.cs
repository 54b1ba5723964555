/*
 * Drives NatNetWorker over loopback UDP against a local command server and frames built with
 * NatNetPacketBuilder, then checks the SignalStore, status, LastError, status details and signal
 * issues. A test builds an InterfaceConfig from inline JSON with Interface, creates the worker
 * with Create, and starts it. It waits with Until for the command exchange or the data bind, sends
 * frames from a Sender socket to the configured data port, and stops the worker in finally. The
 * last two tests call NatNetSettings validation, NatNetParser and the packet builder directly,
 * with no sockets.
 */
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using dalnebex.Connect.Config;
using dalnebex.Connect.Core;
using dalnebex.Connect.Protocols.Tracking;
using dalnebex.Connect.Workers;
using Microsoft.Extensions.Logging.Abstractions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;
using static dalnebex.Tests.Core.Wait;

namespace dalnebex.Tests.Workers;

/// <summary>
/// The NatNet worker on loopback: the test is OptiTrack Motive (a command socket that answers Connect with
/// ServerInfo, and frames built with the repo's NatNetPacketBuilder sent to the worker's data port).
/// </summary>
public class NatNetWorkerTests
{
    /// <summary>Stands in for OptiTrack Motive's command port (1510) on loopback: it answers every Connect
    /// request with a ServerInfo naming <see cref="Version"/> (none while that is null) and records the
    /// messages the client sends.</summary>
    private sealed class MotiveStandIn : IDisposable
    {
        /// <summary>
        /// Bound to an ephemeral loopback port, which the test puts into the worker's commandPort.
        /// </summary>
        private readonly UdpClient _command = new(new IPEndPoint(IPAddress.Loopback, 0));
        private readonly CancellationTokenSource _cts = new();
        /// <summary>
        /// Message ids read from the first two little-endian bytes of each datagram the client
        /// sent, in arrival order.
        /// </summary>
        public readonly ConcurrentQueue<ushort> Received = new();
        /// <summary>
        /// Mutable so a test can switch from silence to answering while the worker is retrying.
        /// </summary>
        public (int Major, int Minor)? Version;
        public int CommandPort => ((IPEndPoint)_command.Client.LocalEndPoint!).Port;

        public MotiveStandIn((int, int)? version)
        {
            Version = version;
            // The receive loop runs in the background from construction until Dispose.
            _ = Task.Run(LoopAsync);
        }

        private async Task LoopAsync()
        {
            try
            {
                while (true)
                {
                    var r = await _command.ReceiveAsync(_cts.Token);
                    // Datagrams shorter than the 4-byte header are ignored and not recorded.
                    if (r.Buffer.Length < 4) continue;
                    ushort message = BinaryPrimitives.ReadUInt16LittleEndian(r.Buffer);
                    Received.Enqueue(message);
                    // Only Connect gets a reply, sent back to the sender's endpoint, and only
                    // while Version is set; with null, discovery by the client gets no answer.
                    if (message == NatNetParser.Connect && Version is { } v)
                        await _command.SendAsync(NatNetPacketBuilder.ServerInfo(v.Major, v.Minor), r.RemoteEndPoint, _cts.Token);
                }
            }
            catch (OperationCanceledException) { }
            catch (ObjectDisposedException) { }
        }

        public void Dispose()
        {
            // Cancelling first and then disposing the socket ends a pending receive either way,
            // and the loop treats both as a quiet exit.
            _cts.Cancel();
            _command.Dispose();
        }
    }

    /// <summary>The interface as the configuration file holds it, read as ConfigStore reads it.</summary>
    private static InterfaceConfig Interface(int commandPort, int dataPort, string version, string natnet = "", string signals = "") =>
        JsonConvert.DeserializeObject<InterfaceConfig>($$"""
            {
              "id": "nn1", "type": "natnet", "updateCycleMs": 5, "reconnectDelaySec": 1,
              "natNet": { "serverAddress": "127.0.0.1", "commandPort": {{commandPort}}, "multicastGroup": "", "dataPort": {{dataPort}},
                          "localInterface": "127.0.0.1", "bitstreamVersion": "{{version}}", "bodyIds": [ 7, 3 ] {{natnet}} },
              "signals": [ {{signals}} ]
            }
            """, new JsonSerializerSettings { ObjectCreationHandling = ObjectCreationHandling.Replace })!;

    /// <summary>As WorkerManager.CreateWorker builds it.</summary>
    private static (NatNetWorker Worker, SignalStore Store) Create(InterfaceConfig config)
    {
        var store = new SignalStore(NullLogger<SignalStore>.Instance, () => 1000);
        // The seat gate always allows writes, so write permission never holds back a test.
        var worker = new NatNetWorker(config, store, NullLogger<NatNetWorker>.Instance) { WriteSeatGate = () => true };
        return (worker, store);
    }

    private static UdpClient Sender(string address = "127.0.0.1") => new(new IPEndPoint(IPAddress.Parse(address), 0));

    private static int FreePort()
    {
        // A throwaway socket learns a free port, released when it is disposed at return.
        using var probe = Sender();
        return ((IPEndPoint)probe.Client.LocalEndPoint!).Port;
    }

    /// <summary>
    /// StatusDetails becomes a JObject so fields such as Bitstream, Exporter, ForeignPackets and
    /// Rejected can be read by name.
    /// </summary>
    private static JObject Details(NatNetWorker worker) => JObject.FromObject(worker.StatusDetails!);

    [Theory]
    [InlineData(3, 1)]
    [InlineData(4, 0)]
    [InlineData(4, 1)]
    public async Task FramesArriveAsRigidBodySignals_ForEachSupportedVersion(int major, int minor)
    {
        // A null version never answers Connect, which does not matter here because the bitstream
        // is configured explicitly.
        using var motive = new MotiveStandIn(null);
        using var data = Sender();
        var dataPort = FreePort();
        var config = Interface(motive.CommandPort, dataPort, $"{major}.{minor}");
        var (worker, store) = Create(config);
        var to = new IPEndPoint(IPAddress.Loopback, dataPort);
        try
        {
            await worker.StartAsync(CancellationToken.None);
            // unicast: the client says Connect on the command port and keeps the session alive from there
            await Until(() => motive.Received.Contains(NatNetParser.Connect) && motive.Received.Contains((ushort)10), "Connect and keep-alive");
            // Frames are sent only after IsListening, so the data socket is bound to receive them.
            await Until(() => worker.IsListening, "the data bind");
            // Before any frame the store holds exactly the auto signals derived from the config.
            Assert.Equal(AutoSignalRegistry.AutoSignalNames(config).OrderBy(n => n), store.GetAllNames().OrderBy(n => n));

            // body ids 3 and 7 (configured as Body2 and Body1), 11 not configured; metres -> millimetres
            var frame = NatNetPacketBuilder.Frame(major, minor, 1234, new[]
            {
                new NatNetBodySample(3, 0.1f, 0.2f, 0.3f, 0, 0.6f, 0, 0.8f),
                new NatNetBodySample(11, 9, 9, 9),
                new NatNetBodySample(7, -1.5f, 2f, 0.25f, Valid: false),
            }, timestamp: 12.5);
            await data.SendAsync(frame, to);
            // Frame counter 1234 marks that this frame was applied, so the per-body checks below
            // see its values.
            await Until(() => worker.Status == WorkerStatus.Connected && store.GetInt("nn1_FrameCounter") == 1234, "the frame");
            Assert.True(store.GetBool("nn1_Body2.Valid"));
            // 0.1 m times 1000 gives 100 mm, checked to three decimals.
            Assert.Equal(100f, store.GetFloat("nn1_Body2.X"), 3);
            Assert.Equal(200f, store.GetFloat("nn1_Body2.Y"), 3); // Y-up source: no swap
            Assert.Equal(300f, store.GetFloat("nn1_Body2.Z"), 3);
            // Quaternion components pass through unscaled.
            Assert.Equal(0.6f, store.GetFloat("nn1_Body2.Qy"), 5);
            Assert.Equal(0.8f, store.GetFloat("nn1_Body2.Qw"), 5);
            Assert.Equal("PLCOutputFloat", store.GetType("nn1_Body2.X"));
            Assert.False(store.GetBool("nn1_Body1.Valid")); // tracking lost for id 7
            Assert.Equal("Int", store.GetType("nn1_FrameCounter"));

            var details = Details(worker);
            Assert.Equal($"{major}.{minor}", (string)details["Bitstream"]!);
            // Exporter is the endpoint the frames came from, the Sender's bound address and port.
            Assert.Equal(((IPEndPoint)data.Client.LocalEndPoint!).ToString(), (string)details["Exporter"]!);
            Assert.Empty(worker.SignalIssues);
        }
        finally
        {
            await worker.StopAsync(CancellationToken.None);
        }
        // After StopAsync the pose is marked invalid instead of keeping the last frame's value.
        Assert.False(store.GetBool("nn1_Body2.Valid"));
    }

    [Fact]
    public async Task Auto_AdoptsTheAdvertisedVersion_NoAnswerIsRetried_AnUnsupportedOneParks()
    {
        // no ServerInfo at first: the attempt fails and is retried after the back-off
        using var motive = new MotiveStandIn(null);
        using var data = Sender();
        var dataPort = FreePort();
        // The bitstream is auto, so the worker has to learn the version from a ServerInfo reply
        // before it binds for data.
        var (worker, store) = Create(Interface(motive.CommandPort, dataPort, "auto", """, "timeoutMs": 1000"""));
        try
        {
            await worker.StartAsync(CancellationToken.None);
            await Until(() => worker.Status == WorkerStatus.Error, "the failed discovery");
            Assert.Equal("no NatNet ServerInfo received; configure Bitstream explicitly or check the firewall", worker.LastError);
            // With no answer yet, the details show discovering instead of a version.
            Assert.Equal("discovering", (string)Details(worker)["Bitstream"]!);

            // From here Connect is answered with 4.0, which the retry after the 1 s back-off
            // should adopt.
            motive.Version = (4, 0);
            await Until(() => worker.IsListening, "the retried discovery");
            Assert.Equal("4.0", (string)Details(worker)["Bitstream"]!);
            await data.SendAsync(NatNetPacketBuilder.Frame(4, 0, 5, new[] { new NatNetBodySample(7, 1, 2, 3) }), new IPEndPoint(IPAddress.Loopback, dataPort));
            await Until(() => store.GetBool("nn1_Body1.Valid") && worker.Status == WorkerStatus.Connected, "the 4.0 frame");
            // 1 m on X gives 1000 mm, showing the adopted 4.0 layout decodes.
            Assert.Equal(1000f, store.GetFloat("nn1_Body1.X"));
        }
        finally
        {
            await worker.StopAsync(CancellationToken.None);
        }

        // a server advertising 3.0 is a configuration error: reported, not retried
        using var old = new MotiveStandIn((3, 0));
        // AUTO in upper case is accepted the same as auto.
        var (parked, _) = Create(Interface(old.CommandPort, FreePort(), "AUTO"));
        try
        {
            await parked.StartAsync(CancellationToken.None);
            await Until(() => parked.LastError == "unsupported NatNet version 3.0", "the version refusal");
            Assert.Equal(WorkerStatus.Error, parked.Status);
            // Waiting past the 1 s reconnectDelaySec shows an unsupported version parks the worker
            // instead of retrying.
            await Task.Delay(1500); // longer than the back-off: still one Connect only
            Assert.Equal(1, old.Received.Count(m => m == NatNetParser.Connect));
        }
        finally
        {
            await parked.StopAsync(CancellationToken.None);
        }
    }

    [Fact]
    public async Task StaleForeignAndMalformedData_AreReportedAndRecover()
    {
        using var motive = new MotiveStandIn(null);
        using var data = Sender();
        // Its packets come from an address other than the configured server.
        using var stranger = Sender("127.0.0.2");
        var dataPort = FreePort();
        // A 150 ms timeout keeps the stale check quick; the manual signal addresses body7.X, which
        // conflicts with the auto signals.
        var (worker, store) = Create(Interface(motive.CommandPort, dataPort, "4.1", """, "timeoutMs": 150""",
            """{ "name": "manual", "protocolAddress": "body7.X", "type": "Float" }"""));
        var to = new IPEndPoint(IPAddress.Loopback, dataPort);
        // Frames for body 7 only, differing just in the frame counter.
        byte[] Frame(int n) => NatNetPacketBuilder.Frame(4, 1, n, new[] { new NatNetBodySample(7, 1, 2, 3) });
        try
        {
            await worker.StartAsync(CancellationToken.None);
            await Until(() => worker.IsListening, "the data bind");
            // The manual signal's conflict is the only issue before any data arrives.
            var manual = Assert.Single(worker.SignalIssues);
            Assert.Equal(("manual", SignalIssueKind.ConfigConflict), (manual.Signal, manual.Kind));

            // a packet from another host than the server is dropped
            await stranger.SendAsync(Frame(99), to);
            // The foreign frame is counted but not applied; the JObject holds the count as a long.
            await Until(() => (long)Details(worker)["ForeignPackets"]! == 1, "the foreign packet");
            // With no accepted frame yet, the worker stays in Starting.
            Assert.Equal(WorkerStatus.Starting, worker.Status);

            await data.SendAsync(Frame(1), to);
            await Until(() => store.GetBool("nn1_Body1.Valid"), "the first frame");

            // silence longer than TimeoutMs: stale, poses invalid; the next frame recovers
            await Until(() => worker.Status == WorkerStatus.Stale, "the stale watchdog");
            Assert.Equal("no complete frame for 150 ms", worker.LastError);
            Assert.False(store.GetBool("nn1_Body1.Valid"));
            await data.SendAsync(Frame(2), to);
            await Until(() => worker.Status == WorkerStatus.Connected && store.GetBool("nn1_Body1.Valid"), "the recovery");
            Assert.Equal(2, store.GetInt("nn1_FrameCounter"));

            // a truncated frame is rejected and named on the frame signal
            var broken = Frame(3);
            await data.SendAsync(broken.AsMemory(0, broken.Length - 1), to);
            // Two issues now: the earlier config conflict plus the parse error.
            await Until(() => worker.SignalIssues.Count == 2, "the parse issue");
            var parse = worker.SignalIssues.Single(i => i.Kind == SignalIssueKind.ParseError);
            Assert.Equal(("nn1_FrameCounter", "tracking.natnet.malformedFrametracking.natnet.payloadLength"), (parse.Signal, parse.Message));
            Assert.Equal(1L, (long)Details(worker)["Rejected"]!);
            // The rejected frame leaves the last good counter, 2, in place.
            Assert.Equal(2, store.GetInt("nn1_FrameCounter"));
        }
        finally
        {
            await worker.StopAsync(CancellationToken.None);
        }
    }

    [Fact]
    public async Task InvalidSettings_AreAConfigurationError_BeforeAnySocket()
    {
        using var motive = new MotiveStandIn((4, 1));
        var (worker, store) = Create(Interface(motive.CommandPort, FreePort(), "3.0"));
        // Preflight reports the error without starting the worker.
        Assert.Equal("Unsupported BitstreamVersion: 3.0", worker.PreflightConfigurationError());
        try
        {
            await worker.StartAsync(CancellationToken.None);
            await Until(() => worker.LastError == "Unsupported BitstreamVersion: 3.0", "the configuration error");
            Assert.Equal(WorkerStatus.Error, worker.Status);
            Assert.False(worker.IsListening);
            // No datagram reached the command port and no signal was registered, so the worker
            // stopped before opening sockets or creating auto signals.
            Assert.Empty(motive.Received);
            Assert.Empty(store.GetAllNames());
        }
        finally
        {
            await worker.StopAsync(CancellationToken.None);
        }

        // An interface with no natNet object at all.
        var missing = JsonConvert.DeserializeObject<InterfaceConfig>("""{ "id": "nn2", "type": "natnet" }""")!;
        Assert.Equal("NatNet configuration is missing", Create(missing).Worker.PreflightConfigurationError());
    }

    [Fact]
    public void Settings_ValidationRules_AndTheProtocolConstants()
    {
        // Applies one change to default settings and returns the validation message, null when
        // valid.
        static string? Check(Action<NatNetSettings> change)
        {
            var s = new NatNetSettings();
            change(s);
            return s.ValidationError();
        }

        // the defaults are Motive's: command 1510, multicast 239.255.42.99:1511, bitstream 4.1, Y-up
        var d = new NatNetSettings();
        Assert.Equal((1510, "239.255.42.99", 1511, "4.1", TrackingUpAxis.Y, 3000),
            (d.CommandPort, d.MulticastGroup, d.DataPort, d.BitstreamVersion, d.SourceUpAxis, d.TimeoutMs));
        Assert.Null(d.ValidationError());

        // every named version is one the parser and the packet builder read; AUTO is not a version
        foreach (var v in new[] { NatNetProtocol.DefaultBitstreamVersion, NatNetProtocol.V40BitstreamVersion, NatNetProtocol.V33BitstreamVersion })
        {
            Assert.Null(Check(s => s.BitstreamVersion = v));
            var parts = v.Split('.').Select(int.Parse).ToArray();
            Assert.True(new NatNetVersion(parts[0], parts[1]).Supported);
            // Each named version also parses an empty frame built for it, so constants, builder
            // and parser agree.
            Assert.True(NatNetParser.Parse(NatNetPacketBuilder.Frame(parts[0], parts[1], 1, Array.Empty<NatNetBodySample>()),
                new NatNetVersion(parts[0], parts[1]), new Dictionary<int, int>(), new TrackingFrame(0, 0), out _));
        }
        Assert.False(new NatNetVersion(3, 0).Supported);
        Assert.False(new NatNetVersion(4, 2).Supported);

        Assert.Equal("CommandPort and DataPort must each be in 1..65535.", Check(s => s.DataPort = 0));
        Assert.Equal("CommandPort and DataPort must each be in 1..65535.", Check(s => s.CommandPort = 65536));
        Assert.Equal("ServerAddress must be an IP address.", Check(s => s.ServerAddress = "motive.local"));
        // An IPv6 address is rejected even though it parses as an IP address.
        Assert.Equal("ServerAddress must be an IP address.", Check(s => s.ServerAddress = "::1"));
        // auto matches regardless of case and fails with the default ServerAddress; the next check
        // passes it once a valid address is set.
        Assert.StartsWith("BitstreamVersion \"AUTO\" requires a valid ServerAddress", Check(s => s.BitstreamVersion = "Auto"));
        Assert.Null(Check(s => { s.BitstreamVersion = "auto"; s.ServerAddress = "10.0.0.5"; }));
        // The version string is not trimmed: a trailing space makes 4.1 unsupported and shows in
        // the message.
        Assert.Equal("Unsupported BitstreamVersion: 4.1 ", Check(s => s.BitstreamVersion = "4.1 "));
        Assert.Equal("Unsupported BitstreamVersion: 2.10", Check(s => s.BitstreamVersion = "2.10"));
        Assert.StartsWith("LocalInterface must be an IP address", Check(s => s.LocalInterface = "eth0"));
        Assert.Equal("MulticastGroup must be an IPv4 multicast address (224.0.0.0/4).", Check(s => s.MulticastGroup = "192.168.1.20"));
        Assert.Equal("MulticastGroup must be an IPv4 multicast address (224.0.0.0/4).", Check(s => s.MulticastGroup = "240.0.0.1"));
        // An empty group is allowed.
        Assert.Null(Check(s => s.MulticastGroup = ""));
        Assert.Equal("BodyIds must be a list of distinct integers.", Check(s => s.BodyIds = new List<int> { 1, 2, 1 }));
        // A null list fails with the same message as duplicates.
        Assert.Equal("BodyIds must be a list of distinct integers.", Check(s => s.BodyIds = null!));
        Assert.Equal("Unsupported SourceUpAxis '7'.", Check(s => s.SourceUpAxis = (TrackingUpAxis)7));
        // The limits are inclusive: 49 fails, 60000 passes.
        Assert.Equal("TimeoutMs must be in the range 50..60000.", Check(s => s.TimeoutMs = 49));
        Assert.Null(Check(s => s.TimeoutMs = 60000));
    }

    [Fact]
    public void Parser_FrameRules()
    {
        // Maps body id to slot: id 7 fills slot 0 and id 3 slot 1; unmapped ids are counted as
        // ignored.
        var slots = new Dictionary<int, int> { [7] = 0, [3] = 1 };
        var frame = new TrackingFrame(2, 0);
        var v41 = new NatNetVersion(4, 1);
        var bodies = new[] { new NatNetBodySample(3, 0.001f, -0.002f, 1f, Qw: 1), new NatNetBodySample(5, 0, 0, 0) };

        // Body 3 fills slot 1 and body 5 is unmapped, so IgnoredIds is 1; slot 0 stays invalid
        // because id 7 is absent.
        Assert.True(NatNetParser.Parse(NatNetPacketBuilder.Frame(4, 1, 77, bodies, 3.25), v41, slots, frame, out var issue));
        Assert.Null(issue);
        Assert.Equal((77u, 3.25, 1, true), (frame.FrameCounter, frame.Timestamp, frame.IgnoredIds, frame.Recognized));
        Assert.False(frame.Bodies[0].Valid);
        // Positions scale by 1000: 0.001 m gives 1 mm, -0.002 gives -2 and 1 gives 1000.
        Assert.Equal(1.0, frame.Bodies[1].X, 4);
        Assert.Equal(-2.0, frame.Bodies[1].Y, 4);
        Assert.Equal(1000.0, frame.Bodies[1].Z, 4);
        Assert.Equal(0.001, frame.Bodies[1].Quality, 6);

        // the bitstream must be the one the frame was written in: a 4.0 frame read as 4.1 has no block sizes
        Assert.False(NatNetParser.Parse(NatNetPacketBuilder.Frame(4, 0, 1, bodies), v41, slots, frame, out issue));
        Assert.StartsWith("tracking.natnet.malformedFrame", issue);
        // A failed parse clears Recognized, so the previous call's frame does not count as read.
        Assert.False(frame.Recognized);

        // length field, non-finite floats, trailing bytes, unsupported versions
        var good = NatNetPacketBuilder.Frame(3, 1, 1, bodies);
        var v31 = new NatNetVersion(3, 1);
        Assert.True(NatNetParser.Parse(good, v31, slots, frame, out _));
        // One byte beyond what the length field at bytes 2..3 declares.
        var longer = good.Concat(new byte[] { 0 }).ToArray();
        Assert.False(NatNetParser.Parse(longer, v31, slots, frame, out issue));
        Assert.Equal("tracking.natnet.malformedFrametracking.natnet.payloadLength", issue);
        // Patching the length field to count the extra byte moves the failure to the end-of-block
        // check.
        BinaryPrimitives.WriteUInt16LittleEndian(longer.AsSpan(2), (ushort)(longer.Length - 4));
        Assert.False(NatNetParser.Parse(longer, v31, slots, frame, out issue));
        Assert.Equal("tracking.natnet.malformedFrametracking.natnet.eofBlock", issue);
        var nan = NatNetPacketBuilder.Frame(3, 1, 1, new[] { new NatNetBodySample(3, float.NaN, 0, 0) });
        // A NaN coordinate fails the whole frame instead of reaching the store.
        Assert.False(NatNetParser.Parse(nan, v31, slots, frame, out issue));
        Assert.Equal("tracking.natnet.malformedFrametracking.natnet.float", issue);
        // A valid 3.1 payload read as 2.9 fails on the version, named in the issue.
        Assert.False(NatNetParser.Parse(good, new NatNetVersion(2, 9), slots, frame, out issue));
        Assert.Equal("tracking.natnet.unsupportedVersion2.9", issue);

        // other messages are not frames and carry no issue
        Assert.False(NatNetParser.Parse(NatNetPacketBuilder.KeepAlive(), v31, slots, frame, out issue));
        Assert.Null(issue);

        // ServerInfo: the NatNet version sits after the 256-byte name and the app version
        Assert.True(NatNetParser.TryServerInfo(NatNetPacketBuilder.ServerInfo(4, 1), out var version));
        Assert.Equal(v41, version);
        // A Connect packet is not ServerInfo, and a ServerInfo advertising 0.0 is rejected.
        Assert.False(NatNetParser.TryServerInfo(NatNetPacketBuilder.Connect(), out _));
        Assert.False(NatNetParser.TryServerInfo(NatNetPacketBuilder.ServerInfo(0, 0), out _));
        // The builder refuses to write a 3.0 frame, in line with 3.0 being unsupported.
        Assert.Throws<ArgumentException>(() => NatNetPacketBuilder.Frame(3, 0, 1, bodies));
    }
}

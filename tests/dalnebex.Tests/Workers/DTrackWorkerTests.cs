/*
 * Tests DTrackWorker and its parsing parts on loopback UDP. The test plays the tracker, building
 * ASCII frames with DTrackPacketBuilder and sending them from its own UdpClient to the port the
 * worker binds. Interface reads a configuration with two bodies, one four-button flystick, a Z up
 * axis and a one second reconnect delay, and lets a test append dtrack settings or manual signals.
 * Create wraps it in a worker whose write gate is always open. The integration tests check signal
 * values, status changes, issues and StatusDetails, while the last two tests call DTrackParser and
 * AxisConvention directly.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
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
/// The DTrack worker on loopback: the test is the ART tracker, sending DTrack ASCII frames built with
/// the repo's DTrackPacketBuilder to the worker's UDP port.
/// </summary>
public class DTrackWorkerTests
{
    /// <summary>The interface as the configuration file holds it, read as ConfigStore reads it.</summary>
    private static InterfaceConfig Interface(int localPort, string dtrack = "", string signals = "") =>
        JsonConvert.DeserializeObject<InterfaceConfig>($$"""
            {
              "id": "dt1", "type": "dtrack", "updateCycleMs": 5, "reconnectDelaySec": 1,
              "dtrack": { "localBindAddress": "127.0.0.1", "localPort": {{localPort}}, "bodyCount": 2, "flystickCount": 1,
                          "buttonCount": 4, "sourceUpAxis": "Z" {{dtrack}} },
              "signals": [ {{signals}} ]
            }
            """, new JsonSerializerSettings { ObjectCreationHandling = ObjectCreationHandling.Replace })!;

    /// <summary>As WorkerManager.CreateWorker builds it.</summary>
    private static (DTrackWorker Worker, SignalStore Store) Create(InterfaceConfig config)
    {
        var store = new SignalStore(NullLogger<SignalStore>.Instance, () => 1000);
        // WriteSeatGate returns true for every write.
        var worker = new DTrackWorker(config, store, NullLogger<DTrackWorker>.Instance) { WriteSeatGate = () => true };
        return (worker, store);
    }

    /// <summary>
    /// Port 0 lets the operating system choose a free loopback port.
    /// </summary>
    private static UdpClient Tracker() => new(new IPEndPoint(IPAddress.Loopback, 0));

    private static int FreePort()
    {
        // Binds a throwaway client to learn an OS-chosen port, then releases it when disposed so
        // the worker can bind it.
        using var probe = Tracker();
        return ((IPEndPoint)probe.Client.LocalEndPoint!).Port;
    }

    /// <summary>
    /// StatusDetails is turned into a JObject so tests can read its fields by name.
    /// </summary>
    private static JObject Details(DTrackWorker worker) => JObject.FromObject(worker.StatusDetails!);

    /// <summary>
    /// The defaults give an identity rotation (qw 1) at full quality 1.
    /// </summary>
    private static DTrackBodySample Body(int id, double x, double y, double z, double qx = 0, double qy = 0, double qz = 0, double qw = 1, double quality = 1) =>
        new(id, quality, x, y, z, qx, qy, qz, qw);

    private static byte[] Frame(uint counter, IEnumerable<DTrackBodySample> bodies, params DTrackFlystickSample[] flysticks)
    {
        // The timestamp is counter/60 seconds; flystick lines are only added when flysticks are
        // given.
        var b = new DTrackPacketBuilder().Begin().Frame(counter).Timestamp(counter / 60.0).Bodies(bodies);
        if (flysticks.Length > 0) b.Flysticks(flysticks);
        return b.ToBytes();
    }

    [Fact]
    public async Task FramesArriveAsBodyAndFlystickSignals_WithFrameCounterAndPressCounts()
    {
        using var tracker = Tracker();
        var port = FreePort();
        var config = Interface(port);
        var (worker, store) = Create(config);
        var to = new IPEndPoint(IPAddress.Loopback, port);
        try
        {
            await worker.StartAsync(CancellationToken.None);
            await Until(() => worker.IsListening, "the bind");
            Assert.Equal(WorkerStatus.Starting, worker.Status); // connected only once the tracker speaks

            // every registered signal is one AutoSignalRegistry names (and the other way round)
            Assert.Equal(AutoSignalRegistry.AutoSignalNames(config).OrderBy(n => n), store.GetAllNames().OrderBy(n => n));
            // Per-button press counters are registered as well; names count from 1 while tracker
            // ids start at 0.
            Assert.Contains("dt1_Flystick1.Button4.Count", store.GetAllNames());

            // body 0 in a Z-up room at (100, 200, 300) mm turned 90° about Z; body 1 not tracked
            var s = Math.Sqrt(0.5);
            // The flystick's buttons 0b0101 hold buttons 1 and 3, and body 1's quality of -1 marks
            // it untracked.
            var fly = new DTrackFlystickSample(Body(0, 10, 20, 30), Buttons: 0b0101, ButtonCount: 4, JoyX: 0.5, JoyY: -0.25);
            await tracker.SendAsync(Frame(42, new[] { Body(0, 100, 200, 300, 0, 0, s, s), Body(1, 1, 2, 3, quality: -1) }, fly), to);
            // Status turns Connected only on the first frame, and FrameCounter 42 shows the frame
            // was applied.
            await Until(() => worker.Status == WorkerStatus.Connected && store.GetInt("dt1_FrameCounter") == 42, "the first frame");

            // Body id 0 is published under the name Body1.
            Assert.True(store.GetBool("dt1_Body1.Valid"));
            Assert.Equal(100f, store.GetFloat("dt1_Body1.X"), 3);
            Assert.Equal(300f, store.GetFloat("dt1_Body1.Y"), 3);  // Z-up -> Y-up: y = z
            Assert.Equal(-200f, store.GetFloat("dt1_Body1.Z"), 3); //              z = -y
            Assert.Equal(0f, store.GetFloat("dt1_Body1.Qx"), 4);    // (qx, qy, qz) -> (qx, qz, -qy)
            Assert.Equal((float)s, store.GetFloat("dt1_Body1.Qy"), 4);
            Assert.Equal(0f, store.GetFloat("dt1_Body1.Qz"), 4);
            Assert.Equal((float)s, store.GetFloat("dt1_Body1.Qw"), 4);
            // Pose values are registered as PLCOutputFloat signals.
            Assert.Equal("PLCOutputFloat", store.GetType("dt1_Body1.X"));
            // Body id 1 is Body2 and had quality -1, so it reads invalid.
            Assert.False(store.GetBool("dt1_Body2.Valid"));

            Assert.True(store.GetBool("dt1_Flystick1.Valid"));
            // The flystick pose gets the same axis swap, so its z of 30 becomes Y.
            Assert.Equal(30f, store.GetFloat("dt1_Flystick1.Y"), 3);
            // Bits 0 and 2 of 0b0101 set Button1 and Button3.
            Assert.True(store.GetBool("dt1_Flystick1.Button1"));
            Assert.False(store.GetBool("dt1_Flystick1.Button2"));
            Assert.True(store.GetBool("dt1_Flystick1.Button3"));
            Assert.Equal(0.5f, store.GetFloat("dt1_Flystick1.JoyX"));
            Assert.Equal(-0.25f, store.GetFloat("dt1_Flystick1.JoyY"));

            // buttons 1+3 -> 2+3: button 2 rises once; held buttons of the first frame are the baseline
            await tracker.SendAsync(Frame(43, new[] { Body(0, 100, 200, 300) }, fly with { Buttons = 0b0110 }), to);
            await Until(() => store.GetInt("dt1_FrameCounter") == 43, "the second frame");
            Assert.Equal(1, store.GetInt("dt1_Flystick1.Button2.Count"));
            Assert.Equal(0, store.GetInt("dt1_Flystick1.Button1.Count"));
            Assert.Equal(0, store.GetInt("dt1_Flystick1.Button3.Count"));
            // A release and then a press in separate frames give button 2 a second rising edge: 0
            // followed by 0b0010.
            await tracker.SendAsync(Frame(44, new[] { Body(0, 100, 200, 300) }, fly with { Buttons = 0 }), to);
            await tracker.SendAsync(Frame(45, new[] { Body(0, 100, 200, 300) }, fly with { Buttons = 0b0010 }), to);
            await Until(() => store.GetInt("dt1_Flystick1.Button2.Count") == 2, "the second press");

            var details = Details(worker);
            // With no timeoutMs in the config the watchdog limit reads 1000; updateRateHz is null
            // here.
            Assert.Equal(1000, (int)details["timeoutMs"]!);
            Assert.Null(details["updateRateHz"]);
            // remote holds the endpoint of the last sender.
            Assert.Equal(((IPEndPoint)tracker.Client.LocalEndPoint!).ToString(), (string)details["remote"]!);
            // All four frames were counted.
            Assert.Equal(4, (long)details["packetsReceived"]!);
            Assert.Empty(worker.SignalIssues);
        }
        finally
        {
            await worker.StopAsync(CancellationToken.None);
        }
        Assert.False(store.GetBool("dt1_Body1.Valid")); // a stopped interface leaves no pose valid
    }

    [Fact]
    public async Task SilentTracker_GoesStaleWithTheLastSender_AndTheNextFrameRecovers()
    {
        using var tracker = Tracker();
        var port = FreePort();
        // timeoutMs 150 makes the watchdog fire soon after the single frame.
        var (worker, store) = Create(Interface(port, """, "timeoutMs": 150"""));
        var to = new IPEndPoint(IPAddress.Loopback, port);
        try
        {
            await worker.StartAsync(CancellationToken.None);
            await Until(() => worker.IsListening, "the bind");
            await tracker.SendAsync(Frame(1, new[] { Body(0, 1, 2, 3) }), to);
            await Until(() => store.GetBool("dt1_Body1.Valid"), "the first frame");

            // Without further frames the watchdog marks the worker Stale, clears Valid and names
            // the last sender in LastError.
            await Until(() => worker.Status == WorkerStatus.Stale, "the watchdog");
            Assert.False(store.GetBool("dt1_Body1.Valid"));
            Assert.Equal($"no tracking data within 150 ms (last sender {tracker.Client.LocalEndPoint})", worker.LastError);
            Assert.True((bool)Details(worker)["stale"]!);

            // Any new frame recovers the worker: Status is Connected again, LastError clears and
            // the pose is valid.
            await tracker.SendAsync(Frame(2, new[] { Body(0, 1, 2, 3) }), to);
            await Until(() => worker.Status == WorkerStatus.Connected && store.GetBool("dt1_Body1.Valid"), "the recovery");
            Assert.Null(worker.LastError);
            Assert.Equal(2, store.GetInt("dt1_FrameCounter"));
        }
        finally
        {
            await worker.StopAsync(CancellationToken.None);
        }
    }

    [Fact]
    public async Task BadLinesUnknownIdsAndManualSignalsBecomeIssues_ABusyPortIsRetriedWithBackOff()
    {
        using var tracker = Tracker();
        // A bound UDP socket holds the port so that the worker's first bind fails.
        var blocker = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
        blocker.Bind(new IPEndPoint(IPAddress.Loopback, 0));
        var port = ((IPEndPoint)blocker.LocalEndPoint!).Port;
        var (worker, store) = Create(Interface(port, "",
            """{ "name": "manual", "protocolAddress": "6d 0", "type": "Float" }"""));
        var to = new IPEndPoint(IPAddress.Loopback, port);
        try
        {
            await worker.StartAsync(CancellationToken.None);
            await Until(() => worker.Status == WorkerStatus.Error, "the bind failure");
            Assert.Contains($"UDP port {port} is already in use", worker.LastError);
            // Before any frame arrives, the manual signal is the only issue.
            var issue = Assert.Single(worker.SignalIssues);
            Assert.Equal(("manual", "unsupported"), (issue.Signal, issue.Kind));

            blocker.Dispose(); // the next attempt after the back-off binds
            // reconnectDelaySec 1 sets the back-off before the bind is retried.
            await Until(() => worker.IsListening, "the retried bind");

            // a frame counter, a broken 6d line, a body id beyond BodyCount and an unknown keyword
            var frame = new DTrackPacketBuilder().Begin().Frame(7)
                .Raw("6d 1 [0 1.0][1 2 3][1 0 0 0 1 0 0 0 nan]")
                .Raw("3d 1 [0 1.0][1 2 3]")
                .Bodies(new[] { Body(5, 1, 2, 3) }).ToBytes();
            await tracker.SendAsync(frame, to);
            // Three issues: the manual signal, the parse error and the body id 5 beyond BodyCount
            // 2; the 3d line is an unknown keyword and adds none.
            await Until(() => worker.SignalIssues.Count == 3, "the frame issues");
            // The frame counter is applied despite the bad lines, while no valid body came
            // through.
            Assert.Equal(7, store.GetInt("dt1_FrameCounter"));
            Assert.False(store.GetBool("dt1_Body1.Valid"));
            var parse = worker.SignalIssues.Single(i => i.Kind == "parse_error");
            // Frame-level issues are filed under the FrameCounter signal, and the message adds the
            // count of malformed lines.
            Assert.Equal("dt1_FrameCounter", parse.Signal);
            Assert.Equal("Line 2: 6d Body [id 0]: pose data malformed (1 malformed lines)", parse.Message);
            Assert.Contains(worker.SignalIssues, i => i.Kind == "unknown_id" && i.Signal == "dt1_FrameCounter");

            // a datagram without any DTrack line is counted, not published
            await tracker.SendAsync(Encoding.ASCII.GetBytes("hello\n"), to);
            // unrecognizedPackets counts the datagram, and FrameCounter stays at 7.
            await Until(() => (long)Details(worker)["unrecognizedPackets"]! == 1, "the unrecognized packet");
            Assert.Equal(7, store.GetInt("dt1_FrameCounter"));
        }
        finally
        {
            // Disposed again in finally as well, for the case where the test fails before the
            // first dispose.
            blocker.Dispose();
            await worker.StopAsync(CancellationToken.None);
        }
    }

    [Fact]
    public void Parser_ReadsTheFiveLineKinds_PerLineTolerant()
    {
        // Room for ids 0 and 1 of both bodies and flysticks, as the indexes below use.
        var frame = new TrackingFrame(2, 2);
        var errors = new List<string>();

        // fr/ts/6d; the builder's column-major matrix comes back as the quaternion it was built from
        var q = (x: 0.1825741858, y: 0.3651483717, z: 0.5477225575, w: 0.7302967433);
        // q has unit length (0.0333 + 0.1333 + 0.3 + 0.5333 = 1), so the builder's matrix converts
        // back to the same values within 5 decimals.
        var packet = new DTrackPacketBuilder().Begin().Frame(9).Timestamp(1.5)
            .Bodies(new[] { Body(1, -5, 6.5, 7, q.x, q.y, q.z, q.w, 0.75) }).ToBytes();
        // Parse returns the number of malformed lines, here zero.
        Assert.Equal(0, DTrackParser.Parse(packet, frame, errors));
        Assert.True(frame.Recognized && frame.HasFrameCounter);
        Assert.Equal((9u, 1.5), (frame.FrameCounter, frame.Timestamp));
        // Body 0 was absent from the packet, so it stays invalid.
        Assert.False(frame.Bodies[0].Valid);
        var b = frame.Bodies[1];
        Assert.Equal((true, 0.75, -5.0, 6.5, 7.0), (b.Valid, b.Quality, b.X, b.Y, b.Z));
        Assert.Equal(q.x, b.Qx, 5); Assert.Equal(q.y, b.Qy, 5); Assert.Equal(q.z, b.Qz, 5); Assert.Equal(q.w, b.Qw, 5);

        // 6df2: buttons masked to their count, first two joystick channels, clamped to -1..1
        Assert.Equal(0, DTrackParser.Parse(Encoding.ASCII.GetBytes(
            "6df2 2 1 [1 1.0 3 3][0 0 0][1 0 0 0 1 0 0 0 1][255 0.5 -2.5 0.9]\r\n"), frame, errors));
        // With 3 buttons, 255 is masked to the low 3 bits, giving 7; joystick -2.5 clamps to -1,
        // and the third channel 0.9 is dropped.
        var f = frame.Flysticks[1];
        Assert.Equal((true, 7u, 3, 0.5, -1.0), (f.Present, f.Buttons, f.ButtonCount, f.JoyX, f.JoyY));
        // A packet without an fr line leaves HasFrameCounter false, even though the previous
        // packet had one.
        Assert.False(frame.HasFrameCounter);

        // old 6df: one bit-field, buttons in the low byte, hat bits 16/32/64/128 give the joystick
        Assert.Equal(0, DTrackParser.Parse(Encoding.ASCII.GetBytes(
            "6df 1 [0 1.0 161][0 0 0][1 0 0 0 1 0 0 0 1]"), frame, errors));
        f = frame.Flysticks[0];
        // 161 stays whole as Buttons with a count of 8, and its hat bits give JoyX -1 and JoyY 0.
        Assert.Equal((161u, 8, -1.0, 0.0), (f.Buttons, f.ButtonCount, f.JoyX, f.JoyY));
        // An identity rotation matrix yields Qw 1.
        Assert.Equal(1.0, frame.Flysticks[0].Pose.Qw, 9);

        // a negative quality is "not tracked"; an id beyond the capacity is counted
        Assert.Equal(0, DTrackParser.Parse(Encoding.ASCII.GetBytes(
            "6d 2 [0 -1.0][1 2 3][1 0 0 0 1 0 0 0 1] [4 1.0][1 2 3][1 0 0 0 1 0 0 0 1]"), frame, errors));
        // Negative quality leaves body 0 invalid, and id 4 lies beyond the two-body capacity, so
        // IgnoredIds counts it.
        Assert.False(frame.Bodies[0].Valid);
        Assert.Equal(1, frame.IgnoredIds);

        // malformed lines are counted one by one, good lines of the same packet stay
        errors.Clear();
        // Six lines: four malformed (bad fr, a bracket inside the position, 17 buttons with 0
        // joysticks, a negative id), one good ts line and one unknown keyword.
        Assert.Equal(4, DTrackParser.Parse(Encoding.ASCII.GetBytes(
            "fr x\n6d 1 [0 1.0][1 [2] 3][1 0 0 0 1 0 0 0 1]\n6df2 1 1 [0 1.0 17 0][0 0 0][1 0 0 0 1 0 0 0 1][0]\n6d 1 [-1 1.0][0 0 0][1 0 0 0 1 0 0 0 1]\nts 2.25\nxyz 1 2\n"),
            frame, errors));
        Assert.Equal(new[]
        {
            "Line 1: fr bad frame counter",
            "Line 2: 6d Body [id 0]: pose data malformed",
            "Line 3: 6df2 Flystick [id 0]: reported 17 buttons / 0 joysticks",
            "Line 4: 6d Body 1/1: negative id -1",
        }, errors);
        // The good ts line after the bad ones is still applied.
        Assert.Equal(2.25, frame.Timestamp);
        Assert.True(frame.Recognized);
        // The bad 6df2 line sets FlystickInputsUnknown.
        Assert.True(frame.FlystickInputsUnknown);
        Assert.DoesNotContain(frame.Bodies, p => p.Valid);

        // unknown keywords alone leave the packet unrecognized
        Assert.Equal(0, DTrackParser.Parse(Encoding.ASCII.GetBytes("3d 0\n\n  \n"), frame));
        Assert.False(frame.Recognized);
    }

    [Fact]
    public void AxisConvention_SwapsZUpToYUp_OnlyForZ_AndNormalizesTheQuaternion()
    {
        // The quaternion's length is sqrt(1.2), not 1, so normalization is exercised, and its
        // negative qw exercises the sign flip.
        var pose = new TrackedPose { X = 1, Y = 2, Z = 3, Qx = 0.2, Qy = 0.4, Qz = 0.6, Qw = -0.8 };
        AxisConvention.ToYUpMm(ref pose, TrackingUpAxis.Z);
        var n = Math.Sqrt(0.04 + 0.16 + 0.36 + 0.64);
        // Position maps (x, y, z) to (x, z, -y).
        Assert.Equal((1.0, 3.0, -2.0), (pose.X, pose.Y, pose.Z));
        // (qx, qz, -qy, qw), unit length, flipped to qw >= 0
        Assert.Equal(-0.2 / n, pose.Qx, 12); Assert.Equal(-0.6 / n, pose.Qy, 12);
        // Swapping gives (0.2, 0.6, -0.4, -0.8); dividing by n = sqrt(1.2) and negating because qw
        // < 0 gives (-0.2/n, -0.6/n, 0.4/n, 0.8/n).
        Assert.Equal(0.4 / n, pose.Qz, 12); Assert.Equal(0.8 / n, pose.Qw, 12);

        var yUp = new TrackedPose { X = 1, Y = 2, Z = 3, Qw = 2 };
        // A Y up source leaves the position untouched but still normalizes, so Qw 2 becomes 1.
        AxisConvention.ToYUpMm(ref yUp, TrackingUpAxis.Y);
        Assert.Equal((1.0, 2.0, 3.0, 1.0), (yUp.X, yUp.Y, yUp.Z, yUp.Qw));

        var zero = new TrackedPose { Qx = 0, Qy = 0, Qz = 0, Qw = 0 };
        // An all-zero quaternion comes out as identity (Qw 1) instead of being divided by zero.
        AxisConvention.Normalize(ref zero);
        Assert.Equal(1.0, zero.Qw);
    }
}

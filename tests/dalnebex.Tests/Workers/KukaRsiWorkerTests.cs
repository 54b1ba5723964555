/*
 * Tests run KukaRsiWorker as a UDP server for an RsiRobotController that sends datagrams on
 * loopback to a port taken from FreeUdpPort and records the replies. Config serializes an
 * anonymous object with the file's camelCase keys and reads it back as InterfaceConfig. Start
 * builds a SignalStore and a worker with a fixed write-seat gate and starts it synchronously.
 * Tests let the controller cycle with CycleUntil, poll with Wait.Until, and then inspect the
 * store, the worker's status, counters and SignalIssues, and the controller's last reply. The
 * offline parts call CompileSignalsForTest and HandlePacketForTest without a socket, and the last
 * test checks KukaRsiAddressParser, AddressValidation and RsiXml directly.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using dalnebex.Connect.Config;
using dalnebex.Connect.Core;
using dalnebex.Connect.Protocols.KukaRsi;
using dalnebex.Connect.Workers;
using dalnebex.Stubs.Servers.KukaRsi;
using Microsoft.Extensions.Logging.Abstractions;
using Newtonsoft.Json;
using Xunit;
using static dalnebex.Tests.Core.Wait;

namespace dalnebex.Tests.Workers;

/// <summary>The kuka-rsi job (KukaRsiWorker, the RSI server) against a robot controller stand-in sending &lt;Rob&gt;
/// datagrams on loopback, and the address, RsiXml, validation and auto-signal rules beneath.</summary>
public class KukaRsiWorkerTests
{
    /// <summary>
    /// Binds port 0 so the OS picks a free loopback port, reads the number, then releases the
    /// socket when the using scope ends.
    /// </summary>
    private static int FreeUdpPort()
    {
        using var probe = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
        probe.Bind(new IPEndPoint(IPAddress.Loopback, 0));
        return ((IPEndPoint)probe.LocalEndPoint!).Port;
    }

    /// <summary>The interface as the configuration file holds it, read the way ConfigStore reads it.</summary>
    private static InterfaceConfig Config(int port, bool allowWrites, params (string Name, string Address, string Type)[] signals)
    {
        // receiveTimeoutMs 100 times maxConsecutiveTimeouts 3 is the silence that faults the
        // worker. axisCount 6, digitalChannels 16 and analogChannels 2 are the limits the compile
        // checks apply, so digout20 and axis13 fall outside them.
        var json = JsonConvert.SerializeObject(new
        {
            id = "rsi1",
            type = "kuka-rsi",
            updateCycleMs = 5,
            reconnectDelaySec = 1,
            allowWebToPlc = allowWrites,
            kukaRsi = new { listenIp = "127.0.0.1", rsiPort = port, axisPosTag = "AIPos", cycleMs = 4, receiveTimeoutMs = 100, maxConsecutiveTimeouts = 3, axisCount = 6, digitalChannels = 16, analogChannels = 2 },
            signals = signals.Select(s => new { name = s.Name, protocolAddress = s.Address, type = s.Type }),
        });
        return JsonConvert.DeserializeObject<InterfaceConfig>(json,
            new JsonSerializerSettings { ObjectCreationHandling = ObjectCreationHandling.Replace })!;
    }

    /// <summary>
    /// The seat defaults to open, and StartAsync is waited on synchronously because this helper is
    /// not async.
    /// </summary>
    private static (KukaRsiWorker Worker, SignalStore Store) Start(InterfaceConfig config, bool seat = true)
    {
        var store = new SignalStore(NullLogger<SignalStore>.Instance, () => 1000);
        var worker = new KukaRsiWorker(config, store, NullLogger<KukaRsiWorker>.Instance) { WriteSeatGate = () => seat };
        worker.StartAsync(CancellationToken.None).GetAwaiter().GetResult();
        return (worker, store);
    }

    /// <summary>Lets the controller run (it keeps sending every cycle, as it does) until the condition holds.</summary>
    private static Task CycleUntil(RsiRobotController robot, Func<bool> condition, string what, int seconds = 10)
    {
        robot.Run();
        return Until(condition, what, seconds);
    }

    [Fact]
    public async Task Rob_EachDatagramIsAnsweredWithSenAndItsValuesArriveInTheStore()
    {
        var port = FreeUdpPort();
        using var robot = new RsiRobotController(port, analogChannels: 2);
        double[] axes = { 10, 20.5, -30, 0, 45, 90 };
        axes.CopyTo(robot.Axes, 0);
        // Bits 0 and 2 are set, so digout1 (Gripper) and DIGOUT3 (Lamp, upper case accepted) read
        // true and digout2 (Clamp) reads false.
        robot.DigitalOut = 0b101;
        robot.AnalogOut[0] = 1.25;
        robot.AnalogOut[1] = -2.5;
        // Empty types: each signal's type is taken from its address, Bool for digital channels and
        // Float for analog channels and axes.
        var config = Config(port, false, ("Gripper", "digout1", ""), ("Clamp", "digout2", ""), ("Lamp", "DIGOUT3", ""),
            ("Pressure", "anaout1", ""), ("Flow", "anaout2", ""), ("Base", "axis1", ""));
        var (worker, store) = Start(config);
        try
        {
            // Axes with no configured signal are stored as auto signals named "<id>.axis<n>".
            await CycleUntil(robot, () => Equals(store.Get("rsi1.axis6"), 90f) && Equals(store.Get("Flow"), -2.5f), "the first packets");
            Assert.Equal(WorkerStatus.Connected, worker.Status);
            Assert.Equal(10f, store.Get("Base"));
            Assert.Equal(20.5f, store.Get("rsi1.axis2"));
            Assert.Equal(-30f, store.Get("rsi1.axis3"));
            // Base is bound to axis1, so no auto signal is registered for axis 1, and
            // AutoSignalNames lists only axes 2 to 6.
            Assert.False(store.IsRegistered("rsi1.axis1"));
            Assert.Equal(true, store.Get("Gripper"));
            Assert.Equal(false, store.Get("Clamp"));
            Assert.Equal(true, store.Get("Lamp"));
            Assert.Equal(1.25f, store.Get("Pressure"));
            Assert.Equal("Float", store.GetType("Pressure"));
            Assert.Equal(new[] { "rsi1.axis2", "rsi1.axis3", "rsi1.axis4", "rsi1.axis5", "rsi1.axis6" }, AutoSignalRegistry.AutoSignalNames(config));

            // The reply: the Sen frame, zero corrections for the six axes, no inputs written, the IPOC echoed.
            var reply = robot.LastReply!;
            Assert.StartsWith("<Sen Type=\"ImFree\"><EStr>dalnebex.connect</EStr><RKorr A1=\"0.0\"/>", reply);
            Assert.Contains("<RKorr A6=\"0.0\"/><ST_DIGIN>0</ST_DIGIN><ANAIN_E1>0.000000</ANAIN_E1><ANAIN_E2>0.000000</ANAIN_E2><IPOC>", reply);
            Assert.EndsWith("</IPOC></Sen>", reply);
            Assert.Equal(0, robot.IpocMismatches);
            Assert.Equal(axes, robot.Axes); // corrections of 0 leave the robot where it is

            // The cycle statistics count every answered datagram.
            var answered = robot.Answered;
            // After five more cycles the controller is paused so the counts stop moving;
            // CycleCount must then equal Answered exactly.
            await Until(() => robot.Answered >= answered + 5, "five more cycles");
            robot.Pause();
            await Until(() => worker.CycleCount == robot.Answered, "the cycle count");
            // Only a bound is checked, since the number of late replies depends on timing.
            Assert.InRange(worker.LateReplyCount, 0, worker.CycleCount);
            Assert.True(worker.MaxCycleMs > 0, $"max cycle {worker.MaxCycleMs} ms over {worker.CycleCount} cycles");
            Assert.Empty(worker.SignalIssues);

            // The robot's state is changed while paused and then sending resumes, so the new
            // packets carry the moved axis and the new bits.
            robot.Axes[0] = -5.5;
            robot.DigitalOut = 0b010;
            robot.Run();
            await CycleUntil(robot, () => Equals(store.Get("Base"), -5.5f) && Equals(store.Get("Clamp"), true), "the moved robot");
            Assert.Equal(false, store.Get("Gripper"));
        }
        finally { await worker.StopAsync(CancellationToken.None); }
    }

    [Fact]
    public async Task Write_StoreWritesGoBackAsDigitalAndAnalogInputsOfTheSenReply()
    {
        var port = FreeUdpPort();
        using var robot = new RsiRobotController(port, analogChannels: 2);
        var (worker, store) = Start(Config(port, true, ("Go", "digin1", ""), ("Home", "digin3", ""), ("Speed", "anain2", "")));
        try
        {
            await CycleUntil(robot, () => worker.Status == WorkerStatus.Connected, "the first packet");
            store.Set("Go", true);
            store.Set("Home", true);
            store.Set("Speed", 42.5f);
            // digin1 is bit 0 and digin3 is bit 2, giving 0b101 = 5 in ST_DIGIN. anain2 is
            // AnalogIn[1], written with six decimals.
            await CycleUntil(robot, () => robot.DigitalIn == 0b101 && robot.AnalogIn[1] == 42.5, "the inputs in the reply");
            Assert.Contains("<ST_DIGIN>5</ST_DIGIN><ANAIN_E1>0.000000</ANAIN_E1><ANAIN_E2>42.500000</ANAIN_E2>", robot.LastReply);

            // Clearing Go leaves only bit 2, so 0b100 = 4.
            store.Set("Go", false);
            await CycleUntil(robot, () => robot.DigitalIn == 0b100, "the reset bit");
            // Zero pending writes: every store write has been carried into a reply.
            Assert.Equal(0, worker.PendingWriteCount);
        }
        finally { await worker.StopAsync(CancellationToken.None); }
    }

    [Fact]
    public async Task Write_WithoutAllowWebToPlcOrWriteSeatTheInputsStayZero()
    {
        // Two cases, each with one gate closed: writes not allowed with an open seat, then writes
        // allowed with a closed seat.
        foreach (var (allow, seat) in new[] { (false, true), (true, false) })
        {
            var port = FreeUdpPort();
            using var robot = new RsiRobotController(port, analogChannels: 2);
            var (worker, store) = Start(Config(port, allow, ("Go", "digin1", ""), ("Speed", "anain1", "")), seat);
            try
            {
                await CycleUntil(robot, () => worker.Status == WorkerStatus.Connected, "the first packet");
                store.Set("Go", true);
                store.Set("Speed", 3f);
                // Ten more sent cycles give the worker enough replies to have carried the writes
                // had they been let through.
                var sent = robot.Sent;
                await CycleUntil(robot, () => robot.Sent >= sent + 10, "ten more cycles");
                Assert.Equal(0ul, robot.DigitalIn);
                Assert.Equal(0.0, robot.AnalogIn[0]);
            }
            finally { await worker.StopAsync(CancellationToken.None); }
        }
    }

    [Fact]
    public async Task Malformed_UselessDatagramsAreAnsweredCountedAndReportedWhileTheValuesStayFrozen()
    {
        var port = FreeUdpPort();
        using var robot = new RsiRobotController(port, analogChannels: 2);
        robot.Axes[0] = 7;
        var (worker, store) = Start(Config(port, false, ("Base", "axis1", "")));
        try
        {
            await CycleUntil(robot, () => Equals(store.Get("Base"), 7f), "the first packets");
            Assert.Empty(worker.SignalIssues);

            // Three useless datagrams, each still answered with a Sen frame: no XML at all, a
            // non-numeric A1, and a non-numeric IPOC.
            var noContent = robot.SendRaw("hello robot");
            Assert.NotNull(noContent);
            Assert.StartsWith("<Sen Type=\"ImFree\">", noContent);
            Assert.DoesNotContain("<IPOC>", noContent); // nothing to echo
            Assert.EndsWith("</Sen>", noContent);
            // The IPOC is still echoed when only an axis value is bad.
            var badValue = robot.SendRaw("<Rob><AIPos A1=\"x1\" A2=\"3.0\"/><IPOC>12</IPOC></Rob>");
            Assert.Contains("<IPOC>12</IPOC>", badValue);
            robot.SendRaw("<Rob><ST_DIGOUT>1</ST_DIGOUT><IPOC>abc</IPOC></Rob>");

            // The three are reported together as one issue whose message starts with the count.
            await Until(() => worker.SignalIssues.Any(i => i.Message.StartsWith("3 useless")), "the malformed report");
            var issue = Assert.Single(worker.SignalIssues);
            // The issue is filed under the interface id, not a signal name, and the worker stays
            // Connected.
            Assert.Equal(("rsi1", SignalIssueKinds.ReceivedMalformed), (issue.Signal, issue.Kind));
            Assert.Equal(WorkerStatus.Connected, worker.Status);
        }
        finally { await worker.StopAsync(CancellationToken.None); }

        // One packet through the same reply path: an invalid A1 leaves axis 1 where it was, A2 still moves.
        var quiet = new SignalStore(NullLogger<SignalStore>.Instance, () => 1000);
        // Never started, so no socket is bound: signals are compiled and packets are fed in by
        // hand.
        var offline = new KukaRsiWorker(Config(FreeUdpPort(), false, ("Base", "axis1", "")), quiet, NullLogger<KukaRsiWorker>.Instance);
        offline.CompileSignalsForTest();
        offline.HandlePacketForTest("<Rob><AIPos A1=\"7.0\" A2=\"1.0\"/><IPOC>11</IPOC></Rob>");
        Assert.Empty(offline.SignalIssues);
        // After A1=7.0, the invalid A1 leaves Base at 7 while axis 2 moves from 1 to 3.
        offline.HandlePacketForTest("<Rob><AIPos A1=\"x1\" A2=\"3.0\"/><IPOC>12</IPOC></Rob>");
        Assert.Equal((7f, 3f), ((float)quiet.Get("Base")!, (float)quiet.Get("rsi1.axis2")!));
        Assert.Equal(SignalIssueKinds.ReceivedMalformed, Assert.Single(offline.SignalIssues).Kind);
    }

    [Fact]
    public async Task SilentController_FaultsAfterTheTimeoutsThenRebindsAndAnswersAgain()
    {
        var port = FreeUdpPort();
        using var robot = new RsiRobotController(port);
        robot.Axes[1] = 4;
        // No configured signals, so only the auto axis signals are registered.
        var (worker, store) = Start(Config(port, false));
        try
        {
            await CycleUntil(robot, () => Equals(store.Get("rsi1.axis2"), 4f), "the first packets");
            // The controller stops sending: 3 silent windows of 100 ms fault the worker.
            robot.Pause();
            // Measured from the pause; the fault follows after three empty 100 ms receive windows.
            var silentSince = DateTime.UtcNow;
            await Until(() => worker.Status == WorkerStatus.Error, "the fault");
            Assert.Contains("no packet from the controller", worker.LastError);
            robot.Axes[1] = -8;
            robot.Run();
            await Until(() => robot.FirstAnswerUtc != null, "the rebound listener's first answer");
            // The first answer from the new listener must wait out the 1 s back-off, with 100 ms
            // of slack.
            Assert.True(robot.FirstAnswerUtc - silentSince >= TimeSpan.FromMilliseconds(900), "rebind waits the back-off (reconnectDelaySec = 1)");
            await Until(() => worker.Status == WorkerStatus.Connected && Equals(store.Get("rsi1.axis2"), -8f), "the rebind");
        }
        finally { await worker.StopAsync(CancellationToken.None); }
    }

    [Fact]
    public async Task PortInUse_IsAConnectErrorAndTheListenerComesUpOnceFree()
    {
        // blocker holds the port so the worker's bind fails. It is disposed in the test to free
        // the port and again in finally for an early failure; a second Dispose on a Socket does
        // nothing.
        var blocker = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
        blocker.Bind(new IPEndPoint(IPAddress.Loopback, 0));
        var port = ((IPEndPoint)blocker.LocalEndPoint!).Port;
        using var robot = new RsiRobotController(port);
        var (worker, _) = Start(Config(port, false));
        try
        {
            await Until(() => worker.Status == WorkerStatus.Error, "the bind error");
            Assert.Contains("already used", worker.LastError);
            blocker.Dispose();
            await CycleUntil(robot, () => worker.Status == WorkerStatus.Connected, "the listener");
            // Once the port is free, the retry binds, and the worker both listens and reports
            // Connected.
            Assert.True(worker.IsListening);
        }
        finally
        {
            blocker.Dispose();
            await worker.StopAsync(CancellationToken.None);
        }
    }

    [Fact]
    public void Addresses_ParserIssuesValidationAndRsiXmlRules()
    {
        // Parser: the normalized form parses back to the same address.
        foreach (var (text, kind, wire) in new[] { ("DigIn7", KukaRsiAddressKind.DigIn, "Bool"), ("digout64", KukaRsiAddressKind.DigOut, "Bool"),
                     ("anain1", KukaRsiAddressKind.AnaIn, "Float"), ("ANAOUT64", KukaRsiAddressKind.AnaOut, "Float"), ("axis12", KukaRsiAddressKind.Axis, "Float") })
        {
            // Each address is parsed, and its Normalized form must parse back to an equal address.
            Assert.True(KukaRsiAddressParser.TryParse(text, out var a, out _), text);
            Assert.Equal((kind, wire), (a.Kind, a.WireType));
            Assert.True(KukaRsiAddressParser.TryParse(a.Normalized, out var again, out _), a.Normalized);
            Assert.Equal(a, again);
        }
        // Rejected: empty, channel 0, channels above 64 (digout64 passes), no channel kind (in1,
        // out1), no number, and an inner space.
        foreach (var bad in new[] { "", "digin0", "digin65", "anaout65", "in1", "out1", "axis", "digin 1" })
            Assert.False(KukaRsiAddressParser.TryParse(bad, out _, out _), bad);

        // Issues of the compile: unknown, beyond the channels or axes, wrong type, shared channel.
        var store = new SignalStore(NullLogger<SignalStore>.Instance, () => 1000);
        var worker = new KukaRsiWorker(Config(FreeUdpPort(), true,
            ("Typo", "digin65", ""), ("Far", "digout20", ""), ("Thirteenth", "axis13", ""), ("Wrong", "anain1", "Inbool"),
            ("One", "digin2", ""), ("Two", "digin2", ""), ("Fine", "anaout2", "")), store, NullLogger<KukaRsiWorker>.Instance);
        worker.CompileSignalsForTest();
        var kinds = worker.SignalIssues.ToDictionary(i => i.Signal, i => i.Kind);
        Assert.Equal(SignalIssueKinds.BadAddress, kinds["Typo"]);
        Assert.Equal(SignalIssueKinds.ChannelOutOfRange, kinds["Far"]);
        Assert.Equal(SignalIssueKinds.ChannelOutOfRange, kinds["Thirteenth"]);
        Assert.Equal(SignalIssueKinds.TypeMismatch, kinds["Wrong"]);
        Assert.Equal(SignalIssueKinds.DuplicateChannel, kinds["Two"]);
        // Five issues from seven signals: One and Fine are clean.
        Assert.Equal(5, kinds.Count);

        // Address validation under the display name (any case).
        foreach (var type in new[] { "KUKA KRC RSI", "kuka krc rsi" })
        {
            // "real" becomes Float, and the address is normalized to lower case.
            var ok = AddressValidation.Validate(type, "AnaIn3", "real", "");
            Assert.True(ok.Checked && ok.Valid);
            Assert.Equal(("anain3", "Float"), (ok.NormalizedAddress, ok.EffectiveType));
            Assert.False(AddressValidation.Validate(type, "in1", "bool", "").Valid);
        }

        // RsiXml: element and attribute lookup by whole names, number fields, formatting into a bounded buffer.
        var packet = Encoding.UTF8.GetBytes("<Rob><AIPosX A1=\"9\"/><AIPos A10=\"1.5\" A1=\" -2.25 \" B=\"x\"/><N>12</N><L>-3</L><U>-3</U></Rob>");
        // The whole-name match skips "<AIPosX" and returns the body of the later "<AIPos".
        Assert.True(RsiXml.TryFindElement(packet, RsiXml.Bytes("<AIPos"), out var body));
        Assert.Equal(RsiField.Ok, RsiXml.TryReadAttributeFloat(body, RsiXml.Bytes("<AIPos A1=\""), out var f));
        Assert.Equal(-2.25f, f);
        // The key ends in '="', so "A1" does not hit "A10", and each is found by its own key.
        Assert.Equal(RsiField.Ok, RsiXml.TryReadAttributeFloat(body, RsiXml.Bytes("<AIPos A10=\""), out f));
        Assert.Equal(1.5f, f);
        Assert.Equal(RsiField.Missing, RsiXml.TryReadAttributeFloat(body, RsiXml.Bytes("<AIPos A2=\""), out _));
        Assert.Equal(RsiField.Invalid, RsiXml.TryReadAttributeFloat(body, RsiXml.Bytes("B=\""), out _));
        // "<AIP" is only a prefix of element names, so nothing is found.
        Assert.False(RsiXml.TryFindElement(packet, RsiXml.Bytes("<AIP"), out _));
        Assert.Equal(RsiField.Ok, RsiXml.TryReadFloat(packet, RsiXml.Bytes("<N>"), RsiXml.Bytes("</N>"), out f));
        Assert.Equal(12f, f);
        Assert.Equal(RsiField.Ok, RsiXml.TryReadLong(packet, RsiXml.Bytes("<L>"), RsiXml.Bytes("</L>"), out var l));
        Assert.Equal(-3L, l);
        // -3 has no unsigned value, so it is Invalid; the absent IPOC on the next line is Missing
        // instead.
        Assert.Equal(RsiField.Invalid, RsiXml.TryReadULong(packet, RsiXml.Bytes("<U>"), RsiXml.Bytes("</U>"), out _));
        Assert.Equal(RsiField.Missing, RsiXml.TryReadLong(packet, RsiXml.Bytes("<IPOC>"), RsiXml.Bytes("</IPOC>"), out _));

        // "<A>" (3 bytes), "1.500000" (8), NaN written as "0.000000" (8) and ulong.MaxValue (20)
        // fill 39 of the 40 bytes, so a further "<B>" (3) does not fit and Append returns false.
        var buffer = new byte[40];
        var position = 0;
        Assert.True(RsiXml.Append(buffer, ref position, RsiXml.Bytes("<A>"))
                    && RsiXml.AppendF6(buffer, ref position, 1.5f)
                    && RsiXml.AppendF6(buffer, ref position, float.NaN)
                    && RsiXml.Append(buffer, ref position, 18446744073709551615ul));
        Assert.Equal("<A>1.5000000.00000018446744073709551615", Encoding.UTF8.GetString(buffer, 0, position));
        Assert.False(RsiXml.Append(buffer, ref position, RsiXml.Bytes("<B>")));
    }
}

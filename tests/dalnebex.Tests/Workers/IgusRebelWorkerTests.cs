/*
 * Runs IgusRebelWorker end to end against a CriRobotServer speaking CRI, then tests
 * IgusRebelAddressParser and the CriProtocol codec directly. Config builds the interface settings
 * by a JSON round trip, and Start wires the worker to a fresh SignalStore with a controllable
 * write-seat gate. Each end-to-end test then polls with Until until the store or the server
 * reaches the expected state, and stops the worker in a finally block. The server's recorded
 * commands, keep-alive counts, override, joints and signals show what reached the robot. The store
 * shows what the worker published.
 */
using dalnebex.Connect.Config;
using dalnebex.Connect.Core;
using dalnebex.Connect.Protocols.IgusRebel;
using dalnebex.Connect.Workers;
using dalnebex.Stubs.Servers.IgusCri;
using Microsoft.Extensions.Logging.Abstractions;
using Newtonsoft.Json;
using Xunit;
using static dalnebex.Tests.Core.Wait;

namespace dalnebex.Tests.Workers;

/// <summary>The igusrebel job (IgusRebelWorker over CRI) against the CRI robot stand-in, and the address parser and
/// CRI codec beneath.</summary>
public class IgusRebelWorkerTests
{
    /// <summary>The interface as the configuration file holds it, read the way ConfigStore reads it.</summary>
    private static InterfaceConfig Config(CriRobotServer robot, bool allowWrites, object? extra, params (string Name, string Address, string Type)[] signals)
    {
        // Connection settings come first. A null extra leaves only host, port and connect timeout,
        // so the worker falls back to its own defaults for every other key.
        var igus = new Dictionary<string, object?> { ["host"] = robot.Host, ["port"] = robot.Port, ["connectTimeoutMs"] = 1000 };
        if (extra != null)
            foreach (var p in extra.GetType().GetProperties()) igus[p.Name] = p.GetValue(extra);
        // The id rb1 is the prefix of the worker's default signal names, such as rb1.axis1 and
        // rb1.move.busy, which the tests read back.
        var json = JsonConvert.SerializeObject(new
        {
            id = "rb1",
            type = "igusrebel",
            updateCycleMs = 10,
            reconnectDelaySec = 1,
            allowWebToPlc = allowWrites,
            igusRebel = igus,
            signals = signals.Select(s => new { name = s.Name, protocolAddress = s.Address, type = s.Type }),
        });
        // With Replace, Newtonsoft builds new objects and collections from the JSON instead of
        // adding to any the InterfaceConfig constructor already filled, so signals holds exactly
        // the tuples passed in.
        return JsonConvert.DeserializeObject<InterfaceConfig>(json,
            new JsonSerializerSettings { ObjectCreationHandling = ObjectCreationHandling.Replace })!;
    }

    /// <summary>
    /// seat feeds WriteSeatGate, so a test can deny the write seat while still allowing writes in
    /// the configuration.
    /// </summary>
    private static (IgusRebelWorker Worker, SignalStore Store) Start(InterfaceConfig config, bool seat = true)
    {
        var store = new SignalStore(NullLogger<SignalStore>.Instance, () => 1000);
        var worker = new IgusRebelWorker(config, store, NullLogger<IgusRebelWorker>.Instance) { WriteSeatGate = () => seat };
        // The worker is started synchronously, so it is running before the caller touches the
        // store; every end-to-end test stops it again in a finally block.
        worker.StartAsync(CancellationToken.None).GetAwaiter().GetResult();
        return (worker, store);
    }

    /// <summary>
    /// Only a boxed float matches, so a null or double value fails too; this also checks that
    /// joints are published as float. For example, 10.5f against 10.5 differs by 0 and passes.
    /// </summary>
    private static bool Near(object? value, double expected) => value is float f && Math.Abs(f - expected) < 1e-3;

    /// <summary>
    /// Keeps the order in which the server recorded the commands, so sequences of bodies can be
    /// compared.
    /// </summary>
    private static CriCommand[] Cmds(CriRobotServer robot, string type) => robot.Commands.Where(c => c.Type == type).ToArray();

    [Fact]
    public async Task Status_JointsAndOutputsArriveTyped_WithKeepAlive()
    {
        using var robot = CriRobotServer.Start();
        // Sets all six joints and outputs 3 and 64; 64 is the highest output the parser accepts.
        robot.SetJoints(10.5, -20, 30.25, 0, 45, -90);
        robot.SetDigitalOutput(3, true);
        robot.SetDigitalOutput(64, true);
        // J2 maps axis2 explicitly, which removes the default rb1.axis2. DOUT4 is upper case with
        // an empty type, so the parser must normalise it and supply the type.
        var (worker, store) = Start(Config(robot, false, new { axisCount = 6 },
            ("J2", "axis2", "PLCOutputFloat"), ("Gripper", "dout3", "PLCOutputBool"),
            ("Lamp", "DOUT4", ""), ("Top", "dout64", "")));
        try
        {
            // Waits for both the last axis and the gripper so that the whole first status is in
            // the store before the single-value asserts.
            await Until(() => Near(store.Get("rb1.axis6"), -90) && Equals(store.Get("Gripper"), true), "the first status");
            Assert.True(Near(store.Get("rb1.axis1"), 10.5));
            Assert.True(Near(store.Get("J2"), -20));                 // explicit address replaces rb1.axis2
            Assert.Null(store.Get("rb1.axis2"));
            Assert.True(Near(store.Get("rb1.axis3"), 30.25));
            // Output 4 was never set, yet Lamp reads false rather than null, because each mapped
            // output is published from the status bit mask.
            Assert.Equal(false, store.Get("Lamp"));
            Assert.Equal(true, store.Get("Top"));
            Assert.Equal("PLCOutputFloat", store.GetType("J2"));

            // Changes one output and one joint to show later status messages update the store, not
            // only the first.
            robot.SetDigitalOutput(3, false);
            robot.SetJoints(11, -20, 30.25, 0, 45, -90);
            await Until(() => Equals(store.Get("Gripper"), false) && Near(store.Get("rb1.axis1"), 11), "the changed status");

            // keep-alive every 100 ms, the version query once; read-only: no state command reaches the robot
            var alive = robot.AliveMessages;
            // Takes a snapshot and waits for three more keep-alives, roughly three keep-alive
            // periods.
            await Until(() => robot.AliveMessages >= alive + 3, "keep-alive messages");
            // Exactly one GetVersion is expected over this connection.
            Assert.Single(Cmds(robot, "GetVersion"));
            // allowWebToPlc is false here, so none of the state or move command types may appear.
            Assert.Empty(robot.Commands.Where(c => c.Type is "Override" or "SetActive" or "GSIG" or "Move"));
            Assert.Empty(worker.SignalIssues);
        }
        finally { await worker.StopAsync(CancellationToken.None); }
        // Checked after StopAsync: stopping sends exactly one QUIT to the robot.
        await Until(() => robot.QuitMessages == 1, "the QUIT goodbye");
    }

    [Fact]
    public async Task Writes_OverrideActiveAndGlobalSignalsReachRobot_OnlyWithPermissionAndSeat()
    {
        using var robot = CriRobotServer.Start();
        // gsig_3 uses the underscore form and gsig0 has an empty type. Both parse to global
        // signals that take PLCInputBool.
        var signals = new[] { ("Ovr", "override", "PLCInputInt"), ("Act", "active", "PLCInputBool"), ("Lamp", "gsig_3", "PLCInputBool"), ("Horn", "gsig0", "") };

        // with permission and a seat: each store write becomes one CRI command, the robot state follows
        var (worker, store) = Start(Config(robot, true, null, signals));
        try
        {
            await Until(() => worker.StatusLineCount > 0, "the first status");
            store.Set("Ovr", 30);
            store.Set("Lamp", true);
            store.Set("Act", true);
            // Waits for all three writes, since the commands may arrive in any order relative to
            // the polling.
            await Until(() => robot.Override == 30 && robot.GetGlobalSignal(3) && robot.Active, "the state writes");
            store.Set("Ovr", 250);                                    // clamped to 100
            store.Set("Lamp", false);
            await Until(() => robot.Override == 100 && !robot.GetGlobalSignal(3), "the second writes");
            Assert.False(robot.GetGlobalSignal(0));
            // the store's values are mirrored from the connect on (registered defaults included), each change once
            Assert.Equal(new[] { "0", "30", "100" }, Cmds(robot, "Override").Select(c => c.Body));
            // Only bodies starting with "3 " are kept, because Horn's gsig0 is mirrored too. The
            // sequence is the registered default false at connect, then true, then false.
            Assert.Equal(new[] { "3 false", "3 true", "3 false" }, Cmds(robot, "GSIG").Select(c => c.Body).Where(b => b.StartsWith("3 ")));
            // The registered default false is mirrored at connect, then the store's true follows.
            // No second true is sent.
            Assert.Equal(new[] { "false", "true" }, Cmds(robot, "SetActive").Select(c => c.Body));
            // Every command the server received must have been accepted.
            Assert.All(robot.Commands, c => Assert.True(c.Accepted));
        }
        finally { await worker.StopAsync(CancellationToken.None); }

        // allowed but no write seat / seat but not allowed: nothing leaves the gateway
        foreach (var (allow, seat) in new[] { (true, false), (false, true) })
        {
            // Each pair drops one of the two gates, and a fresh server per pass keeps the command
            // log separate.
            using var other = CriRobotServer.Start();
            var (w, s) = Start(Config(other, allow, null, signals), seat);
            try
            {
                await Until(() => w.StatusLineCount > 0, "the first status");
                s.Set("Lamp", true);
                s.Set("Ovr", 10);
                var alive = other.AliveMessages;
                // Waits a few keep-alive cycles so that any write would have had time to go out.
                await Until(() => other.AliveMessages >= alive + 3, "a few cycles");
                Assert.False(other.GetGlobalSignal(3));
                // The override stays at the server's starting value, so Ovr = 10 was not sent.
                Assert.Equal(50, other.Override);
                // Blocked writes are discarded, not queued to go out once the gate opens.
                Assert.Equal(0, w.PendingWriteCount);
                // Not even the connect-time mirroring of defaults happens, so the log holds only
                // the version query.
                Assert.Equal(new[] { "GetVersion" }, other.Commands.Select(c => c.Type));
            }
            finally { await w.StopAsync(CancellationToken.None); }
        }
    }

    [Fact]
    public async Task Moves_RisingEdgeSendsOneMove_WithBusyDoneAndRejectWhileBusy()
    {
        using var robot = CriRobotServer.Start();
        // speed 100 shows up as Override 100 after connecting, jointVelocityPercent as the last
        // value of the Joint body and cartVelocityMmPerSec as the last number of the Cart body.
        // The move addresses test case-insensitive parsing.
        var (worker, store) = Start(Config(robot, true, new { speed = 100, jointVelocityPercent = 50, cartVelocityMmPerSec = 1000 },
            ("GoJoint", "Move_Joint", "PLCInputBool"), ("GoCart", "move_cartesian", "")));
        try
        {
            // settings-driven override and activation go out once after connecting
            await Until(() => robot.Active && robot.Override == 100, "override and activation from the settings");
            // The busy flag is published as false before any move.
            Assert.Equal(false, store.Get("rb1.move.busy"));

            double[] target = { 30, -15, 12, 0, 5, -30 };
            // Targets go under rb1.Move_Joint.axisN as floats and must be in place before the
            // trigger rises.
            for (int i = 0; i < 6; i++) store.Set($"rb1.Move_Joint.axis{i + 1}", (float)target[i]);
            // The false-to-true edge of the trigger starts the move.
            store.Set("GoJoint", true);
            await Until(() => Equals(store.Get("rb1.move.busy"), true), "busy");
            // ok stays false while the move runs.
            Assert.Equal(false, store.Get("rb1.move.ok"));

            // a second rising edge while busy is rejected, not sent
            store.Set("GoJoint", false);
            store.Set("GoJoint", true);
            // The rejection lands in rb1.move.error while the first move keeps running.
            await Until(() => ((string?)store.Get("rb1.move.error") ?? "").Contains("Move_Joint"), "the rejection");
            Assert.StartsWith("Rejected Move_Joint", (string)store.Get("rb1.move.error")!);

            // Completion flips ok to true and busy to false, and the joints report the targets.
            await Until(() => Equals(store.Get("rb1.move.ok"), true), "done");
            Assert.Equal(false, store.Get("rb1.move.busy"));
            for (int i = 0; i < 6; i++) Assert.True(Near(store.Get($"rb1.axis{i + 1}"), target[i]), $"axis{i + 1}");
            var moves = Cmds(robot, "Move");
            Assert.Single(moves);
            // Nine position values, the six targets then three zeros, followed by the joint
            // velocity percent 50.
            Assert.Equal("Joint 30 -15 12 0 5 -30 0 0 0 50", moves[0].Body);

            // holding the trigger true sends nothing more; a Cartesian move runs the same handshake
            store.Set("rb1.Move_Cartesian.X", 300f);
            store.Set("rb1.Move_Cartesian.Y", -50f);
            store.Set("rb1.Move_Cartesian.Z", 400f);
            store.Set("rb1.Move_Cartesian.Rz", 45f);
            // GoJoint is still true, so only GoCart's rising edge starts a move. Rx and Ry were
            // never set and go out as 0.
            store.Set("GoCart", true);
            await Until(() => robot.MovesFinished == 2 && Equals(store.Get("rb1.move.ok"), true), "the Cartesian move");
            Assert.Equal(new[] { 300.0, -50, 400, 0, 0, 45 }, robot.Pose);
            // X Y Z, then Rx Ry Rz as 0 0 45, three zeros, the Cartesian speed 1000 and the #base
            // tag.
            Assert.Equal("Cart 300 -50 400 0 0 45 0 0 0 1000 #base", Cmds(robot, "Move")[1].Body);
            // The rejection text from the joint phase is cleared by the later successful move.
            Assert.Equal("", store.Get("rb1.move.error"));
            Assert.False(worker.IsMoveBusy);
        }
        finally { await worker.StopAsync(CancellationToken.None); }
    }

    [Fact]
    public async Task Moves_DeactivateStopsAndDisconnectFailsTheMoveInFlight()
    {
        using var robot = CriRobotServer.Start();
        // jointVelocityPercent 10 keeps the move slow, so it is still running when Act drops.
        var (worker, store) = Start(Config(robot, true, new { jointVelocityPercent = 10 },
            ("Act", "active", "PLCInputBool"), ("Go", "Move_Joint", "PLCInputBool")));
        try
        {
            store.Set("Act", true);
            await Until(() => robot.Active, "activation");
            store.Set("rb1.Move_Joint.axis1", 90f);
            store.Set("Go", true);
            await Until(() => Equals(store.Get("rb1.move.busy"), true) && robot.IsMoving, "the move");
            store.Set("Act", false);                                   // giving up control stops the move
            await Until(() => Equals(store.Get("rb1.move.busy"), false) && !robot.Active, "the stop");
            Assert.Equal(false, store.Get("rb1.move.ok"));
            Assert.False(robot.IsMoving);
            // The stop left the first joint short of its 90 target.
            Assert.True(robot.Joints[0] < 90);

            store.Set("Act", true);
            // Go is reset to false so that setting it true again is a new rising edge.
            store.Set("Go", false);
            await Until(() => robot.Active, "activation");
            store.Set("Go", true);
            await Until(() => Equals(store.Get("rb1.move.busy"), true), "the second move");
        }
        finally { await worker.StopAsync(CancellationToken.None); }
        // StopAsync closed the connection while the second move ran. The worker clears busy and
        // reports the move as failed.
        Assert.Equal(false, store.Get("rb1.move.busy"));
        Assert.Equal("The connection to the robot closed while the move was executing; it did not finish.", store.Get("rb1.move.error"));
    }

    [Fact]
    public async Task Errors_BadAddressesBecomeIssues_MalformedMessagesAreCounted()
    {
        using var robot = CriRobotServer.Start();
        // With axisCount 4: axis7 lies outside the parser's 1 to 6 range and joint1 is no known
        // address. gsig100 is above 99 and dout1 is an output declared as an input type. AXIS1
        // repeats Good's channel, and axis5 parses but exceeds the axis count.
        var (worker, store) = Start(Config(robot, false, new { axisCount = 4 },
            ("Good", "axis1", ""), ("Bad", "axis7", ""), ("Unknown", "joint1", ""), ("Wrong", "dout1", "PLCInputBool"),
            ("Twice", "AXIS1", ""), ("Beyond", "axis5", ""), ("Gs", "gsig100", "")));
        try
        {
            await Until(() => worker.StatusLineCount > 0, "the first status");
            // Keyed by signal name, which assumes at most one issue per signal.
            var issues = worker.SignalIssues.ToDictionary(i => i.Signal, i => i.Kind);
            Assert.Equal(SignalIssueKinds.BadAddress, issues["Bad"]);
            Assert.Equal(SignalIssueKinds.BadAddress, issues["Unknown"]);
            Assert.Equal(SignalIssueKinds.BadAddress, issues["Gs"]);
            Assert.Equal(SignalIssueKinds.TypeMismatch, issues["Wrong"]);
            Assert.Equal(SignalIssueKinds.DuplicateChannel, issues["Twice"]);
            Assert.Equal(SignalIssueKinds.ChannelOutOfRange, issues["Beyond"]);
            Assert.DoesNotContain("Good", issues.Keys);
            Assert.Null(store.Get("Bad"));
            Assert.Null(store.Get("rb1.axis5"));                       // default joints up to the axis count only

            var lines = worker.StatusLineCount;
            // A joint record with two values is too short, so the worker must reject the whole
            // message.
            robot.SendRaw("CRISTART 7 STATUS POSJOINTCURRENT 1 2 CRIEND");
            await Until(() => worker.SignalIssues.Any(i => i.Kind == "received_malformed"), "the malformed issue");
            Assert.Contains("POSJOINTCURRENT", worker.SignalIssues.Single(i => i.Kind == "received_malformed").Message);
            // The six address issues plus the one malformed-message issue give 7.
            Assert.Equal(7, worker.SignalIssues.Count);
            // Two more status lines and the Connected state show that a malformed message neither
            // ends the session nor stops parsing.
            await Until(() => worker.StatusLineCount > lines + 2, "status after the malformed message");
            Assert.Equal(WorkerStatus.Connected, worker.Status);
        }
        finally { await worker.StopAsync(CancellationToken.None); }
    }

    [Fact]
    public async Task Errors_LostOrSilentRobotLeadsToReconnect()
    {
        using var robot = CriRobotServer.Start();
        // No signals are mapped, so only the defaults such as rb1.axis1 appear; a 300 ms alive
        // timeout keeps the watchdog test short.
        var (worker, store) = Start(Config(robot, false, new { aliveTimeoutMs = 300 }));
        try
        {
            await Until(() => worker.StatusLineCount > 0 && worker.Status == WorkerStatus.Connected, "the first status");

            // the robot closes the connection: the worker reconnects after its back-off
            robot.DropClients();
            await Until(() => worker.Status != WorkerStatus.Connected, "the lost connection");
            // The error names CRI, so the cause of the disconnect is visible.
            Assert.Contains("CRI", worker.LastError);
            // Connections counts accepted sessions; 2 means exactly one reconnect so far.
            await Until(() => robot.Connections == 2 && worker.Status == WorkerStatus.Connected, "the reconnect");

            // the robot stays connected but sends nothing: the alive watchdog ends the session
            robot.Silent = true;
            // The message carries the configured timeout value, 300.
            await Until(() => worker.LastError?.Contains("AliveTimeoutMs 300") == true, "the alive watchdog");
            robot.Silent = false;
            await Until(() => robot.Connections == 3 && worker.Status == WorkerStatus.Connected, "the second reconnect");
            robot.SetJoints(7);
            // Fresh joint data after the second reconnect shows the new session publishes status
            // again.
            await Until(() => Near(store.Get("rb1.axis1"), 7), "status after the reconnect");
        }
        finally { await worker.StopAsync(CancellationToken.None); }
    }

    /// <summary>
    /// Covers trimming, case folding, dropping the gsig underscore, the Move_ casing, Number 0 for
    /// kinds without a channel, and the PLCOutput or PLCInput wire type by direction.
    /// </summary>
    [Fact]
    public void AddressParser_FixesKindNumberAndWireType()
    {
        (string Address, IgusAddressKind Kind, int Number, string Normalized, string WireType)[] good =
        {
            ("axis1", IgusAddressKind.Axis, 1, "axis1", "PLCOutputFloat"),
            (" AXIS6 ", IgusAddressKind.Axis, 6, "axis6", "PLCOutputFloat"),
            ("dout64", IgusAddressKind.DigitalOut, 64, "dout64", "PLCOutputBool"),
            ("gsig0", IgusAddressKind.GlobalSignal, 0, "gsig0", "PLCInputBool"),
            ("GSIG_99", IgusAddressKind.GlobalSignal, 99, "gsig99", "PLCInputBool"),
            ("Override", IgusAddressKind.Override, 0, "override", "PLCInputInt"),
            ("active", IgusAddressKind.Active, 0, "active", "PLCInputBool"),
            ("move_joint", IgusAddressKind.MoveJoint, 0, "Move_Joint", "PLCInputBool"),
            ("Move_Cartesian", IgusAddressKind.MoveCart, 0, "Move_Cartesian", "PLCInputBool"),
        };
        foreach (var g in good)
        {
            Assert.True(IgusRebelAddressParser.TryParse(g.Address, out var a, out var error), g.Address + ": " + error);
            Assert.Equal((g.Kind, g.Number, g.Normalized, g.WireType), (a.Kind, a.Number, a.Normalized, a.WireType));
        }
        Assert.True(IgusRebelAddressParser.TryParse("dout3", out var dout, out _));
        // Bit is zero-based, so dout3 is bit 2. A DOUT mask of 5 therefore sets dout1 and dout3.
        Assert.Equal(2, dout.Bit);

        // Covers the range edges axis 1 to 6, dout 1 to 64 and gsig 0 to 99, plus unknown words,
        // empty, null, bare move and a trailing suffix.
        foreach (var bad in new[] { "axis0", "axis7", "dout0", "dout65", "gsig100", "joint1", "", null, "move", "axis1.x" })
        {
            Assert.False(IgusRebelAddressParser.TryParse(bad, out _, out var error), bad);
            Assert.Contains("igus Rebel address", error);
        }
    }

    [Fact]
    public void CriCodec_FramesCommandsAndParsesStatusVersionAndErrors()
    {
        // An override of 140 is clamped to 100 before framing.
        Assert.Equal("CMD Override 100", CriProtocol.Override(140));
        Assert.Equal("CMD SetActive false", CriProtocol.SetActive(false));
        Assert.Equal("CMD GSIG 7 true", CriProtocol.GlobalSignal(7, true));
        // Two axes are padded with zeros to nine position values before the velocity 25.
        Assert.Equal("CMD Move Joint 1.5 -2 0 0 0 0 0 0 0 25", CriProtocol.MoveJoint(new[] { 1.5f, -2f }, 25));
        // Whole numbers are written without decimals and 5.25 as is, with #base appended after the
        // speed.
        Assert.Equal("CMD Move Cart 1 2 3 -4 5.25 6 0 0 0 150 #base", CriProtocol.MoveCart(1, 2, 3, -4, 5.25, 6, 150));

        Assert.False(CriProtocol.TrySplit("noise CRISTART 12 STATUS DOUT 5 CRIEND", out var parts)); // the reader cuts noise
        Assert.True(CriProtocol.TrySplit(
            "CRISTART 12 STATUS MODE joint POSJOINTCURRENT 1 2 3 4 5 -6.5 0 0 0 OVERRIDE 40.0 DOUT 5 ESTOP 1 ERROR no_error estop KINSTATE 13 CRIEND",
            out parts));
        Assert.Equal("STATUS", CriProtocol.TypeOf(parts));
        var status = new CriStatus();
        // The result is written into the passed CriStatus. Joints ends up with six values although
        // nine followed POSJOINTCURRENT.
        Assert.True(CriProtocol.TryParseStatus(parts, 17, status, out var error), error);
        // ERROR takes every token up to the next keyword, here "no_error estop".
        Assert.Equal(("joint", 40.0, 5UL, 1, 13, "no_error estop"),
            (status.Mode, status.Override, status.DigitalOutputs, status.EmergencyStop, status.KinematicState, status.Error));
        Assert.Equal(new[] { 1, 2, 3, 4, 5, -6.5 }, status.Joints);
        var copy = new CriStatus();
        status.CopyTo(copy);
        Assert.Equal(status.Joints, copy.Joints);
        Assert.Equal(status.Error, copy.Error);

        // a partial status keeps the fields it does not carry; missing or bad values are errors
        Assert.True(CriProtocol.TrySplit("CRISTART 13 STATUS DOUT 0 CRIEND", out parts));
        // The partial status changes only the output mask to 0; Override stays at 40 from the
        // earlier status.
        Assert.True(CriProtocol.TryParseStatus(parts, 17, status, out _));
        Assert.Equal((0UL, 40.0), (status.DigitalOutputs, status.Override));
        // These are three joint values, a non-numeric override and a negative output mask; all
        // split fine but fail to parse.
        foreach (var bad in new[] { "CRISTART 1 STATUS POSJOINTCURRENT 1 2 3 CRIEND", "CRISTART 1 STATUS OVERRIDE high CRIEND", "CRISTART 1 STATUS DOUT -1 CRIEND" })
        {
            Assert.True(CriProtocol.TrySplit(bad, out parts));
            Assert.False(CriProtocol.TryParseStatus(parts, 17, new CriStatus(), out error));
            Assert.NotNull(error);
        }
        // These frames have a non-numeric sequence number, no message type, no CRIEND and no
        // CRISTART.
        foreach (var bad in new[] { "CRISTART x STATUS CRIEND", "CRISTART 1 CRIEND", "CRISTART 1 STATUS", "1 STATUS MODE joint CRIEND" })
            Assert.False(CriProtocol.TrySplit(bad, out _), bad);

        Assert.True(CriProtocol.TrySplit("CRISTART 2 VERSION V18.2 CRIEND", out parts));
        Assert.True(CriProtocol.TryParseVersion(parts, out var version));
        // "V18.2" yields the major number 18, while a version without digits such as "beta" is
        // rejected.
        Assert.Equal(18, version);
        Assert.True(CriProtocol.TrySplit("CRISTART 2 VERSION beta CRIEND", out parts));
        Assert.False(CriProtocol.TryParseVersion(parts, out _));
    }
}

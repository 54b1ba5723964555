/*
 * Runs UniversalRobotsWorker end to end against an in-process RtdeControllerServer, then checks
 * the address parser and AddressValidation directly. Each worker test builds an InterfaceConfig
 * from JSON, starts the worker with a fresh SignalStore, changes robot state on the server, and
 * polls with Until until the store or the server shows the result. The server's Log records each
 * text command the worker sends, so tests can check the handshake order. Every started worker is
 * stopped in a finally block, which runs before the server's using scope disposes it.
 */
using dalnebex.Connect.Config;
using dalnebex.Connect.Core;
using dalnebex.Connect.Protocols.UniversalRobots;
using dalnebex.Connect.Workers;
using dalnebex.Stubs.Servers.UrRtde;
using Microsoft.Extensions.Logging.Abstractions;
using Newtonsoft.Json;
using Xunit;
using static dalnebex.Tests.Core.Wait;

namespace dalnebex.Tests.Workers;

/// <summary>The universal-robots job (UniversalRobotsWorker over RTDE v2) against the RTDE controller stand-in, and
/// the address rules beneath.</summary>
public class UniversalRobotsWorkerTests
{
    /// <summary>The interface as the configuration file holds it, read the way ConfigStore reads it.</summary>
    private static InterfaceConfig Config(RtdeControllerServer robot, bool allowWrites, int axisCount, params (string Name, string Address, string Type)[] signals)
    {
        // Each setting the worker reads appears here as a key. updateCycleMs 10 keeps polling
        // quick, reconnectDelaySec 1 keeps the reconnect test short, and outputFrequency 50.0
        // shows up later as the "O 50" recipe command.
        var json = JsonConvert.SerializeObject(new
        {
            id = "ur1",
            type = "universal-robots",
            updateCycleMs = 10,
            reconnectDelaySec = 1,
            allowWebToPlc = allowWrites,
            universalRobots = new { host = robot.Host, rtdePort = robot.Port, outputFrequency = 50.0, axisCount, connectTimeoutMs = 1000 },
            signals = signals.Select(s => new { name = s.Name, protocolAddress = s.Address, type = s.Type }),
        });
        // ObjectCreationHandling.Replace makes lists and objects from the JSON replace any
        // defaults the config classes create, instead of being merged into them, so only the
        // test's signals exist.
        return JsonConvert.DeserializeObject<InterfaceConfig>(json,
            new JsonSerializerSettings { ObjectCreationHandling = ObjectCreationHandling.Replace })!;
    }

    private static (UniversalRobotsWorker Worker, SignalStore Store) Start(InterfaceConfig config)
    {
        // The store gets a delegate that always returns 1000 in place of a live value, so nothing
        // in these tests depends on elapsed time.
        var store = new SignalStore(NullLogger<SignalStore>.Instance, () => 1000);
        // Because WriteSeatGate always returns true, writes depend only on allowWebToPlc and the
        // signal's address and type.
        var worker = new UniversalRobotsWorker(config, store, NullLogger<UniversalRobotsWorker>.Instance) { WriteSeatGate = () => true };
        // The helper is synchronous, so it blocks on StartAsync; tests still poll for Connected or
        // data afterwards.
        worker.StartAsync(CancellationToken.None).GetAwaiter().GetResult();
        return (worker, store);
    }

    [Fact]
    public async Task Read_JointsInDegreesIoBitsAndModesArriveFromTheDataPackages()
    {
        using var robot = RtdeControllerServer.StartNew();
        // Joints are set in radians and read back in degrees: joint 0 at PI/2 becomes 90 on axis1,
        // and joint 2 at -PI/4 becomes -45 on axis3.
        robot.SetJoint(0, Math.PI / 2);
        robot.SetJoint(2, -Math.PI / 4);
        robot.SetInputBit(2, true);
        // The configurable bank sits 8 bits above the standard one, as the parser table also shows
        // with ci7 on bit 15.
        robot.SetInputBit(9, true); // configurable input 1
        // The three values are robot mode, safety mode and runtime state. Runtime state 2 makes
        // runtime.running true, and 4 later makes it false.
        robot.SetModes(7, 1, 2);
        var (worker, store) = Start(Config(robot, false, 6,
            ("Elbow", "axis3", ""),
            ("Sensor", "di2", ""),
            ("Other", "di3", ""),
            ("Part", "ci1", ""),
            ("Mode", "status.robotMode", ""),
            ("Safety", "safety_mode", ""),
            ("Runtime", "runtime.state", ""),
            ("Running", "runtime.running", "")));
        try
        {
            // Elbow reaching -45 proves a data package has been decoded. The assertions that
            // follow read that package or a later one.
            await Until(() => Equals(store.Get("Elbow"), -45f), "the first data package");
            Assert.Equal(90f, store.Get("ur1.axis1"));
            Assert.Equal(0f, store.Get("ur1.axis2"));
            // Automatic ur1.axisN names exist up to axisCount, but an axis that has an explicit
            // signal is published only under that signal's name.
            Assert.Null(store.Get("ur1.axis3")); // the explicit signal took the slot
            // An empty type takes the wire type from the address, and axes give PLCOutputFloat.
            Assert.Equal("PLCOutputFloat", store.GetType("Elbow"));
            Assert.Equal(true, store.Get("Sensor"));
            Assert.Equal(false, store.Get("Other"));
            Assert.Equal(true, store.Get("Part"));
            Assert.Equal(7, store.Get("Mode"));
            Assert.Equal(1, store.Get("Safety"));
            Assert.Equal(2, store.Get("Runtime"));
            Assert.Equal(true, store.Get("Running"));
            Assert.Equal(WorkerStatus.Connected, worker.Status);
            Assert.Empty(worker.SignalIssues);

            // Version 2, one output recipe at the configured frequency, no input recipe without write signals, start.
            var log = robot.Log;
            // The handshake must run in this order: protocol version, output recipe with frequency
            // and variable list, then start.
            Assert.Equal("V 2", log[0]);
            Assert.Equal("O 50 timestamp,actual_q,actual_digital_input_bits,actual_digital_output_bits,robot_mode,safety_mode,runtime_state", log[1]);
            Assert.Equal("S", log[2]);
            // With allowWebToPlc false, no signal writes, so no input recipe is requested.
            Assert.DoesNotContain(log, l => l.StartsWith("I ", StringComparison.Ordinal));

            robot.SetJoint(2, Math.PI);
            robot.SetModes(7, 1, 4); // paused
            // Both conditions sit in one wait because the joint and the mode change may arrive in
            // different packages.
            await Until(() => Equals(store.Get("Elbow"), 180f) && Equals(store.Get("Running"), false), "the changed robot image");
            Assert.Equal(4, store.Get("Runtime"));
        }
        finally { await worker.StopAsync(CancellationToken.None); }
    }

    [Fact]
    public async Task Write_OutputSignalsReachTheRobotThroughTheInputRecipe()
    {
        using var robot = RtdeControllerServer.StartNew();
        // Gripper asks for PLCInputBool explicitly, while Lamp leaves its type empty and gets it
        // from its co address.
        var (worker, store) = Start(Config(robot, true, 6,
            ("Gripper", "do3", "PLCInputBool"),
            ("Lamp", "co2", "")));
        try
        {
            await Until(() => worker.Status == WorkerStatus.Connected, "the connect");
            // The input recipe sends a mask beside each output bank, so a write can change only
            // the masked bits.
            Assert.Contains("I standard_digital_output_mask,standard_digital_output,configurable_digital_output_mask,configurable_digital_output", robot.Log);
            store.SetMany(new Dictionary<string, object> { ["Gripper"] = true, ["Lamp"] = true });
            // co2 lands on output bit 10 because configurable outputs start at bit 8.
            await Until(() => robot.GetOutputBit(3) && robot.GetOutputBit(10), "the outputs");

            store.Set("Gripper", false);
            await Until(() => !robot.GetOutputBit(3), "the reset");
            Assert.True(robot.GetOutputBit(10)); // the mask left the other bank alone
            // do2 was never written, and the mask for the standard bank covered bit 3 only.
            Assert.False(robot.GetOutputBit(2));
        }
        finally { await worker.StopAsync(CancellationToken.None); }
    }

    [Fact]
    public async Task Write_WithoutAllowWebToPlcNoInputPackageIsSent()
    {
        using var robot = RtdeControllerServer.StartNew();
        var (worker, store) = Start(Config(robot, false, 6, ("Gripper", "do3", "")));
        try
        {
            await Until(() => worker.Status == WorkerStatus.Connected, "the connect");
            store.Set("Gripper", true);
            // The package count is taken after the Set. Waiting for ten more server packages and
            // more than ten worker packages gives the worker many cycles in which it could have
            // sent the write.
            var after = robot.OutputPackages;
            await Until(() => robot.OutputPackages >= after + 10 && worker.PackageCount > 10, "more data packages");
            Assert.False(robot.GetOutputBit(3));
            // Zero input packages shows the write never left the worker, not that the robot
            // ignored it.
            Assert.Equal(0, robot.InputPackages);
        }
        finally { await worker.StopAsync(CancellationToken.None); }
    }

    [Fact]
    public async Task Issues_BadAddressesRangesTypesAndDuplicatesBecomeSignalIssues()
    {
        using var robot = RtdeControllerServer.StartNew();
        robot.SetInputBit(1, true);
        // axisCount 4 makes axis5 valid to parse but out of range. axis7 is outside the parser's
        // 1–6 and is a BadAddress. do1 cannot take PLCOutputBool. DI1 normalizes to di1, which
        // Good already holds.
        var (worker, store) = Start(Config(robot, true, 4,
            ("Good", "di1", ""),
            ("Typo", "joint1", ""),
            ("NoSuchAxis", "axis7", ""),
            ("Beyond", "axis5", ""),
            ("ReadAnOutput", "do1", "PLCOutputBool"),
            ("Twice", "DI1", "")));
        try
        {
            await Until(() => Equals(store.Get("Good"), true), "the first data package");
            var kinds = worker.SignalIssues.ToDictionary(i => i.Signal, i => i.Kind);
            Assert.Equal(SignalIssueKinds.BadAddress, kinds["Typo"]);
            Assert.Equal(SignalIssueKinds.BadAddress, kinds["NoSuchAxis"]);
            Assert.Equal(SignalIssueKinds.ChannelOutOfRange, kinds["Beyond"]);
            Assert.Equal(SignalIssueKinds.TypeMismatch, kinds["ReadAnOutput"]);
            Assert.Equal(SignalIssueKinds.DuplicateChannel, kinds["Twice"]);
            // Exactly five issues: Good, the only valid signal, has none.
            Assert.Equal(5, kinds.Count);
            // The automatic axis signals are still published up to axisCount 4 despite the issues.
            Assert.NotNull(store.Get("ur1.axis4"));
            Assert.Null(store.Get("ur1.axis5"));
            // allowWrites is true here, yet the only write address (do1) was rejected, so no input
            // recipe is requested.
            Assert.DoesNotContain(robot.Log, l => l.StartsWith("I ", StringComparison.Ordinal)); // no valid write signal
        }
        finally { await worker.StopAsync(CancellationToken.None); }
    }

    [Fact]
    public async Task Reconnect_ALostControllerIsReconnectedAndStreamsAgain()
    {
        using var robot = RtdeControllerServer.StartNew();
        robot.SetJoint(0, 0.5);
        var (worker, store) = Start(Config(robot, false, 1));
        try
        {
            // 0.5 rad is 28.6479 degrees. The tolerance absorbs float rounding.
            await Until(() => store.Get("ur1.axis1") is float f && Math.Abs(f - 28.6479f) < 1e-3, "the first data package");
            robot.Offline = true;
            // Either status counts, since timing decides which one the poll sees first.
            await Until(() => worker.Status is WorkerStatus.Error or WorkerStatus.Reconnecting, "the lost connection");
            robot.SetJoint(0, -0.5);
            robot.Offline = false;
            await Until(() => worker.Status == WorkerStatus.Connected && store.Get("ur1.axis1") is float f && f < -28f, "the reconnect");
            // At least two connections shows the new value came through a fresh session.
            Assert.True(robot.Connections >= 2);
        }
        finally { await worker.StopAsync(CancellationToken.None); }
    }

    [Fact]
    public async Task Connect_RefusedVersionIsAConfigurationErrorAndHeldInputsAreRetried()
    {
        using var old = RtdeControllerServer.StartNew();
        // A server limited to version 1 refuses the worker's "V 2" request.
        old.MaxProtocolVersion = 1;
        var (worker, _) = Start(Config(old, false, 6));
        try
        {
            await Until(() => worker.LastError?.Contains("protocol version 2") == true, "the refusal");
            Assert.Equal(WorkerStatus.Error, worker.Status);
            // The refusal is treated as a configuration error, so the worker stops instead of
            // reconnecting.
            Assert.Equal(1, old.Connections); // parked, not retried
        }
        finally { await worker.StopAsync(CancellationToken.None); }

        using var robot = RtdeControllerServer.StartNew();
        // Reserving standard_digital_output makes the input recipe for do0 fail with "already
        // controlled". Unlike the version refusal, this failure is retried, which the second
        // connection proves.
        robot.Reserve("standard_digital_output");
        (worker, _) = Start(Config(robot, true, 6, ("Gripper", "do0", "")));
        try
        {
            await Until(() => robot.Connections >= 2, "a retry");
            Assert.Contains("already controlled", worker.LastError);
            Assert.NotEqual(WorkerStatus.Connected, worker.Status);
        }
        finally { await worker.StopAsync(CancellationToken.None); }
    }

    /// <summary>
    /// In the table, Bit holds Index for axes and the bit number for other kinds. ci7 maps to 15
    /// and co0 to 8, so both configurable banks are offset by 8. Normalized shows trimming,
    /// lowercasing and aliases such as safety_mode becoming status.safetyMode.
    /// </summary>
    [Fact]
    public void Parser_AddressesKindsBitsAndWireTypes()
    {
        (string Address, UrAddressKind Kind, int Bit, string Normalized, string WireType)[] good =
        [
            ("axis1", UrAddressKind.Axis, 1, "axis1", "PLCOutputFloat"),
            (" AXIS6 ", UrAddressKind.Axis, 6, "axis6", "PLCOutputFloat"),
            ("di0", UrAddressKind.DigitalIn, 0, "di0", "PLCOutputBool"),
            ("ci7", UrAddressKind.ConfigurableIn, 15, "ci7", "PLCOutputBool"),
            ("do7", UrAddressKind.DigitalOut, 7, "do7", "PLCInputBool"),
            ("co0", UrAddressKind.ConfigurableOut, 8, "co0", "PLCInputBool"),
            ("status.ROBOTMODE", UrAddressKind.Status, 0, "status.robotMode", "PLCOutputInt"),
            ("safety_mode", UrAddressKind.Status, 0, "status.safetyMode", "PLCOutputInt"),
            ("runtime_state", UrAddressKind.Runtime, 0, "runtime.state", "PLCOutputInt"),
            ("runtime.running", UrAddressKind.Runtime, 0, "runtime.running", "PLCOutputBool"),
        ];
        foreach (var g in good)
        {
            Assert.True(UniversalRobotsAddressParser.TryParse(g.Address, out var a, out var error), g.Address + ": " + error);
            // Axes are compared by Index and all other kinds by Bit, so a single tuple covers
            // every row.
            Assert.Equal((g.Kind, g.Bit, g.Normalized, g.WireType), (a.Kind, a.Kind == UrAddressKind.Axis ? a.Index : a.Bit, a.Normalized, a.WireType));
            // IsWrite is true only for the two output kinds.
            Assert.Equal(g.Kind is UrAddressKind.DigitalOut or UrAddressKind.ConfigurableOut, a.IsWrite);
        }
        // Rejected inputs include empty and null, axis numbers outside 1–6, a digital bit above 7,
        // a prefix with no number, unknown status names, a name outside the address forms, and a
        // trailing segment.
        foreach (var bad in new[] { "", null, "axis0", "axis7", "di8", "do", "status.mode", "actual_TCP_pose", "runtime.state.x" })
            Assert.False(UniversalRobotsAddressParser.TryParse(bad, out _, out _), bad);

        // The mapping editor asks the same parser.
        var ok = AddressValidation.Validate("Universal Robots", "ci3", "bool", "");
        // With an empty requested type, the parser supplies PLCOutputBool as the effective type
        // for a configurable input.
        Assert.Equal((true, true, "PLCOutputBool", "ci3"), (ok.Checked, ok.Valid, ok.EffectiveType, ok.NormalizedAddress));
        // A request for PLCOutputBool on do1 is invalid, yet EffectiveType still reports
        // PLCInputBool, the type the address requires.
        var wrong = AddressValidation.Validate("Universal Robots", "do1", "bool", "PLCOutputBool");
        Assert.False(wrong.Valid);
        Assert.Equal("PLCInputBool", wrong.EffectiveType);
        Assert.False(AddressValidation.Validate("Universal Robots", "axis9", "", "").Valid);
    }
}

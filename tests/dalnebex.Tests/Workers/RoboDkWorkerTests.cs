/*
 * Runs RoboDkWorker against a local TCP server that models a RoboDK station with two robots. The
 * worker reads joints, parameters and program state into a SignalStore and writes store changes
 * back to the station. Create builds the interface JSON, fills in the running station's host, port
 * and timeout, and deserializes it as a whole configuration, so the worker sees what a config file
 * would produce. RunAsync starts the worker, waits for Connected, and returns a Stopper whose
 * disposal stops it within Deadline. Assertions read the store and the station's recorded
 * commands, parameters, run mode and counters; writes need AllowWebToPlc and a WriteSeatGate
 * returning true.
 */
using dalnebex.Connect.Config;
using dalnebex.Connect.Core;
using dalnebex.Connect.Protocols.RoboDk;
using dalnebex.Connect.Workers;
using dalnebex.Stubs.Servers.RoboDk;
using Microsoft.Extensions.Logging.Abstractions;
using Newtonsoft.Json;
using Xunit;

namespace dalnebex.Tests.Workers;

/// <summary>The <c>roboDk</c> job against the RoboDK API stand-in (TCP) on a free loopback port.</summary>
public class RoboDkWorkerTests
{
    /// <summary>
    /// This is the upper bound for every Until wait and for stopping a worker.
    /// </summary>
    private static readonly TimeSpan Deadline = TimeSpan.FromSeconds(10);

    [Fact]
    public async Task Station_JointsAndParametersArriveUnderTheConfiguredNamesAndTypes()
    {
        await using var station = StartStation();
        // The station stores parameters as text, and each signal's configured type decides how
        // that text is parsed.
        station.SetParam("Counter", "7");
        station.SetParam("Label", "hello world");
        station.SetParam("Gain", "0.25");
        // Axis1 is bound to the name J1, while the unconfigured axes still arrive under their
        // rd.axisN auto names.
        var (worker, store) = Create(station, """
            { "RoboDk": { "RobotName": "UR10e", "ParamPollMs": 0 },
              "Signals": [ { "Name": "J1", "ProtocolAddress": "axis1" },
                           { "Name": "Counter", "Type": "PLCOutputInt", "ProtocolAddress": "param:Counter" },
                           { "Name": "Gain", "Type": "PLCOutputFloat", "ProtocolAddress": "param:Gain" },
                           { "Name": "Label", "ProtocolAddress": "param:Label" } ] }
            """);
        await using var _ = await RunAsync(worker);

        // UR10e was added with joints 10 to 60, so J1 is 10 and rd.axis6 is 60. The parameter
        // texts 7, 0.25 and hello world become an int, a float and a string.
        await Until(() => Equals(store.Get("J1"), 10f) && Equals(store.Get("rd.axis6"), 60f)
            && Equals(store.Get("Counter"), 7) && Equals(store.Get("Gain"), 0.25f) && Equals(store.Get("Label"), "hello world"));
        // A later change on the station is picked up by the running worker.
        station.SetParam("Counter", "8");
        await Until(() => Equals(store.Get("Counter"), 8));

        Assert.Null(store.Get("rd.axis1"));                                   // axis1 is bound by name J1
        Assert.Equal("UR10e", Prop(worker.StatusDetails, "resolvedRobot"));
        Assert.Equal(0, station.RunMode);                                      // no write seat: simulate mode not forced
        Assert.DoesNotContain("S_RunMode", station.Commands);
        // The connect sequence always begins with these three commands, in this order.
        Assert.Equal(new[] { "G_Item2", "G_Name", "G_Thetas" }, station.Commands.Take(3));
    }

    [Fact]
    public async Task StoreWrites_ReachTheStationOnlyWithAllowWebToPlcAndASeat()
    {
        await using var station = StartStation();
        // AxisCount 0 turns joint reading off. Target is an input float parameter, and Speed maps
        // to the simulation speed.
        var (worker, store) = Create(station, """
            { "AllowWebToPlc": true, "RoboDk": { "RobotName": "UR10e", "AxisCount": 0 },
              "Signals": [ { "Name": "Target", "Type": "PLCInputFloat", "ProtocolAddress": "param:Target" },
                           { "Name": "Speed", "ProtocolAddress": "simspeed" } ] }
            """);
        var seat = false;
        // The gate closes over a local variable, so the test can grant the seat while the worker
        // is running.
        worker.WriteSeatGate = () => seat;
        await using var _ = await RunAsync(worker);

        store.Set("Target", 1.5f);                                             // no seat: stays local
        // Waiting more than three cycles gives the worker several chances to write before the test
        // asserts that nothing reached the station.
        long cycles = worker.CycleCount;
        await Until(() => worker.CycleCount > cycles + 3);
        Assert.Null(station.GetParam("Target"));

        seat = true;
        store.Set("Target", 2.5f);
        store.Set("Speed", 0.5f);
        // The parameter is written as the text 2.5, and the speed of 0.5 goes out as 500, the
        // value SpeedToWire gives for 0.5.
        await Until(() => station.GetParam("Target") == "2.5" && station.SimulationSpeed == 500);
        Assert.Equal(0, station.RunMode);                                      // the seat came after the connect
        Assert.DoesNotContain("G_Thetas", station.Commands);                    // no axes configured
    }

    [Fact]
    public async Task Program_RunLoopAndStopCommandsDriveTheStationWithFeedback()
    {
        await using var station = StartStation();
        station.AddProgram("Pick", "UR10e", 150, 0, 0, 90, 0, 45, 0);
        var (worker, store) = Create(station, """
            { "AllowWebToPlc": true, "RoboDk": { "RobotName": "UR10e", "ProgramName": "Pick", "SimulationSpeed": 2.0 },
              "Signals": [ { "Name": "Run", "ProtocolAddress": "prog:run" },
                           { "Name": "Stop", "ProtocolAddress": "prog:stop" },
                           { "Name": "Loop", "ProtocolAddress": "prog:loop" } ] }
            """);
        worker.WriteSeatGate = () => true;
        await using var _ = await RunAsync(worker);
        Assert.Equal(1, station.RunMode);                                      // forced SIMULATE with the seat
        // The configured SimulationSpeed of 2.0 is sent as 2000, using the same thousandfold
        // scaling as simspeed.
        await Until(() => station.SimulationSpeed == 2000);                    // settings speed, sent once

        // Setting Run to true starts the program once.
        store.Set("Run", true);
        await Until(() => station.ProgramStarts == 1);
        // After the program finishes, ok is true, busy is false, and the error text is empty.
        await Until(() => Equals(store.Get("rd.prog.ok"), true) && Equals(store.Get("rd.prog.busy"), false));
        await Until(() => Equals(store.Get("rd.axis3"), 90f) && Equals(store.Get("rd.axis5"), 45f));
        Assert.Equal("", store.Get("rd.prog.error"));

        // With Loop set, Run is toggled false and then true to start the program again. The loop
        // then restarts it on each completion, so the start count reaches at least 3.
        store.Set("Loop", true);
        store.Set("Run", false);
        store.Set("Run", true);
        await Until(() => station.ProgramStarts >= 3);                         // the loop restarted it
        // Stop halts the program once and clears busy. The 400 ms pause below shows that no
        // further start follows.
        store.Set("Stop", true);
        await Until(() => station.ProgramStops == 1 && !worker.IsProgramRunning);
        Assert.False((bool)store.Get("rd.prog.busy")!);
        int starts = station.ProgramStarts;
        await Task.Delay(400);
        Assert.Equal(starts, station.ProgramStarts);                           // a stop ends the loop
    }

    [Fact]
    public async Task BadAddressesBecomeSignalIssues_AndAnUnknownRobotFailsTheConnect()
    {
        await using var station = StartStation();
        // The station has no robot named KR16, and AxisCount 2 limits axis addresses to axis1 and
        // axis2.
        var (worker, store) = Create(station, """
            { "RoboDk": { "RobotName": "KR16", "AxisCount": 2 },
              "Signals": [ { "Name": "A", "ProtocolAddress": "axis13" },
                           { "Name": "B", "ProtocolAddress": "axis3" },
                           { "Name": "C", "ProtocolAddress": "prog:run" },
                           { "Name": "D", "ProtocolAddress": "param:two words" },
                           { "Name": "E", "ProtocolAddress": "axis1", "Type": "PLCInputBool" },
                           { "Name": "F", "ProtocolAddress": "param:X" },
                           { "Name": "G", "ProtocolAddress": "param:X" } ] }
            """);
        // Signals are compiled without connecting, so address problems are reported even though
        // the connect fails later.
        worker.CompileSignalsForTest();
        var kinds = worker.SignalIssues.ToDictionary(i => i.Signal, i => i.Kind);
        Assert.Equal(SignalIssueKinds.BadAddress, kinds["A"]);
        Assert.Equal(SignalIssueKinds.ChannelOutOfRange, kinds["B"]);
        Assert.Equal(SignalIssueKinds.BadAddress, kinds["C"]);                // prog:* needs a program name
        Assert.Equal(SignalIssueKinds.BadAddress, kinds["D"]);
        Assert.Equal(SignalIssueKinds.TypeMismatch, kinds["E"]);
        // Of the two signals on the same parameter, only the second is flagged, so the first keeps
        // the channel.
        Assert.Equal(SignalIssueKinds.DuplicateChannel, kinds["G"]);
        Assert.False(kinds.ContainsKey("F"));
        // A signal with a bad address gets no value in the store.
        Assert.Null(store.Get("C"));

        await worker.StartAsync(CancellationToken.None);
        try
        {
            // The connect fails on the missing robot, and the status never reaches Connected.
            await Until(() => worker.LastError?.Contains("RoboDK-Roboter 'KR16' nicht gefunden") == true);
            Assert.NotEqual(WorkerStatus.Connected, worker.Status);
        }
        finally { await worker.StopAsync(CancellationToken.None); }
    }

    [Fact]
    public async Task UnknownParameterIsAnIssue_ALostStationReconnects_AndALicenceRefusalIsReported()
    {
        await using var station = StartStation();
        station.SetParam("Counter", "1");
        var (worker, store) = Create(station, """
            { "ReconnectDelaySec": 1, "RoboDk": { "RobotName": "UR10e", "ParamPollMs": 0 },
              "Signals": [ { "Name": "Counter", "Type": "PLCOutputInt", "ProtocolAddress": "param:Counter" },
                           { "Name": "Missing", "Type": "PLCOutputInt", "ProtocolAddress": "param:Missing" },
                           { "Name": "Text", "Type": "PLCOutputInt", "ProtocolAddress": "param:Text" } ] }
            """);
        // Text holds letters but its signal is an int, so it becomes a TypeMismatch, and Missing
        // does not exist on the station, so it is ReadUnavailable. Counter is still read, so these
        // issues do not block the other signals.
        station.SetParam("Text", "abc");
        await using var _ = await RunAsync(worker);
        await Until(() => Equals(store.Get("Counter"), 1) && worker.SignalIssues.Count == 2);
        Assert.Equal(SignalIssueKinds.ReadUnavailable, worker.SignalIssues.Single(i => i.Signal == "Missing").Kind);
        Assert.Equal(SignalIssueKinds.TypeMismatch, worker.SignalIssues.Single(i => i.Signal == "Text").Kind);

        station.DropConnections();                                             // the station goes away
        station.SetParam("Counter", "2");
        // A connection count of 2 shows the worker opened a new connection after the drop, and the
        // new Counter value shows that reading resumed.
        await Until(() => station.Connections == 2 && worker.Status == WorkerStatus.Connected && Equals(store.Get("Counter"), 2));

        // StatusError maps status 9 to a licence exception, and the worker reports that under
        // licenseError in StatusDetails.
        station.ForcedStatus = 9;                                              // the station refuses the API licence
        station.DropConnections();
        await Until(() => Prop(worker.StatusDetails, "licenseError") is string);
        Assert.Contains("no valid license", (string)Prop(worker.StatusDetails, "licenseError"));
    }

    [Fact]
    public void AddressParserAndCodecRules()
    {
        // Parsing trims whitespace, ignores the case of the keyword and lowercases it, but a
        // parameter name keeps its own case.
        foreach (var (text, kind, normalized) in new[]
        {
            (" AXIS12 ", RoboDkAddressKind.Axis, "axis12"), ("param:Speed_1", RoboDkAddressKind.Param, "param:Speed_1"),
            ("Prog:Run", RoboDkAddressKind.ProgRun, "prog:run"), ("prog:STOP", RoboDkAddressKind.ProgStop, "prog:stop"),
            ("prog:loop", RoboDkAddressKind.ProgLoop, "prog:loop"), ("SimSpeed", RoboDkAddressKind.SimSpeed, "simspeed"),
        })
        {
            Assert.True(RoboDkAddressParser.TryParse(text, out var a, out var error), error);
            Assert.Equal((kind, normalized), (a.Kind, a.Normalized));
        }
        // Axis numbers run from 1 to 12. Empty or spaced parameter names, unknown prog verbs,
        // other keywords, an empty string and null are all refused.
        foreach (var bad in new[] { "axis0", "axis13", "param:", "param:a b", "prog:pause", "joint1", "", null })
            Assert.False(RoboDkAddressParser.TryParse(bad, out _, out _));

        RoboDkAddressParser.TryParse("param:P", out var p, out _);
        Assert.Equal("PLCOutputString", p.EffectiveWireType(""));              // a parameter follows the signal's direction
        Assert.Equal("PLCInputInt", p.EffectiveWireType("PLCInputInt"));
        RoboDkAddressParser.TryParse("axis2", out var axis, out _);
        Assert.Equal("PLCOutputFloat", axis.EffectiveWireType("PLCInputBool")); // an axis fixes its type

        // Speed is scaled by 1000. A speed of 0 becomes 1, and NaN becomes 1000.
        Assert.Equal(500, RoboDkCodec.SpeedToWire(0.5));
        Assert.Equal(1, RoboDkCodec.SpeedToWire(0));
        Assert.Equal(1000, RoboDkCodec.SpeedToWire(double.NaN));
        // Status 2 is not an error. Status 9, and status 10 with a licence text, are licence
        // errors; any other status 10 text becomes the message, and unknown codes get a generic
        // message.
        Assert.Null(RoboDkCodec.StatusError(2, "warning"));
        Assert.IsType<RoboDkLicenseException>(RoboDkCodec.StatusError(9, null));
        Assert.IsType<RoboDkLicenseException>(RoboDkCodec.StatusError(10, "License expired"));
        Assert.Equal("Target unreachable", RoboDkCodec.StatusError(10, "Target unreachable")!.Message);
        Assert.Equal("RoboDK returned the unknown status 200.", RoboDkCodec.StatusError(200, null)!.Message);

        // The parameter text is trimmed, and 1 reads as true. For an int signal 2.5 becomes 3,
        // while 1e12 is out of range and is refused.
        Assert.True(RoboDkWorker.TryParseParam(" 1 ", "PLCOutputBool", out var b) && (bool)b!);
        Assert.True(RoboDkWorker.TryParseParam("2.5", "PLCOutputInt", out var i) && (int)i! == 3);
        Assert.False(RoboDkWorker.TryParseParam("1e12", "PLCOutputInt", out _));
        // Formatting writes true as 1 and a float in its short form, and it refuses a string for
        // an int signal.
        Assert.True(RoboDkWorker.TryFormatParam(true, "PLCInputBool", out var t) && t == "1");
        Assert.True(RoboDkWorker.TryFormatParam(0.1f, "PLCInputFloat", out t) && t == "0.1");
        Assert.False(RoboDkWorker.TryFormatParam("x", "PLCInputInt", out _));
    }

    /// <summary>
    /// UR10e has six joints with values 10 to 60, and Second has two. The station's Port is read
    /// back by Create.
    /// </summary>
    private static RoboDkStationStandIn StartStation()
    {
        var station = new RoboDkStationStandIn();
        station.AddRobot("UR10e", 10, 20, 30, 40, 50, 60);
        station.AddRobot("Second", 1, 2);
        station.Start();
        return station;
    }

    /// <summary>
    /// StatusDetails is typed as object, so its properties are read by reflection. The call throws
    /// if the property or its value is missing.
    /// </summary>
    private static object Prop(object? o, string name) => o!.GetType().GetProperty(name)!.GetValue(o)!;

    /// <summary>Builds the roboDk interface as the configuration file holds it and the worker as WorkerManager.CreateWorker does.</summary>
    private static (RoboDkWorker Worker, SignalStore Store) Create(RoboDkStationStandIn station, string iface)
    {
        // Every test's JSON must contain a RoboDk object, because the cast below requires it. Id,
        // Type and the connection settings are always set here, while UpdateCycleMs is set to 10
        // only when the test leaves it out.
        var json = Newtonsoft.Json.Linq.JObject.Parse(iface);
        json["Id"] = "rd";
        json["Type"] = "roboDk";
        json["UpdateCycleMs"] ??= 10;
        var rd = (Newtonsoft.Json.Linq.JObject)json["RoboDk"]!;
        rd["Host"] = "127.0.0.1";
        rd["Port"] = station.Port;
        rd["ResponseTimeoutMs"] = 2000;
        // The interface is wrapped in an Interfaces array and deserialized with Replace, matching
        // how configuration is read, so lists in the JSON replace defaults instead of adding to
        // them.
        var root = JsonConvert.DeserializeObject<ConnectConfig>($$"""{ "Interfaces": [ {{json}} ] }""",
            new JsonSerializerSettings { ObjectCreationHandling = ObjectCreationHandling.Replace })!;
        var config = root.Interfaces[0];
        Assert.Equal(InterfaceType.RoboDk, config.Type.ToUpperInvariant());

        var store = new SignalStore(NullLogger<SignalStore>.Instance, () => 1000);
        return (new RoboDkWorker(config, store, NullLogger<RoboDkWorker>.Instance), store);
    }

    private static async Task<IAsyncDisposable> RunAsync(RoboDkWorker worker)
    {
        await worker.StartAsync(CancellationToken.None);
        await Until(() => worker.Status == WorkerStatus.Connected);
        return new Stopper(worker);
    }

    private sealed class Stopper(RoboDkWorker worker) : IAsyncDisposable
    {
        public async ValueTask DisposeAsync()
        {
            // Stopping is bounded by Deadline, so a hung worker fails the test instead of blocking
            // it.
            using var cts = new CancellationTokenSource(Deadline);
            await worker.StopAsync(cts.Token);
        }
    }

    /// <summary>
    /// Polls every 20 ms and checks the condition one last time before throwing TimeoutException
    /// after the deadline. The default limit is Deadline.
    /// </summary>
    private static async Task Until(Func<bool> condition, TimeSpan? within = null)
    {
        var end = DateTime.UtcNow + (within ?? Deadline);
        while (!condition())
        {
            if (DateTime.UtcNow > end) throw new TimeoutException("condition not met in time");
            await Task.Delay(20);
        }
    }
}

/*
 * Runs WandelbotsNovaWorker against an in-process NovaCellStandIn that serves HTTP and WebSocket
 * on a loopback port, and checks the address parser and JSON helpers directly. StartNovaAsync
 * starts the server with fixed joints and five IOs. Create patches the test's interface JSON with
 * id, type, server URL and cell before binding it, and RunAsync starts the worker, waits for
 * Connected, and returns a Stopper. Because each server is declared before its Stopper, await
 * using disposes the Stopper first, so the worker stops before the server goes away. Tests then
 * change server state or store values and poll with the local Until.
 */
using dalnebex.Connect.Config;
using dalnebex.Connect.Core;
using dalnebex.Connect.Protocols.WandelbotsNova;
using dalnebex.Connect.Workers;
using dalnebex.Stubs.Servers.WandelbotsNova;
using Microsoft.Extensions.Logging.Abstractions;
using Newtonsoft.Json;
using Xunit;

namespace dalnebex.Tests.Workers;

/// <summary>The <c>wandelbots-nova</c> job against the NOVA cell stand-in (REST + WebSocket, Kestrel) on a free loopback port.</summary>
public class WandelbotsNovaWorkerTests
{
    /// <summary>
    /// Deadline is both the default wait for Until and the cancellation window Stopper gives
    /// StopAsync.
    /// </summary>
    private static readonly TimeSpan Deadline = TimeSpan.FromSeconds(10);
    /// <summary>
    /// The same name also appears in request paths and in the motion-group error message checked
    /// later.
    /// </summary>
    private const string Cell = "test cell";                                   // a space: the path segment must carry %20

    [Fact]
    public async Task StateAndIoStreams_ArriveUnderTheConfiguredNamesAndTypes()
    {
        await using var nova = await StartNovaAsync();
        // Shoulder has no Type, so its axis address supplies one. Automatic axis signals use the
        // "nv." prefix from the Id that Create sets.
        var (worker, store) = Create(nova, """
            { "WandelbotsNova": { "AxisCount": 6 },
              "Signals": [ { "Name": "Gripped", "Type": "PLCOutputBool", "ProtocolAddress": "io:digital_in_0" },
                           { "Name": "Count", "Type": "PLCOutputInt", "ProtocolAddress": "io:counter" },
                           { "Name": "Pressure", "Type": "PLCOutputFloat", "ProtocolAddress": "io:analog in 1" },
                           { "Name": "Shoulder", "ProtocolAddress": "axis2" } ] }
            """);
        await using var _ = await RunAsync(worker);

        // The start values come from StartNovaAsync: digital_in_0 true, counter 5, analog 2.5,
        // axis2 at PI/2 (90), and axis3 at -PI/4 (-45). nv.axis3 exists because no explicit signal
        // claims axis3.
        await Until(() => Equals(store.Get("Gripped"), true) && Equals(store.Get("Count"), 5) && Equals(store.Get("Pressure"), 2.5f)
            && Equals(store.Get("Shoulder"), 90f) && Equals(store.Get("nv.axis3"), -45f));
        // The server holds counter as a long, but Count is PLCOutputInt, so the store compares
        // equal to the int 6.
        nova.SetIo("counter", 6L);
        nova.SetJoints(0, 0, Math.PI, 0, 0, 0);
        await Until(() => Equals(store.Get("Count"), 6) && Equals(store.Get("nv.axis3"), 180f) && Equals(store.Get("Shoulder"), 0f));

        Assert.Contains($"GET {Cell}/motion-groups", nova.Requests);
        Assert.Contains($"GET {Cell}/controllers/ur5e/ios", nova.Requests);
        // Prop reads a named property from StatusDetails by reflection, so the test needs no
        // compile-time type for it.
        Assert.Equal("ur5e", Prop(worker.StatusDetails, "controller"));
        Assert.Equal("connected", Prop(worker.StatusDetails, "ioStreamState"));
        Assert.Empty(worker.SignalIssues);
    }

    [Fact]
    public async Task IoWrites_ReachTheCellOnlyWithAllowWebToPlcAndASeat()
    {
        await using var nova = await StartNovaAsync();
        var (worker, store) = Create(nova, """
            { "AllowWebToPlc": true, "WandelbotsNova": { "AxisCount": 0 },
              "Signals": [ { "Name": "Tool", "Type": "PLCInputBool", "ProtocolAddress": "io:tool_out" },
                           { "Name": "Setpoint", "Type": "PLCInputFloat", "ProtocolAddress": "io:setpoint" } ] }
            """);
        // The gate reads a captured local, so setting seat later opens writes without restarting
        // the worker.
        var seat = false;
        worker.WriteSeatGate = () => seat;
        await using var _ = await RunAsync(worker);

        store.Set("Setpoint", 9f);                                             // no seat: stays local
        // Waiting more than three cycles gives the worker several chances to write. IoWrites
        // staying 0 proves the closed gate blocked them.
        long cycles = worker.CycleCount;
        await Until(() => worker.CycleCount > cycles + 3);
        Assert.Equal(0, nova.IoWrites);

        seat = true;
        store.Set("Tool", true);
        store.Set("Setpoint", 1.25f);
        // The float 1.25 set in the store arrives as the double 1.25 on the server.
        await Until(() => Equals(nova.GetIo("tool_out"), true) && Equals(nova.GetIo("setpoint"), 1.25));
        Assert.DoesNotContain(nova.Requests, r => r.Contains("state-stream"));  // no axes configured
    }

    [Fact]
    public async Task Program_ExecuteLoopAndStopWithFeedback()
    {
        await using var nova = await StartNovaAsync();
        // The template uses CRLF line endings. It moves the third joint to PI/2, waits, and sets
        // counter to 42, so finished runs can be seen both in the IO and on the axis.
        var (worker, store) = Create(nova, """
            { "AllowWebToPlc": true,
              "WandelbotsNova": { "AxisCount": 3, "ProgramTemplate": "move_joints(0, 0, 1.5707963267948966)\r\nwait(150)\r\nset_io(\"counter\", 42)" },
              "Signals": [ { "Name": "Run", "ProtocolAddress": "prog:run" },
                           { "Name": "Stop", "ProtocolAddress": "prog:stop" },
                           { "Name": "Loop", "ProtocolAddress": "prog:loop" } ] }
            """);
        // The gate is set before RunAsync, so the first cycle already has a seat.
        worker.WriteSeatGate = () => true;
        await using var _ = await RunAsync(worker);

        store.Set("Run", true);
        // The worker publishes nv.prog.busy and nv.prog.ok on its own once prog signals exist. The
        // second wait needs busy to drop and ok to rise.
        await Until(() => nova.Executions == 1 && Equals(store.Get("nv.prog.busy"), true));
        await Until(() => Equals(store.Get("nv.prog.ok"), true) && Equals(store.Get("nv.prog.busy"), false));
        // counter at 42 proves the whole program body ran on the server.
        Assert.Equal(42L, nova.GetIo("counter"));
        Assert.DoesNotContain("\r", nova.LastCode);                           // CRLF sent as LF
        await Until(() => Equals(store.Get("nv.axis3"), 90f));

        // Run goes false then true, giving a fresh rising edge while Loop is set. The worker then
        // restarts the program after each finish, so executions reach at least 3.
        store.Set("Loop", true);
        store.Set("Run", false);
        store.Set("Run", true);
        await Until(() => nova.Executions >= 3);                               // the loop restarted it
        await Until(() => nova.ProgramRunning);
        store.Set("Stop", true);
        await Until(() => !worker.IsProgramRunning && !nova.ProgramRunning && Equals(store.Get("nv.prog.busy"), false));
        // The execution count is taken after the stop, then 400 ms pass. An unchanged count shows
        // the loop did not restart.
        int runs = nova.Executions;
        await Task.Delay(400);
        Assert.Equal(runs, nova.Executions);                                   // a stop ends the loop
    }

    [Fact]
    public async Task BadAddressesUnknownIosAndRejectedWritesBecomeSignalIssues()
    {
        await using var nova = await StartNovaAsync();
        // A is outside the parser's axis range and B is beyond AxisCount 2. D uses the wrong
        // separator, and E asks for a string type on an IO. F and G can only be judged once the
        // cell has listed its IOs or answered a write.
        var (worker, store) = Create(nova, """
            { "AllowWebToPlc": true, "WandelbotsNova": { "AxisCount": 2 },
              "Signals": [ { "Name": "A", "ProtocolAddress": "axis13" },
                           { "Name": "B", "ProtocolAddress": "axis3" },
                           { "Name": "C", "ProtocolAddress": "prog:run" },
                           { "Name": "D", "ProtocolAddress": "IO/tool_out" },
                           { "Name": "E", "Type": "PLCOutputString", "ProtocolAddress": "io:counter" },
                           { "Name": "F", "Type": "PLCOutputBool", "ProtocolAddress": "io:no_such_io" },
                           { "Name": "G", "Type": "PLCInputInt", "ProtocolAddress": "io:tool_out" } ] }
            """);
        // CompileSignalsForTest builds the issue list without a connection, so only the address
        // and type checks have run at this point.
        worker.CompileSignalsForTest();
        var kinds = worker.SignalIssues.ToDictionary(i => i.Signal, i => i.Kind);
        Assert.Equal(SignalIssueKinds.BadAddress, kinds["A"]);
        Assert.Equal(SignalIssueKinds.ChannelOutOfRange, kinds["B"]);
        Assert.Equal(SignalIssueKinds.BadAddress, kinds["C"]);                // prog:* needs a program template
        Assert.Equal(SignalIssueKinds.BadAddress, kinds["D"]);
        Assert.Equal(SignalIssueKinds.TypeMismatch, kinds["E"]);
        // An invalid prog signal is never put in the store.
        Assert.Null(store.Get("C"));

        worker.WriteSeatGate = () => true;
        await using var _ = await RunAsync(worker);
        // F becomes a NovaIoUnknown issue once the cell's IO list is known after connecting.
        Assert.Equal("NovaIoUnknown", worker.SignalIssues.Single(i => i.Signal == "F").Kind);
        store.Set("G", 3);                                                     // an integer into a BOOL io: the cell refuses
        await Until(() => worker.SignalIssues.Any(i => i.Signal == "G" && i.Kind == "NovaWriteRejected"));
        // The rejection text from the cell is carried into the issue's Message.
        Assert.Contains("takes a BOOL value", worker.SignalIssues.Single(i => i.Signal == "G").Message);
    }

    [Fact]
    public async Task WrongTokenAndUnknownMotionGroupFailTheConnect_ALostCellReconnects()
    {
        await using var nova = await StartNovaAsync();
        nova.Token = "secret";
        // StartAsync is called directly, not through RunAsync, because Connected is never expected
        // to be reached.
        var (denied, _) = Create(nova, """{ "WandelbotsNova": { "Token": "wrong" }, "Signals": [] }""");
        await denied.StartAsync(CancellationToken.None);
        try { await Until(() => denied.LastError?.Contains("authentication failed (401 token)") == true); }
        finally { await denied.StopAsync(CancellationToken.None); }

        // An explicit MotionGroup survives Create's ??= default. The error lists the group the
        // cell does report.
        var (lost, _) = Create(nova, """{ "WandelbotsNova": { "Token": "secret", "MotionGroup": "1@kuka" }, "Signals": [] }""");
        await lost.StartAsync(CancellationToken.None);
        try { await Until(() => lost.LastError?.Contains("Nova motion group '1@kuka' does not exist in cell 'test cell'; reported: 0@ur5e") == true); }
        finally { await lost.StopAsync(CancellationToken.None); }

        var (worker, store) = Create(nova, """
            { "ReconnectDelaySec": 1, "WandelbotsNova": { "Token": "secret", "AxisCount": 1 }, "Signals": [] }
            """);
        await using var _ = await RunAsync(worker);
        await Until(() => Equals(store.Get("nv.axis1"), 0f) && worker.CycleCount > 0);
        int port = nova.Port;
        // Disposing the server drops the worker's connections. A new server on the same port keeps
        // the worker's configured URL valid.
        await nova.DisposeAsync();                                             // the cell goes away
        await Until(() => worker.Status != WorkerStatus.Connected);
        await using var back = await StartNovaAsync(port);
        back.Token = "secret";
        // Joint 0 at 1 rad reads as 57.29578 degrees.
        back.SetJoints(1, 0, 0, 0, 0, 0);
        try
        {
            // The longer wait leaves room for the one-second reconnect delay plus the new
            // handshake.
            await Until(() => worker.Status == WorkerStatus.Connected && store.Get("nv.axis1") is float f && Math.Abs(f - 57.29578f) < 1e-3,
                TimeSpan.FromSeconds(15));
        }
        catch (TimeoutException)
        {
            // On timeout the test rethrows with status, last error, the axis value, the request
            // log and the status details, so a failure shows where the reconnect stopped.
            throw new TimeoutException($"{worker.Status} {worker.LastError} {store.Get("nv.axis1")} {string.Join(",", back.Requests)} {Newtonsoft.Json.JsonConvert.SerializeObject(worker.StatusDetails)}");
        }
    }

    [Fact]
    public async Task Discovery_ListsTheControllerIosAsAddressesTheParserTakes()
    {
        await using var nova = await StartNovaAsync();
        var (worker, _) = Create(nova, """{ "WandelbotsNova": { }, "Signals": [] }""");
        // Discovery is called without StartAsync.
        var found = await worker.DiscoverAsync(CancellationToken.None);
        // The names come back sorted, not in the order StartNovaAsync defined them.
        Assert.Equal(new[] { "analog in 1", "counter", "digital_in_0", "setpoint", "tool_out" }, found.Select(s => s.Name));
        var counter = found.Single(s => s.Name == "counter");
        // An INTEGER input IO is reported as int, direction input, with an io: address.
        Assert.Equal(("int", "input", "io:counter"), (counter.DataType, counter.Direction, counter.ProtocolAddress));
        Assert.Equal("output", found.Single(s => s.Name == "tool_out").Direction);
        // Every discovered address is parsed again, so anything discovery lists can be used as a
        // signal address.
        foreach (var s in found)
        {
            Assert.True(NovaAddressParser.TryParse(s.ProtocolAddress, out var a, out var error), error);
            Assert.Equal(s.Name, a.IoName);
        }
    }

    [Fact]
    public void AddressParserJsonAndPathRules()
    {
        // Parsing trims and lowercases the axis and prog parts but keeps the case and inner spaces
        // of IO names.
        foreach (var (text, kind, normalized) in new[]
        {
            (" Axis12 ", NovaAddressKind.Axis, "axis12"), ("io:tool out 1", NovaAddressKind.Io, "io:tool out 1"),
            ("PROG:RUN", NovaAddressKind.ProgRun, "prog:run"), ("prog:stop", NovaAddressKind.ProgStop, "prog:stop"),
            ("prog:Loop", NovaAddressKind.ProgLoop, "prog:loop"),
        })
        {
            Assert.True(NovaAddressParser.TryParse(text, out var a, out var error), error);
            Assert.Equal((kind, normalized), (a.Kind, a.Normalized));
        }
        foreach (var bad in new[] { "axis0", "axis13", "io:", "io:  ", "prog:pause", "IO/x", "", null })
            Assert.False(NovaAddressParser.TryParse(bad, out _, out _));
        // With an empty requested type, an IO address defaults to PLCOutputBool, and an explicit
        // type passes through unchanged.
        NovaAddressParser.TryParse("io:x", out var io, out _);
        Assert.Equal("PLCOutputBool", io.EffectiveWireType(""));
        Assert.Equal("PLCInputFloat", io.EffectiveWireType("PLCInputFloat"));
        Assert.True(NovaAddressParser.IsIoValueType("PLCInputInt"));
        Assert.False(NovaAddressParser.IsIoValueType("PLCOutputString"));

        Assert.Equal("a%20b%2Bc", NovaClient.EscapeSegment("a b+c"));        // a space is %20, a plus stays a plus
        var joints = new double[12];
        // The returned count is the number of joints written: 2 here.
        Assert.Equal(2, NovaJson.ParseStateJoints("""{"result":{"state":{"joint_position":[0.5,1]}}}"""u8, joints));
        // -1 marks a joint_position that is an object or holds a non-number.
        Assert.Equal(-1, NovaJson.ParseStateJoints("""{"result":{"state":{"joint_position":{"joints":[0.5,"x"]}}}}"""u8, joints));
        var values = new Dictionary<string, object?>();
        // The integer given as the string "7" is parsed to the long 7, and floating values come
        // out as double.
        Assert.True(NovaJson.ParseIoValues("""{"result":{"io_values":[{"io":"a","boolean_value":true},{"io":"b","integer_value":"7"},{"io":"c","floating_value":1.5}]}}"""u8,
            (k, v) => values[k] = v));
        Assert.Equal(new Dictionary<string, object?> { ["a"] = true, ["b"] = 7L, ["c"] = 1.5 }, values);
        // The float 0.5f is written as 0.5. Each value's type chooses its JSON field name.
        Assert.Equal("""[{"io":"a","boolean_value":false},{"io":"b","integer_value":3},{"io":"c","floating_value":0.5}]""",
            System.Text.Encoding.UTF8.GetString(NovaJson.BuildIoValues([new("a", false), new("b", 3), new("c", 0.5f)])));
        // ErrorText puts the detail first and the title after it.
        Assert.Equal("detail text: Bad Request", NovaJson.ErrorText("""{"title":"Bad Request","detail":"detail text"}"""));
        Assert.Equal("Invalid Nova server URL 'ftp://x' (need http:// or https://)",
            WandelbotsNovaWorker.ValidateSettings(new WandelbotsNovaSettings { Server = "ftp://x" }));
        // A username without a password is a settings error.
        Assert.Contains("password", WandelbotsNovaWorker.ValidateSettings(new WandelbotsNovaSettings { Server = "http://h", Username = "u" }),
            StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Port 0 lets the OS choose a free port. The reconnect test passes the old port to restart at
    /// the same URL.
    /// </summary>
    private static async Task<NovaCellStandIn> StartNovaAsync(int port = 0)
    {
        // Arguments are the cell, the motion group, the controller name, and six joint positions
        // in radians.
        var nova = new NovaCellStandIn(Cell, "0@ur5e", "ur5e", 0, Math.PI / 2, -Math.PI / 4, 0, 0, 0);
        nova.DefineIo("digital_in_0", "Input", "BOOL", true);
        nova.DefineIo("counter", "Input", "INTEGER", 5L);
        nova.DefineIo("analog in 1", "Input", "FLOAT", 2.5);
        nova.DefineIo("tool_out", "Output", "BOOL", false);
        nova.DefineIo("setpoint", "Output", "FLOAT", 0.0);
        await nova.StartAsync(port);
        return nova;
    }

    private static object Prop(object? o, string name) => o!.GetType().GetProperty(name)!.GetValue(o)!;

    /// <summary>Builds the wandelbots-nova interface as the configuration file holds it and the worker as WorkerManager.CreateWorker does.</summary>
    private static (WandelbotsNovaWorker Worker, SignalStore Store) Create(NovaCellStandIn nova, string iface)
    {
        var json = Newtonsoft.Json.Linq.JObject.Parse(iface);
        json["Id"] = "nv";
        json["Type"] = "wandelbots-nova";
        // ??= keeps an UpdateCycleMs or MotionGroup the test gave and fills the value only when it
        // is missing.
        json["UpdateCycleMs"] ??= 10;
        var s = (Newtonsoft.Json.Linq.JObject)json["WandelbotsNova"]!;
        s["Server"] = $"http://127.0.0.1:{nova.Port}";
        s["Cell"] = Cell;
        s["MotionGroup"] ??= "0@ur5e";
        // A 2000 ms response timeout is set for every test.
        s["ResponseTimeoutMs"] = 2000;
        // The interface is wrapped in an Interfaces array so it binds through ConnectConfig like
        // the real file. $$ makes single braces literal JSON.
        var root = JsonConvert.DeserializeObject<ConnectConfig>($$"""{ "Interfaces": [ {{json}} ] }""",
            new JsonSerializerSettings { ObjectCreationHandling = ObjectCreationHandling.Replace })!;
        var config = root.Interfaces[0];
        // This checks that the "wandelbots-nova" type string matches InterfaceType.WandelbotsNova
        // once uppercased.
        Assert.Equal(InterfaceType.WandelbotsNova, config.Type.ToUpperInvariant());

        var store = new SignalStore(NullLogger<SignalStore>.Instance, () => 1000);
        return (new WandelbotsNovaWorker(config, store, NullLogger<WandelbotsNovaWorker>.Instance), store);
    }

    private static async Task<IAsyncDisposable> RunAsync(WandelbotsNovaWorker worker)
    {
        await worker.StartAsync(CancellationToken.None);
        await Until(() => worker.Status == WorkerStatus.Connected);
        // The returned Stopper is what each test's await using disposes.
        return new Stopper(worker);
    }

    private sealed class Stopper(WandelbotsNovaWorker worker) : IAsyncDisposable
    {
        public async ValueTask DisposeAsync()
        {
            // The token cancels the stop after Deadline, so a stuck StopAsync cannot hang the test
            // forever.
            using var cts = new CancellationTokenSource(Deadline);
            await worker.StopAsync(cts.Token);
        }
    }

    private static async Task Until(Func<bool> condition, TimeSpan? within = null)
    {
        // The condition is checked every 20 ms. Within defaults to Deadline, and a
        // TimeoutException is thrown once the end time passes with the condition still false.
        var end = DateTime.UtcNow + (within ?? Deadline);
        while (!condition())
        {
            if (DateTime.UtcNow > end) throw new TimeoutException("condition not met in time");
            await Task.Delay(20);
        }
    }
}

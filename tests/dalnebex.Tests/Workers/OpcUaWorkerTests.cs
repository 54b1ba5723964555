/*
 * Tests OpcUaWorker against an in-memory OPC UA server reached through LibUA. Each worker test
 * builds a Rig, which finds a free loopback port, registers a MemoryServer there with a Line
 * object, and adds variables. The test then starts the worker from JSON config and waits until it
 * reports Connected. After that it changes values or server state and polls the SignalStore, the
 * server or the worker's diagnostics with Until until the expected effect shows. The last test
 * calls the static attribute-read batching directly, with a fake read delegate and no server.
 */
using System.Net;
using System.Net.Sockets;
using dalnebex.Connect.Config;
using dalnebex.Connect.Core;
using dalnebex.Connect.Workers;
using LibUA;
using LibUA.Core;
using Microsoft.Extensions.Logging.Abstractions;
using Newtonsoft.Json;
using Xunit;

namespace dalnebex.Tests.Workers;

/// <summary>The opcua worker as WorkerManager.CreateWorker makes it, against the LibUA stand-in's in-memory node space.</summary>
public sealed class OpcUaWorkerTests
{
    private static readonly NodeId Line = new(2, "Line");
    /// <summary>
    /// Data type node ids passed to Var and AddVariable; the worker converts store writes to
    /// whichever of these the target node declares, as the write test checks.
    /// </summary>
    private static readonly NodeId Double = new(0, 11u), Float = new(0, 10u), Int16 = new(0, 4u), Int32 = new(0, 6u), Boolean = new(0, 1u);

    /// <summary>
    /// Holds one server registration and at most one worker. DisposeAsync stops the worker first
    /// and only then unregisters the port.
    /// </summary>
    private sealed class Rig : IAsyncDisposable
    {
        public readonly MemoryServer Server = new();
        public readonly int Port;
        /// <summary>
        /// Assigned only by StartAsync; the browse test builds its own worker, leaves Worker null,
        /// and DisposeAsync checks for that.
        /// </summary>
        public SignalStore Store = null!;
        public OpcUaWorker Worker = null!;

        public Rig()
        {
            // Binding port 0 makes the OS choose a free loopback port. The listener is stopped at
            // once, so only the number is kept and the in-memory server is registered under it.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            Port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            MemoryServer.Register("127.0.0.1", Port, Server);
            // Every variable made by Var hangs under this Line object, which is added beneath
            // namespace-0 node 85.
            Server.AddObject(new NodeId(0, 85u), Line, "Line");
        }

        /// <summary>
        /// access is handed to the server as the node's access level. Tests pass 1 for nodes that
        /// are only read, where a write is refused. They keep the default 3 for nodes the worker
        /// writes. In browse, 1 is reported as Output and 2 as Input.
        /// </summary>
        public NodeId Var(string name, object? value, NodeId type, byte access = 3)
        {
            // The string id is "Line." plus the name, so Var("Temp") yields ns=2;s=Line.Temp, the
            // text the browse test looks up.
            var id = new NodeId(2, "Line." + name);
            Server.AddVariable(Line, id, name, value, type, access);
            return id;
        }

        /// <summary>
        /// extra is spliced in raw before signals, so it must begin with a comma, e.g.
        /// ","maxNumberOfNodesPerSubscription":1". Replace makes collections set up in
        /// InterfaceConfig take the JSON values instead of being added to.
        /// </summary>
        public InterfaceConfig Config(string signals, string extra = "") => JsonConvert.DeserializeObject<InterfaceConfig>(
            $$"""{"id":"ua1","type":"opcua","endpoint":"opc.tcp://127.0.0.1:{{Port}}","updateCycleMs":20,"reconnectDelaySec":1,"allowWebToPlc":true,"subscriptionPublishingIntervall":50,"maxNotificationsPerPublish":100{{extra}},"signals":[{{signals}}]}""",
            new JsonSerializerSettings { ObjectCreationHandling = ObjectCreationHandling.Replace })!;

        /// <summary>
        /// Makes a fresh store and worker on each call, with WriteSeatGate always returning true.
        /// It returns only once Status is Connected and throws TimeoutException after 15 s.
        /// </summary>
        public async Task StartAsync(string signals, string extra = "")
        {
            Store = new SignalStore(NullLogger<SignalStore>.Instance, () => 1000);
            Worker = new OpcUaWorker(Config(signals, extra), Store, NullLogger<OpcUaWorker>.Instance) { WriteSeatGate = () => true };
            await Worker.StartAsync(CancellationToken.None);
            await Until(() => Worker.Status == WorkerStatus.Connected);
        }

        public async ValueTask DisposeAsync()
        {
            if (Worker is not null) await Worker.StopAsync(CancellationToken.None);
            MemoryServer.Unregister("127.0.0.1", Port);
        }
    }

    /// <summary>
    /// more is appended raw after the type, so extra properties start with a comma, like
    /// ","pollValue":true".
    /// </summary>
    private static string Sig(string name, string address, string type, string more = "") =>
        $$"""{"name":"{{name}}","protocolAddress":"{{address}}","type":"{{type}}"{{more}}}""";

    /// <summary>
    /// Polls every 10 ms. The condition is tested before the deadline, so one that turns true just
    /// before timeout still passes.
    /// </summary>
    private static async Task Until(Func<bool> condition, int timeoutMs = 15000)
    {
        var deadline = DateTime.UtcNow.AddMilliseconds(timeoutMs);
        while (!condition())
        {
            if (DateTime.UtcNow > deadline) throw new TimeoutException("condition not met in " + timeoutMs + " ms");
            await Task.Delay(10);
        }
    }

    [Fact]
    public async Task Device_values_arrive_in_the_store_by_subscription_and_by_poll()
    {
        await using var rig = new Rig();
        var temp = rig.Var("Temp", 21.5, Double, 1);
        var count = rig.Var("Count", 7, Int32, 1);
        var run = rig.Var("Run", false, Boolean, 1);
        await rig.StartAsync(string.Join(",",
            Sig("Temp", temp.ToString(), "OutputFloat"),
            Sig("Count", count.ToString(), "OutputInt"),
            Sig("Run", run.ToString(), "OutputBool", ""","pollValue":true""")));

        // The Double 21.5 arrives as float 21.5f because the signal is OutputFloat, while Int32 7
        // stays an int.
        await Until(() => rig.Store.Get("Temp") is 21.5f && rig.Store.Get("Count") is 7 && rig.Store.Get("Run") is false);
        Assert.Equal("OutputFloat", rig.Store.GetType("Temp"));
        // Temp and Count subscribe, while Run is marked pollValue and read by polling, hence two.
        Assert.Equal(2, rig.Worker.SubscribeSignalCount);

        // Both paths must carry changes: Temp through a subscription notification, Run through a
        // later poll.
        rig.Server.SetValue(temp, 22.25);
        rig.Server.SetValue(run, true);
        await Until(() => rig.Store.Get("Temp") is 22.25f && rig.Store.Get("Run") is true);
    }

    [Fact]
    public async Task Signals_group_into_subscriptions_and_a_refused_group_is_polled()
    {
        await using var rig = new Rig();
        rig.Server.MaxSubscriptions = 1; // the second group of one node is refused
        var a = rig.Var("A", 1, Int32, 1);
        var b = rig.Var("B", 2, Int32, 1);
        // One node per subscription makes two groups. With one subscription allowed, A's group is
        // accepted and B's moves to the poll list.
        await rig.StartAsync(Sig("A", a.ToString(), "OutputInt") + "," + Sig("B", b.ToString(), "OutputInt"),
            ""","maxNumberOfNodesPerSubscription":1""");

        await Until(() => rig.Store.Get("A") is 1 && rig.Store.Get("B") is 2);
        Assert.Equal(1, rig.Worker.SubscribeSignalCount);
        Assert.Equal(["B"], rig.Worker.PollSignalsForTest.Select(s => s.Name));

        // B still updates after this change, which shows the poll fallback keeps reading it.
        rig.Server.SetValue(a, 10);
        rig.Server.SetValue(b, 20);
        await Until(() => rig.Store.Get("A") is 10 && rig.Store.Get("B") is 20);
    }

    [Fact]
    public async Task Store_write_reaches_the_device_coerced_to_the_node_data_type()
    {
        await using var rig = new Rig();
        var setpoint = rig.Var("Setpoint", (short)0, Int16);
        var speed = rig.Var("Speed", 0f, Float);
        var enable = rig.Var("Enable", false, Boolean);
        await rig.StartAsync(string.Join(",",
            Sig("Setpoint", setpoint.ToString(), "InputInt"),
            Sig("Speed", speed.ToString(), "InputFloat"),
            Sig("Enable", enable.ToString(), "InputBool")));

        rig.Store.Set("Setpoint", 42);      // int → Int16
        rig.Store.Set("Speed", 1.5);        // double → Float
        rig.Store.Set("Enable", "true");    // text → Boolean
        // Each pattern uses the node's own type, so it matches only if the worker converted the
        // store value before writing.
        await Until(() => rig.Server.GetValue(setpoint) is (short)42 && rig.Server.GetValue(speed) is 1.5f
            && rig.Server.GetValue(enable) is true);
        // A successful conversion records no issue.
        Assert.Empty(rig.Worker.SignalIssues);
    }

    [Fact]
    public async Task Bad_addresses_become_signal_issues()
    {
        await using var rig = new Rig();
        var locked = rig.Var("Locked", 5, Int32, 1); // read-only: a write is refused
        // Ghost subscribes to a missing node, Polled polls one, and Locked writes to a read-only
        // node, so each failure path adds one issue.
        await rig.StartAsync(string.Join(",",
            Sig("Ghost", "ns=2;s=Line.Missing", "OutputInt"),
            Sig("Polled", "ns=2;s=Line.Gone", "OutputInt", ""","pollValue":true"""),
            Sig("Locked", locked.ToString(), "InputInt")));

        rig.Store.Set("Locked", 9);
        await Until(() => rig.Worker.SignalIssues.Count == 3);
        var issues = rig.Worker.SignalIssues.ToDictionary(i => i.Signal, i => i.Kind);
        Assert.Equal("read_failed", issues["Ghost"]);
        Assert.Equal("read_failed", issues["Polled"]);
        Assert.Equal("write_failed", issues["Locked"]);
        // The refused write left the device value at 5.
        Assert.Equal(5, rig.Server.GetValue(locked));
        // Per-signal failures leave the session Connected.
        Assert.Equal(WorkerStatus.Connected, rig.Worker.Status);
    }

    [Fact]
    public async Task A_lost_device_faults_the_session_and_reconnects_with_back_off()
    {
        await using var rig = new Rig();
        var temp = rig.Var("Temp", 1.0, Double, 1);
        await rig.StartAsync(Sig("Temp", temp.ToString(), "OutputFloat"));
        await Until(() => rig.Store.Get("Temp") is 1f);

        // Attempts are counted from here so only the reconnects after the stop are measured.
        var before = rig.Server.ConnectAttempts;
        rig.Server.Stop();
        await Until(() => rig.Worker.Status == WorkerStatus.Error);
        Assert.Contains("session lost", rig.Worker.LastError);
        await Task.Delay(1500);
        // reconnect delay 1 s: one refused attempt in 1.5 s, not a tight loop
        Assert.InRange(rig.Server.ConnectAttempts - before, 1, 2);

        // Once the server is back, the next attempt connects. The subscription must be rebuilt for
        // 2.0 to reach the store.
        rig.Server.Start();
        await Until(() => rig.Worker.Status == WorkerStatus.Connected);
        rig.Server.SetValue(temp, 2.0);
        await Until(() => rig.Store.Get("Temp") is 2f);
    }

    [Fact]
    public async Task Session_and_subscription_health_polls_detect_server_loss_and_resubscribe()
    {
        await using var rig = new Rig();
        var temp = rig.Var("Temp", 1.0, Double, 1);
        await rig.StartAsync(Sig("Temp", temp.ToString(), "OutputFloat"));
        await Until(() => rig.Store.Get("Temp") is 1f);

        // A higher WorkerGeneration together with Connected is taken as a completed rebuild.
        // Neither drop sends a notification, so only the worker's own health checks can trigger
        // it.
        var generation = rig.Worker.WorkerGeneration;
        rig.Server.DropSubscriptions(); // no notification: only the subscription poll can see it
        await Until(() => rig.Worker.WorkerGeneration > generation && rig.Worker.Status == WorkerStatus.Connected);
        rig.Server.SetValue(temp, 2.0);
        await Until(() => rig.Store.Get("Temp") is 2f);

        // Second case: the sessions expire instead of the subscriptions.
        generation = rig.Worker.WorkerGeneration;
        rig.Server.ExpireSessions(); // the keep-alive read fails with BadSessionIdInvalid
        await Until(() => rig.Worker.WorkerGeneration > generation && rig.Worker.Status == WorkerStatus.Connected);
        rig.Server.SetValue(temp, 3.0);
        await Until(() => rig.Store.Get("Temp") is 3f);
    }

    [Fact]
    public async Task Browse_discovers_variables_with_type_direction_path_and_symbol_key()
    {
        await using var rig = new Rig();
        rig.Var("Temp", 1.0, Double, 1);
        rig.Var("Cmd", false, Boolean, 2);
        // The name a/b~c tests escaping in the symbol key: ~ becomes ~0 and / becomes ~1, as
        // asserted below.
        rig.Var("a/b~c", 0, Int32);
        var motor = new NodeId(2, "Line.Motor");
        rig.Server.AddObject(Line, motor, "Motor");
        rig.Server.AddVariable(motor, new NodeId(2, "Line.Motor.Speed"), "Speed", 0f, Float, 1);
        foreach (var twin in new[] { "Left", "Right" }) // same browse name twice: the key is not specific
        {
            var holder = new NodeId(2, "Line." + twin);
            rig.Server.AddObject(Line, holder, "Twin");
            rig.Server.AddVariable(holder, new NodeId(2, "Line." + twin + ".X"), "X", 0, Int32, 1);
        }
        // DiscoverAsync runs on a worker that was never started and has no signals configured.
        var worker = new OpcUaWorker(rig.Config(""), new SignalStore(NullLogger<SignalStore>.Instance, () => 1000),
            NullLogger<OpcUaWorker>.Instance);

        var found = (await worker.DiscoverAsync(CancellationToken.None)).ToDictionary(s => s.Name);

        // The browse path joins browse names with /. The symbol key prefixes each name with its
        // namespace index. The address is the node id text.
        var temp = found["ns=2;s=Line.Temp"];
        Assert.Equal(("Double", "Output", "Line/Temp", "2:Line/2:Temp", "ns=2;s=Line.Temp"),
            (temp.DataType, temp.Direction, temp.BrowsePath, temp.SymbolKey, temp.ProtocolAddress));
        Assert.Equal(("Boolean", "Input"), (found["ns=2;s=Line.Cmd"].DataType, found["ns=2;s=Line.Cmd"].Direction));
        Assert.Equal("2:Line/2:a~1b~0c", found["ns=2;s=Line.a/b~c"].SymbolKey);
        Assert.Equal(("Float", "Line/Motor/Speed"), (found["ns=2;s=Line.Motor.Speed"].DataType, found["ns=2;s=Line.Motor.Speed"].BrowsePath));
        // Both twins resolve to the same 2:Line/2:Twin/2:X, so neither gets a key.
        Assert.Null(found["ns=2;s=Line.Left.X"].SymbolKey);
        Assert.Null(found["ns=2;s=Line.Right.X"].SymbolKey);
        Assert.True(found.ContainsKey("i=2256")); // the server's own ServerStatus is browsed too
    }

    [Fact]
    public void Attribute_reads_are_grouped_by_the_operation_limit_and_halved_when_refused()
    {
        // Seven nodes. The fake records the length of each request batch and refuses any batch of
        // more than four requests by returning null.
        var nodes = Enumerable.Range(1, 7).Select(i => new NodeId(2, (uint)i)).ToList();
        var sizes = new List<int>();
        // Each node costs two requests, DataType and AccessLevel, so maxOperations 8 allows four
        // nodes per batch. Trace: nodes 1–4 send 8 and are refused, and their halves send 4 and 4
        // and are accepted. Nodes 5–7 send 6 and are refused, then split into one node (2) and two
        // nodes (4), both accepted.
        var result = OpcUaWorker.ReadVariableAttributes(requests =>
        {
            sizes.Add(requests.Length);
            if (requests.Length > 4) return null; // the server's effective limit is 2 nodes (4 operations)
            return requests.Select(r => r.AttributeId == (uint)NodeAttribute.DataType
                ? new DataValue(new NodeId(0, 6u)) : new DataValue((byte)1)).ToArray();
        }, nodes, maxOperations: 8);

        // 7 nodes in groups of 4 (8 operations); each refused group is halved
        Assert.Equal([8, 4, 4, 6, 2, 4], sizes);
        // Every node is read despite the refusals.
        Assert.Equal(7, result.Count);
        // Every node carries the DataType id and AccessLevel byte that the fake returned.
        Assert.All(result.Values, v => Assert.Equal((new NodeId(0, 6u), (object)(byte)1), (v.DataType, v.AccessLevel)));
    }
}

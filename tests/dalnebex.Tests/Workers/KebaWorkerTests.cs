/*
 * Tests run a KebaWorker against a KebaControllerStandIn server on a loopback port.
 * StartControllerAsync starts the server, and Create builds an interface config aimed at that
 * server, returning the worker with its own SignalStore. RunAsync starts the worker and waits for
 * Connected, and the Stopper it returns stops the worker on dispose. Assertions read the server's
 * recorded WebSocket commands (Received) and its (command, status) answers (Answers), and poll the
 * store and worker status with Until. The last test calls KebaWireProtocol's static helpers and
 * JSON types directly, with no server.
 */
using System.Diagnostics;
using dalnebex.Connect.Config;
using dalnebex.Connect.Core;
using dalnebex.Connect.Protocols.Keba;
using dalnebex.Connect.Workers;
using dalnebex.Stubs.Servers.KebaController;
using Microsoft.Extensions.Logging.Abstractions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

namespace dalnebex.Tests.Workers;

/// <summary>The <c>keba</c> jobs against the KEBA controller stand-in (REST login + browse, WebSocket topics) on a free loopback port.</summary>
public class KebaWorkerTests
{
    /// <summary>
    /// Default polling limit for Until and the stop timeout used by Stopper; a condition still
    /// false after 10 s throws TimeoutException.
    /// </summary>
    private static readonly TimeSpan Deadline = TimeSpan.FromSeconds(10);

    /// <summary>
    /// Variable paths that StartControllerAsync defines on every server; the _rv_ and _fb_ infixes
    /// are what the discovery test's patterns turn into directions.
    /// </summary>
    private const string Speed = "APPL.Cell.r_rv_Speed";
    private const string Ready = "APPL.Cell.b_rv_Ready";
    private const string Count = "APPL.Cell.i_rv_Count";
    private const string Label = "APPL.Cell.s_rv_Label";
    private const string SetSpeed = "APPL.Cell.r_fb_SetSpeed";
    private const string Start = "APPL.Cell.b_fb_Start";

    /// <summary>
    /// Four read signals, one per kind (real, bool, int, string), each bound to a path; Create
    /// appends them after any Signals already in the interface JSON.
    /// </summary>
    private const string ReadSignals = """
        [ { "Name": "Speed", "Type": "OutReal",   "ProtocolAddress": "APPL.Cell.r_rv_Speed" },
          { "Name": "Ready", "Type": "OutBool",   "ProtocolAddress": "APPL.Cell.b_rv_Ready" },
          { "Name": "Count", "Type": "OutInt",    "ProtocolAddress": "APPL.Cell.i_rv_Count" },
          { "Name": "Label", "Type": "OutString", "ProtocolAddress": "APPL.Cell.s_rv_Label" } ]
        """;

    [Fact]
    public async Task OutputTopic_ControllerValuesArriveUnderTheConfiguredNamesAndTypes()
    {
        await using var plc = await StartControllerAsync();
        // "Loose" has no ProtocolAddress, so it should be registered in the store at its default 0
        // but never subscribed on the controller.
        var (worker, store) = Create(plc, """{ "Signals": [ { "Name": "Loose", "Type": "OutInt" } ] }""", ReadSignals);
        await using var _ = await RunAsync(worker);

        // The store holds reals as float, so the literals must be 21.5f: Equals on a boxed float
        // and a boxed double is false even for the same number.
        await Until(() => Equals(store.Get("Speed"), 21.5f) && Equals(store.Get("Ready"), true)
                          && Equals(store.Get("Count"), 7) && Equals(store.Get("Label"), "cell-1"));
        // Values changed on the server must be pushed through the subscription, since every
        // variable is added with OnChange set.
        plc.Set(Speed, 22.25);
        plc.Set(Count, 8);
        await Until(() => Equals(store.Get("Speed"), 22.25f) && Equals(store.Get("Count"), 8));
        Assert.Equal(0, store.Get("Loose"));                                    // no variable path: registered only

        // Received keeps the commands in send order; exactly three are expected, all on topic
        // X1OUT.
        var sent = plc.Received;
        Assert.Equal(["ctp", "atp", "stp"], sent.Select(m => (string)m["Cmd"]!));   // no input signals: no input topic
        Assert.All(sent, m => Assert.Equal("X1OUT", (string)m["Args"]!["Name"]!));
        // Both sides are sorted, so the order in which the worker lists the variables does not
        // matter.
        Assert.Equal(new[] { Speed, Ready, Count, Label }.Order(), sent[1]["Args"]!["Vars"]!.AsArray().Select(v => (string)v!["Name"]!).Order());
        Assert.All(sent[1]["Args"]!["Vars"]!.AsArray(), v => Assert.True((bool)v!["OnChange"]!));
        Assert.Equal(20, (int)sent[2]["Args"]!["CycleTime"]!);
        Assert.All(plc.Answers, a => Assert.Equal(200, a.Status));
        // StatusDetails is read by reflection through Prop; the count is 4, not 5, because Loose
        // is not counted.
        Assert.Equal(4, Prop(worker.StatusDetails, "readCount"));
    }

    [Fact]
    public async Task InputTopic_StoreWriteReachesTheControllerOnlyWithAllowWebToPlcAndASeat()
    {
        await using var plc = await StartControllerAsync();
        // The two input types are spelled differently (InReal, PLCInputBool), yet both go to the
        // X1IN input topic.
        var (worker, store) = Create(plc, """
            { "AllowWebToPlc": true,
              "Signals": [ { "Name": "SetSpeed", "Type": "InReal", "ProtocolAddress": "APPL.Cell.r_fb_SetSpeed" },
                           { "Name": "Start",    "Type": "PLCInputBool", "ProtocolAddress": "APPL.Cell.b_fb_Start" } ] }
            """);
        var seat = false;
        // The gate is a closure over the local flag, so the test can open it between writes
        // without restarting the worker.
        worker.WriteSeatGate = () => seat;
        await using var _ = await RunAsync(worker);
        // Only two commands come before any write: the input topic is created and filled but, as
        // checked below, never started.
        await Until(() => plc.Received.Count >= 2);
        Assert.Equal(["ctp", "atp"], plc.Received.Select(m => (string)m["Cmd"]!));
        Assert.Equal("X1IN", (string)plc.Received[0]["Args"]!["Name"]!);

        store.Set("SetSpeed", 1.5f);                                             // no seat: stays local
        seat = true;
        // With the seat open, both writes reach the server, so exactly two wrv commands are sent;
        // the earlier 1.5f write is not replayed.
        store.Set("SetSpeed", 2.25f);
        store.Set("Start", true);

        // The server holds SetSpeed as a double, hence 2.25 rather than 2.25f.
        await Until(() => Equals(plc.Get(SetSpeed), 2.25) && Equals(plc.Get(Start), true));
        Assert.Equal(2, plc.Received.Count(m => (string)m["Cmd"]! == "wrv"));
        Assert.DoesNotContain(plc.Received, m => (string)m["Cmd"]! == "stp");  // nothing to read
        Assert.All(plc.Answers, a => Assert.Equal(200, a.Status));
    }

    [Fact]
    public async Task UnknownVariablePath_IsRefusedByTheControllerWhileTheOtherSignalsKeepFlowing()
    {
        await using var plc = await StartControllerAsync();
        // Ghost names a path that the server does not define.
        var (worker, store) = Create(plc, """
            { "Signals": [ { "Name": "Ghost", "Type": "OutReal", "ProtocolAddress": "APPL.Cell.r_rv_Ghost" },
                           { "Name": "Speed", "Type": "OutReal", "ProtocolAddress": "APPL.Cell.r_rv_Speed" } ] }
            """);
        await using var _ = await RunAsync(worker);

        await Until(() => Equals(store.Get("Speed"), 21.5f));
        // The server refuses the variable list with 404, yet Speed still arrives and the worker
        // stays Connected.
        Assert.Contains(("atp", 404), plc.Answers);
        // Ghost keeps the default it was registered with.
        Assert.Equal(0f, store.Get("Ghost"));
        Assert.Equal(WorkerStatus.Connected, worker.Status);
    }

    [Fact]
    public async Task WrongCredentials_FailTheConnectWithTheLoginStatusAndOpenNoSocket()
    {
        await using var plc = await StartControllerAsync();
        // Only the password is overridden; Create's ??= keeps it instead of the server's.
        var (worker, _) = Create(plc, """{ "Keba": { "Password": "wrong" } }""", ReadSignals);
        // Started without RunAsync, since RunAsync would wait for a Connected status that never
        // comes.
        await worker.StartAsync(CancellationToken.None);
        try
        {
            await Until(() => worker.Status == WorkerStatus.Error);
            Assert.Equal("Keba login failed (HTTP 401) at /rest/v2/auth.", worker.LastError);
            // Sessions counts WebSocket sessions; 0 shows the socket is opened only after a
            // successful login.
            Assert.Equal(0, plc.Sessions);
        }
        finally
        {
            await worker.StopAsync(CancellationToken.None);
        }
    }

    [Fact]
    public async Task TokenNearExpiry_RestartsWithAFreshLoginAndResubscribes()
    {
        // A 61 s token is due for refresh at once, held off by the 10 s floor between refreshes.
        await using var plc = await StartControllerAsync(new KebaControllerStandIn { TokenLifetimeSec = 61 });
        var (worker, store) = Create(plc, "{}", ReadSignals);
        await using var _ = await RunAsync(worker);
        // The stopwatch starts only after the first connect, which is later than the first login,
        // so the 8 s bound leaves slack under the 10 s floor.
        var first = Stopwatch.StartNew();

        // A 25 s window instead of Deadline, because the refresh cannot come before about 10 s.
        await Until(() => plc.TokensIssued >= 2 && plc.Sessions >= 2, TimeSpan.FromSeconds(25));
        Assert.True(first.Elapsed >= TimeSpan.FromSeconds(8), $"refreshed after {first.Elapsed}, before the refresh floor");
        await Until(() => worker.Status == WorkerStatus.Connected);
        plc.Set(Speed, 30.5);
        await Until(() => Equals(store.Get("Speed"), 30.5f));
        var cmds = plc.Received.Select(m => (string)m["Cmd"]!).ToList();
        // The joined command list is the failure message, so a miss shows the whole sequence.
        Assert.True(cmds.Count(c => c == "ctp") >= 2 && cmds.Count(c => c == "utp") >= 1, string.Join(",", cmds));
        Assert.True(plc.Answers.Count(a => a is ("ctp", 200)) >= 2);          // a fresh session: the topic is created anew
    }

    [Fact]
    public async Task LostController_FaultsTheWorkerAndReconnectsAfterTheBackoff()
    {
        // Not await using: the test disposes this server itself to cut the connection.
        var plc = await StartControllerAsync();
        var (worker, store) = Create(plc, """{ "ReconnectDelaySec": 1 }""", ReadSignals);
        await using var _ = await RunAsync(worker);
        await Until(() => Equals(store.Get("Speed"), 21.5f));

        await plc.DisposeAsync();
        await Until(() => worker.Status == WorkerStatus.Error);
        var lost = Stopwatch.StartNew();

        // A new server on the same port starts with fresh counters, so TokensIssued of 1 shows
        // exactly one new login after the loss.
        await using var again = await StartControllerAsync(port: plc.Port);
        again.Set(Speed, 40.5);
        await Until(() => worker.Status == WorkerStatus.Connected && Equals(store.Get("Speed"), 40.5f));
        // The stopwatch starts only once Error is seen; 900 ms leaves 100 ms of slack under
        // ReconnectDelaySec 1.
        Assert.True(lost.Elapsed >= TimeSpan.FromMilliseconds(900), $"reconnected {lost.Elapsed} after the loss, within the 1 s back-off");
        Assert.Equal(1, again.TokensIssued);
    }

    [Fact]
    public async Task Discovery_BrowsesTheVariableTreeWithDirectionsFromThePatterns()
    {
        await using var plc = await StartControllerAsync();
        // No signals and no start: discovery runs on a worker that was never started.
        var (worker, _) = Create(plc, "{}");

        var all = await worker.DiscoverAsync(CancellationToken.None);          // ImportRootPaths "none": the whole tree
        // Eight variables are defined but seven are expected: the STRUCT APPL.Cell.Pose is left
        // out, and MapKebaTypeToKind gives null for STRUCT.
        Assert.Equal(new[] { Speed, Ready, Count, Label, SetSpeed, Start, "SYSTEM.Version" }.Order(), all.Select(s => s.Name).Order());
        var speed = all.Single(s => s.Name == Speed);
        Assert.Equal(("r_rv_Speed", "real", DiscoveryContract.DirectionInput, Speed), (speed.DisplayName, speed.DataType, speed.Direction, speed.ProtocolAddress));
        Assert.Equal(21.5, Convert.ToDouble(speed.CurrentValue));
        Assert.Equal(("bool", DiscoveryContract.DirectionOutput), (all.Single(s => s.Name == Start).DataType, all.Single(s => s.Name == Start).Direction));
        // SYSTEM.Version matches neither pattern, so it is DirectionBoth.
        Assert.Equal(("string", DiscoveryContract.DirectionBoth), (all.Single(s => s.Name == "SYSTEM.Version").DataType, all.Single(s => s.Name == "SYSTEM.Version").Direction));

        // The NOPE root is not defined on the server and is skipped without failing the SYSTEM
        // branch; with pattern matching off, the direction is Both.
        var (filtered, _) = Create(plc, """{ "Keba": { "ImportRootPaths": [ "SYSTEM", "NOPE" ], "UsePatternMatching": false } }""");
        var system = await filtered.DiscoverAsync(CancellationToken.None);     // unknown root: skipped
        Assert.Equal(("SYSTEM.Version", "Version", DiscoveryContract.DirectionBoth), (system.Single().Name, system.Single().DisplayName, system.Single().Direction));
    }

    [Fact]
    public void WireProtocol_UrlsTypeKindsDirectionsAndIncomingValues()
    {
        // Scheme, path, slashes and surrounding spaces are all stripped, leaving only the host.
        Assert.Equal("10.0.0.5", KebaWireProtocol.CleanHost(" http://10.0.0.5/rest/ "));
        // Port 80 is left out of the URL; the 8080 and 81 in the next lines are kept.
        Assert.Equal("http://10.0.0.5/rest/v2/auth", KebaWireProtocol.BuildAuthUrl("10.0.0.5", 80));
        // The IPv6 host gets brackets, and the token is percent-encoded ('+' to %2B, '=' to %3D).
        Assert.Equal("ws://[fe80::1]:8080/rest/v2/ws?token=a%2Bb%3D", KebaWireProtocol.BuildWebSocketUrl("fe80::1", 8080, "a+b="));
        // Slashes around the path are trimmed, the space becomes %20, and recursive is added as a
        // query.
        Assert.Equal("http://plc:81/rest/v2/variables/APPL/My%20Var?recursive=true", KebaWireProtocol.BuildVariablesUrl("plc", 81, "/APPL/My Var/", true));
        Assert.Equal("http://plc/rest/v2/variables/", KebaWireProtocol.BuildVariablesUrl("plc", 80, KebaWireProtocol.DefaultRootPath, false));

        // Matching ignores case; DINT and LWORD both map to int, LREAL to real, and STRUCT and
        // null to null.
        Assert.Equal(new string?[] { "bool", "int", "int", "real", "string", null, null },
            new[] { "BOOL", "dint", "LWORD", "LREAL", "STRING", "STRUCT", null }.Select(KebaWireProtocol.MapKebaTypeToKind));

        string[] inputs = ["*_fb_*"], outputs = ["*_rv_*"];
        // Pattern matching ignores case (R_FB_X matches *_fb_*); _fb_ gives Write and _rv_ gives
        // Read.
        Assert.Equal(SignalDirection.Write, KebaWireProtocol.InferDirection("APPL.R_FB_X", true, inputs, outputs));
        Assert.Equal(SignalDirection.Read, KebaWireProtocol.InferDirection("APPL.r_rv_X", true, inputs, outputs));
        Assert.Equal(SignalDirection.ToBeDecided, KebaWireProtocol.InferDirection("APPL.other", true, inputs, outputs));
        // With the pattern flag off, every path is ToBeDecided, even one that matches.
        Assert.Equal(SignalDirection.ToBeDecided, KebaWireProtocol.InferDirection("APPL.r_fb_X", false, inputs, outputs));

        // A JValue is unwrapped and narrowed to the target kind: double to float, long to int, an
        // array to its compact JSON text, and null to the kind's default.
        Assert.Equal(1.5f, KebaWireProtocol.ConvertIncoming(new JValue(1.5), "OutReal"));
        Assert.Equal(3, KebaWireProtocol.ConvertIncoming(3L, "OutInt"));
        Assert.Equal(true, KebaWireProtocol.ConvertIncoming(true, "OutBool"));
        Assert.Equal("[1,2]", KebaWireProtocol.ConvertIncoming(new JArray(1, 2), "OutString"));
        Assert.Equal(false, KebaWireProtocol.ConvertIncoming(null, "OutBool"));

        // Newtonsoft reads a whole JSON number into an object member as long, hence 2L.
        var topic = JsonConvert.DeserializeObject<KebaTopicData>("""{"Topic":"X1OUT","Data":[{"Name":"a","Value":2}]}""")!;
        Assert.Equal("a", topic.Data![0].Name);
        Assert.Equal(2L, topic.Data[0].Value);
        // The exact text pins the property names and their order: Request, Cmd, Args.
        Assert.Equal("""{"Request":3,"Cmd":"wrv","Args":{"Vars":[{"Name":"a","Value":true}]}}""",
            JsonConvert.SerializeObject(new KebaWsCommand { Request = 3, Cmd = "wrv", Args = new KebaWriteVarsArgs { Vars = [new KebaWriteVariable { Name = "a", Value = true }] } }));
    }

    /// <summary>
    /// Reads a public property by name; a missing property ends in NullReferenceException, not a
    /// failed assert.
    /// </summary>
    private static object Prop(object? o, string name) => o!.GetType().GetProperty(name)!.GetValue(o)!;

    /// <summary>
    /// Defines the same eight variables on a new or given server and starts it. Port 0 lets the OS
    /// choose, and the result is read from Port; passing a known Port reopens it after a loss, and
    /// passing an instance lets a test set TokenLifetimeSec first.
    /// </summary>
    private static async Task<KebaControllerStandIn> StartControllerAsync(KebaControllerStandIn? plc = null, int port = 0)
    {
        plc ??= new KebaControllerStandIn();
        plc.Define(Speed, "REAL", 21.5);
        plc.Define(Ready, "BOOL", true);
        plc.Define(Count, "DINT", 7);
        plc.Define(Label, "STRING", "cell-1");
        plc.Define(SetSpeed, "REAL", 0.0);
        plc.Define(Start, "BOOL", false);
        plc.Define("APPL.Cell.Pose", "STRUCT", null);
        plc.Define("SYSTEM.Version", "STRING", "1.0");
        await plc.StartAsync(port);
        return plc;
    }

    /// <summary>
    /// Forces Id and Type, appends the extra signals, and overlays Host, both ports and the
    /// credentials. The result then goes through ConnectConfig deserialization, the same path a
    /// config file takes.
    /// </summary>
    private static (KebaWorker Worker, SignalStore Store) Create(KebaControllerStandIn plc, string iface, string? signals = null)
    {
        var json = JObject.Parse(iface);
        json["Id"] = "kb";
        json["Type"] = "keba";
        if (signals != null) json["Signals"] = new JArray(((JArray?)json["Signals"] ?? []).Concat(JArray.Parse(signals)));
        var keba = (JObject?)json["Keba"] ?? new JObject();
        keba["Host"] = "127.0.0.1";
        keba["HttpPort"] = plc.Port;
        keba["WsPort"] = plc.Port;
        keba["Username"] = plc.Username;
        keba["Password"] ??= plc.Password;
        json["Keba"] = keba;
        // Replace makes lists and objects from the JSON replace the ones constructors create,
        // instead of being added to them.
        var root = JsonConvert.DeserializeObject<ConnectConfig>($$"""{ "Interfaces": [ {{json}} ] }""",
            new JsonSerializerSettings { ObjectCreationHandling = ObjectCreationHandling.Replace })!;
        var config = root.Interfaces[0];
        // The type is compared after upper-casing, so the lower-case "keba" set above must match.
        Assert.Equal(InterfaceType.Keba, config.Type.ToUpperInvariant());

        var store = new SignalStore(NullLogger<SignalStore>.Instance, () => 1000);
        return (new KebaWorker(config, store, NullLogger<KebaWorker>.Instance), store);
    }

    private static async Task<IAsyncDisposable> RunAsync(KebaWorker worker)
    {
        await worker.StartAsync(CancellationToken.None);
        await Until(() => worker.Status == WorkerStatus.Connected);
        return new Stopper(worker);
    }

    private sealed class Stopper(KebaWorker worker) : IAsyncDisposable
    {
        public async ValueTask DisposeAsync()
        {
            using var cts = new CancellationTokenSource(Deadline);
            await worker.StopAsync(cts.Token);
        }
    }

    /// <summary>
    /// Checks the condition every 20 ms; it is checked before the deadline, so a condition that
    /// turns true on the last poll still passes.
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

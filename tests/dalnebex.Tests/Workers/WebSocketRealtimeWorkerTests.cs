/*
 * Runs the WebSocket realtime worker end to end over loopback sockets, in server mode with raw
 * ClientWebSocket peers and in client mode against a WebSocketRealtimePeer, then checks its
 * settings validation, signal compilation and codec directly. Each end-to-end test builds a worker
 * and its SignalStore from inline JSON with Create, starts it through RunAsync, and stops it when
 * the returned Stopper is disposed. Peers talk to the worker through ConnectAsync, SendAsync and
 * ReceiveUntilAsync, and Until polls shared state until a condition holds. Every wait is bounded
 * by Deadline, so a hang becomes a timeout or cancellation instead of a stuck run.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json.Nodes;
using dalnebex.Connect.Config;
using dalnebex.Connect.Core;
using dalnebex.Connect.Protocols.WebSocketRealtime;
using dalnebex.Connect.Workers;
using dalnebex.Stubs.Servers;
using Microsoft.Extensions.Logging.Abstractions;
using Newtonsoft.Json;
using Xunit;

namespace dalnebex.Tests.Workers;

/// <summary>
/// The <c>webSocket</c> jobs: server mode against <see cref="ClientWebSocket"/> peers on the worker's own loopback
/// listener, client mode against the <see cref="WebSocketRealtimePeer"/> stand-in.
/// </summary>
public class WebSocketRealtimeWorkerTests
{
    /// <summary>
    /// Single bound shared by Until, socket connects, receive loops and worker shutdown.
    /// </summary>
    private static readonly TimeSpan Deadline = TimeSpan.FromSeconds(10);

    /// <summary>
    /// A peer's signals frame updates the store through each signal's wire name, which is its
    /// ProtocolAddress when one is set and its Name otherwise, converted to the configured type.
    /// </summary>
    [Fact]
    public async Task Server_PeerSignalsArriveInTheStoreUnderTheConfiguredNamesAndTypes()
    {
        var port = FreePort();
        // Temp is reached as "cell.temp", while Run and Count have no ProtocolAddress and are sent
        // under their Names.
        var (worker, store) = Create($$"""
            { "WebSocketRealtime": { "Port": {{port}}, "Path": "/rt" },
              "Signals": [ { "Name": "Temp", "ProtocolAddress": "cell.temp", "DataType": "Float" },
                           { "Name": "Run",  "DataType": "Bool" },
                           { "Name": "Count", "Type": "PLCInputInt" } ] }
            """);
        // The discard keeps the Stopper alive, so the worker is stopped when the test method ends.
        await using var _ = await RunAsync(worker);

        using var peer = await ConnectAsync(port, "/rt");
        // The "other" key matches no signal. Count is an Int, and the test expects 41.6 to be
        // stored as 41 (truncated, not rounded to 42).
        await SendAsync(peer, """{"type":"signals","v":2,"signals":{"cell.temp":21.5,"Run":true,"Count":41.6,"other":1}}""");

        // Equals on boxed values needs matching runtime types, so Temp must come back as a float
        // 21.5f, not a double.
        await Until(() => Equals(store.Get("Temp"), 21.5f) && Equals(store.Get("Run"), true) && Equals(store.Get("Count"), 41));
        Assert.Contains("float", store.GetType("Temp"), StringComparison.OrdinalIgnoreCase);
        Assert.Contains("bool", store.GetType("Run"), StringComparison.OrdinalIgnoreCase);
        // Count was configured through Type, and its type string is expected back exactly as
        // written.
        Assert.Equal("PLCInputInt", store.GetType("Count"));

        await SendAsync(peer, """{"type":"signals","signals":{"Count":"many"}}""");   // does not fit an int: dropped
        // Run is sent after the rejected Count frame, so seeing Run become false shows that the
        // earlier frame was handled before Count is checked.
        await SendAsync(peer, """{"type":"signals","signals":{"Run":false}}""");
        await Until(() => Equals(store.Get("Run"), false));
        Assert.Equal(41, store.Get("Count"));
    }

    /// <summary>
    /// Store writes go out to peers only when AllowWebToPlc is set and WriteSeatGate returns true.
    /// A peer that subscribed gets only the wire names it asked for.
    /// </summary>
    [Fact]
    public async Task Server_StoreWritesReachPeersPerSubscriptionOnlyWithAllowWebToPlcAndASeat()
    {
        var port = FreePort();
        var (worker, store) = Create($$"""
            { "AllowWebToPlc": true, "UpdateCycleMs": 20,
              "WebSocketRealtime": { "Port": {{port}}, "Path": "/rt" },
              "Signals": [ { "Name": "Setpoint", "ProtocolAddress": "sp", "Type": "PLCOutputFloat" },
                           { "Name": "Start",    "ProtocolAddress": "go", "Type": "PLCOutputBool" } ] }
            """);
        // The gate closes over this local, so flipping it later opens the seat without restarting
        // the worker.
        var seat = false;
        worker.WriteSeatGate = () => seat;
        await using var _ = await RunAsync(worker);

        // This peer never subscribes, and it is expected to receive every write signal.
        using var all = await ConnectAsync(port, "/rt");
        using var onlySp = await ConnectAsync(port, "/rt");
        await SendAsync(onlySp, """{"type":"init","name":"hmi-2"}""");
        await SendAsync(onlySp, """{"type":"subscribe","subscribe":["sp"]}""");
        await SendAsync(onlySp, """{"type":"import_request"}""");          // answered after the subscribe is applied
        // Waiting for the answer confirms the subscribe was applied before any store write
        // happens.
        await ReceiveUntilAsync(onlySp, f => (string?)f["type"] == "import_answer");
        Assert.Equal(2, worker.ClientCount);

        store.Set("Setpoint", 1.5f);                       // no seat: dropped, never sent
        // The gated 1.5 write must leave the queue before the seat opens. Otherwise it could still
        // be sent once seat is true.
        await Until(() => worker.PendingWriteCount == 0);
        seat = true;
        store.Set("Setpoint", 2.5f);
        store.Set("Start", true);

        // The two writes may arrive in separate frames, so earlier frames are skipped until one
        // carries "go". By then "sp" must hold 2.5.
        var full = await ReceiveUntilAsync(all, f => f["signals"]?["go"] is not null);
        Assert.Equal("signals", (string?)full["type"]);
        Assert.Equal(2.5, (double)full["signals"]!["sp"]!);
        Assert.True((bool)full["signals"]!["go"]!);

        var filtered = await ReceiveUntilAsync(onlySp, f => (string?)f["type"] == "signals");
        // The subscribed peer's frame holds only the "sp" key, even though Start was written in
        // the same cycle.
        Assert.Equal(["sp"], filtered["signals"]!.AsObject().Select(kv => kv.Key));
        Assert.Equal(2.5, (double)filtered["signals"]!["sp"]!);
    }

    /// <summary>
    /// Admission rules: wrong path gives 404, a disallowed origin gives 403, and a missing or wrong
    /// API key from a remote peer gives 401.
    /// </summary>
    [Fact]
    public async Task Server_AdmissionChecksPathOriginAndTheApiKeyOfRemotePeers()
    {
        var port = FreePort();
        // The Path is configured without a leading slash, yet "/rt" is still accepted below.
        var (worker, _) = Create($$"""
            { "WebSocketRealtime": { "Port": {{port}}, "Path": "rt", "ApiKey": "s3cret",
                                     "AllowedOrigins": [ "http://localhost:5055" ] } }
            """);
        await using var __ = await RunAsync(worker);

        Assert.Equal(404, await RefusedAsync(port, "/other"));
        Assert.Equal(403, await RefusedAsync(port, "/rt", origin: "http://evil.example"));
        Assert.Equal(403, await RefusedAsync(port, "/rt", origin: "https://localhost:5055"));   // the scheme counts
        // Origin matching ignores case and a trailing slash but not the scheme. Loopback peers
        // need no key.
        using (var loopback = await ConnectAsync(port, "/rt", origin: "HTTP://LocalHost:5055/"))
            Assert.Equal(WebSocketState.Open, loopback.State);                                  // loopback: no key needed

        // From here on, loopback connections are handled as remote, so the API key becomes
        // mandatory.
        worker.TreatPeersAsRemoteForTest = true;
        Assert.Equal(401, await RefusedAsync(port, "/rt"));
        Assert.Equal(401, await RefusedAsync(port, "/rt", header: ("X-API-Key", "wrong")));
        using var byHeader = await ConnectAsync(port, "/rt", header: ("X-API-Key", "s3cret"));
        using var byBearer = await ConnectAsync(port, "/rt", header: ("Authorization", "Bearer s3cret"));
        using var byQuery = await ConnectAsync(port, "/rt?apiKey=s3cret");
        // The loopback socket was disposed when its using block ended, so exactly the three keyed
        // peers are expected to remain.
        await Until(() => worker.ClientCount == 3);
    }

    /// <summary>
    /// An import_request from a peer gets back the write signals and their types. DiscoverAsync
    /// works the other way, sending import_request to the peer and turning its answer into
    /// discovered signals.
    /// </summary>
    [Fact]
    public async Task Server_ImportRequestIsAnsweredAndDiscoveryAsksTheConnectedPeer()
    {
        var port = FreePort();
        var (worker, store) = Create($$"""
            { "AllowWebToPlc": true,
              "WebSocketRealtime": { "Port": {{port}}, "Path": "/rt", "OutputPatterns": [ "cmd" ] },
              "Signals": [ { "Name": "Start", "ProtocolAddress": "go", "Type": "PLCOutputBool" },
                           { "Name": "Level", "DataType": "Int" } ] }
            """);
        worker.WriteSeatGate = () => true;
        await using var _ = await RunAsync(worker);
        using var peer = await ConnectAsync(port, "/rt");
        // A current value for the write signal exists before the peer asks for the import.
        store.Set("Start", true);

        await SendAsync(peer, """{"type":"import_request","v":2}""");
        var answer = await ReceiveUntilAsync(peer, f => (string?)f["type"] == "import_answer");
        // Level is a read signal and is left out of the answer.
        Assert.Equal(["go"], answer["signalTypes"]!.AsObject().Select(kv => kv.Key));   // only the write signals
        // The type is the "PLCOutput" prefix plus the lower-cased kind, so "PLCOutputBool" becomes
        // "PLCOutputbool".
        Assert.Equal("PLCOutputbool", (string?)answer["signalTypes"]!["go"]);

        // Not awaited yet. Discovery first sends its import_request, which the peer must then
        // answer.
        var discovery = worker.DiscoverAsync(CancellationToken.None);
        await ReceiveUntilAsync(peer, f => (string?)f["type"] == "import_request");
        await SendAsync(peer, """
            {"type":"import_answer","v":2,"signals":{"cell.level":7,"cell.cmd":true,"x":1},
             "signalTypes":{"cell.level":"plc.out.dword","cell.cmd":"bool","x":"int"}}
            """);
        var found = (await discovery).ToDictionary(d => d.Name);

        Assert.Equal(3, found.Count);
        // "plc.out.dword" yields kind dword and direction output from its prefix. The integer 7 is
        // held as a long.
        Assert.Equal(("dword", "output", 7L), (found["cell.level"].DataType, found["cell.level"].Direction, found["cell.level"].CurrentValue));
        // The display name is the part after the last dot, so "cell.level" gives "level".
        Assert.Equal("level", found["cell.level"].DisplayName);
        // The plain type "bool" has no direction prefix, so the "cmd" output pattern decides.
        Assert.Equal(("bool", "output"), (found["cell.cmd"].DataType, found["cell.cmd"].Direction));  // output pattern
        Assert.Equal(("dint", "input"), (found["x"].DataType, found["x"].Direction));                 // default direction
        // Discovered values are only reported. The Int signal keeps its initial 0.
        Assert.Equal(0, store.Get("Level"));                                                           // never applied
    }

    /// <summary>
    /// In client mode the worker dials out. It identifies itself with init and its ApiKey,
    /// subscribes to its read signals, applies pushed values, sends writes, and discovers through
    /// an import request.
    /// </summary>
    [Fact]
    public async Task Client_ConnectsOutReadsWritesAndDiscoversByImportRequest()
    {
        await using var remote = await WebSocketRealtimePeer.StartAsync("/rt");
        remote.Set("cell.temp", "plc.out.dword", 12);
        var (worker, store) = Create($$"""
            { "AllowWebToPlc": true, "UpdateCycleMs": 20,
              "WebSocketRealtime": { "IsServer": false, "Address": "127.0.0.1", "Port": {{remote.Port}}, "Path": "/rt",
                                     "ClientName": "gw-1", "ApiKey": "k1" },
              "Signals": [ { "Name": "Temp", "ProtocolAddress": "cell.temp", "DataType": "Int" },
                           { "Name": "Speed", "ProtocolAddress": "cell.speed", "Type": "PLCOutputFloat" } ] }
            """);
        worker.WriteSeatGate = () => true;
        await using var _ = await RunAsync(worker);

        // Both the init name and the subscribe list must have arrived before the checks.
        await Until(() => remote.ClientName == "gw-1" && remote.Subscribed is not null);
        // Only the read signal is subscribed, not the output "cell.speed".
        Assert.Equal(["cell.temp"], remote.Subscribed);
        Assert.Equal("k1", remote.ApiKeyHeader);

        await remote.PushAsync("cell.temp");
        await Until(() => Equals(store.Get("Temp"), 12));

        // The seat gate is always open, so the store write reaches the remote within an update
        // cycle.
        store.Set("Speed", 0.75f);
        await Until(() => remote.Get("cell.speed") is JsonValue v && (double)v == 0.75);

        var found = await worker.DiscoverAsync(CancellationToken.None);
        // After the write the remote also knows "cell.speed", so discovery returns both names in
        // this order. Index 1 is "cell.temp".
        Assert.Equal(["cell.speed", "cell.temp"], found.Select(d => d.Name));
        Assert.Equal(("dword", "output"), (found[1].DataType, found[1].Direction));
    }

    /// <summary>
    /// When the server drops, the worker reports Error and waits out the reconnect back-off on its
    /// lifecycle clock before dialing again.
    /// </summary>
    [Fact]
    public async Task Client_LostServerIsReportedAndReconnectedAfterTheBackoff()
    {
        // Not in a using, because the test disposes it mid-run to cut the connection.
        var remote = await WebSocketRealtimePeer.StartAsync("/rt");
        var (worker, store) = Create($$"""
            { "ReconnectDelaySec": 1,
              "WebSocketRealtime": { "IsServer": false, "Address": "127.0.0.1", "Port": {{remote.Port}}, "Path": "/rt" },
              "Signals": [ { "Name": "Temp", "ProtocolAddress": "t", "DataType": "Int" } ] }
            """);
        // With the manual clock, the back-off timer only fires when the test calls Fire.
        var clock = new ManualClock();
        worker.LifecycleClock = clock;
        await using var _ = await RunAsync(worker);

        await remote.DisposeAsync();
        await Until(() => clock.Pending(TimeSpan.FromSeconds(1)) != null);    // the back-off, 1 x ReconnectDelaySec
        Assert.Equal(WorkerStatus.Error, worker.Status);
        Assert.NotNull(worker.LastError);

        // A new peer on the same port is ready, but the worker must not connect until the timer
        // fires.
        await using var again = await WebSocketRealtimePeer.StartAsync("/rt", remote.Port);
        Assert.Equal(WorkerStatus.Error, worker.Status);                 // still waiting out the back-off
        clock.Pending(TimeSpan.FromSeconds(1))!.Fire();
        // Connections == 1 shows the worker dialed exactly once after the back-off.
        await Until(() => worker.Status == WorkerStatus.Connected && again.Connections == 1);
        again.Set("t", "int", 5);
        await again.PushAsync("t");
        await Until(() => Equals(store.Get("Temp"), 5));
    }

    /// <summary>
    /// ValidateSettings returns null for acceptable settings and a message naming the broken rule
    /// otherwise. PreflightConfigurationError also checks that the port can be bound at call time.
    /// </summary>
    [Fact]
    public async Task Settings_DefaultsPassValidationAndTheStructuralRulesHold()
    {
        var port = FreePort();
        var (worker, _) = Create($$"""{ "WebSocketRealtime": { "Port": {{port}} } }""");
        Assert.Null(worker.PreflightConfigurationError());               // the default direction "both" is valid

        // The gateway's own listener is given the same port as the settings, which must be
        // rejected.
        var gateway = new ConnectListener(port);
        Assert.Contains("Gateway listener's own port", WebSocketRealtimeWorker.ValidateSettings(new() { Port = port }, gateway.Port));
        Assert.Contains("not valid", WebSocketRealtimeWorker.ValidateSettings(new() { DefaultSignalDirection = "sideways" }, 1));
        // Binding to all interfaces is refused without an API key and accepted with one.
        Assert.Contains("needs an `apiKey`", WebSocketRealtimeWorker.ValidateSettings(new() { BindAddress = "0.0.0.0" }, 1));
        Assert.Null(WebSocketRealtimeWorker.ValidateSettings(new() { BindAddress = "0.0.0.0", ApiKey = "k" }, 1));
        Assert.Contains("useSsl", WebSocketRealtimeWorker.ValidateSettings(new() { UseSsl = true }, 1));
        Assert.Contains("needs an `address`", WebSocketRealtimeWorker.ValidateSettings(new() { IsServer = false }, 1));
        Assert.Contains("1..65535", WebSocketRealtimeWorker.ValidateSettings(new() { Port = 0 }, 1));

        // Holding the port open makes the preflight bind check fail, so the check runs at call
        // time rather than at construction.
        using var taken = new TcpListener(IPAddress.Loopback, port);
        taken.Start();
        Assert.Contains("already in use", worker.PreflightConfigurationError());
    }

    /// <summary>
    /// The first signal to claim a wire name keeps it, and each later one becomes an issue. E
    /// shares "x" with A but is a read signal, and it is expected not to be flagged.
    /// </summary>
    [Fact]
    public void Signals_DuplicateWireNamesBecomeSignalIssues()
    {
        var (worker, _) = Create("""
            { "Signals": [ { "Name": "A", "ProtocolAddress": "x", "Type": "PLCOutputBool" },
                           { "Name": "B", "ProtocolAddress": "x", "Type": "PLCOutputBool" },
                           { "Name": "C", "ProtocolAddress": "y", "DataType": "Int" },
                           { "Name": "D", "ProtocolAddress": "y", "DataType": "Int" },
                           { "Name": "E", "ProtocolAddress": "x", "DataType": "Int" } ] }
            """);
        // Runs signal compilation without starting the worker.
        worker.CompileSignalsForTest();
        Assert.Equal(["B", "D"], worker.SignalIssues.Select(i => i.Signal));
        Assert.All(worker.SignalIssues, i => Assert.Contains("same WebSocket signal name", i.Message));
    }

    [Fact]
    public void Codec_ParsesFlatAndLegacyFramesAndWritesLowerCaseKeys()
    {
        // Integers become long, decimals double, and strings and booleans keep their types. JSON
        // null and arrays both give null.
        var signals = WebSocketRealtimeCodec.Parse(Utf8("""{"type":"signals","v":2,"name":"p","signals":{"a":1,"b":1.5,"c":true,"d":"t","e":null,"f":[1]}}"""))!;
        Assert.Equal(("signals", 2, "p"), (signals.Type, signals.Version, signals.Name));
        Assert.Equal(new object?[] { 1L, 1.5, true, "t", null, null }, signals.Signals!.Select(kv => kv.Value));
        // Keys keep the order in which they appear in the frame.
        Assert.Equal(["a", "b", "c", "d", "e", "f"], signals.Signals!.Select(kv => kv.Key));

        // A legacy frame uses tag and content, and the content is kept as raw JSON text.
        var legacy = WebSocketRealtimeCodec.Parse(Utf8("""{"tag":"init","content":{"x":1}}"""))!;
        Assert.True(legacy.IsLegacy);
        Assert.Equal(("init", """{"x":1}"""), (legacy.LegacyTag, legacy.LegacyContent));
        // Truncated JSON and a top-level array both parse to null rather than throwing.
        Assert.Null(WebSocketRealtimeCodec.Parse(Utf8("""{"type":""")));
        Assert.Null(WebSocketRealtimeCodec.Parse(Utf8("[1]")));

        Assert.Equal("""{"type":"init","v":2,"name":"gw"}""", Text(WebSocketRealtimeCodec.BuildInit("gw")));
        // A float 1.5f is written as 1.5, NaN as the string "NaN", and null as JSON null.
        Assert.Equal("""{"type":"signals","v":2,"signals":{"a":1.5,"b":"NaN","c":true,"d":null}}""",
            Text(WebSocketRealtimeCodec.BuildSignals("signals", [new("a", 1.5f), new("b", double.NaN), new("c", true), new("d", null)])));
        Assert.Equal("""{"type":"import_answer","v":2,"signals":{"x":3},"signalTypes":{"x":"PLCOutputdint"}}""",
            Text(WebSocketRealtimeCodec.BuildImportAnswer([("x", (object)3, "PLCOutputdint")])));
    }

    [Fact]
    public void Codec_ImportKindAndDirectionRules()
    {
        // The lower-cased "PLCOutputBool" gives bool, and "plc.in.dword" gives dword after its
        // prefix is stripped.
        Assert.Equal(["bool", "dword", "word", "dint"],
            new[] { "PLCOutputBool".ToLowerInvariant(), "plc.in.dword", "word", "real" }.Select(WebSocketRealtimeCodec.ImportKind));
        // Input pattern "in_" and output pattern "out_" are fixed. Only type, name, default and
        // the pattern switch vary.
        string Dir(string type, string name, string dflt = "both", bool patterns = true) =>
            WebSocketRealtimeCodec.ImportDirection(type, name, patterns, ["in_"], ["out_"], dflt);
        Assert.Equal("input", Dir("plc.in.bool", "out_a"));                // a type prefix wins
        Assert.Equal("output", Dir("plc.out.bool", "in_a"));
        Assert.Equal("input", Dir("bool", "in_a"));                        // matched an input pattern
        Assert.Equal("output", Dir("bool", "out_a"));
        // "in_out_a" matches both patterns, so the default decides.
        Assert.Equal("output", Dir("bool", "in_out_a", "output"));         // both match: the default
        // With pattern matching off, "in_a" gets the default and not input.
        Assert.Equal("output", Dir("bool", "in_a", "output", patterns: false));
        Assert.Equal("input", Dir("bool", "zz"));                          // "both"/empty fall back to input
    }

    // ---- helpers ----

    private static byte[] Utf8(string s) => Encoding.UTF8.GetBytes(s);

    /// <summary>
    /// Decodes a built frame for exact text comparison.
    /// </summary>
    private static string Text(byte[] b) => Encoding.UTF8.GetString(b);

    /// <summary>
    /// Port 0 makes the OS pick a free port. The probe is released on return, so the port is free
    /// for the caller to bind.
    /// </summary>
    private static int FreePort()
    {
        using var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        return ((IPEndPoint)probe.LocalEndpoint).Port;
    }

    /// <summary>Builds the interface as the configuration file holds it and the worker as WorkerManager.CreateWorker does.</summary>
    private static (WebSocketRealtimeWorker Worker, SignalStore Store) Create(string iface)
    {
        // Keys the test JSON already sets are kept. Type is always forced to the WebSocket
        // interface.
        var ws = Newtonsoft.Json.Linq.JObject.Parse(iface);
        ws["Id"] ??= "ws1";
        ws["Type"] = "webSocket";
        ws["ReconnectDelaySec"] ??= 1;
        // Wraps the interface into a one-element Interfaces array to match the configuration file
        // layout.
        var json = $$"""{ "Interfaces": [ {{ws}} ] }""";
        // Replace makes lists in the JSON replace any preinitialised collections instead of being
        // appended to them.
        var root = JsonConvert.DeserializeObject<ConnectConfig>(json,
            new JsonSerializerSettings { ObjectCreationHandling = ObjectCreationHandling.Replace })!;
        var config = root.Interfaces[0];
        // The upper-cased type string must equal InterfaceType.WebSocket.
        Assert.Equal(InterfaceType.WebSocket, config.Type.ToUpperInvariant());
        // Tests without a WebSocketRealtime block get default settings.
        config.WebSocketRealtime ??= new WebSocketRealtimeSettings();

        var store = new SignalStore(NullLogger<SignalStore>.Instance, () => 1000);
        // The gateway listener gets its own free port, so it never collides with the worker's
        // port.
        var worker = new WebSocketRealtimeWorker(config, store, NullLogger<WebSocketRealtimeWorker>.Instance,
            new ConnectListener(FreePort()));
        return (worker, store);
    }

    private static async Task<IAsyncDisposable> RunAsync(WebSocketRealtimeWorker worker)
    {
        // Returns only once the worker reports Connected, so tests start against a ready worker.
        await worker.StartAsync(CancellationToken.None);
        await Until(() => worker.Status == WorkerStatus.Connected);
        return new Stopper(worker);
    }

    private sealed class Stopper(WebSocketRealtimeWorker worker) : IAsyncDisposable
    {
        public async ValueTask DisposeAsync()
        {
            // Shutdown is bounded by Deadline too.
            using var cts = new CancellationTokenSource(Deadline);
            await worker.StopAsync(cts.Token);
        }
    }

    private static ClientWebSocket NewSocket(string? origin, (string Name, string Value)? header)
    {
        var ws = new ClientWebSocket();
        // Keeps the handshake response, so HttpStatusCode can be read after a refused connect.
        ws.Options.CollectHttpResponseDetails = true;
        if (origin != null) ws.Options.SetRequestHeader("Origin", origin);
        if (header is { } h) ws.Options.SetRequestHeader(h.Name, h.Value);
        return ws;
    }

    private static async Task<ClientWebSocket> ConnectAsync(int port, string path, string? origin = null, (string, string)? header = null)
    {
        var ws = NewSocket(origin, header);
        using var cts = new CancellationTokenSource(Deadline);
        // The path may carry a query string, as the apiKey test does.
        await ws.ConnectAsync(new Uri($"ws://127.0.0.1:{port}{path}"), cts.Token);
        return ws;
    }

    private static async Task<int> RefusedAsync(int port, string path, string? origin = null, (string, string)? header = null)
    {
        using var ws = NewSocket(origin, header);
        using var cts = new CancellationTokenSource(Deadline);
        // The connect must throw. The status code is read from the refused handshake.
        await Assert.ThrowsAsync<WebSocketException>(() => ws.ConnectAsync(new Uri($"ws://127.0.0.1:{port}{path}"), cts.Token));
        return (int)ws.HttpStatusCode;
    }

    /// <summary>
    /// Sends the whole JSON as one final text frame.
    /// </summary>
    private static Task SendAsync(ClientWebSocket ws, string json) =>
        ws.SendAsync(Utf8(json), WebSocketMessageType.Text, true, CancellationToken.None);

    private static async Task<JsonObject> ReceiveUntilAsync(ClientWebSocket ws, Func<JsonObject, bool> match)
    {
        using var cts = new CancellationTokenSource(Deadline);
        // Messages longer than the buffer are assembled across several reads until EndOfMessage.
        var buffer = new byte[16 * 1024];
        while (true)
        {
            // A fresh stream for each message keeps one message's bytes from mixing into the next.
            using var message = new MemoryStream();
            WebSocketReceiveResult result;
            do
            {
                result = await ws.ReceiveAsync(buffer, cts.Token);
                message.Write(buffer, 0, result.Count);
            } while (!result.EndOfMessage);
            // Frames that are not JSON objects or do not match are discarded, and reading
            // continues until Deadline cancels.
            if (JsonNode.Parse(message.ToArray()) is JsonObject frame && match(frame)) return frame;
        }
    }

    private static async Task Until(Func<bool> condition, TimeSpan? within = null)
    {
        // Polls every 20 ms. Because the condition is checked before the deadline, a condition
        // that is already true returns at once.
        var end = DateTime.UtcNow + (within ?? Deadline);
        while (!condition())
        {
            if (DateTime.UtcNow > end) throw new TimeoutException("condition not met in time");
            await Task.Delay(20);
        }
    }

    /// <summary>Worker lifecycle clock whose timers fire only when the test says so.</summary>
    private sealed class ManualClock : TimeProvider
    {
        /// <summary>
        /// Holds every timer the worker creates, fired or not, so tests can look one up by its due
        /// time.
        /// </summary>
        private readonly ConcurrentQueue<ManualTimer> _timers = new();

        /// <summary>
        /// The period is ignored. Each timer fires at most once, when the test calls Fire.
        /// </summary>
        public override ITimer CreateTimer(TimerCallback callback, object? state, TimeSpan dueTime, TimeSpan period)
        {
            var timer = new ManualTimer(callback, state, dueTime);
            _timers.Enqueue(timer);
            return timer;
        }

        /// <summary>
        /// Returns the first unfired timer with exactly this due time, or null.
        /// </summary>
        public ManualTimer? Pending(TimeSpan due) => _timers.FirstOrDefault(t => t.Due == due && !t.Done);
    }

    private sealed class ManualTimer(TimerCallback callback, object? state, TimeSpan due) : ITimer
    {
        public TimeSpan Due { get; } = due;
        public bool Done { get; private set; }
        /// <summary>
        /// The Done flag makes repeated calls, and calls after Dispose, do nothing.
        /// </summary>
        public void Fire() { if (!Done) { Done = true; callback(state); } }
        /// <summary>
        /// Rescheduling is accepted but changes nothing. Only Fire runs the callback.
        /// </summary>
        public bool Change(TimeSpan dueTime, TimeSpan period) => true;
        public void Dispose() => Done = true;
        public ValueTask DisposeAsync() { Dispose(); return default; }
    }
}

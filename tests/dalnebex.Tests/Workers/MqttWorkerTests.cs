/*
 * Exercises MqttWorker end to end against an MQTTnet broker hosted in the test process, and
 * JsonTopicCodec on its own. Each worker test builds a worker from inline interface JSON through
 * Create and starts it with RunAsync, which waits for Connected. The test then injects messages as
 * a device client or sets values in the SignalStore, and polls with Until until the store or the
 * broker's record of worker publishes shows the result. Disposal runs in reverse declaration
 * order, so the Stopper from RunAsync stops the worker before its broker is disposed.
 */
using System.Buffers;
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Text;
using dalnebex.Connect.Config;
using dalnebex.Connect.Core;
using dalnebex.Connect.Workers;
using Microsoft.Extensions.Logging.Abstractions;
using MQTTnet;
using MQTTnet.Server;
using Newtonsoft.Json;
using Xunit;

namespace dalnebex.Tests.Workers;

/// <summary>The <c>mqtt</c> jobs against an MQTTnet broker running in-process on a free loopback port.</summary>
public class MqttWorkerTests
{
    /// <summary>
    /// Upper bound for every Until poll that passes no window, and the cancellation window the
    /// Stopper gives StopAsync.
    /// </summary>
    private static readonly TimeSpan Deadline = TimeSpan.FromSeconds(10);

    [Fact]
    public async Task PlainTopics_BrokerValuesArriveUnderTheConfiguredNamesAndTypes()
    {
        await using var broker = await Broker.StartAsync();
        // One signal comes from the interface-level Signals list with its topic in
        // ProtocolAddress, the other two from per-topic Signals lists; all three must be
        // subscribed for the wait below to finish.
        var (worker, store) = Create(broker, """
            { "Signals": [ { "Name": "Count", "ProtocolAddress": "plant/count", "DataType": "Int" } ],
              "Topics": [
                { "Topic": "plant/temp", "Signals": [ { "Name": "Temp", "DataType": "Float" } ] },
                { "Topic": "plant/run",  "Signals": [ { "Name": "Run",  "DataType": "Bool" } ] } ] }
            """);
        await using var _ = await RunAsync(worker);

        await broker.InjectAsync("plant/temp", "21.75");
        await broker.InjectAsync("plant/run", "1");
        await broker.InjectAsync("plant/count", "42");

        // Text payloads parse into the signal's type: "21.75" as Float gives 21.75f, "1" as Bool
        // gives true, "42" as Int gives 42. Equals compares boxed values, so a double 21.75 would
        // not match.
        await Until(() => Equals(store.Get("Temp"), 21.75f) && Equals(store.Get("Run"), true) && Equals(store.Get("Count"), 42));
        // The registered type names only have to contain the data type word, ignoring case.
        Assert.Contains("float", store.GetType("Temp"), StringComparison.OrdinalIgnoreCase);
        Assert.Contains("bool", store.GetType("Run"), StringComparison.OrdinalIgnoreCase);
        Assert.Contains("int", store.GetType("Count"), StringComparison.OrdinalIgnoreCase);
    }

    [Fact]
    public async Task PlainWriteSignal_StoreWriteIsPublishedOnlyWithAllowWebToPlcAndASeat()
    {
        await using var broker = await Broker.StartAsync();
        var (worker, store) = Create(broker, """
            { "AllowWebToPlc": true,
              "Topics": [ { "Topic": "plant/setpoint", "Retained": false,
                            "Signals": [ { "Name": "Setpoint", "Type": "Write", "DataType": "Float" } ] } ] }
            """);
        // The gate is a delegate over this local, so flipping it between the two Set calls changes
        // whether the worker may publish.
        var seat = false;
        worker.WriteSeatGate = () => seat;
        await using var _ = await RunAsync(worker);

        store.Set("Setpoint", 1.5f);   // no seat: stays local
        seat = true;
        store.Set("Setpoint", 2.25f);

        // NextFromWorkerAsync returns the earliest matching record, so if 1.5 had been published
        // without a seat it would come back here and the text check would fail.
        var sent = await broker.NextFromWorkerAsync("plant/setpoint");
        Assert.Equal("2.25", sent.Text);
        // Retained false in the topic config has to reach the published message's retain flag.
        Assert.False(sent.Retain);
    }

    [Fact]
    public async Task ProcessImageTopic_DecodesBitsWordsAndReals()
    {
        await using var broker = await Broker.StartAsync();
        var (worker, store) = Create(broker, """
            { "Topics": [ { "Topic": "plc/pi", "Mode": "ProcessImage", "Signals": [
                { "Name": "Ready",  "ProtocolAddress": "I0.1", "DataType": "Bool" },
                { "Name": "Parts",  "ProtocolAddress": "IW2",  "DataType": "INT" },
                { "Name": "Torque", "ProtocolAddress": "ID4",  "DataType": "REAL" } ] } ] }
            """);
        await using var _ = await RunAsync(worker);

        // Eight bytes cover the highest address used: ID4 reads bytes 4 through 7.
        var image = new byte[8];
        // Bit 1 of byte 0 is set, which is what I0.1 (Ready) reads.
        image[0] = 0b0000_0010;
        image[2] = 0xFF; image[3] = 0xFE;                                   // -2, big endian
        // Reversing BitConverter's bytes gives the big-endian layout on a little-endian host,
        // putting 3.5f in bytes 4..7 for Torque.
        BitConverter.GetBytes(3.5f).Reverse().ToArray().CopyTo(image, 4);
        await broker.InjectAsync("plc/pi", image);

        await Until(() => Equals(store.Get("Ready"), true) && Equals(store.Get("Parts"), -2) && Equals(store.Get("Torque"), 3.5f));
    }

    [Fact]
    public async Task ProcessImageTopic_BadAddressAndShortImageBecomeSignalIssues()
    {
        await using var broker = await Broker.StartAsync();
        var (worker, store) = Create(broker, """
            { "Topics": [ { "Topic": "plc/pi", "Mode": "ProcessImage", "Signals": [
                { "Name": "Good", "ProtocolAddress": "IB0",  "DataType": "BYTE" },
                { "Name": "Bad",  "ProtocolAddress": "Z9",   "DataType": "BYTE" },
                { "Name": "Far",  "ProtocolAddress": "ID40", "DataType": "DINT" } ] } ] }
            """);
        await using var _ = await RunAsync(worker);
        // The unparseable address Z9 is reported once the worker is running, before any payload
        // arrives, and carries its topic.
        Assert.Contains(worker.SignalIssues, i => i.Signal == "Bad" && i.Kind == "parse_error" && i.Topic == "plc/pi");

        // A four-byte image: Good at IB0 reads 7, while Far at ID40 needs bytes 40..43, beyond the
        // image.
        await broker.InjectAsync("plc/pi", new byte[] { 7, 0, 0, 0 });

        // Waiting on both shows that one out-of-range signal does not stop the others in the same
        // image from decoding.
        await Until(() => Equals(store.Get("Good"), 7) && worker.SignalIssues.Any(i => i.Signal == "Far"));
        var far = worker.SignalIssues.Single(i => i.Signal == "Far");
        Assert.Equal("out_of_bounds", far.Kind);
        Assert.Contains("40..43", far.Message);
    }

    [Fact]
    public async Task JsonTopic_FloatsIntsBoolsAndTextDecodeToTheirKinds()
    {
        await using var broker = await Broker.StartAsync();
        var (worker, store) = Create(broker, """
            { "Topics": [ { "Topic": "cell/state", "Mode": "Json", "Signals": [
                { "Name": "Speed", "DataType": "Float" },
                { "Name": "Count", "DataType": "Int" },
                { "Name": "On",    "DataType": "Bool" },
                { "Name": "Recipe", "Type": "ReadString" } ] } ] }
            """);
        await using var _ = await RunAsync(worker);

        // Count is 2.5 in the JSON but an Int signal, so it is expected as 3; the unconfigured
        // Extra key does not block the other fields.
        await broker.InjectAsync("cell/state", """{ "Speed": 12.75, "Count": 2.5, "On": true, "Recipe": "A7", "Extra": 1 }""");

        await Until(() => Equals(store.Get("Speed"), 12.75f) && Equals(store.Get("Count"), 3)
                          && Equals(store.Get("On"), true) && Equals(store.Get("Recipe"), "A7"));
        Assert.Contains("float", store.GetType("Speed"), StringComparison.OrdinalIgnoreCase);
    }

    [Fact]
    public async Task JsonTopic_PublishLoopSendsTheWholeWriteImageAtTheClampedInterval()
    {
        await using var broker = await Broker.StartAsync();
        var (worker, store) = Create(broker, """
            { "AllowWebToPlc": true,
              "Topics": [ { "Topic": "cell/cmd", "Mode": "Json", "PublishIntervalMs": 5, "Signals": [
                { "Name": "SetSpeed", "Type": "Write", "DataType": "Float" },
                { "Name": "Start",    "Type": "WriteBool", "DataType": "Bool" } ] } ] }
            """);
        worker.WriteSeatGate = () => true;
        await using var _ = await RunAsync(worker);
        // PublishIntervalMs 5 is below the allowed floor, so the worker reports a Config issue and
        // publishes every 20 ms instead.
        Assert.Contains(worker.SignalIssues, i => i.Kind == "Config" && i.Message.Contains("running at 20 ms"));

        store.Set("SetSpeed", 1.25f);
        store.Set("Start", true);

        // A tick may read the store between the two writes; wait for the first frame carrying both.
        var sent = await broker.NextFromWorkerAsync("cell/cmd", m => m.Text.Contains("1.25") && m.Text.Contains("true"));
        // The frame holds every write signal of the topic in configuration order, not only the one
        // that changed.
        Assert.Equal("""{"SetSpeed":1.25,"Start":true}""", sent.Text);
    }

    [Fact]
    public async Task Mirrors_MatchingSignalsOfTheSourcePublishUnderThePrefix()
    {
        await using var broker = await Broker.StartAsync();
        // A second interface plc is the mirror source; SignalPattern Axis* selects Axis1 but not
        // Other, and matches publish under mirror/ plus the signal name.
        var (worker, store) = Create(broker, """{ "Id": "mq" }""", """
            [ { "Id": "plc", "Type": "s71", "Signals": [
                  { "Name": "Axis1", "ProtocolAddress": "MD0", "DataType": "REAL" },
                  { "Name": "Other", "ProtocolAddress": "MD4", "DataType": "REAL" } ] } ]
            """, """[ { "SourceInterfaceId": "plc", "TargetInterfaceId": "mq", "SignalPattern": "Axis*", "TopicPrefix": "mirror/" } ]""");
        worker.WriteSeatGate = () => true;
        // The source signals are registered and initialized in the store directly, since no worker
        // for the plc interface is started.
        store.Register("Axis1", "Outfloat", 0f, initialized: true);
        store.Register("Other", "Outfloat", 0f, initialized: true);
        await using var _ = await RunAsync(worker);

        store.Set("Other", 9f);
        store.Set("Axis1", 3.5f);

        var sent = await broker.NextFromWorkerAsync("mirror/Axis1");
        Assert.Equal("3.5", sent.Text);
        // Other changed before Axis1, yet no mirror/Other record may exist once mirror/Axis1 has
        // arrived.
        Assert.DoesNotContain(broker.FromWorker, m => m.Topic == "mirror/Other");
    }

    [Fact]
    public async Task Discovery_SamplesTextTopicsWithInferredTypesAndSkipsBinaryAndProcessImages()
    {
        await using var broker = await Broker.StartAsync();
        // Retained samples reach the discovery subscription even though the worker connects after
        // they were published.
        await broker.InjectAsync("disc/flag", "true", retain: true);
        await broker.InjectAsync("disc/count", "17", retain: true);
        await broker.InjectAsync("disc/level", "2.5", retain: true);
        // A binary payload that discovery must leave out.
        await broker.InjectAsync("disc/blob", new byte[] { 0xFF, 0xFE, 0x00, 0xC3 }, retain: true);
        // Text on a topic the interface already reads as a process image; discovery must leave
        // this one out too.
        await broker.InjectAsync("plc/pi", "1", retain: true);
        var (worker, _) = Create(broker, """{ "Topics": [ { "Topic": "plc/pi", "Mode": "ProcessImage" } ] }""");

        using var window = new CancellationTokenSource(TimeSpan.FromSeconds(1.5));
        // The sampling is bounded by the 1.5 s window token.
        var found = (await worker.DiscoverAsync(window.Token)).ToDictionary(s => s.Name);

        // Keys are sorted before comparing, so the order in which the broker replays retained
        // messages does not matter.
        Assert.Equal(new[] { "disc/count", "disc/flag", "disc/level" }, found.Keys.Order());
        Assert.Equal("Bool", found["disc/flag"].DataType);
        Assert.Equal("Int", found["disc/count"].DataType);
        Assert.Equal("Float", found["disc/level"].DataType);
        // The display name is the last topic segment while the protocol address keeps the full
        // topic.
        Assert.Equal("level", found["disc/level"].DisplayName);
        Assert.Equal("disc/level", found["disc/level"].ProtocolAddress);
    }

    [Fact]
    public async Task LostBroker_WorkerReportsTheErrorAndReconnectsAfterItsBackoff()
    {
        // Not under using, because the test disposes this broker itself to cut the worker off.
        var broker = await Broker.StartAsync();
        var (worker, store) = Create(broker, """
            { "ReconnectDelaySec": 1, "Topics": [ { "Topic": "plant/temp", "Signals": [ { "Name": "Temp", "DataType": "Float" } ] } ] }
            """);
        // The manual clock holds the reconnect back-off timer until the test fires it, so the wait
        // does not depend on wall time.
        var clock = new ManualClock();
        worker.LifecycleClock = clock;
        await using var _ = await RunAsync(worker);

        await broker.DisposeAsync();
        // Losing the broker makes the worker create a timer due after ReconnectDelaySec, here 1 s.
        await Until(() => clock.Pending(TimeSpan.FromSeconds(1)) != null);     // the back-off, 1 x ReconnectDelaySec
        Assert.Equal(WorkerStatus.Error, worker.Status);
        Assert.Equal("MQTT client is not connected", worker.LastError);

        // Same port as before, so the worker's BrokerUrl reaches the new broker.
        await using var again = await Broker.StartAsync(broker.Port);
        Assert.Equal(WorkerStatus.Error, worker.Status);                       // still waiting out the back-off
        // Firing the pending timer ends the back-off; only then is the worker expected to
        // reconnect.
        clock.Pending(TimeSpan.FromSeconds(1))!.Fire();
        await Until(() => worker.Status == WorkerStatus.Connected);
        await again.InjectAsync("plant/temp", "4.5");
        // A value arriving through the new broker shows the subscription was restored, not only
        // the connection.
        await Until(() => Equals(store.Get("Temp"), 4.5f));
    }

    [Fact]
    public void JsonTopicCodec_DecodeRules()
    {
        // No write signals; Auto encoding has the codec detect UTF-8 or UTF-16 from each payload.
        var codec = new JsonTopicCodec(
            [Sig("F", dataType: "Float"), Sig("R", type: "OutReal"), Sig("I", dataType: "Int"),
             Sig("B", dataType: "Bool"), Sig("S", type: "ReadString")],
            [], JsonEncoding.Auto);

        var first = codec.Decode(Utf8("""{"F":1.5,"R":0.25,"I":-2.5,"B":0,"S":7,"X":1,"N":{"a":1}}"""));
        Assert.Null(first.Error);
        Assert.Equal(JsonEncoding.Utf8, first.Detected);
        Assert.Equal(1.5f, first.Changed["F"]);
        Assert.Equal(0.25f, first.Changed["R"]);
        Assert.Equal(-3, first.Changed["I"]);                      // ints round away from zero
        Assert.Equal(false, first.Changed["B"]);
        // A number sent to a ReadString signal is kept as its text.
        Assert.Equal("7", first.Changed["S"]);
        Assert.Equal(2, first.RejectedKeys);                        // unknown key, nested object

        // The codec keeps the last committed values, so this call reports only fields that differ
        // from the first decode.
        var repeat = codec.Decode(Utf8("""{"F":1.5,"I":"text","B":true}"""));
        Assert.Equal(new[] { "B" }, repeat.Changed.Keys);                   // unchanged F not reported
        Assert.Equal(1, repeat.RejectedKeys);                       // string into an int

        // Truncated JSON fails as a whole: an error, no changes, and F's new value is not
        // committed.
        var broken = codec.Decode(Utf8("""{"F":9.5,"I":"""));
        Assert.NotNull(broken.Error);
        Assert.Empty(broken.Changed);
        Assert.Empty(codec.Decode(Utf8("""{"F":1.5}""")).Changed);   // the broken 9.5 was never committed
        // A whitespace-only payload yields no changes.
        Assert.Empty(codec.Decode(Utf8("  \r\n")).Changed);

        // Encoding.Unicode produces UTF-16 little-endian bytes, which Auto detects as WString.
        var wide = codec.Decode(Encoding.Unicode.GetBytes("""{"F":8.5}"""));
        Assert.Equal(JsonEncoding.WString, wide.Detected);
        Assert.Equal(8.5f, wide.Changed["F"]);
    }

    [Fact]
    public void JsonTopicCodec_EncodeRules()
    {
        // Each value's runtime type differs from its signal's, so the encoder converts: 2.5f for
        // an Int becomes 3, 1 for a Bool becomes true, the double 3.25 for a string becomes
        // "3.25".
        var values = new Dictionary<string, object?> { ["F"] = 2.5f, ["I"] = 2.5f, ["B"] = 1, ["S"] = 3.25 };
        SignalConfig[] writes = [Sig("F", dataType: "Float"), Sig("I", dataType: "Int"), Sig("B", dataType: "Bool"), Sig("S", type: "WriteString")];

        var utf8 = new JsonTopicCodec([], writes, JsonEncoding.Utf8);
        // The count includes the WriteString signal, which has a Type but no DataType.
        Assert.Equal(4, utf8.WriteSignalCount);
        Assert.Equal("""{"F":2.5,"I":3,"B":true,"S":"3.25"}""", Encoding.UTF8.GetString(utf8.Encode(n => values[n]).Span));

        var wide = new JsonTopicCodec([], [Sig("F", dataType: "Float")], JsonTopicCodec.ParseEncoding("wstring"));
        // A non-finite value is written as 0, since NaN is not valid JSON; the UTF-16 decode
        // confirms wstring selects that encoding.
        Assert.Equal("""{"F":0}""", Encoding.Unicode.GetString(wide.Encode(_ => float.NaN).Span));
        Assert.Equal(JsonEncoding.Auto, JsonTopicCodec.ParseEncoding("typed"));
    }

    // ---- helpers ----

    private static SignalConfig Sig(string name, string type = "", string dataType = "")
        => new() { Name = name, Type = type, DataType = dataType };

    private static byte[] Utf8(string s) => Encoding.UTF8.GetBytes(s);

    /// <summary>Builds the MQTT interface as the configuration file holds it and the worker as WorkerManager.CreateWorker does.</summary>
    private static (MqttWorker Worker, SignalStore Store) Create(Broker broker, string iface, string others = "[]", string mirrors = "[]")
    {
        // Only the fields under test come from the inline JSON; Id defaults to mq when absent,
        // while Type and BrokerUrl are always forced to this broker.
        var mqtt = Newtonsoft.Json.Linq.JObject.Parse(iface);
        mqtt["Id"] ??= "mq";
        mqtt["Type"] = "mqtt";
        mqtt["BrokerUrl"] = $"mqtt://127.0.0.1:{broker.Port}";
        var interfaces = Newtonsoft.Json.Linq.JArray.Parse(others);
        // The MQTT interface goes first so Interfaces[0] below is the one under test; other
        // interfaces, such as a mirror source, follow it.
        interfaces.Insert(0, mqtt);
        // In the $$ raw string only {{...}} interpolates, so the JSON braces stay literal.
        var json = $$"""{ "Interfaces": {{interfaces}}, "Mirrors": {{mirrors}} }""";
        // Replace makes Newtonsoft build new collections from the JSON instead of adding items to
        // any collection a constructor already filled.
        var root = JsonConvert.DeserializeObject<ConnectConfig>(json,
            new JsonSerializerSettings { ObjectCreationHandling = ObjectCreationHandling.Replace })!;
        var config = root.Interfaces[0];
        Assert.Equal(InterfaceType.Mqtt, config.Type.ToUpperInvariant());

        var store = new SignalStore(NullLogger<SignalStore>.Instance, () => 1000);
        // The whole root config goes to the worker, which is how it sees other interfaces and the
        // Mirrors list.
        var worker = new MqttWorker(config, root, store, NullLogger<MqttWorker>.Instance);
        return (worker, store);
    }

    private static async Task<IAsyncDisposable> RunAsync(MqttWorker worker)
    {
        // StartAsync returning is not enough; the helper also waits for Connected before the test
        // injects anything.
        await worker.StartAsync(CancellationToken.None);
        await Until(() => worker.Status == WorkerStatus.Connected);
        return new Stopper(worker);
    }

    private sealed class Stopper(MqttWorker worker) : IAsyncDisposable
    {
        public async ValueTask DisposeAsync()
        {
            // Deadline bounds how long StopAsync is given.
            using var cts = new CancellationTokenSource(Deadline);
            await worker.StopAsync(cts.Token);
        }
    }

    private static async Task Until(Func<bool> condition, TimeSpan? within = null)
    {
        // The condition is checked before the deadline, so one already true returns at once.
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
        /// Every timer the worker creates is queued in creation order and never removed; finished
        /// ones are only marked Done.
        /// </summary>
        private readonly ConcurrentQueue<ManualTimer> _timers = new();

        /// <summary>
        /// The period is ignored, so each timer fires at most once, and dueTime is kept as the
        /// lookup key for Pending.
        /// </summary>
        public override ITimer CreateTimer(TimerCallback callback, object? state, TimeSpan dueTime, TimeSpan period)
        {
            var timer = new ManualTimer(callback, state, dueTime);
            _timers.Enqueue(timer);
            return timer;
        }

        /// <summary>
        /// Returns the oldest timer with exactly this due time that has neither fired nor been
        /// disposed.
        /// </summary>
        public ManualTimer? Pending(TimeSpan due) => _timers.FirstOrDefault(t => t.Due == due && !t.Done);
    }

    private sealed class ManualTimer(TimerCallback callback, object? state, TimeSpan due) : ITimer
    {
        public TimeSpan Due { get; } = due;
        public bool Done { get; private set; }
        /// <summary>
        /// Done is set before the callback, so a second Fire, or a Dispose from inside the
        /// callback, cannot run it again.
        /// </summary>
        public void Fire() { if (!Done) { Done = true; callback(state); } }
        /// <summary>
        /// Rescheduling has no effect: Due stays as created.
        /// </summary>
        public bool Change(TimeSpan dueTime, TimeSpan period) => true;
        public void Dispose() => Done = true;
        public ValueTask DisposeAsync() { Dispose(); return default; }
    }

    /// <summary>
    /// One publish by the worker, with the payload decoded as UTF-8.
    /// </summary>
    private sealed record Sent(string Topic, string Text, bool Retain);

    /// <summary>An MQTTnet broker in-process on a free loopback port; records what the worker publishes.</summary>
    private sealed class Broker : IAsyncDisposable
    {
        private readonly MqttServer _server;
        public int Port { get; }
        public ConcurrentQueue<Sent> FromWorker { get; } = new();

        private Broker(MqttServer server, int port) { _server = server; Port = port; }

        /// <summary>
        /// Port 0 picks a fresh free port; a non-zero port restarts a broker on a known one, as the
        /// reconnect test does.
        /// </summary>
        public static async Task<Broker> StartAsync(int port = 0)
        {
            if (port == 0)
            {
                // A listener on port 0 lets the OS choose a free port, which is read back and
                // released before the broker binds it.
                var probe = new TcpListener(IPAddress.Loopback, 0);
                probe.Start();
                port = ((IPEndPoint)probe.LocalEndpoint).Port;
                probe.Stop();
            }
            // The default endpoint is bound to IPv4 loopback on the chosen port.
            var options = new MqttServerOptionsBuilder()
                .WithDefaultEndpoint()
                .WithDefaultEndpointBoundIPAddress(IPAddress.Loopback)
                .WithDefaultEndpointBoundIPV6Address(IPAddress.None)
                .WithDefaultEndpointPort(port)
                .Build();
            var server = new MqttServerFactory().CreateMqttServer(options);
            var broker = new Broker(server, port);
            // Records only clients whose id starts with the worker's prefix, so injected device
            // messages are not counted as worker output; every message passes through unchanged.
            server.InterceptingPublishAsync += e =>
            {
                if (e.ClientId?.StartsWith("dalnebex-Connect-", StringComparison.Ordinal) == true)
                    broker.FromWorker.Enqueue(new Sent(e.ApplicationMessage.Topic,
                        Encoding.UTF8.GetString(e.ApplicationMessage.Payload.ToArray()), e.ApplicationMessage.Retain));
                return Task.CompletedTask;
            };
            await server.StartAsync();
            return broker;
        }

        public Task InjectAsync(string topic, string text, bool retain = false) => InjectAsync(topic, Encoding.UTF8.GetBytes(text), retain);

        public Task InjectAsync(string topic, byte[] payload, bool retain = false)
        {
            var message = new MqttApplicationMessageBuilder().WithTopic(topic).WithPayload(payload).WithRetainFlag(retain).Build();
            // Injected messages carry client id device, which the publish hook skips.
            return _server.InjectApplicationMessage(new InjectedMqttApplicationMessage(message) { SenderClientId = "device" });
        }

        public async Task<Sent> NextFromWorkerAsync(string topic, Func<Sent, bool>? match = null)
        {
            Sent? hit = null;
            // The match is captured in hit inside the lambda; nothing is dequeued, so a later call
            // can return the same record.
            await Until(() => (hit = FromWorker.FirstOrDefault(m => m.Topic == topic && (match == null || match(m)))) != null);
            return hit!;
        }

        public async ValueTask DisposeAsync()
        {
            // StopAsync runs only while the server is started.
            if (_server.IsStarted) await _server.StopAsync();
            _server.Dispose();
        }
    }
}

/*
 * Runs RosWorker against a local rosbridge v2 WebSocket server, covering subscriptions,
 * publishing, joint and pose modes, service triggers, discovery and reconnect. It also unit-tests
 * the fragment assembler, the type registry and the address parser. Config turns the test JSON
 * into an InterfaceConfig with the server URL filled in, and Create pairs the worker with a fresh
 * SignalStore. RunAsync starts the worker and waits for Connected before returning a Stopper.
 * Assertions read the store, the server's Received log of JSON ops, and the last message it saw
 * per topic; publishing and service calls need AllowWebToPlc and a WriteSeatGate returning true.
 */
using System.Text.Json.Nodes;
using dalnebex.Connect.Config;
using dalnebex.Connect.Core;
using dalnebex.Connect.Protocols.Ros;
using dalnebex.Connect.Workers;
using dalnebex.Stubs.Servers.Rosbridge;
using Microsoft.Extensions.Logging.Abstractions;
using Newtonsoft.Json;
using Xunit;

namespace dalnebex.Tests.Workers;

/// <summary>The <c>ros</c> jobs against the rosbridge v2 stand-in (WebSocket) on a free loopback port.</summary>
public class RosWorkerTests
{
    /// <summary>
    /// This bounds each Until wait and each worker stop, unless a test passes a longer limit.
    /// </summary>
    private static readonly TimeSpan Deadline = TimeSpan.FromSeconds(10);

    [Fact]
    public async Task SubscribedTopicFieldsArriveUnderTheConfiguredNamesAndTypes()
    {
        await using var ros = await StartAsync();
        // Each topic is defined on the server with a publisher, so the worker can subscribe to it.
        ros.DefineTopic("/temp", "std_msgs/Float64", publisher: "/sensor");
        ros.DefineTopic("/count", "std_msgs/Int32", publisher: "/sensor");
        // The second topic spells its type in the msg/ form, and both spellings are accepted.
        // Count leaves Type out and is still read.
        var (worker, store) = Create(ros, """
            { "Ros": { "Topics": [ { "Topic": "/temp",  "MessageType": "std_msgs/Float64", "ThrottleRateMs": 50 },
                                   { "Topic": "/count", "MessageType": "std_msgs/msg/Int32" } ] },
              "Signals": [ { "Name": "Temp",  "Type": "Read", "DataType": "Float", "ProtocolAddress": "/temp#data" },
                           { "Name": "Count", "DataType": "Int", "ProtocolAddress": "/count#data" } ] }
            """);
        await using var _ = await RunAsync(worker);
        // Waiting for both subscribe ops before publishing ensures that no message is sent before
        // the worker listens.
        await Until(() => ros.Received.Count(m => (string?)m["op"] == "subscribe") == 2);

        await ros.PublishAsync("/temp", new JsonObject { ["data"] = 21.5 });
        await ros.PublishAsync("/count", new JsonObject { ["data"] = 7 });
        // The float64 value 21.5 arrives as a float and the int32 value 7 as an int, each matching
        // its signal's DataType.
        await Until(() => Equals(store.Get("Temp"), 21.5f) && Equals(store.Get("Count"), 7));
        await ros.PublishAsync("/count", new JsonObject { ["data"] = 8 });
        await Until(() => Equals(store.Get("Count"), 8));

        var subscribe = ros.Received.First(m => (string?)m["op"] == "subscribe" && (string?)m["topic"] == "/temp");
        Assert.Equal("std_msgs/Float64", (string?)subscribe["type"]);
        // ThrottleRateMs is sent as throttle_rate, and queue_length is 1, so the bridge queues at
        // most one message per subscription.
        Assert.Equal(50, (int)subscribe["throttle_rate"]!);
        Assert.Equal(1, (int)subscribe["queue_length"]!);
        Assert.Empty(worker.SignalIssues);
    }

    [Fact]
    public async Task StoreWritePublishesOnlyWithAllowWebToPlcAndASeat()
    {
        await using var ros = await StartAsync();
        // PublishOnChange with a one-minute interval means the write below is sent because the
        // value changed, not because the interval ran out.
        var json = """
            { "AllowWebToPlc": true, "UpdateCycleMs": 5,
              "Ros": { "Topics": [ { "Topic": "/speed", "MessageType": "std_msgs/Float64", "PublishOnChange": true, "PublishIntervalMs": 60000 } ] },
              "Signals": [ { "Name": "Speed", "Type": "Write", "DataType": "Float", "ProtocolAddress": "/speed#data" } ] }
            """;
        var (worker, store) = Create(ros, json);
        worker.WriteSeatGate = () => true;
        await using (await RunAsync(worker))
        {
            // The worker advertises a topic before it publishes on it.
            await Until(() => ros.Received.Any(m => (string?)m["op"] == "advertise" && (string?)m["type"] == "std_msgs/Float64"));
            store.Set("Speed", 1.5f);
            // Last returns the newest message the server received on the topic.
            await Until(() => ros.Last("/speed")?["data"]?.GetValue<double>() == 1.5);
        }
        // Stopping the worker unadvertises its topic.
        await Until(() => ros.Received.Any(m => (string?)m["op"] == "unadvertise" && (string?)m["topic"] == "/speed"));

        // No seat: the value never reaches ROS.
        var (refused, refusedStore) = Create(ros, json);
        refused.WriteSeatGate = () => false;
        await using (await RunAsync(refused))
        {
            refusedStore.Set("Speed", 9.0f);
            await Task.Delay(300);
            Assert.Equal(1.5, ros.Last("/speed")?["data"]?.GetValue<double>());
        }
    }

    [Fact]
    public async Task JointStateJogTopicFillsTheAxisSignalsInDegreesByJointName()
    {
        await using var ros = await StartAsync();
        var (worker, store) = Create(ros, """
            { "Ros": { "AxisCount": 2,
                       "Topics": [ { "Topic": "/joint_states", "MessageType": "sensor_msgs/JointState", "Mode": "jog",
                                     "JointNames": [ "shoulder", "elbow" ] } ] } }
            """);
        await using var _ = await RunAsync(worker);
        await Until(() => ros.Received.Any(m => (string?)m["op"] == "subscribe"));
        // The message lists its joints in the opposite order from JointNames, and the worker maps
        // them by name. Shoulder at pi/4 rad becomes axis1 = 45 degrees, and elbow at -pi/2
        // becomes axis2 = -90.
        await ros.PublishAsync("/joint_states", new JsonObject
        {
            ["name"] = new JsonArray("elbow", "shoulder"),
            ["position"] = new JsonArray(-Math.PI / 2, Math.PI / 4),
        });
        await Until(() => Near(store.Get("ros.axis1"), 45) && Near(store.Get("ros.axis2"), -90));
    }

    [Fact]
    public async Task PoseTopicFillsTheAdvertisedPoseSignalsInMillimetresAndDegrees()
    {
        await using var ros = await StartAsync();
        var config = """
            { "Ros": { "Topics": [ { "Topic": "/tcp", "MessageType": "geometry_msgs/PoseStamped", "Mode": "pose" } ] } }
            """;
        var (worker, store) = Create(ros, config);
        await using var _ = await RunAsync(worker);
        await Until(() => ros.Received.Any(m => (string?)m["op"] == "subscribe"));
        // A quaternion with z and w both equal to sqrt(0.5) is a rotation of 90 degrees about z.
        double half = Math.Sqrt(0.5);
        await ros.PublishAsync("/tcp", new JsonObject
        {
            ["pose"] = new JsonObject
            {
                ["position"] = new JsonObject { ["x"] = 0.1, ["y"] = -0.25, ["z"] = 1.0 },
                ["orientation"] = new JsonObject { ["x"] = 0.0, ["y"] = 0.0, ["z"] = half, ["w"] = half },
            },
        });
        // Positions are converted from metres to millimetres, so 0.1, -0.25 and 1.0 become 100,
        // -250 and 1000, and the rotation reads as Rz 90 and Rx 0 degrees.
        await Until(() => Near(store.Get("ros.pose.X"), 100) && Near(store.Get("ros.pose.Y"), -250) && Near(store.Get("ros.pose.Z"), 1000)
            && Near(store.Get("ros.pose.Rz"), 90) && Near(store.Get("ros.pose.Rx"), 0));
        // The names the worker registers are the names the auto-signal registry advertises.
        var iface = Config(ros, config);
        var names = store.GetAllNames();
        // The auto-signal list for this interface has six names, and the running worker created
        // each of them in the store.
        Assert.Equal(6, RosAutoSignals.Names(iface).Count());
        Assert.All(RosAutoSignals.Names(iface), name => Assert.Contains(name, names));
    }

    [Fact]
    public async Task PoseCommandSignalsArePublishedAsAGeometryPoseInMetresAndQuaternion()
    {
        await using var ros = await StartAsync();
        // CmdX and CmdRz bind single pose slots of /tcp_cmd, and the 20 ms interval republishes
        // the whole pose. A later message therefore carries all the values set below.
        var (worker, store) = Create(ros, """
            { "AllowWebToPlc": true, "UpdateCycleMs": 5,
              "Ros": { "Topics": [ { "Topic": "/tcp_cmd", "MessageType": "geometry_msgs/Pose", "Mode": "pose", "PublishIntervalMs": 20 } ] },
              "Signals": [ { "Name": "CmdX",  "Type": "Write", "DataType": "Float", "ProtocolAddress": "/tcp_cmd#X" },
                           { "Name": "CmdRz", "Type": "Write", "DataType": "Float", "ProtocolAddress": "/tcp_cmd#Rz" } ] }
            """);
        worker.WriteSeatGate = () => true;
        await using var _ = await RunAsync(worker);
        Assert.Empty(worker.SignalIssues);
        store.Set("CmdX", 100f);
        store.Set("CmdRz", 90f);
        store.Set("ros.pose.Z", 500f);                                   // a default slot of the same pose
        // 100 mm becomes 0.1 m and 500 mm becomes 0.5 m, and Rz of 90 degrees gives a quaternion z
        // of about 0.7071. Both the configured slots and the default slot end up in one message.
        await Until(() => ros.Last("/tcp_cmd")?["position"]?["x"]?.GetValue<double>() is > 0.0999 and < 0.1001
            && ros.Last("/tcp_cmd")?["orientation"]?["z"]?.GetValue<double>() is > 0.7070 and < 0.7072
            && ros.Last("/tcp_cmd")?["position"]?["z"]?.GetValue<double>() is > 0.4999 and < 0.5001);
        Assert.Equal("geometry_msgs/Pose", (string?)ros.Received.First(m => (string?)m["op"] == "advertise")["type"]);
    }

    [Fact]
    public async Task ServiceCallTriggersReportBusySuccessErrorAndMessage()
    {
        await using var ros = await StartAsync();
        // /home is guarded by /enable, so while the /enable flag is false the server answers a
        // /home call with a refusal.
        ros.DefineService("/enable", "std_srvs/srv/SetBool");
        ros.DefineService("/home", "std_srvs/srv/Trigger", guardedBy: "/enable");
        // The 300 ms delay keeps each call open long enough for busy to be seen as true.
        ros.ServiceDelay = TimeSpan.FromMilliseconds(300);
        // Each configured service gets call, busy, success, error and message signals named
        // ros.service.<name>. Request.* addresses bind request fields, and Response.* addresses
        // bind fields of the service's answer.
        var (worker, store) = Create(ros, """
            { "AllowWebToPlc": true, "UpdateCycleMs": 5,
              "Ros": { "Services": [ { "Service": "/enable", "ServiceType": "std_srvs/srv/SetBool" },
                                     { "Service": "/home",   "ServiceType": "std_srvs/srv/Trigger" },
                                     { "Service": "/gone",   "ServiceType": "std_srvs/srv/Trigger" } ] },
              "Signals": [ { "Name": "EnableData", "Type": "Write", "DataType": "Bool", "ProtocolAddress": "/enable#Request.data" },
                           { "Name": "HomeOk", "DataType": "Bool", "ProtocolAddress": "/home#Response.success" } ] }
            """);
        worker.WriteSeatGate = () => true;
        await using var _ = await RunAsync(worker);

        // /enable is false: the call completes, the robot's answer says no.
        store.Set("ros.service.home.call", true);
        await Until(() => Equals(store.Get("ros.service.home.busy"), true));
        // success means the call completed, while HomeOk carries the service's own answer field,
        // which is false here.
        await Until(() => Equals(store.Get("ros.service.home.busy"), false) && Equals(store.Get("ros.service.home.success"), true));
        Assert.Equal(false, store.Get("ros.service.home.error"));
        Assert.Equal(false, store.Get("HomeOk"));
        Assert.Equal("/enable is not enabled", store.Get("ros.service.home.message"));

        // EnableData fills the request's data field before the call is triggered.
        store.Set("EnableData", true);
        store.Set("ros.service.enable.call", true);
        await Until(() => Equals(store.Get("ros.service.enable.success"), true));
        Assert.True(ros.Flag("/enable"));
        Assert.Equal("enabled", store.Get("ros.service.enable.message"));

        // Setting the call signal false and then true triggers /home a second time.
        store.Set("ros.service.home.call", false);
        store.Set("ros.service.home.call", true);
        await Until(() => Equals(store.Get("HomeOk"), true));
        // The server counts triggers, hence the message triggered 2 and two recorded calls.
        Assert.Equal("triggered 2", store.Get("ros.service.home.message"));
        Assert.Equal(2, ros.Calls("/home"));

        // A service the bridge does not have: result false, its text becomes the message.
        store.Set("ros.service.gone.call", true);
        // A service the bridge lacks sets error to true and success to false, and the bridge's
        // text becomes the message.
        await Until(() => Equals(store.Get("ros.service.gone.error"), true));
        Assert.Equal(false, store.Get("ros.service.gone.success"));
        Assert.Equal("Service /gone does not exist", store.Get("ros.service.gone.message"));
    }

    [Fact]
    public async Task DiscoveryListsRosapiTopicsWithLearnedTypesAndDirections()
    {
        await using var ros = await StartAsync();
        // A custom type with a float64, a nested Point, a fixed bool array of 2, and a string
        // array of length 0.
        ros.DefineType("my_msgs/Gripper", ("speed", "float64", -1), ("tip", "geometry_msgs/Point", -1),
            ("fingers", "bool", 2), ("log", "string", 0));
        // The topic is registered with the msg/ spelling, and discovery asks rosapi
        // message_details for that exact type, as the last assertion checks.
        ros.DefineTopic("/gripper", "my_msgs/msg/Gripper", publisher: "/gripper_driver");
        ros.DefineTopic("/cmd", "std_msgs/Float64", subscriber: "/controller");
        ros.DefineTopic("/camera", "sensor_msgs/Image", publisher: "/cam");
        // Discovery runs without starting the worker and without any configured topics.
        var (worker, _) = Create(ros, """{ "Ros": {} }""");

        var found = await worker.DiscoverAsync(CancellationToken.None);

        var gripper = found.Where(s => s.ProtocolAddress!.StartsWith("/gripper#")).ToDictionary(s => s.ProtocolAddress!);
        // Nested fields become dotted paths and fixed arrays become indexed entries, while the log
        // field is absent from the result.
        Assert.Equal(["/gripper#fingers[0]", "/gripper#fingers[1]", "/gripper#speed", "/gripper#tip.x", "/gripper#tip.y", "/gripper#tip.z"],
            gripper.Keys.Order());                                          // unbounded arrays are left out
        Assert.Equal("float", gripper["/gripper#speed"].DataType);
        Assert.Equal("bool", gripper["/gripper#fingers[1]"].DataType);
        // The signal name drops the topic's leading slash and joins the topic and field path with
        // dots.
        Assert.Equal("gripper.tip.x", gripper["/gripper#tip.x"].Name);
        // A topic with only a publisher is offered for reading, and one with only a subscriber is
        // offered for writing.
        Assert.Equal(DiscoveryContract.DirectionRead, gripper["/gripper#speed"].Direction);
        Assert.Equal(DiscoveryContract.DirectionWrite, Assert.Single(found, s => s.ProtocolAddress == "/cmd#data").Direction);
        Assert.DoesNotContain(found, s => s.ProtocolAddress!.StartsWith("/camera"));   // rejected type
        Assert.Contains(ros.Received, m => (string?)m["service"] == "/rosapi/message_details" && (string?)m["args"]?["type"] == "my_msgs/msg/Gripper");
    }

    [Fact]
    public async Task FragmentedMessagesAreReassembledBeforeDispatch()
    {
        await using var ros = await StartAsync();
        // A fragment size of 24 forces the server to split even this small publish into at least
        // three pieces.
        ros.FragmentSize = 24;
        var (worker, store) = Create(ros, """
            { "Ros": { "Topics": [ { "Topic": "/temp", "MessageType": "std_msgs/Float64" } ] },
              "Signals": [ { "Name": "Temp", "DataType": "Float", "ProtocolAddress": "/temp#data" } ] }
            """);
        await using var _ = await RunAsync(worker);
        await Until(() => ros.Received.Any(m => (string?)m["op"] == "subscribe"));
        await ros.PublishAsync("/temp", new JsonObject { ["data"] = 3.25 });
        await Until(() => Equals(store.Get("Temp"), 3.25f));
        Assert.True(ros.FragmentsSent >= 3);
    }

    [Fact]
    public void FragmentAssembler_ReassemblesOutOfOrderAndRejectsConflictsAndOversize()
    {
        // The message is split at index 20, and the second part is delivered first.
        var whole = """{"op":"publish","topic":"/a","msg":{"data":1}}""";
        string Part(string id, int num, int total, string data)
            => new JsonObject { ["op"] = "fragment", ["id"] = id, ["num"] = num, ["total"] = total, ["data"] = data }.ToJsonString();
        var assembler = new RosFragmentAssembler();

        // An incomplete set yields null, and the frame appears only when the last missing part
        // arrives.
        Assert.Null(assembler.Add(RosWireProtocol.Parse(Part("f1", 1, 2, whole[20..]))));
        var frame = assembler.Add(RosWireProtocol.Parse(Part("f1", 0, 2, whole[..20])));
        Assert.Equal(RosFrameKind.Publish, frame!.Kind);
        Assert.Equal("/a", frame.Topic);
        Assert.Equal(1, (int)frame.Msg!["data"]!);

        // Repeating a part with different data, changing the total, or announcing too many parts
        // yields an Invalid frame rather than a message or null.
        Assert.Null(assembler.Add(RosWireProtocol.Parse(Part("f2", 0, 3, "abc"))));
        Assert.Equal(RosFrameKind.Invalid, assembler.Add(RosWireProtocol.Parse(Part("f2", 0, 3, "xyz")))!.Kind);   // same part, other data
        Assert.Null(assembler.Add(RosWireProtocol.Parse(Part("f3", 0, 2, "abc"))));
        Assert.Equal(RosFrameKind.Invalid, assembler.Add(RosWireProtocol.Parse(Part("f3", 1, 3, "d")))!.Kind);     // total changed
        Assert.Equal(RosFrameKind.Invalid, assembler.Add(RosWireProtocol.Parse(Part("f4", 0, 5000, "a")))!.Kind);  // too many parts
        // A part number equal to total is caught by parsing alone, before the assembler sees it.
        Assert.Equal(RosFrameKind.Invalid, RosWireProtocol.Parse(Part("f5", 2, 2, "a")).Kind);                     // num out of range
        // Frames that are not fragments pass through the assembler with their kind unchanged.
        Assert.Equal(RosFrameKind.Status, assembler.Add(RosWireProtocol.Parse("""{"op":"status","level":"error","msg":"x"}"""))!.Kind);
    }

    [Fact]
    public void TypeRegistry_LearnsRosapiTypedefsAndKnowsItsFixedTypesAndServices()
    {
        // Builds a RosTypeDef from field tuples as parallel arrays of names, types and lengths,
        // with one empty string per field for the last array.
        RosTypeDef Def(string type, params (string Name, string Type, int Len)[] f)
            => new(type, f.Select(x => x.Name).ToArray(), f.Select(x => x.Type).ToArray(), f.Select(x => x.Len).ToArray(), f.Select(_ => "").ToArray());
        // Gripper refers to Point, which is defined in the same batch, and registration resolves
        // the reference.
        var learned = RosTypeRegistry.RegisterFromTypeDefs([
            Def("my_msgs/Gripper", ("speed", "float64", -1), ("tip", "geometry_msgs/Point", -1), ("fingers", "bool", 2)),
            Def("geometry_msgs/Point", ("x", "float64", -1), ("y", "float64", -1), ("z", "float64", -1))]);
        var gripper = learned["my_msgs/Gripper"];
        Assert.True(RosAddressParser.TryParse("/g#tip.y", out var address, out _));
        Assert.True(gripper.TryGetPrimitive(address!, out var primitive));
        Assert.Equal("float64", primitive!.TypeName);
        Assert.True(RosAddressParser.TryParse("/g#fingers[2]", out var outside, out _));
        // Index 2 lies outside the fixed array of length 2.
        Assert.False(gripper.TryGetPrimitive(outside!, out _));                        // fixed array of 2
        // A message created from the type passes the type's own validation.
        Assert.True(gripper.TryValidateMessage(gripper.CreateMessage(), out _));

        // A hyphenated field name, a reference to an unknown type, and a type that contains itself
        // each make registration throw.
        Assert.Throws<FormatException>(() => RosTypeRegistry.RegisterFromTypeDefs([Def("a/B", ("bad-name", "int32", -1))]));
        Assert.Throws<FormatException>(() => RosTypeRegistry.RegisterFromTypeDefs([Def("a/B", ("x", "a/Missing", -1))]));
        Assert.Throws<FormatException>(() => RosTypeRegistry.RegisterFromTypeDefs([Def("a/B", ("self", "a/B", -1))]));

        // JointState is known without learning and lists its five fields in order. Image types are
        // rejected, SetBool is a built-in service with a data request and a success and message
        // response, and an unknown service type is not found.
        Assert.True(RosTypeRegistry.TryGet("sensor_msgs/msg/JointState", out var joints));
        Assert.Equal(["header", "name", "position", "velocity", "effort"], joints!.Fields.Select(f => f.Name));
        Assert.True(RosTypeRegistry.IsRejected("sensor_msgs/msg/Image", out _));
        Assert.False(RosTypeRegistry.IsRejected("std_msgs/Float64", out _));
        Assert.True(RosTypeRegistry.TryGetService("std_srvs/srv/SetBool", out var request, out var response));
        Assert.Equal(["data"], request!.Fields.Select(f => f.Name));
        Assert.Equal(["success", "message"], response!.Fields.Select(f => f.Name));
        Assert.False(RosTypeRegistry.TryGetService("my_srvs/srv/Move", out _, out _));

        // Primitive kinds are the kinds RosWorker compiles signals to.
        Assert.True(RosPrimitive.FromName("int32")!.IsCompatible(SignalDataType.Double));
        Assert.True(RosPrimitive.FromName("int32")!.IsCompatible(SignalDataType.Float));
        Assert.False(RosPrimitive.FromName("float64")!.IsCompatible(SignalDataType.Double));
        Assert.True(RosPrimitive.FromName("bool")!.IsCompatible(SignalDataType.Bool));
    }

    [Fact]
    public void AddressParser_TopicHashFieldPathRules()
    {
        // An address is a topic, a #, and a dotted field path whose segments may carry an index,
        // and the parser returns each part separately.
        Assert.True(RosAddressParser.TryParse("/robot/joint_states#position[3]", out var a, out _));
        Assert.Equal("/robot/joint_states", a!.Topic);
        Assert.Equal([new RosFieldSegment("position", 3)], a.Segments);
        Assert.True(RosAddressParser.TryParse("/tcp#pose.position.x", out var b, out _));
        Assert.Equal("pose.position.x", b!.FieldPath);
        Assert.Equal("/tcp#pose.position.x", b.Normalized);

        // Refused: an empty string, a missing # or field path, a missing topic, a second #, a
        // relative or double-slash topic, a topic segment starting with a digit, a negative or
        // non-numeric index, an empty segment, and a hyphen.
        foreach (var bad in new[] { "", "/joint_states", "/joint_states#", "#data", "/a#b#c", "joint_states#data",
                                    "/a//b#data", "/1a#data", "/a#data[-1]", "/a#data[x]", "/a#.data", "/a#da-ta" })
            Assert.False(RosAddressParser.TryParse(bad, out _, out _), bad);
        Assert.False(RosAddressParser.TryParse("/bad topic#x", out _, out var error));
        // The error text points at the topic name.
        Assert.Contains("not a valid ROS topic name", error);
    }

    [Fact]
    public async Task BadAddressesAndTypesBecomeSignalIssues_ServerStatusIsShown()
    {
        await using var ros = await StartAsync();
        // NoHash has no field path, and Missing names a field Float64 lacks. AsInt binds float64
        // to an Int signal, and Image uses a rejected type; each becomes an issue of its own kind
        // while the worker still connects.
        var (worker, _) = Create(ros, """
            { "Ros": { "Topics": [ { "Topic": "/temp", "MessageType": "std_msgs/Float64" },
                                   { "Topic": "/cam", "MessageType": "sensor_msgs/Image" } ] },
              "Signals": [ { "Name": "NoHash", "DataType": "Float", "ProtocolAddress": "/temp" },
                           { "Name": "Missing", "DataType": "Float", "ProtocolAddress": "/temp#nothing" },
                           { "Name": "AsInt", "DataType": "Int", "ProtocolAddress": "/temp#data" },
                           { "Name": "Image", "DataType": "Int", "ProtocolAddress": "/cam#height" } ] }
            """);
        await using var _ = await RunAsync(worker);
        var issues = worker.SignalIssues.ToDictionary(i => i.Signal, i => i.Kind);
        Assert.Equal("rosAddress", issues["NoHash"]);
        Assert.Equal("rosAddress", issues["Missing"]);
        Assert.Equal("rosIncompatibleType", issues["AsInt"]);
        Assert.Equal("rosType", issues["Image"]);

        // A status op broadcast by the server is kept as LastStatus in the connection details.
        await ros.BroadcastAsync(new JsonObject { ["op"] = "status", ["level"] = "error", ["msg"] = "publish: no such topic" });
        await Until(() => worker.StatusDetails is ConnectionDetails { LastStatus: "publish: no such topic" });
    }

    [Fact]
    public async Task LostBridgeLeadsToReconnectAndResubscribe()
    {
        // There is no await using here, because the test disposes this server itself to cut the
        // connection and then starts a new one on the same port.
        var ros = await StartAsync();
        var port = ros.Port;
        var (worker, store) = Create(ros, """
            { "ReconnectDelaySec": 1,
              "Ros": { "Topics": [ { "Topic": "/temp", "MessageType": "std_msgs/Float64" } ] },
              "Signals": [ { "Name": "Temp", "DataType": "Float", "ProtocolAddress": "/temp#data" } ] }
            """);
        await using var _ = await RunAsync(worker);
        await ros.DisposeAsync();
        await Until(() => worker.Status != WorkerStatus.Connected);

        await using var back = new RosbridgeStandIn();
        await back.StartAsync(port);
        // The longer 15 second limit leaves room for the reconnect delay and retries. The new
        // server must see a fresh subscribe before the test publishes.
        await Until(() => worker.Status == WorkerStatus.Connected && back.Received.Any(m => (string?)m["op"] == "subscribe"), TimeSpan.FromSeconds(15));
        await back.PublishAsync("/temp", new JsonObject { ["data"] = 4.5 });
        await Until(() => Equals(store.Get("Temp"), 4.5f));
    }

    /// <summary>
    /// Only a float within 0.001 of the expected value passes, and any other type or null fails.
    /// </summary>
    private static bool Near(object? value, double expected) => value is float f && Math.Abs(f - expected) < 1e-3;

    private static async Task<RosbridgeStandIn> StartAsync()
    {
        var ros = new RosbridgeStandIn();
        await ros.StartAsync();
        return ros;
    }

    /// <summary>
    /// Sets Id and Type and writes the server URL into the Ros block, creating that block when the
    /// JSON has none.
    /// </summary>
    private static InterfaceConfig Config(RosbridgeStandIn ros, string iface)
    {
        var json = Newtonsoft.Json.Linq.JObject.Parse(iface);
        json["Id"] = "ros";
        json["Type"] = "ros";
        var settings = (Newtonsoft.Json.Linq.JObject?)json["Ros"] ?? new Newtonsoft.Json.Linq.JObject();
        settings["Url"] = ros.Url;
        json["Ros"] = settings;
        // The Replace setting makes lists in the test JSON replace default lists instead of
        // extending them.
        var root = JsonConvert.DeserializeObject<ConnectConfig>($$"""{ "Interfaces": [ {{json}} ] }""",
            new JsonSerializerSettings { ObjectCreationHandling = ObjectCreationHandling.Replace })!;
        var config = root.Interfaces[0];
        Assert.Equal(InterfaceType.Ros, config.Type.ToUpperInvariant());
        return config;
    }

    private static (RosWorker Worker, SignalStore Store) Create(RosbridgeStandIn ros, string iface)
    {
        var store = new SignalStore(NullLogger<SignalStore>.Instance, () => 1000);
        return (new RosWorker(Config(ros, iface), store, NullLogger<RosWorker>.Instance), store);
    }

    private static async Task<IAsyncDisposable> RunAsync(RosWorker worker)
    {
        await worker.StartAsync(CancellationToken.None);
        await Until(() => worker.Status == WorkerStatus.Connected);
        return new Stopper(worker);
    }

    private sealed class Stopper(RosWorker worker) : IAsyncDisposable
    {
        /// <summary>
        /// Stopping is bounded by Deadline, so a worker that hangs on stop fails the test.
        /// </summary>
        public async ValueTask DisposeAsync()
        {
            using var cts = new CancellationTokenSource(Deadline);
            await worker.StopAsync(cts.Token);
        }
    }

    /// <summary>
    /// Polls every 20 ms and checks the condition once more before throwing after the limit.
    /// Reconnect tests pass a longer limit than the default.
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

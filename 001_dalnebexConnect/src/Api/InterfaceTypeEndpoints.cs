/*
 * Publishes a fixed catalog of interface types on one GET route. On each request the catalog is
 * trimmed to the entries whose Type the injected WorkerManager reports as Allowed. The catalog,
 * its shared signal schemas and its address-rule instances are all static and are built once when
 * the class is first initialized. The route only filters and serializes them; nothing here
 * contacts a worker or checks an address. Each entry holds its default settings as an untyped
 * object, so the response carries whatever shape that object has. MapInterfaceTypeEndpoints must
 * run on the WebApplication at startup for the route to exist.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using dalnebex.Connect.Config;
using dalnebex.Connect.Workers;

namespace dalnebex.Connect.Api
{
    // DTOs for the Connect-page type picker: default preset configs plus a per-type
    // signal schema describing what a mapping can do for each type (discovery,
    // manual add, address grammar) without a running worker. The frontend builders
    // and signal editor consume this instead of per-type hardcodes.
    //
    // Only types the worker manager admits are served.
    public static partial class InterfaceTypeEndpoints
    {
        /// <summary>
        /// The four AddressRule* strings are the vocabulary used in SignalAddressRuleInfo.Signals
        /// and in its TopicModes values. "required" is the schema-level rule most entries use, both
        /// through the shared AddressRequired instance and as the MQTT rule's default. It is also
        /// the value the MQTT "simulation-state" topic mode maps to. Because these are const, the
        /// literal is compiled into every caller. Changing a value therefore breaks no build, but
        /// it does change what clients receive. Other assemblies keep the old literal until they
        /// are rebuilt.
        /// </summary>
        public const string AddressRuleRequired = "required";
        /// <summary>
        /// "name-fallback" reaches the catalog only through the shared AddressNameFallback
        /// instance, which six entries use: webSocket, shm, and four more in the PLC and simulation
        /// groups. In this file it never appears as a per-topic-mode value inside a TopicModes
        /// dictionary. This code only passes the string through to the client. It does not
        /// interpret it.
        /// </summary>
        public const string AddressRuleNameFallback = "name-fallback";
        /// <summary>
        /// In this catalog "container-topic" is never a schema-wide rule. Its only use is as the
        /// value for the "data" key of MqttAddressRule.TopicModes, so it applies to MQTT topics
        /// whose Mode is "data". Neither MQTT entry's defaults create a "data" topic: the plain
        /// client seeds only a broker URL, and the gateway seeds "simulation-state" and "tophat".
        /// So this rule only comes into play for topics added later.
        /// </summary>
        public const string AddressRuleContainerTopic = "container-topic";
        /// <summary>
        /// "none" appears in two places. It is the whole-schema rule of the first catalog entry,
        /// whose schema also turns off discovery, manual add and address validation and lists no
        /// examples or data types. It is also the MQTT rule's value for the "tophat" topic mode.
        /// The first entry builds its own SignalAddressRuleInfo for it, because no shared static
        /// instance carries this rule on its own.
        /// </summary>
        public const string AddressRuleNone = "none";

        // Catalog group labels, emitted verbatim on every entry so the frontend
        // picker and type-help render section headers from a fixed vocabulary.
        public const string GroupPlcs = "PLCs";
        public const string GroupFieldbusAndIt = "Fieldbus & IT";
        /// <summary>
        /// Robotics holds eleven entries, second only to the fourteen under PLCs. Group only
        /// affects labelling and has no part in admission filtering, which looks at Type alone.
        /// Moving an entry to another group therefore never changes whether it is served.
        /// </summary>
        public const string GroupRobotics = "Robotics";
        /// <summary>
        /// Six entries use this label: the two tracking clients, shm, fmi, and two
        /// virtual-controller or simulation drivers. mqtt is the only Type that is split across
        /// groups. Its plain client sits under Fieldbus &amp; IT, while its "gateway" preset sits
        /// under PLCs. A client that groups by Group will therefore show the same Type in two
        /// sections.
        /// </summary>
        public const string GroupTrackingAndSimulation = "Tracking & simulation";

        /// <summary>
        /// Adds the catalog route as an extension on WebApplication, so it has to be called while
        /// the app is being configured, before it starts serving requests. The route is read-only
        /// and takes no query or route values. Every caller gets the same list, apart from what
        /// admission removes at that moment. The handler keeps no state of its own between
        /// requests. It reads only the static Catalog and the WorkerManager it is handed.
        /// </summary>
        public static void MapInterfaceTypeEndpoints(this WebApplication app)
        {
            // WorkerManager is bound as a handler parameter from the request's services, so it
            // must be registered with dependency injection. Admission is asked for each entry on
            // every request rather than cached, so a change in what the manager admits shows up on
            // the next call. Only the exact value Allowed keeps an entry; any other value drops
            // it. The three udp entries are all checked with the same Type string, as are the two
            // mqtt entries. ToArray keeps catalog order. If nothing is admitted, the body is
            // {"types": []} with status 200.
            app.MapGet("/api/interface-types", (WorkerManager workers) =>
                Results.Ok(new
                {
                    types = Catalog
                        .Where(entry => workers.GetInterfaceTypeAdmission(entry.Type) == InterfaceTypeAdmission.Allowed)
                        .ToArray()
                }));
        }

        /// <summary>
        /// Shared rule instances reused by many schemas below. Records are reference types, so
        /// every schema that points at AddressRequired holds the same object. With TopicModes left
        /// null, it serializes as Signals "required" and a null TopicModes. These fields, and the
        /// schema fields after them, must stay above Catalog in this file. Static initializers run
        /// in textual order, and Catalog reads these fields while it is being built. Moved below
        /// it, they would still be null at that moment and leave null rules or schemas in the
        /// affected entries.
        /// </summary>
        static readonly SignalAddressRuleInfo AddressRequired = new(AddressRuleRequired);
        /// <summary>
        /// Counterpart of AddressRequired for the "name-fallback" rule, shared by the six entries
        /// that use it. It is created once, and the same instance is serialized in every response
        /// that includes those entries.
        /// </summary>
        static readonly SignalAddressRuleInfo AddressNameFallback = new(AddressRuleNameFallback);

        /// <summary>
        /// The only rule in this file that sets TopicModes. Signals holds the schema-level rule,
        /// "required". The dictionary pairs MQTT topic Mode strings with their own rules: "data"
        /// maps to container-topic, "tophat" to none and "simulation-state" to required. Keys use
        /// the default case-sensitive string comparer and must equal the Mode strings written into
        /// topic configs, such as the two in the gateway defaults. The web JSON defaults camel-case
        /// property names but leave dictionary keys unchanged, so these hyphenated keys reach the
        /// client as written.
        /// </summary>
        static readonly SignalAddressRuleInfo MqttAddressRule = new(
            AddressRuleRequired,
            new Dictionary<string, string>
            {
                ["data"] = AddressRuleContainerTopic,
                ["tophat"] = AddressRuleNone,
                ["simulation-state"] = AddressRuleRequired
            });

        /// <summary>
        /// Signal schema shared by the plain udp entry and its "filtered" preset, so any edit here
        /// changes both. It advertises discovery, manual add and address validation. Its addresses
        /// are field or block names, it offers no data-type list, and direction is not derived from
        /// the address. AddressExamples is its own array, separate from the identical list in
        /// NvlSignals. Arrays stay mutable inside a record, so changing an element of this one
        /// would reach both entries that share the schema.
        /// </summary>
        static readonly SignalSchemaInfo UdpSignals = new(
            SupportsDiscovery: true, SupportsManualAdd: true, AddressValidatable: true,
            DirectionFromAddress: false,
            AddressLabel: "field name",
            AddressHint: "Field or block name from the script, e.g. rc_TcpIpScript.STATE.IpInUse.bid. The producer side emits ! followed by '<field<fieldlength>>'.",
            AddressExamples: new[] { "rc_TcpIpScript.STATE.IpInUse.bid", "INA.CVPos", "counter.value", "FB_TcpIp.aClient[0].bConnected" },
            DataTypes: Array.Empty<string>(),
            AddressRule: AddressRequired);

        /// <summary>
        /// Schema used only by the udp "nvl" preset. It keeps manual add and address validation
        /// like UdpSignals but turns discovery off. The udp variants therefore differ in what the
        /// picker offers, even though they share a Type and pass or fail admission on the same Type
        /// string. The hint names only NVL blocks. The examples array holds the same strings as
        /// UdpSignals, but it is a separate instance, so the two lists can be edited independently.
        /// </summary>
        static readonly SignalSchemaInfo NvlSignals = new(
            SupportsDiscovery: false, SupportsManualAdd: true, AddressValidatable: true,
            DirectionFromAddress: false,
            AddressLabel: "field name",
            AddressHint: "Field or block name of the NVL block, e.g. INA.CVPos.",
            AddressExamples: new[] { "rc_TcpIpScript.STATE.IpInUse.bid", "INA.CVPos", "counter.value", "FB_TcpIp.aClient[0].bConnected" },
            DataTypes: Array.Empty<string>(),
            AddressRule: AddressRequired);

        /// <summary>
        /// Schema shared by both mqtt entries, the plain client and the "gateway" preset. Its
        /// AddressRule is MqttAddressRule, which makes these the only entries whose rule varies by
        /// topic mode. DataTypes uses the mixed-case set Auto, Bool, Int, Float, which two other
        /// schemas also list. Most other typed schemas list upper-case names such as BOOL or REAL.
        /// All of these strings are sent verbatim, so a client comparing them must respect their
        /// case. The hint allows + and # wildcards for subscribe modes only.
        /// </summary>
        static readonly SignalSchemaInfo MqttSignals = new(
            SupportsDiscovery: true, SupportsManualAdd: true, AddressValidatable: true,
            DirectionFromAddress: false,
            AddressLabel: "MQTT topic",
            AddressHint: "MQTT topic on the mapping's broker; wildcards (+ one level, # rest) are allowed for subscribe modes.",
            AddressExamples: new[] { "rv/robot/+/ack" },
            DataTypes: new[] { "Auto", "Bool", "Int", "Float" },
            AddressRule: MqttAddressRule);

        /// <summary>
        /// The full catalog, built once by the static initializer and never changed by this code.
        /// List order is response order, because the route filters with Where and never sorts. Type
        /// is not unique: mqtt appears twice and udp three times. Those entries are told apart only
        /// by Preset, which is null on the base entry and "gateway", "filtered" or "nvl" on the
        /// others. Each Defaults object is also created once, so every response serializes the same
        /// instances. Because Defaults is typed object, the serializer writes each value by its
        /// runtime type, with all its public properties.
        /// </summary>
        public static IReadOnlyList<InterfaceTypeInfo> Catalog { get; } = new List<InterfaceTypeInfo>
        {
            new InterfaceTypeInfo(
                Type: "codesys",
                Label: "CODESYS native",
                Description: "CODESYS V3 native protocol over TCP. Reads/writes project variables by name, supports DUTs and IEC variables.",
                Defaults: new { RestApi = new RestApiSettings() },
                Signals: new SignalSchemaInfo(
                    SupportsDiscovery: false, SupportsManualAdd: false, AddressValidatable: false,
                    DirectionFromAddress: false,
                    AddressLabel: "variable name",
                    AddressHint: "PLC variable name from the CODESYS project.",
                    AddressExamples: Array.Empty<string>(),
                    DataTypes: Array.Empty<string>(),
                    AddressRule: new SignalAddressRuleInfo(AddressRuleNone)),
                Group: GroupFieldbusAndIt,
                Keywords: new[] { "codesys", "rest", "http", "json", "api", "iec" },
                DocSlug: "codesys-native"),
            new InterfaceTypeInfo(
                Type: "mqtt",
                Label: "MQTT",
                Description: "MQTT client to a broker. Map topics to simulation fields via JSON path.",
                Defaults: new { BrokerUrl = "mqtt://localhost:1883" },
                Signals: MqttSignals,
                Group: GroupFieldbusAndIt,
                Keywords: new[] { "mqtt-client", "broker", "publish", "subscribe", "telemetry", "mqtt5", "iot" },
                DocSlug: "mqtt-client"),
            new InterfaceTypeInfo(
                Type: "mqtt",
                Label: "MQTT Gateway",
                Description: "MQTT + container: spawns a local Mosquitto broker, scans the shared container mount for <ProductName>.onlineScripting.simulation.json3.md, builds topics from RV_MQTT_SIMULATION_STATE, and connects. Linux only.",
                Defaults: new
                {
                    BrokerUrl = "mqtt://localhost:1883",
                    Topics = new[] { new MqttTopicConfig {
                        // The gateway preset seeds two topics whose Mode values,
                        // "simulation-state" and "tophat", are both keys in
                        // MqttAddressRule.TopicModes, so the required and none rules apply to
                        // them. Both topics use Qos 1 and are not retained. They differ in
                        // Encoding, json versus binary, and only the tophat topic sets
                        // PublishIntervalMs, here 100. If a Mode string here is renamed, the
                        // matching TopicModes key must be renamed with it. Otherwise the schema
                        // carries no per-mode rule for that topic.
                        Topic = "rv/simulation-state",
                        Mode = "simulation-state",
                        Qos = 1, Retained = false,
                        Encoding = "json"
                    }, new MqttTopicConfig {
                        Topic = "rv/tophat",
                        Mode = "tophat",
                        Qos = 1, Retained = false,
                        Encoding = "binary",
                        PublishIntervalMs = 100
                    } }
                },
                Signals: MqttSignals,
                Preset: "gateway",
                Group: GroupPlcs,
                Keywords: new[] { "gateway", "broker", "mosquitto", "container", "mqtt-client", "docker", "iot" },
                DocSlug: "mqtt-client"),
            new InterfaceTypeInfo(
                Type: "opcua",
                Label: "OPC UA",
                Description: "OPC UA client. Browses the server address space and subscribes to variables by their NodeId.",
                Defaults: new { Endpoint = "opc.tcp://localhost:4840" },
                Signals: new SignalSchemaInfo(
                    SupportsDiscovery: true, SupportsManualAdd: true, AddressValidatable: false,
                    DirectionFromAddress: false,
                    AddressLabel: "NodeId",
                    AddressHint: "OPC UA NodeId of the variable, e.g. ns=2;s=Channel1.Device1.Tag1.",
                    AddressExamples: new[] { "ns=2;s=Channel1.Device1.Tag1" },
                    DataTypes: Array.Empty<string>(),
                    AddressRule: AddressRequired),
                Group: GroupFieldbusAndIt,
                Keywords: new[] { "opcua", "opc ua", "opc", "nodeid", "server" },
                DocSlug: "opc-ua"),
            new InterfaceTypeInfo(
                Type: "s71",
                Label: "Siemens S7 (native)",
                Description: "Siemens S7 native backend supporting DataBlocks and Variable Table.",
                Defaults: new { IpAddress = "127.0.0.1", Rack = 0, Slot = 1, S7 = new S7Settings() },
                Signals: new SignalSchemaInfo(
                    SupportsDiscovery: true, SupportsManualAdd: true, AddressValidatable: true,
                    DirectionFromAddress: true,
                    AddressLabel: "address",
                    AddressHint: "Absolute DB:OFFSET.TYPE; an offset within the DB range when DataBlocksRealtime is enabled, else an absolute M byte (mem24.x folds to M.8, mem8 accepted).",
                    AddressExamples: new[] { "DB100:0.INT", "DB100:34.REAL", "DB100:2.BOOL.7", "M100.BOOL", "MB0.BYTE", "DB2000:2.DWORD" },
                    DataTypes: new[] { "BOOL", "BYTE", "WORD", "INT", "DWORD", "DINT", "REAL", "LREAL" },
                    AddressRule: AddressRequired),
                Group: GroupPlcs,
                Keywords: new[] { "siemens", "s7", "tia", "step7", "s7-1200", "s7-1500", "plc" },
                DocSlug: "siemens-s7"),
            new InterfaceTypeInfo(
                Type: "twincat",
                Label: "Beckhoff TwinCAT (ADS)",
                Description: "Beckhoff TwinCAT 3 runtime via ADS. Reads/writes PLC symbols by name; symbols are browsed from the target's symbol table.",
                Defaults: new { TwinCat = new TwinCatSettings() },
                Signals: new SignalSchemaInfo(
                    SupportsDiscovery: true, SupportsManualAdd: true, AddressValidatable: false,
                    DirectionFromAddress: false,
                    AddressLabel: "variable",
                    AddressHint: "PLC symbol path, e.g. MAIN.bStart or GVL.nCounter.",
                    AddressExamples: new[] { "MAIN.bStart", "GVL.nCounter" },
                    DataTypes: new[] { "BOOL", "BYTE", "SINT", "USINT", "INT", "UINT", "DINT", "UDINT", "LINT", "ULINT", "REAL", "LREAL" },
                    AddressRule: AddressRequired),
                Group: GroupPlcs,
                Keywords: new[] { "beckhoff", "twincat", "ads", "tc3", "plc" },
                DocSlug: "twincat"),
            new InterfaceTypeInfo(
                Type: "modbus",
                Label: "Modbus TCP",
                Description: "Modbus TCP client. Polls coils, discrete inputs, input registers and holding registers from a server.",
                Defaults: new { Modbus = new ModbusSettings() },
                Signals: new SignalSchemaInfo(
                    SupportsDiscovery: false, SupportsManualAdd: true, AddressValidatable: true,
                    DirectionFromAddress: false,
                    AddressLabel: "address",
                    AddressHint: "Register area C (coil), DI (discrete input), IR (input register) or HR (holding register), then the register number, e.g. HR100; a bit within a register as HR100.3.",
                    AddressExamples: new[] { "C0", "DI0", "IR0", "HR0", "HR100", "HR200.3" },
                    DataTypes: new[] { "BOOL", "INT", "UINT", "DINT", "UDINT", "WORD", "DWORD", "REAL" },
                    AddressRule: AddressRequired),
                Group: GroupFieldbusAndIt,
                Keywords: new[] { "modbus", "tcp", "client", "register", "coil", "fieldbus" },
                DocSlug: "modbus"),
            new InterfaceTypeInfo(
                Type: "modbus-server",
                Label: "Modbus TCP (server)",
                Description: "Modbus TCP server. External clients read and write the simulation's coils and registers.",
                Defaults: new { Modbus = new ModbusSettings { IsServer = true } },
                Signals: new SignalSchemaInfo(
                    SupportsDiscovery: false, SupportsManualAdd: true, AddressValidatable: true,
                    DirectionFromAddress: false,
                    AddressLabel: "address",
                    AddressHint: "Register area C (coil), DI (discrete input), IR (input register) or HR (holding register), then the register number, e.g. HR100; a bit within a register as HR100.3.",
                    AddressExamples: new[] { "DI0", "C0", "HR0", "IR0", "IR100" },
                    DataTypes: new[] { "BOOL", "INT", "UINT", "DINT", "UDINT", "WORD", "DWORD", "REAL" },
                    AddressRule: AddressRequired),
                Group: GroupFieldbusAndIt,
                Keywords: new[] { "modbus", "tcp", "server", "slave", "register", "fieldbus" },
                DocSlug: "modbus"),
            new InterfaceTypeInfo(
                Type: "cip",
                Label: "EtherNet/IP (CIP)",
                Description: "EtherNet/IP over CIP implicit I/O connections. CLX / Micro800 read-write tags by name.",
                Defaults: new { EthernetIp = new EthernetIpSettings() },
                Signals: new SignalSchemaInfo(
                    SupportsDiscovery: true, SupportsManualAdd: true, AddressValidatable: false,
                    DirectionFromAddress: false,
                    AddressLabel: "tag name",
                    AddressHint: "Controller tag name as exposed by CLX / Micro800 controller.",
                    AddressExamples: new[] { "MyTag", "Program:MainProgram.MyTag" },
                    DataTypes: new[] { "BOOL", "INT", "DINT", "REAL", "STRING" },
                    AddressRule: AddressRequired),
                Group: GroupPlcs,
                Keywords: new[] { "rockwell", "allen-bradley", "logix", "clx", "micro800", "ethernet/ip", "plc" },
                DocSlug: "ethernet-ip"),
            new InterfaceTypeInfo(
                Type: "ctrlx",
                Label: "ctrlX (OPC UA)",
                Description: "Bosch Rexroth ctrlX PLC / Safe / Safe Saro Controller via the OPC UA pub-sub connection. Reference subscribed nodes 1:1 by their OPC UA NodeId.",
                Defaults: new { CtrlX = new CtrlXSettings() },
                Signals: new SignalSchemaInfo(
                    SupportsDiscovery: true, SupportsManualAdd: true, AddressValidatable: false,
                    DirectionFromAddress: false,
                    AddressLabel: "OPC UA NodeId",
                    AddressHint: "Subscribed OPC UA NodeId referenced 1:1, e.g. ns=3;s=\"reach_surface\".Inputs.EXT1.a_position_actual_value.",
                    AddressExamples: new[] { "ns=3;s=\"reach_surface\".Inputs.EXT1.a_position_actual_value" },
                    DataTypes: Array.Empty<string>(),
                    AddressRule: AddressRequired),
                Group: GroupPlcs,
                Keywords: new[] { "bosch", "rexroth", "ctrlx", "opc ua", "automation", "plc" },
                DocSlug: "ctrlx"),
            new InterfaceTypeInfo(
                Type: "ctrlx-datalayer",
                Label: "ctrlX (Data Layer)",
                Description: "Bosch Rexroth ctrlX PLC / Safe / Safe Saro Controller channels via the native AppSDK Data Layer. Direct connection (no FDL publisher); reference subscribed Data Layer variable paths 1:1.",
                Defaults: new { CtrlXDataLayer = new CtrlXDataLayerSettings() },
                Signals: new SignalSchemaInfo(
                    SupportsDiscovery: true, SupportsManualAdd: true, AddressValidatable: false,
                    DirectionFromAddress: false,
                    AddressLabel: "OPC UA NodeId",
                    AddressHint: "Subscribed OPC UA NodeId referenced 1:1, e.g. ns=3;s=\"reach_surface\".Inputs.EXT1.a_position_actual_value.",
                    AddressExamples: new[] { "ns=3;s=\"reach_surface\".Inputs.EXT1.a_position_actual_value" },
                    DataTypes: Array.Empty<string>(),
                    AddressRule: AddressRequired),
                Group: GroupPlcs,
                Keywords: new[] { "bosch", "rexroth", "ctrlx", "data layer", "codesys", "appsdk", "plc" },
                DocSlug: "ctrlx"),
            new InterfaceTypeInfo(
                Type: "ros",
                Label: "ROS 2",
                Description: "ROS / ROS 2 robots via a bridge connection. Map topic fields to simulation signals.",
                Defaults: new { Ros = new RosSettings() },
                Signals: new SignalSchemaInfo(
                    SupportsDiscovery: true, SupportsManualAdd: true, AddressValidatable: true,
                    DirectionFromAddress: false,
                    AddressLabel: "topic field",
                    AddressHint: "Topic name and field path, e.g. /joint_states.position[0].",
                    AddressExamples: new[] { "/joint_states.position[0]", "/joint_states.velocity[0]", "/cmd_vel.linear.x" },
                    DataTypes: new[] { "Auto", "Bool", "Int", "Float" },
                    AddressRule: AddressRequired),
                Beta: true,
                Group: GroupRobotics,
                Keywords: new[] { "ros", "ros2", "bridge", "topics", "robot operating system", "robot" },
                DocSlug: "ros2"),
            new InterfaceTypeInfo(
                Type: "keba",
                Label: "KEBA",
                Description: "KEBA controller via its HTTPS REST API. Reads and writes controller variables by path.",
                Defaults: new { Keba = new KebaSettings { Username = "Admin" } },
                Signals: new SignalSchemaInfo(
                    SupportsDiscovery: true, SupportsManualAdd: true, AddressValidatable: false,
                    DirectionFromAddress: false,
                    AddressLabel: "variable path",
                    AddressHint: "Variable path as listed by the controller, e.g. APPL.Application.Main.bStart.",
                    AddressExamples: new[] { "APPL.Application.Main.bStart" },
                    DataTypes: Array.Empty<string>(),
                    AddressRule: AddressRequired),
                Group: GroupPlcs,
                Keywords: new[] { "keba", "kemotion", "kecontrol", "rest", "plc" },
                DocSlug: "keba"),
            new InterfaceTypeInfo(
                Type: "kuka-kss",
                Label: "KUKA (KSS Native)",
                Description: "Native REST API for KUKA System Software (KSS) — residing under 'Automatic External'",
                Defaults: new { Kuka = new KukaSettings() },
                Signals: new SignalSchemaInfo(
                    SupportsDiscovery: false, SupportsManualAdd: true, AddressValidatable: true,
                    DirectionFromAddress: true,
                    AddressLabel: "address",
                    AddressHint: "KRL variable path. Type is inferred from the free Value resource: bool/int/real -> BOOL/INT/REAL. $-prefixed system values are typically read-only.",
                    AddressExamples: new[] { "$POS_ACT", "$OV_PRO", "$MODE_OP" },
                    DataTypes: Array.Empty<string>(),
                    AddressRule: AddressRequired),
                Group: GroupRobotics,
                Keywords: new[] { "kuka", "kss", "krl", "rest", "robot" },
                DocSlug: "kuka-kss"),
            new InterfaceTypeInfo(
                Type: "kuka-rsi",
                Label: "KUKA (RSI)",
                Description: "KUKA Robot Sensor Interface — real-time UDP-XML protocol for KUKA KR C controllers (KR C2 / C4 / C5). Available on SmartHMI (KR C4 / C5) via the SpecHMI Vendor-API: change IP to the SmartHMI's IP.",
                Defaults: new { KukaRsi = new KukaRsiSettings() },
                Signals: new SignalSchemaInfo(
                    SupportsDiscovery: false, SupportsManualAdd: true, AddressValidatable: true,
                    DirectionFromAddress: true,
                    AddressLabel: "address",
                    AddressHint: "Either a bare XML tag name, or schema-qualified 'schema.tag' (e.g. ROBCOMP.LAST_ERROR) so the same tag name can appear in multiple RSI message types. Accepted names: VX, VY, VZ, VA, VB, VC, LAST_ERROR. Read-only on the wire unless the type's Bidirectional flag is set; discovered signals are pre-filled to match the port direction.",
                    AddressExamples: new[] { "VX", "VY", "VZ", "VA", "LAST_ERROR" },
                    DataTypes: Array.Empty<string>(),
                    AddressRule: AddressRequired),
                Group: GroupRobotics,
                Keywords: new[] { "kuka", "rsi", "udp", "xml", "robot" },
                DocSlug: "kuka-rsi"),
            new InterfaceTypeInfo(
                Type: "universal-robots",
                Label: "Universal Robots (RTDE)",
                Description: "Universal Robots / UR+ robots over the RTDE protocol (TCP 30004). Addresses are RTDE output recipe variable names; pick from discovery.",
                Defaults: new { UniversalRobots = new UniversalRobotsSettings() },
                Signals: new SignalSchemaInfo(
                    SupportsDiscovery: false, SupportsManualAdd: true, AddressValidatable: true,
                    DirectionFromAddress: true,
                    AddressLabel: "address",
                    AddressHint: "RTDE output recipe variable name, e.g. actual_TCP_pose. Read-only.",
                    AddressExamples: new[] { "actual_TCP_pose", "actual_TCP_speed", "actual_q", "standard_digital_input_number", "actual_qd", "target_q", "runtime_state" },
                    DataTypes: Array.Empty<string>(),
                    AddressRule: AddressRequired),
                Group: GroupRobotics,
                Keywords: new[] { "ur", "universal robots", "rtde", "realtime data exchange", "cobot", "robot" },
                DocSlug: "universal-robots"),
            new InterfaceTypeInfo(
                Type: "igusrebel",
                Label: "igus (REBEL)",
                Description: "igus REBEL robots over the 2-part igus TCP/IP protocol (ASCII monitor stream 10.0.1.1:383 + JSON command socket :8090).",
                Defaults: new { IgusRebel = new IgusRebelSettings() },
                Signals: new SignalSchemaInfo(
                    SupportsDiscovery: false, SupportsManualAdd: true, AddressValidatable: true,
                    DirectionFromAddress: true,
                    AddressLabel: "address",
                    AddressHint: "axis.<n>.* (neuron/direct/pos/target/next_*), status.* (robsb/runenable/..), program.* (prg_id/state/cur_line), or ctrl.all_mode.",
                    AddressExamples: new[] { "axis.1.neuron", "axis.2.target", "new_axis.2.pos", "status.runenable", "program.state", "axis.3.pos", "program.cur_line" },
                    DataTypes: Array.Empty<string>(),
                    AddressRule: AddressRequired),
                Group: GroupRobotics,
                Keywords: new[] { "igus", "rebel", "cobot", "cprog", "tcp", "robot" },
                DocSlug: "igus-rebel"),
            new InterfaceTypeInfo(
                Type: "mitsubishi",
                Label: "Mitsubishi MELSEC (MC protocol)",
                Description: "Mitsubishi MELSEC PLCs via the MC protocol over TCP. Reads and writes device memory by address.",
                Defaults: new { Mitsubishi = new MitsubishiSettings() },
                Signals: new SignalSchemaInfo(
                    SupportsDiscovery: true, SupportsManualAdd: true, AddressValidatable: true,
                    DirectionFromAddress: false,
                    AddressLabel: "device address",
                    AddressHint: "Device address, e.g. D100, M10, X0, Y10, W20 or B0.",
                    AddressExamples: new[] { "D100", "M10", "X0", "Y10", "W20", "B0", "R100", "L0" },
                    DataTypes: Array.Empty<string>(),
                    AddressRule: AddressRequired),
                Group: GroupPlcs,
                Keywords: new[] { "mitsubishi", "melsec", "mc protocol", "slmp", "iq-r", "iq-f", "gx works", "plc" },
                DocSlug: "mitsubishi"),
            new InterfaceTypeInfo(
                Type: "udp",
                Label: "UDP listener (TCP/IP send list)",
                Description: "Generic crosslink-UDP listener. Reads the producer's TcpIpSendItem/NvlWriteItem datagram layout configured via UdpSettings.Framing. Selects by RemoteIp + LocalPort; use the group-qualified signal name as the address.",
                Defaults: new { Udp = new UdpSettings() },
                Signals: UdpSignals,
                Group: GroupPlcs,
                Keywords: new[] { "udp", "crosslink", "tcpip", "sendlist", "datagram" },
                DocSlug: "udp"),
            new InterfaceTypeInfo(
                Type: "udp",
                Label: "UDP listener (TCP/IP send list, filtered)",
                Description: "TcpIp UDP listener with a signal filter. Only signals declared in the filter are stored; others are dropped.",
                Defaults: new { Udp = new UdpSettings(), UpdateCycleMs = 20 },
                Preset: "filtered",
                Signals: UdpSignals,
                Group: GroupPlcs,
                Keywords: new[] { "udp", "filter", "subset", "tcpip", "sendlist", "crosslink" },
                DocSlug: "udp"),
            new InterfaceTypeInfo(
                Type: "udp",
                Label: "UDP listener (CODESYS NVL)",
                Description: "CODESYS2_NVL variant of the generic UDP listener. Pins the framing to codesys-nvl (fixed 1202/1202 ports, 10 ms idle rate). Same matching and addressing rules as the generic listener.",
                Defaults: new
                {
                    Udp = new UdpSettings
                    {
                        Framing = UdpFraming.CodesysNvl,
                        LocalPort = 1202,
                        RemotePort = 1202
                    },
                    UpdateCycleMs = 10
                },
                Signals: NvlSignals,
                Preset: "nvl",
                Beta: true,
                Group: GroupPlcs,
                Keywords: new[] { "udp", "nvl", "codesys2", "crosslink", "codesys", "plc" },
                DocSlug: "codesys-nvl"),
            new InterfaceTypeInfo(
                Type: "dtrack",
                Label: "DTrack",
                Description: "Advanced Realtime Tracking (ART) DTrack 2 client. Streams targets and bodies over UDP, with optional /cmd control over the same controller.",
                Defaults: new { DTrack = new DTrackSettings() },
                Signals: new SignalSchemaInfo(
                    SupportsDiscovery: false, SupportsManualAdd: false, AddressValidatable: true,
                    DirectionFromAddress: false,
                    AddressLabel: "id.field",
                    AddressHint: "Tracking target asset id, a dot, then a per-target field. Field suffixes _r00.._r08 (rotation matrix rows) and _x/_y/_z (position) are wildcard and apply to every target in that slot from the file section. Per-target fields: position.x, position.y, position.z, rotation.m00..m22, quality, id.",
                    AddressExamples: Array.Empty<string>(),
                    DataTypes: Array.Empty<string>(),
                    AddressRule: AddressRequired),
                Group: GroupTrackingAndSimulation,
                Keywords: new[] { "art", "dtrack", "tracking", "motion capture", "optical", "udp" },
                DocSlug: "dtrack"),
            new InterfaceTypeInfo(
                Type: "natnet",
                Label: "NatNet",
                Description: "Motive / NatNet 4.x client. Connects to the NatNet command port with a discovery ping and receives rigid bodies over the data port. Use SignalUpdatesBodies (or SignalUpdatesAll) to receive rigid-body updates; the historical SignalUpdate/SignalUpdateBodies spelling is gone.",
                Defaults: new { NatNet = new NatNetSettings() },
                Signals: new SignalSchemaInfo(
                    SupportsDiscovery: false, SupportsManualAdd: false, AddressValidatable: true,
                    DirectionFromAddress: false,
                    AddressLabel: "id.field",
                    AddressHint: "Rigid body asset name (lower-case, spaces replaced by underscores), a dot, then per-body field. Wildcard field suffixes _r00.._r22 (rotation) and _x/_y/_z (position) apply to every body declared in SignalUpdatesBodies. Per-body fields: position.x, position.y, position.z, rotation.x, rotation.y, rotation.z, rotation.w, tracking.",
                    AddressExamples: Array.Empty<string>(),
                    DataTypes: Array.Empty<string>(),
                    AddressRule: AddressRequired),
                Group: GroupTrackingAndSimulation,
                Keywords: new[] { "optitrack", "natnet", "motive", "tracking", "motion capture" },
                DocSlug: "natnet"),
            new InterfaceTypeInfo(
                Type: "webSocket",
                Label: "WebSocket (realTimeData)",
                Description: "Plugin WebSocket stream on ws://<Host>:<Port>/ws that pushes the runtime's iolSignals.signalValues as JSON twice per second. Read-only; web clients drive the IOL through the REST control surface.",
                Defaults: new { WebSocketRealtime = new WebSocketRealtimeSettings() },
                Signals: new SignalSchemaInfo(
                    SupportsDiscovery: true, SupportsManualAdd: true, AddressValidatable: true,
                    DirectionFromAddress: false,
                    AddressLabel: "signal name",
                    AddressHint: "Any signal the IOL exposes to WebSocket clients via Connect/GetSignalList. Signal names ignore the address-string overload — they are presented by their plain signal name in iolSignals.signalValues.",
                    AddressExamples: new[] { "DTrackBackpack:TARGET_13::position.x", "NatNetTracking:scooter::position.x", "counter.value" },
                    DataTypes: Array.Empty<string>(),
                    AddressRule: AddressNameFallback),
                Group: GroupFieldbusAndIt,
                Keywords: new[] { "websocket", "ws", "json", "realtime", "web" },
                DocSlug: "websocket"),
            new InterfaceTypeInfo(
                Type: "roboDk",
                Label: "RoboDK",
                Description: "RoboDK V5 native client — universal driver for any industrial robot via RoboDK simulator + post processors (ABB, KUKA, FANUC, Universal Robots, Yaskawa, Stäubli, etc). Auto-launches RoboDK on connect. Requires RoboDK installed at a standard path, or set FolderPath.",
                Defaults: new { RoboDk = new RoboDkSettings() },
                Signals: new SignalSchemaInfo(
                    SupportsDiscovery: false, SupportsManualAdd: true, AddressValidatable: true,
                    DirectionFromAddress: false,
                    AddressLabel: "address",
                    AddressHint: "RoboDK command name, optionally with arguments, e.g. 'MoveJ target1', 'runsim 1', 'PROG_PICK'.",
                    AddressExamples: new[] { "MoveJ target1", "MoveL target2", "runsim 1", "PROG_PAINT", "PROG_PICK", "MoveJ home" },
                    DataTypes: Array.Empty<string>(),
                    AddressRule: AddressRequired),
                Group: GroupRobotics,
                Keywords: new[] { "robodk", "offline programming", "simulation", "post processor", "robot" },
                DocSlug: "robodk"),
            new InterfaceTypeInfo(
                Type: "wandelbots-nova",
                Label: "Wandelbots Nova",
                Description: "Wandelbots Nova robot platform. Reads device joints (actual + target), TCP cartesian pose + flange, and robot-state into the IOL as currentJoints/targetJoints[i] (rad), tcpCartesian/flange[i], and mode/safety/jointsCount. Asset IDs are partial-match substring filters (case-insensitive) and optional.",
                Defaults: new { WandelbotsNova = new WandelbotsNovaSettings() },
                Signals: new SignalSchemaInfo(
                    SupportsDiscovery: true, SupportsManualAdd: true, AddressValidatable: true,
                    DirectionFromAddress: false,
                    AddressLabel: "address",
                    AddressHint: "currentJoints[i] / targetJoints[i] (i = 0..5), tcpCartesian[i] (i = 0..6), flange[i] (i = 0..6), mode, safety, jointsCount.",
                    AddressExamples: new[] { "currentJoints[0]", "targetJoints[0]", "tcpCartesian[0]", "flange[0]", "mode", "safety" },
                    DataTypes: Array.Empty<string>(),
                    AddressRule: AddressRequired),
                Group: GroupRobotics,
                Keywords: new[] { "wandelbots", "nova", "robot platform", "robot" },
                DocSlug: "wandelbots-nova"),
            new InterfaceTypeInfo(
                Type: "staubli",
                Label: "Stäubli (CS)",
                Description: "Stäubli CS robot controller via the SocketMessage protocol (CSSocket.prg + CSSocket.pc on the controller).",
                Defaults: new { Staubli = new StaubliSettings() },
                Signals: new SignalSchemaInfo(
                    SupportsDiscovery: false, SupportsManualAdd: true, AddressValidatable: true,
                    DirectionFromAddress: true,
                    AddressLabel: "address",
                    AddressHint: "Maps.{Tether,Arm,Jts}.{Name,Rcv'I,Rcv'V,Values,Send'I,Send'V}. 'I' = integer scalar at <7,N>; 'V' = value at <8,N>; bare form falls back through the hierarchy. Read-only in this version.",
                    AddressExamples: new[] { "Maps.Jts.Values 1", "Maps.Arm.Values 0", "Maps.Tether.Name" },
                    DataTypes: Array.Empty<string>(),
                    AddressRule: AddressRequired),
                Beta: true,
                Group: GroupRobotics,
                Keywords: new[] { "staubli", "stäubli", "cs8", "cs9", "robot" },
                DocSlug: "staubli"),
            new InterfaceTypeInfo(
                Type: "yaskawa",
                Label: "Yaskawa (HD_)",
                Description: "Yaskawa MotoPlus HD_* variables via Release/Develop/SICInterface.dll. The choice between HD_REAL_03 (improved R+V) and HD_REAL_03_01 (sequential R w/ selectable matrix) is a per-mapping setting, not per-signal.",
                Defaults: new { Yaskawa = new YaskawaSettings() },
                Signals: new SignalSchemaInfo(
                    SupportsDiscovery: false, SupportsManualAdd: true, AddressValidatable: true,
                    DirectionFromAddress: false,
                    AddressLabel: "address",
                    AddressHint: "Yaskawa HD_ variable name.",
                    AddressExamples: new[] { "HD_INT_01", "HD_REAL_01", "HD_REAL_03", "HD_REAL_03_01", "HD_BYTE_01" },
                    DataTypes: Array.Empty<string>(),
                    AddressRule: AddressRequired),
                Beta: true,
                Group: GroupRobotics,
                Keywords: new[] { "yaskawa", "motoman", "motoplus", "robot" },
                DocSlug: "yaskawa"),
            new InterfaceTypeInfo(
                Type: "festo",
                Label: "Festo (CPX-E)",
                Description: "Festo CPX-E controller bus nodes via the native HTTPS REST API. Domain addresses are the dotted device.Domain text rows returned by the controller; bare display names are also accepted.",
                Defaults: new
                {
                    Festo = new FestoSettings
                    {
                        Username = "Festo"
                    }
                },
                Signals: new SignalSchemaInfo(
                    SupportsDiscovery: true, SupportsManualAdd: true, AddressValidatable: false,
                    DirectionFromAddress: false,
                    AddressLabel: "variable path",
                    AddressHint: "Festo domain text, e.g. cpxe.LT_SCHWERTKOLBEN.U8.Input-Byte. Write-only slot domains are output rows.",
                    AddressExamples: new[] { "cpxe.LT_SCHWERTKOLBEN.U8.Input-Byte", "Device.MyOutput" },
                    DataTypes: Array.Empty<string>(),
                    AddressRule: AddressRequired),
                Beta: true,
                Group: GroupPlcs,
                Keywords: new[] { "festo", "cpx-e", "cpxe", "valve", "valve terminal", "plc" },
                DocSlug: "festo"),
            new InterfaceTypeInfo(
                Type: "fanuc",
                Label: "Fanuc RMI",
                Description: "Fanuc Robot Motion Interface over JSON-RPC 2.0 / WebSocket. Exposes joint angles, cartesian position, global speed override plus UOP digital ins/outs as simulation signals.",
                Defaults: new { Fanuc = new FanucSettings() },
                Signals: new SignalSchemaInfo(
                    SupportsDiscovery: false, SupportsManualAdd: true, AddressValidatable: true,
                    DirectionFromAddress: true,
                    AddressLabel: "signal name",
                    AddressHint: "Fanuc RMI path: JointAngle.J1..Jn, CartesianPosition.{X,Y,Z,W,P,R}, GlobalSpeedOverride, or UOP.<name> (mirrors the field name declared in $UOP_INTERFACE on the controller).",
                    AddressExamples: new[] { "JointAngle.J1", "CartesianPosition.X", "GlobalSpeedOverride", "UOP.HOME_POSITION" },
                    DataTypes: Array.Empty<string>(),
                    AddressRule: AddressRequired),
                Group: GroupRobotics,
                Keywords: new[] { "fanuc", "rmi", "json-rpc", "websocket", "robot" },
                DocSlug: "fanuc"),
            new InterfaceTypeInfo(
                Type: "denso",
                Label: "Denso (RC8 / RC8e)",
                Description: "Denso RC8 / RC8e controller via USB-Ethernet (legacy TCP frame protocol on 192.168.201.20:4001). No Denso SDK needed. Establishes a CLIENT connection with the controller answering 0x3000 Connect with 0x3100 ACK. After 0x1901 RemoteOn, reads current joint angles from $System[1].NowPosture (the kinematic branch selector index stays at 0 unless the active posture is set explicitly). 0x2070 set-job start is sent ONLY on a Buttons/START INT input (one-shot per rising edge) — never auto-fires from connect / record / or jog. Use the RAPID template §11 RAPID-side mirror if pose-2 accuracy becomes critical.",
                Defaults: new { Denso = new DensoSettings() },
                Signals: new SignalSchemaInfo(
                    SupportsDiscovery: false, SupportsManualAdd: true, AddressValidatable: true,
                    DirectionFromAddress: false,
                    AddressLabel: "variable",
                    AddressHint: "Denso signal name: joint_j1..joint_j6 / target_j1..target_j6 (NowPosture joint angles, degrees), tst_executing / tst_paused / tst_estop / tst_error (process status bits), cur_pallet / cur_process (job variables).",
                    AddressExamples: new[] { "joint_j1", "joint_j6", "target_j1", "target_j6", "tst_executing", "cur_pallet" },
                    DataTypes: Array.Empty<string>(),
                    AddressRule: AddressRequired),
                Group: GroupRobotics,
                Keywords: new[] { "denso", "rc8", "rc8e", "tcp", "robot" },
                DocSlug: "denso"),
            new InterfaceTypeInfo(
                Type: "winmodredis",
                Label: "Winmod R-Edis",
                Description: "Sysmac Studio / Winmod R_EdisAPI legacy driver — direct CX-One / Winmod EtherCAT access without a full PlcRuntime. Variable paths are translated via the EIP through-port driver and resolved against the .EIP bundle's SymbolCom.xml when present. Requires CX-One / Winmod installed; Windows-only at runtime.",
                Defaults: new { WinmodY200 = new WinmodY200Settings() },
                Signals: new SignalSchemaInfo(
                    SupportsDiscovery: true, SupportsManualAdd: true, AddressValidatable: true,
                    DirectionFromAddress: false,
                    AddressLabel: "variable path",
                    AddressHint: "Three accepted forms: \"Port0_Channel0.Device0.Device0.Lamp0.Value\" (4+ dots, through-port form, auto-converted to short form), \"LocalPlcCpu/temp\" (program-rooted, NX1P / NJ / NX102), or \"temp\" (flat name). The empty leading segment in the through-port form is the port context and can be left blank.",
                    AddressExamples: new[]
                    {
                        "Port0_Channel0.Device0.Device0.Lamp0.Value",
                        "Port0_Channel0.Device0.Device1.Motor0.Speed",
                        "LocalPlcCpu/temp",
                        "LocalPlcCpu/counter",
                        "temp"
                    },
                    DataTypes: Array.Empty<string>(),
                    AddressRule: AddressNameFallback),
                Group: GroupTrackingAndSimulation,
                Keywords: new[] { "winmod", "r-edis", "simulation", "virtual commissioning" },
                DocSlug: "winmod"),
            new InterfaceTypeInfo(
                Type: "pvi",
                Label: "B&R (PVI)",
                Description: "B&R Automation Studio runtime via the PVI COM Manager (BR.AN.PviServices). Path-shaped variable IDs and array notation go through straight — no addressing conversion like the legacy B&R SDM Variable Service bridge. Requires Automation Studio on the host; Windows-only at runtime. Targets Automation Runtime 3.0+ PLCs.",
                Defaults: new { Pvi = new PviSettings() },
                Signals: new SignalSchemaInfo(
                    SupportsDiscovery: true, SupportsManualAdd: true, AddressValidatable: true,
                    DirectionFromAddress: false,
                    AddressLabel: "variable path",
                    AddressHint: "Absolute SDM path \"<RuntimeAlias>://<tail>.<Pv>\" — IovarConnect's SignalValue.AddressSource is the whole string. Scalar Pvs from tasks and from global libraries share a single uuid topic ($config$), so the panel gizmo's auto-discovery finds globals like Adaptation.\"adaptation\" that have no task wiring. Paths with >36 chars collide on the truncated IOL keys and get MaxNamesPerSocket narrowed so alphabetical ordering falls out automatically. Array notation [N] is preserved verbatim.",
                    AddressExamples: new[] { "Runtime1://Task1.bStart", "Runtime1://Task1.counter", "Runtime1://Global.temp", "Runtime1://Task1.values[0]" },
                    DataTypes: new[] { "Auto", "Bool", "Int", "Float" },
                    AddressRule: AddressNameFallback),
                Group: GroupPlcs,
                Keywords: new[] { "automation", "br", "pvi", "automation runtime", "ar2", "b&r", "automation studio", "plc" },
                DocSlug: "br-pvi"),
            new InterfaceTypeInfo(
                Type: "abb-robotstudio",
                Label: "ABB (RobotStudio)",
                Description: "ABB RobotStudio virtual controller. Reads RAPID data and I/O signals of the simulated controller.",
                Defaults: new { AbbRobotStudio = new AbbRobotStudioSettings() },
                Signals: new SignalSchemaInfo(
                    SupportsDiscovery: false, SupportsManualAdd: true, AddressValidatable: false,
                    DirectionFromAddress: false,
                    AddressLabel: "signal name",
                    AddressHint: "RAPID variable as task/module/name, or an I/O signal name.",
                    AddressExamples: new[] { "T_ROB1/MainModule/nCounter", "diStart", "doReady" },
                    DataTypes: Array.Empty<string>(),
                    AddressRule: AddressNameFallback),
                Group: GroupTrackingAndSimulation,
                Keywords: new[] { "abb", "robotstudio", "rapid", "virtual controller", "robot", "simulation" },
                DocSlug: "abb-robotstudio"),
            new InterfaceTypeInfo(
                Type: "shm",
                Label: "Shared memory",
                Description: "Shared memory between the IOL and other Connect instances. Writes are cross-process WriteBack — exactly one instance (the design winner, normally your Overview) owns the block and must stay running, or your signals stop updating. Interop signals appear on any other Connect under Interop:<SimulationName>/<endpoint>.",
                Defaults: new { SharedMemory = new SharedMemorySettings() },
                Signals: new SignalSchemaInfo(
                    SupportsDiscovery: false, SupportsManualAdd: true, AddressValidatable: false,
                    DirectionFromAddress: false,
                    AddressLabel: "signal name",
                    AddressHint: "Global Id of the Unity component, eg rc_TcpIpScript.STATE.IpInUse. Array elements like counter[5]. Simulation-state fields: D.<d>/M.<m>/etc. (resolved at runtime, e.g. '1.D.5' / '1.X.3').",
                    AddressExamples: new[] { "counter.value", "rc_TcpIpScript.STATE.IpInUse.bid", "rc_TcpIpScript.STATE.IpInUse.bid[2]" },
                    DataTypes: new[] { "BOOL", "BYTE", "WORD", "INT", "DWORD", "DINT", "REAL" },
                    AddressRule: AddressNameFallback),
                Group: GroupTrackingAndSimulation,
                Keywords: new[] { "shared", "memory", "ipc", "instance", "Interop" },
                DocSlug: "shared-memory"),
            new InterfaceTypeInfo(
                Type: "plcsim-advanced",
                Label: "Siemens PLCSIM Advanced",
                Description: "Siemens S7-PLCSIM Advanced virtual controller via its runtime API. Reads and writes tags of the selected instance. Windows-only at runtime.",
                Defaults: new { PlcSimAdvanced = new PlcSimAdvancedSettings() },
                Signals: new SignalSchemaInfo(
                    SupportsDiscovery: true, SupportsManualAdd: true, AddressValidatable: false,
                    DirectionFromAddress: false,
                    AddressLabel: "tag name",
                    AddressHint: "Tag name as defined in the PLC program, e.g. \"DB_Signals\".bStart.",
                    AddressExamples: new[] { "\"DB_Signals\".bStart", "\"DB_Signals\".nCounter", "Tag_1" },
                    DataTypes: new[] { "BOOL", "BYTE", "WORD", "INT", "DWORD", "DINT", "REAL", "LREAL" },
                    AddressRule: AddressNameFallback),
                Group: GroupPlcs,
                Keywords: new[] { "siemens", "plcsim", "plcsim advanced", "s7-1500", "simulation", "plc" },
                DocSlug: "plcsim-advanced"),
            new InterfaceTypeInfo(
                Type: "fmi",
                Label: "FMI (FMU co-simulation)",
                Description: "Functional Mock-up Unit in co-simulation mode. Loads an FMU and steps it with the simulation; its inputs and outputs map to signals.",
                Defaults: new { Fmi = new FmiSettings() },
                Signals: new SignalSchemaInfo(
                    SupportsDiscovery: true, SupportsManualAdd: true, AddressValidatable: false,
                    DirectionFromAddress: false,
                    AddressLabel: "variable name",
                    AddressHint: "Model variable name from the FMU's modelDescription.xml.",
                    AddressExamples: new[] { "x", "v", "der(x)" },
                    DataTypes: new[] { "REAL", "INTEGER", "BOOLEAN" },
                    AddressRule: AddressRequired),
                Group: GroupTrackingAndSimulation,
                Keywords: new[] { "fmi", "fmu", "co-simulation", "simulation", "model" }),
        };

        /// <summary>
        /// Per-type description of what a signal mapping allows, sent as a nested object in each
        /// entry. The three capability flags and DirectionFromAddress are plain booleans with no
        /// cross-checks. Three schemas set both SupportsDiscovery and SupportsManualAdd to false,
        /// and DirectionFromAddress is true for seven entries. DataTypes and AddressExamples may be
        /// empty arrays, which serialize as [] rather than null. AddressRule defaults to null when
        /// omitted, but every schema built in this file passes one. As a positional record, its
        /// parameters become public init-only properties, which is what the serializer writes.
        /// </summary>
        public sealed record SignalSchemaInfo(
            bool SupportsDiscovery,
            bool SupportsManualAdd,
            bool AddressValidatable,
            bool DirectionFromAddress,
            string AddressLabel,
            string AddressHint,
            string[] AddressExamples,
            string[] DataTypes,
            SignalAddressRuleInfo AddressRule = null);

        /// <summary>
        /// Address rule for a schema. Signals is meant to hold one of the AddressRule* constants
        /// applied to all signals. TopicModes optionally maps a topic mode to another such
        /// constant. Neither value is checked against the constants, so any string passes through
        /// to the client unchanged. TopicModes stays null except in MqttAddressRule. Under the
        /// default serializer settings, a null dictionary is still written as JSON null, so the key
        /// is always present in the output. The dictionary is mutable and shared by reference
        /// wherever this record instance is reused.
        /// </summary>
        public sealed record SignalAddressRuleInfo(
            string Signals,
            Dictionary<string, string> TopicModes = null);

        /// <summary>
        /// One picker entry. Type is the value passed to admission and is shared by presets of the
        /// same interface, so Type together with Preset identifies an entry. Every catalog entry
        /// wraps its Defaults in an anonymous object: usually a single settings instance, sometimes
        /// with extra top-level values such as UpdateCycleMs, Topics or BrokerUrl. Group defaults
        /// to an empty string and Keywords to null, though every entry sets both. DocSlug is null
        /// only on the fmi entry, and some slugs are shared, such as modbus for both Modbus types.
        /// Beta is true for five entries.
        /// </summary>
        public sealed record InterfaceTypeInfo(
            string Type,
            string Label,
            string Description,
            object Defaults,
            SignalSchemaInfo Signals,
            string Preset = null,
            bool Beta = false,
            string Group = "",
            string[] Keywords = null,
            string DocSlug = null);
    }
}

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Serialization;
using Newtonsoft.Json;

namespace dalnebex.Connect.Config
{
    /// <summary>ROS 2 (rosbridge) configuration.</summary>
    public sealed class RosSettings
    {
        /// <summary>rosbridge WebSocket URL, e.g. ws://host:9090.</summary>
        public string Url { get; set; } = "ws://localhost:9090";
        /// <summary>Bearer token if the bridge is configured for auth.</summary>
        public string? Token { get; set; }
        /// <summary>Number of robot axes.</summary>
        public int AxisCount { get; set; }
        /// <summary>
        /// Replace makes a list from the config file take the place of the initialised list.
        /// Without it, Newtonsoft would reuse that list and add the file's entries to it, so
        /// defaults would be joined to the configured items.
        /// </summary>
        [JsonProperty(ObjectCreationHandling = ObjectCreationHandling.Replace)]
        public List<RosTopicConfig> Topics { get; set; } = new();
        /// <summary>
        /// Replace makes the configured services take the place of the initial list instead of
        /// being added to it.
        /// </summary>
        [JsonProperty(ObjectCreationHandling = ObjectCreationHandling.Replace)]
        public List<RosServiceConfig> Services { get; set; } = new();
    }

    /// <summary>One ROS service (e.g. /crack).</summary>
    public sealed class RosServiceConfig
    {
        /// <summary>ROS service name, e.g. "/crack".</summary>
        public string Service { get; set; } = string.Empty;
        /// <summary>Service type, e.g. "beckhoff_msgs/srv/SetPose".</summary>
        public string ServiceType { get; set; } = string.Empty;
        /// <summary>How joint-array payload (pose) fields of the request are built: "real" or "unity".</summary>
        public string UnitMode { get; set; } = "real";
    }

    /// <summary>
    /// This describes one ROS topic binding. Mode sets the direction, and the publish timing only
    /// matters when Mode is "publish".
    /// </summary>
    public sealed class RosTopicConfig
    {
        /// <summary>ROS topic path to subscribe/publish, e.g. /joint_states.</summary>
        public string Topic { get; set; } = string.Empty;
        /// <summary>geometry_msgs/PoseStamped | sensor_msgs/JointState | std_msgs/Bool | std_msgs/Int32</summary>
        public string MessageType { get; set; } = string.Empty;
        /// <summary>"publish" (Unity -> ROS) or "subscribe" (ROS -> Unity).</summary>
        public string Mode { get; set; } = "subscribe";
        /// <summary>Minimum ms between outgoing messages (rosbridge throttle_rate). 0 = unthrottled.</summary>
        public int ThrottleRateMs { get; set; } = 0;
        /// <summary>Queue length of the pending messages.</summary>
        public int QueueLength { get; set; } = 1;
        /// <summary>true = only publish on change; false = periodically publish by configured cycle time.</summary>
        public bool PublishOnChange { get; set; } = false;
        /// <summary>Publish cycle in ms when PublishOnChange == false.</summary>
        public int PublishIntervalMs { get; set; } = 100;
        /// <summary>Unit scheme: "real" = import values verbatim, "unity" = convert radians to the target unit.</summary>
        public string UnitMode { get; set; } = "real";
        /// <summary>JointState joint filter / export order.</summary>
        [JsonProperty(ObjectCreationHandling = ObjectCreationHandling.Replace)]
        public List<string> JointNames { get; set; } = new();
    }

    /// <summary>
    /// This describes one MQTT topic with the signals that are carried on it.
    /// </summary>
    public sealed class MqttTopicConfig
    {
        public string Topic { get; set; } = string.Empty;
        /// <summary>"publish" (Unity -> MQTT subscribers) or "subscribe" (MQTT -> Unity).</summary>
        public string Mode { get; set; } = "subscribe";
        /// <summary>
        /// In MQTT, QoS 1 is at-least-once delivery, so a receiver can get the same message more
        /// than once.
        /// </summary>
        public int Qos { get; set; } = 1;
        /// <summary>
        /// Retained messages are kept by the broker per topic, so a new subscriber gets the last
        /// published value straight away.
        /// </summary>
        public bool Retained { get; set; } = true;
        /// <summary>"typed" (scalar payload per signal) or "binary" (MqttSignalMessage envelope).</summary>
        public string Encoding { get; set; } = "typed";
        /// <summary>Publish cycle in ms.</summary>
        public int PublishIntervalMs { get; set; } = 100;
        /// <summary>
        /// Replace keeps a reused settings object from collecting signals from an earlier load.
        /// </summary>
        [JsonProperty(ObjectCreationHandling = ObjectCreationHandling.Replace)]
        public List<SignalConfig> Signals { get; set; } = new();
    }

    /// <summary>
    /// This describes one signal. The meaning of ProtocolAddress depends on the interface that owns
    /// the signal.
    /// </summary>
    public sealed class SignalConfig
    {
        public string Name { get; set; } = string.Empty;
        /// <summary>Protocol-specific address: TwinCAT symbol, Modbus address, OPC UA node id, ROS topic...</summary>
        public string ProtocolAddress { get; set; } = string.Empty;
        /// <summary>Signal type code: BOOL, INT, DINT, UDINT, UINT, BYTE, WORD, LINT, ULINT,
        /// FLOAT, DOUBLE, STRING, POSE, AXIS.</summary>
        public string Type { get; set; } = string.Empty;
        public string DataType { get; set; } = string.Empty;
        public string Comment { get; set; } = string.Empty;
        /// <summary>Subscribe to the signal's value.</summary>
        public bool SubscribeValue { get; set; } = true;
        /// <summary>Record the signal value.</summary>
        public bool Record { get; set; }
        /// <summary>Poll the value.</summary>
        public bool PollValue { get; set; }
        /// <summary>Individual polling cycle in ms.</summary>
        public int PollCycleMs { get; set; }
    }

    /// <summary>
    /// Forwards bridge signals from one interface to another. Each rule reroutes
    /// a source-signal pattern via a topic prefix.
    /// SignalPattern is a glob ('*' wildcard) matched against signal names.
    /// </summary>
    public sealed class MirrorRule
    {
        public string Id { get; set; } = string.Empty;
        /// <summary>
        /// A rule read without an Enabled key is active.
        /// </summary>
        public bool Enabled { get; set; } = true;
        public string SourceInterfaceId { get; set; } = string.Empty;
        public string TargetInterfaceId { get; set; } = string.Empty;
        /// <summary>
        /// The default "*" matches every signal name, so a rule without a pattern mirrors all
        /// signals of the source interface.
        /// </summary>
        public string SignalPattern { get; set; } = "*";
        /// <summary>Local target prefix, e.g. "/unity/mirror" (ROS) or "tc/mirror/" (TwinCAT).</summary>
        public string TopicPrefix { get; set; } = string.Empty;
    }

    /// <summary>Signal-to-signal 1:1 mapping with optional value conversion.</summary>
    [JsonObject(ItemNullValueHandling = NullValueHandling.Ignore)]
    public sealed class SignalMapping
    {
        /// <summary>
        /// A mapping read without an Enabled key is active.
        /// </summary>
        public bool Enabled { get; set; } = true;
        public string SourceSignal { get; set; } = string.Empty;
        public string DestSignal { get; set; } = string.Empty;
        /// <summary>
        /// Coercion is not nullable, so ClearConversion and the null-skipping rules do not apply to
        /// it.
        /// </summary>
        public MappingCoercion Coercion { get; set; }

        /// <summary>
        /// These attributes are given for both Newtonsoft and System.Text.Json, so either
        /// serializer writes the enum name and not its number. With System.Text.Json an unset
        /// override is left out, and an absent key reads back as null.
        /// </summary>
        [JsonConverter(typeof(Newtonsoft.Json.Converters.StringEnumConverter))]
        [System.Text.Json.Serialization.JsonConverter(typeof(System.Text.Json.Serialization.JsonStringEnumConverter))]
        [System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
        public dalnebex.Conversion.SignalConnectorMode? Mode { get; set; }

        [JsonConverter(typeof(Newtonsoft.Json.Converters.StringEnumConverter))]
        [System.Text.Json.Serialization.JsonConverter(typeof(System.Text.Json.Serialization.JsonStringEnumConverter))]
        [System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
        public dalnebex.Conversion.IntCondition? Condition { get; set; }
        /// <summary>
        /// A null value here means "use the default from ConversionOptions". It is not a value of
        /// zero.
        /// </summary>
        [System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
        public int? CompareValue { get; set; }
        [System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
        public int? TrueValue { get; set; }
        [System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
        public int? FalseValue { get; set; }
        [System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
        public int? Bit { get; set; }

        [JsonConverter(typeof(Newtonsoft.Json.Converters.StringEnumConverter))]
        [System.Text.Json.Serialization.JsonConverter(typeof(System.Text.Json.Serialization.JsonStringEnumConverter))]
        [System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
        public dalnebex.Conversion.WordWidth? Width { get; set; }
        [System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
        public bool? Signed { get; set; }
        [System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
        public double? Factor { get; set; }
        [System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
        public double? Offset { get; set; }

        [JsonConverter(typeof(Newtonsoft.Json.Converters.StringEnumConverter))]
        [System.Text.Json.Serialization.JsonConverter(typeof(System.Text.Json.Serialization.JsonStringEnumConverter))]
        [System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
        public dalnebex.Conversion.RoundingMode? Rounding { get; set; }
        [System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
        public bool? Invert { get; set; }

        /// <summary>Resolves the nullable overrides over ConversionOptions.Defaults.</summary>
        public dalnebex.Conversion.ConversionOptions ToConversionOptions()
        {
            // A null override keeps the value from Defaults, so a mapping with every override null
            // gives the Defaults values. Setting only Factor = 2 changes Factor and leaves the
            // rest as in Defaults.
            var options = dalnebex.Conversion.ConversionOptions.Defaults;
            if (Mode.HasValue) options.Mode = Mode.Value;
            if (Condition.HasValue) options.Condition = Condition.Value;
            if (CompareValue.HasValue) options.CompareValue = CompareValue.Value;
            if (TrueValue.HasValue) options.TrueValue = TrueValue.Value;
            if (FalseValue.HasValue) options.FalseValue = FalseValue.Value;
            if (Bit.HasValue) options.Bit = Bit.Value;
            if (Width.HasValue) options.Width = Width.Value;
            if (Signed.HasValue) options.Signed = Signed.Value;
            if (Factor.HasValue) options.Factor = Factor.Value;
            if (Offset.HasValue) options.Offset = Offset.Value;
            if (Rounding.HasValue) options.Rounding = Rounding.Value;
            if (Invert.HasValue) options.Invert = Invert.Value;
            return options;
        }

        /// <summary>Sets ALL conversion overrides back to null (identity).</summary>
        internal void ClearConversion()
        {
            // After this, ToConversionOptions returns only Defaults values. Coercion, Enabled and
            // both signal names are left as they are.
            Mode = null;
            Condition = null;
            CompareValue = null;
            TrueValue = null;
            FalseValue = null;
            Bit = null;
            Width = null;
            Signed = null;
            Factor = null;
            Offset = null;
            Rounding = null;
            Invert = null;
        }

        /// <summary>Copy with new endpoints, conversion intact.</summary>
        public SignalMapping WithSignals(string sourceSignal, string destSignal)
        {
            // MemberwiseClone is shallow. The value-typed and nullable overrides are copied, and
            // reference-typed members refer to the same objects as the original. Only the two
            // endpoints are then replaced.
            var copy = (SignalMapping)MemberwiseClone();
            copy.SourceSignal = sourceSignal;
            copy.DestSignal = destSignal;
            return copy;
        }
    }

    /// <summary>Accepts any capitalization like "TRACE"; anything unknown = High.</summary>
    public sealed class PerformanceLevelConverter : JsonConverter<PerformanceLevel>
    {
        /// <summary>
        /// existingValue is ignored, so a present token always replaces the current value.
        /// </summary>
        public override PerformanceLevel ReadJson(JsonReader reader, Type objectType, PerformanceLevel existingValue, bool hasExistingValue, JsonSerializer serializer)
        {
            // Only a string token is parsed, so a JSON number, boolean or null reads as High. A
            // numeric string like "7" passes TryParse even when no member has that value, so
            // IsDefined is what rejects it and the result becomes High.
            return reader.TokenType == JsonToken.String &&
                   Enum.TryParse((string?)reader.Value, ignoreCase: true, out PerformanceLevel pl) &&
                   Enum.IsDefined(pl)
                ? pl
                : PerformanceLevel.High;
        }

        public override void WriteJson(JsonWriter writer, PerformanceLevel value, JsonSerializer serializer)
        {
            // This writes the member name, so a defined value reads back unchanged. An undefined
            // value is written as its number string, which ReadJson then turns into High.
            writer.WriteValue(value.ToString());
        }
    }

    /// <summary>Authentication for a REST API interface. None for open endpoints.</summary>
    public sealed class RestApiAuth
    {
        /// <summary>
        /// The default is the zero member of RestApiAuthKind.
        /// </summary>
        public RestApiAuthKind Kind { get; set; }
        /// <summary>OAuth2 token endpoint, e.g. https://host/oauth/v2/realms/<realm>/protocol/openid-connect/token.</summary>
        public string TokenUrl { get; set; } = string.Empty;
        public string ClientId { get; set; } = string.Empty;
        public string ClientSecret { get; set; } = string.Empty;
        /// <summary>Space separated scopes, e.g. "robot:application:read". Optional.</summary>
        public string? Scope { get; set; }
    }

    /// <summary>
    /// Settings of a REST API interface.
    /// </summary>
    public sealed class RestApiSettings
    {
        public string BaseUrl { get; set; } = string.Empty;
        public RestApiAuth Auth { get; set; } = new RestApiAuth();
        /// <summary>Host allowlist.</summary>
        public List<string> Allow { get; set; } = new List<string>();
        /// <summary>
        /// 30 s per request. MaxResponseMb is in megabytes, so 50 means 50 MB.
        /// </summary>
        public int TimeoutSec { get; set; } = 30;
        public int MaxResponseMb { get; set; } = 50;
    }

    /// <summary>
    /// The regex lists use Replace, so the configured patterns take the place of the initial lists
    /// instead of adding to them.
    /// </summary>
    public sealed class TwinCatSettings
    {
        /// <summary>Direct connection or via the TwinCAT router.</summary>
        public TwinCatUpdateMode Mode { get; set; }
        /// <summary>Controller AMS net id.</summary>
        public string NetId { get; set; } = string.Empty;
        /// <summary>ADS port of the PLC runtime.</summary>
        public int AdsPort { get; set; } = 851;
        /// <summary>IP address of the target.</summary>
        public string TargetAddress { get; set; } = string.Empty;
        /// <summary>Controller string encoding.</summary>
        public TwinCatStringEncoding StringEncoding { get; set; }
        /// <summary>Maximum ReadWrite (SUMUP) subcommands per multi-command telegram.</summary>
        public int MaxSubCommands { get; set; } = 1000;
        /// <summary>Write all input values on start.</summary>
        public bool WriteAllInputsOnStart { get; set; } = false;
        /// <summary>Read all output values on start.</summary>
        public bool ReadAllOutputsOnStart { get; set; } = false;
        /// <summary>Use the embedded ADS router instead of a system router.</summary>
        public bool UseEmbeddedRouter { get; set; } = true;
        /// <summary>Explicit AMS net id of the embedded router. null = self-assigned.</summary>
        public string? RouterLocalNetId { get; set; }
        /// <summary>Include patterns for TwinCAT symbol names.</summary>
        [JsonProperty(ObjectCreationHandling = ObjectCreationHandling.Replace)]
        public List<string> RegExImportSignals { get; set; } = new List<string>();
        /// <summary>Patterns of symbols that imports always skip.</summary>
        [JsonProperty(ObjectCreationHandling = ObjectCreationHandling.Replace)]
        public List<string> RegExSkipSignals { get; set; } = new List<string>();
        /// <summary>Patterns that force the symbol direction to "input".</summary>
        [JsonProperty(ObjectCreationHandling = ObjectCreationHandling.Replace)]
        public List<string> RegExSymbolIsInput { get; set; } = new List<string>();
    }

    /// <summary>
    /// Port 502 is the registered Modbus TCP port. The timeout of 10000 ms is 10 s.
    /// </summary>
    public sealed class ModbusSettings
    {
        public string Host { get; set; } = string.Empty;
        public int Port { get; set; } = 502;
        public int UnitId { get; set; } = 1;
        /// <summary>
        /// 10000 ms is 10 s before a connection attempt is given up.
        /// </summary>
        public int ConnectionTimeoutMs { get; set; } = 10000;
        /// <summary>true = server mode, false = client mode (connects to <see cref="Host"/>).</summary>
        public bool IsServer { get; set; } = false;   
        /// <summary>32-bit word order across register pairs.</summary>
        public ModbusWordOrder WordOrder { get; set; }
        /// <summary>Carrier: Modbus TCP or RTU framing over TCP.</summary>
        public ModbusTransport Transport { get; set; }
        /// <summary>Optional CODESYS project import. null = none.</summary>
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        [System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
        public Codesys4ProjectSource? ProjectSource { get; set; }
    }

    /// <summary>
    /// Path defaults to empty and is not null. ModbusSettings marks a missing import by setting the
    /// whole object to null.
    /// </summary>
    public sealed class Codesys4ProjectSource { public string Path { get; set; } = string.Empty; }

    /// <summary>
    /// The timeout of 10000 ms is 10 s. An empty SymbolTable means no symbol table is given.
    /// </summary>
    public sealed class S7Settings
    {
        public int ConnectionTimeoutMs { get; set; } = 10000;
        /// <summary>Optional symbol-table XML (export of PLC tags).</summary>
        public string SymbolTable { get; set; } = string.Empty;
    }

    /// <summary>EtherNet/IP interface (CIP).</summary>
    public sealed class EthernetIpSettings
    {
        /// <summary>
        /// The default is the zero member of EipPlcType.
        /// </summary>
        public EipPlcType PlcType { get; set; }
        public string Gateway { get; set; } = string.Empty;
        /// <summary>CIP route path. Rockwell: "1,0" (backplane slot 0 + local processor). AB_ETH: "".</summary>
        public string Path { get; set; } = "1,0";
        /// <summary>
        /// 5000 ms is 5 s.
        /// </summary>
        public int TimeoutMs { get; set; } = 5000;
    }

    /// <summary>
    /// PublishIntervalMs is nullable here and is left out when writing if null. It is the only
    /// nullable interval among these settings.
    /// </summary>
    public sealed class CtrlXSettings
    {
        /// <summary>CtrlX Core address (host or IP).</summary>
        public string Address { get; set; } = string.Empty;
        /// <summary>Gateway path; "auto" resolves it.</summary>
        public string BridgePath { get; set; } = "auto";
        /// <summary>Use SSL.</summary>
        public bool UseSsl { get; set; } = false;
        /// <summary>Direct-access HTTP port.</summary>
        public int DirectPort { get; set; } = 8080;
        /// <summary>
        /// Null credentials are kept as null and not as empty strings.
        /// </summary>
        public string? Username { get; set; } = null;
        public string? Password { get; set; } = null;
        /// <summary>Periodic poll/publish cycle of the live listeners in ms.</summary>
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        [System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
        public int? PublishIntervalMs { get; set; } = null;
        /// <summary>Lifetime of a fetched token in minutes.</summary>
        public int TokenTtlMinutes { get; set; } = 10;
    }

    /// <summary>
    /// Native CtrlX Data Layer interface.
    /// </summary>
    public sealed class CtrlXDataLayerSettings
    {
        /// <summary>CtrlX Data Layer endpoint (device address or edge domain).</summary>
        public string Address { get; set; } = string.Empty;
        /// <summary>
        /// 443 is the standard HTTPS port.
        /// </summary>
        public int Port { get; set; } = 443;
        /// <summary>Optional DataLayer user; null/empty = anonymous.</summary>
        public string? Username { get; set; } = null;
        public string? Password { get; set; } = null;
        /// <summary>Accept untrusted (self-signed) TLS certificates.</summary>
        public bool AllowUntrustedCertificate { get; set; } = false;
        /// <summary>Periodic poll/publish cycle of the live listeners in ms.</summary>
        public int PublishIntervalMs { get; set; } = 100;
        /// <summary>Subscription keepalive interval in ms (default 60 s).</summary>
        public int KeepaliveIntervalMs { get; set; } = 60000;
        /// <summary>Error notification interval in ms.</summary>
        public int ErrorIntervalMs { get; set; } = 10000;
        /// <summary>Monitored item queue size.</summary>
        public int QueueSize { get; set; } = 100;
        /// <summary>Monitored item queue behaviour.</summary>
        public CtrlXQueueBehaviour QueueBehaviour { get; set; }
        /// <summary>Use the stateless subscription.</summary>
        public bool UseStatelessSubscription { get; set; } = false;
        /// <summary>Monitored item sampling interval in µs.</summary>
        public long SamplingIntervalUs { get; set; } = 0;
        /// <summary>Monitored item trigger.</summary>
        public CtrlXValueChange ValueChange { get; set; } = CtrlXValueChange.StatusValue;
        /// <summary>Browse root paths.</summary>
        [JsonProperty(ObjectCreationHandling = ObjectCreationHandling.Replace)]
        public List<string> BrowseRootPaths { get; set; } = new List<string>();
        /// <summary>Maximum monitored nodes opened during startup.</summary>
        public int MaxSubscriptionNodes { get; set; } = 500;
        /// <summary>Sustained healthy connection duration before active retry backoff is reset.</summary>
        public int StableConnectionSec { get; set; } = 30;
        /// <summary>Lifetime of a fetched token in minutes.</summary>
        public int TokenTtlMinutes { get; set; } = 10;
    }

    /// <summary>KEBA controller interface.</summary>
    public sealed class KebaSettings
    {
        /// <summary>Controller host (device address).</summary>
        public string Host { get; set; } = string.Empty;
        /// <summary>Webserver port.</summary>
        public int HttpPort { get; set; } = 80;
        /// <summary>WebSocket port.</summary>
        public int WsPort { get; set; } = 80;
        /// <summary>Webserver authentication user.</summary>
        public string? Username { get; set; } = null;
        /// <summary>
        /// Null when no webserver authentication is set.
        /// </summary>
        public string? Password { get; set; } = null;
        /// <summary>Output topic name.</summary>
        public string OutputTopicName { get; set; } = "X1OUT";
        /// <summary>Input topic name.</summary>
        public string InputTopicName { get; set; } = "X1IN";
        /// <summary>Use pattern matching for signals.</summary>
        public bool UsePatternMatching { get; set; } = true;
        /// <summary>Pattern list for output signals; "*" is a wildcard.</summary>
        [JsonProperty(ObjectCreationHandling = ObjectCreationHandling.Replace)]
        public List<string> OutputPatterns { get; set; } = new List<string> { "*_rv_*" };
        /// <summary>Pattern list for input signals; "*" is a wildcard.</summary>
        [JsonProperty(ObjectCreationHandling = ObjectCreationHandling.Replace)]
        public List<string> InputPatterns { get; set; } = new List<string> { "*_fb_*" };
        /// <summary>Only changed signals are written in the cyclic message.</summary>
        public bool UseOnChange { get; set; } = true;
        /// <summary>Import filter.</summary>
        [JsonProperty(ObjectCreationHandling = ObjectCreationHandling.Replace)]
        public List<string> ImportRootPaths { get; set; } = new List<string> { "none" };
        /// <summary>Cyclic message interval in milliseconds.</summary>
        public int CycleTimeMs { get; set; } = 20;
        /// <summary>Connection timeout in seconds.</summary>
        public double ConnectionTimeoutSeconds { get; set; } = 10.0;
    }

    /// <summary>Festo controller interface.</summary>
    public sealed class FestoSettings
    {
        /// <summary>Controller host (device address).</summary>
        public string Host { get; set; } = string.Empty;
        /// <summary>Protocol port.</summary>
        public int Port { get; set; } = 41100;
        /// <summary>Subscription-based cyclic data exchange.</summary>
        public bool UseSubscription { get; set; } = true;
        /// <summary>Subscription transfer cycle in ms.</summary>
        public int SubscriptionCycleMs { get; set; } = 100;
        /// <summary>Use HTTPS.</summary>
        public bool UseTls { get; set; } = false;
        /// <summary>Validate TLS server certificate (requires UseTls).</summary>
        public bool ValidateCertificate { get; set; } = true;
        /// <summary>User; omitted for anonymous access.</summary>
        public string? Username { get; set; } = null;
        /// <summary>
        /// Null means anonymous access, together with a null Username.
        /// </summary>
        public string? Password { get; set; } = null;
        /// <summary>Connection timeout in seconds.</summary>
        public double ConnectionTimeoutSeconds { get; set; } = 10.0;
    }

    /// <summary>
    /// Yaskawa robot controller simulation bridge.
    /// </summary>
    public sealed class YaskawaSettings
    {
        /// <summary>Controller host (device address).</summary>
        public string Address { get; set; } = "172.17.16.22";
        /// <summary>MotoPlus TCP port.</summary>
        public int Port { get; set; } = 10040;
        /// <summary>Controlled axis count (0-8).</summary>
        public int AxisCount { get; set; } = 6;
        /// <summary>Calibrated pulses per degree per axis; one finite value greater than 0 per axis.
        /// </summary>
        [JsonProperty(ObjectCreationHandling = ObjectCreationHandling.Replace)]
        public List<double> PulsesPerDegree { get; set; } = new List<double>();
        /// <summary>Receive timeout in ms.</summary>
        public int TimeoutMs { get; set; } = 1500;

        /// <summary>Error text for an invalid axis configuration; null when valid.</summary>
        internal string? AxisCalibrationError
        {
            // The checks run in order and the first failure is returned, so only one message is
            // reported at a time.
            get
            {
                // The range is checked before the list so that an out-of-range count gives the
                // range message. For example, AxisCount 9 gives the range error even when nine
                // values are present.
                if (AxisCount < 0 || AxisCount > 8)
                    return "AxisCount must be between 0 and 8.";
                // A null list is reported the same way as a wrong count. AxisCount 0 with an empty
                // list passes this check.
                if (PulsesPerDegree == null || PulsesPerDegree.Count != AxisCount)
                    return "PulsesPerDegree needs one value per axis.";
                // NaN, infinities, zero and negative values are rejected. Any on an empty list is
                // false, so zero axes give null, which means valid.
                return PulsesPerDegree.Any(p => !double.IsFinite(p) || p <= 0)
                    ? "PulsesPerDegree values must be finite and greater than 0."
                    : null;
            }
        }
    }

    /// <summary>
    /// Stäubli robot controller simulation bridge.
    /// </summary>
    public sealed class StaubliSettings
    {
        /// <summary>Controller host (device address).</summary>
        public string Address { get; set; } = "172.17.16.22";
        /// <summary>TCP port.</summary>
        public int Port { get; set; }
        /// <summary>Axis count (0-6).</summary>
        public int AxisCount { get; set; } = 6;
        /// <summary>Robot index.</summary>
        public int RobotIndex { get; set; }
        /// <summary>Login user.</summary>
        public string? Username { get; set; } = null;
        /// <summary>Login password.</summary>
        public string? Password { get; set; } = null;
        /// <summary>Receive timeout in ms.</summary>
        public int TimeoutMs { get; set; } = 1500;

        /// <summary>Error text for an invalid axis count; null when valid.</summary>
        internal string? AxisCountError => AxisCount < 0 || AxisCount > 6 ? "AxisCount must be between 0 and 6." : null;
    }
}

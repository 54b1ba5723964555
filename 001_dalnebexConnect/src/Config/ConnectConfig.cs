/*
 * Configuration model that both Newtonsoft.Json and System.Text.Json read and write, so each
 * serialization rule appears as a pair of attributes, one per library. The root object holds
 * feature switches, ports, origin lists and nested sections for the viewer, updates, WebSocket
 * publishing and InfluxDB. A list of named profiles repeats the interface, mirror and mapping
 * lists the root also holds. Collections and nested sections are created by initializers, so a
 * freshly constructed object has no null lists or sections.
 */
using System.Collections.Generic;
using dalnebex.Connect.Core;
using NJ = Newtonsoft.Json;
using STJ = System.Text.Json.Serialization;

namespace dalnebex.Connect.Config;

public sealed partial class ConnectConfig
{
    public int ConfigRevision { get; set; }

    public DocumentKey WebDocument { get; set; }

    public int? SchemaVersion { get; set; }

    public bool AiPromptAllowed { get; set; }

    public bool CadLiveEnabled { get; set; }

    public string SolidCraftExePath { get; set; }

    public bool McpClientRemoteAllowed { get; set; }

    public bool DevRemoteAllowed { get; set; }

    public bool AlwaysAllowLocalAgents { get; set; }

    public string AlwaysAllowLocalAgentsVersion { get; set; }

    public bool FirstRunCompleted { get; set; }

    public string ActiveProfile { get; set; }

    /// <summary>
    /// Both libraries leave this key out of written JSON while it is null.
    /// </summary>
    [NJ.JsonProperty(NullValueHandling = NJ.NullValueHandling.Ignore)]
    [STJ.JsonIgnore(Condition = STJ.JsonIgnoreCondition.WhenWritingNull)]
    public string ActiveProfileRef { get; set; }

    public InfluxDbConfig InfluxDb { get; set; }

    /// <summary>
    /// Newtonsoft goes through the custom converter, while System.Text.Json writes the enum member
    /// name as a string.
    /// </summary>
    [NJ.JsonConverter(typeof(PerformanceLevelConverter))]
    [STJ.JsonConverter(typeof(STJ.JsonStringEnumConverter))]
    public PerformanceLevel Performance { get; set; } = PerformanceLevel.High;

    /// <summary>
    /// Replace makes Newtonsoft assign a new list from the JSON array instead of adding items to
    /// the list the initializer already created, so reading into an existing instance does not
    /// stack entries. The same reasoning applies to every list below that carries this attribute.
    /// </summary>
    [NJ.JsonProperty(ObjectCreationHandling = NJ.ObjectCreationHandling.Replace)]
    public List<InterfaceConfig> Interfaces { get; set; } = new List<InterfaceConfig>();

    public WebSocketConfig WebSocket { get; set; } = new WebSocketConfig();

    public ViewerServiceConfig ViewerService { get; set; } = new ViewerServiceConfig();

    public bool McpEnabled { get; set; } = true;

    public bool McpAllowWrite { get; set; } = true;

    /// <summary>
    /// The default host is the IPv4 loopback address, so only the local machine is reached unless
    /// the host is changed.
    /// </summary>
    public string CadLiveHost { get; set; } = "127.0.0.1";

    public int CadLivePort { get; set; } = 7881;

    public bool SolidCraftEnabled { get; set; } = true;

    public int SolidCraftPort { get; set; } = 7879;

    public bool SolidCraftAutoStart { get; set; } = true;

    [NJ.JsonProperty(ObjectCreationHandling = NJ.ObjectCreationHandling.Replace)]
    public List<string> PairedBridgeOrigins { get; set; } = new List<string>();

    [NJ.JsonProperty(ObjectCreationHandling = NJ.ObjectCreationHandling.Replace)]
    public List<string> DeniedBridgeOrigins { get; set; } = new List<string>();

    [NJ.JsonProperty(ObjectCreationHandling = NJ.ObjectCreationHandling.Replace)]
    public List<string> AllowedOrigins { get; set; } = new List<string>();

    [NJ.JsonProperty(ObjectCreationHandling = NJ.ObjectCreationHandling.Replace)]
    public List<MirrorRule> Mirrors { get; set; } = new List<MirrorRule>();

    [NJ.JsonProperty(ObjectCreationHandling = NJ.ObjectCreationHandling.Replace)]
    public List<SignalMapping> Mappings { get; set; } = new List<SignalMapping>();

    [NJ.JsonProperty(ObjectCreationHandling = NJ.ObjectCreationHandling.Replace)]
    public List<ConnectProfile> Profiles { get; set; } = new List<ConnectProfile>();

    public UpdateSettings Update { get; set; } = new UpdateSettings();
}

/// <summary>
/// Settings for the viewer service, mostly stored as plain values; Performance here is a free
/// string rather than the enum used on the root object.
/// </summary>
public sealed class ViewerServiceConfig
{
    public bool Enabled { get; set; }

    public string Project { get; set; }

    public string Document { get; set; }

    public string BrowserPath { get; set; }

    public string Performance { get; set; }

    public bool TrustProjectCode { get; set; }

    public bool DisableSandbox { get; set; }

    /// <summary>
    /// Alias for Enabled that neither serializer sees: setting it changes Enabled, and only Enabled
    /// appears in the JSON.
    /// </summary>
    [NJ.JsonIgnore]
    [STJ.JsonIgnore]
    public bool EnableAutostart
    {
        get => Enabled;
        set => Enabled = value;
    }
}

public sealed class UpdateSettings
{
    public bool Enabled { get; set; } = true;

    public string Channel { get; set; } = "";
}

/// <summary>
/// A named set of interfaces, mirrors and mappings with its own revision number; its lists follow
/// the same Replace rule as the root's.
/// </summary>
public sealed class ConnectProfile
{
    public int ConfigRevision { get; set; }

    public string Model { get; set; }

    /// <summary>
    /// Left out of written JSON when null, as with ActiveProfileRef on the root.
    /// </summary>
    [NJ.JsonProperty(NullValueHandling = NJ.NullValueHandling.Ignore)]
    [STJ.JsonIgnore(Condition = STJ.JsonIgnoreCondition.WhenWritingNull)]
    public string Ref { get; set; }

    public string Name { get; set; } = "";

    [NJ.JsonProperty(ObjectCreationHandling = NJ.ObjectCreationHandling.Replace)]
    public List<InterfaceConfig> Interfaces { get; set; } = new List<InterfaceConfig>();

    [NJ.JsonProperty(ObjectCreationHandling = NJ.ObjectCreationHandling.Replace)]
    public List<MirrorRule> Mirrors { get; set; } = new List<MirrorRule>();

    [NJ.JsonProperty(ObjectCreationHandling = NJ.ObjectCreationHandling.Replace)]
    public List<SignalMapping> Mappings { get; set; } = new List<SignalMapping>();
}

public sealed class WebSocketConfig
{
    public int Port { get; set; } = 5100;

    public int PublishIntervalMs { get; set; } = 10;
}

/// <summary>
/// InfluxDB export settings; the section is off by default and starts with an empty token and
/// project.
/// </summary>
public sealed class InfluxDbConfig
{
    public bool Enabled { get; set; }

    public string Url { get; set; } = "http://localhost:8086";

    public string Token { get; set; } = "";

    public string Org { get; set; } = "default";

    public string Project { get; set; } = "";

    /// <summary>
    /// Default numeric limits are 65536 channel slots, batches of 500, a 1000 flush interval, and
    /// 100 and 5000 as minimum and maximum intervals.
    /// </summary>
    public int ChannelCapacity { get; set; } = 65536;

    public int BatchSize { get; set; } = 500;

    public int FlushIntervalMs { get; set; } = 1000;

    public double FloatDeadbandPercent { get; set; } = 0.5;

    public int MinIntervalMs { get; set; } = 100;

    public int MaxIntervalMs { get; set; } = 5000;
}

/*
 * Holds one interface entry of the configuration as plain settable properties read through
 * Newtonsoft.Json. Common fields (identity, type, enabling, timing, signals, topics and connection
 * values) sit beside nullable per-protocol settings blocks. Nothing here chooses a block; that is
 * left to the code that reads Type.
 */
using System.Collections.Generic;
using NJ = Newtonsoft.Json;

namespace dalnebex.Connect.Config;

/// <summary>One configured interface: the worker type, its cycle, its signals and the settings block of its protocol.</summary>
public sealed class InterfaceConfig
{
    /// <summary>
    /// Id and Type default to empty strings, so an absent key still yields a non-null string.
    /// </summary>
    public string Id { get; set; } = string.Empty;

    public string Name { get; set; }

    /// <summary>Catalog type id, compared case-insensitively.</summary>
    public string Type { get; set; } = string.Empty;

    public bool Enabled { get; set; } = true;

    public bool AllowWebToPlc { get; set; }

    /// <summary>
    /// UpdateCycleMs and ReconnectDelaySec both default to 10 when their keys are absent.
    /// </summary>
    public int UpdateCycleMs { get; set; } = 10;

    public int ReconnectDelaySec { get; set; } = 10;

    /// <summary>Seconds between re-sends of unchanged writes; 0 = off (0..3600).</summary>
    public int WriteRefreshSec { get; set; }

    /// <summary>
    /// Replace makes Newtonsoft assign a fresh list from the JSON; under its default handling it
    /// would reuse the existing list and add to it.
    /// </summary>
    [NJ.JsonProperty(ObjectCreationHandling = NJ.ObjectCreationHandling.Replace)]
    public List<SignalConfig> Signals { get; set; } = new List<SignalConfig>();

    /// <summary>
    /// The MQTT topics follow the same replace rule as the signals.
    /// </summary>
    [NJ.JsonProperty(ObjectCreationHandling = NJ.ObjectCreationHandling.Replace)]
    public List<MqttTopicConfig> Topics { get; set; } = new List<MqttTopicConfig>();

    public string BrokerUrl { get; set; }

    public string Endpoint { get; set; }

    public int MaxNumberOfNodesPerSubscription { get; set; }

    public double SubscriptionPublishingIntervall { get; set; }

    public uint MaxNotificationsPerPublish { get; set; }

    public string IpAddress { get; set; }

    public int? Rack { get; set; }

    public int? Slot { get; set; }

    /// <summary>
    /// Each protocol block stays null unless the configuration supplies it.
    /// </summary>
    public AbbRobotStudioSettings? AbbRobotStudio { get; set; }
    public CtrlXSettings? CtrlX { get; set; }
    public CtrlXDataLayerSettings? CtrlXDataLayer { get; set; }
    public DTrackSettings? DTrack { get; set; }
    public DensoSettings? Denso { get; set; }
    public EthernetIpSettings? EthernetIp { get; set; }
    public FanucSettings? Fanuc { get; set; }
    public FestoSettings? Festo { get; set; }
    public FmiSettings? Fmi { get; set; }
    public IgusRebelSettings? IgusRebel { get; set; }
    public KebaSettings? Keba { get; set; }
    public KukaSettings? Kuka { get; set; }
    public KukaRsiSettings? KukaRsi { get; set; }
    public MitsubishiSettings? Mitsubishi { get; set; }
    public ModbusSettings? Modbus { get; set; }
    public NatNetSettings? NatNet { get; set; }
    public PlcSimAdvancedSettings? PlcSimAdvanced { get; set; }
    public PviSettings? Pvi { get; set; }
    public RestApiSettings? RestApi { get; set; }
    public RoboDkSettings? RoboDk { get; set; }
    public RosSettings? Ros { get; set; }
    public S7Settings? S7 { get; set; }
    public SharedMemorySettings? SharedMemory { get; set; }
    public StaubliSettings? Staubli { get; set; }
    public TwinCatSettings? TwinCat { get; set; }
    public UdpSettings? Udp { get; set; }
    public UniversalRobotsSettings? UniversalRobots { get; set; }
    public WandelbotsNovaSettings? WandelbotsNova { get; set; }
    public WebSocketRealtimeSettings? WebSocketRealtime { get; set; }
    public WinmodY200Settings? WinmodY200 { get; set; }
    public YaskawaSettings? Yaskawa { get; set; }
}

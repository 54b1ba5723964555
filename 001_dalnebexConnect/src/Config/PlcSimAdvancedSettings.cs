using Newtonsoft.Json;

namespace dalnebex.Connect.Config;

/// <summary>
/// Advanced option block for SiemensPlcSim. Embedded in Config.SimulationOptions.PlcSimAdvanced.
/// </summary>
public sealed class PlcSimAdvancedSettings
{
    /// <summary>Default remote port for PLCSim Advanced.</summary>
    public const ushort DefaultRemotePort = 50000;

    /// <summary>Instance name (default "PLCSIM").</summary>
    public string InstanceName { get; set; } = "PLCSIM";

    /// <summary>Optional remote TCP address. Empty = local PLCSim instance.</summary>
    public string RemoteAddress { get; set; } = "";

    /// <summary>Override for the PLCSim Advanced API install path. Empty = registry-derived.</summary>
    public string ApiPathOverride { get; set; } = "";

    /// <summary>Optional DB prefix to restrict import to a subset of the PLC.</summary>
    public string DataBlockFilter { get; set; } = "";

    /// <summary>Import only signals classified as HMI tags.</summary>
    public bool HmiTagsOnly { get; set; } = false;

    /// <summary>Regex whitelist of signals to import.</summary>
    [JsonProperty(ObjectCreationHandling = ObjectCreationHandling.Replace)]
    public List<string> RegExImportSignals { get; set; } = new List<string>();

    /// <summary>Regex blacklist of signals to skip.</summary>
    [JsonProperty(ObjectCreationHandling = ObjectCreationHandling.Replace)]
    public List<string> RegExSkipSignals { get; set; } = new List<string>();

    /// <summary>Regex that forces direction=Input for matched signals.</summary>
    [JsonProperty(ObjectCreationHandling = ObjectCreationHandling.Replace)]
    public List<string> RegExSymbolIsInput { get; set; } = new List<string>();

    /// <summary>When true, ask PLCSim Advanced to start the instance if not already running.</summary>
    public bool EnsureRunning { get; set; } = false;
}

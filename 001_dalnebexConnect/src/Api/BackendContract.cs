using dalnebex.Connect.Config;

namespace dalnebex.Connect.Api;

/// <summary>Routes and body keys of the configuration API (<see cref="ConfigEndpoints"/>).</summary>
public static class BackendContract
{
    public const string ConfigPath = "/api/config";
    public const string MirrorsPath = "/api/config/mirrors";
    public const string MappingsPath = "/api/config/mappings";
    public const string ConfigResyncPath = "/api/config/resync";
    public const string PerformancePath = "/api/config/performance";

    public const string InterfacesPath = "/api/interfaces";
    /// <summary>
    /// Built by concatenation, for example InterfaceRestartPath is "/api/interfaces/{id}/restart".
    /// </summary>
    public const string InterfacePath = InterfacesPath + "/{id}";
    public const string InterfaceAllowWebToPlcPath = InterfacePath + "/allow-web-to-plc";
    public const string InterfaceRestartPath = InterfacePath + "/restart";
    public const string InterfaceResyncPath = InterfacePath + "/resync";

    /// <summary>Body key of the performance level; its values are the <see cref="PerformanceLevel"/> names.</summary>
    public const string Schema = "performance";
    /// <summary>
    /// These values come from the enum member names, so renaming a PerformanceLevel member changes
    /// the accepted wire value.
    /// </summary>
    public const string SchemaSlim = nameof(PerformanceLevel.Low);
    public const string SchemaSlimV2 = nameof(PerformanceLevel.High);
    public const string SchemaSlimV3 = nameof(PerformanceLevel.Realtime);
}

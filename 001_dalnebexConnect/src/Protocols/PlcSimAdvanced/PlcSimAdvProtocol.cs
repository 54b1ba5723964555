/*
 * Defines the seam to the PLC simulation runtime API. It can connect remotely, attach to an
 * instance, power on and run, browse tags and read or write in batches, with events for
 * configuration, state changes and runtime-manager loss. A factory delegate builds the API from
 * settings and reports success through a bool plus a reason string. The bridge contract names the
 * API assembly and its file, and a clock interface lets timing come from outside.
 */
using System.Net;
using System.Text.Json;

namespace dalnebex.Connect.Protocols.PlcSimAdvanced;

/// <summary>
/// Invalid is the zero value in both enums, so an unset area or state reads as Invalid.
/// </summary>
public enum PlcSimArea { Invalid, Input, Marker, Output, Counter, Timer, DataBlock }
public enum PlcSimOperatingState { Invalid, Off, Booting, Stop, Startup, Run, Freeze, ShuttingDown, Hold }

public interface IPlcSimAdvApi : IDisposable
{
    string ApiVersion { get; }
    bool IsRuntimeManagerAvailable();
    void ConnectRemote(IPAddress address, ushort port);
    void Attach(string instanceName);
    PlcSimOperatingState GetOperatingState();
    void PowerOnAndRun(TimeSpan timeout);
    IReadOnlyList<PlcSimTagInfo> BrowseTags(bool hmiOnly, string dataBlockFilter);
    void ReadBatch(PlcSimBatch batch);
    void WriteBatch(PlcSimBatch batch);
    event Action? SoftwareConfigurationChanged;
    event Action<PlcSimOperatingState>? OperatingStateChanged;
    event Action? RuntimeManagerLost;
}

/// <summary>Time source for the adapter's timing.</summary>
internal interface IPlcSimClock
{
    long GetTimestamp();
    double TicksPerSecond { get; }
    Task DelayAsync(TimeSpan delay, CancellationToken ct);
}

public static class PlcSimAdvApiBridgeContract
{
    public const string ApiAssemblyName = "Siemens.Simatic.Simulation.Runtime.Api.x64";
    /// <summary>
    /// ApiFileName is the assembly name with ".dll" appended, joined at compile time from the
    /// constant above.
    /// </summary>
    public const string ApiFileName = ApiAssemblyName + ".dll";
}

internal delegate bool PlcSimApiFactory(dalnebex.Connect.Config.PlcSimAdvancedSettings settings, out IPlcSimAdvApi? api, out string reason);

/// <summary>Mirror of the API's primitive data types.</summary>
public enum PlcSimPrimitiveType
{
    Unspecific, Struct, Bool, Int8, Int16, Int32, Int64,
    UInt8, UInt16, UInt32, UInt64, Float, Double, Char, WChar,
}

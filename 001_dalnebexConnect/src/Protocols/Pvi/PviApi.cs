/*
 * Declares the PVI runtime surface: the IPviApi interface, the enums its calls exchange, a creator
 * delegate, and small categorisations for errors and uploads. ConnectCpu returns a CPU handle that
 * the variable, task and upload calls take. The variable calls return handles that are later used
 * to write, activate, disconnect or remove those variables.
 */
using System.Text.Json;

namespace dalnebex.Connect.Protocols.Pvi;

public enum PviBootMode { WarmRestart, ColdRestart, Reset, Reconfig, SYSSWCopy, Diagnostics, Error, Boot, NMI, Unknown }
public enum PviCpuState { Run, Service, Stop, Undefined, Offline }
/// <summary>
/// Unknown is the zero value. The uppercase entries after Date are separate members, so WORD and
/// UInt16, for example, are distinct values.
/// </summary>
public enum PviDataType
{
    Unknown,
    Boolean, SByte, Int16, Int32, Int64, Byte, UInt16, UInt32, UInt64,
    Single, Double, TimeSpan, DateTime, String, Structure, WString,
    TimeOfDay,
    Date,
    WORD, DWORD, Data, LWORD, UInt8, TOD, DT,
}

public enum PviLicenceState { Undefined, Trial, Runtime, Locked }
public enum PviLineKind { Ansl, Ina2000 }
public enum PviObjectKind { Service, Cpu, Task, Variable }

/// <summary>
/// The PVI runtime surface this protocol uses.
/// </summary>
public interface IPviApi : IDisposable
{
    /// <summary>
    /// Initialize is the only member that takes a sink, and the sink receives PviEvent values.
    /// </summary>
    void Initialize(Action<PviEvent> sink);
    void ConnectService(string serviceName);
    void DisconnectService();
    int UpdateLicenceInfo();
    PviLicenceState LicenceState { get; }
    string GetErrorText(int errorCode);
    PviCpuHandle ConnectCpu(string cpuName, PviCpuConnection connection);
    void DisconnectCpu(PviCpuHandle cpu);
    void RemoveCpu(PviCpuHandle cpu);
    int UpdateCpuInfo(PviCpuHandle cpu);
    /// <summary>
    /// The refresh time is set per variable and can be changed later through SetRefreshTime. active
    /// defaults to true, and SetActive can toggle it afterwards.
    /// </summary>
    PviVariableHandle CreateReadVariable(PviCpuHandle cpu, PviScope scope, string name, int refreshTimeMs, bool active = true);
    /// <summary>
    /// Write variables take a leaf path and have no refresh time or active flag.
    /// </summary>
    PviVariableHandle CreateWriteVariable(PviCpuHandle cpu, PviScope scope, string leafPath);
    void SetActive(PviVariableHandle variable, bool active);
    void SetRefreshTime(PviVariableHandle variable, int refreshTimeMs);
    void WriteLeaf(PviVariableHandle variable, PviValue value);
    /// <summary>
    /// Disconnecting and removing are two separate calls, for variables as well as for CPUs.
    /// </summary>
    void DisconnectVariable(PviVariableHandle variable);
    void RemoveVariable(PviVariableHandle variable);
    /// <summary>
    /// The three upload calls match the three PviUploadKind values, which name which finished
    /// transfer a result answers.
    /// </summary>
    void UploadModules(PviCpuHandle cpu);
    void UploadTasks(PviCpuHandle cpu);
    void UploadVariables(PviCpuHandle cpu, PviScope scope);
    PviTaskHandle ConnectTask(PviCpuHandle cpu, PviScope scope);
}

/// <summary>Factory seam for the PVI runtime.</summary>
public delegate bool PviApiCreator(string? apiPathOverride, out IPviApi? api, out string reason);

/// <summary>
/// Error taxonomy for the control's one-line error text.
/// </summary>
internal enum PviErrorCategory { Other, ConnectionLost, LicenceOrManager, VariableNotFound, NotWritable, TypeMismatch }

/// <summary>Which upload a finished transfer answers.</summary>
public enum PviUploadKind { Modules, Tasks, Variables }

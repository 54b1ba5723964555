// Stand-in for the Siemens PLCSIM Advanced runtime API (Siemens.Simatic.Simulation.Runtime.Api.x64; a vendor
// library, not served by NuGet). Only the members dalnebex Connect calls, over an in-memory image of simulated
// instances (operating state and tag table). Built as its own x64 assembly under the vendor's assembly name, so the
// gateway finds it the way it finds the vendor's: SiemensApiLocator validates it, SiemensApiResolver loads it.
using System.Text.RegularExpressions;

namespace Siemens.Simatic.Simulation.Runtime
{
    public delegate void Delegate_Void();
    public delegate void Delegate_SoftwareConfigurationChanged(IInstance sender, DateTime time);
    public delegate void Delegate_II_EREC_DT_EOS_EOS(IInstance sender, ERuntimeErrorCode errorCode, DateTime time, EOperatingState previous, EOperatingState current);

    /// <summary>Operating states of a simulated instance.</summary>
    public enum EOperatingState { InvalidOperatingState, Off, Booting, Stop, Startup, Run, Freeze, ShuttingDown, Hold }

    /// <summary>Memory areas a tag lives in.</summary>
    public enum EArea { InvalidArea, Input, Marker, Output, Counter, Timer, DataBlock }

    /// <summary>Primitive data types of a tag value.</summary>
    public enum EPrimitiveDataType { Unspecific, Struct, Bool, Int8, Int16, Int32, Int64, UInt8, UInt16, UInt32, UInt64, Float, Double, Char, WChar }

    /// <summary>Result codes of the runtime (the ones this stand-in raises).</summary>
    public enum ERuntimeErrorCode
    {
        Ok = 0, WarningAlreadyExists = 18, InvalidOperatingState = -39, TypeMismatch = -29, ApiNotInitialized = -17,
        InstanceNotRunning = -14, ConnectionError = -10, WrongArgument = -8, DoesNotExist = -4,
    }

    /// <summary>Which areas <see cref="IInstance.UpdateTagList"/> lists: inputs/outputs/markers, or those plus data blocks.</summary>
    public enum ETagListDetails { None = 0, IO = 1, M = 2, IOM = 3, CT = 4, IOMCT = 7, DB = 8, IODB = 9, MDB = 10, IOMDB = 11 }

    public struct SDataValue
    {
        public EPrimitiveDataType Type;
        public bool Bool;
        public sbyte Int8;
        public short Int16;
        public int Int32;
        public long Int64;
        public byte UInt8;
        public ushort UInt16;
        public uint UInt32;
        public ulong UInt64;
        public float Float;
        public double Double;
        public char Char;
        public char WChar;
    }

    public struct SDataValueByName
    {
        public string Name;
        public SDataValue DataValue;
        public ERuntimeErrorCode ErrorCode;
    }

    public struct SDataValueByNameWithCheck
    {
        public string Name;
        public SDataValue DataValue;
        public ERuntimeErrorCode ErrorCode;
        public bool ValueHasChanged;
    }

    public struct STagInfo
    {
        public string Name;
        public EArea Area;
        public EPrimitiveDataType PrimitiveDataType;
        public uint[] Dimension;
    }

    public class SimulationRuntimeException : Exception
    {
        public SimulationRuntimeException(ERuntimeErrorCode code, string? message = null)
            : base(message ?? $"Runtime error {code}") { RuntimeErrorCode = code; }
        public ERuntimeErrorCode RuntimeErrorCode { get; }
    }

    public class SimulationInitializationException : Exception
    {
        public SimulationInitializationException(ERuntimeErrorCode code, string? message = null)
            : base(message ?? $"Initialization error {code}") { RuntimeErrorCode = code; }
        public ERuntimeErrorCode RuntimeErrorCode { get; }
    }

    public interface IRemoteRuntimeManager
    {
        IInstance CreateInterface(string instanceName);
        void Disconnect();
    }

    public interface IInstance
    {
        string Name { get; }
        EOperatingState OperatingState { get; }
        ERuntimeErrorCode PowerOn(uint timeoutMs);
        ERuntimeErrorCode Run(uint timeoutMs);
        void UpdateTagList(ETagListDetails details, bool isHmiVisibleOnly, string? dataBlockFilterList = null);
        STagInfo[] TagInfos { get; }
        void ReadSignals(ref SDataValueByNameWithCheck[] signals, ref bool signalHasChanged);
        void WriteSignals(ref SDataValueByName[] signals);
        void RegisterOnSoftwareConfigurationChangedEvent();
        void UnregisterOnSoftwareConfigurationChangedEvent();
        void RegisterOnOperatingStateChangedEvent();
        void UnregisterOnOperatingStateChangedEvent();
        event Delegate_SoftwareConfigurationChanged OnSoftwareConfigurationChanged;
        event Delegate_II_EREC_DT_EOS_EOS OnOperatingStateChanged;
    }

    /// <summary>Entry point of the runtime: the process-wide registry of simulated instances.</summary>
    public static class SimulationRuntimeManager
    {
        private static readonly object Gate = new();
        private static readonly Dictionary<string, SimulatedInstance> Instances = new(StringComparer.OrdinalIgnoreCase);
        private static bool _shutdown;
        private static bool _lostArmed;

        public static event Delegate_Void? OnRunTimemanagerLost;

        public static bool IsRuntimeManagerAvailable { get { lock (Gate) return !_shutdown; } }

        /// <summary>Registers a simulated instance (state Off, no tags) and returns it; an existing one is returned as is.</summary>
        public static IInstance RegisterInstance(string name)
        {
            lock (Gate)
            {
                ThrowIfShutdown();
                if (!Instances.TryGetValue(name, out var instance)) Instances[name] = instance = new SimulatedInstance(name);
                return instance;
            }
        }

        /// <summary>Attaches to an instance registered under <paramref name="name"/>.</summary>
        public static IInstance CreateInterface(string name)
        {
            lock (Gate)
            {
                ThrowIfShutdown();
                if (string.IsNullOrWhiteSpace(name)) throw new SimulationRuntimeException(ERuntimeErrorCode.WrongArgument, "Instance name is empty.");
                return Instances.TryGetValue(name, out var instance)
                    ? instance
                    : throw new SimulationRuntimeException(ERuntimeErrorCode.DoesNotExist, $"Instance '{name}' does not exist.");
            }
        }

        /// <summary>The in-memory runtime has no network side: a remote runtime manager is never reachable.</summary>
        public static IRemoteRuntimeManager RemoteConnect(byte ip3, byte ip2, byte ip1, byte ip0, ushort port)
        {
            // Unlike the vendor library, whose RemoteConnect connects to a runtime manager at the
            // given address and port, this stub only checks for shutdown and then always throws
            // ConnectionError, so no remote connection can succeed.
            lock (Gate) ThrowIfShutdown();
            throw new SimulationRuntimeException(ERuntimeErrorCode.ConnectionError,
                $"Remote runtime manager {ip3}.{ip2}.{ip1}.{ip0}:{port} is not reachable.");
        }

        public static void RegisterOnRunTimeManagerLostEvent()
        {
            lock (Gate) { ThrowIfShutdown(); _lostArmed = true; }
        }

        public static void Shutdown()
        {
            Delegate_Void? lost;
            lock (Gate)
            {
                if (_shutdown) return;
                _shutdown = true;
                lost = _lostArmed ? OnRunTimemanagerLost : null;
                Instances.Clear();
            }
            lost?.Invoke();
        }

        private static void ThrowIfShutdown()
        {
            if (_shutdown) throw new SimulationInitializationException(ERuntimeErrorCode.ApiNotInitialized, "The runtime API was shut down.");
        }
    }

    /// <summary>One simulated PLC: operating state and a tag table of typed values.</summary>
    public sealed class SimulatedInstance : IInstance
    {
        private readonly object _gate = new();
        private readonly Dictionary<string, (STagInfo Info, SDataValue Value, bool HmiVisible)> _tags = new(StringComparer.Ordinal);
        private EOperatingState _state = EOperatingState.Off;
        private STagInfo[] _listed = Array.Empty<STagInfo>();
        private bool _softwareArmed, _stateArmed;

        internal SimulatedInstance(string name) { Name = name; }

        public string Name { get; }
        public EOperatingState OperatingState { get { lock (_gate) return _state; } }
        public STagInfo[] TagInfos { get { lock (_gate) return _listed; } }

        public event Delegate_SoftwareConfigurationChanged? OnSoftwareConfigurationChanged;
        public event Delegate_II_EREC_DT_EOS_EOS? OnOperatingStateChanged;

        /// <summary>Declares (or replaces) a tag, as a download of a new software configuration does.</summary>
        public void DefineTag(string name, EArea area, EPrimitiveDataType type, bool hmiVisible = true, uint[]? dimension = null)
        {
            lock (_gate)
                _tags[name] = (new STagInfo { Name = name, Area = area, PrimitiveDataType = type, Dimension = dimension ?? Array.Empty<uint>() },
                    new SDataValue { Type = type }, hmiVisible);
            if (_softwareArmed) OnSoftwareConfigurationChanged?.Invoke(this, DateTime.UtcNow);
        }

        /// <summary>
        /// The timeout is ignored here and the state moves from Off straight to Stop within the
        /// call, whereas the vendor runtime waits up to timeoutMs for the power-on to finish.
        /// </summary>
        public ERuntimeErrorCode PowerOn(uint timeoutMs)
        {
            lock (_gate)
                if (_state != EOperatingState.Off) return ERuntimeErrorCode.WarningAlreadyExists;
            SetState(EOperatingState.Stop);
            return ERuntimeErrorCode.Ok;
        }

        /// <summary>
        /// The timeout is ignored here too and the state is set to Run at once, whereas the vendor
        /// call waits up to timeoutMs for the instance to reach Run.
        /// </summary>
        public ERuntimeErrorCode Run(uint timeoutMs)
        {
            lock (_gate)
            {
                if (_state == EOperatingState.Off) throw new SimulationRuntimeException(ERuntimeErrorCode.InvalidOperatingState, "Instance is powered off.");
                if (_state == EOperatingState.Run) return ERuntimeErrorCode.Ok;
            }
            SetState(EOperatingState.Run);
            return ERuntimeErrorCode.Ok;
        }

        /// <summary>Switches the operating state and raises the state event when armed.</summary>
        public void SetState(EOperatingState state)
        {
            EOperatingState previous;
            lock (_gate) { previous = _state; _state = state; }
            if (_stateArmed && previous != state) OnOperatingStateChanged?.Invoke(this, ERuntimeErrorCode.Ok, DateTime.UtcNow, previous, state);
        }

        public void UpdateTagList(ETagListDetails details, bool isHmiVisibleOnly, string? dataBlockFilterList = null)
        {
            var dbNames = dataBlockFilterList is null
                ? null
                : Regex.Matches(dataBlockFilterList, "\"([^\"]+)\"").Select(m => m.Groups[1].Value).ToHashSet(StringComparer.Ordinal);
            lock (_gate)
            {
                var list = new List<STagInfo>();
                foreach (var (info, _, hmi) in _tags.Values)
                {
                    if (isHmiVisibleOnly && !hmi) continue;
                    var wanted = info.Area switch
                    {
                        EArea.Input or EArea.Output => (details & ETagListDetails.IO) != 0,
                        EArea.Marker => (details & ETagListDetails.M) != 0,
                        EArea.Counter or EArea.Timer => (details & ETagListDetails.CT) != 0,
                        EArea.DataBlock => (details & ETagListDetails.DB) != 0 && (dbNames is null || dbNames.Count == 0 || dbNames.Contains(DataBlockOf(info.Name))),
                        _ => false,
                    };
                    if (wanted) list.Add(info);
                }
                _listed = list.ToArray();
            }
        }

        private static string DataBlockOf(string tag)
        {
            if (tag.StartsWith('"'))
            {
                var end = tag.IndexOf('"', 1);
                return end > 0 ? tag[1..end] : tag[1..];
            }
            var dot = tag.IndexOf('.');
            return dot < 0 ? tag : tag[..dot];
        }

        public void ReadSignals(ref SDataValueByNameWithCheck[] signals, ref bool signalHasChanged)
        {
            ArgumentNullException.ThrowIfNull(signals);
            var any = false;
            lock (_gate)
            {
                RequireRunningImage();
                for (var i = 0; i < signals.Length; i++)
                {
                    ref var s = ref signals[i];
                    if (s.Name is null || !_tags.TryGetValue(s.Name, out var tag)) { s.ErrorCode = ERuntimeErrorCode.DoesNotExist; s.ValueHasChanged = false; continue; }
                    if (s.DataValue.Type != EPrimitiveDataType.Unspecific && s.DataValue.Type != tag.Info.PrimitiveDataType)
                    { s.ErrorCode = ERuntimeErrorCode.TypeMismatch; s.ValueHasChanged = false; continue; }
                    var changed = !SameValue(s.DataValue, tag.Value) || s.ErrorCode != ERuntimeErrorCode.Ok;
                    s.DataValue = tag.Value;
                    s.ErrorCode = ERuntimeErrorCode.Ok;
                    s.ValueHasChanged = changed;
                    any |= changed;
                }
            }
            signalHasChanged = any;
        }

        public void WriteSignals(ref SDataValueByName[] signals)
        {
            ArgumentNullException.ThrowIfNull(signals);
            lock (_gate)
            {
                RequireRunningImage();
                for (var i = 0; i < signals.Length; i++)
                {
                    ref var s = ref signals[i];
                    if (s.Name is null || !_tags.TryGetValue(s.Name, out var tag)) { s.ErrorCode = ERuntimeErrorCode.DoesNotExist; continue; }
                    if (s.DataValue.Type != tag.Info.PrimitiveDataType) { s.ErrorCode = ERuntimeErrorCode.TypeMismatch; continue; }
                    _tags[s.Name] = (tag.Info, s.DataValue, tag.HmiVisible);
                    s.ErrorCode = ERuntimeErrorCode.Ok;
                }
            }
        }

        private void RequireRunningImage()
        {
            if (_state == EOperatingState.Off)
                throw new SimulationRuntimeException(ERuntimeErrorCode.InstanceNotRunning, $"Instance '{Name}' is powered off.");
        }

        private static bool SameValue(in SDataValue a, in SDataValue b) => a.Type == b.Type && a.Type switch
        {
            EPrimitiveDataType.Bool => a.Bool == b.Bool,
            EPrimitiveDataType.Int8 => a.Int8 == b.Int8,
            EPrimitiveDataType.Int16 => a.Int16 == b.Int16,
            EPrimitiveDataType.Int32 => a.Int32 == b.Int32,
            EPrimitiveDataType.Int64 => a.Int64 == b.Int64,
            EPrimitiveDataType.UInt8 => a.UInt8 == b.UInt8,
            EPrimitiveDataType.UInt16 => a.UInt16 == b.UInt16,
            EPrimitiveDataType.UInt32 => a.UInt32 == b.UInt32,
            EPrimitiveDataType.UInt64 => a.UInt64 == b.UInt64,
            EPrimitiveDataType.Float => a.Float.Equals(b.Float),
            EPrimitiveDataType.Double => a.Double.Equals(b.Double),
            EPrimitiveDataType.Char => a.Char == b.Char,
            EPrimitiveDataType.WChar => a.WChar == b.WChar,
            _ => true,
        };

        public void RegisterOnSoftwareConfigurationChangedEvent() => _softwareArmed = true;
        public void UnregisterOnSoftwareConfigurationChangedEvent() => _softwareArmed = false;
        public void RegisterOnOperatingStateChangedEvent() => _stateArmed = true;
        public void UnregisterOnOperatingStateChangedEvent() => _stateArmed = false;
    }
}

// Stand-in for the Siemens PLCSIM Advanced runtime API (Siemens.Simatic.Simulation.Runtime.Api.x64; a vendor
// library, not served by NuGet). Only the members dalnebex Connect calls, over an in-memory image of simulated
// instances (operating state and tag table). Its enums are the dalnebex mirrors, so the bridge assigns them as is.
using System.Text.RegularExpressions;
using dalnebex.Connect.Protocols.PlcSimAdvanced;

namespace Siemens.Simatic.Simulation.Runtime
{
    public delegate void Delegate_Void();
    public delegate void Delegate_SoftwareConfigurationChanged(IInstance sender, DateTime time);
    public delegate void Delegate_II_EREC_DT_EOS_EOS(IInstance sender, PlcSimErrorCode errorCode, DateTime time, PlcSimOperatingState previous, PlcSimOperatingState current);

    /// <summary>Operating states, spelled as the runtime API names them.</summary>
    public static class EOperatingState
    {
        public const PlcSimOperatingState InvalidOperatingState = PlcSimOperatingState.Invalid;
        public const PlcSimOperatingState Off = PlcSimOperatingState.Off;
        public const PlcSimOperatingState Booting = PlcSimOperatingState.Booting;
        public const PlcSimOperatingState Stop = PlcSimOperatingState.Stop;
        public const PlcSimOperatingState Startup = PlcSimOperatingState.Startup;
        public const PlcSimOperatingState Run = PlcSimOperatingState.Run;
        public const PlcSimOperatingState Freeze = PlcSimOperatingState.Freeze;
        public const PlcSimOperatingState ShuttingDown = PlcSimOperatingState.ShuttingDown;
        public const PlcSimOperatingState Hold = PlcSimOperatingState.Hold;
    }

    /// <summary>Which areas <see cref="IInstance.UpdateTagList"/> lists: inputs/outputs/markers, or those plus data blocks.</summary>
    public enum ETagListDetails { None = 0, IO = 1, M = 2, IOM = 3, CT = 4, IOMCT = 7, DB = 8, IODB = 9, MDB = 10, IOMDB = 11 }

    public struct SDataValue
    {
        public PlcSimPrimitiveType Type;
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
        public PlcSimErrorCode ErrorCode;
    }

    public struct SDataValueByNameWithCheck
    {
        public string Name;
        public SDataValue DataValue;
        public PlcSimErrorCode ErrorCode;
        public bool ValueHasChanged;
    }

    public struct STagInfo
    {
        public string Name;
        public PlcSimArea Area;
        public PlcSimPrimitiveType PrimitiveDataType;
        public uint[] Dimension;
    }

    public class SimulationRuntimeException : Exception
    {
        public SimulationRuntimeException(PlcSimErrorCode code, string? message = null)
            : base(message ?? $"Runtime error {code}") { RuntimeErrorCode = code; }
        public PlcSimErrorCode RuntimeErrorCode { get; }
    }

    public class SimulationInitializationException : Exception
    {
        public SimulationInitializationException(PlcSimErrorCode code, string? message = null)
            : base(message ?? $"Initialization error {code}") { RuntimeErrorCode = code; }
        public PlcSimErrorCode RuntimeErrorCode { get; }
    }

    public interface IRemoteRuntimeManager
    {
        void Disconnect();
    }

    public interface IInstance
    {
        string Name { get; }
        PlcSimOperatingState OperatingState { get; }
        PlcSimErrorCode PowerOn(uint timeoutMs);
        PlcSimErrorCode Run(uint timeoutMs);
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
                if (string.IsNullOrWhiteSpace(name)) throw new SimulationRuntimeException(PlcSimErrorCode.WrongArgument, "Instance name is empty.");
                return Instances.TryGetValue(name, out var instance)
                    ? instance
                    : throw new SimulationRuntimeException(PlcSimErrorCode.DoesNotExist, $"Instance '{name}' does not exist.");
            }
        }

        /// <summary>The in-memory runtime has no network side: a remote runtime manager is never reachable.</summary>
        public static IRemoteRuntimeManager RemoteConnect(byte ip3, byte ip2, byte ip1, byte ip0, ushort port)
        {
            lock (Gate) ThrowIfShutdown();
            throw new SimulationRuntimeException(PlcSimErrorCode.ConnectionError,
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
            if (_shutdown) throw new SimulationInitializationException(PlcSimErrorCode.ApiNotInitialized, "The runtime API was shut down.");
        }
    }

    /// <summary>One simulated PLC: operating state and a tag table of typed values.</summary>
    public sealed class SimulatedInstance : IInstance
    {
        private readonly object _gate = new();
        private readonly Dictionary<string, (STagInfo Info, SDataValue Value, bool HmiVisible)> _tags = new(StringComparer.Ordinal);
        private PlcSimOperatingState _state = PlcSimOperatingState.Off;
        private STagInfo[] _listed = Array.Empty<STagInfo>();
        private bool _softwareArmed, _stateArmed;

        internal SimulatedInstance(string name) { Name = name; }

        public string Name { get; }
        public PlcSimOperatingState OperatingState { get { lock (_gate) return _state; } }
        public STagInfo[] TagInfos { get { lock (_gate) return _listed; } }

        public event Delegate_SoftwareConfigurationChanged? OnSoftwareConfigurationChanged;
        public event Delegate_II_EREC_DT_EOS_EOS? OnOperatingStateChanged;

        /// <summary>Declares (or replaces) a tag, as a download of a new software configuration does.</summary>
        public void DefineTag(string name, PlcSimArea area, PlcSimPrimitiveType type, bool hmiVisible = true, uint[]? dimension = null)
        {
            lock (_gate)
                _tags[name] = (new STagInfo { Name = name, Area = area, PrimitiveDataType = type, Dimension = dimension ?? Array.Empty<uint>() },
                    new SDataValue { Type = type }, hmiVisible);
            if (_softwareArmed) OnSoftwareConfigurationChanged?.Invoke(this, DateTime.UtcNow);
        }

        public PlcSimErrorCode PowerOn(uint timeoutMs)
        {
            lock (_gate)
                if (_state != PlcSimOperatingState.Off) return PlcSimErrorCode.WarningAlreadyExists;
            SetState(PlcSimOperatingState.Stop);
            return PlcSimErrorCode.Ok;
        }

        public PlcSimErrorCode Run(uint timeoutMs)
        {
            lock (_gate)
            {
                if (_state == PlcSimOperatingState.Off) throw new SimulationRuntimeException(PlcSimErrorCode.InvalidOperatingState, "Instance is powered off.");
                if (_state == PlcSimOperatingState.Run) return PlcSimErrorCode.Ok;
            }
            SetState(PlcSimOperatingState.Run);
            return PlcSimErrorCode.Ok;
        }

        /// <summary>Switches the operating state and raises the state event when armed.</summary>
        public void SetState(PlcSimOperatingState state)
        {
            PlcSimOperatingState previous;
            lock (_gate) { previous = _state; _state = state; }
            if (_stateArmed && previous != state) OnOperatingStateChanged?.Invoke(this, PlcSimErrorCode.Ok, DateTime.UtcNow, previous, state);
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
                        PlcSimArea.Input or PlcSimArea.Output => (details & ETagListDetails.IO) != 0,
                        PlcSimArea.Marker => (details & ETagListDetails.M) != 0,
                        PlcSimArea.Counter or PlcSimArea.Timer => (details & ETagListDetails.CT) != 0,
                        PlcSimArea.DataBlock => (details & ETagListDetails.DB) != 0 && (dbNames is null || dbNames.Count == 0 || dbNames.Contains(DataBlockOf(info.Name))),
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
                    if (s.Name is null || !_tags.TryGetValue(s.Name, out var tag)) { s.ErrorCode = PlcSimErrorCode.DoesNotExist; s.ValueHasChanged = false; continue; }
                    if (s.DataValue.Type != PlcSimPrimitiveType.Unspecific && s.DataValue.Type != tag.Info.PrimitiveDataType)
                    { s.ErrorCode = PlcSimErrorCode.TypeMismatch; s.ValueHasChanged = false; continue; }
                    var changed = !SameValue(s.DataValue, tag.Value) || s.ErrorCode != PlcSimErrorCode.Ok;
                    s.DataValue = tag.Value;
                    s.ErrorCode = PlcSimErrorCode.Ok;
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
                    if (s.Name is null || !_tags.TryGetValue(s.Name, out var tag)) { s.ErrorCode = PlcSimErrorCode.DoesNotExist; continue; }
                    if (s.DataValue.Type != tag.Info.PrimitiveDataType) { s.ErrorCode = PlcSimErrorCode.TypeMismatch; continue; }
                    _tags[s.Name] = (tag.Info, s.DataValue, tag.HmiVisible);
                    s.ErrorCode = PlcSimErrorCode.Ok;
                }
            }
        }

        private void RequireRunningImage()
        {
            if (_state == PlcSimOperatingState.Off)
                throw new SimulationRuntimeException(PlcSimErrorCode.InstanceNotRunning, $"Instance '{Name}' is powered off.");
        }

        private static bool SameValue(in SDataValue a, in SDataValue b) => a.Type == b.Type && a.Type switch
        {
            PlcSimPrimitiveType.Bool => a.Bool == b.Bool,
            PlcSimPrimitiveType.Int8 => a.Int8 == b.Int8,
            PlcSimPrimitiveType.Int16 => a.Int16 == b.Int16,
            PlcSimPrimitiveType.Int32 => a.Int32 == b.Int32,
            PlcSimPrimitiveType.Int64 => a.Int64 == b.Int64,
            PlcSimPrimitiveType.UInt8 => a.UInt8 == b.UInt8,
            PlcSimPrimitiveType.UInt16 => a.UInt16 == b.UInt16,
            PlcSimPrimitiveType.UInt32 => a.UInt32 == b.UInt32,
            PlcSimPrimitiveType.UInt64 => a.UInt64 == b.UInt64,
            PlcSimPrimitiveType.Float => a.Float.Equals(b.Float),
            PlcSimPrimitiveType.Double => a.Double.Equals(b.Double),
            PlcSimPrimitiveType.Char => a.Char == b.Char,
            PlcSimPrimitiveType.WChar => a.WChar == b.WChar,
            _ => true,
        };

        public void RegisterOnSoftwareConfigurationChangedEvent() => _softwareArmed = true;
        public void UnregisterOnSoftwareConfigurationChangedEvent() => _softwareArmed = false;
        public void RegisterOnOperatingStateChangedEvent() => _stateArmed = true;
        public void UnregisterOnOperatingStateChangedEvent() => _stateArmed = false;
    }
}

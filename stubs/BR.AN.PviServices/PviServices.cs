// Stand-in for B&R BR.AN.PviServices (the PVI .NET object model over the PVI manager; a vendor library, not served
// by NuGet). Only the members dalnebex Connect calls, over an in-memory device image: PviDeviceImage holds the
// simulated CPUs (by IP address) with their state, modules, tasks and variables. Events are raised synchronously
// on the calling thread, as the PVI manager raises them on the owning thread's message pump.
using System.Collections;
using System.Globalization;

namespace BR.AN.PviServices
{
    public delegate void PviEventHandler(object sender, PviEventArgs e);
    public delegate void VariableEventHandler(object sender, VariableEventArgs e);

    public class PviEventArgs : EventArgs
    {
        public PviEventArgs(string name, string address, int errorCode, string? errorText = null)
        {
            Name = name; Address = address; ErrorCode = errorCode; ErrorText = errorText ?? PviErrors.Text(errorCode);
        }
        public string Name { get; }
        public string Address { get; }
        public int ErrorCode { get; }
        public string ErrorText { get; }
    }

    public class VariableEventArgs : PviEventArgs
    {
        public VariableEventArgs(string name, string address, int errorCode, string[]? changedMembers)
            : base(name, address, errorCode) { ChangedMembers = changedMembers; }
        public string[]? ChangedMembers { get; }
    }

    /// <summary>Error numbers the stand-in raises, with their texts.</summary>
    public static class PviErrors
    {
        public const int ObjectNotFound = 4808;
        public const int NotConnected = 4813;
        public const int ServiceNotConnected = 12008;
        public const int ReadOnly = 12034;
        public const int TypeMismatch = 12036;
        public const int CpuNotReachable = 11020;

        public static string Text(int code) => code switch
        {
            0 => string.Empty,
            ObjectNotFound => "Object not found.",
            NotConnected => "Object is not connected.",
            ServiceNotConnected => "Service is not connected.",
            ReadOnly => "Variable is read-only.",
            TypeMismatch => "Value does not match the variable's data type.",
            CpuNotReachable => "No connection to the CPU.",
            _ => "PVI error " + code.ToString(CultureInfo.InvariantCulture) + ".",
        };
    }

    public enum DataType
    {
        Unknown, Boolean, SByte, Int16, Int32, Int64, Byte, UInt16, UInt32, UInt64,
        Single, Double, TimeSpan, DateTime, String, Structure, WString, TimeOfDay, Date,
        WORD, DWORD, Data, LWORD, UInt8, TOD, DT,
    }

    public enum BootMode { WarmRestart, ColdRestart, Reset, Reconfig, SYSSWCopy, Diagnostics, Error, Boot, NMI, Unknown }
    public enum CpuState { Run, Service, Stop, Undefined, Offline }
    public enum LicenceRuntimeState { Undefined, Trial, Runtime, Locked }
    public enum DeviceType { ANSLTcp, TcpIp }
    public enum ModuleType { Unknown, PLCTask, CyclicTask, DataModule, SystemModule, LibraryModule }

    // ------------------------------------------------------------------ device image ---

    /// <summary>The simulated controllers a <see cref="Cpu"/> reaches, keyed by destination IP address.</summary>
    public static class PviDeviceImage
    {
        private static readonly object Gate = new();
        private static readonly Dictionary<string, SimulatedCpu> Cpus = new(StringComparer.OrdinalIgnoreCase);

        public static LicenceRuntimeState LicenceState { get; set; } = LicenceRuntimeState.Trial;

        public static SimulatedCpu AddCpu(string ipAddress)
        {
            lock (Gate)
            {
                if (!Cpus.TryGetValue(ipAddress, out var cpu)) Cpus[ipAddress] = cpu = new SimulatedCpu();
                return cpu;
            }
        }

        public static void Clear() { lock (Gate) Cpus.Clear(); }

        internal static SimulatedCpu? Find(string? ipAddress)
        {
            if (ipAddress is null) return null;
            lock (Gate) return Cpus.TryGetValue(ipAddress, out var cpu) ? cpu : null;
        }
    }

    /// <summary>One simulated CPU: identity, state, modules and variables (address → value).</summary>
    public sealed class SimulatedCpu
    {
        internal readonly object Gate = new();
        internal readonly Dictionary<string, Value> Values = new(StringComparer.Ordinal);
        internal readonly List<(string Name, ModuleType Type)> ModuleList = new();
        internal event Action<string>? Changed;

        public CpuState State { get; set; } = CpuState.Run;
        public BootMode BootMode { get; set; } = BootMode.WarmRestart;
        public string RuntimeVersion { get; set; } = "";
        public string Type { get; set; } = "";

        /// <summary>Declares a module (a task when <paramref name="type"/> is a task type).</summary>
        public void AddModule(string name, ModuleType type) { lock (Gate) ModuleList.Add((name, type)); }

        /// <summary>Sets a variable (<c>name</c> for globals, <c>task:name</c> for task-locals) and notifies readers.</summary>
        public void SetValue(string address, Value value)
        {
            lock (Gate) Values[address] = value;
            Changed?.Invoke(address);
        }

        public Value? GetValue(string address) { lock (Gate) return Values.TryGetValue(address, out var v) ? v.Clone() : null; }

        internal void Notify(string address) => Changed?.Invoke(address);
    }

    // ------------------------------------------------------------------ object model ---

    public abstract class Base : IDisposable
    {
        protected Base(string name) { Name = name; }
        public string Name { get; }
        public virtual string Address { get; set; } = "";
        public bool IsConnected { get; protected set; }
        public event PviEventHandler? Connected;
        public event PviEventHandler? Disconnected;
        public event PviEventHandler? Error;
        protected bool Removed { get; private set; }

        protected void RaiseConnected(int code)
        {
            IsConnected = code == 0;
            Connected?.Invoke(this, new PviEventArgs(Name, Address, code));
            if (code != 0) Error?.Invoke(this, new PviEventArgs(Name, Address, code));
        }

        protected void RaiseDisconnected(int code)
        {
            IsConnected = false;
            Disconnected?.Invoke(this, new PviEventArgs(Name, Address, code));
        }

        protected void RaiseError(int code) => Error?.Invoke(this, new PviEventArgs(Name, Address, code));

        public virtual void Disconnect() { if (IsConnected) RaiseDisconnected(0); }
        public virtual void Remove() { if (IsConnected) Disconnect(); Removed = true; }
        public virtual void Dispose() { Removed = true; IsConnected = false; }
    }

    public sealed class LicenceInfo
    {
        internal LicenceInfo(LicenceRuntimeState state) { RuntimeState = state; }
        public LicenceRuntimeState RuntimeState { get; }
        public string LicenceName { get; } = "PVI (stand-in)";
        public string Info { get; } = "";
    }

    public sealed class Service : Base
    {
        public Service(string name) : base(name) { }
        public event PviEventHandler? LicencInfoUpdated;
        public LicenceInfo? LicenceInfo { get; private set; }
        /// <summary>
        /// Reports success at once without reaching any PVI manager; the library's Service connects
        /// to the PVI manager, and its Connected event can carry an error code when that fails.
        /// </summary>
        public void Connect() => RaiseConnected(0);

        public int UpdateLicenceInfo()
        {
            if (!IsConnected) return PviErrors.ServiceNotConnected;
            LicenceInfo = new LicenceInfo(PviDeviceImage.LicenceState);
            LicencInfoUpdated?.Invoke(this, new PviEventArgs(Name, Address, 0));
            return 0;
        }

        /// <summary>
        /// Texts come from the fixed PviErrors table, so any code other than the six listed gives
        /// the generic PVI error N. text, whereas the library asks PVI for the error text.
        /// </summary>
        public string GetErrorText(int errorCode) => PviErrors.Text(errorCode);
    }

    public sealed class ANSLTcp
    {
        public string DestinationIpAddress { get; set; } = "";
        public uint RemotePort { get; set; } = 11169;
        public uint CommunicationTimeout { get; set; } = 1500;
        public string UserName { get; set; } = "";
        public string UserPassword { get; set; } = "";
    }

    public sealed class TcpIp
    {
        public byte SourceStation { get; set; }
        public byte DestinationStation { get; set; }
        public string DestinationIpAddress { get; set; } = "";
        public uint LocalPort { get; set; } = 11159;
        public uint RemotePort { get; set; } = 11160;
    }

    public sealed class Connection
    {
        public DeviceType DeviceType { get; set; } = DeviceType.ANSLTcp;
        public ANSLTcp ANSLTcp { get; } = new();
        public TcpIp TcpIp { get; } = new();
        internal string DestinationIpAddress => DeviceType == DeviceType.ANSLTcp ? ANSLTcp.DestinationIpAddress : TcpIp.DestinationIpAddress;
    }

    public sealed class Cpu : Base
    {
        private readonly Service _service;

        public Cpu(Service service, string name) : base(name)
        {
            _service = service;
            Modules = new ModuleCollection(this);
            Tasks = new TaskCollection(this);
            Variables = new VariableCollection(this, null);
        }

        public Connection Connection { get; } = new();
        public string ApplicationModuleFilter { get; set; } = "";
        public ModuleCollection Modules { get; }
        public TaskCollection Tasks { get; }
        public VariableCollection Variables { get; }
        public BootMode BootMode => Image?.BootMode ?? BootMode.Unknown;
        public CpuState State => IsConnected && Image is { } img ? img.State : CpuState.Offline;
        public string RuntimeVersion => Image?.RuntimeVersion ?? "";
        public string Type => Image?.Type ?? "";
        public event PviEventHandler? CpuInfoUpdated;
        internal SimulatedCpu? Image { get; private set; }

        public void Connect()
        {
            if (!_service.IsConnected) { RaiseConnected(PviErrors.ServiceNotConnected); return; }
            // Only the destination IP address of the selected device type picks the simulated CPU;
            // ports, timeout, user, password and station numbers are ignored here, while PVI uses
            // them to reach the controller.
            Image = PviDeviceImage.Find(Connection.DestinationIpAddress);
            RaiseConnected(Image is null ? PviErrors.CpuNotReachable : 0);
        }

        public int UpdateCpuInfo()
        {
            // Reads nothing from a controller: the state, boot mode, type and runtime version
            // properties always come live from the device image, so this call only raises
            // CpuInfoUpdated with 0 or NotConnected.
            var code = IsConnected ? 0 : PviErrors.NotConnected;
            CpuInfoUpdated?.Invoke(this, new PviEventArgs(Name, Address, code));
            return code;
        }
    }

    public sealed class Task : Base
    {
        public Task(Cpu cpu, string name) : base(name)
        {
            Cpu = cpu;
            Variables = new VariableCollection(cpu, this);
        }

        public Cpu Cpu { get; }
        public VariableCollection Variables { get; }

        public void Connect()
        {
            var image = Cpu.Image;
            bool known;
            if (image is null) known = false;
            else lock (image.Gate) known = image.ModuleList.Any(m => m.Name == Address || m.Name == TaskName(Address));
            RaiseConnected(!Cpu.IsConnected ? PviErrors.NotConnected : known ? 0 : PviErrors.ObjectNotFound);
        }

        /// <summary>The task name without a <c>module/</c> prefix.</summary>
        internal static string TaskName(string address)
        {
            var slash = address.LastIndexOf('/');
            return slash < 0 ? address : address[(slash + 1)..];
        }
    }

    public sealed class Module
    {
        internal Module(string name, ModuleType type) { Name = name; Type = type; }
        public string Name { get; }
        public ModuleType Type { get; }
    }

    public abstract class PviCollection
    {
        protected PviCollection(string name) { Name = name; }
        public string Name { get; }
        public event PviEventHandler? Uploaded;
        public ICollection Values => Items;
        protected ArrayList Items { get; } = new();
        protected void RaiseUploaded(int code) => Uploaded?.Invoke(this, new PviEventArgs(Name, "", code));
    }

    public sealed class ModuleCollection : PviCollection
    {
        private readonly Cpu _cpu;
        internal ModuleCollection(Cpu cpu) : base(cpu.Name + ".Modules") { _cpu = cpu; }

        public void Upload()
        {
            Items.Clear();
            if (_cpu.Image is not { } image || !_cpu.IsConnected) { RaiseUploaded(PviErrors.NotConnected); return; }
            lock (image.Gate)
                foreach (var (name, type) in image.ModuleList) Items.Add(new Module(name, type));
            RaiseUploaded(0);
        }
    }

    public sealed class TaskCollection : PviCollection
    {
        private readonly Cpu _cpu;
        internal TaskCollection(Cpu cpu) : base(cpu.Name + ".Tasks") { _cpu = cpu; }

        public void Upload()
        {
            Items.Clear();
            if (_cpu.Image is not { } image || !_cpu.IsConnected) { RaiseUploaded(PviErrors.NotConnected); return; }
            lock (image.Gate)
                foreach (var (name, type) in image.ModuleList)
                    if (type is ModuleType.PLCTask or ModuleType.CyclicTask) Items.Add(new Module(name, type));
            RaiseUploaded(0);
        }
    }

    public sealed class VariableCollection : PviCollection
    {
        private readonly Cpu _cpu;
        private readonly Task? _task;

        internal VariableCollection(Cpu cpu, Task? task) : base((task?.Name ?? cpu.Name) + ".Variables") { _cpu = cpu; _task = task; }

        /// <summary>Lists the globals (no <c>:</c> in the address) or the locals of the task.</summary>
        public void Upload()
        {
            Items.Clear();
            if (_cpu.Image is not { } image || !_cpu.IsConnected) { RaiseUploaded(PviErrors.NotConnected); return; }
            var prefix = _task is null ? null : Task.TaskName(_task.Address) + ":";
            List<string> names;
            lock (image.Gate)
                names = image.Values.Keys.Where(k => prefix is null ? !k.Contains(':') : k.StartsWith(prefix, StringComparison.Ordinal)).ToList();
            foreach (var key in names)
            {
                var leaf = prefix is null ? key : key[prefix.Length..];
                var v = _task is null ? new Variable(_cpu, leaf) : new Variable(_task, leaf);
                v.Address = leaf;
                v.Snapshot();
                Items.Add(v);
            }
            RaiseUploaded(0);
        }
    }

    public sealed class MemberCollection
    {
        internal MemberCollection(ICollection values) { Values = values; }
        public ICollection Values { get; }
    }

    public sealed class Variable : Base
    {
        private readonly Cpu _cpu;
        private readonly Task? _task;
        private Value? _value;
        private Action<string>? _listener;

        public Variable(Cpu cpu, string name) : base(name) { _cpu = cpu; }
        public Variable(Task task, string name) : base(name) { _cpu = task.Cpu; _task = task; }

        /// <summary>
        /// RefreshTime is never read here: a change reaches ValueChanged as soon as
        /// SimulatedCpu.SetValue or Notify runs, while PVI reads an active variable cyclically
        /// every RefreshTime milliseconds.
        /// </summary>
        public int RefreshTime { get; set; } = 100;
        public bool Active { get; set; } = true;
        public bool ExpandMembers { get; set; }
        public bool WriteValueAutomatic { get; set; } = true;
        public string StructMemberName { get; private set; } = "";
        public event PviEventHandler? ValueWritten;
        public event VariableEventHandler? ValueChanged;

        /// <summary>The member variables of a structure value (one per member, named <c>parent.member</c>).</summary>
        public MemberCollection? Members
        {
            get
            {
                if (_value is not { DataType: DataType.Structure } v) return null;
                var list = new ArrayList();
                foreach (var (member, memberValue) in v.StructMembers)
                {
                    var child = _task is null ? new Variable(_cpu, Name + "." + member) : new Variable(_task, Name + "." + member);
                    child.Address = Address + "." + member;
                    child.StructMemberName = member;
                    child._value = memberValue.Clone();
                    list.Add(child);
                }
                return new MemberCollection(list);
            }
        }

        private string ImageKey => _task is null ? Address : Task.TaskName(_task.Address) + ":" + Address;

        public Value? Value
        {
            get => _value;
            set
            {
                if (value is null) throw new ArgumentNullException(nameof(value));
                if (!IsConnected || _cpu.Image is not { } image) { ValueWritten?.Invoke(this, new PviEventArgs(Name, Address, PviErrors.NotConnected)); return; }
                var current = image.GetValue(ImageKey);
                if (current is null) { ValueWritten?.Invoke(this, new PviEventArgs(Name, Address, PviErrors.ObjectNotFound)); return; }
                if (!current.TryConvertFrom(value, out var converted)) { ValueWritten?.Invoke(this, new PviEventArgs(Name, Address, PviErrors.TypeMismatch)); return; }
                _value = converted;
                if (WriteValueAutomatic)
                {
                    image.SetValue(ImageKey, converted.Clone());
                    ValueWritten?.Invoke(this, new PviEventArgs(Name, Address, 0));
                }
            }
        }

        internal void Snapshot() => _value = _cpu.Image?.GetValue(ImageKey);

        public void Connect()
        {
            if (!_cpu.IsConnected || _cpu.Image is not { } image) { RaiseConnected(PviErrors.NotConnected); return; }
            if (_task is not null && !_task.IsConnected) { RaiseConnected(PviErrors.NotConnected); return; }
            _value = image.GetValue(ImageKey);
            if (_value is null) { RaiseConnected(PviErrors.ObjectNotFound); return; }
            RaiseConnected(0);
            _listener = key =>
            {
                if (!IsConnected || !Active) return;
                if (key == ImageKey) { _value = image.GetValue(ImageKey); ValueChanged?.Invoke(this, new VariableEventArgs(Name, Address, 0, null)); }
                else if (key.StartsWith(ImageKey + ".", StringComparison.Ordinal) || key.StartsWith(ImageKey + "[", StringComparison.Ordinal))
                {
                    _value = image.GetValue(ImageKey);
                    ValueChanged?.Invoke(this, new VariableEventArgs(Name, Address, 0, new[] { key[ImageKey.Length..].TrimStart('.') }));
                }
            };
            image.Changed += _listener;
            if (Active) ValueChanged?.Invoke(this, new VariableEventArgs(Name, Address, 0, null));
        }

        public override void Disconnect()
        {
            if (_listener is not null && _cpu.Image is { } image) image.Changed -= _listener;
            _listener = null;
            base.Disconnect();
        }

        public override void Dispose()
        {
            if (_listener is not null && _cpu.Image is { } image) image.Changed -= _listener;
            _listener = null;
            base.Dispose();
        }
    }

    // ------------------------------------------------------------------ values ---

    public sealed class ArrayDimension
    {
        internal ArrayDimension(int start, int end) { StartIndex = start; EndIndex = end; }
        public int StartIndex { get; }
        public int EndIndex { get; }
    }

    public sealed class ArrayDimensionArray
    {
        private readonly ArrayDimension[] _dims;
        internal ArrayDimensionArray(ArrayDimension[] dims) { _dims = dims; }
        public int Count => _dims.Length;
        public ArrayDimension this[int index] => _dims[index];
    }

    /// <summary>A typed PVI value: a scalar, an array of values or a structure of named members.</summary>
    public sealed class Value
    {
        private object? _scalar;
        private Value[]? _elements;
        private int[] _lower = Array.Empty<int>();
        private int[] _lengths = Array.Empty<int>();
        private List<(string Name, Value Value)>? _members;

        public Value(DataType type, object? scalar) { DataType = type; _scalar = scalar; }

        public DataType DataType { get; private set; }
        public bool IsOfTypeArray => _elements is not null;
        public int ArrayLength => _elements?.Length ?? 0;
        public int ArrayMinIndex => _lower.Length > 0 ? _lower[0] : 0;
        public int ArrayMaxIndex => _lower.Length > 0 ? _lower[0] + _lengths[0] - 1 : 0;
        public ArrayDimensionArray? ArrayDimensions => _elements is null
            ? null
            : new ArrayDimensionArray(_lower.Select((lo, i) => new ArrayDimension(lo, lo + _lengths[i] - 1)).ToArray());

        internal IEnumerable<(string Name, Value Value)> StructMembers => _members ?? Enumerable.Empty<(string, Value)>();

        /// <summary>An array of <paramref name="elements"/> (row-major) with the given lower bounds and lengths per dimension.</summary>
        public static Value ArrayOf(DataType elementType, Value[] elements, int[] lowerBounds, int[] lengths)
        {
            if (lowerBounds.Length != lengths.Length || lengths.Aggregate(1, (a, b) => a * b) != elements.Length)
                throw new ArgumentException("Array bounds do not match the element count.");
            return new Value(elementType, null) { _elements = elements, _lower = lowerBounds, _lengths = lengths };
        }

        public static Value Structure(params (string Name, Value Value)[] members)
            => new(DataType.Structure, null) { _members = members.ToList() };

        public Value this[string member]
        {
            get
            {
                var path = member.Trim();
                if (path.Length == 0) return this;
                if (path[0] == '[')
                {
                    var close = path.IndexOf(']');
                    var idx = path[1..close].Split(',').Select(s => int.Parse(s.Trim(), CultureInfo.InvariantCulture)).ToArray();
                    return this[idx][path[(close + 1)..].TrimStart('.')];
                }
                var end = path.IndexOfAny(new[] { '.', '[' });
                var head = end < 0 ? path : path[..end];
                var rest = end < 0 ? "" : path[end..].TrimStart('.');
                var found = _members?.FirstOrDefault(m => m.Name == head).Value
                    ?? throw new ArgumentException($"No member '{head}'.");
                return found[rest];
            }
        }

        public Value this[int index] => this[new[] { index }];

        public Value this[int[] indices]
        {
            get
            {
                if (_elements is null || indices.Length != _lengths.Length) throw new IndexOutOfRangeException();
                var flat = 0;
                for (var d = 0; d < indices.Length; d++)
                {
                    var i = indices[d] - _lower[d];
                    if (i < 0 || i >= _lengths[d]) throw new IndexOutOfRangeException();
                    flat = flat * _lengths[d] + i;
                }
                return _elements[flat];
            }
        }

        internal Value Clone() => new(DataType, _scalar)
        {
            _elements = _elements?.Select(e => e.Clone()).ToArray(),
            _lower = _lower,
            _lengths = _lengths,
            _members = _members?.Select(m => (m.Name, m.Value.Clone())).ToList(),
        };

        /// <summary>Converts a written value to this value's data type (scalars only).</summary>
        internal bool TryConvertFrom(Value written, out Value converted)
        {
            converted = this;
            if (IsOfTypeArray || DataType == DataType.Structure || written._scalar is null) return false;
            try
            {
                var c = CultureInfo.InvariantCulture;
                object v = DataType switch
                {
                    DataType.Boolean => Convert.ToBoolean(written._scalar, c),
                    DataType.SByte => Convert.ToSByte(written._scalar, c),
                    DataType.Int16 => Convert.ToInt16(written._scalar, c),
                    DataType.Int32 => Convert.ToInt32(written._scalar, c),
                    DataType.Int64 => Convert.ToInt64(written._scalar, c),
                    DataType.Byte or DataType.UInt8 => Convert.ToByte(written._scalar, c),
                    DataType.UInt16 or DataType.WORD => Convert.ToUInt16(written._scalar, c),
                    DataType.UInt32 or DataType.DWORD => Convert.ToUInt32(written._scalar, c),
                    DataType.UInt64 or DataType.LWORD => Convert.ToUInt64(written._scalar, c),
                    DataType.Single => Convert.ToSingle(written._scalar, c),
                    DataType.Double => Convert.ToDouble(written._scalar, c),
                    DataType.String or DataType.WString => Convert.ToString(written._scalar, c) ?? "",
                    DataType.TimeSpan or DataType.TimeOfDay or DataType.TOD => written._scalar is TimeSpan ts ? ts : throw new InvalidCastException(),
                    DataType.DateTime or DataType.Date or DataType.DT => written._scalar is DateTime dt ? dt : throw new InvalidCastException(),
                    _ => throw new InvalidCastException(),
                };
                converted = new Value(DataType, v);
                return true;
            }
            catch (Exception e) when (e is InvalidCastException or FormatException or OverflowException)
            {
                return false;
            }
        }

        private object Scalar => _scalar ?? throw new InvalidCastException($"A {DataType} value without a scalar cannot be converted.");

        public bool ToBoolean(IFormatProvider? provider) => Convert.ToBoolean(Scalar, provider);
        public long ToInt64(IFormatProvider? provider) => Convert.ToInt64(Scalar, provider);
        public ulong ToUInt64(IFormatProvider? provider) => Convert.ToUInt64(Scalar, provider);
        public double ToDouble(IFormatProvider? provider) => Convert.ToDouble(Scalar, provider);
        public string ToString(IFormatProvider? provider) => Convert.ToString(_scalar, provider) ?? "";
        public override string ToString() => ToString(CultureInfo.CurrentCulture);
        public TimeSpan ToTimeSpan(IFormatProvider? provider) => Scalar is TimeSpan t ? t : TimeSpan.FromMilliseconds(Convert.ToDouble(Scalar, provider));
        public DateTime ToDateTime(IFormatProvider? provider) => Convert.ToDateTime(Scalar, provider);
        public object? ToSystemDataTypeValue(IFormatProvider? provider) => _scalar;

        public static implicit operator Value(bool v) => new(DataType.Boolean, v);
        public static implicit operator Value(sbyte v) => new(DataType.SByte, v);
        public static implicit operator Value(byte v) => new(DataType.Byte, v);
        public static implicit operator Value(short v) => new(DataType.Int16, v);
        public static implicit operator Value(ushort v) => new(DataType.UInt16, v);
        public static implicit operator Value(int v) => new(DataType.Int32, v);
        public static implicit operator Value(uint v) => new(DataType.UInt32, v);
        public static implicit operator Value(long v) => new(DataType.Int64, v);
        public static implicit operator Value(ulong v) => new(DataType.UInt64, v);
        public static implicit operator Value(float v) => new(DataType.Single, v);
        public static implicit operator Value(double v) => new(DataType.Double, v);
        public static implicit operator Value(string v) => new(DataType.String, v);
        public static implicit operator Value(TimeSpan v) => new(DataType.TimeSpan, v);
        public static implicit operator Value(DateTime v) => new(DataType.DateTime, v);
    }
}

/*
 * Connects a driver worker to the vendor PVI object model. The worker calls Initialize once with
 * an event sink, then connects the service, cpus, tasks and variables, and each vendor callback is
 * turned into a PviEvent and passed to that sink. Public calls that use AssertThread must run on
 * the thread that called Initialize. Vendor events arrive on other threads and are wrapped by
 * Safe. Created objects live in id-keyed registries (_cpus, _cpusByName, _vars and each CpuEntry's
 * Variables and Tasks), and teardown walks them from variables and tasks up to the cpu and then
 * the service. Values convert in both directions between the vendor Value type and PviValue, and
 * only leaf values carry a raw value.
 */
using BR.AN.PviServices;

using Microsoft.Extensions.Logging;

using System.Diagnostics.CodeAnalysis;

using Task = BR.AN.PviServices.Task;

namespace dalnebex.Connect.Protocols.Pvi;

/// <summary>
/// The single <see cref="IPviApi"/> implementation - wraps
/// <c>BR.AN.PviServices.dll</c>. Every vendor event delegate (which fires on a vendor-owned thread)
/// translates its arguments into a <see cref="PviEvent"/> and forwards it to the sink
/// the worker registered.
/// </summary>
internal sealed partial class PviApiBridge : IPviApi, IDisposable
{
    /// <summary>
    /// Static and incremented with Interlocked, so cpu, task and variable ids come from one counter
    /// shared by every bridge instance; the first id issued is 1.
    /// </summary>
    private static long _nextId;

    /// <summary>
    /// Safety cap on how deeply nested structure members are reflected into a
    /// <see cref="PviTypeInfo"/>.
    /// </summary>
    private const int MaxTypeDepth = 16;

    private readonly ILogger? _logger;
    /// <summary>
    /// Zero until Initialize runs. AssertThread treats zero as "not initialized", and Dispose
    /// compares the current thread against it.
    /// </summary>
    private int _ownerThreadId;
    /// <summary>
    /// Non-null between ConnectService and DisconnectService. ConnectService refuses a second
    /// service, and RequireService throws while this is null.
    /// </summary>
    private Service? _service;
    /// <summary>
    /// Written by the LicencInfoUpdated handler on the vendor's thread and read through
    /// LicenceState.
    /// </summary>
    private PviLicenceState _licence = PviLicenceState.Undefined;

    /// <summary>
    /// Primary cpu registry keyed by handle id. _cpusByName mirrors it by name so ConnectCpu can
    /// reject duplicate names and name-only vendor errors can be resolved. ConnectCpu and
    /// RemoveCpuCore update both together.
    /// </summary>
    private readonly Dictionary<long, CpuEntry> _cpus = new();
    private readonly Dictionary<string, CpuEntry> _cpusByName = new(StringComparer.Ordinal);
    /// <summary>
    /// Every variable created by NewVariable, keyed by handle id. Each id is also listed in its
    /// cpu's Variables set, so removing the cpu removes the variable too.
    /// </summary>
    private readonly Dictionary<long, VarEntry> _vars = new();
    /// <summary>
    /// A no-op until Initialize replaces it, so events raised before then are dropped instead of
    /// throwing.
    /// </summary>
    private Action<PviEvent> _sink = _ => { };

    public PviApiBridge(ILogger? logger)
    {
        _logger = logger;
    }

    /// <summary>Licence state last reported by the PviService.</summary>
    public PviLicenceState LicenceState => _licence;

    public void Initialize(Action<PviEvent> sink)
    {
        // Records the owner thread; AssertThread rejects calls from any other thread from now on.
        _ownerThreadId = Environment.CurrentManagedThreadId;
        _sink = sink ?? throw new ArgumentNullException(nameof(sink));
    }

    // ---------------------------------------------------------------- service ---

    public void ConnectService(string serviceName)
    {
        AssertThread();
        // Only one service per bridge; DisconnectService must run before another ConnectService.
        if (_service is not null)
            throw new InvalidOperationException("A PviService is already connected by this driver.");

        var s = new Service(serviceName);

        // All handlers are attached before Connect is called, so events caused by connecting are
        // delivered.
        s.Connected += (_, e) => Safe(() => Emit(new PviServiceConnectedEvent(e.ErrorCode, Text(e))));
        s.Disconnected += (_, e) => Safe(() => Emit(new PviServiceDisconnectedEvent(e.ErrorCode, Text(e))));
        // Service-level errors carry only an object name, so kind and id are looked up in the
        // registries. An empty or unknown name becomes kind Service with a null id. A task name
        // resolves to kind Task but still has a null id, since HandleIdOfName searches only cpus
        // and variables.
        s.Error += (_, e) => Safe(() =>
        {
            string name = e.Name ?? string.Empty;
            Emit(new PviErrorEvent(name, e.Address, KindOfName(name), HandleIdOfName(name), e.ErrorCode, Text(e), FromService: true));
        });
        // LicenceInfo is read inside its own try, so a failing read still emits the event, with
        // the previous licence state and a null name and info.
        s.LicencInfoUpdated += (_, e) => Safe(() =>
        {
            string? licenceName = null, info = null;
            try
            {
                LicenceInfo? li = s.LicenceInfo;
                if (li is not null)
                {
                    // The runtime state is mapped by enum member name; a name missing from
                    // PviLicenceState becomes Undefined.
                    _licence = MapEnum(li.RuntimeState.ToString(), PviLicenceState.Undefined);
                    licenceName = li.LicenceName;
                    info = li.Info;
                }
            }
            catch (Exception ex)
            {
                _logger?.LogDebug(ex, "Reading LicenceInfo failed.");
            }

            Emit(new PviLicenceInfoEvent(e.ErrorCode, _licence, licenceName, info));
        });

        // Stored before Connect, so a throwing Connect still leaves the service registered, and
        // DisconnectService can tear it down.
        _service = s;
        s.Connect();
    }

    public void DisconnectService()
    {
        AssertThread();
        // Drop every cpu (and with it its variables) before the service.
        foreach (CpuEntry cpu in _cpus.Values.ToList())
        {
            // The cpu list was copied with ToList because RemoveCpuCore deletes from _cpus during
            // this loop. RemoveCpuCore also removes the cpu's variables and tasks, and each step
            // goes through TryRun, so a failing step is logged and the next one still runs.
            TryRun(() => DisconnectCpuCore(cpu), "DisconnectCpu:" + cpu.Name);
            TryRun(() => RemoveCpuCore(cpu), "RemoveCpu:" + cpu.Name);
        }

        Service? s = _service;
        // Cleared before the vendor calls, so a throwing Disconnect or Dispose still leaves the
        // bridge ready for a new ConnectService.
        _service = null;
        // With no service connected, the cpus above are still cleared and the method returns here.
        if (s is null)
            return;
        TryRun(s.Disconnect, "Service.Disconnect");
        TryRun(s.Dispose, "Service.Dispose");
    }

    public int UpdateLicenceInfo()
    {
        AssertThread();
        // Passes the vendor's return code through unchanged; throws when no service is connected.
        return RequireService().UpdateLicenceInfo();
    }

    public string? GetErrorText(int errorCode)
    {
        AssertThread();
        // Returns null both when no service is connected and when the vendor lookup throws.
        try
        {
            return _service?.GetErrorText(errorCode);
        }
        catch (Exception)
        {
            return null;
        }
    }

    // ------------------------------------------------------------------ cpu ---

    public PviCpuHandle ConnectCpu(string cpuName, PviCpuConnection connection)
    {
        AssertThread();
        // Empty or whitespace names are rejected.
        ArgumentException.ThrowIfNullOrWhiteSpace(cpuName);
        ArgumentNullException.ThrowIfNull(connection);

        Service service = RequireService();
        // Names are compared ordinally, so "CPU1" and "cpu1" count as two different cpus.
        if (_cpusByName.ContainsKey(cpuName))
            throw new ArgumentException($"A cpu named '{cpuName}' is already connected. Remove it first.", nameof(cpuName));

        var cpu = new Cpu(service, cpuName);
        ApplyConnection(cpu, connection);

        // The id is taken before the handlers are wired because each handler captures it to tag
        // its events.
        long id = NextId();
        var entry = new CpuEntry(id, cpuName, cpu);

        // Only a successful connect (error code 0) snapshots the cpu state; otherwise CpuState is
        // null.
        cpu.Connected += (_, e) => Safe(() => Emit(new PviConnectedEvent(
            cpuName, PviObjectKind.Cpu, id, e.ErrorCode, Text(e),
            TypeInfo: null, CpuState: e.ErrorCode == 0 ? CpuStateOf(cpu) : null)));
        cpu.Disconnected += (_, e) => Safe(() => Emit(new PviDisconnectedEvent(cpuName, PviObjectKind.Cpu, id, e.ErrorCode)));
        cpu.Error += (_, e) => Safe(() => Emit(new PviErrorEvent(cpuName, e.Address, PviObjectKind.Cpu, id, e.ErrorCode, Text(e), FromService: false)));
        // Each info field is read through SafeGet, so one failing property yields null or Unknown
        // without losing the rest of the event.
        cpu.CpuInfoUpdated += (_, e) => Safe(() => Emit(new PviCpuInfoEvent(
            cpuName, id, e.ErrorCode,
            State: CpuStateOf(cpu),
            BootMode: MapEnum(SafeGet(() => cpu.BootMode.ToString()), PviBootMode.Unknown),
            RuntimeVersion: SafeGet(() => cpu.RuntimeVersion),
            CpuType: SafeGet(() => cpu.Type))));

        // Registered before Connect, so events raised while connecting can already be resolved by
        // name and id.
        _cpus[id] = entry;
        _cpusByName[cpuName] = entry;
        cpu.Connect();
        // The handle carries only the id and name; every later call resolves it back through
        // _cpus.
        return new PviCpuHandle(id, cpuName);
    }

    public void DisconnectCpu(PviCpuHandle cpu)
    {
        AssertThread();
        // Unknown or already removed handles are ignored here, as in RemoveCpu.
        if (_cpus.TryGetValue(cpu.Id, out CpuEntry? entry))
            DisconnectCpuCore(entry);
    }

    public void RemoveCpu(PviCpuHandle cpu)
    {
        AssertThread();
        if (_cpus.TryGetValue(cpu.Id, out CpuEntry? entry))
            RemoveCpuCore(entry);
    }

    public int UpdateCpuInfo(PviCpuHandle cpu)
    {
        AssertThread();
        // Unlike DisconnectCpu and RemoveCpu, an unknown handle throws here through Cpu.
        return Cpu(cpu).Cpu.UpdateCpuInfo();
    }

    // ------------------------------------------------------------- variables ---

    public PviVariableHandle CreateReadVariable(PviCpuHandle cpu, PviScope scope, string name, int refreshTimeMs, bool active = true)
    {
        // A null scope means the global scope. The refresh time is clamped to at least 1 ms, so 0
        // or -5 becomes 1.
        AssertThread();
        ArgumentException.ThrowIfNullOrWhiteSpace(name);
        CpuEntry entry = Cpu(cpu);
        (Variable variable, PviVariableHandle handle) = NewVariable(entry, scope ?? PviScope.Global, name, isWrite: false);
        variable.RefreshTime = Math.Max(1, refreshTimeMs);
        variable.Active = active;
        if (!active)
        {
            // An inactive read expands its members.
            variable.ExpandMembers = true;
        }

        // Connect runs only after RefreshTime, Active and ExpandMembers are set.
        variable.Connect();
        return handle;
    }

    public PviVariableHandle CreateWriteVariable(PviCpuHandle cpu, PviScope scope, string leafPath)
    {
        AssertThread();
        ArgumentException.ThrowIfNullOrWhiteSpace(leafPath);
        CpuEntry entry = Cpu(cpu);
        (Variable variable, PviVariableHandle handle) = NewVariable(entry, scope ?? PviScope.Global, leafPath, isWrite: true);

        // A write target is never polled; a value set on it is written automatically.
        variable.Active = false;
        // The outcome of each write arrives as a PviValueWrittenEvent from the ValueWritten
        // handler, which NewVariable wires only for write variables.
        variable.WriteValueAutomatic = true;
        variable.Connect();
        return handle;
    }

    public void SetActive(PviVariableHandle variable, bool active)
    {
        AssertThread();
        // Throws for an unknown handle. This makes no check of whether the variable is a read or a
        // write target.
        Var(variable).Variable.Active = active;
    }

    public void SetRefreshTime(PviVariableHandle variable, int refreshTimeMs)
    {
        AssertThread();
        // Same clamp as CreateReadVariable: any value below 1 ms becomes 1.
        Var(variable).Variable.RefreshTime = Math.Max(1, refreshTimeMs);
    }

    public void WriteLeaf(PviVariableHandle variable, PviValue value)
    {
        AssertThread();
        VarEntry entry = Var(variable);
        // Only variables created by CreateWriteVariable may be written.
        if (!entry.IsWrite)
            throw new InvalidOperationException($"Variable '{entry.Address}' is a read variable - opc-write targets must stay inactive.");

        Variable v = entry.Variable;
        // The variable must be connected because its current Value supplies the target data type.
        if (!v.IsConnected)
            throw new InvalidOperationException($"Variable '{entry.Address}' is not connected - write targets connect at initialize.");

        // Structures and arrays are never written as one whole value - only leaves are.
        Value? current = v.Value;
        // The target type comes from the vendor's current value, not from the incoming PviValue.
        // With no current value it is Unknown, which ToVendorValue rejects with ArgumentException.
        PviDataType targetType = current is null ? PviDataType.Unknown : MapEnum(current.DataType.ToString(), PviDataType.Unknown);
        if (targetType == PviDataType.Structure || current?.IsOfTypeArray == true)
            throw new InvalidOperationException($"Variable '{entry.Address}' is not a leaf - the declaration contains a cycle (directly or through array elements). Split it into several leaf variables and write each one separately.");

        // Example: a current Int16 value with an incoming raw 40000L fails in the checked cast
        // with OverflowException, so no assignment happens.
        v.Value = ToVendorValue(targetType, value);
    }

    public void DisconnectVariable(PviVariableHandle variable)
    {
        AssertThread();
        // Only disconnects. The entry stays in _vars and in the cpu's set until RemoveVariable or
        // cpu removal.
        if (_vars.TryGetValue(variable.Id, out VarEntry? entry))
            entry.Variable.Disconnect();
    }

    public void RemoveVariable(PviVariableHandle variable)
    {
        AssertThread();
        // A second removal of the same handle finds nothing and returns.
        if (!_vars.Remove(variable.Id, out VarEntry? entry))
            return;

        // The cpu may already be gone; then only the vendor variable object is removed.
        if (_cpus.TryGetValue(entry.CpuId, out CpuEntry? cpu))
            cpu.Variables.Remove(entry.Id);
        RemoveObject(entry.Variable, entry.Name);
    }

    // ---------------------------------------------------------------- upload ---

    public void UploadModules(PviCpuHandle cpu)
    {
        AssertThread();
        CpuEntry entry = Cpu(cpu);
        ModuleCollection modules = entry.Cpu.Modules;

        // Subscribed attaches the Uploaded handler only once per collection, however often an
        // upload is requested.
        if (entry.Subscribed.Add("module"))
        {
            // On success the list leaves out this bridge's own objects; on a non-zero error code
            // the item list is empty.
            modules.Uploaded += (_, e) => Safe(() => Emit(new PviUploadedEvent(
                entry.Name, entry.Id, PviUploadKind.Modules, PviScope.Global, e.ErrorCode, Text(e),
                e.ErrorCode == 0 ? ModuleItems(entry, modules.Values) : Array.Empty<PviUploadedItem>())));
        }

        modules.Upload();
    }

    public void UploadTasks(PviCpuHandle cpu)
    {
        AssertThread();
        CpuEntry entry = Cpu(cpu);
        TaskCollection tasks = entry.Cpu.Tasks;

        if (entry.Subscribed.Add("task"))
        {
            // Tasks go through ModuleItems, which keeps only items that are Module objects and
            // reports each by name and type text.
            tasks.Uploaded += (_, e) => Safe(() => Emit(new PviUploadedEvent(
                entry.Name, entry.Id, PviUploadKind.Tasks, PviScope.Global, e.ErrorCode, Text(e),
                e.ErrorCode == 0 ? ModuleItems(entry, tasks.Values) : Array.Empty<PviUploadedItem>())));
        }

        tasks.Upload();
    }

    public void UploadVariables(PviCpuHandle cpu, PviScope scope)
    {
        AssertThread();
        CpuEntry entry = Cpu(cpu);
        // Reassigned before the lambda below captures it, so the event reports Global instead of
        // null.
        scope ??= PviScope.Global;

        // A task scope uploads the task's own variable collection.
        VariableCollection collection;
        string topic;
        // A task scope first creates and connects the task object through TaskFor when its address
        // is not yet registered.
        if (scope.Task is not null)
        {
            Task task = TaskFor(entry, scope);
            collection = task.Variables;
            // The topic includes the task address, so each task's collection gets its own handler;
            // the global collection uses the bare "variable:" topic.
            topic = "variable:" + scope.TaskAddress;
        }
        else
        {
            collection = entry.Cpu.Variables;
            topic = "variable:";
        }

        if (entry.Subscribed.Add(topic))
        {
            collection.Uploaded += (_, e) => Safe(() => Emit(new PviUploadedEvent(
                entry.Name, entry.Id, PviUploadKind.Variables, scope, e.ErrorCode, Text(e),
                e.ErrorCode == 0 ? VariableItems(entry, collection.Values) : Array.Empty<PviUploadedItem>())));
        }

        collection.Upload();
    }

    public PviTaskHandle ConnectTask(PviCpuHandle cpu, PviScope scope)
    {
        AssertThread();
        ArgumentNullException.ThrowIfNull(scope);
        if (scope.Task is null)
            throw new ArgumentException("A task handle needs a scope with a task segment.", nameof(scope));

        CpuEntry entry = Cpu(cpu);
        // A task that already exists and is connected raises no new Connected
        // event, so it is announced right away.
        bool existed = entry.Tasks.ContainsKey(scope.TaskAddress);
        (long taskId, string taskName, Task task) = TaskEntryFor(entry, scope);
        // A task created just now reports through its own Connected handler instead. The
        // synthesized event has error code 0 and no text, and a reused task that is not yet
        // connected is left to that handler.
        if (existed && SafeGet(() => task.IsConnected))
            Emit(new PviConnectedEvent(taskName, PviObjectKind.Task, taskId, 0, null));

        // Repeated calls for one task address return the same id, because TaskEntryFor reuses the
        // cached entry.
        return new PviTaskHandle(taskId, taskName, entry.Name, scope.TaskAddress);
    }

    public void Dispose()
    {
        // Nothing to tear down when no service or cpu is registered, which also covers a bridge
        // that was never initialized.
        if (_service is null && _cpus.Count == 0)
            return;
        // Vendor objects are touched only on the owner thread, so disposal from another thread
        // logs a warning and leaves teardown to a DisconnectService call on the worker.
        if (Environment.CurrentManagedThreadId != _ownerThreadId)
        {
            _logger?.LogWarning("PviApiBridge disposed off the owning thread - skipped; PviService teardown happens in the worker.");
            return;
        }

        DisconnectService();
    }

    // ------------------------------------------------------------ internals ---

    private static long NextId() => Interlocked.Increment(ref _nextId);

    private void AssertThread()
    {
        // Zero means Initialize has not run, because no managed thread has id 0.
        if (_ownerThreadId == 0)
            throw new InvalidOperationException("PviApiBridge used before Initialize.");
        if (Environment.CurrentManagedThreadId != _ownerThreadId)
            throw new InvalidOperationException("PviApiBridge called off its owning thread - vendor PVI objects must only be touched from the driver worker.");
    }

    private Service RequireService()
    {
        return _service ?? throw new InvalidOperationException("PviService is not connected.");
    }

    /// <summary>
    /// Resolves a handle to its entry; a stale or foreign handle throws InvalidOperationException
    /// naming the cpu.
    /// </summary>
    private CpuEntry Cpu(PviCpuHandle handle)
    {
        if (!_cpus.TryGetValue(handle.Id, out CpuEntry? entry))
            throw new InvalidOperationException($"Unknown cpu handle '{handle.Name}'.");
        return entry;
    }

    private VarEntry Var(PviVariableHandle handle)
    {
        if (!_vars.TryGetValue(handle.Id, out VarEntry? entry))
            throw new InvalidOperationException($"Unknown variable handle '{handle.Address}'.");
        return entry;
    }

    private static void ApplyConnection(Cpu cpu, PviCpuConnection c)
    {
        // Any line kind other than Ansl is set up as plain TcpIp with source and destination
        // stations.
        if (c.Line == PviLineKind.Ansl)
        {
            // ANSL/TCP goes straight to the cpu's own IP port.
            cpu.Connection.DeviceType = DeviceType.ANSLTcp;
            ANSLTcp tcp = cpu.Connection.ANSLTcp;
            tcp.DestinationIpAddress = c.Host;
            // Port is optional; when it is null, RemotePort is left as the vendor object has it. A
            // negative port throws OverflowException from the checked cast.
            if (c.Port is { } cpuPort)
                tcp.RemotePort = checked((uint)cpuPort);
            // The timeout is clamped to 500..360000 ms, so 100 becomes 500 and 400000 becomes
            // 360000.
            tcp.CommunicationTimeout = checked((uint)Math.Clamp(c.CommunicationTimeoutMs, 500, 360000));
            if (!string.IsNullOrEmpty(c.UserName))
                tcp.UserName = c.UserName;
            if (!string.IsNullOrEmpty(c.Password))
                tcp.UserPassword = c.Password;
        }
        else
        {
            cpu.Connection.DeviceType = DeviceType.TcpIp;
            TcpIp tcp = cpu.Connection.TcpIp;
            // Station numbers must fit a byte; 256 or -1 throws OverflowException.
            tcp.SourceStation = checked((byte)c.SourceStation);
            tcp.DestinationStation = checked((byte)c.DestinationStation);
            tcp.DestinationIpAddress = c.Host;
            // A LocalPort of 0 or less leaves the vendor setting untouched.
            if (c.LocalPort > 0)
                tcp.LocalPort = checked((uint)c.LocalPort);
            if (c.Port is { } port)
                tcp.RemotePort = checked((uint)port);
        }

        // A null filter leaves the cpu's own filter as it is.
        if (c.ApplicationModuleFilter is not null)
            cpu.ApplicationModuleFilter = c.ApplicationModuleFilter;
    }

    /// <summary>
    /// Creates (but does not connect) a variable under the scope's parent object
    /// and wires its event delegates; the caller connects it.
    /// </summary>
    private (Variable Variable, PviVariableHandle Handle) NewVariable(CpuEntry cpu, PviScope scope, string nameOrPath, bool isWrite)
    {
        // Object names are the cpu name, ".v" and the id, so cpu "plc1" with id 42 gives
        // "plc1.v42". IsOwnObject uses this prefix to hide the bridge's own variables from
        // uploads.
        long id = NextId();
        string objName = cpu.Name + ".v" + id.ToString(System.Globalization.CultureInfo.InvariantCulture);
        // The PVI address comes from the scope and is kept apart from the object name, which only
        // identifies the vendor object.
        string address = scope.VariableAddress(nameOrPath);

        // Task-scoped variables are parented to the task, which is created on demand; other
        // variables are parented to the cpu.
        var variable = scope.Task is not null
            ? new Variable(TaskFor(cpu, scope), objName)
            : new Variable(cpu.Cpu, objName);
        variable.Address = address;

        // The type tree is reflected only when the connect succeeded.
        variable.Connected += (_, e) => Safe(() => Emit(new PviConnectedEvent(
            objName, PviObjectKind.Variable, id, e.ErrorCode, Text(e),
            e.ErrorCode == 0 ? TypeInfoOf(variable, 0) : null)));
        variable.Disconnected += (_, e) => Safe(() => Emit(new PviDisconnectedEvent(objName, PviObjectKind.Variable, id, e.ErrorCode)));
        variable.Error += (_, e) => Safe(() => Emit(new PviErrorEvent(objName, address, PviObjectKind.Variable, id, e.ErrorCode, Text(e), FromService: false)));

        // Write variables get only the ValueWritten handler and read variables only the
        // ValueChanged handler.
        if (isWrite)
        {
            variable.ValueWritten += (_, e) => Safe(() => Emit(new PviValueWrittenEvent(objName, id, e.ErrorCode, Text(e))));
        }
        else
        {
            variable.ValueChanged += (_, e) => Safe(() => Emit(SnapshotChange(objName, id, variable, e.ChangedMembers)));
        }

        // Registered in _vars and in the cpu's set before the caller connects, so events from the
        // connect can be matched by name.
        var entry = new VarEntry(id, cpu.Id, objName, address, isWrite, variable);
        _vars[id] = entry;
        cpu.Variables.Add(id);
        return (variable, new PviVariableHandle(id, objName, cpu.Name, address));
    }

    private Task TaskFor(CpuEntry cpu, PviScope scope) => TaskEntryFor(cpu, scope).Task;

    private (long TaskId, string TaskName, Task Task) TaskEntryFor(CpuEntry cpu, PviScope scope)
    {
        // Tasks are cached per cpu by task address, so one vendor Task object serves every
        // variable and ConnectTask call for that address.
        string address = scope.TaskAddress;
        if (cpu.Tasks.TryGetValue(address, out (long, string, Task) existing))
            return existing;

        long id = NextId();
        // Named like variables but with ".t", for example "plc1.t7".
        string objName = cpu.Name + ".t" + id.ToString(System.Globalization.CultureInfo.InvariantCulture);
        var task = new Task(cpu.Cpu, objName) { Address = address };

        task.Connected += (_, e) => Safe(() => Emit(new PviConnectedEvent(objName, PviObjectKind.Task, id, e.ErrorCode, Text(e))));
        task.Error += (_, e) => Safe(() => Emit(new PviErrorEvent(objName, address, PviObjectKind.Task, id, e.ErrorCode, Text(e), FromService: false)));

        var registered = (id, objName, task);
        // The task is cached before Connect, so a throwing Connect still leaves it registered for
        // RemoveCpuCore.
        cpu.Tasks[address] = registered;

        // the task is connected as soon as it is created
        task.Connect();

        return registered;
    }

    /// <summary>
    /// Removes a cpu, its variables and its tasks.
    /// </summary>
    private void RemoveCpuCore(CpuEntry cpu)
    {
        // Variables are removed first, then tasks, then the cpu itself, so children go before
        // their parent. Each variable is also dropped from _vars, which turns its handle unknown.
        foreach (long varId in cpu.Variables.ToList())
        {
            // Ids already removed through RemoveVariable are skipped.
            if (!_vars.Remove(varId, out VarEntry? entry))
                continue;
            RemoveObject(entry.Variable, entry.Name);
        }

        cpu.Variables.Clear();
        foreach ((long taskId, string taskName, Task task) in cpu.Tasks.Values)
            RemoveObject(task, taskName);
        cpu.Tasks.Clear();

        RemoveObject(cpu.Cpu, cpu.Name);
        // Registry entries are removed even when the vendor Remove or Dispose threw, because
        // RemoveObject swallows those failures.
        _cpus.Remove(cpu.Id);
        _cpusByName.Remove(cpu.Name);
    }

    private void RemoveObject(Base obj, string name)
    {
        // Dispose still runs when Remove throws.
        TryRun(obj.Remove, "Remove:" + name);
        TryRun(obj.Dispose, "Dispose:" + name);
    }

    /// <summary>
    /// Snapshots the members named in <c>ChangedMembers</c>; without such a list
    /// the whole value is taken under the empty member name.
    /// </summary>
    private PviValueChangedEvent SnapshotChange(string objName, long id, Variable variable, string[]? changed)
    {
        var values = new Dictionary<string, PviValue>(StringComparer.Ordinal);
        var names = new List<string>();

        Value? value = variable.Value;
        // Example: a null changed list gives one entry under key "" with the whole value. The list
        // {"a", "", "b"} gives entries "a" and "b", with the empty name skipped.
        if (changed is null || changed.Length == 0)
        {
            names.Add(string.Empty);
            values[string.Empty] = ToPviValue(value);
        }
        else
        {
            // A name repeated in the list appears twice in names but once in values, where the
            // later snapshot wins.
            foreach (string member in changed)
            {
                if (string.IsNullOrEmpty(member))
                    continue;
                names.Add(member);
                // An unresolvable member becomes an Unknown value with a null raw instead of
                // failing the event.
                values[member] = ToPviValue(MemberOf(value, member));
            }
        }

        return new PviValueChangedEvent(objName, id, names, values);
    }

    /// <summary>Resolves a member by <c>Value[path]</c>, falling back to a bracketed index path; <c>null</c> if it cannot be resolved.</summary>
    private static Value? MemberOf(Value? value, string path)
    {
        if (value is null)
            return null;

        try
        {
            // The string indexer is tried first; any exception falls through to the index form
            // below.
            return value[path];
        }
        catch (Exception)
        {
        }

        // a bracketed path addresses the element by its indices
        string trimmed = path.Trim();
        // At least one character must sit between the brackets, so "[]" gives null. "[5]" uses the
        // single-int indexer and "[2, 3]" the multi-index one.
        if (trimmed.Length > 2 && trimmed[0] == '[' && trimmed[^1] == ']')
        {
            string[] indices = trimmed[1..^1].Split(',');
            var values = new int[indices.Length];
            for (int i = 0; i < indices.Length; i++)
            {
                // Any index that is not an integer, such as in "[a]" or "[1,]", makes the whole
                // lookup null.
                if (!int.TryParse(indices[i].Trim(), System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out values[i]))
                    return null;
            }

            try
            {
                return values.Length == 1 ? value[values[0]] : value[values];
            }
            catch (Exception)
            {
                return null;
            }
        }

        return null;
    }

    internal static PviValue ToPviValue(Value? value)
    {
        if (value is null)
            return new PviValue(PviDataType.Unknown, null);

        // Types are matched by enum name, so vendor types missing from PviDataType become Unknown
        // and take the ToSystemDataTypeValue branch.
        PviDataType type = MapEnum(value.DataType.ToString(), PviDataType.Unknown);
        try
        {
            // Structures and arrays are reported with their type but no raw value; callers read
            // their members one by one.
            if (type == PviDataType.Structure || value.IsOfTypeArray)
                return new PviValue(type, null);

            var culture = System.Globalization.CultureInfo.InvariantCulture;
            // Signed integers widen to long; unsigned integers and bit strings to ulong; floats to
            // double. TimeOfDay and TOD are not listed here, so they go through PviValue.FromClr.
            return type switch
            {
                PviDataType.Boolean => new PviValue(type, value.ToBoolean(culture)),
                PviDataType.SByte or PviDataType.Int16 or PviDataType.Int32 or PviDataType.Int64 => new PviValue(type, value.ToInt64(culture)),
                PviDataType.Byte or PviDataType.UInt16 or PviDataType.UInt32 or PviDataType.UInt64 or PviDataType.WORD or PviDataType.DWORD or PviDataType.LWORD or PviDataType.UInt8 => new PviValue(type, value.ToUInt64(culture)),
                PviDataType.Single or PviDataType.Double => new PviValue(type, value.ToDouble(culture)),
                PviDataType.String or PviDataType.WString => new PviValue(type, value.ToString(culture)),
                PviDataType.TimeSpan => new PviValue(type, value.ToTimeSpan(culture)),
                PviDataType.DateTime or PviDataType.Date or PviDataType.DT => new PviValue(type, value.ToDateTime(culture)),
                _ => PviValue.FromClr(type, value.ToSystemDataTypeValue(culture)),
            };
        }
        catch (Exception)
        {
            // A value the typed accessors cannot decode is surfaced by its string form.
            try
            {
                // The string form keeps the original type tag; if even ToString throws, the raw is
                // null.
                return new PviValue(type, value.ToString());
            }
            catch (Exception)
            {
                return new PviValue(type, null);
            }
        }
    }

    internal static Value ToVendorValue(PviDataType target, PviValue value)
    {
        // A null Raw is refused before any conversion.
        object raw = value.Raw ?? throw new ArgumentException("Cannot write an unset opc-value.");
        // Example: target Int16 with raw "12" parses to 12, and raw 40000L throws
        // OverflowException. Single uses an unchecked float cast, so a double beyond float range
        // becomes infinity. For time types a non-TimeSpan raw counts as milliseconds, so 1500L
        // becomes 1.5 s. Date strings are parsed with the invariant culture in round-trip style.
        return target switch
        {
            PviDataType.Boolean => (Value)ToBool(raw),
            PviDataType.SByte => (Value)checked((sbyte)ToLong(raw)),
            PviDataType.Int16 => (Value)checked((short)ToLong(raw)),
            PviDataType.Int32 => (Value)checked((int)ToLong(raw)),
            PviDataType.Int64 => ToLong(raw),
            PviDataType.Byte or PviDataType.UInt8 => (Value)checked((byte)ToULong(raw)),
            PviDataType.UInt16 or PviDataType.WORD => (Value)checked((ushort)ToULong(raw)),
            PviDataType.UInt32 or PviDataType.DWORD => (Value)checked((uint)ToULong(raw)),
            PviDataType.UInt64 or PviDataType.LWORD => (Value)ToULong(raw),
            PviDataType.Single => (Value)(float)ToDouble(raw),
            PviDataType.Double => (Value)ToDouble(raw),
            PviDataType.String or PviDataType.WString => (Value)(Convert.ToString(raw, System.Globalization.CultureInfo.InvariantCulture) ?? string.Empty),
            PviDataType.TimeSpan or PviDataType.TimeOfDay or PviDataType.TOD => (Value)(raw is TimeSpan ts ? ts : TimeSpan.FromMilliseconds(ToLong(raw))),
            PviDataType.DateTime or PviDataType.Date or PviDataType.DT => (Value)(raw is DateTime dt
                ? dt
                : DateTime.Parse(Convert.ToString(raw, System.Globalization.CultureInfo.InvariantCulture) ?? string.Empty, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.RoundtripKind)),
            _ => throw new ArgumentException($"Cannot write a value of type {target}."),
        };
    }

    /// <summary>
    /// A string is tried as "true"/"false" first, then as an integer, so "2" gives true and "yes"
    /// throws FormatException.
    /// </summary>
    private static bool ToBool(object raw) => raw switch
    {
        bool b => b,
        long i => i != 0,
        ulong u => u != 0,
        double d => d != 0,
        string s => bool.TryParse(s, out bool b) ? b : long.Parse(s, System.Globalization.CultureInfo.InvariantCulture) != 0,
        _ => throw new ArgumentException($"Cannot convert {raw.GetType().Name} to BOOL."),
    };

    /// <summary>
    /// Doubles use Math.Round's default to-even rounding, so 2.5 gives 2 and 3.5 gives 4. Values
    /// beyond long range throw OverflowException, and TimeSpans become whole milliseconds.
    /// </summary>
    private static long ToLong(object raw) => raw switch
    {
        bool b => b ? 1L : 0,
        long i => i,
        ulong u => checked((long)u),
        double d => checked((long)Math.Round(d)),
        string s => long.Parse(s, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture),
        TimeSpan ts => checked((long)ts.TotalMilliseconds),
        _ => throw new ArgumentException($"Cannot convert {raw.GetType().Name} to an integer."),
    };

    /// <summary>
    /// Negative values throw OverflowException, except doubles that round to zero, such as -0.4.
    /// Unlike ToLong, TimeSpan is not accepted.
    /// </summary>
    private static ulong ToULong(object raw) => raw switch
    {
        bool b => b ? 1UL : 0,
        long i => checked((ulong)i),
        ulong u => u,
        double d => checked((ulong)Math.Round(d)),
        string s => ulong.Parse(s, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture),
        _ => throw new ArgumentException($"Cannot convert {raw.GetType().Name} to an unsigned integer."),
    };

    /// <summary>
    /// A ulong converts implicitly and may lose precision above 2^53.
    /// </summary>
    private static double ToDouble(object raw) => raw switch
    {
        bool b => b ? 1 : 0,
        long i => i,
        ulong u => u,
        double d => d,
        string s => double.Parse(s, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture),
        _ => throw new ArgumentException($"Cannot convert {raw.GetType().Name} to REAL."),
    };

    /// <summary>
    /// Reflects a live PVI variable into a <see cref="PviTypeInfo"/> tree - dimensions
    /// from the variable's value, members from its member collection. A variable
    /// that cannot be reflected yields <c>null</c>.
    /// </summary>
    private static PviTypeInfo? TypeInfoOf(Variable variable, int depth)
    {
        try
        {
            Value? value = variable.Value;
            if (value is null)
                return null;

            PviDataType type = MapEnum(value.DataType.ToString(), PviDataType.Unknown);

            // Array bounds come from ArrayDimensions where available.
            var dimensions = new List<(int LowerBound, int UpperBound)>();
            // Fallback example: ArrayMinIndex 1, ArrayMaxIndex 10 and ArrayLength 10 give bounds
            // (1,10). If the reads fail and both return 0 while the length is 10, the bounds
            // become (0,9).
            ArrayDimensionArray? arrayDimensions = value.ArrayDimensions;
            int arrayLength = SafeGet(() => value.ArrayLength);
            if (arrayDimensions is not null)
            {
                for (int i = 0; i < arrayDimensions.Count; i++)
                    dimensions.Add((arrayDimensions[i].StartIndex, arrayDimensions[i].EndIndex));
            }
            else if (SafeGet(() => value.IsOfTypeArray) && arrayLength > 0)
            {
                int min = SafeGet(() => value.ArrayMinIndex);
                int max = SafeGet(() => value.ArrayMaxIndex);
                dimensions.Add(max - min + 1 == arrayLength ? (min, max) : (0, arrayLength - 1));
            }

            var members = new List<PviMemberInfo>();
            // Recursion stops at MaxTypeDepth, counting the root as 0. A member at depth 16 is
            // still reported but without members of its own.
            if (type == PviDataType.Structure && depth < MaxTypeDepth && variable.Members is not null)
            {
                // Member Variable objects can also be array elements (name ".x[0]") - only
                // real structure members are wanted, each once.
                var seen = new HashSet<string>(StringComparer.Ordinal);
                foreach (object item in variable.Members.Values)
                {
                    if (item is not Variable member)
                        continue;
                    string name = MemberName(variable, member);
                    // Names starting with "[" are array elements and are skipped, as are empty
                    // names and repeats.
                    if (name.Length == 0 || name[0] == '[' || !seen.Add(name))
                        continue;
                    // A member that cannot be reflected is dropped instead of failing the parent.
                    PviTypeInfo? child = TypeInfoOf(member, depth + 1);
                    if (child is not null)
                        members.Add(new PviMemberInfo(name, child));
                }
            }

            return new PviTypeInfo(type, arrayLength, dimensions, members);
        }
        catch (Exception)
        {
            // Any exception while reflecting yields null, which the Connected handler passes on as
            // a null TypeInfo.
            return null;
        }

    }

    /// <summary>
    /// A member's plain name: <c>StructMemberName</c> where available, otherwise
    /// the object name - reduced to its last dotted segment below the parent.
    /// </summary>
    private static string MemberName(Variable parent, Variable member)
    {
        string name = SafeGet(() => member.StructMemberName);
        if (string.IsNullOrEmpty(name))
            name = member.Name ?? string.Empty;

        // Example: parent "plc1.v42" and member "plc1.v42.motor.speed" give "motor.speed" after
        // the prefix is stripped, then "speed" as the last segment.
        string prefix = parent.Name + ".";
        if (name.StartsWith(prefix, StringComparison.Ordinal))
            name = name[prefix.Length..];
        int dot = name.LastIndexOf('.');
        return dot >= 0 ? name[(dot + 1)..] : name;
    }

    /// <summary>
    /// Each module is reported by name and type text. Items that are not Module objects are
    /// skipped, and a failing Type read gives a null type.
    /// </summary>
    private static IReadOnlyList<PviUploadedItem> ModuleItems(CpuEntry cpu, System.Collections.ICollection values)
    {
        var items = new List<PviUploadedItem>();
        foreach (object item in values)
        {
            if (item is not Module module)
                continue;
            string name = module.Name ?? string.Empty;
            if (IsOwnObject(cpu, name))
                continue;
            items.Add(new PviUploadedItem(name, SafeGet(() => module.Type.ToString()), PviDataType.Unknown));
        }
        return items;
    }

    private static IReadOnlyList<PviUploadedItem> VariableItems(CpuEntry cpu, System.Collections.ICollection values)
    {
        var items = new List<PviUploadedItem>();
        foreach (object item in values)
        {
            if (item is not Variable v)
                continue;
            string name = v.Name ?? string.Empty;
            if (IsOwnObject(cpu, name))
                continue;
            // A failing read yields default(PviDataType) from SafeGet, not the Unknown fallback.
            PviDataType type = SafeGet(() =>
            {
                Value? value = v.Value;
                return value is null ? PviDataType.Unknown : MapEnum(value.DataType.ToString(), PviDataType.Unknown);
            });
            items.Add(new PviUploadedItem(name, ModuleType: null, type));
        }
        return items;
    }

    /// <summary>
    /// Ordinal prefix test that includes the dot, so cpu "plc1" does not hide "plc10.x".
    /// </summary>
    private static bool IsOwnObject(CpuEntry cpu, string name) => name.StartsWith(cpu.Name + ".", StringComparison.Ordinal);

    /// <summary>Vendor object events carry a name only; kind and handle id are recovered by searching the registries.</summary>
    private PviObjectKind KindOfName(string name)
    {
        // The search runs through cpus, then variables, then tasks. Variables and tasks are found
        // by linear scans, and no match means Service.
        if (_cpusByName.ContainsKey(name))
            return PviObjectKind.Cpu;
        foreach (VarEntry v in _vars.Values)
        {
            if (v.Name == name)
                return PviObjectKind.Variable;
        }
        foreach (CpuEntry c in _cpus.Values)
        {
            foreach ((_, string taskName, _) in c.Tasks.Values)
            {
                if (taskName == name)
                    return PviObjectKind.Task;
            }
        }

        return PviObjectKind.Service;
    }

    private long? HandleIdOfName(string name)
    {
        // Only cpus and variables resolve to an id; tasks and unknown names give null.
        if (_cpusByName.TryGetValue(name, out CpuEntry? cpu))
            return cpu.Id;
        foreach (VarEntry v in _vars.Values)
        {
            if (v.Name == name)
                return v.Id;
        }

        return null;
    }

    /// <summary>
    /// A throwing State read gives null, which MapEnum turns into Undefined.
    /// </summary>
    private static PviCpuState CpuStateOf(Cpu cpu) => MapEnum(SafeGet(() => cpu.State.ToString()), PviCpuState.Undefined);

    /// <summary>Maps a vendor enum by name - unknown members degrade to <paramref name="fallback"/> instead of throwing.</summary>
    private static TEnum MapEnum<TEnum>(string? name, TEnum fallback)
        where TEnum : struct, Enum
        => name is not null && Enum.TryParse(name, ignoreCase: false, out TEnum value) ? value : fallback;

    /// <summary>
    /// Returns default(T) on any exception: null for references, 0 or false for value types. The
    /// int reads in TypeInfoOf depend on that.
    /// </summary>
    private static T? SafeGet<T>(Func<T?> get)
    {
        try
        {
            return get();
        }
        catch (Exception)
        {
            return default;
        }
    }

    private static string? Text(PviEventArgs e)
    {
        // Success events carry no text; ErrorText is read only for a non-zero code, and a throwing
        // read gives null.
        if (e.ErrorCode == 0)
            return null;
        try
        {
            return e.ErrorText;
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>
    /// From vendor handlers this runs on the vendor's thread inside Safe; ConnectTask calls it
    /// directly on the owner thread.
    /// </summary>
    private void Emit(PviEvent evt) => _sink(evt);

    /// <summary>Vendor events must never let an exception escape into the vendor's event-dispatch thread; the sink is wrapped as well.</summary>
    private void Safe(Action handler)
    {
        try
        {
            handler();
        }
        catch (Exception ex)
        {
            // The event is lost, but the vendor's dispatch continues.
            _logger?.LogWarning(ex, "PVI vendor event handler failed - event skipped.");
        }
    }

    /// <summary>
    /// Used for teardown steps: a failure is logged at debug level and the caller goes on with its
    /// next step.
    /// </summary>
    private void TryRun(Action action, string what)
    {
        try
        {
            action();
        }
        catch (Exception ex)
        {
            _logger?.LogDebug(ex, "PVI teardown step '{Step}' failed - continuing.", what);
        }
    }

    /// <summary>
    /// A connected cpu with its variables, tasks and the upload topics already wired.
    /// </summary>
    private sealed class CpuEntry
    {
        public CpuEntry(long id, string name, Cpu cpu)
        {
            Id = id;
            Name = name;
            Cpu = cpu;
            // Variables holds handle ids that are also in _vars. Subscribed holds topics such as
            // "module", "task", "variable:", or "variable:" followed by a task address.
            Variables = new HashSet<long>();
            Tasks = new Dictionary<string, (long TaskId, string TaskName, Task Task)>(StringComparer.Ordinal);
            Subscribed = new HashSet<string>(StringComparer.Ordinal);
        }

        public long Id { get; }

        public string Name { get; }

        public Cpu Cpu { get; }

        public HashSet<long> Variables { get; }

        /// <summary>Task address -> task handle id, object name and vendor task.</summary>
        public Dictionary<string, (long TaskId, string TaskName, Task Task)> Tasks { get; }

        /// <summary>Upload topics already wired with a collection event handler.</summary>
        public HashSet<string> Subscribed { get; }
    }

    /// <summary>
    /// CpuId links back to _cpus. IsWrite decides which value handler NewVariable wired and whether
    /// WriteLeaf accepts the variable.
    /// </summary>
    private sealed record VarEntry(long Id, long CpuId, string Name, string Address, bool IsWrite, Variable Variable);
}

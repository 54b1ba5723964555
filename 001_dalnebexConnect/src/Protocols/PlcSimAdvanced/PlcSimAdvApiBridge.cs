/*
 * Wraps the Siemens simulation runtime behind IPlcSimAdvApi. The constructor takes a share of the
 * process-wide session, and ConnectRemote optionally shares one ref-counted remote manager per
 * IPv4 address and port. Attach then opens the instance, through that remote manager if one is set
 * and otherwise locally, and forwards its events. ConnectRemote must run before Attach for the
 * remote path to be used, and every other call throws through Required until Attach succeeds.
 * Batch reads and writes reuse native arrays between calls. Guard turns runtime failures into
 * PlcSimApiException, and Dispose undoes each step in reverse before releasing the remote and the
 * session.
 */
using System.Net;
using Siemens.Simatic.Simulation.Runtime;

namespace dalnebex.Connect.Protocols.PlcSimAdvanced;

/// <summary>Adapter over the Siemens in-proc managed API. The engine-wide session ref-count lives in
/// <see cref="SiemensApiSession"/>, discovery and version probing in <see cref="PlcSimAdvApiFactory"/>.</summary>
internal sealed class PlcSimAdvApiBridge : IPlcSimAdvApi
{
    private readonly string _apiVersion;
    /// <summary>
    /// Null until Attach succeeds and again after Dispose; Required throws while it is null.
    /// </summary>
    private IInstance _instance;
    private bool _disposed;
    /// <summary>
    /// The handlers are kept as fields so Dispose can remove the exact delegate instances that
    /// Attach added.
    /// </summary>
    private Delegate_SoftwareConfigurationChanged _softwareChangedHandler;
    private Delegate_II_EREC_DT_EOS_EOS _operatingStateHandler;
    private Delegate_Void _managerLostHandler;

    // Reusable read array, one element per signal. Reallocated only when the batch changes.
    private object _readArrayOwner;
    // The remote manager this bridge is attached through (null = local).
    private (uint Ip, ushort Port)? _remoteKey;
    /// <summary>
    /// Passed by ref to ReadSignals, so it is a field rather than a local; EnsureReadArray rebuilds
    /// it.
    /// </summary>
    private SDataValueByNameWithCheck[] _readArray = Array.Empty<SDataValueByNameWithCheck>();
    // Write arrays are cached per BATCH SIZE rather than held as one shared field, so batches of different
    // sizes do not reallocate on every call. After warm-up each distinct size has its array. Bounded.
    private const int MaxCachedWriteArrays = 8;
    private readonly Dictionary<int, SDataValueByName[]> _writeArrays = new();
    /// <summary>
    /// Holds the array most recently passed by ref to WriteSignals.
    /// </summary>
    private SDataValueByName[] _writeArray = Array.Empty<SDataValueByName>();

    public PlcSimAdvApiBridge(string apiVersion)
    {
        _apiVersion = apiVersion;
        // If acquisition throws, no bridge exists, so the matching Release in Dispose is never
        // owed.
        SiemensApiSession.AcquireOrThrow(SimulationRuntimeManager.Shutdown);
    }

    public string ApiVersion => _apiVersion;

    public bool IsRuntimeManagerAvailable()
    {
        // Any exception from the runtime, such as a load failure, is reported as unavailable
        // rather than thrown.
        try { return SimulationRuntimeManager.IsRuntimeManagerAvailable; }
        catch (Exception) { return false; }
    }

    // One process-wide connection per "ip:port", REF-COUNTED across every binding: a connection is only
    // disconnected when its last user releases it.
    private static readonly object RemoteGate = new();
    /// <summary>
    /// Keyed by the IPv4 bytes packed into a uint plus the port; each entry holds the shared
    /// manager and its user count.
    /// </summary>
    private static readonly Dictionary<(uint Ip, ushort Port), (IRemoteRuntimeManager Mgr, int Refs)> Remotes = new();

    public void ConnectRemote(IPAddress address, ushort port)
    {
        // A second call returns even with another address, so a binding adds only one reference
        // and releases only one.
        if (_remoteKey is not null) return; // a binding connects once
        var bytes = address.GetAddressBytes();
        // RemoteConnect takes exactly four address bytes, so IPv6 is refused here.
        if (bytes.Length != 4) throw new PlcSimApiException($"remote {address} is not an IPv4 address", PlcSimErrorCode.WrongArgument);
        var key = (BitConverter.ToUInt32(bytes, 0), port);
        lock (RemoteGate)
        {
            // The endpoint is already connected, so only the count rises and no new connection is
            // opened.
            if (Remotes.TryGetValue(key, out var entry)) Remotes[key] = (entry.Mgr, entry.Refs + 1);
            else
            {
                // If RemoteConnect throws, neither Remotes nor _remoteKey changes, so no reference
                // is left behind.
                var mgr = Guard(() => SimulationRuntimeManager.RemoteConnect(bytes[0], bytes[1], bytes[2], bytes[3], port), $"connect remote {address}:{port}");
                Remotes[key] = (mgr, 1);
            }
            _remoteKey = key;
        }
    }

    private void ReleaseRemote()
    {
        if (_remoteKey is not { } key) return;
        // Cleared before taking the lock, so a repeated call, for example a second Dispose,
        // returns at once.
        _remoteKey = null;
        lock (RemoteGate)
        {
            if (!Remotes.TryGetValue(key, out var entry)) return;
            // Example: with two bindings on one endpoint, the count goes from 2 to 1 and the
            // connection stays; the last release removes and disconnects it.
            if (entry.Refs > 1) { Remotes[key] = (entry.Mgr, entry.Refs - 1); return; }
            Remotes.Remove(key);
            // The entry is already gone, so a later ConnectRemote opens a fresh connection even if
            // this disconnect failed.
            try { entry.Mgr.Disconnect(); }
            catch (Exception) { /* best effort */ }
        }
    }

    public void Attach(string instanceName)
    {
        IRemoteRuntimeManager remote = null;
        // If the entry is missing, remote stays null and the instance is opened locally.
        if (_remoteKey is { } key)
            lock (RemoteGate) { if (Remotes.TryGetValue(key, out var entry)) remote = entry.Mgr; }
        _instance = Guard(() => remote is not null ? remote.CreateInterface(instanceName) : SimulationRuntimeManager.CreateInterface(instanceName), $"attach to instance '{instanceName}'");

        // The handlers only forward to our own events.
        _softwareChangedHandler = (_, _) => SoftwareConfigurationChanged?.Invoke();
        // The state is the last of the five arguments, cast by its numeric value.
        _operatingStateHandler = (_, _, _, _, state) => OperatingStateChanged?.Invoke((PlcSimOperatingState)state);
        _managerLostHandler = () => RuntimeManagerLost?.Invoke();
        // The handlers are assigned before this block, so if a step here fails, Dispose still
        // removes whichever of them are set.
        Guard(() =>
        {
            _instance.RegisterOnSoftwareConfigurationChangedEvent();
            _instance.OnSoftwareConfigurationChanged += _softwareChangedHandler;
            _instance.RegisterOnOperatingStateChangedEvent();
            _instance.OnOperatingStateChanged += _operatingStateHandler;
            // The manager-lost registration is engine-wide: armed once and shared by every binding.
            PlcSimAdvManagerEventArming.ManagerLost.TryArm(SimulationRuntimeManager.RegisterOnRunTimeManagerLostEvent);
            SimulationRuntimeManager.OnRunTimemanagerLost += _managerLostHandler;
        }, "subscribe to runtime events");
    }

    public PlcSimOperatingState GetOperatingState()
    {
        var instance = Required();
        return Guard(() => (PlcSimOperatingState)instance.OperatingState, "read operating state");
    }

    public void PowerOnAndRun(TimeSpan timeout)
    {
        var instance = Required();
        // At least 1 ms, with fractions dropped: TimeSpan.Zero gives 1 and 2.5 s gives 2500.
        var ms = (uint)Math.Max(1, timeout.TotalMilliseconds);
        Guard(() =>
        {
            // The state is read again after PowerOn, so an instance that is Off and reaches Stop
            // is also started in this one call; one already running is left alone. Warning codes
            // count as success.
            if (instance.OperatingState == EOperatingState.Off)
            {
                var result = (PlcSimErrorCode)instance.PowerOn(ms);
                if (result != PlcSimErrorCode.Ok && !PlcSimErrorCodes.IsWarning(result))
                    throw new PlcSimApiException($"PowerOn: {PlcSimErrorCodes.Describe(result)}", result);
            }
            if (instance.OperatingState == EOperatingState.Stop)
            {
                var runResult = (PlcSimErrorCode)instance.Run(ms);
                if (runResult != PlcSimErrorCode.Ok && !PlcSimErrorCodes.IsWarning(runResult))
                    throw new PlcSimApiException($"Run: {PlcSimErrorCodes.Describe(runResult)}", runResult);
            }
        }, "power-on/run");
    }

    public IReadOnlyList<PlcSimTagInfo> BrowseTags(bool hmiOnly, string dataBlockFilter)
    {
        var instance = Required();
        return Guard(() =>
        {
            // Process image and marker scope lists IOM tags only; any other scope also lists data
            // blocks, narrowed by dataBlockFilter.
            if (PlcSimTagMap.SelectTagListScope(dataBlockFilter) == PlcSimTagListScope.ProcessImageAndMarkers)
                instance.UpdateTagList(ETagListDetails.IOM, hmiOnly);
            else
                instance.UpdateTagList(ETagListDetails.IOMDB, hmiOnly, dataBlockFilter);
            // A null tag list is treated as empty.
            var infos = instance.TagInfos ?? Array.Empty<STagInfo>();
            var result = new List<PlcSimTagInfo>(infos.Length);
            // Entries without a name are skipped; a tag counts as an array when it has at least
            // one dimension.
            foreach (var info in infos)
                if (!string.IsNullOrEmpty(info.Name)) result.Add(new PlcSimTagInfo(info.Name, (PlcSimArea)info.Area, (PlcSimPrimitiveType)info.PrimitiveDataType, info.Dimension is { Length: > 0 }));
            return result;
        }, "browse tags");
    }

    public void ReadBatch(PlcSimBatch batch)
    {
        var instance = Required();
        EnsureReadArray(batch);
        var anyChanged = false;
        // anyChanged is captured by the lambda so it can be passed by ref, then copied to the
        // batch.
        Guard(() => instance.ReadSignals(ref _readArray, ref anyChanged), $"read signals via '{instance.Name}'");
        batch.AnyChanged = anyChanged;
        // Bounds the loop in case the runtime returns an array of another length.
        var n = Math.Min(batch.Count, _readArray.Length);
        for (var i = 0; i < n; i++)
        {
            batch.ErrorCodes[i] = (PlcSimErrorCode)_readArray[i].ErrorCode;
            batch.Changed[i] = _readArray[i].ValueHasChanged;
            // Values are replaced only for Ok signals, so a failed signal keeps its previous value
            // while ErrorCodes records the failure; the type always comes from the batch.
            if ((PlcSimErrorCode)_readArray[i].ErrorCode == PlcSimErrorCode.Ok)
                batch.Values[i] = FromDataValue(_readArray[i].DataValue, batch.Values[i].Type);
        }
    }

    public void WriteBatch(PlcSimBatch batch)
    {
        var instance = Required();
        _writeArray = RentWriteArray(batch.Count);
        for (var i = 0; i < batch.Count; i++)
            _writeArray[i] = new SDataValueByName { Name = batch.Names[i], DataValue = ToDataValue(in batch.Values[i]) };
        Guard(() => instance.WriteSignals(ref _writeArray), $"write signals via '{instance.Name}'");
        // WriteSignals takes the array by ref and may swap it, so the returned array is cached
        // under its own length.
        CacheWriteArray(_writeArray);
        var n = Math.Min(batch.Count, _writeArray.Length);
        for (var i = 0; i < n; i++)
            batch.ErrorCodes[i] = (PlcSimErrorCode)_writeArray[i].ErrorCode;
    }

    /// <summary>Write array of the batch's size — rented from the per-size cache (a steady multi-binding session
    /// gets one array per distinct size and never reallocates; see the cache field comment).</summary>
    private SDataValueByName[] RentWriteArray(int length)
    {
        // The length check guards against an entry whose array does not match its key.
        if (_writeArrays.TryGetValue(length, out var cached) && cached.Length == length) return cached;
        var fresh = new SDataValueByName[length];
        // New arrays are cached at once, so the next batch of this size reuses them.
        CacheWriteArray(fresh);
        return fresh;
    }

    private void CacheWriteArray(SDataValueByName[] array)
    {
        // Empty arrays are never cached, so an empty batch allocates a new empty array each time.
        if (array.Length == 0) return;
        // Once eight sizes are cached, a new size gets a fresh array on every call, while the
        // sizes already cached can still be replaced.
        if (_writeArrays.Count >= MaxCachedWriteArrays && !_writeArrays.ContainsKey(array.Length)) return; // bounded
        _writeArrays[array.Length] = array;
    }

    public event Action SoftwareConfigurationChanged;
    public event Action<PlcSimOperatingState> OperatingStateChanged;
    public event Action RuntimeManagerLost;

    public void Dispose()
    {
        // Makes Dispose idempotent; a second call does nothing.
        if (_disposed) return;
        _disposed = true;
        try
        {
            if (_instance is not null)
            {
                if (_softwareChangedHandler is not null)
                {
                    _instance.OnSoftwareConfigurationChanged -= _softwareChangedHandler;
                    _instance.UnregisterOnSoftwareConfigurationChangedEvent(); // reverses the Attach registration
                }
                if (_operatingStateHandler is not null)
                {
                    _instance.OnOperatingStateChanged -= _operatingStateHandler;
                    _instance.UnregisterOnOperatingStateChangedEvent(); // reverses the Attach registration
                }
            }
        }
        catch (Exception) { /* ignore */ }
        try
        {
            // Each binding removes only its own handler from the runtime-wide event.
            if (_managerLostHandler is not null) SimulationRuntimeManager.OnRunTimemanagerLost -= _managerLostHandler;
        }
        catch (Exception) { /* ignore */ }
        // NOT UnregisterOnRunTimeManagerLostEvent here — the registration is shared by the other bindings.
        SoftwareConfigurationChanged = null;
        // Together with the line above, clearing the events drops callers' handlers so this bridge
        // no longer holds them.
        OperatingStateChanged = null;
        RuntimeManagerLost = null;
        // Release our local handle after the events are deregistered above.
        try { (_instance as IDisposable)?.Dispose(); } catch (Exception) { /* ignore */ }
        _instance = null;
        // The remote registration and the session subscription both live exactly as long as this binding.
        ReleaseRemote();
        // The session share is released last, after the instance and the remote connection that
        // depend on it.
        SiemensApiSession.Release();
    }

    private void EnsureReadArray(PlcSimBatch batch)
    {
        // Reused only for the same batch object with an unchanged count; another batch with
        // identical names still rebuilds.
        if (ReferenceEquals(_readArrayOwner, batch) && _readArray.Length == batch.Count) return;
        _readArray = new SDataValueByNameWithCheck[batch.Count];
        for (var i = 0; i < batch.Count; i++)
        {
            _readArray[i] = new SDataValueByNameWithCheck { Name = batch.Names[i] };
            // Each signal's type is preset from the batch, and FromDataValue later reads the
            // result with that same type.
            _readArray[i].DataValue.Type = (EPrimitiveDataType)batch.Values[i].Type;
        }
        _readArrayOwner = batch;
    }

    private static PlcSimValue FromDataValue(SDataValue value, PlcSimPrimitiveType expected)
    {
        // For a type not handled below, the result carries only Type.
        var v = new PlcSimValue { Type = expected };
        switch (expected)
        {
            case PlcSimPrimitiveType.Bool: v.Bool = value.Bool; break;
            case PlcSimPrimitiveType.Int8: v.Integer = value.Int8; break;
            case PlcSimPrimitiveType.Int16: v.Integer = value.Int16; break;
            case PlcSimPrimitiveType.Int32: v.Integer = value.Int32; break;
            case PlcSimPrimitiveType.Int64: v.Integer = value.Int64; break;
            case PlcSimPrimitiveType.UInt8: v.Integer = value.UInt8; break;
            case PlcSimPrimitiveType.UInt16: v.Integer = value.UInt16; break;
            case PlcSimPrimitiveType.UInt32: v.Integer = value.UInt32; break;
            // Reinterpreted bit for bit: values above long.MaxValue turn negative, so 2^64−1
            // becomes −1, and ToDataValue reverses this.
            case PlcSimPrimitiveType.UInt64: v.Integer = unchecked((long)value.UInt64); break;
            case PlcSimPrimitiveType.Float: v.Real = value.Float; break;
            case PlcSimPrimitiveType.Double: v.Real = value.Double; break;
        }
        return v;
    }

    private static SDataValue ToDataValue(in PlcSimValue value)
    {
        var dv = new SDataValue { Type = (EPrimitiveDataType)value.Type };
        switch (value.Type)
        {
            case PlcSimPrimitiveType.Bool: dv.Bool = value.Bool; break;
            // The narrowing casts keep only the low bits: Integer 300 written as Int8 gives 44,
            // and −1 written as UInt8 gives 255.
            case PlcSimPrimitiveType.Int8: dv.Int8 = unchecked((sbyte)value.Integer); break;
            case PlcSimPrimitiveType.Int16: dv.Int16 = unchecked((short)value.Integer); break;
            case PlcSimPrimitiveType.Int32: dv.Int32 = unchecked((int)value.Integer); break;
            case PlcSimPrimitiveType.Int64: dv.Int64 = value.Integer; break;
            case PlcSimPrimitiveType.UInt8: dv.UInt8 = unchecked((byte)value.Integer); break;
            case PlcSimPrimitiveType.UInt16: dv.UInt16 = unchecked((ushort)value.Integer); break;
            case PlcSimPrimitiveType.UInt32: dv.UInt32 = unchecked((uint)value.Integer); break;
            case PlcSimPrimitiveType.UInt64: dv.UInt64 = unchecked((ulong)value.Integer); break;
            // Narrowing to float can lose precision.
            case PlcSimPrimitiveType.Float: dv.Float = (float)value.Real; break;
            case PlcSimPrimitiveType.Double: dv.Double = value.Real; break;
        }
        return dv;
    }

    private IInstance Required() =>
        _instance ?? throw new PlcSimApiException("PLCSIM Advanced API is not attached to an instance", PlcSimErrorCode.ApiNotInitialized);

    /// <summary>
    /// PlcSimApiException passes through unchanged; both runtime exception types keep their
    /// RuntimeErrorCode, and any other exception becomes InvalidErrorCode with its message.
    /// </summary>
    private static T Guard<T>(Func<T> action, string what)
    {
        try { return action(); }
        catch (PlcSimApiException) { throw; }
        catch (SimulationRuntimeException ex)
        {
            var code = (PlcSimErrorCode)ex.RuntimeErrorCode;
            throw new PlcSimApiException($"PLCSIM Advanced API: {what} failed: {PlcSimErrorCodes.Describe(code)}", code, ex);
        }
        catch (SimulationInitializationException ex)
        {
            var code = (PlcSimErrorCode)ex.RuntimeErrorCode;
            throw new PlcSimApiException($"PLCSIM Advanced API: {what} failed: {PlcSimErrorCodes.Describe(code)}", code, ex);
        }
        catch (Exception ex)
        {
            throw new PlcSimApiException($"PLCSIM Advanced API: {what} failed: {ex.Message}", PlcSimErrorCode.InvalidErrorCode, ex);
        }
    }

    /// <summary>
    /// Adapts an action to the generic overload so both share the same exception mapping.
    /// </summary>
    private static void Guard(Action action, string what) => Guard<object>(() => { action(); return null; }, what);
}

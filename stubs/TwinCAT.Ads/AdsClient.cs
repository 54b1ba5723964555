// Stand-in for Beckhoff.TwinCAT.Ads (the ADS client, not served by NuGet for this build): the members the
// project calls, working over an in-memory ADS target (AdsMemoryTarget: a symbol table with value bytes)
// registered under the AMS NetId and port the client connects to. Handles (0xF003/0xF005), sum read/write
// (0xF080/0xF081), device notifications and the flat symbol upload are served from that image. A target taken
// offline (Online = false) answers no request: its clients see the connection lost and requests time out.
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Text;
using TwinCAT.Ads.TypeSystem;
using TwinCAT.TypeSystem;

namespace TwinCAT
{
    public enum ConnectionState { None, Disconnected, Connected, Lost }

    public sealed class ConnectionStateChangedEventArgs : EventArgs
    {
        public ConnectionStateChangedEventArgs(ConnectionState newState, ConnectionState oldState, Exception? exception = null)
        {
            NewState = newState;
            OldState = oldState;
            Exception = exception;
        }

        public ConnectionState NewState { get; }
        public ConnectionState OldState { get; }
        public Exception? Exception { get; }
    }

    public enum SymbolsLoadMode { Flat, VirtualTree, DynamicTree }

    public sealed class SymbolLoaderSettings
    {
        public SymbolLoaderSettings(SymbolsLoadMode mode) { SymbolsLoadMode = mode; }
        public SymbolsLoadMode SymbolsLoadMode { get; }
    }
}

namespace TwinCAT.TypeSystem
{
    public enum DataTypeCategory { Unknown, Primitive, Alias, Enum, Array, Struct, FunctionBlock, Program, Function, SubRange, String, Bitset, Pointer, Union, Reference, Interface }

    public interface ISymbol
    {
        string InstancePath { get; }
        string TypeName { get; }
        int ByteSize { get; }
        DataTypeCategory Category { get; }
    }
}

namespace TwinCAT.Ads
{
    public enum AdsErrorCode : uint
    {
        NoError = 0,
        InternalError = 0x0001,
        PortNotConnected = 0x0006,
        TargetMachineNotFound = 0x0007,
        DeviceServiceNotSupported = 0x0701,
        DeviceInvalidGroup = 0x0702,
        DeviceInvalidOffset = 0x0703,
        DeviceInvalidSize = 0x0705,
        DeviceInvalidData = 0x0706,
        DeviceSymbolNotFound = 0x0710,
        DeviceNotifyHandleInvalid = 0x0714,
        DeviceInvalidParam = 0x070B,
        ClientSyncTimeOut = 0x0745,
    }

    public static class AdsErrorCodeExtensions
    {
        public static bool Succeeded(this AdsErrorCode code) => code == AdsErrorCode.NoError;
        public static bool Failed(this AdsErrorCode code) => code != AdsErrorCode.NoError;
    }

    public class AdsErrorException : Exception
    {
        public AdsErrorException(string message, AdsErrorCode errorCode) : base($"{message} ({errorCode})") { ErrorCode = errorCode; }
        public AdsErrorCode ErrorCode { get; }
    }

    public enum AdsTransMode { None = 0, ClientCycle = 1, ClientOnChange = 2, Cyclic = 3, OnChange = 4 }

    public sealed class NotificationSettings
    {
        /// <param name="cycleTime">Check interval in ms.</param>
        /// <param name="maxDelay">Longest delay before a notification is sent, in ms.</param>
        public NotificationSettings(AdsTransMode mode, int cycleTime, int maxDelay)
        {
            NotificationMode = mode;
            CycleTime = cycleTime;
            MaxDelay = maxDelay;
        }

        public AdsTransMode NotificationMode { get; }
        public int CycleTime { get; }
        public int MaxDelay { get; }
    }

    public sealed class AdsNotificationEventArgs : EventArgs
    {
        public uint Handle { get; init; }
        public object? UserData { get; init; }
        public ReadOnlyMemory<byte> Data { get; init; }
    }

    public sealed class AdsNotificationExEventArgs : EventArgs
    {
        public uint Handle { get; init; }
        public object? UserData { get; init; }
        public object? Value { get; init; }
    }

    public readonly record struct ResultReadBytes(AdsErrorCode ErrorCode, ReadOnlyMemory<byte> Data)
    {
        public bool Succeeded => ErrorCode == AdsErrorCode.NoError;
    }

    public enum AdsState { Invalid = 0, Idle = 1, Reset = 2, Init = 3, Start = 4, Run = 5, Stop = 6, Config = 15 }

    public readonly record struct StateInfo(AdsState AdsState, short DeviceState);

    /// <summary>
    /// In-memory ADS device: symbols with type, category and value bytes (little endian, as ADS carries them).
    /// Register one under "netId:port" for an <see cref="AdsClient"/> to reach it.
    /// </summary>
    public sealed class AdsMemoryTarget
    {
        private static readonly ConcurrentDictionary<string, AdsMemoryTarget> Registry = new(StringComparer.OrdinalIgnoreCase);
        internal readonly Dictionary<string, AdsMemorySymbol> Symbols = new(StringComparer.OrdinalIgnoreCase);
        internal readonly Dictionary<uint, AdsMemorySymbol> Handles = new();
        private uint _nextHandle = 0x1000;
        private uint _nextOffset;

        public object SyncRoot { get; } = new();
        public AdsState State { get; set; } = AdsState.Run;
        private volatile bool _online = true;
        private readonly List<DateTime> _stateRequests = new();

        /// <summary>False: the device is unreachable — connected clients see the connection lost, requests time out.</summary>
        public bool Online
        {
            get => _online;
            set
            {
                var wasOnline = _online;
                _online = value;
                if (wasOnline && !value) WentOffline?.Invoke();
            }
        }

        /// <summary>When each ReadState request reached (or, offline, failed to reach) the device, UTC.</summary>
        public IReadOnlyList<DateTime> StateRequests { get { lock (_stateRequests) return _stateRequests.ToArray(); } }

        internal void RecordStateRequest() { lock (_stateRequests) _stateRequests.Add(DateTime.UtcNow); }

        internal event Action? WentOffline;

        /// <summary>Adds a symbol; its value lives at IndexGroup 0x4040 (PLC memory) at the next free offset.</summary>
        public void AddSymbol(string instancePath, string typeName, int byteSize,
            DataTypeCategory category = DataTypeCategory.Primitive, uint? indexGroup = null)
        {
            lock (SyncRoot)
            {
                Symbols[instancePath] = new AdsMemorySymbol(instancePath, typeName, byteSize, category,
                    indexGroup ?? 0x4040, _nextOffset, new byte[byteSize]);
                _nextOffset += (uint)Math.Max(byteSize, 1);
            }
        }

        public byte[]? Value(string instancePath) { lock (SyncRoot) return Symbols.TryGetValue(instancePath, out var s) ? s.Data : null; }

        /// <summary>Stores new value bytes (as the PLC program would) and notifies subscribed clients.</summary>
        public void SetValue(string instancePath, ReadOnlySpan<byte> data)
        {
            AdsMemorySymbol? sym;
            lock (SyncRoot)
            {
                if (!Symbols.TryGetValue(instancePath, out sym)) throw new KeyNotFoundException(instancePath);
                data[..Math.Min(data.Length, sym.Data.Length)].CopyTo(sym.Data);
            }
            Changed?.Invoke(sym);
        }

        internal event Action<AdsMemorySymbol>? Changed;

        internal void RaiseChanged(AdsMemorySymbol sym) => Changed?.Invoke(sym);

        internal uint CreateHandle(AdsMemorySymbol sym)
        {
            lock (SyncRoot) { var h = _nextHandle++; Handles[h] = sym; return h; }
        }

        internal bool ReleaseHandle(uint handle) { lock (SyncRoot) return Handles.Remove(handle); }

        internal AdsMemorySymbol? ByAddress(uint indexGroup, uint indexOffset)
        {
            lock (SyncRoot)
            {
                if (indexGroup == 0xF005) return Handles.TryGetValue(indexOffset, out var h) ? h : null;
                foreach (var s in Symbols.Values)
                    if (s.IndexGroup == indexGroup && s.IndexOffset == indexOffset) return s;
                return null;
            }
        }

        public static void Register(string netId, int port, AdsMemoryTarget target) => Registry[$"{netId}:{port}"] = target;

        public static void Unregister(string netId, int port) => Registry.TryRemove($"{netId}:{port}", out _);

        internal static AdsMemoryTarget? Find(string netId, int port) => Registry.TryGetValue($"{netId}:{port}", out var t) ? t : null;
    }

    internal sealed class AdsMemorySymbol(string path, string typeName, int byteSize, DataTypeCategory category,
        uint indexGroup, uint indexOffset, byte[] data) : IAdsSymbol
    {
        public string InstancePath { get; } = path;
        public string TypeName { get; } = typeName;
        public int ByteSize { get; } = byteSize;
        public DataTypeCategory Category { get; } = category;
        public uint IndexGroup { get; } = indexGroup;
        public uint IndexOffset { get; } = indexOffset;
        public byte[] Data { get; } = data;
    }

    public class AdsClient : IDisposable
    {
        private AdsMemoryTarget? _target;
        private readonly Dictionary<uint, Notification> _notifications = new();
        private uint _nextNotification = 1;
        private bool _disposed;

        public event EventHandler<AdsNotificationExEventArgs>? AdsNotificationEx;
        public event EventHandler<AdsNotificationEventArgs>? AdsNotification;
        public event EventHandler<ConnectionStateChangedEventArgs>? ConnectionStateChanged;

        public bool IsConnected => _target != null;

        internal AdsMemoryTarget Target
        {
            get
            {
                var target = _target ?? throw new AdsErrorException("ADS client is not connected", AdsErrorCode.PortNotConnected);
                return target.Online ? target : throw new AdsErrorException("ADS request timed out", AdsErrorCode.ClientSyncTimeOut);
            }
        }

        /// <summary>The target, or the error code a request gets when it cannot reach one.</summary>
        private AdsErrorCode Reach(out AdsMemoryTarget target)
        {
            target = _target!;
            if (target == null) return AdsErrorCode.PortNotConnected;
            return target.Online ? AdsErrorCode.NoError : AdsErrorCode.ClientSyncTimeOut;
        }

        /// <param name="netId">AMS NetId, six dot-separated bytes (e.g. 5.1.2.3.1.1).</param>
        public void Connect(string netId, int port)
        {
            if (_disposed) throw new ObjectDisposedException(nameof(AdsClient));
            var parts = (netId ?? "").Trim().Split('.');
            if (parts.Length != 6 || !parts.All(p => byte.TryParse(p, out _)))
                throw new FormatException($"'{netId}' is not an AMS NetId (six dot-separated bytes).");
            var target = AdsMemoryTarget.Find(string.Join('.', parts.Select(byte.Parse)), port)
                ?? throw new AdsErrorException($"No ADS route to {netId}:{port}", AdsErrorCode.TargetMachineNotFound);
            var old = _target == null ? ConnectionState.Disconnected : ConnectionState.Connected;
            _target = target;
            target.Changed += OnTargetChanged;
            target.WentOffline += OnTargetOffline;
            ConnectionStateChanged?.Invoke(this, new ConnectionStateChangedEventArgs(ConnectionState.Connected, old));
        }

        /// <summary>
        /// DeviceState is always 0 in this stub, whereas TwinCAT returns the device state that the
        /// target reports.
        /// </summary>
        public StateInfo ReadState()
        {
            var target = _target ?? throw new AdsErrorException("ADS client is not connected", AdsErrorCode.PortNotConnected);
            target.RecordStateRequest();
            return new(Target.State, 0);
        }

        private void OnTargetOffline() =>
            ConnectionStateChanged?.Invoke(this, new ConnectionStateChangedEventArgs(ConnectionState.Lost, ConnectionState.Connected,
                new AdsErrorException("ADS connection lost", AdsErrorCode.ClientSyncTimeOut)));

        public uint CreateVariableHandle(string symbolPath)
        {
            var target = Target;
            lock (target.SyncRoot)
            {
                if (!target.Symbols.TryGetValue(symbolPath, out var sym))
                    throw new AdsErrorException($"Symbol '{symbolPath}' not found", AdsErrorCode.DeviceSymbolNotFound);
                return target.CreateHandle(sym);
            }
        }

        public void DeleteVariableHandle(uint variableHandle)
        {
            if (!Target.ReleaseHandle(variableHandle))
                throw new AdsErrorException($"Invalid handle {variableHandle}", AdsErrorCode.DeviceInvalidOffset);
        }

        public IAdsSymbol ReadSymbol(string symbolPath)
        {
            var target = Target;
            lock (target.SyncRoot)
                return target.Symbols.TryGetValue(symbolPath, out var sym)
                    ? sym
                    : throw new AdsErrorException($"Symbol '{symbolPath}' not found", AdsErrorCode.DeviceSymbolNotFound);
        }

        public ResultReadBytes ReadAsResult(uint indexGroup, uint indexOffset, int length)
        {
            var buffer = new byte[length];
            var code = TryRead(indexGroup, indexOffset, buffer, out var read);
            return new ResultReadBytes(code, code == AdsErrorCode.NoError ? buffer.AsMemory(0, read) : ReadOnlyMemory<byte>.Empty);
        }

        public AdsErrorCode TryRead(uint indexGroup, uint indexOffset, Memory<byte> readBuffer, out int readBytes)
        {
            readBytes = 0;
            var reach = Reach(out var target);
            if (reach != AdsErrorCode.NoError) return reach;
            lock (target.SyncRoot)
            {
                var sym = target.ByAddress(indexGroup, indexOffset);
                if (sym == null) return indexGroup == 0xF005 ? AdsErrorCode.DeviceSymbolNotFound : AdsErrorCode.DeviceInvalidOffset;
                readBytes = Math.Min(readBuffer.Length, sym.Data.Length);
                sym.Data.AsSpan(0, readBytes).CopyTo(readBuffer.Span);
                return AdsErrorCode.NoError;
            }
        }

        public void Write(uint indexGroup, uint indexOffset, ReadOnlyMemory<byte> writeBuffer)
        {
            var code = TryWrite(indexGroup, indexOffset, writeBuffer);
            if (code != AdsErrorCode.NoError)
                throw new AdsErrorException($"ADS write to {indexGroup:X}:{indexOffset:X} failed", code);
        }

        public AdsErrorCode TryWrite(uint indexGroup, uint indexOffset, ReadOnlyMemory<byte> writeBuffer)
        {
            var reach = Reach(out var target);
            if (reach != AdsErrorCode.NoError) return reach;
            AdsMemorySymbol? sym;
            lock (target.SyncRoot)
            {
                sym = target.ByAddress(indexGroup, indexOffset);
                if (sym == null) return indexGroup == 0xF005 ? AdsErrorCode.DeviceSymbolNotFound : AdsErrorCode.DeviceInvalidOffset;
                if (writeBuffer.Length > sym.Data.Length) return AdsErrorCode.DeviceInvalidSize;
                writeBuffer.Span.CopyTo(sym.Data);
            }
            target.RaiseChanged(sym);
            return AdsErrorCode.NoError;
        }

        /// <summary>
        /// ReadWrite service: handle by name (0xF003), sum read (0xF080, offset = item count) and sum write
        /// (0xF081); other groups read the addressed value after writing the request to it.
        /// </summary>
        public AdsErrorCode TryReadWrite(uint indexGroup, uint indexOffset, Memory<byte> readBuffer, ReadOnlyMemory<byte> writeBuffer, out int readBytes)
        {
            readBytes = 0;
            var reach = Reach(out var target);
            if (reach != AdsErrorCode.NoError) return reach;
            switch (indexGroup)
            {
                case 0xF003:
                {
                    var name = Encoding.ASCII.GetString(writeBuffer.Span).TrimEnd('\0');
                    AdsMemorySymbol? sym;
                    lock (target.SyncRoot) target.Symbols.TryGetValue(name, out sym);
                    if (sym == null) return AdsErrorCode.DeviceSymbolNotFound;
                    if (readBuffer.Length < 4) return AdsErrorCode.DeviceInvalidSize;
                    BinaryPrimitives.WriteUInt32LittleEndian(readBuffer.Span, target.CreateHandle(sym));
                    readBytes = 4;
                    return AdsErrorCode.NoError;
                }
                case 0xF080:
                {
                    var count = (int)indexOffset;
                    if (writeBuffer.Length < count * 12) return AdsErrorCode.DeviceInvalidSize;
                    var req = writeBuffer.Span;
                    var total = 0;
                    for (var i = 0; i < count; i++) total += (int)BinaryPrimitives.ReadUInt32LittleEndian(req[(i * 12 + 8)..]);
                    if (readBuffer.Length < count * 4 + total) return AdsErrorCode.DeviceInvalidSize;
                    var resp = readBuffer.Span;
                    var dataOffset = count * 4;
                    for (var i = 0; i < count; i++)
                    {
                        var ig = BinaryPrimitives.ReadUInt32LittleEndian(req[(i * 12)..]);
                        var io = BinaryPrimitives.ReadUInt32LittleEndian(req[(i * 12 + 4)..]);
                        var len = (int)BinaryPrimitives.ReadUInt32LittleEndian(req[(i * 12 + 8)..]);
                        var tmp = new byte[len];
                        var code = TryRead(ig, io, tmp, out _);
                        BinaryPrimitives.WriteUInt32LittleEndian(resp[(i * 4)..], (uint)code);
                        tmp.CopyTo(resp.Slice(dataOffset, len));
                        dataOffset += len;
                    }
                    readBytes = dataOffset;
                    return AdsErrorCode.NoError;
                }
                case 0xF081:
                {
                    var count = (int)indexOffset;
                    if (writeBuffer.Length < count * 12 || readBuffer.Length < count * 4) return AdsErrorCode.DeviceInvalidSize;
                    var req = writeBuffer;
                    var dataOffset = count * 12;
                    for (var i = 0; i < count; i++)
                    {
                        var ig = BinaryPrimitives.ReadUInt32LittleEndian(req.Span[(i * 12)..]);
                        var io = BinaryPrimitives.ReadUInt32LittleEndian(req.Span[(i * 12 + 4)..]);
                        var len = (int)BinaryPrimitives.ReadUInt32LittleEndian(req.Span[(i * 12 + 8)..]);
                        var code = dataOffset + len <= req.Length
                            ? TryWrite(ig, io, req.Slice(dataOffset, len))
                            : AdsErrorCode.DeviceInvalidSize;
                        BinaryPrimitives.WriteUInt32LittleEndian(readBuffer.Span[(i * 4)..], (uint)code);
                        dataOffset += len;
                    }
                    readBytes = count * 4;
                    return AdsErrorCode.NoError;
                }
                default:
                {
                    if (writeBuffer.Length > 0)
                    {
                        var w = TryWrite(indexGroup, indexOffset, writeBuffer);
                        if (w != AdsErrorCode.NoError) return w;
                    }
                    return TryRead(indexGroup, indexOffset, readBuffer, out readBytes);
                }
            }
        }

        public object ReadValue(string symbolPath, Type type)
        {
            var sym = (AdsMemorySymbol)ReadSymbol(symbolPath);
            byte[] copy;
            lock (Target.SyncRoot) copy = (byte[])sym.Data.Clone();
            return AdsValueCodec.Decode(copy, type, sym.TypeName);
        }

        public void WriteValue(string symbolPath, object value)
        {
            var sym = (AdsMemorySymbol)ReadSymbol(symbolPath);
            var bytes = AdsValueCodec.Encode(AdsValueCodec.ToSymbolType(value, sym.TypeName), sym.ByteSize, sym.TypeName);
            var target = Target;
            lock (target.SyncRoot) bytes.AsSpan(0, Math.Min(bytes.Length, sym.Data.Length)).CopyTo(sym.Data);
            target.RaiseChanged(sym);
        }

        private sealed class Notification(AdsMemorySymbol symbol, object? userData, Type? type, int size, NotificationSettings settings)
        {
            public AdsMemorySymbol Symbol { get; } = symbol;
            public object? UserData { get; } = userData;
            public Type? Type { get; } = type;
            public int Size { get; } = size;
            public NotificationSettings Settings { get; } = settings;
            public byte[]? LastSent { get; set; }
            public Timer? Cycle { get; set; }
        }

        /// <summary>Notification whose value arrives typed (<see cref="AdsNotificationEx"/>); the first is sent at once.</summary>
        public uint AddDeviceNotificationEx(string symbolPath, NotificationSettings settings, object? userData, Type type)
        {
            var sym = (AdsMemorySymbol)ReadSymbol(symbolPath);
            AdsValueCodec.Decode(new byte[sym.ByteSize], type, sym.TypeName); // a type that cannot carry the symbol is refused here
            return AddNotification(new Notification(sym, userData, type, sym.ByteSize, settings));
        }

        /// <summary>Notification whose raw bytes arrive (<see cref="AdsNotification"/>); the first is sent at once.</summary>
        public uint AddDeviceNotification(string symbolPath, int dataSize, NotificationSettings settings, object? userData)
        {
            var sym = (AdsMemorySymbol)ReadSymbol(symbolPath);
            if (dataSize <= 0) throw new AdsErrorException($"Invalid notification size {dataSize}", AdsErrorCode.DeviceInvalidSize);
            return AddNotification(new Notification(sym, userData, null, dataSize, settings));
        }

        /// <summary>OnChange sends when the bytes differ from the last sent; Cyclic sends every cycle time.</summary>
        private uint AddNotification(Notification n)
        {
            uint handle;
            lock (_notifications) { handle = _nextNotification++; _notifications[handle] = n; }
            Notify(handle, force: true);
            // Only Cyclic and ClientCycle get a timer that resends every CycleTime. Every mode,
            // Cyclic included, also sends on each value change through OnTargetChanged, and
            // MaxDelay is never read. TwinCAT instead checks OnChange values at CycleTime, may
            // hold a notification for up to MaxDelay, and sends Cyclic notifications on their
            // cycle.
            if (n.Settings.NotificationMode is AdsTransMode.Cyclic or AdsTransMode.ClientCycle)
            {
                var period = TimeSpan.FromMilliseconds(Math.Max(1, n.Settings.CycleTime));
                n.Cycle = new Timer(_ => Notify(handle, force: true), null, period, period);
            }
            return handle;
        }

        public void DeleteDeviceNotification(uint notificationHandle)
        {
            _ = Target;
            Notification? n;
            lock (_notifications)
                if (!_notifications.Remove(notificationHandle, out n))
                    throw new AdsErrorException($"Invalid notification handle {notificationHandle}", AdsErrorCode.DeviceNotifyHandleInvalid);
            n.Cycle?.Dispose();
        }

        /// <summary>
        /// Change notifications are raised synchronously on the thread that called SetValue,
        /// WriteValue or TryWrite. For a notification without a cycle timer, a handler exception
        /// therefore reaches that caller. TwinCAT delivers notifications on its own receive thread
        /// instead.
        /// </summary>
        private void OnTargetChanged(AdsMemorySymbol sym)
        {
            List<uint> handles;
            lock (_notifications) handles = _notifications.Where(n => ReferenceEquals(n.Value.Symbol, sym)).Select(n => n.Key).ToList();
            foreach (var h in handles) Notify(h, force: false);
        }

        private void Notify(uint handle, bool force)
        {
            Notification? n;
            lock (_notifications) if (!_notifications.TryGetValue(handle, out n)) return;
            if (Reach(out var target) != AdsErrorCode.NoError) return;
            byte[] data;
            lock (target.SyncRoot) data = n.Symbol.Data.AsSpan(0, Math.Min(n.Size, n.Symbol.Data.Length)).ToArray();
            lock (n)
            {
                if (!force && n.LastSent != null && n.LastSent.AsSpan().SequenceEqual(data)) return;
                n.LastSent = data;
            }
            try
            {
                if (n.Type == null)
                    AdsNotification?.Invoke(this, new AdsNotificationEventArgs { Handle = handle, UserData = n.UserData, Data = data });
                else
                    AdsNotificationEx?.Invoke(this, new AdsNotificationExEventArgs { Handle = handle, UserData = n.UserData, Value = AdsValueCodec.Decode(data, n.Type, n.Symbol.TypeName) });
            }
            catch (Exception) when (n.Cycle != null)
            {
                // a handler fault must not end the cycle timer's thread
            }
        }

        public void Disconnect()
        {
            var target = _target;
            if (target == null) return;
            target.Changed -= OnTargetChanged;
            target.WentOffline -= OnTargetOffline;
            _target = null;
            lock (_notifications)
            {
                foreach (var n in _notifications.Values) n.Cycle?.Dispose();
                _notifications.Clear();
            }
            ConnectionStateChanged?.Invoke(this, new ConnectionStateChangedEventArgs(ConnectionState.Disconnected, ConnectionState.Connected));
        }

        public void Dispose()
        {
            if (_disposed) return;
            Disconnect();
            _disposed = true;
        }
    }

    /// <summary>Little-endian encoding of primitive PLC values for ReadValue/WriteValue and notifications.</summary>
    internal static class AdsValueCodec
    {
        /// <summary>The CLR type a primitive PLC type marshals as; null for types it does not know.</summary>
        public static Type? ClrType(string typeName)
        {
            var t = typeName.Trim().ToUpperInvariant();
            if (t.StartsWith("STRING", StringComparison.Ordinal) || t.StartsWith("WSTRING", StringComparison.Ordinal)) return typeof(string);
            return t switch
            {
                "BOOL" => typeof(bool),
                "BYTE" or "USINT" => typeof(byte),
                "SINT" => typeof(sbyte),
                "INT" => typeof(short),
                "UINT" or "WORD" => typeof(ushort),
                "DINT" => typeof(int),
                "UDINT" or "DWORD" => typeof(uint),
                "LINT" => typeof(long),
                "ULINT" or "LWORD" => typeof(ulong),
                "REAL" => typeof(float),
                "LREAL" => typeof(double),
                _ => null,
            };
        }

        /// <summary>Converts a value to the CLR type of the symbol it is written to (a float to a REAL, an int to an INT…).</summary>
        public static object ToSymbolType(object value, string typeName)
        {
            var clr = ClrType(typeName);
            if (clr == null || value.GetType() == clr || value is byte[]) return value;
            try
            {
                if (clr == typeof(string)) return Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture) ?? "";
                if (clr != typeof(bool) && clr != typeof(float) && clr != typeof(double) && value is float or double or decimal)
                    value = Math.Round(Convert.ToDecimal(value, System.Globalization.CultureInfo.InvariantCulture));
                return Convert.ChangeType(value, clr, System.Globalization.CultureInfo.InvariantCulture);
            }
            catch (Exception ex) when (ex is InvalidCastException or FormatException or OverflowException)
            {
                throw new AdsErrorException($"Value '{value}' cannot be written to a {typeName} symbol", AdsErrorCode.DeviceInvalidData);
            }
        }

        /// <summary>
        /// Only primitive CLR types, string, byte[] and object are handled here, one value per
        /// call, and Encode below accepts the same set. Any other type, arrays such as short[]
        /// included, throws DeviceInvalidData. TwinCAT's marshaller also reads and writes arrays.
        /// </summary>
        public static object Decode(byte[] data, Type type, string typeName)
        {
            var s = data.AsSpan();
            if (type == typeof(bool)) return s.Length > 0 && s[0] != 0;
            if (type == typeof(byte)) return s[0];
            if (type == typeof(sbyte)) return unchecked((sbyte)s[0]);
            if (type == typeof(short)) return BinaryPrimitives.ReadInt16LittleEndian(s);
            if (type == typeof(ushort)) return BinaryPrimitives.ReadUInt16LittleEndian(s);
            if (type == typeof(int)) return BinaryPrimitives.ReadInt32LittleEndian(s);
            if (type == typeof(uint)) return BinaryPrimitives.ReadUInt32LittleEndian(s);
            if (type == typeof(long)) return BinaryPrimitives.ReadInt64LittleEndian(s);
            if (type == typeof(ulong)) return BinaryPrimitives.ReadUInt64LittleEndian(s);
            if (type == typeof(float)) return BinaryPrimitives.ReadSingleLittleEndian(s);
            if (type == typeof(double)) return BinaryPrimitives.ReadDoubleLittleEndian(s);
            if (type == typeof(string))
            {
                var wide = typeName.TrimStart().StartsWith("WSTRING", StringComparison.OrdinalIgnoreCase);
                if (wide)
                {
                    var chars = new List<char>();
                    for (var i = 0; i + 1 < s.Length; i += 2)
                    {
                        var c = (char)BinaryPrimitives.ReadUInt16LittleEndian(s[i..]);
                        if (c == '\0') break;
                        chars.Add(c);
                    }
                    return new string(chars.ToArray());
                }
                var end = s.IndexOf((byte)0);
                return Encoding.Latin1.GetString(end < 0 ? s : s[..end]);
            }
            if (type == typeof(byte[]) || type == typeof(object)) return data;
            throw new AdsErrorException($"Type {type.Name} cannot be marshalled", AdsErrorCode.DeviceInvalidData);
        }

        public static byte[] Encode(object value, int size, string typeName)
        {
            var b = new byte[size];
            var s = b.AsSpan();
            switch (value)
            {
                case bool v: s[0] = v ? (byte)1 : (byte)0; break;
                case byte v: s[0] = v; break;
                case sbyte v: s[0] = unchecked((byte)v); break;
                case short v: BinaryPrimitives.WriteInt16LittleEndian(s, v); break;
                case ushort v: BinaryPrimitives.WriteUInt16LittleEndian(s, v); break;
                case int v: BinaryPrimitives.WriteInt32LittleEndian(s, v); break;
                case uint v: BinaryPrimitives.WriteUInt32LittleEndian(s, v); break;
                case long v: BinaryPrimitives.WriteInt64LittleEndian(s, v); break;
                case ulong v: BinaryPrimitives.WriteUInt64LittleEndian(s, v); break;
                case float v: BinaryPrimitives.WriteSingleLittleEndian(s, v); break;
                case double v: BinaryPrimitives.WriteDoubleLittleEndian(s, v); break;
                case byte[] v: v.AsSpan(0, Math.Min(v.Length, size)).CopyTo(s); break;
                case string v:
                    if (typeName.TrimStart().StartsWith("WSTRING", StringComparison.OrdinalIgnoreCase))
                        for (var i = 0; i < v.Length && (i + 1) * 2 < size; i++) BinaryPrimitives.WriteUInt16LittleEndian(s[(i * 2)..], v[i]);
                    else
                    {
                        var bytes = Encoding.Latin1.GetBytes(v);
                        bytes.AsSpan(0, Math.Min(bytes.Length, size - 1)).CopyTo(s);
                    }
                    break;
                default:
                    throw new AdsErrorException($"Type {value?.GetType().Name ?? "null"} cannot be marshalled", AdsErrorCode.DeviceInvalidData);
            }
            return b;
        }
    }
}

namespace TwinCAT.Ads.TypeSystem
{
    public interface IAdsSymbol : ISymbol
    {
        uint IndexGroup { get; }
        uint IndexOffset { get; }
    }

    public interface ISymbolLoader { }

    public sealed class ResultSymbols
    {
        internal ResultSymbols(AdsErrorCode errorCode, IReadOnlyList<ISymbol> symbols)
        {
            ErrorCode = errorCode;
            Symbols = symbols;
        }

        public AdsErrorCode ErrorCode { get; }
        public bool Succeeded => ErrorCode == AdsErrorCode.NoError;
        public IReadOnlyList<ISymbol> Symbols { get; }
    }

    /// <summary>Uploads the target's symbol table (flat: every symbol with its full instance path).</summary>
    public sealed class AdsSymbolLoader : ISymbolLoader
    {
        private readonly AdsClient _client;
        private readonly SymbolLoaderSettings _settings;

        internal AdsSymbolLoader(AdsClient client, SymbolLoaderSettings settings)
        {
            _client = client;
            _settings = settings;
        }

        /// <summary>
        /// The load mode in _settings is never read, so every mode yields the same flat list, and
        /// the task is already complete when it is returned. In TwinCAT the VirtualTree and
        /// DynamicTree modes return root symbols with their sub-symbols beneath them.
        /// </summary>
        public Task<ResultSymbols> GetSymbolsAsync(CancellationToken cancel)
        {
            cancel.ThrowIfCancellationRequested();
            if (!_client.IsConnected)
                return Task.FromResult(new ResultSymbols(AdsErrorCode.PortNotConnected, []));
            AdsMemoryTarget target;
            try { target = _client.Target; }
            catch (AdsErrorException ex) { return Task.FromResult(new ResultSymbols(ex.ErrorCode, [])); }
            List<ISymbol> symbols;
            lock (target.SyncRoot)
                symbols = target.Symbols.Values.OrderBy(s => s.IndexGroup).ThenBy(s => s.IndexOffset).Cast<ISymbol>().ToList();
            return Task.FromResult(new ResultSymbols(AdsErrorCode.NoError, symbols));
        }
    }

    public static class SymbolLoaderFactory
    {
        public static ISymbolLoader Create(AdsClient connection, SymbolLoaderSettings settings)
            => new AdsSymbolLoader(connection, settings);
    }
}

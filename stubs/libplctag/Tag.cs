// Stand-in for the libplctag .NET wrapper (EtherNet/IP tag access, not served by NuGet for this build):
// the members the project calls, working over an in-memory controller tag database (PlcTagMemory)
// registered under the gateway/path the tag names.
using System.Buffers.Binary;
using System.Collections.Concurrent;

namespace libplctag
{
    public enum PlcType { ControlLogix, Plc5, Slc500, LogixPccc, Micro800, MicroLogix, Omron }

    public enum Protocol { ab_eip, modbus_tcp }

    public enum Status { Ok = 0, ErrorBadGateway = -7, ErrorNotFound = -19, ErrorTimeout = -32, ErrorOutOfBounds = -27, ErrorNotImplemented = -22 }

    public class LibPlcTagException : Exception
    {
        public LibPlcTagException(Status status, string message) : base(message) { Status = status; }
        public Status Status { get; }
    }

    /// <summary>In-memory controller: tag name → CIP type code and value bytes (little endian, as CIP carries them).</summary>
    public sealed class PlcTagMemory
    {
        private static readonly ConcurrentDictionary<string, PlcTagMemory> Registry = new(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, (ushort Type, byte[] Data, uint[]? Dimensions)> _tags = new(StringComparer.OrdinalIgnoreCase);

        public object SyncRoot { get; } = new();

        public void AddTag(string name, ushort cipType, int size, uint[]? dimensions = null)
        {
            lock (SyncRoot) _tags[name] = (cipType, new byte[size], dimensions);
        }

        public byte[]? Value(string name) { lock (SyncRoot) return _tags.TryGetValue(name, out var t) ? t.Data : null; }

        internal IEnumerable<(string Name, ushort Type, uint[]? Dimensions)> List()
        {
            lock (SyncRoot) return _tags.Select(kv => (kv.Key, kv.Value.Type, kv.Value.Dimensions)).ToList();
        }

        public static void Register(string gateway, string? path, PlcTagMemory plc) => Registry[Key(gateway, path)] = plc;

        public static void Unregister(string gateway, string? path) => Registry.TryRemove(Key(gateway, path), out _);

        internal static PlcTagMemory? Find(string? gateway, string? path)
            => gateway == null ? null : Registry.TryGetValue(Key(gateway, path), out var plc) ? plc : null;

        private static string Key(string gateway, string? path) => gateway.Trim() + "|" + (path ?? "").Trim();
    }

    /// <summary>One controller tag: a local value buffer read from / written to the controller.</summary>
    public class Tag : IDisposable
    {
        private byte[] _buffer = [];
        private PlcTagMemory? _plc;

        public string Name { get; set; } = "";
        public string? Gateway { get; set; }
        public string? Path { get; set; }
        public PlcType? PlcType { get; set; }
        public Protocol? Protocol { get; set; }
        public TimeSpan Timeout { get; set; } = TimeSpan.FromSeconds(5);
        public int? ElementSize { get; set; }
        public int? ElementCount { get; set; }
        public bool IsInitialized { get; private set; }

        public void Initialize()
        {
            if (IsInitialized) return;
            var plc = PlcTagMemory.Find(Gateway, Path)
                ?? throw new LibPlcTagException(Status.ErrorBadGateway, $"No controller answers at {Gateway} path {Path}.");
            var data = plc.Value(Name)
                ?? throw new LibPlcTagException(Status.ErrorNotFound, $"Tag '{Name}' not found on the controller.");
            _plc = plc;
            var size = (ElementSize ?? data.Length) * (ElementCount ?? 1);
            _buffer = new byte[Math.Max(size, data.Length)];
            IsInitialized = true;
        }

        public Task InitializeAsync(CancellationToken ct = default)
        {
            ct.ThrowIfCancellationRequested();
            Initialize();
            return Task.CompletedTask;
        }

        public void Read()
        {
            Initialize();
            Reach();
            lock (_plc!.SyncRoot)
            {
                var data = _plc.Value(Name) ?? throw new LibPlcTagException(Status.ErrorNotFound, $"Tag '{Name}' not found on the controller.");
                Array.Clear(_buffer);
                Array.Copy(data, _buffer, Math.Min(data.Length, _buffer.Length));
            }
        }

        public Task ReadAsync(CancellationToken ct = default)
        {
            ct.ThrowIfCancellationRequested();
            Read();
            return Task.CompletedTask;
        }

        public void Write()
        {
            Initialize();
            Reach();
            lock (_plc!.SyncRoot)
            {
                var data = _plc.Value(Name) ?? throw new LibPlcTagException(Status.ErrorNotFound, $"Tag '{Name}' not found on the controller.");
                Array.Copy(_buffer, data, Math.Min(data.Length, _buffer.Length));
            }
        }

        public Task WriteAsync(CancellationToken ct = default)
        {
            ct.ThrowIfCancellationRequested();
            Write();
            return Task.CompletedTask;
        }

        // Every transfer goes to the controller: one that left the network (unregistered) times out.
        private void Reach()
            => _plc = PlcTagMemory.Find(Gateway, Path)
                ?? throw new LibPlcTagException(Status.ErrorTimeout, $"Timeout talking to {Gateway} path {Path}.");

        public byte[] GetBuffer() => (byte[])_buffer.Clone();

        public byte GetUInt8(int offset) => Span(offset, 1)[0];
        public void SetUInt8(int offset, byte value) => Span(offset, 1)[0] = value;
        public sbyte GetInt8(int offset) => unchecked((sbyte)Span(offset, 1)[0]);
        public void SetInt8(int offset, sbyte value) => Span(offset, 1)[0] = unchecked((byte)value);
        public short GetInt16(int offset) => BinaryPrimitives.ReadInt16LittleEndian(Span(offset, 2));
        public void SetInt16(int offset, short value) => BinaryPrimitives.WriteInt16LittleEndian(Span(offset, 2), value);
        public int GetInt32(int offset) => BinaryPrimitives.ReadInt32LittleEndian(Span(offset, 4));
        public void SetInt32(int offset, int value) => BinaryPrimitives.WriteInt32LittleEndian(Span(offset, 4), value);
        public float GetFloat32(int offset) => BinaryPrimitives.ReadSingleLittleEndian(Span(offset, 4));
        public void SetFloat32(int offset, float value) => BinaryPrimitives.WriteSingleLittleEndian(Span(offset, 4), value);

        private Span<byte> Span(int offset, int size)
        {
            if (!IsInitialized) Initialize();
            if (offset < 0 || offset + size > _buffer.Length)
                throw new LibPlcTagException(Status.ErrorOutOfBounds, $"Offset {offset} (+{size}) is outside tag '{Name}' ({_buffer.Length} bytes).");
            return _buffer.AsSpan(offset, size);
        }

        public void Dispose()
        {
            _plc = null;
            IsInitialized = false;
        }
    }
}

namespace libplctag.DataTypes
{
    /// <summary>One entry of a controller's tag database (the "@tags" listing).</summary>
    public class TagInfo
    {
        public uint Id { get; set; }
        public ushort Type { get; set; }
        public string Name { get; set; } = "";
        public ushort Length { get; set; }
        public uint[]? Dimensions { get; set; }
    }

    public interface IPlcMapper<T>
    {
        T Decode(PlcTagMemory plc, string name);
    }

    /// <summary>Maps the "@tags" pseudo tag to the controller's tag list.</summary>
    public sealed class TagInfoPlcMapper : IPlcMapper<TagInfo[]>
    {
        public TagInfo[] Decode(PlcTagMemory plc, string name)
        {
            if (!string.Equals(name, "@tags", StringComparison.OrdinalIgnoreCase))
                throw new LibPlcTagException(Status.ErrorNotImplemented, $"Tag '{name}' is not a tag listing.");
            uint id = 0;
            return plc.List().Select(t => new TagInfo { Id = id++, Name = t.Name, Type = t.Type, Dimensions = t.Dimensions }).ToArray();
        }
    }

    /// <summary>A tag read through a mapper into a typed value.</summary>
    public class Tag<M, T> : IDisposable where M : IPlcMapper<T>, new()
    {
        private readonly M _mapper = new();

        public string Name { get; set; } = "";
        public string? Gateway { get; set; }
        public string? Path { get; set; }
        public PlcType? PlcType { get; set; }
        public Protocol? Protocol { get; set; }
        public TimeSpan Timeout { get; set; } = TimeSpan.FromSeconds(5);
        public T? Value { get; private set; }

        public T Read()
        {
            var plc = PlcTagMemory.Find(Gateway, Path)
                ?? throw new LibPlcTagException(Status.ErrorBadGateway, $"No controller answers at {Gateway} path {Path}.");
            Value = _mapper.Decode(plc, Name);
            return Value;
        }

        public Task<T> ReadAsync(CancellationToken ct = default)
        {
            ct.ThrowIfCancellationRequested();
            return Task.FromResult(Read());
        }

        public void Dispose() { }
    }
}

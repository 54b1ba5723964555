using System.IO.MemoryMappedFiles;
using System.Text;
using dalnebex.Connect.Config;
using dalnebex.Connect.Core;
using dalnebex.Connect.Protocols.Shm;
using dalnebex.Connect.Workers;
using Microsoft.Extensions.Logging.Abstractions;
using Newtonsoft.Json;
using Xunit;
using static dalnebex.Tests.Core.Wait;

namespace dalnebex.Tests.Workers;

/// <summary>
/// The shared-memory worker. Named maps exist only on Windows, so the test hands the worker a
/// file-backed map it created (through <see cref="ShmWorker.OpenMap"/>) and plays the foreign
/// program on a second map over the same file; the named mutex is the real one.
/// </summary>
public sealed class ShmWorkerTests : IDisposable
{
    private readonly string _path = Path.Combine(Path.GetTempPath(), "shm_" + Guid.NewGuid().ToString("N") + ".map");
    private readonly string _name = "shmtest_" + Guid.NewGuid().ToString("N");

    public void Dispose() { try { File.Delete(_path); } catch { /* ignore */ } }

    private static readonly JsonSerializerSettings Json = new() { ObjectCreationHandling = ObjectCreationHandling.Replace };

    /// <summary>The configuration as the file holds it: the shm interface and a mirror source.</summary>
    private (InterfaceConfig Iface, ConnectConfig Root) Config(bool allowWebToPlc) 
    {
        var root = JsonConvert.DeserializeObject<ConnectConfig>($$"""
            {
              "interfaces": [
                { "id": "shm1", "type": "SHM", "updateCycleMs": 5, "reconnectDelaySec": 1, "allowWebToPlc": {{(allowWebToPlc ? "true" : "false")}},
                  "sharedMemory": { "sharedMemoryName": "{{_name}}" },
                  "signals": [
                    { "name": "Speed", "protocolAddress": "Speed", "type": "Outfloat", "dataType": "REAL" },
                    { "name": "Run",   "protocolAddress": "Run",   "type": "Inbool",   "dataType": "BOOL" },
                    { "name": "Count", "protocolAddress": "Count", "type": "Inint",    "dataType": "DINT" } ] },
                { "id": "src1", "type": "MQTT", "signals": [ { "name": "Temp", "type": "Outfloat", "dataType": "REAL" } ] }
              ],
              "mirrors": [ { "sourceInterfaceId": "src1", "targetInterfaceId": "shm1", "signalPattern": "Te*" } ]
            }
            """, Json)!;
        return (root.Interfaces.Single(i => i.Id == "shm1"), root);
    }

    private MemoryMappedFile FileMap(long size) => MemoryMappedFile.CreateFromFile(
        new FileStream(_path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.ReadWrite),
        null, size, MemoryMappedFileAccess.ReadWrite, HandleInheritability.None, leaveOpen: false);

    private (ShmWorker Worker, SignalStore Store) Create(bool allowWebToPlc, Func<string, long, MemoryMappedFile>? open = null)
    {
        var (iface, root) = Config(allowWebToPlc);
        var store = new SignalStore(NullLogger<SignalStore>.Instance, () => 1000);
        store.Register("Temp", "Outfloat", 0f);                       // as the mirror source's worker does
        var worker = new ShmWorker(iface, root, store, NullLogger<ShmWorker>.Instance) { WriteSeatGate = () => true };
        worker.OpenMap = open ?? ((_, size) => FileMap(size));
        return (worker, store);
    }

    /// <summary>The foreign program's reading of the header: entry name → (memPos, isInput, bitOrType).</summary>
    private static (uint Total, uint HeaderSize, uint Cycle, string Mutex, Dictionary<string, (int Pos, bool In, byte BitOrType)> Entries)
        ReadHeader(MemoryMappedViewAccessor a)
    {
        int p = 16;
        string Ascii(int len) { var b = new byte[len]; a.ReadArray(p, b, 0, len); p += len; return Encoding.ASCII.GetString(b); }
        string mutex = Ascii(a.ReadByte(p++));
        var entries = new Dictionary<string, (int, bool, byte)>();
        for (int len = a.ReadByte(p++); len > 0; len = a.ReadByte(p++))
        {
            string name = Ascii(len);
            entries[name] = ((int)a.ReadUInt32(p), a.ReadByte(p + 4) == 1, a.ReadByte(p + 5));
            p += 6;
        }
        return (a.ReadUInt32(0), a.ReadUInt32(4), a.ReadUInt32(10), mutex, entries);
    }

    [Fact]
    public async Task Job_header_cycle_counter_outputs_read_inputs_and_mirrors_written()
    {
        var (worker, store) = Create(allowWebToPlc: true);
        await worker.StartAsync(CancellationToken.None);
        try
        {
            await Until(() => worker.Status == WorkerStatus.Connected, "connected");
            using var peer = FileMap(0);
            using var a = peer.CreateViewAccessor();
            var h = ReadHeader(a);
            Assert.Equal(_name + "_Mutex", h.Mutex);
            Assert.True(new FileInfo(_path).Length >= h.Total);
            Assert.Equal(5u, a.ReadUInt32(10));                                     // scanning cycle
            Assert.Equal((false, (byte)13), (h.Entries["Speed"].In, h.Entries["Speed"].BitOrType));
            Assert.Equal((true, (byte)0), (h.Entries["Run"].In, h.Entries["Run"].BitOrType));
            Assert.Equal((true, (byte)12), (h.Entries["Count"].In, h.Entries["Count"].BitOrType));
            Assert.Equal((true, (byte)13), (h.Entries["Temp"].In, h.Entries["Temp"].BitOrType));

            ushort c0 = a.ReadUInt16(14);
            await Until(() => a.ReadUInt16(14) != c0, "cycle counter advancing");

            a.Write(h.HeaderSize + h.Entries["Speed"].Pos, 12.5f);                  // the program's output
            await Until(() => store.GetFloat("Speed") == 12.5f, "Speed in the store");

            store.Set("Run", true);
            store.Set("Count", -42);
            store.Set("Temp", 21.25f);
            await Until(() => (a.ReadByte(h.HeaderSize + h.Entries["Run"].Pos) & 1) == 1, "Run bit in the map");
            await Until(() => a.ReadInt32(h.HeaderSize + h.Entries["Count"].Pos) == -42, "Count in the map");
            await Until(() => a.ReadSingle(h.HeaderSize + h.Entries["Temp"].Pos) == 21.25f, "mirror Temp in the map");
        }
        finally { await worker.StopAsync(CancellationToken.None); }
    }

    [Fact]
    public async Task Writes_without_AllowWebToPlc_are_dropped_but_mirrors_still_flow()
    {
        var (worker, store) = Create(allowWebToPlc: false);
        await worker.StartAsync(CancellationToken.None);
        try
        {
            await Until(() => worker.Status == WorkerStatus.Connected, "connected");
            using var peer = FileMap(0);
            using var a = peer.CreateViewAccessor();
            var h = ReadHeader(a);
            store.Set("Count", 7);
            store.Set("Temp", 3.5f);
            await Until(() => a.ReadSingle(h.HeaderSize + h.Entries["Temp"].Pos) == 3.5f, "mirror Temp in the map");
            await Until(() => worker.PendingWriteCount == 0, "queue drained");
            Assert.Equal(0, a.ReadInt32(h.HeaderSize + h.Entries["Count"].Pos));
        }
        finally { await worker.StopAsync(CancellationToken.None); }
    }

    [Fact]
    public async Task Map_that_cannot_be_opened_leads_to_reconnect_then_connects()
    {
        int calls = 0;
        (ShmWorker, SignalStore) pair = default;
        pair = Create(true, (_, size) =>
            Interlocked.Increment(ref calls) == 1 ? throw new IOException("segment busy") : FileMap(size));
        var worker = pair.Item1;
        await worker.StartAsync(CancellationToken.None);
        try
        {
            await Until(() => worker.LastError?.Contains("Could not create shared memory") == true
                              || worker.Status == WorkerStatus.Reconnecting, "failure reported");
            await Until(() => worker.Status == WorkerStatus.Connected, "reconnected", 15);
            Assert.True(calls >= 2);
        }
        finally { await worker.StopAsync(CancellationToken.None); }
    }

    [Fact]
    public void Layout_packs_bools_into_bits_and_aligns_other_types_to_the_next_byte()
    {
        var l = ShmLayout.Build("M", new List<(string, ShmLayout.ShmType, bool)>
        {
            ("b0", ShmLayout.ShmType.Bool, true), ("b1", ShmLayout.ShmType.Bool, false),
            ("w", ShmLayout.ShmType.Word, false),
            ("c0", ShmLayout.ShmType.Bool, true), ("c1", ShmLayout.ShmType.Bool, true), ("c2", ShmLayout.ShmType.Bool, true),
            ("c3", ShmLayout.ShmType.Bool, true), ("c4", ShmLayout.ShmType.Bool, true), ("c5", ShmLayout.ShmType.Bool, true),
            ("c6", ShmLayout.ShmType.Bool, true), ("c7", ShmLayout.ShmType.Bool, true), ("c8", ShmLayout.ShmType.Bool, true),
            ("r", ShmLayout.ShmType.Real, true),
        });
        var pos = l.Entries.ToDictionary(e => e.Name, e => (e.MemPos, e.Bit));
        Assert.Equal((0, (byte)1), pos["b1"]);
        Assert.Equal((1, (byte)0), pos["w"]);
        Assert.Equal((3, (byte)7), pos["c7"]);
        Assert.Equal((4, (byte)0), pos["c8"]);
        Assert.Equal((5, (byte)0), pos["r"]);
        Assert.Equal(9, l.MemorySize);
        Assert.Equal("M_Mutex", l.MutexName);
        // 17 fixed bytes + mutex name + per entry (1 + name + 4 + 1 + 1) + terminator
        Assert.Equal(17 + 7 + l.Entries.Sum(e => 7 + e.Name.Length) + 1, l.HeaderSize);
    }

    [Fact]
    public void Layout_values_round_trip_with_the_width_and_sign_of_their_type()
    {
        var l = ShmLayout.Build("V", new List<(string, ShmLayout.ShmType, bool)>
        {
            ("b", ShmLayout.ShmType.Bool, true), ("b2", ShmLayout.ShmType.Bool, true), ("by", ShmLayout.ShmType.Byte, true),
            ("w", ShmLayout.ShmType.Word, true), ("i", ShmLayout.ShmType.Int, true), ("dw", ShmLayout.ShmType.DWord, true),
            ("di", ShmLayout.ShmType.DInt, true), ("r", ShmLayout.ShmType.Real, true),
        });
        using var map = MemoryMappedFile.CreateNew(null, l.TotalSize);
        using var a = map.CreateViewAccessor();
        l.WriteHeader(a, 20);
        Assert.Equal((uint)l.TotalSize, a.ReadUInt32(0));
        Assert.Equal((byte)0, a.ReadByte(l.HeaderSize - 1));                       // terminator
        var e = l.Entries.ToDictionary(x => x.Name);
        l.WriteValue(a, e["b"], true); l.WriteValue(a, e["b2"], true); l.WriteValue(a, e["b"], false);
        l.WriteValue(a, e["by"], 300); l.WriteValue(a, e["w"], 65535); l.WriteValue(a, e["i"], -2);
        l.WriteValue(a, e["dw"], -1); l.WriteValue(a, e["di"], 2.9); l.WriteValue(a, e["r"], 1.5);
        Assert.Equal(new object[] { false, true, 44, 65535, -2, -1, 2, 1.5f },
            l.Entries.Select(x => l.ReadValue(a, x)).ToArray());
        ShmLayout.WriteCycleCounter(a, 65535);
        Assert.Equal((ushort)65535, a.ReadUInt16(14));
    }

    [Fact]
    public void Types_come_from_the_data_type_first_then_the_wire_type()
    {
        Assert.Equal(ShmLayout.ShmType.Word, ShmLayout.TypeFromDataType(" uint "));
        Assert.Equal(ShmLayout.ShmType.Byte, ShmLayout.TypeFromDataType("SINT"));
        Assert.Null(ShmLayout.TypeFromDataType("STRING"));
        Assert.Equal(ShmLayout.ShmType.Bool, ShmLayout.TypeFromWire("Inbool"));
        Assert.Equal(ShmLayout.ShmType.Real, ShmLayout.TypeFromWire("Outfloat"));
        Assert.Equal(ShmLayout.ShmType.DInt, ShmLayout.TypeFromWire("Inint"));
    }
}

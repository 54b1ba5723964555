/*
 * These tests check the abb-robotstudio worker by giving it an anonymous map through its OpenMap
 * seam, then reading back the layout the worker wrote. Run.StartAsync builds a store and a worker
 * and captures the map inside OpenMap. It waits for Connected, and only then parses the header
 * with AddIn.Parse, because the map and its header exist only after the worker has connected.
 * Tests then poke value slots and watch the store, or set store values and watch the slots. The
 * last three tests call the signal compiler, AbbShmLayout.Build and its codec directly, without a
 * worker.
 */
using System.IO.MemoryMappedFiles;
using System.Text;
using dalnebex.Connect.Config;
using dalnebex.Connect.Core;
using dalnebex.Connect.Protocols.AbbRobotStudio;
using dalnebex.Connect.Workers;
using Microsoft.Extensions.Logging.Abstractions;
using Newtonsoft.Json;
using Xunit;
using Kind = dalnebex.Connect.Protocols.AbbRobotStudio.AbbShmLayout.SignalKind;

namespace dalnebex.Tests.Workers;

/// <summary>
/// The <c>abb-robotstudio</c> worker (AbbRobotStudioWorker). Named memory maps exist only on Windows in
/// .NET, so the worker runs here on an anonymous map the test creates (the worker's OpenMap seam) and the
/// test plays the RobotStudio add-in: it reads the header/entry table and fills/reads the value slots.
/// </summary>
public class AbbRobotStudioWorkerTests
{
    /// <summary>
    /// J1 appears in the map under its protocolAddress joint1, not under its name. Entries that
    /// have only a dataType are outputs, so the store types them out:INT and out:REAL.
    /// </summary>
    private const string Signals = """
        {"name":"J1","dataType":"REAL","protocolAddress":"joint1"},
        {"name":"Lamp","dataType":"BOOL"},
        {"name":"Door","dataType":"BOOL"},
        {"name":"Count","dataType":"INT"},
        {"name":"Speed","dataType":"REAL"},
        {"name":"Start","type":"in:BOOL"},
        {"name":"Target","type":"in:INT"},
        {"name":"Setpoint","type":"in:REAL"}
        """;

    /// <summary>
    /// The Guid suffix gives each run its own map name. After JSON decoding, the escaped
    /// backslashes leave a single one. Replace makes Newtonsoft overwrite default objects and lists
    /// instead of adding into them.
    /// </summary>
    private static InterfaceConfig Interface(string signals, bool allowWebToPlc = false, string? shm = null) =>
        JsonConvert.DeserializeObject<InterfaceConfig>($$"""
            {"id":"abb1","type":"abb-robotstudio","enabled":true,"updateCycleMs":10,"reconnectDelaySec":1,
             "allowWebToPlc":{{(allowWebToPlc ? "true" : "false")}},
             "abbRobotStudio":{"sharedMemoryName":"{{shm ?? "Local\\\\abbtest" + Guid.NewGuid().ToString("N")}}"},
             "signals":[{{signals}}]}
            """, new JsonSerializerSettings { ObjectCreationHandling = ObjectCreationHandling.Replace })!;

    /// <summary>
    /// The store's second argument is a delegate that always returns 1000.
    /// </summary>
    private static SignalStore NewStore() => new(NullLogger<SignalStore>.Instance, () => 1000);

    /// <summary>
    /// Polls every 10 ms. There is one more check after the deadline, so a condition that turns
    /// true at the last moment still passes.
    /// </summary>
    private static async Task<bool> Until(Func<bool> condition, int timeoutMs = 15000)
    {
        var deadline = DateTime.UtcNow.AddMilliseconds(timeoutMs);
        while (DateTime.UtcNow < deadline)
        {
            if (condition()) return true;
            await Task.Delay(10);
        }
        return condition();
    }

    /// <summary>The add-in's view of the map: header fields and the entry table, decoded from the bytes.</summary>
    private sealed record AddIn(MemoryMappedViewAccessor View, int Total, int Header, uint CycleMs, string Mutex,
        Dictionary<string, (int Pos, bool IsInput, byte Type)> Entries)
    {
        /// <summary>
        /// Reads the header as the tests lay it out. Bytes 0–3 hold the total size, 4–7 the header
        /// size, 10–13 the cycle time and 14–15 the cycle counter. Byte 16 holds the mutex name
        /// length, and the name follows from byte 17.
        /// </summary>
        public static AddIn Parse(MemoryMappedViewAccessor v)
        {
            int mlen = v.ReadByte(16);
            var name = new byte[mlen];
            v.ReadArray(17, name, 0, mlen);
            var entries = new Dictionary<string, (int, bool, byte)>();
            int p = 17 + mlen;
            // Each entry is a length byte, an ASCII name, a 4-byte slot position, an input flag
            // byte and a type byte. A zero length byte ends the table.
            for (int len = v.ReadByte(p); len != 0; len = v.ReadByte(p))
            {
                var n = new byte[len];
                v.ReadArray(p + 1, n, 0, len);
                p += 1 + len;
                // For bools the last byte is the bit number inside the slot byte. For numerics it
                // holds another code, 10 for INT and 13 for REAL in the layout test.
                entries[Encoding.ASCII.GetString(n)] = ((int)v.ReadUInt32(p), v.ReadByte(p + 4) == 1, v.ReadByte(p + 5));
                p += 6;
            }
            return new AddIn(v, (int)v.ReadUInt32(0), (int)v.ReadUInt32(4), v.ReadUInt32(10), Encoding.ASCII.GetString(name), entries);
        }

        /// <summary>
        /// Slot positions count from the end of the header, so the absolute offset is the header
        /// size plus the position.
        /// </summary>
        public int Addr(string member) => Header + Entries[member].Pos;
        /// <summary>
        /// A read-modify-write changes only the one bit and leaves neighbouring bools in the same
        /// byte alone.
        /// </summary>
        public void SetBit(string member, bool on)
        {
            var (pos, _, bit) = Entries[member];
            byte b = View.ReadByte(Header + pos);
            View.Write(Header + pos, on ? (byte)(b | 1 << bit) : (byte)(b & ~(1 << bit)));
        }
        /// <summary>
        /// For bool entries, Type is the bit index, so shifting by it isolates the flag.
        /// </summary>
        public bool Bit(string member) => (View.ReadByte(Header + Entries[member].Pos) >> Entries[member].Type & 1) != 0;
    }

    private sealed class Run : IAsyncDisposable
    {
        public required AbbRobotStudioWorker Worker { get; init; }
        public required SignalStore Store { get; init; }
        /// <summary>
        /// Stays null until the worker calls OpenMap during StartAsync.
        /// </summary>
        public MemoryMappedFile? Map;
        public AddIn? AddIn;

        public static async Task<Run> StartAsync(InterfaceConfig config, bool writeSeat = true)
        {
            var store = NewStore();
            var run = new Run { Worker = new AbbRobotStudioWorker(config, store, NullLogger<AbbRobotStudioWorker>.Instance), Store = store };
            // An anonymous map needs no name, so the test runs off Windows too.
            run.Worker.OpenMap = (_, size) => run.Map = MemoryMappedFile.CreateNew(null, size);
            if (writeSeat) run.Worker.WriteSeatGate = () => true;
            await run.Worker.StartAsync(CancellationToken.None);
            // LastError becomes the failure message if the worker never connects.
            Assert.True(await Until(() => run.Worker.Status == WorkerStatus.Connected), run.Worker.LastError);
            // Parsed only after Connected, since the header is written by the worker.
            run.AddIn = AddIn.Parse(run.Map!.CreateViewAccessor());
            return run;
        }

        public async ValueTask DisposeAsync()
        {
            AddIn?.View.Dispose();
            await Worker.StopAsync(CancellationToken.None);
        }
    }

    [Fact]
    public async Task Add_in_values_arrive_in_the_store_and_the_cycle_counter_runs()
    {
        var config = Interface(Signals);
        await using var run = await Run.StartAsync(config);
        var a = run.AddIn!;
        // The mutex name is the shared memory name plus ".MutexObject".
        Assert.Equal(config.AbbRobotStudio!.SharedMemoryName + ".MutexObject", a.Mutex);
        Assert.Equal(10u, a.CycleMs);
        // All eight configured signals get an entry.
        Assert.Equal(8, a.Entries.Count);

        // π/2 radians goes into the joint slot, and the store should show 90 degrees for J1.
        a.View.Write(a.Addr("joint1"), MathF.PI / 2);
        a.SetBit("Door", true);
        // A 16-bit -1234 in the INT slot should arrive in the store as the int -1234.
        a.View.Write(a.Addr("Count"), (short)-1234);
        a.View.Write(a.Addr("Speed"), 21.5f);

        Assert.True(await Until(() => Equals(run.Store.Get("Count"), -1234) && Equals(run.Store.Get("Door"), true)), "no cycle reached the store");
        Assert.Equal(90f, (float)run.Store.Get("J1"), 3);
        // Lamp was never written, so its bit is still zero in the new map.
        Assert.Equal(false, run.Store.Get("Lamp"));
        Assert.Equal(21.5f, run.Store.Get("Speed"));
        Assert.Equal("out:INT", run.Store.GetType("Count"));
        Assert.Equal("out:REAL", run.Store.GetType("Speed"));

        // The worker advances a 16-bit counter at offset 14 each cycle.
        ushort c1 = a.View.ReadUInt16(14);
        Assert.True(await Until(() => a.View.ReadUInt16(14) != c1), "cycle counter @14 did not move");
    }

    [Fact]
    public async Task Store_writes_reach_the_slots_only_with_AllowWebToPlc_and_a_write_seat()
    {
        await using (var run = await Run.StartAsync(Interface(Signals, allowWebToPlc: true)))
        {
            var a = run.AddIn!;
            a.SetBit("Door", true); // a neighbour bit the add-in owns must survive the write
            run.Store.Set("Target", -2);
            run.Store.Set("Setpoint", 1.5f);
            run.Store.Set("Start", true);
            // All three input kinds are checked: a bit, a REAL slot and a 16-bit INT.
            Assert.True(await Until(() => a.Bit("Start") && a.View.ReadSingle(a.Addr("Setpoint")) == 1.5f && a.View.ReadInt16(a.Addr("Target")) == -2));
            Assert.True(a.Bit("Door"));
        }

        // Same signals, but allowWebToPlc is false.
        await using (var run = await Run.StartAsync(Interface(Signals, allowWebToPlc: false)))
        {
            var a = run.AddIn!;
            run.Store.Set("Target", 7);
            ushort c = a.View.ReadUInt16(14);
            // The ushort cast keeps the difference right across wraparound: for example, 65535
            // rising to 2 gives (ushort)(2−65535) = 3.
            Assert.True(await Until(() => (ushort)(a.View.ReadUInt16(14) - c) >= 3)); // cycles ran
            Assert.Equal(0, a.View.ReadInt16(a.Addr("Target")));
            Assert.Equal(0, run.Worker.PendingWriteCount);
        }
    }

    [Fact]
    public async Task Without_a_map_the_worker_reports_the_connect_error_and_retries()
    {
        var store = NewStore();
        var worker = new AbbRobotStudioWorker(Interface(Signals), store, NullLogger<AbbRobotStudioWorker>.Instance);
        int attempts = 0;
        // Every connect attempt throws, and the counter shows how many were made.
        worker.OpenMap = (_, _) => { attempts++; throw new PlatformNotSupportedException("named maps are Windows-only"); };
        await worker.StartAsync(CancellationToken.None);
        try
        {
            // reconnectDelaySec is 1, so two attempts fit well inside 6 seconds.
            Assert.True(await Until(() => attempts >= 2, 6000), "no reconnect after the failed connect");
            Assert.Contains("Could not create shared memory", worker.LastError);
            Assert.NotEqual(WorkerStatus.Connected, worker.Status);
        }
        finally { await worker.StopAsync(CancellationToken.None); }
    }

    [Fact]
    public void Signal_types_map_to_kind_and_direction()
    {
        // Covers dataType names such as DINT, UINT and LREAL, the Outint/Inbool style types, and
        // the in:/out: style types, plus one STRING that has no slot.
        var worker = new AbbRobotStudioWorker(Interface("""
            {"name":"a","dataType":"DINT"},{"name":"b","dataType":"UINT"},{"name":"c","dataType":"LREAL"},
            {"name":"d","type":"Outint"},{"name":"e","type":"Outfloat"},{"name":"f","type":"Inbool"},
            {"name":"g","type":"out:INT"},{"name":"h","type":"in:REAL"},{"name":"s","type":"out:STRING"}
            """), NewStore(), NullLogger<AbbRobotStudioWorker>.Instance);
        var e = worker.CompileSignalsForTest().Entries.ToDictionary(x => x.Name);
        Assert.False(e.ContainsKey("s")); // no STRING slot in the map
        Assert.Equal((Kind.Int, false), (e["a"].Kind, e["a"].IsInput));
        Assert.Equal((Kind.Int, false), (e["b"].Kind, e["b"].IsInput));
        Assert.Equal((Kind.Real, false), (e["c"].Kind, e["c"].IsInput));
        Assert.Equal((Kind.Int, false), (e["d"].Kind, e["d"].IsInput));
        Assert.Equal((Kind.Real, false), (e["e"].Kind, e["e"].IsInput));
        Assert.Equal((Kind.Bool, true), (e["f"].Kind, e["f"].IsInput));
        Assert.Equal((Kind.Int, false), (e["g"].Kind, e["g"].IsInput));
        Assert.Equal((Kind.Real, true), (e["h"].Kind, e["h"].IsInput));
    }

    [Fact]
    public void Layout_packs_bools_and_starts_numerics_on_a_fresh_four_byte_slot()
    {
        // Nine output bools, then an INT, an input bool and an input REAL.
        var sig = new List<(string, Kind, bool)>();
        for (int i = 0; i < 9; i++) sig.Add(("b" + i, Kind.Bool, false));
        sig.Add(("n", Kind.Int, false));
        sig.Add(("x", Kind.Bool, true));
        sig.Add(("r", Kind.Real, true));
        var l = AbbShmLayout.Build("M", sig);

        Assert.Equal("M.MutexObject", l.MutexName);
        // Each entry takes 1 length byte, its name and 6 bytes (position 4, input flag 1, type 1).
        // That gives 17 + 13 + 81 + 24 + 1 = 136.
        Assert.Equal(17 + 13 + 9 * (1 + 2 + 6) + 3 * (1 + 1 + 6) + 1, l.HeaderSize); // mutex name, b0..b8 (2 chars), n/x/r (1 char), dummy
        var pos = l.Entries.Select(e => (e.MemPos, e.Bit)).ToArray();
        Assert.Equal((0, (byte)7), pos[7]);
        Assert.Equal((1, (byte)0), pos[8]); // 9th bool opens byte 1
        // Bools fill bytes 0 and 1, so the INT takes bytes 2–5. The input bool x then takes byte 6
        // and the REAL starts at 7, so the memory is at least 7 + 4 = 11 bytes.
        Assert.Equal((2, (byte)0), pos[9]); // INT after a used bool byte starts fresh
        Assert.Equal((6, (byte)0), pos[10]);
        Assert.Equal((7, (byte)0), pos[11]); // REAL after a bool starts fresh
        Assert.True(l.MemorySize >= 11);

        using var map = MemoryMappedFile.CreateNew(null, l.TotalSize);
        using var v = map.CreateViewAccessor();
        // 25 is written as the cycle time, and AddIn reads it back at offset 10.
        l.WriteHeader(v, 25);
        AbbShmLayout.WriteCycleCounter(v, 0xBEEF);
        var a = AddIn.Parse(v);
        Assert.Equal((l.TotalSize, l.HeaderSize, 25u), (a.Total, a.Header, a.CycleMs));
        Assert.Equal(0xBEEF, v.ReadUInt16(14));
        Assert.Equal((0, false, (byte)3), a.Entries["b3"]);
        Assert.Equal((2, false, (byte)10), a.Entries["n"]);
        Assert.Equal((6, true, (byte)0), a.Entries["x"]);
        Assert.Equal((7, true, (byte)13), a.Entries["r"]);
    }

    [Fact]
    public void Codec_int16_in_a_four_byte_slot_and_joint_radians_to_degrees()
    {
        // One input INT, an output joint, an input joint and a plain output REAL.
        var l = AbbShmLayout.Build("M", new List<(string, Kind, bool)>
        {
            ("n", Kind.Int, true), ("joint2", Kind.Real, false), ("joint3", Kind.Real, true), ("speed", Kind.Real, false),
        });
        using var map = MemoryMappedFile.CreateNew(null, l.TotalSize);
        using var v = map.CreateViewAccessor();
        var e = l.Entries;
        // The upper half of the slot is filled with a pattern first, so any write spilling past 16
        // bits would show.
        v.Write(l.HeaderSize + e[0].MemPos + 2, (ushort)0xAAAA);
        l.WriteValue(v, e[0], 70000); // INT16: low 16 bits, slot's upper half untouched
        // 70000 − 65536 = 4464, the value the low 16 bits hold.
        Assert.Equal(unchecked((short)70000), v.ReadInt16(l.HeaderSize + e[0].MemPos));
        Assert.Equal(0xAAAA, v.ReadUInt16(l.HeaderSize + e[0].MemPos + 2));
        Assert.Equal((int)unchecked((short)70000), l.ReadValue(v, e[0]));

        // Writes π raw into every REAL slot. Reading shows that the degree conversion applies only
        // to output joints.
        foreach (var x in e.Skip(1)) l.WriteValue(v, x, MathF.PI);
        Assert.Equal(180f, (float)l.ReadValue(v, e[1]), 3); // output joint*: rad → deg
        Assert.Equal(MathF.PI, l.ReadValue(v, e[2]));        // input joint: as is
        Assert.Equal(MathF.PI, l.ReadValue(v, e[3]));        // not a joint: as is
    }
}

/*
 * Runs the WINMOD Y200 worker against a file-backed memory map that the test itself reads and
 * writes through `_view`, so the test plays the application side of the segment. The constructor
 * sizes a temp file, maps it, writes a header and creates a named mutex. `Create` builds a worker
 * whose `OpenSegment` hook reopens that same file, so a cell written through `_view` is what the
 * worker reads, and the worker's writes show up in `_view`. Each async test starts the worker,
 * polls with `Until` for a visible effect and stops the worker in `finally`. The last two tests
 * call the parser, codec and layout helpers directly.
 */
using System.IO.MemoryMappedFiles;
using dalnebex.Connect.Config;
using dalnebex.Connect.Core;
using dalnebex.Connect.Protocols.WinmodY200;
using dalnebex.Connect.Workers;
using Microsoft.Extensions.Logging.Abstractions;
using Newtonsoft.Json;
using Xunit;
using static dalnebex.Tests.Core.Wait;

namespace dalnebex.Tests.Workers;

/// <summary>
/// The WINMOD Y200 worker beneath the OS call: named shared memory exists only on Windows, so the test plays the
/// WINMOD application with a file-backed map (handed in through <c>OpenSegment</c>) and a named mutex of its own.
/// </summary>
public sealed class WinmodY200WorkerTests : IDisposable
{
    /// <summary>
    /// The file length, the mapped view and the header's first field all use this size; "DInt 4020"
    /// would end at byte 4108 (84 + 4020 + 4), past these 4096 bytes, and the bad-address test
    /// expects it to be reported out of range.
    /// </summary>
    private const int MapSize = 4096;
    /// <summary>
    /// xUnit creates a new class instance for each test, so the GUID suffix gives every test its
    /// own file, and concurrent runs never share one.
    /// </summary>
    private readonly string _path = Path.Combine(Path.GetTempPath(), "y200_" + Guid.NewGuid().ToString("N") + ".shm");
    /// <summary>
    /// The name goes into the config as `mutexName`, so the worker opens this same OS mutex; the
    /// GUID keeps tests from blocking each other.
    /// </summary>
    private readonly string _mutexName = "y200test_" + Guid.NewGuid().ToString("N");
    private readonly Mutex _mutex;
    private readonly MemoryMappedFile _map;
    private readonly MemoryMappedViewAccessor _view; // the WINMOD application's view of the segment
    /// <summary>
    /// The test thread flips this while the worker's thread reads it inside `OpenSegment`;
    /// `volatile` makes the change visible there without a lock.
    /// </summary>
    private volatile bool _segmentPresent = true;

    public WinmodY200WorkerTests()
    {
        // `CreateNew` throws if the file already exists. `SetLength` must come first because
        // `CreateFromFile` with capacity 0 takes the file's length, and an empty file cannot be
        // mapped that way.
        using (var fs = new FileStream(_path, FileMode.CreateNew)) fs.SetLength(MapSize);
        _map = MemoryMappedFile.CreateFromFile(_path, FileMode.Open, null, 0, MemoryMappedFileAccess.ReadWrite);
        _view = _map.CreateViewAccessor(0, MapSize);
        // `initiallyOwned` is false so the constructing thread holds nothing; only the mutex test
        // takes it, on its own thread.
        _mutex = new Mutex(false, _mutexName);
        // The header is in place before any worker starts; its second value is what the first test
        // later reads back as the `headerVersion` detail (3).
        Y200Layout.WriteHeader(_view, new Y200Layout.Header(MapSize, 3, 1, 0, 0));
    }

    public void Dispose()
    {
        // The view and the map must be closed before `File.Delete`, since an open mapping keeps
        // the file in use on Windows.
        _view.Dispose();
        _map.Dispose();
        _mutex.Dispose();
        File.Delete(_path);
    }

    /// <summary>
    /// `extra` is spliced in after `reconnectDelaySec` and must bring its own leading comma. The 5
    /// ms cycle and 50 ms mutex timeout keep the polling tests short. `Replace` makes deserialized
    /// collections replace any defaults rather than append to them.
    /// </summary>
    private InterfaceConfig Interface(string signals, string extra = "", int keepAlive = 0) =>
        JsonConvert.DeserializeObject<InterfaceConfig>($$"""
            {
              "id": "y1", "type": "winmodredis", "updateCycleMs": 5, "reconnectDelaySec": 1 {{extra}},
              "winmodY200": { "sharedMemoryName": "Local\\Y200Test", "mutexName": "{{_mutexName}}", "mutexTimeoutMs": 50, "keepAliveSeconds": {{keepAlive}} },
              "signals": [ {{signals}} ]
            }
            """, new JsonSerializerSettings { ObjectCreationHandling = ObjectCreationHandling.Replace })!;

    /// <summary>
    /// An empty type leaves the worker to take the type from the address grammar.
    /// </summary>
    private static string Signal(string name, string address, string type = "") =>
        $$"""{ "name": "{{name}}", "protocolAddress": "{{address}}", "type": "{{type}}" }""";

    /// <summary>As WorkerManager.CreateWorker builds it, the segment opened from the test's map.</summary>
    private (WinmodY200Worker Worker, SignalStore Store) Create(InterfaceConfig config)
    {
        var store = new SignalStore(NullLogger<SignalStore>.Instance, () => 1000);
        // `WriteSeatGate` always answers true, so in these tests writes are stopped only by
        // `allowWebToPlc`.
        var worker = new WinmodY200Worker(config, store, NullLogger<WinmodY200Worker>.Instance)
        {
            WriteSeatGate = () => true,
            OpenSegment = name =>
            {
                // Checks that the worker asks for the configured segment name exactly as written.
                Assert.Equal("Local\\Y200Test", name);
                // While `_segmentPresent` is false, every open fails as an absent segment would;
                // the keep-alive test then waits for "not found" in `LastError`.
                if (!_segmentPresent) throw new FileNotFoundException(name);
                // Each call maps the file anew, so whatever the worker disposes never touches the
                // test's own `_map` and `_view`.
                return MemoryMappedFile.CreateFromFile(_path, FileMode.Open, null, 0, MemoryMappedFileAccess.ReadWrite);
            }
        };
        return (worker, store);
    }

    /// <summary>
    /// Reads a named property of `StatusDetails` by reflection and widens it to long; a missing
    /// property makes the `!` dereference throw rather than return a default.
    /// </summary>
    private static long Detail(WinmodY200Worker worker, string name) =>
        Convert.ToInt64(worker.StatusDetails!.GetType().GetProperty(name)!.GetValue(worker.StatusDetails));

    /// <summary>
    /// Read-modify-write of the cycle counter, as a running application would advance it; the
    /// keep-alive test calls this every 20 ms.
    /// </summary>
    private void Tick() => _view.Write(Y200Layout.CycleCounterOffset, _view.ReadUInt32(Y200Layout.CycleCounterOffset) + 1);

    [Fact]
    public async Task Cells_of_the_segment_arrive_in_the_store_and_joints_in_degrees()
    {
        // Cell offsets are relative to byte 84, where the data area starts (the parser test gives
        // "Bit 8.7" position 92 = 84 + 8).
        _view.Write(84 + 0, 1.5f);                  // Real 0
        // Only bit 2 of byte 4 is set, so "Bit 4.2" reads true and "Bit 4.3" reads false.
        _view.Write(84 + 4, (byte)0b0000_0100);     // Bit 4.2
        _view.Write(84 + 5, (byte)200);             // Byte 5
        _view.Write(84 + 6, (short)-1234);          // Int 6
        // 16777217 is 2^24 + 1, which a float cannot represent exactly, so reading it back
        // unchanged shows the DInt never passes through a float.
        _view.Write(84 + 8, 16777217);              // DInt 8
        // π/2 radians in a cell whose signal name matches `IsJointName` (lower-case "prim_"
        // prefix) must arrive as 90 degrees.
        _view.Write(84 + 12, (float)(Math.PI / 2)); // joint, radians
        var (worker, store) = Create(Interface(string.Join(",",
            Signal("Temp", "Real 0"), Signal("Run", "Bit 4.2"), Signal("Idle", "Bit 4.3"), Signal("Small", "Byte 5"),
            Signal("Level", "Int 6"), Signal("Count", "DInt 8"), Signal("prim_axis1", "Real 12"))));
        await worker.StartAsync(CancellationToken.None);
        try
        {
            // One exchange fills every signal, so after waiting for `Temp` the remaining values
            // can be asserted without further polling.
            await Until(() => Equals(store.Get("Temp"), 1.5f), "the first exchange");
            Assert.Equal(true, store.Get("Run"));
            Assert.Equal(false, store.Get("Idle"));
            Assert.Equal(200, store.Get("Small"));
            Assert.Equal(-1234, store.Get("Level"));
            Assert.Equal(16777217, store.Get("Count"));
            // Three decimal places because the radian-to-degree conversion in float is not exact.
            Assert.Equal(90f, (float)store.Get("prim_axis1"), 3);
            Assert.Equal(Y200Wire.Real, store.GetType("Temp"));
            Assert.Equal(Y200Wire.Bool, store.GetType("Run"));
            Assert.Equal(Y200Wire.Numeric, store.GetType("Count"));
            Assert.Equal(WorkerStatus.Connected, worker.Status);
            Assert.Equal(3L, Detail(worker, "headerVersion"));

            // Changing a cell after connect shows the worker rereads the segment on every cycle,
            // not just once.
            _view.Write(84 + 8, -5);
            await Until(() => Equals(store.Get("Count"), -5), "the changed cell");
        }
        finally { await worker.StopAsync(CancellationToken.None); }
    }

    [Fact]
    public async Task Store_writes_reach_the_segment_with_a_seat_and_AllowWebToPlc_only()
    {
        // Bits 0 and 7 of byte 20 are preset; after "Lamp" sets bit 3 the byte must read
        // 0b1000_1001, so the worker rewrites only the addressed bit.
        _view.Write(84 + 20, (byte)0b1000_0001);
        var signals = string.Join(",", Signal("Setpoint", "Real 16", "WinmodWriteReal"),
            Signal("Lamp", "Bit 20.3", "WinmodWriteBool"), Signal("Speed", "Int 22", "WinmodWriteNumeric"));
        // The extra JSON switches `allowWebToPlc` on; the second half of the test reuses the same
        // signals without it.
        var (worker, store) = Create(Interface(signals, ", \"allowWebToPlc\": true"));
        await worker.StartAsync(CancellationToken.None);
        try
        {
            await Until(() => worker.Status == WorkerStatus.Connected, "the connect");
            store.SetMany(new Dictionary<string, object> { ["Setpoint"] = 12.25f, ["Lamp"] = true, ["Speed"] = -300 });
            await Until(() => _view.ReadSingle(84 + 16) == 12.25f && _view.ReadInt16(84 + 22) == -300, "the writes");
            Assert.Equal(0b1000_1001, _view.ReadByte(84 + 20)); // only the addressed bit changed

            // 40000 is above the Int maximum of 32767, so the codec refuses it and the cell keeps
            // -300.
            store.Set("Speed", 40000); // out of range for Int: refused as a signal issue, the cell keeps its value
            await Until(() => worker.SignalIssues.Any(i => i.Signal == "Speed" && i.Kind == SignalIssueKind.ValueInvalid), "the value issue");
            Assert.Equal(-300, _view.ReadInt16(84 + 22));
        }
        finally { await worker.StopAsync(CancellationToken.None); }

        // Read-only interface: nothing reaches the segment.
        var (ro, roStore) = Create(Interface(signals));
        // The read-only worker opens the same file, which still holds 12.25 from the first half.
        await ro.StartAsync(CancellationToken.None);
        try
        {
            await Until(() => ro.Status == WorkerStatus.Connected, "the read-only connect");
            roStore.Set("Setpoint", 99f);
            // More than three completed cycles give the worker several chances to write; the cell
            // must still hold the old value.
            var cycles = Detail(ro, "cycles");
            await Until(() => Detail(ro, "cycles") > cycles + 3, "a few cycles");
            Assert.Equal(12.25f, _view.ReadSingle(84 + 16));
        }
        finally { await ro.StopAsync(CancellationToken.None); }
    }

    [Fact]
    public async Task The_exchange_waits_for_the_mutex_held_by_the_application()
    {
        var (worker, store) = Create(Interface(Signal("Temp", "Real 0")));
        using var held = new ManualResetEventSlim();
        using var release = new ManualResetEventSlim();
        // A Mutex must be released by the thread that acquired it, so a dedicated thread holds it
        // until `release` is set instead of a task that may change threads.
        var holder = new Thread(() => { _mutex.WaitOne(); held.Set(); release.Wait(); _mutex.ReleaseMutex(); });
        holder.Start();
        // Waiting for `held` ensures the worker's first exchange already meets a held mutex.
        held.Wait();
        await worker.StartAsync(CancellationToken.None);
        try
        {
            _view.Write(84, 7.5f);
            // At least two 50 ms timeouts show the worker retries each cycle without reading the
            // segment.
            await Until(() => Detail(worker, "mutexTimeouts") >= 2, "the mutex timeouts");
            Assert.NotEqual(7.5f, store.Get("Temp"));
            release.Set();
            holder.Join();
            await Until(() => Equals(store.Get("Temp"), 7.5f), "the exchange after the release");
            // A successful exchange resets the consecutive-timeout count while the total stays as
            // it was.
            Assert.Equal(0L, Detail(worker, "consecutiveMutexTimeouts"));
        }
        finally { release.Set(); await worker.StopAsync(CancellationToken.None); }
    }

    [Fact]
    public async Task A_stalled_cycle_counter_faults_and_redials_a_lost_segment_reconnects()
    {
        // `keepAlive` of 1 second arms the stalled-counter check.
        var (worker, store) = Create(Interface(Signal("Temp", "Real 0"), keepAlive: 1));
        await worker.StartAsync(CancellationToken.None);
        try
        {
            // A running application: the counter moves, no fault.
            await Until(() => worker.Status == WorkerStatus.Connected, "the connect");
            // Ticking for 1.5 s, longer than the 1 s keep-alive, shows a moving counter never
            // raises a fault.
            var until = DateTime.UtcNow.AddSeconds(1.5);
            while (DateTime.UtcNow < until) { Tick(); await Task.Delay(20); }
            Assert.Equal(0L, Detail(worker, "keepAliveTimeouts"));

            // The application stops and the segment is gone: keep-alive fault, then redials with back-off.
            _segmentPresent = false;
            // Ticking stops and the segment is made absent; these waits get a wider limit than the
            // default because the fault and the redial follow the keep-alive and back-off delays.
            await Until(() => Detail(worker, "keepAliveTimeouts") == 1, "the keep-alive fault", 4);
            await Until(() => worker.LastError?.Contains("not found") == true, "the failed redial", 4);
            Assert.NotEqual(WorkerStatus.Connected, worker.Status);

            _segmentPresent = true;
            // A new value written before the reconnect proves the worker reads the segment again,
            // not a stale store entry.
            _view.Write(84, 3.25f);
            await Until(() => worker.Status == WorkerStatus.Connected && Equals(store.Get("Temp"), 3.25f), "the reconnect", 6);
        }
        finally { await worker.StopAsync(CancellationToken.None); }
    }

    [Fact]
    public async Task Bad_addresses_become_signal_issues_and_the_rest_is_read()
    {
        // Only "Good" has a valid address; the others fail as a misspelled type, a Bit address
        // with a Real write type, and a DInt ending past the map.
        _view.Write(84 + 2, (short)11);
        var (worker, store) = Create(Interface(string.Join(",", Signal("Good", "Int 2"), Signal("Typo", "Rael 4"),
            Signal("Conflict", "Bit 3.1", "WinmodWriteReal"), Signal("Beyond", "DInt 4020"))));
        await worker.StartAsync(CancellationToken.None);
        try
        {
            // Waits for both the good value and the out-of-range issue, so all the checks below
            // see one completed exchange.
            await Until(() => Equals(store.Get("Good"), 11) && worker.SignalIssues.Any(i => i.Signal == "Beyond"), "the exchange");
            var kinds = worker.SignalIssues.ToDictionary(i => i.Signal, i => i.Kind);
            Assert.Equal(SignalIssueKind.AddressInvalid, kinds["Typo"]);
            Assert.Equal(SignalIssueKind.KindConflict, kinds["Conflict"]);
            Assert.Equal(SignalIssueKind.AddressOutOfRange, kinds["Beyond"]);
            // A signal with an invalid address still stays registered in the store.
            Assert.True(store.IsRegistered("Typo"));
            Assert.Equal(WorkerStatus.Connected, worker.Status);
        }
        finally { await worker.StopAsync(CancellationToken.None); }
    }

    [Fact]
    public async Task Discovery_reads_the_signal_table()
    {
        // A tab-separated signal table in a temp file; the rows cover a comment after ";", an
        // array count of 2, an unknown address "X9.9" and a repeated symbol "Start".
        var table = Path.Combine(Path.GetTempPath(), "y200_" + Guid.NewGuid().ToString("N") + ".lst");
        File.WriteAllLines(table, [
            "Nr\tAdresse\tSymbol\tAnzahl",
            "1\tI0.0\tStart ; comment\t1",
            "2\tA1.7\tLamp{samelen}\t1",
            "3\tM.W12.0\tSpeed\t2",
            "4\tE.D4.0\tCounter DINT\t1",
            "5\tX9.9\tBroken\t1",
            "6\tI0.1\tStart\t1"]);
        try
        {
            // No configured signals: discovery works from the table alone, and `SignalList` is set
            // after deserialization.
            var config = Interface("");
            config.WinmodY200!.SignalList = table;
            var (worker, _) = Create(config);
            // `DiscoverAsync` runs without `StartAsync`, so reading the table needs no open
            // segment.
            var found = (await worker.DiscoverAsync(CancellationToken.None)).ToDictionary(s => s.Name);
            // "Broken" is dropped, "Start" appears once despite two rows, and "Speed" with count 2
            // becomes "Speed[0]" and "Speed[1]".
            Assert.Equal(["Counter DINT", "Lamp", "Speed[0]", "Speed[1]", "Start"], found.Keys.Order());
            Assert.Equal(("bool", SignalDirection.Write), (found["Start"].DataType, found["Start"].Direction));
            Assert.Equal(("bool", SignalDirection.Read), (found["Lamp"].DataType, found["Lamp"].Direction));
            // Each array element keeps the base address with its index appended as its browse
            // path.
            Assert.Equal(("word", "M.W12.0[1]"), (found["Speed[1]"].DataType, found["Speed[1]"].BrowsePath));
            Assert.Equal("dword", found["Counter DINT"].DataType);
        }
        finally { File.Delete(table); }
    }

    [Fact]
    public void Address_parser_rules()
    {
        // Surrounding spaces and lower case are accepted; position 92 is 84 + 8 and the normalized
        // form is "Bit 8.7".
        Assert.True(Y200AddressParser.TryParse(" bit 8.7 ", out var a, out _));
        Assert.Equal((Y200ValueType.Bool, 8, 7, 92L, "Bit 8.7"), (a.Type, a.Offset, a.Bit, a.Position, a.Normalized));
        Assert.True(Y200AddressParser.TryParse("DInt 8", out a, out _));
        // DInt has size 4, so its end is 92 + 4 = 96.
        Assert.Equal((4, 96L, "Numeric"), (a.Size, a.End, a.Kind));
        Assert.True(Y200AddressParser.TryParse("Real 0", out a, out _));
        // An empty configured type resolves to the read wire type for Real.
        Assert.Equal("WinmodReal", Y200AddressParser.EffectiveWireType(a, ""));
        Assert.False(Y200AddressParser.KindMatches(a, "WinmodWriteBool"));
        Assert.True(Y200AddressParser.IsWrite("WinmodWriteReal"));
        // Rejected: empty text, bit 8 (bits run 0..7), a bit on an Int, an offset too large, and
        // the other address grammars.
        foreach (var bad in new[] { "", "Bit 8.8", "Int 2.1", "Real 16777217", "DB1.DBW2", "M0.0" })
            Assert.False(Y200AddressParser.TryParse(bad, out _, out var error), bad + ": " + error);
    }

    [Fact]
    public void Codec_and_layout_rules()
    {
        Y200AddressParser.TryParse("Byte 0", out var b, out _);
        Y200AddressParser.TryParse("Int 0", out var i, out _);
        Y200AddressParser.TryParse("Real 0", out var r, out _);
        // A numeric string is parsed and rounded: 254.6 becomes 255, still within the byte range,
        // while 256 is refused.
        Assert.True(Y200Codec.TryCoerce("254.6", b, out var v, out _));
        Assert.Equal(255, v);
        Assert.False(Y200Codec.TryCoerce(256, b, out _, out _));
        // -32769 is one below the Int minimum.
        Assert.False(Y200Codec.TryCoerce(-32769, i, out _, out _));
        Assert.False(Y200Codec.TryCoerce(float.NaN, r, out _, out _));
        Assert.False(Y200Codec.TryCoerce("abc", i, out _, out var error));
        Assert.Contains("not a number", error);
        Assert.False(Y200Codec.TryCoerce(null, i, out _, out _));

        // A header written and read back must compare equal field by field.
        var header = new Y200Layout.Header(3960, 2, 1, 123456, 42);
        Y200Layout.WriteHeader(_view, header);
        Assert.Equal(header, Y200Layout.ReadHeader(_view));
        // The last header field is the cycle counter, stored at byte 16.
        Assert.Equal(42u, _view.ReadUInt32(16)); // cycle counter at byte 16, little-endian
        Assert.True(Y200Layout.IsJointName("prim_j1"));
        // The joint-name check is case-sensitive.
        Assert.False(Y200Layout.IsJointName("Prim_j1"));
        Assert.Equal(180f, Y200Layout.RadToDeg((float)Math.PI), 3);
        // The shared-memory name is trimmed, and an empty mutex name becomes that name plus
        // "_Mutex".
        Assert.Equal("Local\\X_Mutex", WinmodY200Worker.ResolveMutexName(new WinmodY200Settings { SharedMemoryName = " Local\\X ", MutexName = "" }));
    }
}

/*
 * Drives S7Worker end to end against S7MemoryPlc, an in-memory CPU that Sharp7 reaches through a
 * registry keyed by IP address. It also checks the pure pieces beneath the worker: S7AreaAddress
 * parsing, SignalDirection defaults, the read-batch planner, S7ValueCodec and S7SymbolTable. Each
 * async test builds a Plc, turns a JSON interface definition into InterfaceConfig and starts the
 * worker on a fresh SignalStore. It then polls with Until until a condition holds and stops the
 * worker in finally, so the worker's loop does not outlive the test. Values are planted with
 * Sharp7's S7 helpers, so the CPU memory is big-endian.
 */
using dalnebex.Connect.Config;
using dalnebex.Connect.Core;
using dalnebex.Connect.Workers;
using Microsoft.Extensions.Logging.Abstractions;
using Newtonsoft.Json;
using Sharp7;
using Xunit;
using static dalnebex.Tests.Core.Wait;

namespace dalnebex.Tests.Workers;

/// <summary>The s71 jobs (S7Worker) against the in-memory Sharp7 CPU image, and the address, planner and codec rules beneath.</summary>
public class S7WorkerTests
{
    /// <summary>
    /// Shared by every Plc instance and incremented atomically, so tests running in parallel each
    /// get their own registry address.
    /// </summary>
    private static int _nextHost;

    /// <summary>A CPU image registered under a loopback address of its own.</summary>
    private sealed class Plc : IDisposable
    {
        /// <summary>
        /// The CPU gets 1024-byte areas and a 256-byte DB1. pduSize lets a test force small jobs;
        /// the read test uses 240.
        /// </summary>
        public Plc(int pduSize = 480)
        {
            Address = "127.0.7." + (Interlocked.Increment(ref _nextHost) % 250 + 1);
            Cpu = new S7MemoryPlc(areaSize: 1024, pduSize: pduSize);
            Cpu.AddDataBlock(1, 256);
            S7MemoryPlc.Register(Address, Cpu);
        }

        public string Address { get; }
        public S7MemoryPlc Cpu { get; }
        /// <summary>
        /// The tests write through this buffer and expect the worker to see the change. The !
        /// relies on the constructor having added DB1.
        /// </summary>
        public byte[] Db1 => Cpu.DataBlock(1)!;
        /// <summary>
        /// Removes the registration made in the constructor. The using declarations in the tests
        /// call it at the end.
        /// </summary>
        public void Dispose() => S7MemoryPlc.Unregister(Address);
    }

    /// <summary>The interface as the configuration file holds it, read the way ConfigStore reads it.</summary>
    private static InterfaceConfig Config(Plc plc, bool allowWrites, params (string Name, string Address, string DataType, string Type)[] signals)
    {
        // Going through JSON makes the field names and value conversions those of the
        // configuration file. A 20 ms cycle and a 1 s reconnect delay keep the tests short. The
        // write tests pass allowWrites as true.
        var json = JsonConvert.SerializeObject(new
        {
            id = "s7a",
            type = "s71",
            ipAddress = plc.Address,
            rack = 0,
            slot = 1,
            updateCycleMs = 20,
            reconnectDelaySec = 1,
            allowWebToPlc = allowWrites,
            signals = signals.Select(s => new { name = s.Name, protocolAddress = s.Address, dataType = s.DataType, type = s.Type }),
        });
        // ObjectCreationHandling.Replace makes Newtonsoft create fresh collections instead of
        // adding to any that InterfaceConfig's initializers already built.
        return JsonConvert.DeserializeObject<InterfaceConfig>(json,
            new JsonSerializerSettings { ObjectCreationHandling = ObjectCreationHandling.Replace })!;
    }

    private static (S7Worker Worker, SignalStore Store) Start(InterfaceConfig config)
    {
        // A store per worker keeps the signals of different tests apart.
        var store = new SignalStore(NullLogger<SignalStore>.Instance, () => 1000);
        // A gate that always returns true lets every store write through to the CPU. The TwinCAT
        // write test shows that a false gate drops writes.
        var worker = new S7Worker(config, store, NullLogger<S7Worker>.Instance) { WriteSeatGate = () => true };
        // StartAsync is waited on synchronously so the helper can return a tuple. Callers do not
        // rely on the connect being done and wait with Until.
        worker.StartAsync(CancellationToken.None).GetAwaiter().GetResult();
        return (worker, store);
    }

    [Fact]
    public async Task Read_ValuesArriveTypedInMultiVariableJobsThatFitThePdu()
    {
        using var plc = new Plc(pduSize: 240);
        // The INT fills bytes 0–1, the REAL bytes 2–5 and the DINT bytes 6–9, so the addresses
        // below do not overlap.
        S7.SetIntAt(plc.Db1, 0, -1234);
        S7.SetRealAt(plc.Db1, 2, 21.5f);
        S7.SetDIntAt(plc.Db1, 6, 70000);
        // SetBitAt takes the array by ref, so the reference goes through a local. It is the same
        // array object, so the bit lands in DB1.
        var db1 = plc.Db1;
        S7.SetBitAt(ref db1, 10, 3, true);
        // QW4 has no data type below, so it comes back as the 2-byte word 0xBEEF = 48879 and not
        // as a negative INT.
        S7.SetWordAt(plc.Cpu.Outputs, 4, 0xBEEF);
        plc.Cpu.Inputs[0] = 0x10; // I0.4
        var signals = new List<(string, string, string, string)>
        {
            ("Level", "DB1.DBW0", "INT", ""),
            ("Temp", "%DB1.DBD2", "REAL", ""),
            ("Count", "DB1.DBD6", "DINT", ""),
            ("Ready", "DB1.DBX10.3", "BOOL", ""),
            ("Raw", "QW4", "", ""),
            ("Start", "%I0.4", "BOOL", ""),
        };
        for (var i = 0; i < 24; i++) // enough items that one 240-byte job cannot carry them all
        {
            plc.Cpu.Inputs[10 + i] = (byte)i;
            signals.Add(($"In{i}", $"IB{10 + i}", "BYTE", ""));
        }
        var (worker, store) = Start(Config(plc, false, signals.ToArray()));
        try
        {
            // The wait covers the last-listed signal and the input bit, so the values asserted
            // next have had a full cycle to arrive.
            await Until(() => Equals(store.Get("In23"), 23) && Equals(store.Get("Start"), true), "the first read cycle");
            Assert.Equal(-1234, store.Get("Level"));
            Assert.Equal(21.5f, store.Get("Temp"));
            Assert.Equal(70000, store.Get("Count"));
            Assert.Equal(true, store.Get("Ready"));
            Assert.Equal(0xBEEF, store.Get("Raw"));
            Assert.Equal(true, store.Get("Start"));
            Assert.Equal(23, store.Get("In23"));
            // The store type follows the data type: INT gives Outint, REAL gives Outfloat and BOOL
            // gives Outbool, for signals read from the CPU.
            Assert.Equal("Outint", store.GetType("Level"));
            Assert.Equal("Outfloat", store.GetType("Temp"));
            Assert.Equal("Outbool", store.GetType("Ready"));
            Assert.Equal(WorkerStatus.Connected, worker.Status);
            // With a 240-byte PDU a job holds at most 19 items (12 + 12 × 19 = 240, see the
            // planner test). The 30 signals therefore need at least two jobs.
            Assert.True(plc.Cpu.LargestReadJob <= 19, $"largest job {plc.Cpu.LargestReadJob} items");

            // Changing the value after the first cycle proves the worker keeps polling and does
            // not read only once.
            S7.SetIntAt(plc.Db1, 0, 42);
            await Until(() => Equals(store.Get("Level"), 42), "the changed value");
        }
        finally { await worker.StopAsync(CancellationToken.None); }
    }

    [Fact]
    public async Task Write_StoreWritesReachTheCpuAsBitAndByteAreaWrites()
    {
        using var plc = new Plc();
        plc.Cpu.Flags[10] = 0b1111_0111; // every bit but M10.3 set
        // M-area signals with no type default to being written to the CPU, as the direction checks
        // in the address test show. Setpoint lives in a DB, which defaults to read, so it needs
        // the explicit Infloat type.
        var (worker, store) = Start(Config(plc, true,
            ("Lamp", "M10.3", "BOOL", ""),
            ("Speed", "MW20", "INT", ""),
            ("Setpoint", "DB1.DBD4", "REAL", "Infloat")));
        try
        {
            await Until(() => worker.Status == WorkerStatus.Connected, "the connect");
            store.Set("Lamp", true);
            store.Set("Speed", -300);
            store.Set("Setpoint", 12.25f);
            // Setting Lamp true on 0xF7 must give 0xFF. Speed and Setpoint are read back
            // big-endian through the S7 helpers.
            await Until(() => plc.Cpu.Flags[10] == 0xFF && S7.GetIntAt(plc.Cpu.Flags, 20) == -300
                              && S7.GetRealAt(plc.Db1, 4) == 12.25f, "the writes");

            store.Set("Lamp", false); // a bit write leaves the neighbouring bits alone
            // Getting exactly 0xF7 back shows that the reset touched only bit 3.
            await Until(() => plc.Cpu.Flags[10] == 0b1111_0111, "the bit reset");
        }
        finally { await worker.StopAsync(CancellationToken.None); }
    }

    [Fact]
    public async Task CpuStatus_StopToRunReappliesTheWrittenValues()
    {
        using var plc = new Plc();
        var (worker, store) = Start(Config(plc, true, ("Speed", "MW20", "INT", "")));
        try
        {
            await Until(() => worker.Status == WorkerStatus.Connected, "the connect");
            store.Set("Speed", 1500);
            await Until(() => S7.GetIntAt(plc.Cpu.Flags, 20) == 1500, "the write");

            // The worker must poll the status while the CPU is in STOP. Only then can it see a
            // STOP → RUN transition when RUN follows.
            plc.Cpu.CpuStatus = S7Consts.S7CpuStatusStop;
            var polls = Volatile.Read(ref plc.Cpu.StatusPolls);
            await Until(() => Volatile.Read(ref plc.Cpu.StatusPolls) > polls, "a status poll in STOP");
            // MW20 is zeroed by hand to play the part of the restart. Only a re-applied write can
            // bring 1500 back.
            S7.SetIntAt(plc.Cpu.Flags, 20, 0); // the restart cleared the flags
            // Read before RUN, so the later comparison counts only the resync caused by this
            // transition.
            var resyncs = worker.WriteHealth.ResyncCount;
            plc.Cpu.CpuStatus = S7Consts.S7CpuStatusRun;
            await Until(() => S7.GetIntAt(plc.Cpu.Flags, 20) == 1500, "the re-applied value");
            Assert.True(worker.WriteHealth.ResyncCount > resyncs);
            Assert.Equal("CPU changed STOP -> RUN", worker.WriteHealth.LastResyncReason);
        }
        finally { await worker.StopAsync(CancellationToken.None); }
    }

    [Fact]
    public async Task Discovery_ReadsTheSymbolTableAndItsAddressesServeAsSignals()
    {
        using var plc = new Plc();
        S7.SetIntAt(plc.Db1, 2, 77);
        // Each run gets a fresh temporary directory. The rows cover a quoted comment holding a
        // comma, a quoted address, a bare MB address and an X-area row.
        var table = Path.Combine(Directory.CreateTempSubdirectory("s7-").FullName, "PLC tags.csv");
        File.WriteAllLines(table, new[]
        {
            "StartButton,%I0.0,Bool,,,,\"Start, green\"",
            "Motor,%Q0.1,Bool,,,,",
            "Counter,\"%DB1.DBW2\",Int,,,,",
            "Flags,MB4,Byte,,,,",
            "Broken,%X1.0,Bool,,,,",
        });
        var config = Config(plc, false);
        // Only the symbol table path is set and the interface has no signals. DiscoverAsync is
        // then called on a worker that was never started.
        config.S7 = new S7Settings { SymbolTable = table };
        var worker = new S7Worker(config, new SignalStore(NullLogger<SignalStore>.Instance, () => 1000), NullLogger<S7Worker>.Instance);

        var found = await worker.DiscoverAsync(CancellationToken.None);

        // Broken is missing, because the %X address does not pass. The other rows keep file order.
        Assert.Equal(new[] { "StartButton", "Motor", "Counter", "Flags" }, found.Select(f => f.Name));
        // Only the I-area row gets a fixed direction. The Q, DB and M rows come back as
        // ToBeDecided.
        Assert.Equal(new[] { SignalDirection.ReadFromPlc, SignalDirection.ToBeDecided, SignalDirection.ToBeDecided, SignalDirection.ToBeDecided },
            found.Select(f => f.Direction));
        // The display name joins the name, the address and the unquoted comment, whose comma
        // survived CSV parsing.
        Assert.Equal("StartButton (%I0.0) — Start, green", found[0].DisplayName);

        var counter = found.Single(f => f.Name == "Counter");
        // The discovered address and data type go straight into a normal worker, which proves the
        // two formats agree. 77 was planted at DB1.DBW2 above.
        var (reader, store) = Start(Config(plc, false, (counter.Name, counter.ProtocolAddress!, counter.DataType, "")));
        try { await Until(() => Equals(store.Get("Counter"), 77), "the discovered signal's value"); }
        finally { await reader.StopAsync(CancellationToken.None); }
    }

    [Fact]
    public async Task BadAddresses_BecomeSignalIssuesWhileTheOtherSignalsRead()
    {
        using var plc = new Plc();
        S7.SetIntAt(plc.Db1, 0, 5);
        var (worker, store) = Start(Config(plc, false,
            ("Good", "DB1.DBW0", "INT", ""),
            ("Typo", "DB1.DBX0", "BOOL", ""),     // no bit index
            ("NoDb", "DB9.DBW0", "INT", "")));    // the CPU has no DB9
        try
        {
            // The wait needs both the good value and two issues. This shows the bad signals do not
            // stop the good one from being read in the same run.
            await Until(() => Equals(store.Get("Good"), 5) && worker.SignalIssues.Count == 2, "the read and the issues");
            var issues = worker.SignalIssues.ToDictionary(i => i.Signal);
            // Typo fails when its address is resolved (configuration). NoDb fails only when it is
            // read, so the two kinds differ.
            Assert.Equal(SignalIssue.KindConfiguration, issues["Typo"].Kind);
            Assert.Contains("needs a bit index", issues["Typo"].Message);
            Assert.Equal(SignalIssue.KindReadFailed, issues["NoDb"].Kind);

            plc.Cpu.AddDataBlock(9, 16); // the DB is downloaded: the read recovers
            // The count drops to 1: the NoDb issue clears once its read succeeds, and the Typo
            // configuration issue remains.
            await Until(() => worker.SignalIssues.Count == 1, "the recovered read");
            // The failed per-signal read did not take the link down.
            Assert.Equal(WorkerStatus.Connected, worker.Status);
        }
        finally { await worker.StopAsync(CancellationToken.None); }
    }

    [Fact]
    public async Task LostCpu_ReconnectsWithBackoffAndResumes()
    {
        using var plc = new Plc();
        S7.SetIntAt(plc.Db1, 0, 1);
        var (worker, store) = Start(Config(plc, false, ("Level", "DB1.DBW0", "INT", "")));
        try
        {
            await Until(() => Equals(store.Get("Level"), 1), "the first read");
            plc.Cpu.Online = false;
            await Until(() => worker.Status == WorkerStatus.Error, "the lost link");
            Assert.Contains("S7", worker.LastError);
            // The loss was already seen before this timestamp. The back-off check below measures
            // from here.
            var lostAt = DateTime.UtcNow;
            // A LastError naming the connect shows the worker has tried again and been refused,
            // not just reported the lost read.
            await Until(() => worker.Status == WorkerStatus.Error && worker.LastError!.Contains("connect"), "a refused reconnect");
            // The refused attempt did not count as a connection; only the first successful connect
            // did.
            Assert.Equal(1, plc.Cpu.Connections);

            // The value changes while the CPU is offline, so reading 2 proves the data came over
            // the new connection.
            S7.SetIntAt(plc.Db1, 0, 2);
            plc.Cpu.Online = true;
            await Until(() => Equals(store.Get("Level"), 2), "the read after the reconnect");
            Assert.Equal(2, plc.Cpu.Connections);
            // reconnectDelaySec is 1 in Config, and 0.9 s leaves 100 ms of slack for timers and
            // timestamps.
            Assert.True(DateTime.UtcNow - lostAt >= TimeSpan.FromSeconds(0.9), "reconnected without back-off");
            Assert.Equal(WorkerStatus.Connected, worker.Status);
        }
        finally { await worker.StopAsync(CancellationToken.None); }
    }

    [Fact]
    public void AreaAddress_ResolvesDbAndAreaFormsAndRejectsContradictions()
    {
        // On success TryResolve fills a with the parsed parts, and on failure it fills the error
        // out with a message. Each tuple below compares a subset of a's fields.
        Assert.True(S7AreaAddress.TryResolve("DB1.DBX0.5", "BOOL", out var a, out _));
        // DBX with .5 gives byte 0, bit 5, a length of 1 and IsBit. The leading % is optional, as
        // the next case shows.
        Assert.Equal((132, 1, 0, 5, 1, true), (a.Area, a.DbNumber, a.ByteOffset, a.BitOffset, a.Length, a.IsBit));
        Assert.True(S7AreaAddress.TryResolve("%DB12.DBD8", "REAL", out a, out _));
        Assert.Equal((132, 12, 8, 4, false), (a.Area, a.DbNumber, a.ByteOffset, a.Length, a.IsBit));
        // With no data type, an address with a bit suffix still resolves as a bit.
        Assert.True(S7AreaAddress.TryResolve("%I0.4", "", out a, out _));
        Assert.Equal((129, 0, 4, true), (a.Area, a.ByteOffset, a.BitOffset, a.IsBit));
        Assert.True(S7AreaAddress.TryResolve("AW6", "", out a, out _)); // German mnemonics: A = Q
        Assert.Equal((130, 6, 2), (a.Area, a.ByteOffset, a.Length));
        Assert.True(S7AreaAddress.TryResolve("M100", "LREAL", out a, out _)); // a bare address takes its length from the type
        Assert.Equal((131, 100, 8, false), (a.Area, a.ByteOffset, a.Length, a.IsBit));
        // E is the German input letter. BOOL on a bare byte address resolves to bit 0 of that
        // byte.
        Assert.True(S7AreaAddress.TryResolve("E2", "BOOL", out a, out _));
        Assert.Equal((129, 2, 0, true), (a.Area, a.ByteOffset, a.BitOffset, a.IsBit));

        // A W address holds 2 bytes, so a 4-byte REAL contradicts it, and the error names the
        // size.
        Assert.False(S7AreaAddress.TryResolve("MW10", "REAL", out _, out var error));
        Assert.Contains("4 bytes", error);
        // B already fixes a byte width, so a .1 bit suffix is rejected.
        Assert.False(S7AreaAddress.TryResolve("MB0.1", "", out _, out error));
        Assert.Contains("bit suffix", error);
        // A bit address cannot carry a 2-byte INT. DBQ is not a DB width letter, and T is not an
        // accepted area.
        Assert.False(S7AreaAddress.TryResolve("M0.1", "INT", out _, out _));
        Assert.False(S7AreaAddress.TryResolve("DB1.DBQ0", "", out _, out _));
        Assert.False(S7AreaAddress.TryResolve("T5", "", out _, out _));

        // The area picks the direction when the row names none: flags are written, the rest read.
        Assert.True(SignalDirection.IsInput(SignalDirection.Resolve("", "MW20", "INT")));
        Assert.False(SignalDirection.IsInput(SignalDirection.Resolve("", "IW20", "INT")));
        Assert.False(SignalDirection.IsInput(SignalDirection.Resolve("", "DB1.DBW0", "INT")));
        Assert.True(SignalDirection.IsInput(SignalDirection.Resolve("Inint", "DB1.DBW0", "INT")));
    }

    [Fact]
    public void ReadPlanner_SplitsJobsByItemCountResponseAndRequestSize()
    {
        // Builds a CompiledTag from a resolved address and fails the test if the address does not
        // resolve, so the planner sees real lengths.
        static S7Worker.CompiledTag Tag(string address, string type)
        {
            Assert.True(S7AreaAddress.TryResolve(address, type, out var a, out _));
            return new S7Worker.CompiledTag { Name = address, Address = address, DataType = type, Addr = a };
        }

        // 45 one-bit flags, M0.0 to M5.4. Bits take little space, so only the item limit cuts.
        var bits = Enumerable.Range(0, 45).Select(i => Tag($"M{i / 8}.{i % 8}", "BOOL")).ToList();
        // With room to spare the cap is 20 items per job: 45 = 20 + 20 + 5.
        Assert.Equal(new[] { 20, 20, 5 }, S7Worker.BuildReadBatches(bits, 960).Select(b => b.Count));
        Assert.Equal(new[] { 19, 19, 7 }, S7Worker.BuildReadBatches(bits, 240).Select(b => b.Count)); // 12 + 12*19 = 240

        // 30 REALs at DB1.DBD0, DBD4 … DBD116.
        var reals = Enumerable.Range(0, 30).Select(i => Tag($"DB1.DBD{4 * i}", "REAL")).ToList();
        var batches = S7Worker.BuildReadBatches(reals, 240);
        // Batching keeps every tag exactly once and in the original order.
        Assert.Equal(reals, batches.SelectMany(b => b));
        // The response budget: 12 header bytes plus 2, then 8 bytes per REAL item, must stay
        // within the PDU minus 60.
        Assert.All(batches, b => Assert.True(12 + 2 + b.Count * 8 <= 240 - 60));
        Assert.Equal(new[] { 20, 10 }, S7Worker.BuildReadBatches(reals, 0).Select(b => b.Count)); // no PDU yet: 480

        var lreals = Enumerable.Range(0, 30).Select(i => Tag($"M{8 * i}", "LREAL")).ToList(); // the response fills first
        // At 240 the response budget is 180. At 12 bytes per LREAL item, 14 + 13 × 12 = 170 fits
        // and 14 items would need 182. So jobs stop at 13, although the request side allows 19.
        Assert.Equal(new[] { 13, 13, 4 }, S7Worker.BuildReadBatches(lreals, 240).Select(b => b.Count));
    }

    [Fact]
    public void ValueCodec_ReadsAndWritesS7BigEndianTypes()
    {
        // One 8-byte buffer is reused for every type. Reads start at offset 0 and take only the
        // bytes the length names.
        var buf = new byte[8];
        // The arguments are buffer, byte offset, type, area length, bit flag, bit offset and
        // value. -2 is stored big-endian as FF FE.
        Assert.True(S7ValueCodec.TryWriteValue(buf, 0, "INT", 2, false, 0, -2, out _));
        Assert.Equal(new byte[] { 0xFF, 0xFE }, buf[..2]);
        Assert.Equal(-2, S7ValueCodec.ReadValue(buf, 0, "INT", 2, false, 0));
        // The same two bytes read as WORD give 65534. SINT takes only the first byte, 0xFF, which
        // is -1.
        Assert.Equal(0xFFFE, S7ValueCodec.ReadValue(buf, 0, "WORD", 2, false, 0));
        Assert.Equal(-1, S7ValueCodec.ReadValue(buf, 0, "SINT", 1, false, 0));

        // 3 000 000 000 does not fit an int, so UDINT comes back as a long.
        Assert.True(S7ValueCodec.TryWriteValue(buf, 0, "UDINT", 4, false, 0, 3_000_000_000L, out _));
        Assert.Equal(3_000_000_000L, S7ValueCodec.ReadValue(buf, 0, "UDINT", 4, false, 0));
        // Text is parsed into the number, and type names match without regard to case ("real").
        Assert.True(S7ValueCodec.TryWriteValue(buf, 0, "REAL", 4, false, 0, "1.5", out _));
        Assert.Equal(1.5f, S7ValueCodec.ReadValue(buf, 0, "real", 4, false, 0));
        Assert.True(S7ValueCodec.TryWriteValue(buf, 0, "LREAL", 8, false, 0, 2.25, out _));
        Assert.Equal(2.25, S7ValueCodec.ReadValue(buf, 0, "LREAL", 8, false, 0));

        var bit = new byte[1];
        // With the bit flag set and bit offset 0 the write sets the lowest bit, so the byte reads
        // 1.
        Assert.True(S7ValueCodec.TryWriteValue(bit, 0, "BOOL", 1, true, 0, "true", out _));
        Assert.Equal(1, bit[0]);
        // A digital signal type read as a bit yields a bool.
        Assert.Equal(true, S7ValueCodec.ReadValue(bit, 0, SignalDataType.DigitalInput, 1, true, 0));

        // Without a type the area length decides.
        Assert.True(S7ValueCodec.TryWriteValue(buf, 0, SignalDataType.AnalogInput, 2, false, 0, 513, out _));
        // 513 = 0x0201 is stored big-endian, as GetWordAt confirms.
        Assert.Equal(513, S7ValueCodec.ReadValue(buf, 0, SignalDataType.AnalogInput, 2, false, 0));
        Assert.Equal(0x0201, S7.GetWordAt(buf, 0));
        // ByteArray is refused for a 3-byte area, and the error says so.
        Assert.False(S7ValueCodec.TryWriteValue(new byte[3], 0, SignalDataType.ByteArray, 3, false, 0, 1, out var error));
        Assert.Contains("Unsupported data type", error);

        // Text that is no number is an error, not a zero written to the PLC.
        Assert.False(S7ValueCodec.TryWriteValue(buf, 0, "INT", 2, false, 0, "abc", out error));
        // The message quotes the rejected text.
        Assert.Contains("abc", error);
        Assert.False(S7ValueCodec.TryWriteValue(buf, 0, "REAL", 4, false, 0, "abc", out _));
    }

    [Fact]
    public void SymbolTable_AcceptsTiaAndClassicRowsAndReportsTheRest()
    {
        // Each row holds name, address and type, then empty columns, then the comment in the
        // seventh column.
        var result = S7SymbolTable.Parse(new[]
        {
            "In1,%I0.0,BOOL,,,,\"door, left\"",
            "Out1,%Q1.7,Bool,,,,",
            "Flag,%M4.0,BOOL,,,,",
            "Word,%MW6,Word,,,,",
            "Db,%DB2.DBD0,Real,,,,",
            "Classic,E3.1,BOOL,,,,",
            "",
            "In1,%I0.1,BOOL,,,,",       // duplicate name
            "Str,%MB0,STRING,,,,",      // unknown type
            "Timer,%T1,BOOL,,,,",       // not an I/Q/M/DB address
            "Wide,%MW8,REAL,,,,",       // type wider than the address
            "short,%I0.0",
        });

        // Accepted rows keep file order. The blank line is skipped without an error, and the
        // second In1 does not replace the first.
        Assert.Equal(new[] { "In1", "Out1", "Flag", "Word", "Db", "Classic" }, result.Symbols.Select(s => s.Name));
        Assert.Equal(new[] { true, false, false, false, false, true }, result.Symbols.Select(s => s.IsInput));
        Assert.Equal("door, left", result.Symbols[0].Comment);
        // The address is kept as written, with its % included.
        Assert.Equal("%DB2.DBD0", result.Symbols[4].Address);
        // One error each for the duplicate, the STRING type, the timer, the REAL on a word address
        // and the two-column row.
        Assert.Equal(5, result.Errors.Count);
        Assert.Contains(result.Errors, e => e.StartsWith("line 8:") && e.Contains("duplicate"));
        Assert.Contains(result.Errors, e => e.StartsWith("line 10:") && e.Contains("must start with '%'"));
    }
}

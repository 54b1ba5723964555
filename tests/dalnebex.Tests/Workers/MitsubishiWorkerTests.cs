using dalnebex.Connect.Config;
using dalnebex.Connect.Core;
using dalnebex.Connect.Protocols.Mitsubishi;
using dalnebex.Connect.Workers;
using dalnebex.Stubs.Servers.MitsubishiMc;
using Microsoft.Extensions.Logging.Abstractions;
using Newtonsoft.Json;
using Xunit;
using static dalnebex.Tests.Core.Wait;

namespace dalnebex.Tests.Workers;

/// <summary>The mitsubishi jobs (MitsubishiWorker through McpX) against the MC-3E device stand-in, and the address,
/// planner and codec rules beneath.</summary>
public class MitsubishiWorkerTests
{
    /// <summary>The interface as the configuration file holds it, read the way ConfigStore reads it.</summary>
    private static InterfaceConfig Config(McDeviceServer plc, bool allowWrites, object? extra, params (string Name, string Address, string DataType, string Type)[] signals)
    {
        var mitsubishi = new Dictionary<string, object?> { ["host"] = plc.Host, ["port"] = plc.Port, ["connectionTimeoutMs"] = 1000 };
        if (extra != null)
            foreach (var p in extra.GetType().GetProperties()) mitsubishi[p.Name] = p.GetValue(extra);
        var json = JsonConvert.SerializeObject(new
        {
            id = "mc1",
            type = "mitsubishi",
            updateCycleMs = 20,
            reconnectDelaySec = 1,
            allowWebToPlc = allowWrites,
            mitsubishi,
            signals = signals.Select(s => new { name = s.Name, protocolAddress = s.Address, dataType = s.DataType, type = s.Type }),
        });
        return JsonConvert.DeserializeObject<InterfaceConfig>(json,
            new JsonSerializerSettings { ObjectCreationHandling = ObjectCreationHandling.Replace })!;
    }

    private static (MitsubishiWorker Worker, SignalStore Store) Start(InterfaceConfig config)
    {
        var store = new SignalStore(NullLogger<SignalStore>.Instance, () => 1000);
        var worker = new MitsubishiWorker(config, store, NullLogger<MitsubishiWorker>.Instance) { WriteSeatGate = () => true };
        worker.StartAsync(CancellationToken.None).GetAwaiter().GetResult();
        return (worker, store);
    }

    private static int ReadsOf(McDeviceServer plc) => plc.Requests.Count(r => r.Command == McDeviceServer.CommandBatchRead);

    [Fact]
    public async Task Read_DeviceValuesArriveTypedThroughPlannedBatchReads()
    {
        using var plc = McDeviceServer.Start();
        plc.SetWord("D", 100, -1234);
        plc.SetWord("D", 101, 7);
        plc.SetInt32("D", 102, 16777217); // past float precision
        plc.SetFloat("D", 104, 21.5f);
        plc.SetWord("W", 0x1A, 0x1234);
        plc.SetBit("M", 10, true);
        plc.SetBit("M", 12, true);
        plc.SetBit("X", 0x1F, true);
        var (worker, store) = Start(Config(plc, false, null,
            ("Level", "D100", "", ""),
            ("Small", "D101", "INT16", ""),
            ("Count", "D102:INT32", "", ""),
            ("Temp", "D104", "REAL", ""),
            ("Link", "W1A", "", ""),
            ("Run", "M10", "", ""),
            ("Idle", "M11", "", ""),
            ("Done", "M12", "", ""),
            ("Start", "X1F", "", "")));
        try
        {
            await Until(() => Equals(store.Get("Temp"), 21.5f) && Equals(store.Get("Start"), true), "the first read cycle");
            Assert.Equal(-1234, store.Get("Level"));
            Assert.Equal(7, store.Get("Small"));
            Assert.Equal(16777217, store.Get("Count"));
            Assert.Equal(0x1234, store.Get("Link"));
            Assert.Equal(true, store.Get("Run"));
            Assert.Equal(false, store.Get("Idle"));
            Assert.Equal(true, store.Get("Done"));
            Assert.Equal("ReadInt", store.GetType("Level"));
            Assert.Equal("ReadFloat", store.GetType("Temp"));
            Assert.Equal("ReadBool", store.GetType("Run"));
            Assert.Equal(WorkerStatus.Connected, worker.Status);

            // D100..D105 went as one word batch, M10..M12 as one bit batch; W1A and X1F alone.
            var reads = plc.Requests.Where(r => r.Command == McDeviceServer.CommandBatchRead).ToList();
            Assert.Contains(reads, r => r is { Device: "D", Start: 100, Count: 6, BitUnits: false });
            Assert.Contains(reads, r => r is { Device: "M", Start: 10, Count: 3, BitUnits: true });
            Assert.Contains(reads, r => r is { Device: "X", Start: 0x1F, Count: 1, BitUnits: true });
            Assert.DoesNotContain(reads, r => r.Device == "D" && r.Count == 1);

            plc.SetInt32("D", 102, -5);
            await Until(() => Equals(store.Get("Count"), -5), "the changed value");
        }
        finally { await worker.StopAsync(CancellationToken.None); }
    }

    [Fact]
    public async Task Write_StoreWritesReachTheDevice()
    {
        using var plc = McDeviceServer.Start();
        var (worker, store) = Start(Config(plc, true, null,
            ("Speed", "D200", "", "Outint"),
            ("Target", "D201:INT32", "", "Outint"),
            ("Setpoint", "D210", "REAL", "Outfloat"),
            ("Lamp", "Y10", "", "Outbool"),
            ("Horn", "Y11", "", "Outbool")));
        try
        {
            await Until(() => worker.Status == WorkerStatus.Connected, "the connect");
            store.SetMany(new Dictionary<string, object> { ["Speed"] = -300, ["Target"] = 123456, ["Setpoint"] = 12.25f, ["Lamp"] = true, ["Horn"] = true });
            await Until(() => plc.GetWord("D", 200) == -300 && plc.GetInt32("D", 201) == 123456 && plc.GetFloat("D", 210) == 12.25f
                              && plc.GetBit("Y", 0x10) && plc.GetBit("Y", 0x11), "the writes");

            store.Set("Lamp", false);
            await Until(() => !plc.GetBit("Y", 0x10), "the bit reset");
            Assert.True(plc.GetBit("Y", 0x11));
            Assert.Empty(worker.SignalIssues);
        }
        finally { await worker.StopAsync(CancellationToken.None); }
    }

    [Fact]
    public void WriteRuns_NeighbouringElementsOfOneDeviceGoAsOneBatchWrite()
    {
        using var plc = McDeviceServer.Start();
        var store = new SignalStore(NullLogger<SignalStore>.Instance, () => 1000);
        var worker = new MitsubishiWorker(Config(plc, true, null,
            ("Speed", "D200", "", "Outint"),
            ("Target", "D201:INT32", "", "Outint"),
            ("Setpoint", "D210", "REAL", "Outfloat"),
            ("Lamp", "Y10", "", "Outbool"),
            ("Horn", "Y11", "", "Outbool"),
            ("Bad", "D300", "", "Outint")), store, NullLogger<MitsubishiWorker>.Instance) { WriteSeatGate = () => true };
        worker.CompileSignalsForTest();
        store.SetMany(new Dictionary<string, object> { ["Speed"] = -300, ["Target"] = 70000, ["Setpoint"] = 12.25f, ["Lamp"] = true, ["Horn"] = false, ["Bad"] = 40000 });

        var runs = new List<MitsubishiWorker.WriteRun>();
        worker.FlushWritesForTest(runs.Add);
        Assert.Equal(new[] { ("Y", 0x10, 2), ("D", 200, 3), ("D", 210, 2) },
            runs.Select(r => (r.Device.ToString(), r.Start, r.Bits?.Length ?? r.Words!.Length)));
        Assert.Equal(new short[] { -300, 4464, 1 }, runs[1].Words);
        Assert.Equal(new[] { true, false }, runs[0].Bits);
        Assert.Equal(new[] { "Speed", "Target" }, runs[1].Signals.Select(s => s.Name));
        Assert.Equal(0, worker.PendingWriteCount);

        // An unchanged value is not written again.
        store.Set("Speed", -300);
        store.Set("Horn", true);
        runs.Clear();
        worker.FlushWritesForTest(runs.Add);
        Assert.Equal(new[] { ("Y", 0x11, 1) }, runs.Select(r => (r.Device.ToString(), r.Start, r.Bits!.Length)));
    }

    [Fact]
    public async Task Write_WithoutAllowWebToPlcNothingIsWritten()
    {
        using var plc = McDeviceServer.Start();
        plc.SetWord("D", 200, 5);
        var (worker, store) = Start(Config(plc, false, null, ("Speed", "D200", "", "Outint"), ("Level", "D0", "", "")));
        try
        {
            await Until(() => worker.Status == WorkerStatus.Connected, "the connect");
            store.Set("Speed", 99);
            var after = ReadsOf(plc);
            await Until(() => ReadsOf(plc) >= after + 3, "three more read cycles");
            Assert.Equal(5, plc.GetWord("D", 200));
            Assert.DoesNotContain(plc.Requests, r => r.Command == McDeviceServer.CommandBatchWrite);
        }
        finally { await worker.StopAsync(CancellationToken.None); }
    }

    [Fact]
    public async Task Issues_BadAddressesReadOnlyWritesAndRefusedReadsBecomeSignalIssues()
    {
        using var plc = McDeviceServer.Start();
        plc.SetWord("D", 1, 11);
        var (worker, store) = Start(Config(plc, true, null,
            ("Good", "D1", "", ""),
            ("Typo", "Q12", "", ""),
            ("NotDecimal", "D1F", "", ""),
            ("Special", "SM400", "", "Outbool"),
            ("Beyond", "D20000", "", "")));
        try
        {
            await Until(() => Equals(store.Get("Good"), 11) && worker.SignalIssues.Any(i => i.Signal == "Beyond"), "the read cycle");
            var kinds = worker.SignalIssues.ToDictionary(i => i.Signal, i => i.Kind);
            Assert.Equal(SignalIssueKind.ConfigError, kinds["Typo"]);
            Assert.Equal(SignalIssueKind.ConfigError, kinds["NotDecimal"]);
            Assert.Equal(SignalIssueKind.WriteBlocked, kinds["Special"]);
            Assert.Equal(SignalIssueKind.ReadError, kinds["Beyond"]); // the device refused the range (end code)
            Assert.False(kinds.ContainsKey("Good"));
            Assert.True(store.IsRegistered("Typo"));
            Assert.Equal(WorkerStatus.Connected, worker.Status);
        }
        finally { await worker.StopAsync(CancellationToken.None); }
    }

    [Fact]
    public async Task LostDevice_ReconnectsWithBackOffAndReadsAgain()
    {
        using var plc = McDeviceServer.Start();
        plc.SetWord("D", 0, 1);
        var (worker, store) = Start(Config(plc, false, null, ("Level", "D0", "", "")));
        try
        {
            await Until(() => Equals(store.Get("Level"), 1), "the first read");
            plc.Offline = true;
            await Until(() => worker.Status is WorkerStatus.Error or WorkerStatus.Reconnecting, "the fault");
            await Until(() => worker.LastError?.Contains("Mitsubishi MC communication failed") == true, "the diagnosis");
            var failedAt = DateTime.UtcNow;
            plc.SetWord("D", 0, 2);
            plc.Offline = false;
            await Until(() => Equals(store.Get("Level"), 2), "the read after the reconnect");
            Assert.True(DateTime.UtcNow - failedAt >= TimeSpan.FromMilliseconds(500), "reconnected without back-off");
            Assert.Equal(WorkerStatus.Connected, worker.Status);
            Assert.True(plc.Connections >= 2);
        }
        finally { await worker.StopAsync(CancellationToken.None); }
    }

    [Fact]
    public async Task Discovery_GxWorks3CsvRowsBecomeImportableSignals()
    {
        var path = Path.Combine(Path.GetTempPath(), $"gxw3-{Guid.NewGuid():N}.csv");
        File.WriteAllLines(path, new[]
        {
            "Device,Label,Data Type,Device/Label on the COM port,Input/Output,Comment",
            "X10,StartButton,Bit,,Input,Start button",
            "Y20,Lamp,Bit,,Output,",
            "D100,Speed,Word [Signed],,Input,Speed setpoint",
            "D200,Count,Double Word [Signed],,Output,",
            "D300,Temp,FLOAT [Single Precision],,Output,",
            "SM400,AlwaysOn,Bit,,Output,",
            "D1F,Broken,Word [Signed],,Output,",
            "X2000,TooHigh,Bit,,Input,",
        });
        using var plc = McDeviceServer.Start();
        var worker = new MitsubishiWorker(Config(plc, false, new { csvFile = path, importSpecialDevices = false }),
            new SignalStore(NullLogger<SignalStore>.Instance, () => 1000), NullLogger<MitsubishiWorker>.Instance);
        try
        {
            var found = (await worker.DiscoverAsync(CancellationToken.None)).ToDictionary(s => s.ProtocolAddress!);
            Assert.Equal(new[] { "D100", "D200:INT32", "D300:REAL", "X10", "Y20" }, found.Keys.Order());
            Assert.Equal("StartButton", found["X10"].DisplayName);
            Assert.Equal(SignalType.Out, found["X10"].Direction); // an input of the CSV is written by Connect
            Assert.Equal(SignalType.In, found["Y20"].Direction);
            Assert.Equal("Bool", found["X10"].DataType);
            Assert.Equal("Int", found["D200:INT32"].DataType);
            Assert.Equal("Float", found["D300:REAL"].DataType);
        }
        finally { File.Delete(path); }
    }

    [Fact]
    public void AddressParser_HexAndDecimalDevicesTypesAndRefusals()
    {
        Assert.True(MitsubishiAddressParser.TryParse(" x1f ", out var x, out _));
        Assert.Equal((MitsubishiDevice.X, 0x1F, MitsubishiValueType.Bool, "X1F"), (x.Device, x.Number, x.ValueType, x.Normalized));
        Assert.True(MitsubishiAddressParser.TryParse("W10:REAL", out var w, out _));
        Assert.Equal((0x10, MitsubishiValueType.Float, true, 2), (w.Number, w.ValueType, w.ExplicitType, w.Span));
        Assert.True(MitsubishiAddressParser.TryParse("D2201:DINT", out var d, out _));
        Assert.Equal(("D2201:INT32", 2201), (d.Normalized, d.Number));
        Assert.True(MitsubishiAddressParser.TryParse("SM400", out var sm, out _));
        Assert.True(sm.Info.ReadOnly && sm.IsBit);
        Assert.True(MitsubishiAddressParser.TryParse("SD10", out var sd, out _));
        Assert.Equal(MitsubishiDevice.SD, sd.Device);

        foreach (var bad in new[] { "", "D1F", "M0:INT32", "D5:BOOL", "D5:TEXT", "Q1", "DX", "D16777215:INT32" })
        {
            Assert.False(MitsubishiAddressParser.TryParse(bad, out _, out var error), bad);
            Assert.False(string.IsNullOrEmpty(error));
        }

        // The configured data type applies to an untyped word address only.
        Assert.Equal(MitsubishiValueType.Int32, MitsubishiAddressParser.ResolveValueType(d with { ExplicitType = false, ValueType = MitsubishiValueType.Int16 }, "DWORD", "").ValueType);
        Assert.Equal(MitsubishiValueType.Float, MitsubishiAddressParser.ResolveValueType(w, "INT16", "").ValueType);
        MitsubishiAddressParser.TryParse("D7", out var d7, out _);
        Assert.Equal(MitsubishiValueType.Float, MitsubishiAddressParser.ResolveValueType(d7, "", "Outfloat").ValueType);
        Assert.Equal("ReadInt", MitsubishiAddressParser.EffectiveWireType(d7, ""));
        Assert.Equal("Outint", MitsubishiAddressParser.EffectiveWireType(d7, "Outint"));
    }

    private static MitsubishiReadItem Item(string address, string name = "")
    {
        Assert.True(MitsubishiAddressParser.TryParse(address, out var a, out _));
        return new MitsubishiReadItem { Address = a, Name = name.Length > 0 ? name : address, WireType = "ReadInt" };
    }

    [Fact]
    public void ReadPlanner_MergesSmallGapsSplitsAtLimitsAndKeepsDevicesApart()
    {
        var opts = new MitsubishiReadPlanOptions(MaxGapSize: 5, MinBatchSize: 3, MaxBatchSizeBits: 960, MaxBatchSizeWords: 10);

        // Gaps up to MaxGapSize merge while the range stays mostly useful; a far item stands alone.
        var blocks = MitsubishiReadPlanner.Plan(new[] { Item("D0"), Item("D2"), Item("D3"), Item("D4:INT32"), Item("D50") }, opts);
        Assert.Equal(new[] { (0, 6, true), (50, 1, false) }, blocks.Select(b => (b.Start, b.Count, b.IsBatch)));

        // Below the minimum batch size a range is read as singles; signals on one address share one read.
        blocks = MitsubishiReadPlanner.Plan(new[] { Item("D10", "a"), Item("D10:REAL", "b"), Item("D30") }, opts with { MinBatchSize = 5 });
        Assert.Equal(new[] { (10, 2, 2), (30, 1, 1) }, blocks.Select(b => (b.Start, b.Count, b.Items.Count)));

        // The word limit splits a run; devices never share a block.
        blocks = MitsubishiReadPlanner.Plan(Enumerable.Range(0, 13).Select(i => Item("D" + i)).Append(Item("M0")).Append(Item("M1")).Append(Item("M2")).ToList(), opts);
        Assert.Equal(new[] { ("M", 0, 3), ("D", 0, 10), ("D", 10, 3) }, blocks.Select(b => (b.Device.ToString(), b.Start, b.Count)));
        Assert.All(blocks, b => Assert.True(b.IsBatch));

        // Optimisation off: one read per address.
        blocks = MitsubishiReadPlanner.Plan(new[] { Item("D0"), Item("D1"), Item("D2") }, opts with { Optimize = false });
        Assert.Equal(3, blocks.Count);
        Assert.All(blocks, b => Assert.False(b.IsBatch));
    }

    [Fact]
    public void ValueCodec_TwoWordValuesAreLowWordFirstAndOutOfRangeIsRefused()
    {
        Span<short> words = stackalloc short[2];
        Assert.True(MitsubishiValueCodec.TryEncodeWord(70000, MitsubishiValueType.Int32, words, out _));
        Assert.Equal(new short[] { 4464, 1 }, words.ToArray());
        Assert.Equal(70000, MitsubishiValueCodec.ReadWord(words, 0, MitsubishiValueType.Int32));
        Assert.True(MitsubishiValueCodec.TryEncodeWord(-16777217, MitsubishiValueType.Int32, words, out _));
        Assert.Equal(-16777217, MitsubishiValueCodec.ReadWord(words, 0, MitsubishiValueType.Int32)); // exact, as an int

        Assert.True(MitsubishiValueCodec.TryEncodeWord("21.5", MitsubishiValueType.Float, words, out _));
        Assert.Equal(21.5f, MitsubishiValueCodec.ReadWord(words, 0, MitsubishiValueType.Float));

        Assert.True(MitsubishiValueCodec.TryEncodeWord(-2.5, MitsubishiValueType.Int16, words, out _));
        Assert.Equal(-3, words[0]); // rounded away from zero
        Assert.Equal(-3, MitsubishiValueCodec.ReadWord(words, 0, MitsubishiValueType.Int16));

        Assert.False(MitsubishiValueCodec.TryEncodeWord(40000, MitsubishiValueType.Int16, words, out var error));
        Assert.Contains("outside", error);
        Assert.False(MitsubishiValueCodec.TryEncodeWord("abc", MitsubishiValueType.Int32, words, out _));
        Assert.False(MitsubishiValueCodec.TryEncodeWord(double.NaN, MitsubishiValueType.Int16, words, out _));

        Assert.True(MitsubishiValueCodec.TryToBool("1", out var bit) && bit);
        Assert.True(MitsubishiValueCodec.TryToBool("false", out bit) && !bit);
        Assert.False(MitsubishiValueCodec.TryToBool("maybe", out _));
    }
}

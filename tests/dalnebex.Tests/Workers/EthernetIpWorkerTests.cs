using System.Buffers.Binary;
using System.Diagnostics;
using dalnebex.Connect.Config;
using dalnebex.Connect.Core;
using dalnebex.Connect.Protocols.EthernetIp;
using dalnebex.Connect.Workers;
using libplctag;
using Microsoft.Extensions.Logging.Abstractions;
using Newtonsoft.Json;
using Xunit;
using static dalnebex.Tests.Core.Wait;

namespace dalnebex.Tests.Workers;

/// <summary>The <c>cip</c> job: EthernetIpWorker against the libplctag stand-in's in-memory controller.</summary>
public class EthernetIpWorkerTests
{
    /// <summary>
    /// CIP type codes that AddTag takes together with a byte size.
    /// </summary>
    private const ushort CipBool = 0xC1, CipSint = 0xC2, CipInt = 0xC3, CipDint = 0xC4, CipReal = 0xCA;
    private const string Gateway = "127.0.0.1";
    /// <summary>
    /// NewController increments this to give paths 1,1, then 1,2 and so on, so registrations in the
    /// shared static registry never collide.
    /// </summary>
    private static int _nextSlot;

    /// <summary>A controller of its own per test (route path "1,N"), so tests never share tags.</summary>
    private static (PlcTagMemory Plc, string Path) NewController()
    {
        var path = "1," + Interlocked.Increment(ref _nextSlot);
        var plc = new PlcTagMemory();
        PlcTagMemory.Register(Gateway, path, plc);
        return (plc, path);
    }

    /// <summary>
    /// The lambda runs while SyncRoot is held, so a multi-byte value is written in one step
    /// relative to any other holder of that lock.
    /// </summary>
    private static void Poke(PlcTagMemory plc, string tag, Action<byte[]> set)
    {
        lock (plc.SyncRoot) set(plc.Value(tag)!);
    }

    /// <summary>
    /// Reads the first four bytes as a little-endian DINT. It is used to check controller-side
    /// results of writes.
    /// </summary>
    private static int Dint(PlcTagMemory plc, string tag)
    {
        lock (plc.SyncRoot) return BinaryPrimitives.ReadInt32LittleEndian(plc.Value(tag));
    }

    /// <summary>The interface as the configuration file holds it, read the way ConfigStore reads it.</summary>
    private static InterfaceConfig Interface(string path, string signals, bool allowWebToPlc = false, int reconnectDelaySec = 1) =>
        JsonConvert.DeserializeObject<InterfaceConfig>($$"""
            {"id":"cip1","type":"cip","enabled":true,"allowWebToPlc":{{(allowWebToPlc ? "true" : "false")}},
             "updateCycleMs":10,"reconnectDelaySec":{{reconnectDelaySec}},
             "ethernetIp":{"plcType":"ControlLogix","gateway":"{{Gateway}}","path":"{{path}}","timeoutMs":500},
             "signals":[{{signals}}]}
            """, new JsonSerializerSettings { ObjectCreationHandling = ObjectCreationHandling.Replace })!;

    /// <summary>
    /// The write seat gate always allows, so only allowWebToPlc decides writes unless a test
    /// replaces the gate before starting.
    /// </summary>
    private static (EthernetIpWorker Worker, SignalStore Store) Create(InterfaceConfig config)
    {
        var store = new SignalStore(NullLogger<SignalStore>.Instance, () => 1000);
        var worker = new EthernetIpWorker(config, store, NullLogger<EthernetIpWorker>.Instance) { WriteSeatGate = () => true };
        return (worker, store);
    }

    /// <summary>
    /// Static and shared by every call, so each TwoCycles step writes a value not seen before, even
    /// across sessions on one controller. A repeated value would satisfy Until at once and prove
    /// nothing.
    /// </summary>
    private static int _beat;

    /// <summary>Waits out two full worker cycles (each flushes the write queue, then reads) by moving a read tag.</summary>
    private static async Task TwoCycles(PlcTagMemory plc, SignalStore store, string tag, string signal)
    {
        for (var i = 0; i < 2; i++)
        {
            // Cast to short to fit the 2-byte INT Heartbeat tag. The store is expected to hold the
            // value as int, hence the (int) comparison.
            var beat = (short)Interlocked.Increment(ref _beat);
            Poke(plc, tag, b => BinaryPrimitives.WriteInt16LittleEndian(b, beat));
            await Until(() => Equals(store.Get(signal), (int)beat), "read cycle");
        }
    }

    private static async Task Run(EthernetIpWorker worker, Func<Task> body)
    {
        await worker.StartAsync(CancellationToken.None);
        try { await body(); }
        finally { await worker.StopAsync(CancellationToken.None); }
    }

    [Fact]
    public async Task Read_ControllerTagsArriveInTheStoreUnderTheirNamesAndTypes()
    {
        var (plc, path) = NewController();
        plc.AddTag("Run", CipBool, 1);
        plc.AddTag("Step", CipSint, 1);
        plc.AddTag("Count", CipInt, 2);
        plc.AddTag("Program:Main.Total", CipDint, 4);
        plc.AddTag("Speed", CipReal, 4);
        Poke(plc, "Run", b => b[0] = 1);
        // The byte for -5 is written raw, and the test expects SINT to be decoded as signed.
        Poke(plc, "Step", b => b[0] = unchecked((byte)-5));
        Poke(plc, "Count", b => BinaryPrimitives.WriteInt16LittleEndian(b, -1234));
        Poke(plc, "Program:Main.Total", b => BinaryPrimitives.WriteInt32LittleEndian(b, 123456789));
        Poke(plc, "Speed", b => BinaryPrimitives.WriteSingleLittleEndian(b, 1.5f));

        var (worker, store) = Create(Interface(path, """
            {"name":"run","protocolAddress":"Run","type":"Outbool","dataType":"BOOL"},
            {"name":"step","protocolAddress":"Step","dataType":"SINT"},
            {"name":"count","protocolAddress":"Count","dataType":"INT"},
            {"name":"total","protocolAddress":"Program:Main.Total","dataType":"DINT"},
            {"name":"speed","protocolAddress":"Speed","dataType":"REAL"}
            """));
        await Run(worker, async () =>
        {
            await Until(() => Equals(store.Get("speed"), 1.5f) && Equals(store.Get("total"), 123456789), "first read");
            Assert.Equal(WorkerStatus.Connected, worker.Status);
            Assert.Equal(true, store.Get("run"));
            Assert.Equal(-5, store.Get("step"));
            Assert.Equal(-1234, store.Get("count"));
            // The row's own type Outbool is kept. Rows without a type are expected to get one from
            // their data type: DINT becomes Outint and REAL becomes Outfloat.
            Assert.Equal("Outbool", store.GetType("run"));
            Assert.Equal("Outint", store.GetType("total"));
            Assert.Equal("Outfloat", store.GetType("speed"));

            // The poll follows the controller.
            Poke(plc, "Program:Main.Total", b => BinaryPrimitives.WriteInt32LittleEndian(b, -7));
            // A negative DINT checks that the poll follows the controller and decodes the sign.
            await Until(() => Equals(store.Get("total"), -7), "changed DINT");
        });
    }

    [Fact]
    public async Task Write_StoreWriteReachesTheTag_OnlyWithAllowWebToPlcAndAWriteSeat()
    {
        var (plc, path) = NewController();
        plc.AddTag("Setpoint", CipDint, 4);
        plc.AddTag("Gain", CipReal, 4);
        plc.AddTag("Heartbeat", CipInt, 2);
        // Inint and writable mark the write rows, while hb is read only and drives TwoCycles.
        const string signals = """
            {"name":"setpoint","protocolAddress":"Setpoint","type":"Inint","dataType":"DINT"},
            {"name":"gain","protocolAddress":"Gain","type":"writable","dataType":"REAL"},
            {"name":"hb","protocolAddress":"Heartbeat","dataType":"INT"}
            """;

        // Read-only session: the store write is dropped, the tag keeps its value.
        var (readOnly, roStore) = Create(Interface(path, signals, allowWebToPlc: false));
        await Run(readOnly, async () =>
        {
            await Until(() => readOnly.Status == WorkerStatus.Connected, "read-only connect");
            roStore.Set("setpoint", 99);
            await TwoCycles(plc, roStore, "Heartbeat", "hb");
            Assert.Equal(0, readOnly.PendingWriteCount);
            // Setpoint was never poked, so it still reads 0, which proves the dropped write never
            // reached it.
            Assert.Equal(0, Dint(plc, "Setpoint"));
        });

        var (worker, store) = Create(Interface(path, signals, allowWebToPlc: true));
        await Run(worker, async () =>
        {
            await Until(() => worker.Status == WorkerStatus.Connected, "connect");
            // Both write rows compile into write tags once connected, before any store write is
            // made.
            Assert.Equal(["gain", "setpoint"], worker.WriteTagsForTest.Keys.Order());
            store.Set("setpoint", 4242);
            // Passed as a double. 0.25 is exact in float, so comparing the controller's REAL with
            // == is reliable.
            store.Set("gain", 0.25);
            await Until(() => Dint(plc, "Setpoint") == 4242, "DINT written");
            await Until(() => { lock (plc.SyncRoot) return BinaryPrimitives.ReadSingleLittleEndian(plc.Value("Gain")) == 0.25f; }, "REAL written");
        });

        // Without a write seat nothing reaches the controller either.
        var (seatless, slStore) = Create(Interface(path, signals, allowWebToPlc: true));
        seatless.WriteSeatGate = () => false;
        await Run(seatless, async () =>
        {
            await Until(() => seatless.Status == WorkerStatus.Connected, "seatless connect");
            slStore.Set("setpoint", 1);
            await TwoCycles(plc, slStore, "Heartbeat", "hb");
            Assert.Equal(0, seatless.PendingWriteCount);
            // Setpoint still holds the 4242 written by the allowed session.
            Assert.Equal(4242, Dint(plc, "Setpoint"));
        });
    }

    [Fact]
    public async Task UnknownTag_BecomesASignalIssue_WhileTheOtherTagsKeepReading()
    {
        var (plc, path) = NewController();
        plc.AddTag("Good", CipDint, 4);
        Poke(plc, "Good", b => BinaryPrimitives.WriteInt32LittleEndian(b, 17));
        var (worker, store) = Create(Interface(path, """
            {"name":"typo","protocolAddress":"Goood","dataType":"DINT"},
            {"name":"good","protocolAddress":"Good","dataType":"DINT"}
            """));
        await Run(worker, async () =>
        {
            // The issue is only reported once the worker has tried the tag, so the test waits for
            // it instead of asserting at once.
            await Until(() => worker.SignalIssues.Count > 0, "signal issue");
            var issue = Assert.Single(worker.SignalIssues);
            Assert.Equal("typo", issue.Signal);
            Assert.Contains("Goood", issue.Message);
            // The good tag is read despite the bad one, and the worker stays Connected, so one bad
            // tag does not fail the cycle.
            Assert.Equal(17, store.Get("good"));
            Assert.Equal(WorkerStatus.Connected, worker.Status);

            // The tag appears on the controller: the issue clears.
            plc.AddTag("Goood", CipDint, 4);
            await Until(() => worker.SignalIssues.Count == 0, "issue cleared");
        });
    }

    [Fact]
    public async Task LostController_ErrorsThenReconnectsAfterTheBackoff()
    {
        var (plc, path) = NewController();
        plc.AddTag("Total", CipDint, 4);
        Poke(plc, "Total", b => BinaryPrimitives.WriteInt32LittleEndian(b, 1));
        var (worker, store) = Create(Interface(path, """{"name":"total","protocolAddress":"Total","dataType":"DINT"}""", reconnectDelaySec: 1));
        await Run(worker, async () =>
        {
            await Until(() => Equals(store.Get("total"), 1), "first read");

            var lost = Stopwatch.StartNew();
            // Unregistering makes the path unreachable, which is expected to fail the next read
            // and move the worker to Error.
            PlcTagMemory.Unregister(Gateway, path);
            await Until(() => worker.Status == WorkerStatus.Error, "error after loss");
            Assert.Contains("read failed", worker.LastError);

            Poke(plc, "Total", b => BinaryPrimitives.WriteInt32LittleEndian(b, 2));
            PlcTagMemory.Register(Gateway, path, plc);
            await Until(() => Equals(store.Get("total"), 2), "read after reconnect");
            Assert.Equal(WorkerStatus.Connected, worker.Status);
            // 950 ms leaves margin for timer granularity against the 1 s reconnect delay passed to
            // Interface.
            Assert.True(lost.Elapsed >= TimeSpan.FromMilliseconds(950), $"reconnected {lost.Elapsed} after the loss, within the 1 s back-off");
        });
    }

    [Fact]
    public async Task Discover_ListsScalarControllerTags_SkippingMetaArraysAndStructures()
    {
        var (plc, path) = NewController();
        plc.AddTag("Speed", CipReal, 4);
        plc.AddTag("Program:Main.Count", CipInt, 2);
        // A 10-element DINT array of 40 bytes, which should not be listed.
        plc.AddTag("Buffer", CipDint, 40, [10]);
        // The same structure code that the codec test expects TryMapCipType to reject.
        plc.AddTag("Udt", 0x8FCE, 88);
        // Names starting with $ or @ are expected to be left out as meta tags even though their
        // types are scalar.
        plc.AddTag("$Sys", CipBool, 1);
        plc.AddTag("@raw", CipDint, 4);
        var (worker, _) = Create(Interface(path, ""));

        var found = await worker.DiscoverAsync(CancellationToken.None);

        // Only the two scalar, non-meta tags remain, and program-scoped names keep their Program:
        // prefix.
        Assert.Equal(["Program:Main.Count", "Speed"], found.Select(s => s.Name).Order());
        var speed = found.Single(s => s.Name == "Speed");
        Assert.Equal(("REAL", "Speed", SignalDirection.InputSignal), (speed.DataType, speed.ProtocolAddress, speed.Direction));

        PlcTagMemory.Unregister(Gateway, path);
        // Discovery against an unreachable controller is expected to throw rather than return an
        // empty list.
        var ex = await Assert.ThrowsAnyAsync<Exception>(() => worker.DiscoverAsync(CancellationToken.None));
        Assert.Contains("tag database read failed", ex.Message);
    }

    [Fact]
    public void Plan_SplitsReadAndWriteTags_SkipsRowsWithoutTagOrKnownType_InfersTypeFromDirection()
    {
        var (_, path) = NewController();
        // The rows cover: out types, in types, writable with a data type, an empty address, and a
        // data type with no known mapping.
        var (worker, store) = Create(Interface(path, """
            {"name":"a","protocolAddress":"A","type":"Outbool"},
            {"name":"b","protocolAddress":"B","type":"Inint"},
            {"name":"c","protocolAddress":"C","type":"Outfloat"},
            {"name":"d","protocolAddress":"D","type":"Outwritable","dataType":"SINT"},
            {"name":"noTag","protocolAddress":"","dataType":"DINT"},
            {"name":"badType","protocolAddress":"E","dataType":"LREAL"}
            """));
        // Compiles the plan without connecting, so the tag lists can be checked directly.
        worker.CompileSignalsForTest();

        // Only the out rows become read tags, with element sizes 1 and 4 coming from the types
        // inferred from Outbool and Outfloat.
        Assert.Equal(new[] { ("a", "BOOL", 1), ("c", "REAL", 4) }, worker.ReadTagsForTest.Select(t => (t.Name, t.PlcType, t.ElementSize)));
        Assert.Equal(["b", "d"], worker.WriteTagsForTest.Keys.Order());
        // Inint carries no data type, so DINT with size 4 is the type inferred from the direction.
        Assert.Equal(("DINT", 4), (worker.WriteTagsForTest["b"].PlcType, worker.WriteTagsForTest["b"].ElementSize));
        // Every row is registered, skipped ones too, with the default of its wire kind.
        Assert.Equal(new object[] { false, 0, 0f, 0, 0, 0f }, new[] { "a", "b", "c", "d", "noTag", "badType" }.Select(store.Get));
    }

    [Fact]
    public void Codec_UsesEachTypesExactWidth_BoolAsFF_AndMapsOnlyScalarCipTypes()
    {
        var (plc, path) = NewController();
        // An 8-byte tag is filled with 0xAA so that any byte beyond a type's width shows whether
        // Encode stayed inside it.
        plc.AddTag("X", CipDint, 8);
        Poke(plc, "X", b => b.AsSpan().Fill(0xAA));
        using var tag = new Tag { Name = "X", Gateway = Gateway, Path = path, ElementSize = 8 };
        tag.Read();

        // -2 as INT writes FE FF and leaves bytes 2 and 3 at 0xAA. The type name is matched
        // case-insensitively.
        EipTypeMap.Encode(tag, "int", (short)-2);
        Assert.Equal(new byte[] { 0xFE, 0xFF, 0xAA, 0xAA }, tag.GetBuffer()[..4]);
        Assert.Equal(-2, EipTypeMap.Decode(tag, "INT"));
        // A true BOOL is written as 0xFF, not 1.
        EipTypeMap.Encode(tag, "BOOL", 1);
        Assert.Equal(0xFF, tag.GetBuffer()[0]);
        Assert.Equal(true, EipTypeMap.Decode(tag, "BOOL"));
        EipTypeMap.Encode(tag, "SINT", -1);
        Assert.Equal(-1, EipTypeMap.Decode(tag, "SINT"));
        // A long value is accepted for DINT, and byte 4 staying 0xAA shows only 4 bytes were
        // touched.
        EipTypeMap.Encode(tag, "DINT", 70000L);
        Assert.Equal(70000, EipTypeMap.Decode(tag, "DINT"));
        Assert.Equal(0xAA, tag.GetBuffer()[4]);
        // A numeric string is parsed for REAL, and the type name is trimmed on decode.
        EipTypeMap.Encode(tag, "REAL", "2.5");
        Assert.Equal(2.5f, EipTypeMap.Decode(tag, " real "));
        Assert.Throws<ArgumentOutOfRangeException>(() => EipTypeMap.Decode(tag, "LREAL"));
        // 300 does not fit in SINT's range of -128 to 127, so Encode throws instead of truncating.
        Assert.Throws<OverflowException>(() => EipTypeMap.Encode(tag, "SINT", 300));

        // STRING has element size 0, marking it as unsupported.
        Assert.Equal(new[] { 1, 1, 2, 4, 4, 0 }, new[] { "BOOL", "SINT", "INT", "DINT", "REAL", "STRING" }.Select(EipTypeMap.GetElementSize));
        Assert.True(EipTypeMap.TryMapCipType(CipReal, out var real) && real == "REAL");
        Assert.False(EipTypeMap.TryMapCipType(0x20C4, out _)); // DINT[]: dimension bits set
        Assert.False(EipTypeMap.TryMapCipType(0x8FCE, out _)); // structure
        // Defaults follow the wire kind of the type name: false, 0f or 0.
        Assert.Equal(new object[] { false, 0f, 0 }, new[] { "Inbool", "Outfloat", "Outint" }.Select(EipTypeMap.DefaultValue));
    }
}

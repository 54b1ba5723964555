/*
 * These tests run a ModbusWorker against a real Modbus/TCP server listening on a loopback port,
 * and also test the address parser, read planner and value codec on their own. A Device is created
 * first so that its port can go into the JSON interface config. The worker is then started against
 * that config, and it is always stopped in a finally block. Reads are checked by setting registers
 * on the device and waiting with Until for typed values in the SignalStore. Writes are checked the
 * other way round, by setting store values and waiting for the device's registers or coils to
 * change.
 */
using System.Net;
using System.Net.Sockets;
using dalnebex.Connect.Config;
using dalnebex.Connect.Core;
using dalnebex.Connect.Protocols.Modbus;
using dalnebex.Connect.Protocols.Modbus.Codesys4;
using dalnebex.Connect.Workers;
using FluentModbus;
using Microsoft.Extensions.Logging.Abstractions;
using Newtonsoft.Json;
using Xunit;

namespace dalnebex.Tests.Workers;

/// <summary>The <c>modbus</c> worker (ModbusWorker) against the FluentModbus stand-in server on 127.0.0.1.</summary>
public class ModbusWorkerTests
{
    // ---- the device: a Modbus/TCP server on a free loopback port -------------------------------

    private sealed class LoopbackProvider : ITcpClientProvider
    {
        /// <summary>
        /// The listener stays open between Start and Dispose, and the FluentModbus server accepts
        /// each client connection through it.
        /// </summary>
        private readonly TcpListener _listener;

        public LoopbackProvider(int port)
        {
            _listener = new TcpListener(IPAddress.Loopback, port);
            // ReuseAddress must be set before Start binds the socket. It lets Device.Start bind
            // the same port again after Lose, even while the old connections are still closing.
            _listener.Server.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            _listener.Start();
        }

        /// <summary>
        /// With port 0 the OS picks a free port, and it can only be read back from LocalEndpoint
        /// after Start.
        /// </summary>
        public int Port => ((IPEndPoint)_listener.LocalEndpoint).Port;
        public Task<TcpClient> AcceptTcpClientAsync() => _listener.AcceptTcpClientAsync();
        public void Dispose() => _listener.Stop();
    }

    /// <summary>
    /// Owns one ModbusTcpServer for its whole life and a listener that Lose and Start can cycle.
    /// Register contents therefore survive a Lose/Start pair, and the reconnect test relies on
    /// that.
    /// </summary>
    private sealed class Device : IDisposable
    {
        private LoopbackProvider? _provider;

        /// <summary>
        /// Port 0, the default, asks for any free loopback port.
        /// </summary>
        public Device(int port = 0) => Start(port);

        public ModbusTcpServer Server { get; } = new(NullLogger.Instance, exposeMetrics: true);
        public int Port { get; private set; }

        public void Start(int port)
        {
            // A new listener is made for each start, because the previous one was stopped and
            // disposed by Lose.
            _provider = new LoopbackProvider(port);
            Port = _provider.Port;
            Server.Start(_provider);
        }

        /// <summary>The device goes away: connections dropped, nothing listens on the port.</summary>
        public void Lose()
        {
            Server.Stop();
            // The provider can already be null after an earlier Lose, so Dispose can call Lose a
            // second time without harm.
            _provider?.Dispose();
            _provider = null;
        }

        /// <summary>
        /// Writes consecutive registers from a 0-based offset, each in big-endian byte order. The
        /// unchecked cast keeps the bit pattern, so 0xFFFF is stored as short -1. The lock keeps
        /// the server's request threads from reading a half-written buffer.
        /// </summary>
        public void Holding(int offset, params ushort[] words)
        {
            lock (Server.Lock)
                for (var i = 0; i < words.Length; i++)
                    Server.GetHoldingRegisters().SetBigEndian(offset + i, unchecked((short)words[i]));
        }

        public void Input(int offset, params ushort[] words)
        {
            lock (Server.Lock)
                for (var i = 0; i < words.Length; i++)
                    Server.GetInputRegisters().SetBigEndian(offset + i, unchecked((short)words[i]));
        }

        /// <summary>
        /// Reverses the cast used when writing, so a register holding -1 reads back as 0xFFFF.
        /// </summary>
        public ushort Holding(int offset)
        {
            lock (Server.Lock) return unchecked((ushort)Server.GetHoldingRegisters().GetBigEndian(offset));
        }

        public bool Coil(int offset)
        {
            lock (Server.Lock) return Server.GetCoils().Get(offset);
        }

        public void Dispose()
        {
            // Stops and releases the listener before the server itself is disposed.
            Lose();
            Server.Dispose();
        }
    }

    // ---- the worker, created as WorkerManager.CreateWorker does ---------------------------------

    private static InterfaceConfig Interface(string json) =>
        JsonConvert.DeserializeObject<InterfaceConfig>(json,
            new JsonSerializerSettings { ObjectCreationHandling = ObjectCreationHandling.Replace })!;

    /// <summary>
    /// A $$ raw string, so {{x}} interpolates and single braces stay literal JSON. The 20 ms cycle
    /// keeps polls quick. reconnectDelaySec 1 sets the back-off that the lost-device test measures.
    /// CDAB is the word order for every 32-bit signal. The text in more is inserted inside the
    /// modbus object, so it must begin with a comma.
    /// </summary>
    private static string Config(int port, string signals, bool allowWebToPlc = false, string more = "") => $$"""
        {"id":"plc1","type":"modbus","enabled":true,"updateCycleMs":20,"reconnectDelaySec":1,
         "allowWebToPlc":{{(allowWebToPlc ? "true" : "false")}},
         "modbus":{"host":"127.0.0.1","port":{{port}},"unitId":1,"connectionTimeoutMs":2000,"wordOrder":"CDAB"{{more}}},
         "signals":[{{signals}}]}
        """;

    private static SignalStore NewStore() => new(NullLogger<SignalStore>.Instance, () => 1000);

    /// <summary>
    /// Opens the write-seat gate unless asked not to. The test for dropped writes builds its
    /// unseated worker by hand, with the gate returning false.
    /// </summary>
    private static async Task<ModbusWorker> StartAsync(InterfaceConfig config, SignalStore store, bool writeSeat = true)
    {
        var worker = new ModbusWorker(config, store, NullLogger<ModbusWorker>.Instance);
        if (writeSeat) worker.WriteSeatGate = () => true;
        await worker.StartAsync(CancellationToken.None);
        return worker;
    }

    private static async Task StopAsync(ModbusWorker worker)
    {
        // The worker is stopped before it is disposed.
        await worker.StopAsync(CancellationToken.None);
        worker.Dispose();
    }

    /// <summary>
    /// Checks every 20 ms until the deadline, then checks once more. A condition that becomes true
    /// during the last delay still passes. The bool result lets callers attach a message to
    /// Assert.True.
    /// </summary>
    private static async Task<bool> Until(Func<bool> condition, int timeoutMs = 15000)
    {
        var deadline = DateTime.UtcNow.AddMilliseconds(timeoutMs);
        while (DateTime.UtcNow < deadline)
        {
            if (condition()) return true;
            await Task.Delay(20);
        }
        return condition();
    }

    // ---- jobs -------------------------------------------------------------------------------------

    [Fact]
    public async Task Poll_RegistersCoilsAndDiscreteInputs_ArriveInTheStoreTyped_WithTheWordOrder()
    {
        using var device = new Device();
        // -1234 is stored as its two's-complement pattern, 0xFB2E.
        device.Holding(0, unchecked((ushort)-1234));          // INT
        // With CDAB the low word comes first: register 2 holds 0x5678 and register 3 holds 0x1234,
        // which read back as 0x12345678. The address "40003" below is the classic form of offset
        // 2.
        device.Holding(2, 0x5678, 0x1234);                      // DINT 0x12345678, CDAB
        device.Holding(10, 0b0000_1000);                        // bit 3
        // The REAL is encoded with the same word order the config declares, so the worker's decode
        // should give 21.5 exactly.
        var real = ModbusValueCodec.EncodeFloat(21.5f, ModbusWordOrder.CDAB);
        device.Input(4, real);                                  // REAL
        // 0xFFFF_FFFF does not fit in an int, so UDINT is expected as a long.
        device.Input(7, 0xFFFF, 0xFFFF);                        // UDINT 4294967295
        // Coil 3 and discrete input 9 match C3 and the classic address 10010, where 10001 is
        // offset 0.
        lock (device.Server.Lock)
        {
            device.Server.GetCoils().Set(3, true);
            device.Server.GetDiscreteInputs().Set(9, true);
        }

        var store = NewStore();
        var worker = await StartAsync(Interface(Config(device.Port, """
            {"name":"Temp","protocolAddress":"HR0","dataType":"INT","type":"Outint"},
            {"name":"Count","protocolAddress":"40003","dataType":"DINT","type":"Outint"},
            {"name":"Ready","protocolAddress":"H:10.3","dataType":"BOOL","type":"Outbool"},
            {"name":"Flow","protocolAddress":"IR4","dataType":"REAL","type":"Outfloat"},
            {"name":"Total","protocolAddress":"30008","dataType":"UDINT","type":"Outint"},
            {"name":"Motor","protocolAddress":"C3","type":"Outbool"},
            {"name":"Door","protocolAddress":"10010","type":"Outbool"}
            """)), store);
        try
        {
            // Temp and Door come from two different tables, so both must have been read before the
            // exact checks below are made.
            Assert.True(await Until(() => Equals(store.Get("Door"), true) && Equals(store.Get("Temp"), -1234)), "no poll reached the store");
            // Assert.Equal compares these values as objects, so the boxed type must match as well
            // as the number: INT arrives as int, UDINT as long and REAL as float.
            Assert.Equal(-1234, store.Get("Temp"));
            Assert.Equal(0x12345678, store.Get("Count"));
            Assert.Equal(true, store.Get("Ready"));
            Assert.Equal(21.5f, store.Get("Flow"));
            Assert.Equal(4294967295L, store.Get("Total"));
            Assert.Equal(true, store.Get("Motor"));
            Assert.Equal(true, store.Get("Door"));
            Assert.Equal("Outfloat", store.GetType("Flow"));
            Assert.Equal(WorkerStatus.Connected, worker.Status);
            Assert.Empty(worker.SignalIssues);

            // A device change shows on a later poll.
            device.Holding(0, 77);
            // A value written after the first poll must reach the store, which shows the worker
            // keeps polling rather than reading once.
            Assert.True(await Until(() => Equals(store.Get("Temp"), 77)));
        }
        finally { await StopAsync(worker); }
    }

    [Fact]
    public async Task Write_ControllerSignals_ReachTheDevice_BitsByReadModifyWrite()
    {
        using var device = new Device();
        // 0xF1. Setting bit 2 must give 0xF5 and leave bits 0 and 4–7 as they are.
        device.Holding(30, 0b1111_0001);                        // the other bits of the word must survive
        device.Holding(40, 9);

        var store = NewStore();
        var worker = await StartAsync(Interface(Config(device.Port, """
            {"name":"Speed","protocolAddress":"HR20","dataType":"REAL","type":"Inputfloat"},
            {"name":"Pump","protocolAddress":"C5","type":"Inbool"},
            {"name":"Valve","protocolAddress":"HR30.2","dataType":"BOOL","type":"Inbool"},
            {"name":"Level","protocolAddress":"HR40","dataType":"INT","type":"Outint"}
            """, allowWebToPlc: true)), store);
        try
        {
            // The first polled value shows the worker is connected before any write is queued.
            Assert.True(await Until(() => Equals(store.Get("Level"), 9)));
            store.Set("Speed", 12.25f);
            store.Set("Pump", true);
            store.Set("Valve", true);

            Assert.True(await Until(() => device.Coil(5)), "the coil write did not reach the device");
            // A read-modify-write of HR30 that sets bit 2 turns 0b1111_0001 into 0b1111_0101. The
            // message prints the word as it was found, in hexadecimal.
            Assert.True(await Until(() => device.Holding(30) == 0b1111_0101), $"bit write gave 0x{device.Holding(30):X4}");
            // Speed spans HR20 and HR21 in CDAB order, so the device's two words are decoded with
            // that same order.
            Assert.True(await Until(() =>
                ModbusValueCodec.DecodeFloat([device.Holding(20), device.Holding(21)], ModbusWordOrder.CDAB) == 12.25f));

            store.Set("Valve", false);
            // Clearing the bit must restore the original word exactly.
            Assert.True(await Until(() => device.Holding(30) == 0b1111_0001));
        }
        finally { await StopAsync(worker); }
    }

    [Fact]
    public async Task Write_WithoutAllowWebToPlcOrWriteSeat_IsDropped()
    {
        using var device = new Device();
        device.Holding(40, 9);
        var store = NewStore();
        // Both workers point at coil 5. The second one gets renamed signals because the two
        // workers share one store, and a shared name would let either worker act on it.
        var signals = """{"name":"Pump","protocolAddress":"C5","type":"Inbool"},{"name":"Level","protocolAddress":"HR40","dataType":"INT","type":"Outint"}""";
        var closed = await StartAsync(Interface(Config(device.Port, signals, allowWebToPlc: false)), store);
        // This worker allows web-to-PLC writes, but its write-seat gate is closed. The first
        // worker has the gate open but allowWebToPlc set to false.
        var unseated = new ModbusWorker(Interface(Config(device.Port, signals.Replace("Pump", "Fan").Replace("Level", "Level2"), allowWebToPlc: true)),
            store, NullLogger<ModbusWorker>.Instance) { WriteSeatGate = () => false };
        await unseated.StartAsync(CancellationToken.None);
        try
        {
            Assert.True(await Until(() => Equals(store.Get("Level"), 9) && Equals(store.Get("Level2"), 9)));
            store.Set("Pump", true);
            store.Set("Fan", true);
            // A pending count of zero means each queued write has been handled. The delay that
            // follows gives any write that did go out time to reach the device before coil 5 is
            // checked.
            Assert.True(await Until(() => closed.PendingWriteCount == 0 && unseated.PendingWriteCount == 0));
            await Task.Delay(100);
            Assert.False(device.Coil(5));
        }
        finally
        {
            await StopAsync(closed);
            await StopAsync(unseated);
        }
    }

    [Fact]
    public async Task CodesysProjectSource_IsReadApplied_AndWatchedForChanges()
    {
        using var device = new Device();
        device.Input(0, 321);
        // A unique temporary directory, removed with all its contents in the finally block.
        var dir = Directory.CreateTempSubdirectory("c4-project-").FullName;
        WriteProject(dir, device.Port, """
            {"name":"Speed","direction":"Input","modbusFunction":"readInputRegisters","type":"INT","byteOffset":0},
            {"name":"Setpoint","direction":"Output","modbusFunction":"readHoldingRegisters","type":"REAL","byteOffset":2}
            """);

        // The interface as the source endpoint's Apply leaves it.
        var config = Interface(Config(device.Port, "", more: $$""","projectSource":{"path":{{JsonConvert.ToString(dir)}}}"""));
        // Apply fills config.Signals from the project read here. The expected addresses show how
        // it mapped the two project signals.
        var project = new Codesys4ProjectReader().Read(dir);
        Assert.True(Codesys4Source.Apply(config, project).Applied);
        Assert.Equal(["I:0", "H:2"], config.Signals.Select(s => s.ProtocolAddress));

        var store = NewStore();
        var worker = await StartAsync(config, store);
        try
        {
            Assert.True(await Until(() => Equals(store.Get("Speed"), 321)), "the project's input register did not arrive");
            // Right after start, the project matches the config, so the status reported is
            // "Unchanged".
            var detail = Assert.IsType<StatusDetail<Codesys4SourceStatus>>(worker.StatusDetails);
            Assert.Equal("Unchanged", detail.Detail.Status);

            // The project gains a signal: the watcher sees it after its debounce.
            WriteProject(dir, device.Port, """
                {"name":"Speed","direction":"Input","modbusFunction":"readInputRegisters","type":"INT","byteOffset":0},
                {"name":"Setpoint","direction":"Output","modbusFunction":"readHoldingRegisters","type":"REAL","byteOffset":2},
                {"name":"Torque","direction":"Input","modbusFunction":"readInputRegisters","type":"DINT","byteOffset":4}
                """, gvlAndDevice: false);
            // The file watcher reacts after its debounce, so the test waits for the conflicts to
            // appear rather than checking at once.
            Assert.True(await Until(() => ((StatusDetail<Codesys4SourceStatus>)worker.StatusDetails!).Detail.Conflicts.Count > 0));
            var changed = ((StatusDetail<Codesys4SourceStatus>)worker.StatusDetails!).Detail;
            Assert.Equal(Codesys4ConflictKind.SignalMismatch, changed.Status);
            var conflict = Assert.Single(changed.Conflicts);
            // Torque exists in the project but not in the applied config, which gives exactly one
            // conflict of this kind.
            Assert.Equal(("Torque", Codesys4ConflictKind.SourceSignalNotConfigured), (conflict.Name, conflict.Kind));

            // A broken project is reported, and the worker keeps polling.
            File.WriteAllText(Path.Combine(dir, Codesys4ProjectReader.InterfaceFile), "{ not json");
            Assert.True(await Until(() => ((StatusDetail<Codesys4SourceStatus>)worker.StatusDetails!).Detail.Status == "BrokenProject"));
            device.Input(0, 322);
            Assert.True(await Until(() => Equals(store.Get("Speed"), 322)));
        }
        finally
        {
            await StopAsync(worker);
            Directory.Delete(dir, true);
        }
    }

    /// <summary>
    /// Writes the files that Codesys4ProjectReader reads. The device file and GVL are optional so
    /// that a later call can change only the interface file.
    /// </summary>
    private static void WriteProject(string dir, int port, string signals, bool gvlAndDevice = true)
    {
        if (gvlAndDevice)
        {
            Directory.CreateDirectory(Path.Combine(dir, "Devices"));
            Directory.CreateDirectory(Path.Combine(dir, "Application.iecapp^"));
            // Interpolates the device's real port into the device configuration.
            File.WriteAllText(Path.Combine(dir, Codesys4ProjectReader.DeviceFile), $$"""
                {"Device":{"configuration":{
                  "connection":{"port":{{port}},"discreteInputRegisterCount":16,"coilRegisterCount":16,"discreteInputOffset":0,"coilOffset":0},
                  "mapping":{"inputMapping":[{"name":"input","symbol":"GVL.abIn"}],"coilMapping":[{"name":"output","symbol":"GVL.abOut"} ] } } } }
                """);
            File.WriteAllText(Path.Combine(dir, Codesys4ProjectReader.GvlFile), """
                {attribute 'qualified_only'}
                VAR_GLOBAL GVL
                    abIn  : ARRAY[0..31] OF BYTE; (* Modbus input registers *)
                    abOut : ARRAY[0..31] OF BYTE; // Modbus holding registers
                END_VAR
                """);
        }
        // protocolVersion, unitId and wordOrder are written here alongside the given signals.
        File.WriteAllText(Path.Combine(dir, Codesys4ProjectReader.InterfaceFile),
            $$"""{"protocolVersion":1,"unitId":1,"wordOrder":"CDAB","signals":[{{signals}}]}""");
    }

    // ---- error paths ------------------------------------------------------------------------------

    [Fact]
    public async Task BadAddress_UnparseableOrRefusedByTheDevice_BecomesASignalIssue_OthersStillArrive()
    {
        using var device = new Device();
        device.Holding(0, 5);
        var store = NewStore();
        // HR65535 is the last 16-bit offset, so a two-register DINT there runs past the address
        // space. "X:12" has no known prefix and cannot be parsed.
        var worker = await StartAsync(Interface(Config(device.Port, """
            {"name":"Good","protocolAddress":"HR0","dataType":"INT","type":"Outint"},
            {"name":"PastTheEnd","protocolAddress":"HR65535","dataType":"DINT","type":"Outint"},
            {"name":"Garbage","protocolAddress":"X:12","dataType":"INT","type":"Outint"}
            """)), store);
        try
        {
            // Exactly two issues, together with Good's value, show that one bad signal does not
            // stop the others from being read.
            Assert.True(await Until(() => worker.SignalIssues.Count == 2 && Equals(store.Get("Good"), 5)));
            Assert.Equal(
                [("Garbage", SignalIssueKind.AddressInvalid), ("PastTheEnd", SignalIssue.Decode)],
                worker.SignalIssues.Select(i => (i.Signal, i.Kind)).OrderBy(i => i.Signal));
            // Signal issues do not change the connection status.
            Assert.Equal(WorkerStatus.Connected, worker.Status);
            // An address that cannot be parsed is still registered, with default 0, so readers of
            // the store find the name.
            Assert.True(store.IsRegistered("Garbage"));          // registered with its default, never polled
            Assert.Equal(0, store.Get("Garbage"));
        }
        finally { await StopAsync(worker); }
    }

    [Fact]
    public async Task LostDevice_LeadsToReconnectWithBackoff()
    {
        using var device = new Device();
        device.Holding(0, 1);
        var store = NewStore();
        var worker = await StartAsync(Interface(Config(device.Port,
            """{"name":"Counter","protocolAddress":"HR0","dataType":"INT","type":"Outint"}""")), store);
        try
        {
            Assert.True(await Until(() => Equals(store.Get("Counter"), 1)));
            var port = device.Port;
            // WorkerGeneration counts connection attempts, so its difference over a fixed time
            // shows how often the worker retried.
            var generation = worker.WorkerGeneration;

            device.Lose();
            Assert.True(await Until(() => worker.Status == WorkerStatus.Error), $"status {worker.Status}");
            Assert.NotNull(worker.LastError);
            // The back-off (reconnectDelaySec 1, then 1, 2 …) spaces the attempts: no tight retry loop.
            await Task.Delay(1500);
            // With a 1 s first delay, 1500 ms allows one or two new attempts. A loop with no delay
            // would give many more.
            Assert.InRange(worker.WorkerGeneration - generation, 1, 2);

            // The server keeps its registers while it is stopped, so this value is waiting when
            // the port reopens.
            device.Holding(0, 2);
            // The config fixes the port, so the device must come back on the same one, which
            // ReuseAddress allows.
            device.Start(port);
            // Seeing 2, not the old 1, proves a fresh poll after reconnecting.
            Assert.True(await Until(() => Equals(store.Get("Counter"), 2)), "no reconnect after the device came back");
            Assert.Equal(WorkerStatus.Connected, worker.Status);
        }
        finally { await StopAsync(worker); }
    }

    // ---- the rules the worker rests on ------------------------------------------------------------

    [Theory]
    [InlineData("HR100", ModbusRegisterKind.Holding, 100, null)]
    [InlineData("HR200.3", ModbusRegisterKind.Holding, 200, 3)]
    [InlineData("IR0", ModbusRegisterKind.Input, 0, null)]
    [InlineData("DI0", ModbusRegisterKind.DiscreteInput, 0, null)]
    [InlineData("C0", ModbusRegisterKind.Coil, 0, null)]
    [InlineData("h:7", ModbusRegisterKind.Holding, 7, null)]
    [InlineData("HR10000", ModbusRegisterKind.Holding, 10000, null)]         // two-letter areas take the plain number
    [InlineData("H40001", ModbusRegisterKind.Holding, 0, null)]              // one-letter prefix + 5 digits: classic
    [InlineData("InputRegisters12", ModbusRegisterKind.Input, 12, null)]     // the CODESYS project reader's form
    [InlineData("HoldingRegisters10005", ModbusRegisterKind.Holding, 10005, null)]
    [InlineData("00001", ModbusRegisterKind.Coil, 0, null)]                  // unprefixed classic: the leading digit
    [InlineData("10001", ModbusRegisterKind.DiscreteInput, 0, null)]
    [InlineData("30010", ModbusRegisterKind.Input, 9, null)]
    [InlineData("40001.15", ModbusRegisterKind.Holding, 0, 15)]
    [InlineData("17", ModbusRegisterKind.Holding, 17, null)]
    public void AddressParser_AcceptsTheCatalogClassicAndProjectForms(string text, ModbusRegisterKind kind, int offset, int? bit)
    {
        // Worked examples from the cases above: "30010" gives input offset 9, because 30001 is
        // offset 0. "40001.15" gives holding offset 0, bit 15. A bare "17" gives holding offset
        // 17.
        Assert.True(ModbusAddress.TryParse(text, out var address, out var error), error);
        Assert.Equal((kind, offset, bit), (address.Kind, address.Offset, address.Bit));
    }

    [Theory]
    [InlineData("")]
    [InlineData("X12")]
    [InlineData("HR1.16")]       // bit beyond a 16-bit word
    [InlineData("C3.1")]         // coils are bits already
    [InlineData("20001")]        // no 2xxxx table
    [InlineData("I:29999")]      // below the input-register base
    public void AddressParser_RejectsWithAReason(string text)
    {
        // Each rejection must give a non-empty reason, and Parse must throw FormatException for
        // the same text.
        Assert.False(ModbusAddress.TryParse(text, out _, out var error));
        Assert.False(string.IsNullOrWhiteSpace(error));
        Assert.Throws<FormatException>(() => ModbusAddress.Parse(text));
    }

    [Fact]
    public void ReadPlanner_GroupsByTable_MergesWithinTheGap_SplitsAtTheRequestLimit()
    {
        // Span is the number of registers an item covers. A two-register item such as b occupies
        // HR2 and HR3.
        static ModbusReadItem Item(string name, string address, int span = 1) =>
            new() { Name = name, Address = ModbusAddress.Parse(address), Span = span };

        // Worked gaps: b ends at 3 and c starts at 12, leaving 8 free registers (4–11), so they
        // merge. c to d also leaves 8 (13–20). The block then runs from 0 to 21, a count of 22.
        // From d to e there are 9 free registers (22–30), so e starts a new block.
        List<ModbusReadItem> items =
        [
            Item("a", "HR0"), Item("b", "HR2", 2), Item("c", "HR12"),   // gap 8 after b's end: merged
            Item("d", "HR21"),                                         // gap 8 after c: merged
            Item("e", "HR31"),                                         // gap 9: a new block
            Item("f", "IR0", 2), Item("g", "C0"), Item("h", "C100"),
        ];
        // A chain 8 apart from HR400: merged until the block would pass 125 registers.
        items.AddRange(Enumerable.Range(0, 17).Select(k => Item("m", "HR" + (400 + 8 * k))));

        // The sort makes the expected list independent of the order in which the planner returns
        // blocks. Items in different tables are never merged.
        var shape = ModbusReadPlanner.BuildBlocks(items, gapTolerance: 8)
            .Select(b => (b.Kind, b.StartOffset, b.Count, string.Concat(b.Items.Select(i => i.Name))))
            .OrderBy(s => s.Kind).ThenBy(s => s.StartOffset).ToList();
        Assert.Equal(
        [
            (ModbusRegisterKind.Coil, 0, 1, "g"),
            (ModbusRegisterKind.Coil, 100, 1, "h"),
            (ModbusRegisterKind.Input, 0, 2, "f"),
            (ModbusRegisterKind.Holding, 0, 22, "abcd"),
            (ModbusRegisterKind.Holding, 31, 1, "e"),
            (ModbusRegisterKind.Holding, 400, 121, new string('m', 16)),
            (ModbusRegisterKind.Holding, 528, 1, "m"),
        ], shape);
    }

    [Theory]
    [InlineData(ModbusWordOrder.ABCD, 0x1122, 0x3344)]
    [InlineData(ModbusWordOrder.CDAB, 0x3344, 0x1122)]
    [InlineData(ModbusWordOrder.BADC, 0x2211, 0x4433)]
    [InlineData(ModbusWordOrder.DCBA, 0x4433, 0x2211)]
    public void ValueCodec_WordOrders_ReadAndWriteThirtyTwoBitValues(ModbusWordOrder order, int first, int second)
    {
        // For 0x11223344: ABCD sends the words in order, CDAB swaps the two words, BADC swaps the
        // bytes inside each word, and DCBA does both.
        ushort[] wire = [(ushort)first, (ushort)second];
        Assert.Equal(0x11223344, ModbusValueCodec.ReadValue(wire, 0, "DINT", order, null));
        // UInt32 reads as a long, and several spellings of each type name are accepted.
        Assert.Equal(0x11223344L, ModbusValueCodec.ReadValue(wire, 0, "UInt32", order, null));

        var written = new ushort[2];
        // Writing must produce exactly the wire layout that reading consumed.
        Assert.True(ModbusValueCodec.TryWriteValue(written, "Int32", order, null, 0x11223344, out _));
        Assert.Equal(wire, written);

        // The array is reused, and a double written as Float32 must read back unchanged as a float
        // through the same order.
        Assert.True(ModbusValueCodec.TryWriteValue(written, "Float32", order, null, -2.5, out _));
        Assert.Equal(-2.5f, ModbusValueCodec.ReadValue(written, 0, "REAL", order, null));
    }

    [Fact]
    public void ValueCodec_SingleWordTypes_Bits_SpansAndUnsupportedTypes()
    {
        // 0xFF85 is -123 as a signed 16-bit value (0xFF85 - 0x10000). Its low byte, 0x85, is 133
        // unsigned and -123 as a signed byte.
        ushort[] word = [0xFF85];
        Assert.Equal(-123, ModbusValueCodec.ReadValue(word, 0, "INT", ModbusWordOrder.ABCD, null));
        Assert.Equal(0xFF85, ModbusValueCodec.ReadValue(word, 0, "WORD", ModbusWordOrder.ABCD, null));
        Assert.Equal(0x85, ModbusValueCodec.ReadValue(word, 0, "USINT", ModbusWordOrder.ABCD, null));
        Assert.Equal(-123, ModbusValueCodec.ReadValue(word, 0, "SINT", ModbusWordOrder.ABCD, null));
        // Bit 15 of 0xFF85 is set. Bit 1 is clear, because the low byte is 1000_0101.
        Assert.Equal(true, ModbusValueCodec.ReadValue(word, 0, "BOOL", ModbusWordOrder.ABCD, 15));
        Assert.Equal(false, ModbusValueCodec.ReadValue(word, 0, "Bool", ModbusWordOrder.ABCD, 1));

        // A bit write changes that bit only.
        Assert.True(ModbusValueCodec.TryWriteValue(word, "BOOL", ModbusWordOrder.ABCD, 1, "true", out _));
        // Setting bit 1 in 0xFF85 gives 0xFF87. Both the text "true" and the number 0 are accepted
        // as bool values.
        Assert.Equal(0xFF87, word[0]);
        Assert.True(ModbusValueCodec.TryWriteValue(word, "BOOL", ModbusWordOrder.ABCD, 15, 0, out _));
        // Clearing bit 15 in 0xFF87 gives 0x7F87, and no other bit changes.
        Assert.Equal(0x7F87, word[0]);

        // 16-bit types take one register and 32-bit types take two, whatever the spelling of the
        // name.
        Assert.Equal([1, 1, 1, 2, 2, 2, 2, 2], new[] { "INT", "UInt16", "BOOL", "DINT", "UDINT", "DWORD", "REAL", "float32" }.Select(ModbusValueCodec.RegisterSpan));
        // LREAL cannot be written, and the error text names the type.
        Assert.False(ModbusValueCodec.TryWriteValue(new ushort[4], "LREAL", ModbusWordOrder.ABCD, null, 1.0, out var error));
        Assert.Contains("LREAL", error);

        // Text that is no number is an error, not a zero written to the device.
        Assert.False(ModbusValueCodec.TryWriteValue(word, "INT", ModbusWordOrder.ABCD, null, "abc", out _));
        Assert.False(ModbusValueCodec.TryWriteValue(new ushort[2], "REAL", ModbusWordOrder.ABCD, null, "abc", out _));
        // The failed writes left the word exactly as it was.
        Assert.Equal(0x7F87, word[0]);
    }
}

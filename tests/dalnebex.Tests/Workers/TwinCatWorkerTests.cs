/*
 * Runs TwinCatWorker against AdsMemoryTarget, an in-memory ADS device registered under an AMS
 * NetId and port 851. It also checks the pieces the worker is built from: AdsTypeMap sizing and
 * coding, AdsBatchPlanner and the wire-type inference. Each worker test registers symbols with
 * byte sizes, plants little-endian values with the helpers below and builds an InterfaceConfig
 * from raw JSON. It creates the worker with an open write gate and starts it itself, then waits
 * with Until. In finally it stops the worker and unregisters the target. Both SumCommand polling
 * in batches and OnChange notifications are covered.
 */
using System.Buffers.Binary;
using System.Text;
using dalnebex.Connect.Config;
using dalnebex.Connect.Core;
using dalnebex.Connect.Protocols.TwinCat;
using dalnebex.Connect.Workers;
using Microsoft.Extensions.Logging.Abstractions;
using Newtonsoft.Json;
using TwinCAT.Ads;
using TwinCAT.TypeSystem;
using Xunit;
using static dalnebex.Tests.Core.Wait;

namespace dalnebex.Tests.Workers;

/// <summary>The TwinCAT ADS worker against the in-memory ADS target of the TwinCAT.Ads stand-in.</summary>
public class TwinCatWorkerTests
{
    /// <summary>
    /// Every target is registered under this port and every config names it, so the worker and the
    /// target meet.
    /// </summary>
    private const int AdsPort = 851;

    /// <summary>
    /// A random NetId per test keeps the targets of different tests apart in the shared registry.
    /// It keeps the six-part NetId form with .1.1 at the end.
    /// </summary>
    private static string NewNetId() => $"5.{Random.Shared.Next(1, 255)}.{Random.Shared.Next(1, 255)}.{Random.Shared.Next(1, 255)}.1.1";

    /// <summary>The interface as the configuration file holds it, read as ConfigStore reads it.</summary>
    private static InterfaceConfig Interface(string netId, string mode, string signals, string extraSettings = "", string extra = "") =>
        JsonConvert.DeserializeObject<InterfaceConfig>($$"""
            {
              "id": "plc1", "type": "twincat", "updateCycleMs": 20, "reconnectDelaySec": 1 {{extra}},
              "twinCat": { "mode": "{{mode}}", "netId": "{{netId}}", "adsPort": {{AdsPort}} {{extraSettings}} },
              "signals": [ {{signals}} ]
            }
            """, new JsonSerializerSettings { ObjectCreationHandling = ObjectCreationHandling.Replace })!;

    /// <summary>
    /// Builds one entry of the signals array; callers join entries with commas. Interface places
    /// extra after reconnectDelaySec at the top level and extraSettings inside twinCat, so both
    /// must start with a comma.
    /// </summary>
    private static string Signal(string name, string address, string dataType, string type = "") =>
        $$"""{ "name": "{{name}}", "protocolAddress": "{{address}}", "dataType": "{{dataType}}", "type": "{{type}}" }""";

    /// <summary>As WorkerManager.CreateWorker builds it (the router service is the one WorkerManager is handed).</summary>
    private static (TwinCatWorker Worker, SignalStore Store) Create(InterfaceConfig config, TcpRouterService? router = null)
    {
        // A store per worker keeps the values of different tests apart.
        var store = new SignalStore(NullLogger<SignalStore>.Instance, () => 1000);
        // Passing the test's own router lets the test inspect it afterwards; otherwise each worker
        // gets a new one.
        var worker = new TwinCatWorker(config, store, router ?? new TcpRouterService(), NullLogger<TwinCatWorker>.Instance)
        {
            WriteSeatGate = () => true
        };
        return (worker, store);
    }

    /// <summary>
    /// ADS data is little-endian, unlike the big-endian S7 images. These helpers build raw symbol
    /// bytes and expected values.
    /// </summary>
    private static byte[] Int16(short v) { var b = new byte[2]; BinaryPrimitives.WriteInt16LittleEndian(b, v); return b; }
    private static byte[] Int32(int v) { var b = new byte[4]; BinaryPrimitives.WriteInt32LittleEndian(b, v); return b; }
    private static byte[] Single(float v) { var b = new byte[4]; BinaryPrimitives.WriteSingleLittleEndian(b, v); return b; }
    private static byte[] Double(double v) { var b = new byte[8]; BinaryPrimitives.WriteDoubleLittleEndian(b, v); return b; }
    /// <summary>
    /// Pads with zeros up to the symbol size, so shorter text ends in a NUL.
    /// </summary>
    private static byte[] Latin1(string s, int size) { var b = new byte[size]; Encoding.Latin1.GetBytes(s).CopyTo(b, 0); return b; }
    private static byte[] Utf16(string s, int size) { var b = new byte[size]; Encoding.Unicode.GetBytes(s).CopyTo(b, 0); return b; }
    /// <summary>
    /// Decodes up to the first NUL, or the whole array if there is none.
    /// </summary>
    private static string Text(byte[] b) => Encoding.Latin1.GetString(b, 0, Array.IndexOf(b, (byte)0) is var n and >= 0 ? n : b.Length);

    [Fact]
    public async Task SumCommand_DeviceValuesArriveInTheStore_ThroughTheEmbeddedRouter()
    {
        var netId = NewNetId();
        var plc = new AdsMemoryTarget();
        // STRING(20) takes 21 bytes (20 characters plus a NUL), and WSTRING(10) takes 22 (11
        // two-byte units).
        plc.AddSymbol("MAIN.bRunning", "BOOL", 1);
        plc.AddSymbol("MAIN.nCount", "INT", 2);
        plc.AddSymbol("GVL.nTotal", "DINT", 4);
        plc.AddSymbol("GVL.fSpeed", "REAL", 4);
        plc.AddSymbol("GVL.fPos", "LREAL", 8);
        plc.AddSymbol("GVL.sName", "STRING(20)", 21, DataTypeCategory.String);
        plc.AddSymbol("GVL.wsLabel", "WSTRING(10)", 22, DataTypeCategory.String);
        plc.SetValue("MAIN.bRunning", [1]);
        plc.SetValue("MAIN.nCount", Int16(-1234));
        plc.SetValue("GVL.nTotal", Int32(70000));
        plc.SetValue("GVL.fSpeed", Single(1.5f));
        plc.SetValue("GVL.fPos", Double(-2.25));
        plc.SetValue("GVL.sName", Latin1("Förderband", 21));
        plc.SetValue("GVL.wsLabel", Utf16("Zelle Ω", 22));
        // Registered before the worker starts, so the first connect can reach it.
        AdsMemoryTarget.Register(netId, AdsPort, plc);
        var router = new TcpRouterService();
        // seven symbols at most three per sum command: three sum reads per cycle
        var (worker, store) = Create(Interface(netId, "SumCommand",
            string.Join(",",
                Signal("running", "MAIN.bRunning", "BOOL"),
                Signal("count", "MAIN.nCount", "INT"),
                Signal("total", "GVL.nTotal", "DINT"),
                Signal("speed", "GVL.fSpeed", "REAL"),
                Signal("pos", "GVL.fPos", "LREAL"),
                Signal("name", "GVL.sName", "STRING(20)"),
                Signal("label", "GVL.wsLabel", "WSTRING(10)")),
            """, "maxSubCommands": 3, "useEmbeddedRouter": true, "routerLocalNetId": "1.2.3.4.1.1", "targetAddress": "127.0.0.1" """),
            router);
        try
        {
            await worker.StartAsync(CancellationToken.None);
            // The planner splits in order, so seven symbols at three per command give 3 + 3 + 1.
            // label is in the last batch, so its arrival means the whole first cycle is in.
            await Until(() => "Zelle Ω".Equals(store.Get("label")), "the first sum read");

            Assert.Equal(WorkerStatus.Connected, worker.Status);
            Assert.Equal(true, store.Get("running"));
            Assert.Equal(-1234, store.Get("count"));
            Assert.Equal(70000, store.Get("total"));
            Assert.Equal(1.5f, store.Get("speed"));
            // The LREAL -2.25 arrives as a float, so the store holds -2.25f.
            Assert.Equal(-2.25f, store.Get("pos"));
            Assert.Equal("Förderband", store.Get("name"));
            // Store types for read signals follow the data type, and STRING gives OutputText.
            Assert.Contains("bool", store.GetType("running"));
            Assert.Contains("float", store.GetType("speed"));
            Assert.Equal("OutputText", store.GetType("name"));
            Assert.Empty(worker.SignalIssues);

            // Changing the value after the first cycle proves polling continues.
            plc.SetValue("MAIN.nCount", Int16(42));
            await Until(() => 42.Equals(store.Get("count")), "the next poll");

            // the worker asked the embedded AMS router for its local NetId and a route to the target
            Assert.True(router.IsStarted);
            // routerLocalNetId and targetAddress from the settings end up on the shared router: as
            // its local NetId, and as a route from the device NetId to 127.0.0.1.
            Assert.Equal("1.2.3.4.1.1", router.LocalNetId);
            Assert.Equal("127.0.0.1", router.Routes[netId]);

            // one router per process: a second interface that wants another local NetId cannot connect
            var (other, _) = Create(Interface(netId, "SumCommand", Signal("count", "MAIN.nCount", "INT"),
                """, "routerLocalNetId": "1.2.3.5.1.1" """), router);
            // other shares the router, which already runs as 1.2.3.4.1.1. Its different
            // routerLocalNetId makes the connect fail, and LastError names the running id.
            await other.StartAsync(CancellationToken.None);
            await Until(() => other.LastError?.Contains("already runs as 1.2.3.4.1.1") == true, "the router conflict");
            // other is stopped here because the finally block only stops the first worker.
            await other.StopAsync(CancellationToken.None);
        }
        finally
        {
            await worker.StopAsync(CancellationToken.None);
            AdsMemoryTarget.Unregister(netId, AdsPort);
        }
    }

    [Fact]
    public async Task SumCommand_StoreWritesReachTheDevice_OnlyWithAllowWebToPlcAndAWriteSeat()
    {
        var netId = NewNetId();
        var plc = new AdsMemoryTarget();
        plc.AddSymbol("GVL.nSetpoint", "INT", 2);
        plc.AddSymbol("GVL.fSpeedSet", "REAL", 4);
        plc.AddSymbol("GVL.bStart", "BOOL", 1);
        plc.AddSymbol("GVL.sMessage", "STRING(8)", 9, DataTypeCategory.String);
        AdsMemoryTarget.Register(netId, AdsPort, plc);
        // maxSubCommands 2 splits the four write signals into sum writes of two. The In types mark
        // the signals as written to the device, and allowWebToPlc permits the writes.
        var (worker, store) = Create(Interface(netId, "SumCommand",
            string.Join(",",
                Signal("setpoint", "GVL.nSetpoint", "INT", "Inint"),
                Signal("speedSet", "GVL.fSpeedSet", "REAL", "Inputfloat"),
                Signal("start", "GVL.bStart", "BOOL", "Inbool"),
                Signal("message", "GVL.sMessage", "STRING(8)", "InputText")),
            """, "maxSubCommands": 2 """, """, "allowWebToPlc": true """));
        // The gate is replaced after Create, so the test can close and open the write seat while
        // the worker runs.
        var seat = false;
        worker.WriteSeatGate = () => seat;
        try
        {
            await worker.StartAsync(CancellationToken.None);
            await Until(() => worker.Status == WorkerStatus.Connected, "the connection");
            // All four In signals became write tags.
            Assert.Equal(4, worker.WriteTagsForTest.Count);

            // without the write seat the write is dropped
            store.Set("setpoint", 41);
            // PendingWriteCount reaching 0 shows the write left the queue and was dropped, not
            // merely held back. The symbol keeps its zero bytes.
            await Until(() => worker.PendingWriteCount == 0, "the dropped write");
            Assert.Equal(Int16(0), plc.Value("GVL.nSetpoint"));

            seat = true;
            store.Set("setpoint", 42);
            store.Set("speedSet", 2.5f);
            store.Set("start", true);
            store.Set("message", "Hallo Welt\nzweite Zeile");
            // Waits until the BOOL and the text have landed, then checks all four values.
            await Until(() => plc.Value("GVL.bStart")![0] == 1 && plc.Value("GVL.sMessage")![0] != 0, "the sum write");
            Assert.Equal(Int16(42), plc.Value("GVL.nSetpoint"));
            Assert.Equal(Single(2.5f), plc.Value("GVL.fSpeedSet"));
            Assert.Equal("Hallo We", Text(plc.Value("GVL.sMessage")!)); // first line, cut to STRING(8)

            // A value the INT can't hold is left out of the batch: the variable keeps its value.
            store.Set("setpoint", 70000);
            // start is set together with the out-of-range setpoint. bStart going back to 0 with an
            // empty queue therefore marks the batch that dropped the setpoint.
            store.Set("start", false);
            await Until(() => worker.PendingWriteCount == 0 && plc.Value("GVL.bStart")![0] == 0, "the next sum write");
            // 70000 exceeds INT's 32767, so nSetpoint still holds 42.
            Assert.Equal(Int16(42), plc.Value("GVL.nSetpoint"));
        }
        finally
        {
            await worker.StopAsync(CancellationToken.None);
            AdsMemoryTarget.Unregister(netId, AdsPort);
        }
    }

    [Fact]
    public async Task OnChange_NotificationsFillTheStore_TextByRawNotification_WritesBySymbol()
    {
        var netId = NewNetId();
        var plc = new AdsMemoryTarget();
        plc.AddSymbol("MAIN.bDone", "BOOL", 1);
        plc.AddSymbol("MAIN.nParts", "DINT", 4);
        // A bare STRING takes 81 bytes, and WSTRING(8) takes 18 (nine two-byte units).
        plc.AddSymbol("MAIN.sState", "STRING", 81, DataTypeCategory.String);
        plc.AddSymbol("MAIN.wsText", "WSTRING(8)", 18, DataTypeCategory.String);
        plc.AddSymbol("MAIN.fTarget", "LREAL", 8);
        plc.AddSymbol("MAIN.sCommand", "STRING(16)", 17, DataTypeCategory.String);
        plc.SetValue("MAIN.nParts", Int32(7));
        plc.SetValue("MAIN.sState", Latin1("idle", 81));
        AdsMemoryTarget.Register(netId, AdsPort, plc);
        // OnChange fills the store from notifications, and stringEncoding Latin1 sets how STRING
        // bytes decode, "läuft" included. typo names a symbol the target lacks.
        var (worker, store) = Create(Interface(netId, "OnChange",
            string.Join(",",
                Signal("done", "MAIN.bDone", "BOOL"),
                Signal("parts", "MAIN.nParts", "DINT"),
                Signal("state", "MAIN.sState", "STRING"),
                Signal("text", "MAIN.wsText", "WSTRING(8)"),
                Signal("target", "MAIN.fTarget", "LREAL", "Infloat"),
                Signal("command", "MAIN.sCommand", "STRING(16)", "InputText"),
                Signal("typo", "MAIN.nPrats", "DINT")),
            """, "useEmbeddedRouter": false, "stringEncoding": "Latin1" """, """, "allowWebToPlc": true """));
        try
        {
            await worker.StartAsync(CancellationToken.None);
            // the first notification of each symbol carries its current value
            await Until(() => 7.Equals(store.Get("parts")) && "idle".Equals(store.Get("state")), "the first notifications");
            // done had no planted value, so its first notification carries the zero byte, read as
            // false.
            Assert.Equal(false, store.Get("done"));

            plc.SetValue("MAIN.bDone", [1]);
            plc.SetValue("MAIN.sState", Latin1("läuft", 81));
            plc.SetValue("MAIN.wsText", Utf16("Ärger", 18));
            // Latin1 text, a WSTRING and a BOOL all change and must arrive without a poll.
            await Until(() => true.Equals(store.Get("done")) && "läuft".Equals(store.Get("state")) && "Ärger".Equals(store.Get("text")),
                "the change notifications");
            // Four read signals are bound: done, parts, state and text. target and command are
            // written (In types), and typo is unknown.
            Assert.Equal(4, worker.ReadHealth.BoundReadTags);
            // The misspelled symbol is the only issue, and it did not stop the others.
            Assert.Equal(("typo", "unknown_tag"), (worker.SignalIssues.Single().Signal, worker.SignalIssues.Single().Kind));

            store.Set("target", 12.5f);
            store.Set("command", "go");
            // Waits until both written symbols hold non-zero bytes.
            await Until(() => plc.Value("MAIN.sCommand")![0] != 0 && plc.Value("MAIN.fTarget")!.Any(b => b != 0), "the writes");
            // 12.5f written to an LREAL arrives as the 8-byte double 12.5.
            Assert.Equal(Double(12.5), plc.Value("MAIN.fTarget"));
            Assert.Equal("go", Text(plc.Value("MAIN.sCommand")!));
        }
        finally
        {
            await worker.StopAsync(CancellationToken.None);
            AdsMemoryTarget.Unregister(netId, AdsPort);
        }
    }

    [Fact]
    public async Task UnknownSymbolsAndMismatchedTextTypes_BecomeSignalIssues_TheRestStillReads()
    {
        var netId = NewNetId();
        var plc = new AdsMemoryTarget();
        plc.AddSymbol("MAIN.nOk", "INT", 2);
        plc.AddSymbol("MAIN.nNumber", "INT", 2);
        plc.SetValue("MAIN.nOk", Int16(5));
        AdsMemoryTarget.Register(netId, AdsPort, plc);
        // The three missing symbols differ in how they are used: a read INT, a written INT and a
        // STRING. notText points a text wire type at an INT.
        var (worker, store) = Create(Interface(netId, "SumCommand",
            string.Join(",",
                Signal("ok", "MAIN.nOk", "INT"),
                Signal("missing", "MAIN.nMissing", "INT"),
                Signal("missingInput", "MAIN.nNoSuchInput", "INT", "Inint"),
                Signal("missingText", "MAIN.sNoSuchText", "STRING(10)"),
                Signal("notText", "MAIN.nNumber", "INT", "OutputText")),
            """, "useEmbeddedRouter": false """));
        try
        {
            await worker.StartAsync(CancellationToken.None);
            await Until(() => 5.Equals(store.Get("ok")), "the good symbol");

            var issues = worker.SignalIssues.ToDictionary(i => i.Signal, i => i.Kind);
            Assert.Equal("unknown_tag", issues["missing"]);
            Assert.Equal("unknown_tag", issues["missingInput"]);
            Assert.Equal("unknown_tag", issues["missingText"]);
            // A symbol that exists but whose type cannot carry the signal's text type gives
            // unsupported_tag_type, not unknown_tag.
            Assert.Equal("unsupported_tag_type", issues["notText"]);
            Assert.Equal(4, issues.Count);
            Assert.Equal(WorkerStatus.Connected, worker.Status);
            // Only ok is bound, and the issues left the link Connected.
            Assert.Equal(1, worker.ReadHealth.BoundReadTags);
        }
        finally
        {
            await worker.StopAsync(CancellationToken.None);
            AdsMemoryTarget.Unregister(netId, AdsPort);
        }
    }

    [Fact]
    public async Task LostDevice_FaultsTheWorker_WhichReconnectsWithBackOff()
    {
        var netId = NewNetId();
        var plc = new AdsMemoryTarget();
        plc.AddSymbol("MAIN.nCycle", "DINT", 4);
        plc.SetValue("MAIN.nCycle", Int32(1));
        AdsMemoryTarget.Register(netId, AdsPort, plc);
        var (worker, store) = Create(Interface(netId, "SumCommand", Signal("cycle", "MAIN.nCycle", "DINT"),
            """, "useEmbeddedRouter": false """));
        try
        {
            await worker.StartAsync(CancellationToken.None);
            await Until(() => 1.Equals(store.Get("cycle")), "the first read");
            // StateRequests holds a timestamp per state request the target received. Its count now
            // marks where the reconnect attempts start.
            var connects = plc.StateRequests.Count;

            // Taken just before going offline, so the gap to the next state request covers
            // detection plus back-off.
            var lostAt = DateTime.UtcNow;
            plc.Online = false;
            await Until(() => worker.Status == WorkerStatus.Error, "the fault");
            await Until(() => plc.StateRequests.Count > connects, "a reconnect attempt");
            // reconnectDelaySec is 1, and 900 ms leaves slack for timers.
            Assert.True(plc.StateRequests[connects] - lostAt >= TimeSpan.FromMilliseconds(900), "the reconnect waits the back-off");
            await Until(() => worker.LastError?.Contains("TwinCAT ADS connect failed") == true, "the failed reconnect");

            plc.SetValue("MAIN.nCycle", Int32(2));
            plc.Online = true;
            // The value changed while offline, so reading 2 proves a fresh connection.
            await Until(() => 2.Equals(store.Get("cycle")), "reading after the reconnect");
            Assert.Equal(WorkerStatus.Connected, worker.Status);
            // At most three further state requests are allowed between the loss and the recovery;
            // more would show retries without the delay.
            Assert.True(plc.StateRequests.Count <= connects + 3, "no reconnect storm");
        }
        finally
        {
            await worker.StopAsync(CancellationToken.None);
            AdsMemoryTarget.Unregister(netId, AdsPort);
        }
    }

    [Fact]
    public async Task Discovery_UploadsPrimitiveAndStringSymbols_FilteredWithTheirDirections()
    {
        var netId = NewNetId();
        var plc = new AdsMemoryTarget();
        plc.AddSymbol("GVL.bSensor", "BOOL", 1, indexGroup: 0xF021);          // %I: the PLC's input, Connect writes it
        plc.AddSymbol("GVL.nDrive", "INT", 2, indexGroup: 0xF031);            // %Q: the PLC's output, Connect reads it
        plc.AddSymbol("MAIN.inSetpoint", "REAL", 4);                            // input by name pattern
        plc.AddSymbol("MAIN.sInfo", "STRING", 81, DataTypeCategory.String);
        plc.AddSymbol("MAIN.wsName", "WSTRING(12)", 26, DataTypeCategory.String);
        // A user struct and a system info struct sit among the primitive and string symbols.
        plc.AddSymbol("MAIN.stAxis", "ST_Axis", 48, DataTypeCategory.Struct);
        plc.AddSymbol("MAIN.internal_nTemp", "DINT", 4);
        plc.AddSymbol("TwinCAT_SystemInfoVarList._AppInfo", "PlcAppSystemInfo", 200, DataTypeCategory.Struct);
        plc.AddSymbol("Other.nCount", "DINT", 4);
        AdsMemoryTarget.Register(netId, AdsPort, plc);
        // No signals are configured. The regex lists decide which uploaded symbols are imported,
        // skipped and marked as input.
        var (worker, _) = Create(Interface(netId, "SumCommand", "",
            """
            , "useEmbeddedRouter": false,
            "regExImportSignals": [ "^GVL\\.", "^MAIN\\." ],
            "regExSkipSignals": [ "internal_" ],
            "regExSymbolIsInput": [ "\\.in[A-Z]" ]
            """));
        try
        {
            // DiscoverAsync runs on a worker that was never started, so finally only unregisters
            // the target.
            var found = (await worker.DiscoverAsync(CancellationToken.None)).ToDictionary(s => s.Name);

            // Dropped are the ST_Axis struct, internal_nTemp by the skip pattern, and _AppInfo and
            // Other.nCount, which match no import pattern.
            Assert.Equal(new[] { "GVL.bSensor", "GVL.nDrive", "MAIN.inSetpoint", "MAIN.sInfo", "MAIN.wsName" }, found.Keys.Order().ToArray());
            // The display name is the symbol name after its last dot.
            Assert.Equal(("BOOL", "input", "bSensor"), (found["GVL.bSensor"].DataType, found["GVL.bSensor"].Direction, found["GVL.bSensor"].DisplayName));
            Assert.Equal(("INT", "output"), (found["GVL.nDrive"].DataType, found["GVL.nDrive"].Direction));
            Assert.Equal("input", found["MAIN.inSetpoint"].Direction);
            // An 81-byte bare STRING is reported with its character count, 81 − 1 = 80.
            Assert.Equal("STRING(80)", found["MAIN.sInfo"].DataType);
            Assert.Equal("WSTRING(12)", found["MAIN.wsName"].DataType);
            Assert.Equal("MAIN.sInfo", found["MAIN.sInfo"].ProtocolAddress);
        }
        finally
        {
            AdsMemoryTarget.Unregister(netId, AdsPort);
        }
    }

    [Fact]
    public void AdsTypeMap_SizesTheTypes_AndParsesStringLengths()
    {
        // TryGetInfo gives a byte length, a wire kind and text flags. Type names match without
        // regard to case ("lreal").
        Assert.True(AdsTypeMap.TryGetInfo("INT", out var i));
        Assert.Equal((2, "int", false), (i.ByteLength, i.WireKind, i.IsText));
        Assert.True(AdsTypeMap.TryGetInfo("lreal", out var r));
        Assert.Equal((8, "real"), (r.ByteLength, r.WireKind));
        // The byte length is the characters plus one NUL for STRING, doubled for WSTRING: 21 and
        // 22.
        Assert.True(AdsTypeMap.TryGetInfo("STRING(20)", out var s));
        Assert.Equal((21, true, false), (s.ByteLength, s.IsText, s.IsWide));
        Assert.True(AdsTypeMap.TryGetInfo("WSTRING(10)", out var w));
        Assert.Equal((22, true), (w.ByteLength, w.IsWide));
        // Without a length a STRING holds 80 characters in 81 bytes. Square brackets also work:
        // [5] gives 6.
        Assert.True(AdsTypeMap.TryGetInfo("STRING", out var bare));
        Assert.Equal(81, bare.ByteLength);
        Assert.True(AdsTypeMap.TryGetInfo("string[5]", out var bracket));
        Assert.Equal(6, bracket.ByteLength);
        // A zero length, a non-numeric length and a struct name are all rejected.
        Assert.False(AdsTypeMap.TryGetInfo("STRING(0)", out _));
        Assert.False(AdsTypeMap.TryGetInfo("STRING(x)", out _));
        Assert.False(AdsTypeMap.TryGetInfo("ST_Axis", out _));
        // IsText trims the name and ignores case.
        Assert.True(AdsTypeMap.IsText(" WString(4) "));
        Assert.False(AdsTypeMap.IsText("INT"));

        // with the size the target reports: a string takes it, a scalar must match it
        Assert.True(AdsTypeMap.TryGetInfo("STRING(80)", 41, out var reported));
        Assert.Equal(41, reported.ByteLength);
        Assert.False(AdsTypeMap.TryGetInfo("INT", 4, out _));

        // GetClrType maps PLC types to .NET types and returns null for a struct.
        Assert.Equal(typeof(double), AdsTypeMap.GetClrType("LREAL"));
        Assert.Equal(typeof(ushort), AdsTypeMap.GetClrType("WORD"));
        Assert.Equal(typeof(string), AdsTypeMap.GetClrType("STRING(3)"));
        Assert.Null(AdsTypeMap.GetClrType("ST_Axis"));

        // a signal without dataType takes the PLC type its wire type names
        Assert.Equal("STRING", TwinCatWorker.InferPlcTypeFromWireType("InputText"));
        Assert.Equal("LREAL", TwinCatWorker.InferPlcTypeFromWireType("Outfloat"));
        Assert.Equal("BOOL", TwinCatWorker.InferPlcTypeFromWireType("Inbool"));
        Assert.Equal("INT", TwinCatWorker.InferPlcTypeFromWireType("Outint"));
    }

    [Fact]
    public void AdsTypeMap_CodesScalarsLittleEndian_IntoStoreValues()
    {
        var buf = new byte[4];
        // 0x01020304 in little-endian order is 04 03 02 01.
        Assert.True(AdsTypeMap.TryEncode("DINT", buf, 0x01020304));
        Assert.Equal(new byte[] { 4, 3, 2, 1 }, buf);
        Assert.True(AdsTypeMap.TryDecode("DINT", buf, out var dint));
        Assert.Equal(0x01020304, dint);

        Assert.True(AdsTypeMap.TryEncode("INT", buf, 2.6f)); // a float into an integer rounds
        Assert.True(AdsTypeMap.TryDecode("INT", buf, out var rounded));
        // 2.6 rounds to 3.
        Assert.Equal(3, rounded);
        Assert.False(AdsTypeMap.TryEncode("INT", buf, 70000)); // out of range
        // Non-numeric text and null fail instead of encoding a zero.
        Assert.False(AdsTypeMap.TryEncode("SINT", buf, "abc"));
        Assert.False(AdsTypeMap.TryEncode("INT", buf, null));

        // The text "true" encodes a BOOL.
        Assert.True(AdsTypeMap.TryEncode("BOOL", buf, "true"));
        Assert.True(AdsTypeMap.TryDecode("BOOL", buf, out var flag));
        Assert.Equal(true, flag);

        // The double 1.25 narrows to REAL exactly and decodes as 1.25f.
        Assert.True(AdsTypeMap.TryEncode("REAL", buf, 1.25));
        Assert.True(AdsTypeMap.TryDecode("REAL", buf, out var real));
        Assert.Equal(1.25f, real);

        // The byte 200 reads as 200 unsigned and as 200 − 256 = −56 for SINT.
        Assert.True(AdsTypeMap.TryDecode("USINT", new byte[] { 200 }, out var usint));
        Assert.Equal(200, usint);
        Assert.True(AdsTypeMap.TryDecode("SINT", new byte[] { 200 }, out var sint));
        Assert.Equal(-56, sint);
        Assert.False(AdsTypeMap.TryDecode("LREAL", new byte[4], out _)); // too short
    }

    [Fact]
    public void AdsTypeMap_CodesText_OneLineCutToTheSymbol_InTheConfiguredEncoding()
    {
        // STRING(5) gives a 6-byte buffer: five characters and a NUL.
        AdsTypeMap.TryGetInfo("STRING(5)", out var s5);
        var buffer = new byte[s5.ByteLength];
        // truncated reports that "Hallo Welt" was cut to its first five characters.
        Assert.True(AdsTypeMap.TryEncodeText(s5, buffer, "Hallo Welt", TwinCatStringEncoding.Latin1, out var truncated, out var lineBreak));
        Assert.Equal((true, false), (truncated, lineBreak));
        Assert.Equal("Hallo\0"u8.ToArray(), buffer);

        // Only the text before the first line break is kept. The rest of the buffer is zeroed,
        // which wipes the earlier "Hallo".
        Assert.True(AdsTypeMap.TryEncodeText(s5, buffer, "a\r\nb", TwinCatStringEncoding.Latin1, out truncated, out lineBreak));
        Assert.Equal((false, true), (truncated, lineBreak));
        Assert.Equal(new byte[] { (byte)'a', 0, 0, 0, 0, 0 }, buffer);

        // The configured encoding decides the bytes: ä is one byte in Latin1 and two in UTF-8.
        Assert.True(AdsTypeMap.TryEncodeText(s5, buffer, "ä", TwinCatStringEncoding.Latin1, out _, out _));
        Assert.Equal(0xE4, buffer[0]);
        Assert.True(AdsTypeMap.TryEncodeText(s5, buffer, "ä", TwinCatStringEncoding.Utf8, out _, out _));
        Assert.Equal(new byte[] { 0xC3, 0xA4, 0 }, buffer[..3]);
        Assert.True(AdsTypeMap.TryDecode(s5, buffer, TwinCatStringEncoding.Utf8, out var utf8));
        Assert.Equal("ä", utf8);
        // a UTF-8 character is never cut in half
        Assert.True(AdsTypeMap.TryEncodeText(s5, buffer, "abcdä", TwinCatStringEncoding.Utf8, out truncated, out _));
        Assert.True(truncated);
        Assert.True(AdsTypeMap.TryDecode(s5, buffer, TwinCatStringEncoding.Utf8, out var cut));
        Assert.Equal("abcd", cut);

        AdsTypeMap.TryGetInfo("WSTRING(3)", out var w3);
        var wide = new byte[w3.ByteLength];
        // A number sent to a text symbol is written as its text; WSTRING(3) holds the two
        // characters of 42.
        Assert.True(AdsTypeMap.TryEncodeText(w3, wide, 42, TwinCatStringEncoding.Latin1, out truncated, out _));
        Assert.False(truncated);
        Assert.True(AdsTypeMap.TryDecode(w3, wide, TwinCatStringEncoding.Latin1, out var number));
        Assert.Equal("42", number);
        // A non-text TypeInfo is refused.
        Assert.False(AdsTypeMap.TryEncodeText(new AdsTypeMap.TypeInfo(2, "int"), wide, "x", TwinCatStringEncoding.Latin1, out _, out _));
    }

    [Fact]
    public void AdsBatchPlanner_SplitsInOrder_AndSizesTheSumFrames()
    {
        // Batches keep input order, and the last one holds the remainder.
        var batches = AdsBatchPlanner.BuildBatches(Enumerable.Range(1, 7).ToList(), 3);
        Assert.Equal(new[] { "1,2,3", "4,5,6", "7" }, batches.Select(b => string.Join(",", b)).ToArray());
        Assert.Equal(3, AdsBatchPlanner.BuildBatches(new List<int> { 1, 2, 3 }, 0).Count); // no limit set: one per command
        // An empty list gives no batches.
        Assert.Empty(AdsBatchPlanner.BuildBatches(new List<int>(), 10));

        // These sizes fit an INT, a DINT and a STRING(20): 27 bytes in all. So the write request
        // is 3 × 12 + 27 = 63, and the write response is one 4-byte code each, 3 × 4 = 12.
        int[] sizes = [2, 4, 21];
        Assert.Equal(36, AdsBatchPlanner.SumReadRequestSize(3));                 // 12 bytes group/offset/length each
        Assert.Equal(3 * 4 + 27, AdsBatchPlanner.SumReadResponseSize(sizes));   // an error code each, then the data
        Assert.Equal(3 * 12 + 27, AdsBatchPlanner.SumWriteRequestSize(sizes));  // the headers, then the data
        Assert.Equal(12, AdsBatchPlanner.SumWriteResponseSize(3));
    }
}

/*
 * Runs DensoWorker end to end against an in-memory b-CAP controller, and also calls the static
 * DensoSymbol and AddressValidation helpers directly. Each controller is registered in a shared
 * static registry under its own host:port, so tests never see each other's variables. Each async
 * test builds an InterfaceConfig from JSON, creates a worker and SignalStore through Create, and
 * puts its assertions inside Run so the worker is stopped even when an assertion throws. Reads are
 * checked by waiting on the store with Until and writes by looking at the controller. TwoCycles
 * shows that a dropped write had a full flush-then-read cycle in which to appear.
 */
using System.Diagnostics;
using dalnebex.Connect.Config;
using dalnebex.Connect.Core;
using dalnebex.Connect.Protocols.Denso;
using dalnebex.Connect.Workers;
using Microsoft.Extensions.Logging.Abstractions;
using Newtonsoft.Json;
using ORiN2.bCAP;
using Xunit;
using static dalnebex.Tests.Core.Wait;

namespace dalnebex.Tests.Workers;

/// <summary>The <c>denso</c> job: DensoWorker against the ORiN2 b-CAP client stand-in's in-memory controller.</summary>
public class DensoWorkerTests
{
    /// <summary>
    /// Static and shared by every test. Interlocked.Increment in NewController hands out 5101, 5102
    /// and so on, so two tests running at once never get the same host key.
    /// </summary>
    private static int _nextPort = 5100;

    /// <summary>A controller of its own per test (its own host:port), so tests never share variables.</summary>
    private static (bCAPControllerMemory Rc, string Host) NewController()
    {
        var host = "127.0.0.1:" + Interlocked.Increment(ref _nextPort);
        var rc = new bCAPControllerMemory();
        // The host string is the registry key, and Interface puts the same string into the config,
        // so the worker's connect to that host reaches this instance.
        bCAPControllerMemory.Register(host, rc);
        return (rc, host);
    }

    /// <summary>The interface as the configuration file holds it, read the way ConfigStore reads it.</summary>
    private static InterfaceConfig Interface(string host, string signals, bool allowWebToPlc = false, int axisCount = 6) =>
        JsonConvert.DeserializeObject<InterfaceConfig>($$"""
            {"id":"rc1","type":"denso","enabled":true,"allowWebToPlc":{{(allowWebToPlc ? "true" : "false")}},
             "updateCycleMs":10,"reconnectDelaySec":1,
             "denso":{"controllerType":"RC8","connectRealRobot":true,"host":"{{host}}","controllerName":"RC8",
                      "timeoutMs":500,"retry":0,"axisCount":{{axisCount}}},
             "signals":[{{signals}}]}
            """, new JsonSerializerSettings { ObjectCreationHandling = ObjectCreationHandling.Replace })!;

    /// <summary>
    /// The store's clock is fixed at 1000 and the write seat gate always allows, so writes depend
    /// only on allowWebToPlc unless a test replaces the gate before starting.
    /// </summary>
    private static (DensoWorker Worker, SignalStore Store) Create(InterfaceConfig config)
    {
        var store = new SignalStore(NullLogger<SignalStore>.Instance, () => 1000);
        var worker = new DensoWorker(config, store, NullLogger<DensoWorker>.Instance) { WriteSeatGate = () => true };
        return (worker, store);
    }

    /// <summary>
    /// StopAsync is in finally so that a failing Until or Assert still ends the worker loop before
    /// a later session connects to the same controller.
    /// </summary>
    private static async Task Run(DensoWorker worker, Func<Task> body)
    {
        await worker.StartAsync(CancellationToken.None);
        try { await body(); }
        finally { await worker.StopAsync(CancellationToken.None); }
    }

    /// <summary>Waits out two full worker cycles (each flushes the writes, then reads) by moving a read variable.</summary>
    private static async Task TwoCycles(bCAPControllerMemory rc, SignalStore store)
    {
        // One beat only proves that a read happened after the change. A second beat proves that a
        // whole cycle, writes flushed first, both began and finished after the store write. This
        // needs a signal named beat on I99, as the write test's config has.
        for (var i = 0; i < 2; i++)
        {
            var beat = (int)rc.Get("I99") + 1;
            rc.Set("I99", beat);
            await Until(() => Equals(store.Get("beat"), beat), "read cycle");
        }
    }

    [Fact]
    public async Task Read_VariablesPositionsAndJointsArriveInTheStoreUnderTheirNamesAndTypes()
    {
        var (rc, host) = NewController();
        rc.Set("IO10", true);
        rc.Set("I7", 42);
        rc.Set("F13", 1.5f);
        // Six pose values followed by the figure 5. The test expects the pose to be split into
        // tool.X to tool.Rz as floats and the figure to be stored under the signal's own name.
        rc.Set("P20", new[] { 400.0, -50.25, 300.0, 180.0, 0.5, -90.0, 5 });
        rc.SetJoints(1, 2, 3, 4, 5, 6);

        // The addresses cover the forms that resolution accepts: lower-case i7, a bare 13 whose
        // prefix comes from REAL, a P variable with no data type, and axis1 for joint 1.
        const string signals = """
            {"name":"gripper","protocolAddress":"IO10","dataType":"BOOL"},
            {"name":"count","protocolAddress":"i7","dataType":"INT"},
            {"name":"speed","protocolAddress":"13","dataType":"REAL"},
            {"name":"tool","protocolAddress":"P20"},
            {"name":"j1","protocolAddress":"axis1"}
            """;
        var (worker, store) = Create(Interface(host, signals));
        await Run(worker, async () =>
        {
            // rc1.axis6 is an automatic signal taken from the interface id and axisCount 6.
            // Waiting for it together with the figure means that joints and position have both
            // been read at least once.
            await Until(() => Equals(store.Get("rc1.axis6"), 6f) && Equals(store.Get("tool"), 5), "first read");
            Assert.Equal(WorkerStatus.Connected, worker.Status);
            Assert.Equal(true, store.Get("gripper"));
            Assert.Equal(42, store.Get("count"));
            Assert.Equal(1.5f, store.Get("speed")); // a bare number with a REAL data type is the F variable
            Assert.Equal(new object[] { 400f, -50.25f, 300f, 180f, 0.5f, -90f },
                new[] { "X", "Y", "Z", "Rx", "Ry", "Rz" }.Select(c => store.Get("tool." + c)));
            Assert.Equal(1f, store.Get("j1"));
            Assert.Equal(2f, store.Get("rc1.axis2"));
            // Joint 1 already has the configured name j1, so only axes 2 to 6 get automatic
            // rc1.axisN names, followed by the pose components of the position signal.
            Assert.Equal(
                new[] { "rc1.axis2", "rc1.axis3", "rc1.axis4", "rc1.axis5", "rc1.axis6", "tool.X", "tool.Y", "tool.Z", "tool.Rx", "tool.Ry", "tool.Rz" },
                AutoSignalRegistry.AutoSignalNames(Interface(host, signals)));

            // The poll follows the controller.
            rc.Set("I7", -3);
            // Only joint 1 changes, from 1 to 10, which checks that the configured j1 signal
            // follows the poll and not just the automatic ones.
            rc.SetJoints(10, 2, 3, 4, 5, 6);
            await Until(() => Equals(store.Get("count"), -3) && Equals(store.Get("j1"), 10f), "changed variable and joint");
        });
    }

    [Fact]
    public async Task Write_StoreWriteReachesTheController_OnlyWithAllowWebToPlcAndAWriteSeat()
    {
        var (rc, host) = NewController();
        // The figure 3 is set so the test can check that a written position carries the
        // controller's figure back unchanged.
        rc.Set("P21", new[] { 0.0, 0, 0, 0, 0, 0, 3 });
        // write, Inint and write.pos each mark a writable row, while beat on I99 is read only and
        // exists to drive TwoCycles.
        const string signals = """
            {"name":"lamp","protocolAddress":"IO20","type":"write","dataType":"BOOL"},
            {"name":"recipe","protocolAddress":"I8","type":"Inint"},
            {"name":"target","protocolAddress":"P21","type":"write.pos"},
            {"name":"beat","protocolAddress":"I99","dataType":"INT"}
            """;

        // Read-only session: the store write is dropped, the variable keeps its value.
        var (readOnly, roStore) = Create(Interface(host, signals, allowWebToPlc: false, axisCount: 0));
        await Run(readOnly, async () =>
        {
            await Until(() => readOnly.Status == WorkerStatus.Connected, "read-only connect");
            roStore.Set("recipe", 9);
            await TwoCycles(rc, roStore);
            // A pending count of zero after two cycles shows the write was dropped, not still
            // queued behind a slow flush.
            Assert.Equal(0, readOnly.PendingWriteCount);
            Assert.Equal(0, rc.Get("I8"));
        });

        // This session uses the same controller, so the values written here persist and are
        // checked by the seatless session below.
        var (worker, store) = Create(Interface(host, signals, allowWebToPlc: true, axisCount: 0));
        await Run(worker, async () =>
        {
            await Until(() => worker.Status == WorkerStatus.Connected, "connect");
            Assert.Equal(3, store.Get("target")); // the figure read at connect
            store.Set("lamp", true);
            store.Set("recipe", 12);
            // Only X and Rz are set. The test expects the other components, read as 0, to go out
            // with them.
            store.Set("target.X", 250.123456f);
            store.Set("target.Rz", -45f);
            await Until(() => Equals(rc.Get("IO20"), true) && Equals(rc.Get("I8"), 12), "variables written");
            await Until(() => ((double[])rc.Get("P21"))[5] == -45, "position written");
            // The position goes out whole: rounded to 4 decimals, with the controller's figure.
            Assert.Equal(new[] { 250.1235, 0, 0, 0, 0, -45, 3 }, (double[])rc.Get("P21"), new ToleranceComparer());
        });

        // Without a write seat nothing reaches the controller either.
        var (seatless, slStore) = Create(Interface(host, signals, allowWebToPlc: true, axisCount: 0));
        // The gate is replaced after Create and before Start, so this session has writes allowed
        // by config but no seat.
        seatless.WriteSeatGate = () => false;
        await Run(seatless, async () =>
        {
            await Until(() => seatless.Status == WorkerStatus.Connected, "seatless connect");
            slStore.Set("recipe", 1);
            await TwoCycles(rc, slStore);
            Assert.Equal(0, seatless.PendingWriteCount);
            // I8 still holds the 12 written by the allowed session, so the seatless write of 1
            // never arrived.
            Assert.Equal(12, rc.Get("I8"));
        });
    }

    [Fact]
    public async Task BadSymbol_BecomesASignalIssue_LostController_ErrorsThenReconnectsAfterTheBackoff()
    {
        var (rc, host) = NewController();
        rc.Set("I1", 7);
        var (worker, store) = Create(Interface(host, """
            {"name":"typo","protocolAddress":"Q5","dataType":"INT"},
            {"name":"count","protocolAddress":"I1","dataType":"INT"}
            """, axisCount: 0));
        await Run(worker, async () =>
        {
            await Until(() => Equals(store.Get("count"), 7), "first read");
            // Q5 has no recognised prefix, so it is expected to be reported as an InvalidAddress
            // issue while count on I1 keeps reading.
            var issue = Assert.Single(worker.SignalIssues);
            Assert.Equal(("typo", SignalIssueReason.InvalidAddress), (issue.Signal, issue.Kind));
            Assert.Null(store.Get("typo"));

            var lost = Stopwatch.StartNew();
            // Going offline makes the next exchange fail, which is expected to drive the worker
            // into Error.
            rc.Online = false;
            await Until(() => worker.Status == WorkerStatus.Error, "error after loss");
            Assert.Contains("bCAP signal exchange failed", worker.LastError);

            rc.Set("I1", 8);
            rc.Online = true;
            await Until(() => Equals(store.Get("count"), 8), "read after reconnect");
            Assert.Equal(WorkerStatus.Connected, worker.Status);
            // Two connects means the first one plus exactly one reconnect after the loss.
            Assert.Equal(2, rc.Connects);
            // 950 ms rather than 1000 leaves margin for timer granularity against the
            // reconnectDelaySec of 1 set by Interface.
            Assert.True(lost.Elapsed >= TimeSpan.FromMilliseconds(950), $"reconnected {lost.Elapsed} after the loss, within the 1 s back-off");
        });

        // A variable the controller does not hold fails the connect itself.
        var (missing, _) = Create(Interface(host, """{"name":"far","protocolAddress":"F5000","dataType":"REAL"}""", axisCount: 0));
        // F5000 resolves as a symbol but the controller holds no such variable, so the test
        // expects the connect itself to fail and name it in LastError.
        await Run(missing, async () =>
        {
            await Until(() => missing.Status == WorkerStatus.Error, "connect error");
            Assert.Contains("F5000", missing.LastError);
        });
    }

    [Fact]
    public void Symbol_ResolvesAddressesAndPositions_AndValidationAgrees()
    {
        foreach (var (address, type, symbol) in new[]
                 {
                     ("io1", "R bool", "IO1"), (" f13 ", "R int", "F13"), ("S40", "R real", "S40"),
                     ("7", "R bool", "IO7"), ("7", "R int", "I7"), ("7", "R real", "F7"), ("7", "mapping.float", "F7"),
                 })
            Assert.Equal(symbol, DensoSymbol.Resolve(address, type));
        // No result is expected for: a bare number under mapping.number, a P address used as a
        // scalar, an unknown prefix, an empty address, and a prefix with no number.
        foreach (var (address, type) in new[] { ("7", "mapping.number"), ("P2", "R real"), ("Q1", "R int"), ("", "R int"), ("IO", "R bool") })
            Assert.Null(DensoSymbol.Resolve(address, type));

        Assert.True(DensoSymbol.TryParsePosition(" p20", out var position));
        Assert.Equal("P20", position);
        Assert.False(DensoSymbol.TryParsePosition("P", out _));

        // Each component is rounded to 4 decimals, so 1.23456 becomes 1.2346, and the figure 2 is
        // appended as the seventh element.
        Assert.Equal(new[] { 1.2346, 2, 3, 4, 5, 6, 2 }, DensoSymbol.ToWireValue(new Pose(1.23456f, 2, 3, 4, 5, 6), 2), new ToleranceComparer());
        // Mixed element types, including a numeric string, are accepted, and the seventh element
        // becomes the figure 7.
        Assert.True(DensoSymbol.TryReadPosition(new object[] { 1, 2.5, "3", 4f, 5, 6, 7.0 }, out var pose, out var figure));
        Assert.Equal((new Pose(1, 2.5f, 3, 4, 5, 6), 7), (pose, figure));
        // Six elements still give a pose with UnknownFigure, but five elements, or one that is not
        // numeric, fail.
        Assert.True(DensoSymbol.TryReadPosition(new float[] { 1, 2, 3, 4, 5, 6 }, out _, out figure));
        Assert.Equal(DensoSymbol.UnknownFigure, figure);
        Assert.False(DensoSymbol.TryReadPosition(new double[5], out _, out _));
        Assert.False(DensoSymbol.TryReadPosition(new object[] { 1, 2, 3, 4, 5, new object() }, out _, out _));

        var bare = AddressValidation.Validate("DENSO SPEL", "7", "BOOL", "");
        Assert.Equal((true, "IO7"), (bare.Valid, bare.NormalizedAddress));
        // A bare axis3 is expected to resolve to the read type with address POSITION.3.
        Assert.Equal(("read", "POSITION.3"), (AddressValidation.Validate("DENSO SPEL", "axis3", "", "").EffectiveType, AddressValidation.Validate("DENSO SPEL", "axis3", "", "").NormalizedAddress));
        // With the row type write, a P address is expected to become write.pos, normalised to P5.
        Assert.Equal(("write.pos", "P5"), (AddressValidation.Validate("DENSO SPEL", "p5", "", "write").EffectiveType, AddressValidation.Validate("DENSO SPEL", "p5", "", "write").NormalizedAddress));
        Assert.False(AddressValidation.Validate("DENSO SPEL", "Q1", "INT", "").Valid);
    }

    /// <summary>
    /// GetHashCode returns 0 for every value, so nearly equal doubles never land in different hash
    /// buckets, and Equals allows a 1e-9 difference.
    /// </summary>
    private sealed class ToleranceComparer : IEqualityComparer<double>
    {
        public bool Equals(double x, double y) => Math.Abs(x - y) < 1e-9;
        public int GetHashCode(double obj) => 0;
    }
}

/*
 * Runs FanucWorker end to end against an in-memory FanucRobotMemory, and also tests the static tag
 * parsing in FanucSignalName and AddressValidation. Each robot is registered under the loopback
 * address on a port of its own. Each worker test builds an InterfaceConfig from JSON text, pairs
 * it with a fresh SignalStore, and runs its body through Run, so the worker is stopped even when
 * an assertion fails. Robot values are set directly on the memory object and checked in the store,
 * and store writes are checked on the robot. TwoCycles lets a test show that a write was withheld,
 * not just not yet flushed.
 */
using System.Diagnostics;
using dalnebex.Connect.Config;
using dalnebex.Connect.Core;
using dalnebex.Connect.Protocols.Fanuc;
using dalnebex.Connect.Workers;
using Microsoft.Extensions.Logging.Abstractions;
using Newtonsoft.Json;
using Xunit;
using static dalnebex.Tests.Core.Wait;

namespace dalnebex.Tests.Workers;

/// <summary>The <c>fanuc</c> job: FanucWorker against the FOCAS wrapper stand-in's in-memory robot controller.</summary>
public class FanucWorkerTests
{
    /// <summary>
    /// Every robot is registered under this one address, so only the port tells them apart.
    /// </summary>
    private const string Address = "127.0.0.1";
    /// <summary>
    /// All tests in the process share this counter, and NewRobot advances it before use, so the
    /// first port handed out is 61001.
    /// </summary>
    private static int _nextPort = 61000;

    /// <summary>A controller of its own per test (its own port), so tests never share io ports.</summary>
    private static (FanucRobotMemory Robot, int Port) NewRobot()
    {
        // The increment is atomic, so two callers at the same moment still get different ports.
        var port = Interlocked.Increment(ref _nextPort);
        var robot = new FanucRobotMemory();
        // A worker configured with this address and port reaches this robot object because of this
        // registration.
        FanucRobotMemory.Register(Address, port, robot);
        return (robot, port);
    }

    /// <summary>The interface as the configuration file holds it, read the way ConfigStore reads it.</summary>
    private static InterfaceConfig Interface(int port, string signals, bool allowWebToPlc = false, int axisCount = 6) =>
        JsonConvert.DeserializeObject<InterfaceConfig>($$"""
            {"id":"fan1","type":"fanuc","enabled":true,"allowWebToPlc":{{(allowWebToPlc ? "true" : "false")}},
             "updateCycleMs":10,"reconnectDelaySec":1,
             "fanuc":{"address":"{{Address}}","port":{{port}},"axisCount":{{axisCount}}},
             "signals":[{{signals}}]}
            """, new JsonSerializerSettings { ObjectCreationHandling = ObjectCreationHandling.Replace })!;

    /// <summary>
    /// The store is given a delegate that always returns 1000. WriteSeatGate answers true, so
    /// writes are held back only by allowWebToPlc unless a test replaces the gate.
    /// </summary>
    private static (FanucWorker Worker, SignalStore Store) Create(InterfaceConfig config)
    {
        var store = new SignalStore(NullLogger<SignalStore>.Instance, () => 1000);
        var worker = new FanucWorker(config, store, NullLogger<FanucWorker>.Instance) { WriteSeatGate = () => true };
        return (worker, store);
    }

    /// <summary>
    /// StartAsync runs before the try, so a failed start skips StopAsync. Once started, the worker
    /// is stopped whether the body passes or throws.
    /// </summary>
    private static async Task Run(FanucWorker worker, Func<Task> body)
    {
        await worker.StartAsync(CancellationToken.None);
        try { await body(); }
        finally { await worker.StopAsync(CancellationToken.None); }
    }

    /// <summary>Waits out two full worker cycles (each flushes the writes, then reads) by moving a read port.</summary>
    private static async Task TwoCycles(FanucRobotMemory robot, SignalStore store)
    {
        // This needs a signal named beat mapped to ao9 in the worker's config, or the wait times
        // out. It waits for two increments because the cycle that reads the first one may have
        // flushed its writes before the caller's store write. The second value is read by a later
        // cycle, whose flush came after that write.
        for (var i = 0; i < 2; i++)
        {
            // Adding one to the current value always makes a change, even when ao9 starts at zero.
            var beat = robot.Get("ao9") + 1;
            robot.Set("ao9", beat);
            await Until(() => Equals(store.Get("beat"), beat), "read cycle");
        }
    }

    /// <summary>
    /// One port of each read kind and all six drives are set before the worker connects, so the
    /// first read already carries them.
    /// </summary>
    [Fact]
    public async Task Read_RobotPortsAndDrivesArriveInTheStoreUnderTheirNamesAndTypes()
    {
        var (robot, port) = NewRobot();
        robot.Set("do1", 1);
        robot.Set("ro2", 1);
        robot.Set("ao3", 1234);
        robot.SetDrives(10.5f, -20f, 30.25f, 0f, 45f, -90f);

        // DO1 in capitals still resolves to do1. axis2 takes drive 2 under the name j2.
        var (worker, store) = Create(Interface(port, """
            {"name":"gripClosed","protocolAddress":"DO1"},
            {"name":"clamp","protocolAddress":"ro2"},
            {"name":"flow","protocolAddress":"ao3"},
            {"name":"j2","protocolAddress":"axis2"}
            """));
        await Run(worker, async () =>
        {
            // fan1.axis6 is the last auto-named drive, so once it holds -90 the first full read
            // has reached the store.
            await Until(() => Equals(store.Get("fan1.axis6"), -90f), "first read");
            Assert.Equal(WorkerStatus.Connected, worker.Status);
            Assert.Equal(true, store.Get("gripClosed"));
            Assert.Equal("OUTBOOL", store.GetType("gripClosed"));
            Assert.Equal(true, store.Get("clamp"));
            // ao3 arrives as the integer 1234, even though its wire type is OUTREAL.
            Assert.Equal(1234, store.Get("flow"));
            Assert.Equal("OUTREAL", store.GetType("flow"));
            // axis2 is mapped by address; the other slots get the default names.
            Assert.Equal(-20f, store.Get("j2"));
            Assert.Equal(10.5f, store.Get("fan1.axis1"));
            Assert.Null(store.Get("fan1.axis2"));
            // AutoSignalNames works from configuration alone. With axisCount 6 and axis2 taken, it
            // yields the five free slots and no name for the mapped one, which is why fan1.axis2
            // stays null above.
            Assert.Equal(new[] { "fan1.axis1", "fan1.axis3", "fan1.axis4", "fan1.axis5", "fan1.axis6" },
                AutoSignalRegistry.AutoSignalNames(Interface(port, """{"name":"j2","protocolAddress":"axis2"}""")));

            // The poll follows the robot.
            robot.Set("do1", 0);
            // Both a port and a drive change, and the single wait below must see both.
            robot.SetDrives(11f, -21f, 31f, 1f, 46f, -91f);
            await Until(() => Equals(store.Get("gripClosed"), false) && Equals(store.Get("j2"), -21f), "changed port and drive");
        });
    }

    /// <summary>
    /// Three workers run one after another against the same robot, so values written by one session
    /// are still there for the next. The seatless check depends on ai2 still holding 75.
    /// </summary>
    [Fact]
    public async Task Write_StoreWriteReachesTheRobotInputs_OnlyWithAllowWebToPlcAndAWriteSeat()
    {
        var (robot, port) = NewRobot();
        const string signals = """
            {"name":"start","protocolAddress":"di1"},
            {"name":"override","protocolAddress":"ai2"},
            {"name":"beat","protocolAddress":"ao9"}
            """;

        // Read-only session: the store write is dropped, the robot input keeps its value.
        var (readOnly, roStore) = Create(Interface(port, signals, allowWebToPlc: false));
        await Run(readOnly, async () =>
        {
            await Until(() => readOnly.Status == WorkerStatus.Connected, "read-only connect");
            roStore.Set("start", true);
            await TwoCycles(robot, roStore);
            // A PendingWriteCount of 0 after two full cycles shows the read-only worker dropped
            // the write instead of queueing it.
            Assert.Equal(0, readOnly.PendingWriteCount);
            Assert.Equal(0, robot.Get("di1"));
        });

        var (worker, store) = Create(Interface(port, signals, allowWebToPlc: true));
        await Run(worker, async () =>
        {
            await Until(() => worker.Status == WorkerStatus.Connected, "connect");
            // di ports are inputs to the robot, so the store registers start as INBOOL.
            Assert.Equal("INBOOL", store.GetType("start"));
            store.Set("start", true);
            store.Set("override", 75);
            await Until(() => robot.Get("di1") == 1 && robot.Get("ai2") == 75, "inputs written");
            store.Set("start", false);
            await Until(() => robot.Get("di1") == 0, "input cleared");
        });

        // Without a write seat nothing reaches the robot either.
        var (seatless, slStore) = Create(Interface(port, signals, allowWebToPlc: true));
        // The gate is replaced after Create, so the seat gate is the only difference from the
        // writable session.
        seatless.WriteSeatGate = () => false;
        await Run(seatless, async () =>
        {
            await Until(() => seatless.Status == WorkerStatus.Connected, "seatless connect");
            slStore.Set("override", 5);
            await TwoCycles(robot, slStore);
            Assert.Equal(0, seatless.PendingWriteCount);
            // 75 is what the writable session left in ai2, so the 5 never arrived.
            Assert.Equal(75, robot.Get("ai2"));
        });
    }

    /// <summary>
    /// axisCount 0 keeps drive signals out, so the two tags are the only signals.
    /// </summary>
    [Fact]
    public async Task BadTag_BecomesASignalIssue_LostRobot_ErrorsThenReconnectsAfterTheBackoff()
    {
        var (robot, port) = NewRobot();
        robot.Set("do4", 1);
        var (worker, store) = Create(Interface(port, """
            {"name":"typo","protocolAddress":"dx4"},
            {"name":"ready","protocolAddress":"do4"}
            """, axisCount: 0));
        await Run(worker, async () =>
        {
            await Until(() => Equals(store.Get("ready"), true), "first read");
            // There is exactly one issue: dx4 is rejected, while do4 is accepted and reads
            // normally.
            var issue = Assert.Single(worker.SignalIssues);
            Assert.Equal(("typo", SignalIssueReason.InvalidAddress), (issue.Signal, issue.Kind));
            Assert.Null(store.Get("typo"));

            // The stopwatch starts before the loss, so its reading includes the time to detect the
            // loss. It can only come out longer than the back-off alone.
            var lost = Stopwatch.StartNew();
            robot.Online = false;
            await Until(() => worker.Status == WorkerStatus.Error, "error after loss");
            Assert.Contains("refresh failed", worker.LastError);

            // do4 changes while the robot is offline, so seeing ready turn false proves a read
            // over the new connection, not a leftover value.
            robot.Set("do4", 0);
            robot.Online = true;
            await Until(() => Equals(store.Get("ready"), false), "read after reconnect");
            Assert.Equal(WorkerStatus.Connected, worker.Status);
            // Two connects in total: the first one and the single reconnect.
            Assert.Equal(2, robot.Connects);
            // 950 ms is just under the 1 s reconnectDelaySec set in Interface.
            Assert.True(lost.Elapsed >= TimeSpan.FromMilliseconds(950), $"reconnected {lost.Elapsed} after the loss, within the 1 s back-off");
        });
    }

    [Fact]
    public void SignalName_TypesEveryPortByDirectionAndKind_AndValidationAgrees()
    {
        // Every port family is checked. Ports ending in o map to OUT types and ports ending in i
        // map to IN types. The a ports are REAL and all the others are BOOL.
        foreach (var (tag, wire) in new[]
                 {
                     ("do1", "OUTBOOL"), ("DI2", "INBOOL"), ("uo3", "OUTBOOL"), ("ui4", "INBOOL"), ("ro5", "OUTBOOL"),
                     ("ri6", "INBOOL"), ("sdo7", "OUTBOOL"), ("sdi8", "INBOOL"), ("wo9", "OUTBOOL"), ("wi10", "INBOOL"),
                     ("ao11", "OUTREAL"), (" AI12 ", "INREAL"),
                 })
        {
            Assert.Equal(wire, FanucSignalName.WireType(tag));
            var v = AddressValidation.Validate("FANUC ROBOGUIDE", tag, "", "");
            // The normalized address is the tag trimmed and lower-cased, so " AI12 " becomes ai12.
            Assert.Equal((true, true, wire, tag.Trim().ToLowerInvariant()), (v.Checked, v.Valid, v.EffectiveType, v.NormalizedAddress));
        }
        // The refused tags are: empty, no number, number first, trailing text, an unknown prefix,
        // and an inner space.
        foreach (var bad in new[] { "", "do", "1do", "do1x", "go1", "d o1" })
        {
            Assert.Null(FanucSignalName.WireType(bad));
            Assert.False(AddressValidation.Validate("FANUC ROBOGUIDE", bad, "", "").Valid);
        }

        Assert.True(FanucSignalName.TryParseAxis("Axis6", out var axis));
        // Axis numbers are one-based in the tag and zero-based once parsed: Axis6 gives 5, and
        // axis0 is refused.
        Assert.Equal(5, axis);
        Assert.False(FanucSignalName.TryParseAxis("axis0", out _));
        // Drive tags validate with the effective type read.
        Assert.Equal("read", AddressValidation.Validate("FANUC ROBOGUIDE", "axis1", "", "").EffectiveType);
        // An explicit direction wins over the port's own.
        Assert.Equal("Inbool", AddressValidation.Validate("FANUC ROBOGUIDE", "do1", "", "Inbool").EffectiveType);
    }
}

using dalnebex.Connect.Config;
using dalnebex.Connect.Core;
using dalnebex.Connect.Protocols.Kuka;
using dalnebex.Connect.Workers;
using dalnebex.Stubs.Servers.KukaKoni;
using Microsoft.Extensions.Logging.Abstractions;
using Newtonsoft.Json;
using Xunit;
using static dalnebex.Tests.Core.Wait;

namespace dalnebex.Tests.Workers;

/// <summary>The kuka-kss job (KukaWorker over KONI TCP) against the KONI controller stand-in, and the address rules,
/// frame packing, address validation and auto-signal names beneath.</summary>
public class KukaWorkerTests
{
    /// <summary>The interface as the configuration file holds it, read the way ConfigStore reads it.</summary>
    private static InterfaceConfig Config(KoniController robot, bool allowWrites, params (string Name, string Address, string Type)[] signals)
    {
        var json = JsonConvert.SerializeObject(new
        {
            id = "kuka1",
            type = "kuka-kss",
            updateCycleMs = 10,
            reconnectDelaySec = 1,
            allowWebToPlc = allowWrites,
            kuka = new { host = robot.Host, port = robot.Port, connectTimeoutMs = 1000, maxDigitalSignals = 16, axisCount = 6 },
            signals = signals.Select(s => new { name = s.Name, protocolAddress = s.Address, type = s.Type }),
        });
        // As in ConfigStore, collections from the JSON replace any defaults instead of being
        // appended to them.
        return JsonConvert.DeserializeObject<InterfaceConfig>(json,
            new JsonSerializerSettings { ObjectCreationHandling = ObjectCreationHandling.Replace })!;
    }

    private static (KukaWorker Worker, SignalStore Store) Start(InterfaceConfig config)
    {
        var store = new SignalStore(NullLogger<SignalStore>.Instance, () => 1000);
        // The write seat is always granted here. The gate-closed case builds its own workers.
        var worker = new KukaWorker(config, store, NullLogger<KukaWorker>.Instance) { WriteSeatGate = () => true };
        worker.StartAsync(CancellationToken.None).GetAwaiter().GetResult();
        return (worker, store);
    }

    [Fact]
    public async Task Read_OutputsAndAxesOfTheControllerArriveInTheStore()
    {
        using var robot = KoniController.Start();
        robot.SetOutput(1, true);
        robot.SetOutput(3, true);
        robot.SetAxis(1, 12.5);
        robot.SetAxis(2, -45.25);
        robot.SetAxis(3, 90);
        // OUT3 is upper case to show that addresses match in any case. Wrist claims axis 3.
        var config = Config(robot, false, ("Ready", "out1", ""), ("Fault", "out2", ""), ("Busy", "OUT3", ""), ("Wrist", "axis3", ""));
        var (worker, store) = Start(config);
        try
        {
            // Waiting on both an axis and an output means the first whole frame has been applied.
            await Until(() => Equals(store.Get("Wrist"), 90f) && Equals(store.Get("Ready"), true), "the first cycle");
            Assert.Equal(WorkerStatus.Connected, worker.Status);
            Assert.Equal(false, store.Get("Fault"));
            Assert.Equal(true, store.Get("Busy"));
            Assert.Equal("Bool", store.GetType("Ready"));
            Assert.Equal("Float", store.GetType("Wrist"));
            // Unmapped axis slots get the generated names, the mapped slot keeps the user's signal.
            Assert.Equal(12.5f, store.Get("kuka1.axis1"));
            Assert.Equal(-45.25f, store.Get("kuka1.axis2"));
            Assert.False(store.IsRegistered("kuka1.axis3"));
            Assert.Equal(new[] { "kuka1.axis1", "kuka1.axis2", "kuka1.axis4", "kuka1.axis5", "kuka1.axis6" },
                AutoSignalRegistry.AutoSignalNames(config));

            robot.SetOutput(1, false);
            robot.SetAxis(6, 33.5);
            await Until(() => Equals(store.Get("Ready"), false) && Equals(store.Get("kuka1.axis6"), 33.5f), "the changed image");
            Assert.Empty(worker.SignalIssues);
        }
        finally { await worker.StopAsync(CancellationToken.None); }
    }

    [Fact]
    public async Task Write_StoreWritesBecomeControllerInputsThatTheRobotProgramAnswers()
    {
        using var robot = KoniController.Start();
        robot.Mirror(1, 5);       // KRL: $OUT[5] = $IN[1]
        robot.Jog(12, 1, 0.5);    // KRL: while $IN[12], A1 += 0.5°
        var (worker, store) = Start(Config(robot, true, ("Start", "in1", ""), ("Jog", "in12", ""), ("Echo", "out5", "")));
        try
        {
            await Until(() => worker.Status == WorkerStatus.Connected, "the connect");
            store.Set("Start", true);
            await Until(() => robot.GetInput(1) && Equals(store.Get("Echo"), true), "$IN[1] and its echo on $OUT[5]");
            // in12 stays clear until Jog is set.
            Assert.False(robot.GetInput(12));

            store.Set("Jog", true);
            // A reading of 2 or more needs at least four jog steps of 0.5.
            await Until(() => store.Get("kuka1.axis1") is float a && a >= 2f, "the jogged axis");
            store.Set("Jog", false);
            store.Set("Start", false);
            await Until(() => !robot.GetInput(1) && !robot.GetInput(12) && Equals(store.Get("Echo"), false), "the inputs reset");
            // With $IN[12] cleared, the axis must hold still over the next requests.
            var stopped = robot.GetAxis(1);
            var after = robot.Requests;
            await Until(() => robot.Requests >= after + 3, "three more cycles");
            Assert.Equal(stopped, robot.GetAxis(1));
        }
        finally { await worker.StopAsync(CancellationToken.None); }
    }

    [Fact]
    public async Task Write_WithoutAllowWebToPlcOrWriteSeatNoInputReachesTheController()
    {
        using var robot = KoniController.Start();
        var store = new SignalStore(NullLogger<SignalStore>.Instance, () => 1000);
        // Two workers share one store and one controller, and each closes one gate: writes not
        // allowed, or no write seat.
        var closed = new KukaWorker(Config(robot, false, ("Start", "in1", "")), store, NullLogger<KukaWorker>.Instance) { WriteSeatGate = () => true };
        var seatless = new KukaWorker(Config(robot, true, ("Stop", "in2", "")), store, NullLogger<KukaWorker>.Instance) { WriteSeatGate = () => false };
        await closed.StartAsync(CancellationToken.None);
        await seatless.StartAsync(CancellationToken.None);
        try
        {
            await Until(() => closed.Status == WorkerStatus.Connected && seatless.Status == WorkerStatus.Connected, "the connects");
            store.Set("Start", true);
            store.Set("Stop", true);
            var after = robot.Requests;
            await Until(() => robot.Requests >= after + 10, "ten more cycles");
            Assert.False(robot.GetInput(1));
            Assert.False(robot.GetInput(2));
            // With writes not allowed, nothing is queued.
            Assert.Equal(0, closed.PendingWriteCount);
        }
        finally
        {
            await closed.StopAsync(CancellationToken.None);
            await seatless.StopAsync(CancellationToken.None);
        }
    }

    [Fact]
    public async Task Issues_BadAddressesBecomeSignalIssuesAndTheRestRuns()
    {
        using var robot = KoniController.Start();
        robot.SetOutput(2, true);
        // inp1 and in0 fail the parser. in40 and axis7 parse but exceed maxDigitalSignals 16 and
        // axisCount 6. Inint does not fit a Bool input, and Second repeats in4. Good and First
        // raise nothing, hence 6 issues.
        var (worker, store) = Start(Config(robot, true,
            ("Good", "out2", ""),
            ("Typo", "inp1", ""),
            ("Zero", "in0", ""),
            ("Beyond", "in40", ""),
            ("Seventh", "axis7", ""),
            ("Wide", "in3", "Inint"),
            ("First", "in4", ""),
            ("Second", "in4", "")));
        try
        {
            await Until(() => Equals(store.Get("Good"), true), "the read cycle");
            var kinds = worker.SignalIssues.ToDictionary(i => i.Signal, i => i.Kind);
            Assert.Equal(SignalIssueReason.InvalidAddress, kinds["Typo"]);
            Assert.Equal(SignalIssueReason.InvalidAddress, kinds["Zero"]);
            Assert.Equal(SignalIssueReason.AddressOutOfRange, kinds["Beyond"]);
            Assert.Equal(SignalIssueReason.AddressOutOfRange, kinds["Seventh"]);
            Assert.Equal(SignalIssueReason.TypeMismatch, kinds["Wide"]);
            Assert.Equal(SignalIssueReason.DuplicateAddress, kinds["Second"]);
            Assert.Equal(6, kinds.Count);
            Assert.Equal(WorkerStatus.Connected, worker.Status);

            // An address out of range never enters the request frame.
            store.Set("Beyond", true); // not in the frame: never written
            // A duplicate is reported but still writes its input.
            store.Set("Second", true);
            await Until(() => robot.GetInput(4), "the duplicate's write");
            Assert.False(robot.GetInput(40));
        }
        finally { await worker.StopAsync(CancellationToken.None); }
    }

    [Fact]
    public async Task LostController_ReconnectsAfterTheBackOffAndResumes()
    {
        using var robot = KoniController.Start();
        robot.SetAxis(4, 1.5);
        var (worker, store) = Start(Config(robot, false));
        try
        {
            await Until(() => Equals(store.Get("kuka1.axis4"), 1.5f), "the first cycle");
            // droppedAt is taken before the drop, so the 900 ms floor holds for the 1 s back-off
            // with margin.
            var droppedAt = DateTime.UtcNow;
            robot.Offline = true;
            robot.DropConnections();
            await Until(() => worker.Status == WorkerStatus.Error, "the lost link");
            Assert.NotNull(worker.LastError);
            robot.SetAxis(4, -7.25);
            robot.Offline = false;
            await Until(() => worker.Status == WorkerStatus.Connected && Equals(store.Get("kuka1.axis4"), -7.25f), "the reconnect");
            Assert.True(robot.LastAcceptUtc - droppedAt >= TimeSpan.FromMilliseconds(900), "reconnect waits the back-off (reconnectDelaySec = 1)");
            // This counts the first connection plus at least one reconnect.
            Assert.True(robot.Connections >= 2);
        }
        finally { await worker.StopAsync(CancellationToken.None); }
    }

    [Fact]
    public void Addresses_ParserFrameAndValidationRules()
    {
        // The text is trimmed and matched in any case, and Index is Number - 1.
        Assert.True(KukaAddressParser.TryParse(" IN12 ", out var a, out _));
        Assert.Equal((KukaAddressKind.In, 12, 11, "in12", "Bool"), (a.Kind, a.Number, a.Index, a.Normalized, a.WireType));
        // out8192 is accepted and out8193 is not, regardless of the configured maxDigitalSignals.
        Assert.True(KukaAddressParser.TryParse("out8192", out a, out _));
        Assert.Equal(KukaAddressKind.Out, a.Kind);
        Assert.True(KukaAddressParser.TryParse("axis6", out a, out _));
        Assert.Equal("Float", a.WireType);
        // Empty, zero, negative and spaced addresses are all rejected, as are the RSI-style and
        // KRL-style forms.
        foreach (var bad in new[] { "", "in", "in0", "out8193", "in-1", "axis 1", "digin1", "$IN[1]" })
            Assert.False(KukaAddressParser.TryParse(bad, out _, out var error), bad);

        // Request frame: the inputs pack LSB first, bit n-1 of the 1024-byte block.
        using var robot = KoniController.Start();
        var store = new SignalStore(NullLogger<SignalStore>.Instance, () => 1000);
        var seat = true;
        // The gate lambda captures seat, so changing seat later affects the next frame built.
        var worker = new KukaWorker(Config(robot, true, ("A", "in1", ""), ("B", "in10", ""), ("C", "in16", "")), store, NullLogger<KukaWorker>.Instance) { WriteSeatGate = () => seat };
        worker.CompileSignalsForTest();
        store.Set("A", true);
        store.Set("B", true);
        store.Set("C", true);
        var frame = worker.BuildRequestForTest();
        Assert.Equal(KoniController.RequestSize, frame.Length);
        // in1 is bit 0 of byte 0 (0x01). in10 is bit 9, which is byte 1 bit 1 (0x02), and in16 is
        // bit 15, which is byte 1 bit 7 (0x80). Together 0x02 | 0x80 = 0x82.
        Assert.Equal(new byte[] { 0x01, 0x82 }, frame[..2]);
        Assert.All(frame[2..], b => Assert.Equal(0, b));
        store.Set("B", false);
        // Clearing B drops bit 1 of byte 1, leaving 0x80.
        Assert.Equal(new byte[] { 0x01, 0x80 }, worker.BuildRequestForTest()[..2]);
        seat = false; // the write seat is lost: the inputs set earlier no longer reach the controller
        Assert.Equal(new byte[] { 0, 0 }, worker.BuildRequestForTest()[..2]);

        // Address validation under the display name (any case).
        foreach (var type in new[] { "KUKA KRC", "Kuka Krc" })
        {
            var ok = AddressValidation.Validate(type, "Out7", "bool", "");
            Assert.True(ok.Checked && ok.Valid);
            Assert.Equal("out7", ok.NormalizedAddress);
            // An RSI analog address is not a KRC address.
            Assert.False(AddressValidation.Validate(type, "anain1", "real", "").Valid);
            // An in address is a Bool input, so int with Inint is rejected.
            Assert.False(AddressValidation.Validate(type, "in1", "int", "Inint").Valid);
        }
    }
}

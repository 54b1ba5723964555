/*
 * Runs the Yaskawa worker against `ImageClient`, which reads and changes an in-memory `RobotImage`
 * under its lock instead of talking to a controller. `Create` gives the worker a factory that
 * returns clients over one shared image. `Connects` counts connects, `Lost` makes every call throw
 * `IOException`, and `NetworkWrites` records each network-input pair. The async tests start the
 * worker, poll with `Until` and stop it in `finally`. One test builds the worker without a factory
 * to see the licence error; the synchronous tests call the grammar, status, auto-signal and
 * validation helpers directly.
 */
using dalnebex.Connect.Config;
using dalnebex.Connect.Core;
using dalnebex.Connect.Protocols.Yaskawa;
using dalnebex.Connect.Workers;
using Microsoft.Extensions.Logging.Abstractions;
using Newtonsoft.Json;
using Xunit;
using static dalnebex.Tests.Core.Wait;

namespace dalnebex.Tests.Workers;

/// <summary>
/// The Yaskawa worker behind the UnderAutomation licence check: the tests hand the worker a client of their own
/// (its internal <c>Func&lt;IYaskawaClient&gt;</c> seam) over an in-memory controller image; the worker as
/// WorkerManager creates it (no seam) meets the unregistered stand-in driver and reports its refusal.
/// </summary>
public sealed class YaskawaWorkerTests
{
    /// <summary>The robot controller as the High Speed Ethernet Server shows it.</summary>
    internal sealed class RobotImage
    {
        /// <summary>
        /// Guards all mutable parts of the image; the test also locks it when changing pulses or
        /// inspecting writes, since the worker uses the image from another thread.
        /// </summary>
        public readonly object Sync = new();
        /// <summary>
        /// Eight slots, matching the axis1..axis8 range of the address grammar.
        /// </summary>
        public readonly int[] Pulses = new int[8];
        public YaskawaStatus Status = new(false, false, false, false, false, false);
        public readonly Dictionary<int, byte> Io = new();
        public readonly Dictionary<(char, int), object> Vars = new();
        public readonly List<(ushort Group, byte[] Pair)> NetworkWrites = new();
        /// <summary>
        /// Set by the test thread and read by worker calls, hence `volatile`.
        /// </summary>
        public volatile bool Lost;
        /// <summary>
        /// Incremented with `Interlocked` because connects run on the worker's thread.
        /// </summary>
        public int Connects;
    }

    /// <summary>Test-side client: each call reads or changes the image, as the driver does on the robot.</summary>
    internal sealed class ImageClient(RobotImage image) : IYaskawaClient
    {
        public string LicenseState => "Licensed";

        public void Connect(YaskawaSettings settings)
        {
            // While `Lost` is set, every connect attempt fails, so redials keep failing until the
            // test clears it.
            if (image.Lost) throw new IOException("no answer from " + settings.Address);
            Interlocked.Increment(ref image.Connects);
        }

        /// <summary>
        /// Every read and write goes through `Live` before taking the lock, so a lost robot makes
        /// each call throw.
        /// </summary>
        private RobotImage Live => image.Lost ? throw new IOException("connection lost") : image;

        public int[] ReadJointPulses() { lock (Live.Sync) return (int[])image.Pulses.Clone(); }
        public YaskawaStatus ReadStatus() { lock (Live.Sync) return image.Status; }

        public byte[] ReadIo(int firstByte, int count)
        {
            lock (Live.Sync)
                return Enumerable.Range(firstByte, count).Select(n => image.Io.GetValueOrDefault(n)).ToArray();
        }

        public void WriteNetworkInput(ushort firstGroup, byte[] pair)
        {
            lock (Live.Sync)
            {
                image.NetworkWrites.Add((firstGroup, pair));
                // Bytes land at 2700 + group + i, so group 3 writes bytes 2703 and 2704 of the
                // same `Io` map that reads use.
                for (int i = 0; i < pair.Length; i++) image.Io[2700 + firstGroup + i] = pair[i];
            }
        }

        public object ReadVariable(char kind, int index)
        {
            lock (Live.Sync)
                return image.Vars.TryGetValue((kind, index), out var v) ? v
                    : kind switch { 'B' => (byte)0, 'I' => (short)0, 'D' => 0, _ => 0f };
        }

        public void WriteVariable(char kind, int index, object value)
        {
            lock (Live.Sync)
                image.Vars[(kind, index)] = kind switch
                {
                    'B' => Convert.ToByte(value), 'I' => Convert.ToInt16(value), 'D' => Convert.ToInt32(value),
                    _ => (object)Convert.ToSingle(value)
                };
        }

        public void Dispose() { }
    }

    /// <summary>
    /// The default axes give two axes at 1000 and 500 pulses per degree.
    /// </summary>
    private static InterfaceConfig Interface(string signals, bool allowWrites = false, string axes = "\"axisCount\": 2, \"pulsesPerDegree\": [1000, 500]") =>
        JsonConvert.DeserializeObject<InterfaceConfig>($$"""
            {
              "id": "yk", "type": "yaskawa", "updateCycleMs": 5, "reconnectDelaySec": 1, "allowWebToPlc": {{(allowWrites ? "true" : "false")}},
              "yaskawa": { "address": "127.0.0.1", "port": 10040, "timeoutMs": 1000, {{axes}} },
              "signals": [ {{signals}} ]
            }
            """, new JsonSerializerSettings { ObjectCreationHandling = ObjectCreationHandling.Replace })!;

    private static string Signal(string name, string address, string type = "") =>
        $$"""{ "name": "{{name}}", "protocolAddress": "{{address}}", "type": "{{type}}" }""";

    private static (YaskawaWorker Worker, SignalStore Store) Create(InterfaceConfig config, RobotImage image)
    {
        var store = new SignalStore(NullLogger<SignalStore>.Instance, () => 1000);
        // The factory hands the worker clients over the test's image, in place of the vendor
        // driver used without it.
        var worker = new YaskawaWorker(config, store, NullLogger<YaskawaWorker>.Instance, () => new ImageClient(image))
        {
            WriteSeatGate = () => true
        };
        return (worker, store);
    }

    [Fact]
    public async Task Robot_state_arrives_in_the_store_pulses_as_degrees()
    {
        var image = new RobotImage();
        // 90000 / 1000 = 90 degrees and -22500 / 500 = -45 degrees.
        image.Pulses[0] = 90_000; // 90° at 1000 pulses/°
        image.Pulses[1] = -22_500; // -45° at 500 pulses/°
        image.Status = new YaskawaStatus(Servo: true, Running: true, Alarm: false, Hold: false, Teach: false, Play: true);
        // Only bit 2 of byte 1 is set, so "io:1.2" reads true and "io:1.3" reads false.
        image.Io[1] = 0b0000_0100;
        image.Vars[('B', 3)] = (byte)7;
        image.Vars[('I', 4)] = (short)-12;
        image.Vars[('D', 5)] = 123_456;
        image.Vars[('R', 6)] = 2.5f;
        // No axis signals are configured, yet `yk.axis1` and `yk.axis2` are expected: auto signals
        // named after the interface id.
        var (worker, store) = Create(Interface(string.Join(",",
            Signal("busy", "robotstatus.busy"), Signal("err", "robotstatus.error"), Signal("play", "robotstatus.b3"),
            Signal("in1_2", "io:1.2"), Signal("in1_3", "io:1.3"),
            Signal("b3", "var:B3"), Signal("i4", "var:I4"), Signal("d5", "var:D5"), Signal("r6", "var:R6"))), image);

        await worker.StartAsync(CancellationToken.None);
        try
        {
            // `r6` is the last signal listed, so waiting for it lets all the assertions below see
            // one full reading.
            await Until(() => worker.Status == WorkerStatus.Connected && store.Get("r6") is float f && f == 2.5f, "first reading");
            Assert.Equal(90f, store.Get("yk.axis1"));
            Assert.Equal(-45f, store.Get("yk.axis2"));
            Assert.Equal(true, store.Get("busy"));
            Assert.Equal(false, store.Get("err"));
            Assert.Equal(true, store.Get("play")); // b3 = operating = servo on
            Assert.Equal(true, store.Get("in1_2"));
            Assert.Equal(false, store.Get("in1_3"));
            Assert.Equal((byte)7, store.Get("b3"));
            Assert.Equal((short)-12, store.Get("i4"));
            Assert.Equal(123_456, store.Get("d5"));
            Assert.Empty(worker.SignalIssues);

            // 45500 / 1000 = 45.5 degrees.
            lock (image.Sync) image.Pulses[0] = 45_500;
            await Until(() => Equals(store.Get("yk.axis1"), 45.5f), "the moved axis");
        }
        finally { await worker.StopAsync(CancellationToken.None); }
    }

    [Fact]
    public async Task Store_writes_reach_the_robot_only_with_AllowWebToPlc_and_a_write_seat()
    {
        var image = new RobotImage();
        image.Io[2704] = 0b1000_0000; // the pair's other group keeps its bits
        // Byte 2703 lies in the network-input range (2701..2956), so it is written as
        // `PLCInputBool`; the variables are written in their input types.
        var signals = string.Join(",", Signal("ni", "io:2703.1", "PLCInputBool"),
            Signal("i7", "var:I7", "PLCInputInt"), Signal("r8", "var:R8", "PLCInputFloat"));
        var (worker, store) = Create(Interface(signals, allowWrites: true), image);
        await worker.StartAsync(CancellationToken.None);
        try
        {
            await Until(() => worker.Status == WorkerStatus.Connected, "connect");
            store.Set("ni", true);
            store.Set("i7", 300);
            store.Set("r8", 1.25f);
            // Waits until the latest pair carries the set bit and both variables were written.
            await Until(() => { lock (image.Sync) return image.NetworkWrites.Count > 0 && image.NetworkWrites[^1].Pair[0] != 0 && image.Vars.Count == 2; }, "the writes");
            lock (image.Sync)
            {
                Assert.Equal((ushort)3, image.NetworkWrites[^1].Group); // groups 3+4 = bytes 2703/2704
                // Bit 1 gives 0b0000_0010 for group 3, and group 4 is sent with its existing
                // 0b1000_0000, so writing one bit leaves the paired group unchanged.
                Assert.Equal(new byte[] { 0b0000_0010, 0b1000_0000 }, image.NetworkWrites[^1].Pair);
                Assert.Equal((short)300, image.Vars[('I', 7)]);
                Assert.Equal(1.25f, image.Vars[('R', 8)]);
            }
        }
        finally { await worker.StopAsync(CancellationToken.None); }

        // Without AllowWebToPlc nothing reaches the robot and the worker says why.
        var closed = new RobotImage();
        // A fresh image ensures that earlier writes cannot satisfy the emptiness check.
        var (readOnly, store2) = Create(Interface(signals, allowWrites: false), closed);
        await readOnly.StartAsync(CancellationToken.None);
        try
        {
            await Until(() => readOnly.Status == WorkerStatus.Connected, "connect");
            store2.Set("i7", 5);
            await Until(() => JsonConvert.SerializeObject(readOnly.StatusDetails).Contains("web writes are disabled"), "rejection");
            // A short pause lets further cycles pass before checking that nothing was written.
            await Task.Delay(50);
            lock (closed.Sync) Assert.Empty(closed.Vars);
        }
        finally { await readOnly.StopAsync(CancellationToken.None); }
    }

    [Fact]
    public async Task Bad_addresses_become_signal_issues_and_a_lost_robot_reconnects_with_back_off()
    {
        var image = new RobotImage();
        image.Vars[('D', 1)] = 1;
        // "io:600.1" is outside the accepted io ranges, "nonsense" is no status member, and a Real
        // variable cannot take a bool type; only `d1` is valid.
        var (worker, store) = Create(Interface(string.Join(",",
            Signal("bad", "io:600.1"), Signal("slip", "robotstatus.nonsense"), Signal("wrong", "var:R1", "PLCOutputBool"),
            Signal("d1", "var:D1"))), image);
        await worker.StartAsync(CancellationToken.None);
        try
        {
            await Until(() => Equals(store.Get("d1"), 1), "first reading");
            Assert.Equal(["bad", "slip", "wrong"], worker.SignalIssues.Select(i => i.Signal).OrderBy(n => n));

            image.Lost = true;
            await Until(() => worker.Status is WorkerStatus.Error or WorkerStatus.Reconnecting, "the loss");
            Assert.Contains("connection lost", worker.LastError);
            // Connects counted so far, for checking that the back-off delays the next attempt.
            var connects = image.Connects;
            await Task.Delay(300); // inside the 1 s back-off: no new attempt
            Assert.Equal(connects, image.Connects);

            // The value is changed while the robot is lost, so reading 2 proves that a fresh
            // connection read it.
            lock (image.Sync) image.Vars[('D', 1)] = 2;
            image.Lost = false;
            await Until(() => Equals(store.Get("d1"), 2) && worker.Status == WorkerStatus.Connected, "the reconnect", 8);
            Assert.True(image.Connects > connects);
        }
        finally { await worker.StopAsync(CancellationToken.None); }
    }

    [Fact]
    public async Task Worker_created_as_WorkerManager_does_reports_the_vendor_licence_refusal()
    {
        var config = Interface(Signal("d1", "var:D1"));
        var store = new SignalStore(NullLogger<SignalStore>.Instance, () => 1000);
        // Without a factory the worker uses its own driver, which ends in Error with the licence
        // key, not in quarantine.
        var worker = new YaskawaWorker(config, store, NullLogger<YaskawaWorker>.Instance) { WriteSeatGate = () => true };
        await worker.StartAsync(CancellationToken.None);
        try
        {
            await Until(() => worker.Status == WorkerStatus.Error, "the refusal");
            Assert.Equal(DiagnosticKeys.YaskawaLicenseExplicit, worker.LastError);
            Assert.Contains("\"LicenseState\":\"Unregistered\"", JsonConvert.SerializeObject(worker.StatusDetails));
            Assert.False(worker.IsQuarantined);
        }
        finally { await worker.StopAsync(CancellationToken.None); }

        // The driver is asked for the high-speed server only.
        var parameters = YaskawaClient.CreateParameters(config.Yaskawa!);
        // Driver parameters enable only the high-speed server on the configured port, with every
        // other service and the pre-connect ping off.
        Assert.True(parameters.HighSpeedEServer.Enable);
        Assert.Equal(10040, parameters.HighSpeedEServer.DataPort);
        Assert.False(parameters.EServer.Enable || parameters.Http.Enable || parameters.Ftp.Enable || parameters.PingBeforeConnect);
    }

    [Fact]
    public void Address_grammar_wire_types_and_status_members()
    {
        (string Address, YaskawaAddressKind Kind, string Normalized, string WireType)[] good =
        [
            ("axis1", YaskawaAddressKind.Axis, "axis1", "PLCOutputFloat"),
            (" AXIS8 ", YaskawaAddressKind.Axis, "axis8", "PLCOutputFloat"),
            ("io:1.0", YaskawaAddressKind.Io, "io:1.0", "PLCOutputBool"),
            ("io:1512.7", YaskawaAddressKind.Io, "io:1512.7", "PLCOutputBool"),
            ("io:2701.0", YaskawaAddressKind.Io, "io:2701.0", "PLCInputBool"),
            ("io:2956.7", YaskawaAddressKind.Io, "io:2956.7", "PLCInputBool"),
            ("var:b0", YaskawaAddressKind.Variable, "var:B0", "PLCOutputInt"),
            ("var:D65535", YaskawaAddressKind.Variable, "var:D65535", "PLCOutputInt"),
            ("var:R9", YaskawaAddressKind.Variable, "var:R9", "PLCOutputFloat"),
            ("robotstatus.busy", YaskawaAddressKind.Status, "robotstatus.busy", "PLCOutputBool"),
            ("RobotStatus.B2", YaskawaAddressKind.Status, "robotstatus.b2", "PLCOutputBool"),
        ];
        // Each valid address must parse to its kind, its normalized text (lower-case names,
        // upper-case variable letter) and the wire type its range implies.
        foreach (var (address, kind, normalized, wire) in good)
        {
            Assert.True(YaskawaSignalName.TryParse(address, out var parsed, out var error), address + ": " + error);
            Assert.Equal((kind, normalized, wire), (parsed!.Kind, parsed.Normalized, parsed.WireType));
        }
        // Refused: axes outside 1..8, io bytes outside the ranges, bit 8, an unknown letter, index
        // 65536, an empty status member, the wrong prefix, empty text and null.
        foreach (var bad in new[] { "axis0", "axis9", "io:513.0", "io:2957.0", "io:1.8", "var:X1", "var:B65536",
                     "robotstatus.", "robotstatus.servo", "status.busy", "", null })
            Assert.False(YaskawaSignalName.TryParse(bad, out _, out _), bad);

        // Configured types: none = wire type; a variable may be written in its input form; nothing else.
        YaskawaSignalName.TryParse("var:R1", out var r, out _);
        // An empty type resolves to the wire type, and a variable may also take its input form;
        // any other type, and any input type on an axis, is refused.
        Assert.True(r!.TryResolveType("", out var t) && t == "PLCOutputFloat");
        Assert.True(r.TryResolveType("PLCInputFloat", out t) && t == "PLCInputFloat");
        Assert.False(r.TryResolveType("PLCInputBool", out _));
        YaskawaSignalName.TryParse("axis1", out var axis, out _);
        Assert.False(axis!.TryResolveType("PLCInputFloat", out _));

        var status = new YaskawaStatus(Servo: true, Running: false, Alarm: true, Hold: false, Teach: true, Play: false);
        // busy follows Running, error follows Alarm and operating follows Servo; b1..b3 are
        // aliases in that order, and an unknown member throws.
        Assert.Equal([false, true, true], new[] { "busy", "error", "operating" }.Select(status.Get));
        Assert.Equal([false, true, true], new[] { "b1", "b2", "b3" }.Select(status.Get));
        Assert.Throws<ArgumentOutOfRangeException>(() => status.Get("nonsense"));

        // Network input writes: one pair of groups from an odd group 1..255.
        using var client = new YaskawaClient();
        // Group 2 is refused because a pair must start at an odd group, and a single byte is
        // refused because two are required.
        Assert.Throws<ArgumentException>(() => client.WriteNetworkInput(2, [0, 0]));
        Assert.Throws<ArgumentException>(() => client.WriteNetworkInput(3, [0]));
    }

    [Fact]
    public void Auto_signal_names_and_address_validation()
    {
        var config = Interface(Signal("own", "axis2"), axes: "\"axisCount\": 3, \"pulsesPerDegree\": [1, 1, 1]");
        Assert.True(AutoSignalRegistry.HasAutoSignals("Yaskawa"));
        // With three axes, and axis2 already taken by a configured signal, only `yk.axis1` and
        // `yk.axis3` are generated.
        Assert.Equal(["yk.axis1", "yk.axis3"], AutoSignalRegistry.AutoSignalNames(config));
        // Two axes with only one pulses-per-degree value produce no auto signals.
        Assert.Empty(AutoSignalRegistry.AutoSignalNames(Interface("", axes: "\"axisCount\": 2, \"pulsesPerDegree\": [1]")));

        // Validation trims the address, upper-cases the variable letter and matches the protocol
        // name without regard to case.
        var ok = AddressValidation.Validate("Yaskawa", " var:r5 ", "", "PLCInputFloat");
        Assert.True(ok.Valid);
        Assert.Equal(("PLCInputFloat", "var:R5"), (ok.EffectiveType, ok.NormalizedAddress));
        Assert.Equal("PLCOutputBool", AddressValidation.Validate("YASKAWA", "robotstatus.error", "", "").EffectiveType);
        Assert.False(AddressValidation.Validate("Yaskawa", "axis1", "", "PLCInputFloat").Valid);
        Assert.False(AddressValidation.Validate("Yaskawa", "robotstatus.", "", "").Valid);
    }
}

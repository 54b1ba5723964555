using dalnebex.Connect.Config;
using dalnebex.Connect.Core;
using dalnebex.Connect.Protocols.Staubli;
using dalnebex.Connect.Workers;
using Microsoft.Extensions.Logging.Abstractions;
using Newtonsoft.Json;
using Xunit;
using static dalnebex.Tests.Core.Wait;

namespace dalnebex.Tests.Workers;

/// <summary>
/// The Stäubli worker (read-only) behind the UnderAutomation licence check: the tests hand the worker a client of
/// their own (its internal <c>Func&lt;IStaubliClient&gt;</c> seam) over an in-memory controller image; the worker as
/// WorkerManager creates it (no seam) meets the unregistered stand-in driver and reports its refusal.
/// </summary>
public sealed class StaubliWorkerTests
{
    /// <summary>The controller as its SOAP server shows it: arms' joints in radians, physical I/Os, VAL 3 apps.</summary>
    internal sealed class ControllerImage
    {
        public readonly object Sync = new();
        public readonly List<double[]> Arms = [new double[6], new double[6]];
        public readonly List<StaubliPhysicalIo> Ios = [];
        public readonly Dictionary<string, double> Values = new(StringComparer.Ordinal);
        public readonly Dictionary<string, bool> Applications = new(StringComparer.Ordinal);
        public volatile bool Lost;
        public int Connects;
        public int ListCalls;
    }

    internal sealed class ImageClient(ControllerImage image) : IStaubliClient
    {
        public string LicenseState => "Licensed";

        public void Connect(StaubliSettings settings)
        {
            if (image.Lost) throw new IOException("no SOAP answer from " + settings.Address);
            Interlocked.Increment(ref image.Connects);
        }

        private ControllerImage Live => image.Lost ? throw new IOException("SOAP connection lost") : image;

        public double[] ReadJointRadians(int robotIndex) { lock (Live.Sync) return (double[])image.Arms[robotIndex].Clone(); }

        public StaubliPhysicalIo[] GetAllPhysicalIos()
        {
            lock (Live.Sync) { image.ListCalls++; return image.Ios.ToArray(); }
        }

        public double[] ReadIos(string[] names)
        {
            lock (Live.Sync)
                return names.Select(n => image.Values.TryGetValue(n, out var v) ? v
                    : throw new IOException("at least one indirect address has an invalid position or data type")).ToArray();
        }

        public bool ReadRunning() { lock (Live.Sync) return image.Applications.Values.Any(running => running); }

        public void Dispose() { }
    }

    private static InterfaceConfig Interface(string signals, string extra = "") =>
        JsonConvert.DeserializeObject<InterfaceConfig>($$"""
            {
              "id": "st", "type": "staubli", "updateCycleMs": 5, "reconnectDelaySec": 1, "allowWebToPlc": true,
              "staubli": { "address": "127.0.0.1", "port": 5653, "robotIndex": 1, "axisCount": 3, "timeoutMs": 1000 {{extra}} },
              "signals": [ {{signals}} ]
            }
            """, new JsonSerializerSettings { ObjectCreationHandling = ObjectCreationHandling.Replace })!;

    private static string Signal(string name, string address, string type = "") =>
        $$"""{ "name": "{{name}}", "protocolAddress": "{{address}}", "type": "{{type}}" }""";

    private static ControllerImage Robot()
    {
        var image = new ControllerImage();
        image.Arms[1][0] = Math.PI / 2;
        image.Arms[1][1] = -Math.PI / 4;
        image.Arms[1][2] = Math.PI;
        image.Ios.AddRange([new("valve", "dout"), new("sensor", "din"), new("pressure", "ain"), new("speed", "aout"),
            new("link", "serial")]);
        image.Values["valve"] = 1;
        image.Values["sensor"] = 0;
        image.Values["pressure"] = 3.75;
        image.Values["speed"] = -1.5;
        image.Applications["main"] = true;
        image.Applications["idle"] = false;
        return image;
    }

    private static (StaubliWorker Worker, SignalStore Store) Create(InterfaceConfig config, ControllerImage image)
    {
        var store = new SignalStore(NullLogger<SignalStore>.Instance, () => 1000);
        var worker = new StaubliWorker(config, store, NullLogger<StaubliWorker>.Instance, () => new ImageClient(image))
        {
            WriteSeatGate = () => true
        };
        return (worker, store);
    }

    [Fact]
    public async Task Joints_physical_ios_and_running_state_arrive_in_the_store()
    {
        var image = Robot();
        var (worker, store) = Create(Interface(string.Join(",",
            Signal("j2", "axis2"), Signal("valve", "io:valve"), Signal("sensor", "io:sensor"),
            Signal("pressure", "io:pressure"), Signal("speed", "io:speed"), Signal("run", "status.running"))), image);

        await worker.StartAsync(CancellationToken.None);
        try
        {
            await Until(() => worker.Status == WorkerStatus.Connected && Equals(store.Get("run"), true), "first reading");
            Assert.Equal(90f, store.Get("st.axis1")); // arm robotIndex 1, radians to degrees
            Assert.Equal(-45f, store.Get("j2"));
            Assert.Equal(180f, store.Get("st.axis3"));
            Assert.Equal(true, store.Get("valve"));
            Assert.Equal(false, store.Get("sensor"));
            Assert.Equal(3.75f, store.Get("pressure"));
            Assert.Equal(-1.5f, store.Get("speed"));
            Assert.Empty(worker.SignalIssues);

            lock (image.Sync) { image.Applications["main"] = false; image.Values["sensor"] = 1; image.Arms[1][1] = Math.PI / 6; }
            await Until(() => Equals(store.Get("run"), false) && Equals(store.Get("sensor"), true), "the change");
            Assert.Equal(30f, (float)store.Get("j2"), 3);
        }
        finally { await worker.StopAsync(CancellationToken.None); }
    }

    [Fact]
    public async Task Unknown_ios_writes_and_bad_addresses_become_signal_issues_and_a_lost_robot_reconnects()
    {
        var image = Robot();
        var (worker, store) = Create(Interface(string.Join(",",
            Signal("missing", "io:nothere"), Signal("serial", "io:link"), Signal("bad", "joint1"),
            Signal("write", "io:valve", "Outbool"), Signal("far", "axis5"), Signal("typed", "io:pressure", "PLCOutputBool"),
            Signal("valve", "io:valve"))), image);
        await worker.StartAsync(CancellationToken.None);
        try
        {
            await Until(() => Equals(store.Get("valve"), true), "first reading");
            Assert.Equal(["bad", "far", "missing", "serial", "typed", "write"], worker.SignalIssues.Select(i => i.Signal).OrderBy(n => n));
            Assert.Contains("disabled", JsonConvert.SerializeObject(worker.StatusDetails)); // read-only worker

            image.Lost = true;
            await Until(() => worker.Status is WorkerStatus.Error or WorkerStatus.Reconnecting, "the loss");
            Assert.Contains("SOAP connection lost", worker.LastError);
            var connects = image.Connects;
            await Task.Delay(300); // inside the 1 s back-off
            Assert.Equal(connects, image.Connects);

            lock (image.Sync) image.Values["valve"] = 0;
            image.Lost = false;
            await Until(() => Equals(store.Get("valve"), false) && worker.Status == WorkerStatus.Connected, "the reconnect", 8);
            Assert.True(image.Connects > connects);
        }
        finally { await worker.StopAsync(CancellationToken.None); }
    }

    [Fact]
    public async Task Worker_created_as_WorkerManager_does_reports_the_vendor_licence_refusal()
    {
        var config = Interface(Signal("run", "status.running"), ", \"username\": \"u\", \"password\": \"p\"");
        var store = new SignalStore(NullLogger<SignalStore>.Instance, () => 1000);
        var worker = new StaubliWorker(config, store, NullLogger<StaubliWorker>.Instance) { WriteSeatGate = () => true };
        await worker.StartAsync(CancellationToken.None);
        try
        {
            await Until(() => worker.Status == WorkerStatus.Error, "the refusal");
            Assert.Equal("UnderAutomation Staubli license rejected", worker.LastError);
            Assert.Contains("\"License\":\"Unregistered\"", JsonConvert.SerializeObject(worker.StatusDetails));
            Assert.False(worker.IsQuarantined);
        }
        finally { await worker.StopAsync(CancellationToken.None); }

        // The driver is asked for SOAP only, with the configured login.
        var parameters = StaubliClient.CreateParameters(config.Staubli!);
        Assert.Equal(("127.0.0.1", true, 5653, "u", "p"),
            (parameters.Address, parameters.Soap.Enable, parameters.Soap.Port, parameters.Soap.User, parameters.Soap.Password));
        Assert.False(parameters.File.Enable || parameters.PingBeforeConnect);
    }

    [Fact]
    public void Address_grammar_types_auto_signal_names_and_address_validation()
    {
        (string Address, StaubliAddressKind Kind, string Normalized, string IoName)[] good =
        [
            ("axis1", StaubliAddressKind.Axis, "axis1", ""),
            (" AXIS6 ", StaubliAddressKind.Axis, "axis6", ""),
            ("io:valve", StaubliAddressKind.Io, "io:valve", "valve"),
            ("IO: Basic IO-1\\%Q0 ", StaubliAddressKind.Io, "io:Basic IO-1\\%Q0", "Basic IO-1\\%Q0"),
            ("Status.Running", StaubliAddressKind.Status, "status.running", ""),
        ];
        foreach (var (address, kind, normalized, ioName) in good)
        {
            Assert.True(StaubliSignalName.TryParse(address, out var parsed, out var error), address + ": " + error);
            Assert.Equal((kind, normalized, ioName), (parsed.Kind, parsed.Normalized, parsed.IoName));
        }
        foreach (var bad in new[] { "axis0", "axis7", "io:", "io:   ", "status", "status.stopped", "", null })
            Assert.False(StaubliSignalName.TryParse(bad, out _, out _), bad);

        // Types: joints float, running bool, I/Os by their controller type (din/dout bool, ain/aout float).
        StaubliSignalName.TryParse("io:x", out var io, out _);
        Assert.True(io!.TryResolveType("", "DOUT", out var t) && t == "PLCOutputBool");
        Assert.True(io.TryResolveType("", "ain", out t) && t == "PLCOutputFloat");
        Assert.False(io.TryResolveType("", "serial", out _));
        Assert.True(io.TryResolveType("PLCOutputFloat", null, out t) && t == "PLCOutputFloat"); // type not yet known
        StaubliSignalName.TryParse("status.running", out var status, out _);
        Assert.True(status!.TryResolveType("", null, out t) && t == "PLCOutputBool");
        Assert.False(status.TryResolveType("PLCOutputFloat", null, out _));

        var config = Interface(Signal("own", "axis2"));
        Assert.True(AutoSignalRegistry.HasAutoSignals("STAUBLI"));
        Assert.Equal(["st.axis1", "st.axis3"], AutoSignalRegistry.AutoSignalNames(config));
        Assert.Empty(AutoSignalRegistry.AutoSignalNames(Interface("", ", \"axisCount\": 7")));

        var ok = AddressValidation.Validate("Staubli TX2", "io:valve", "", "PLCOutputBool");
        Assert.True(ok.Valid);
        Assert.Equal(("PLCOutputBool", "io:valve"), (ok.EffectiveType, ok.NormalizedAddress));
        Assert.Equal("PLCOutputFloat", AddressValidation.Validate("STAUBLI TX2", "axis3", "", "PLCOutputFloat").EffectiveType);
        Assert.False(AddressValidation.Validate("Staubli TX2", "axis3", "", "PLCOutputBool").Valid);
        Assert.False(AddressValidation.Validate("Staubli TX2", "joint3", "", "").Valid);
    }
}

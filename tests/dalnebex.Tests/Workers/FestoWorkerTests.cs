/*
 * Tests FestoWorker over the RSC protocol against RscDeviceStandIn, an in-process device holding a
 * few PLC variables under Root. It then tests the layers underneath: the frame writer and reader,
 * FestoReadOrder's name remapping, and the client and self-test for the external FestoRscHost
 * process. Worker tests build an InterfaceConfig by serializing an anonymous object and reading it
 * back. They start the worker synchronously in Start, wait on store or device values, and stop the
 * worker in a finally block. The device counts logins, writes, direct reads and created
 * subscription kinds. The tests use these counts to tell subscription from polling and to confirm
 * that no write was sent.
 */
using dalnebex.Connect.Config;
using dalnebex.Connect.Core;
using dalnebex.Connect.Protocols.Festo;
using dalnebex.Connect.Protocols.Festo.Rsc;
using dalnebex.Connect.Workers;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging.Abstractions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;
using static dalnebex.Tests.Core.Wait;

namespace dalnebex.Tests.Workers;

/// <summary>The festo jobs (FestoWorker over PLCnext RSC) against the RSC device stand-in, and the frame codec beneath.</summary>
public class FestoWorkerTests
{
    /// <summary>
    /// Every variable path on the device starts with this prefix. FestoReadOrder matches addresses
    /// whether or not they carry it.
    /// </summary>
    private const string Root = "Arp.Plc.Eclr/";

    /// <summary>The interface as the configuration file holds it, read the way ConfigStore reads it.</summary>
    private static InterfaceConfig Config(RscDeviceStandIn device, object festo, bool allowWrites,
        params (string Name, string Address, string DataType, string Type)[] signals)
    {
        // The anonymous object goes through Newtonsoft's serializer and back, so the settings
        // reach InterfaceConfig the same way the camelCase config file does.
        var json = JsonConvert.SerializeObject(new
        {
            id = "festo1",
            type = "festo",
            updateCycleMs = 20,
            reconnectDelaySec = 1,
            allowWebToPlc = allowWrites,
            festo,
            signals = signals.Select(s => new { name = s.Name, protocolAddress = s.Address, dataType = s.DataType, type = s.Type }),
        });
        // Replace makes collections in the JSON replace any the InterfaceConfig constructor
        // already created, instead of being appended to them.
        return JsonConvert.DeserializeObject<InterfaceConfig>(json,
            new JsonSerializerSettings { ObjectCreationHandling = ObjectCreationHandling.Replace })!;
    }

    /// <summary>
    /// Builds the festo section: loopback host on the device's own port, a 20 ms subscription cycle
    /// and a 3 s connection timeout. The password, subscription, TLS and certificate-validation
    /// settings are the ones the tests vary.
    /// </summary>
    private static object Festo(RscDeviceStandIn device, string password = "s3cret", bool subscription = true,
        bool tls = false, bool validate = false)
        => new
        {
            host = "127.0.0.1", port = device.Port, username = "admin", password, useSubscription = subscription,
            subscriptionCycleMs = 20, useTls = tls, validateCertificate = validate, connectionTimeoutSeconds = 3,
        };

    /// <summary>
    /// Blocks on StartAsync, so the worker is running when this returns. The caller must call
    /// StopAsync afterwards.
    /// </summary>
    private static (FestoWorker Worker, SignalStore Store) Start(InterfaceConfig config)
    {
        // The store gets a delegate that always returns 1000. The seat gate always allows, so
        // allowWebToPlc alone decides whether writes go out.
        var store = new SignalStore(NullLogger<SignalStore>.Instance, () => 1000);
        var worker = new FestoWorker(config, store, NullLogger<FestoWorker>.Instance) { WriteSeatGate = () => true };
        worker.StartAsync(CancellationToken.None).GetAwaiter().GetResult();
        return (worker, store);
    }

    /// <summary>
    /// Defines six variables: four read-only ones that match Outputs, and the writable Open and
    /// Setpoint for the write test. Count holds 70000, which is beyond a 16-bit range, so reading
    /// it back intact shows DINT is carried in full.
    /// </summary>
    private static RscDeviceStandIn Device(bool tls = false)
    {
        var device = new RscDeviceStandIn(tls);
        device.Add(Root + "V1.Pressure", "REAL", 2.5f);
        device.Add(Root + "V1.Count", "DINT", 70000);
        device.Add(Root + "V1.Ready", "BOOL", true);
        device.Add(Root + "V1.Label", "STRING", "Valve A");
        device.Add(Root + "V1.Open", "BOOL", false, writable: true);
        device.Add(Root + "V1.Setpoint", "INT", (short)0, writable: true);
        return device;
    }

    /// <summary>
    /// Three signals leave the type empty so the worker derives it from the data type. Label names
    /// OutString explicitly.
    /// </summary>
    private static readonly (string, string, string, string)[] Outputs =
    [
        ("Pressure", Root + "V1.Pressure", "REAL", ""),
        ("Count", Root + "V1.Count", "DINT", ""),
        ("Ready", Root + "V1.Ready", "BOOL", ""),
        ("Label", Root + "V1.Label", "STRING", "OutString"),
    ];

    [Fact]
    public async Task Subscription_DeviceValuesArriveTypedUnderTheirSignalNames()
    {
        await using var device = Device();
        var (worker, store) = Start(Config(device, Festo(device), false, Outputs));
        try
        {
            // Label and Count together mark the first delivered read, STRING and DINT both
            // included.
            await Until(() => Equals(store.Get("Label"), "Valve A") && Equals(store.Get("Count"), 70000), "the first subscription read");
            Assert.Equal(2.5f, store.Get("Pressure"));
            Assert.Equal(true, store.Get("Ready"));
            // REAL, DINT and BOOL with no explicit type become Outfloat, Outint and Outbool.
            Assert.Equal("Outfloat", store.GetType("Pressure"));
            Assert.Equal("Outint", store.GetType("Count"));
            Assert.Equal("Outbool", store.GetType("Ready"));
            // Only one kind was created, because the device accepted the first kind tried.
            Assert.Equal(["HighPerformance"], device.CreatedKinds);
            Assert.Equal(0, device.DirectReads);   // the subscription delivers, nothing is polled

            device.Set(Root + "V1.Count", -5);
            await Until(() => Equals(store.Get("Count"), -5), "the changed value");
        }
        finally { await worker.StopAsync(CancellationToken.None); }
    }

    /// <summary>
    /// offered is the set of subscription kinds the device accepts, given as ints and cast back to
    /// RscSubscriptionKind.
    /// </summary>
    [Theory]
    [InlineData(new[] { (int)RscSubscriptionKind.DirectRead }, false)]   // HighPerformance refused -> DirectRead
    [InlineData(new int[0], true)]                                      // no subscription at all -> polling
    public async Task Subscription_FallsBackToDirectReadThenToPolling(int[] offered, bool polled)
    {
        await using var device = Device();
        // The device's accepted kinds are replaced before the worker starts, so the very first
        // subscription attempt sees them.
        device.SubscriptionKinds.Clear();
        device.SubscriptionKinds.UnionWith(offered.Select(k => (RscSubscriptionKind)k));
        var (worker, store) = Start(Config(device, Festo(device), false, Outputs));
        try
        {
            await Until(() => Equals(store.Get("Count"), 70000), "the first read");
            device.Set(Root + "V1.Pressure", 7.25f);
            await Until(() => Equals(store.Get("Pressure"), 7.25f), "the changed value");
            // CreatedKinds records refused attempts too, so both cases list HighPerformance then
            // DirectRead. Only the empty set falls through to polling, which shows up as direct
            // reads.
            Assert.Equal(["HighPerformance", "DirectRead"], device.CreatedKinds);
            Assert.Equal(polled, device.DirectReads > 0);
        }
        finally { await worker.StopAsync(CancellationToken.None); }
    }

    /// <summary>
    /// Count is included among the inputs as a read signal so the tests can tell when the first
    /// read has arrived.
    /// </summary>
    [Fact]
    public async Task Write_StoreWritesReachTheDeviceInOneBatchOnlyWithAllowWebToPlcAndTheSeat()
    {
        (string, string, string, string)[] inputs =
        [
            ("Open", Root + "V1.Open", "BOOL", "Inbool"),
            ("Setpoint", Root + "V1.Setpoint", "INT", "Inint"),
            ("Count", Root + "V1.Count", "DINT", ""),
        ];
        await using var device = Device();
        var (worker, store) = Start(Config(device, Festo(device), true, inputs));
        try
        {
            await Until(() => worker.Status == WorkerStatus.Connected && Equals(store.Get("Count"), 70000), "the connect");
            // The write counter is recorded here, because the two store writes are judged by the
            // difference.
            var writes = device.Writes;
            store.Set("Open", true);
            store.Set("Setpoint", 1200);
            await Until(() => Equals(device.Get(Root + "V1.Open"), true) && Equals(device.Get(Root + "V1.Setpoint"), (short)1200), "the writes");
            // One or two write requests are accepted: both values may go out in one batch or in
            // consecutive cycles.
            Assert.InRange(device.Writes - writes, 1, 2);
        }
        finally { await worker.StopAsync(CancellationToken.None); }

        // Without AllowWebToPlc the queued write is discarded, never sent.
        await using var locked = Device();
        (worker, store) = Start(Config(locked, Festo(locked), false, inputs));
        try
        {
            await Until(() => worker.Status == WorkerStatus.Connected && Equals(store.Get("Count"), 70000), "the connect");
            store.Set("Open", true);
            // A dropped write gives nothing to wait for. 200 ms covers about ten 20 ms update
            // cycles in which a write could have gone out.
            await Task.Delay(200);
            Assert.Equal(false, locked.Get(Root + "V1.Open"));
            // Writes counts the requests the device received, so zero proves nothing was sent.
            Assert.Equal(0, locked.Writes);
        }
        finally { await worker.StopAsync(CancellationToken.None); }
    }

    [Fact]
    public async Task BadAddress_IsRejectedWhileTheOtherSignalsKeepFlowing()
    {
        await using var device = Device();
        var (worker, store) = Start(Config(device, Festo(device), false,
            ("Count", Root + "V1.Count", "DINT", ""), ("Ghost", Root + "V9.Missing", "DINT", "")));
        try
        {
            await Until(() => Equals(store.Get("Count"), 70000), "the good signal");
            // Ghost holds 0 in the store while the good signal updates and the worker stays
            // connected.
            Assert.Equal(0, store.Get("Ghost"));
            Assert.Equal(WorkerStatus.Connected, worker.Status);
        }
        finally { await worker.StopAsync(CancellationToken.None); }
    }

    [Fact]
    public async Task LostDevice_LeadsToReconnectAndALoginOfItsOwn()
    {
        await using var device = Device();
        var (worker, store) = Start(Config(device, Festo(device), false, Outputs));
        try
        {
            await Until(() => Equals(store.Get("Count"), 70000), "the first read");
            // DropConnections cuts the session from the device side.
            device.DropConnections();
            await Until(() => worker.Status != WorkerStatus.Connected, "the lost connection");
            // Logins reaching 2 shows the reconnect logged in again instead of reusing the old
            // session.
            await Until(() => worker.Status == WorkerStatus.Connected && device.Logins == 2, "the reconnect after the back-off");
            device.Set(Root + "V1.Count", 9);
            // A value changed after the reconnect proves the new session delivers data.
            await Until(() => Equals(store.Get("Count"), 9), "values over the new session");
        }
        finally { await worker.StopAsync(CancellationToken.None); }
    }

    [Fact]
    public async Task Login_WrongPasswordFailsTheConnectWithoutShowingThePassword()
    {
        await using var device = Device();
        var (worker, _) = Start(Config(device, Festo(device, password: "hunter22"), false, Outputs));
        try
        {
            await Until(() => worker.Status == WorkerStatus.Error, "the refused login");
            // LastError names the failure kind but never the password that was sent.
            Assert.Contains("InvalidCredentials", worker.LastError);
            Assert.DoesNotContain("hunter22", worker.LastError);
            // The device counts only accepted logins, so a refused one leaves the count at 0.
            Assert.Equal(0, device.Logins);
        }
        finally { await worker.StopAsync(CancellationToken.None); }
    }

    [Fact]
    public async Task Tls_AssociationRunsEncryptedAndRefusesAnUntrustedCertificateWhenValidating()
    {
        await using var device = Device(tls: true);
        var (worker, store) = Start(Config(device, Festo(device, tls: true), false, Outputs));
        // Without validation the device's certificate is accepted and values arrive over the
        // encrypted link.
        try { await Until(() => Equals(store.Get("Count"), 70000), "a value over TLS"); }
        finally { await worker.StopAsync(CancellationToken.None); }

        (worker, _) = Start(Config(device, Festo(device, tls: true, validate: true), false, Outputs));
        try
        {
            // The same device and certificate are used, but with validation on the connect fails,
            // so the validating side does not accept this certificate.
            await Until(() => worker.Status == WorkerStatus.Error, "the refused certificate");
            Assert.Contains("certificate validation failed", worker.LastError);
        }
        finally { await worker.StopAsync(CancellationToken.None); }
    }

    [Fact]
    public async Task Discovery_BrowsesTheTreeAndMapsSupportedTypes()
    {
        await using var device = Device();
        // TIME maps to no signal type, so discovery skips it.
        device.Add(Root + "V1.Raw", "TIME", 0);   // no signal type for TIME: skipped
        // This worker is never started and has no signals; discovery connects on its own.
        var worker = new FestoWorker(Config(device, Festo(device), false),
            new SignalStore(NullLogger<SignalStore>.Instance, () => 1000), NullLogger<FestoWorker>.Instance);
        var found = await worker.DiscoverAsync(CancellationToken.None);
        // The expected names are in alphabetical order, not the order in which Device added them.
        Assert.Equal(
            [Root + "V1.Count", Root + "V1.Label", Root + "V1.Open", Root + "V1.Pressure", Root + "V1.Ready", Root + "V1.Setpoint"],
            found.Select(s => s.Name));
        var pressure = found.Single(s => s.Name.EndsWith("Pressure"));
        // DisplayName is the last path segment, DataType is the device type in lower case, and
        // ProtocolAddress is the full path.
        Assert.Equal(("Pressure", "real", Root + "V1.Pressure"), (pressure.DisplayName, pressure.DataType, pressure.ProtocolAddress));
        Assert.Equal("int", found.Single(s => s.Name.EndsWith("Setpoint")).DataType);
    }

    [Fact]
    public async Task Codec_FramesRoundTripAndACorruptHeaderIsRefused()
    {
        // Builds an invoke frame for provider 0x10, service 2 and the DataAccess.Write method. It
        // carries a string array and a secure string under security token 0xCAFE.
        var bytes = RscFrameWriter.Invoke(0x10, 2, RscMethodHandles.DataAccess.Write, w =>
        {
            w.Write(RscServices.Strings(["a", "b.c"]));
            w.WriteSecureString("pw");
        }, securityToken: 0xCAFE);
        var frame = await RscFrameReader.ReadAsync(new MemoryStream(bytes));
        // DataAccess.Write reads back as method handle 4, and the token comes back intact.
        Assert.Equal((RscCommandType.InvokeRequest, (ushort)0x10, (ushort)2, (ushort)4, 0xCAFEu),
            (frame.Header.CommandType, frame.Header.ServiceProviderHandle, frame.Header.ServiceHandle, frame.Header.MethodHandle, frame.SecurityToken!.Value));
        Assert.Equal(["a", "b.c"], frame.Values[0].Items!.Select(v => (string)v.Value!));
        // The secure string reads back as Rs.SecureStringMask, not as its text.
        Assert.Equal(Rs.SecureStringMask, frame.Values[1].ToClrValue());

        // A service lookup frame keeps both the service name and the provider handle.
        var lookup = await RscFrameReader.ReadAsync(new MemoryStream(
            RscFrameWriter.ServiceLookup(RscCommandType.GetServiceExtRequest, "dataAccess", provider: 7)));
        Assert.Equal(("dataAccess", (ushort?)7), (lookup.ServiceName, lookup.ProviderHandle));

        // An error frame is surfaced as an RscRemoteException that carries the error text.
        var error = await RscFrameReader.ReadAsync(new MemoryStream(RscFrameWriter.Error(0x2000_0008u, "read only")));
        Assert.Equal("read only", Assert.IsType<RscRemoteException>(error.Error).Message);

        // A minimal invoke frame with no payload, which is corrupted before it is read.
        bytes = RscFrameWriter.Invoke(1, 1, 1);
        bytes[8] ^= 1;   // a flipped handle bit breaks the header checksum
        await Assert.ThrowsAsync<RscProtocolException>(async () => await RscFrameReader.ReadAsync(new MemoryStream(bytes)));
    }

    [Fact]
    public void ReadOrder_MapsReadBackNamesBySubscribedAddressNotByIndex()
    {
        // The arguments are the addresses in read-back order, the configured addresses, and their
        // signal names. Matching ignores case and the Root prefix. The first address finds
        // Arp.Plc.Eclr/V1.B and yields SigB. V1.A finds V1.a and yields SigA. V1.unknown matches
        // nothing and yields null.
        var order = FestoReadOrder.Remap(
            ["Arp.Plc.Eclr/V1.b", "V1.A", "Arp.Plc.Eclr/V1.unknown"],
            ["V1.a", "Arp.Plc.Eclr/V1.B"],
            ["SigA", "SigB"]);
        Assert.Equal(["SigB", "SigA", null], order);
    }

    /// <summary>The FestoRscHost stand-in copied beside the test assembly, made executable.</summary>
    private static string HostStandIn()
    {
        // FileName is the path of the executable the client will start.
        var exe = FestoRscHostClient.DefaultStartInfo().FileName;
        // Off Windows the file needs execute bits to be started as a process. The bits are added
        // to whatever mode it already has.
        if (!OperatingSystem.IsWindows())
            File.SetUnixFileMode(exe, File.GetUnixFileMode(exe) | UnixFileMode.UserExecute | UnixFileMode.GroupExecute | UnixFileMode.OtherExecute);
        return exe;
    }

    [Fact]
    public async Task SelfTest_RunsTheHostWithTheFlagAndRelaysItsReportAndExitCode()
    {
        var exe = HostStandIn();
        var output = new StringWriter();
        var error = new StringWriter();
        // Expects exit code 0, with a report on output that opens with the host's path and
        // contains the ok line.
        Assert.Equal(0, await FestoSelfTest.RunAsync(output, error));
        Assert.StartsWith(exe, output.ToString());
        Assert.Contains("FestoRscHost self-test: ok", output.ToString());

        // A missing host executable is reported, with exit code 2.
        var empty = Directory.CreateTempSubdirectory().FullName;
        var configuration = new ConfigurationBuilder().AddInMemoryCollection(
            new Dictionary<string, string?> { [ConverterTools.DirectoryKey(Names.EnvFestoRscHostPath)] = empty }).Build();
        // Resolving start info for a directory without the executable throws, and the message
        // names the full expected path.
        var missing = Assert.Throws<FestoHostException>(() => FestoRscHostClient.DefaultStartInfo(configuration));
        Assert.Contains(Path.Combine(empty, Names.FestoRscHostExe), missing.Message);
    }

    [Fact]
    public async Task HostClient_RequestsRoundTripRemoteErrorsCarryDetailsAndAnExitIsReportedRedacted()
    {
        HostStandIn();
        using var client = new FestoRscHostClient(NullLogger.Instance);
        // Start launches the host process, and the requests below run over it.
        client.Start();   // no job object off Windows
        // A connect request returns the endpoint as host:port.
        var connected = await client.RequestAsync(Names.OpConnect,
            new JObject { ["host"] = "127.0.0.1", ["port"] = 41100, ["user"] = "admin", ["password"] = "pw-42x" });
        Assert.Equal("127.0.0.1:41100", (string?)connected["endpoint"]);

        // A host-side argument error arrives as FestoRscException. It keeps the remote exception's
        // type name, and its message is prefixed with the operation name.
        var refused = await Assert.ThrowsAsync<FestoRscException>(() => client.RequestAsync(Names.OpConnect, new JObject { ["host"] = "h", ["port"] = 0 }));
        Assert.Equal("System.ArgumentException", refused.RemoteTypeName);
        Assert.StartsWith("connect: connect needs a host", refused.Message);

        // Asking the host to exit with code 3 makes the request fail with FestoHostException.
        var exited = await Assert.ThrowsAsync<FestoHostException>(() => client.RequestAsync("exit", new JObject { ["code"] = 3 }));
        Assert.Contains("exit: FestoRscHost exited (exit code 3)", exited.Message);
        // The message quotes the host's stderr tail, in which the password from the earlier
        // connect appears masked.
        Assert.Contains("password=***", exited.Message);   // the host's stderr tail, password redacted
        Assert.DoesNotContain("pw-42x", exited.Message);
        // After the exit, the client reports that the host is no longer alive.
        Assert.False(client.IsAlive);
    }
}

/*
 * Checks how WorkerManager starts, reloads, admits and stops protocol workers that come from the
 * interface configuration. One test runs the full GatewayHost, where the missing licence keeps
 * workers from starting. The others use Rig, which writes a temporary configuration file, loads it
 * into a ConfigStore and starts a WorkerManager on it. Each change goes through
 * ConfigStore.UpdateAsync, and the tests then compare LastRestartReasons and worker instances
 * before and after. UDP cases use loopback UdpClient peers; the other cases inject StubWorker
 * through WorkerFactoryForTest, and its teardown can be held open to force a stop timeout.
 */
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using dalnebex.Connect.Config;
using dalnebex.Connect.Core;
using dalnebex.Connect.Protocols.TwinCat;
using dalnebex.Connect.Protocols.Udp;
using dalnebex.Connect.Workers;
using dalnebex.Tests.Core;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Xunit;
using static dalnebex.Tests.Core.Wait;

namespace dalnebex.Tests.Runtime;

/// <summary>
/// Worker lifecycle from the configuration. Through the composed host the missing licence refuses
/// every worker; behind that check a <see cref="WorkerManager"/> built as <c>Program</c> builds it
/// (without a LicenseService) runs real UDP workers against loopback peers.
/// </summary>
[Collection(GatewayCollection.Name)]
public class WorkerLifecycleTests
{

    /// <summary>
    /// Binds loopback port 0, so the operating system picks an unused ephemeral port; the caller
    /// disposes the client.
    /// </summary>
    private static UdpClient Peer() => new(new IPEndPoint(IPAddress.Loopback, 0));
    /// <summary>
    /// Reads back the port that was actually assigned; the endpoint is set once the socket is
    /// bound, hence the null-forgiving operator.
    /// </summary>
    private static int Port(UdpClient c) => ((IPEndPoint)c.Client.LocalEndPoint!).Port;
    /// <summary>
    /// Returns a port number that was just bound and released when the using scope ends, so a
    /// worker can bind it afterwards.
    /// </summary>
    private static int FreePort() { using var p = Peer(); return Port(p); }

    private static string Udp(string id, int localPort, int remotePort, string signal) => $$"""
        { "id": "{{id}}", "type": "UDP", "enabled": true, "updateCycleMs": 10, "reconnectDelaySec": 1,
          "udp": { "localBindAddress": "127.0.0.1", "localPort": {{localPort}}, "remoteHost": "127.0.0.1", "remotePort": {{remotePort}} },
          "signals": [ { "name": "{{signal}}", "protocolAddress": "0:INT" } ] }
        """;

    /// <summary>
    /// Builds an MQTT-typed entry with the given number of signals, named id.s0, id.s1 and so on;
    /// Stub("big", 3) yields big.s0 to big.s2. With a factory the type matters only to the
    /// allow-list case, whose list holds only UDP.
    /// </summary>
    private static string Stub(string id, int signals = 1, bool enabled = true) => $$"""
        { "id": "{{id}}", "type": "MQTT", "enabled": {{(enabled ? "true" : "false")}},
          "signals": [ {{string.Join(",", Enumerable.Range(0, signals).Select(n => $$"""{ "name": "{{id}}.s{{n}}", "protocolAddress": "x" }"""))}} ] }
        """;

    /// <summary>The manager and its stores, as Program composes them but without a LicenseService.</summary>
    private sealed class Rig : IAsyncDisposable
    {
        public required string Root { get; init; }
        public required ConfigStore Config { get; init; }
        public required SignalStore Store { get; init; }
        public required WorkerManager Manager { get; init; }
        public required List<string> Log { get; init; }

        /// <summary>
        /// Writes the file, loads the ConfigStore, and only then starts the manager, so the
        /// interfaces are already there when StartAsync runs. The caller owns the returned Rig and
        /// must dispose it to stop workers and delete the directory.
        /// </summary>
        public static async Task<Rig> StartAsync(string interfacesJson, int signalLimit = 1000,
            InterfaceAllowList? allowList = null, Func<InterfaceConfig, WorkerBase?>? factory = null,
            string extraJson = "", int stopTimeoutSeconds = 30)
        {
            var root = Directory.CreateTempSubdirectory("dalnebex-wm-").FullName;
            var path = Path.Combine(root, ConfigStore.ConfigFileName);
            // extraJson is placed before "interfaces", so it must carry its own trailing comma, as
            // the document-lease case does.
            await File.WriteAllTextAsync(path, $$"""{ {{extraJson}} "interfaces": [ {{interfacesJson}} ] }""");
            var log = new List<string>();
            // Every logger from this factory, including the manager's, appends to the same list,
            // which the quarantine test searches for its timeout message.
            var loggerFactory = LoggerFactory.Create(b => b.AddProvider(new ListLoggerProvider(log)));
            var config = new ConfigStore(NullLogger<ConfigStore>.Instance, path, allowList: allowList);
            await config.LoadAsync();
            // The limit is passed as a delegate, so the store reads it whenever it calls the
            // delegate rather than taking a copy once.
            var store = new SignalStore(NullLogger<SignalStore>.Instance, () => signalLimit);
            var settings = new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string?>
            {
                ["Connect:WorkerStopTimeoutSeconds"] = stopTimeoutSeconds.ToString(),
            }).Build();
            // A null factory keeps the manager's own worker construction, which is how the UDP
            // test gets a real UdpWorker.
            var manager = new WorkerManager(config, store, new TcpRouterService(), loggerFactory,
                loggerFactory.CreateLogger<WorkerManager>(), licenseService: null, allowList: allowList,
                writeGateStats: new WriteGateStats(), configuration: settings)
            {
                WorkerFactoryForTest = factory,
            };
            await manager.StartAsync(CancellationToken.None);
            return new Rig { Root = root, Config = config, Store = store, Manager = manager, Log = log };
        }

        /// <summary>
        /// Stops the manager before deleting its directory; an IOException from the delete is
        /// swallowed so cleanup cannot fail the test.
        /// </summary>
        public async ValueTask DisposeAsync()
        {
            await Manager.StopAsync(CancellationToken.None);
            try { Directory.Delete(Root, true); } catch (IOException) { }
        }
    }

    /// <summary>
    /// Collects formatted messages from every category into one shared list; scopes are ignored and
    /// every level is enabled.
    /// </summary>
    private sealed class ListLoggerProvider(List<string> sink) : ILoggerProvider
    {
        public ILogger CreateLogger(string categoryName) => new ListLogger(sink);
        public void Dispose() { }

        private sealed class ListLogger(List<string> sink) : ILogger
        {
            public IDisposable? BeginScope<TState>(TState state) where TState : notnull => null;
            public bool IsEnabled(LogLevel logLevel) => true;
            public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception? exception,
                Func<TState, Exception?, string> formatter)
            {
                // Workers log from their own tasks, so additions are serialised on the list
                // itself.
                lock (sink) sink.Add(formatter(state, exception));
            }
        }
    }

    /// <summary>A worker with no device: connects at once; its teardown can be held open.</summary>
    private sealed class StubWorker(InterfaceConfig config) : WorkerBase(NullLogger.Instance)
    {
        public InterfaceConfig Config { get; } = config;
        /// <summary>
        /// RunContinuationsAsynchronously keeps the manager's continuation off the test thread when
        /// the test calls SetResult.
        /// </summary>
        public TaskCompletionSource HoldTeardown { get; } = new(TaskCreationOptions.RunContinuationsAsynchronously);
        public bool HoldsTeardown { get; init; }
        public override string WorkerName => "stub:" + Config.Id;
        protected override Task ConnectAsync(CancellationToken ct) => Task.CompletedTask;
        /// <summary>
        /// Idles in 10 ms steps until its token is cancelled, so the worker stays connected and
        /// does nothing else.
        /// </summary>
        protected override Task ProcessAsync(CancellationToken ct) => Task.Delay(10, ct);
        /// <summary>
        /// With HoldsTeardown set, disconnecting waits on HoldTeardown, so a stop cannot finish
        /// until the test completes that task.
        /// </summary>
        protected override Task DisconnectAsync() => HoldsTeardown ? HoldTeardown.Task : Task.CompletedTask;
    }

    // ---- job 1 through the composed host: no licence, no workers, and the log says why ----

    [Fact]
    public async Task Host_WithoutLicence_LeavesAConfiguredInterfaceUnstarted_AndLogsWhy()
    {
        // Reproduces the layout the host reads, config/connect-config.json under the root.
        var root = Directory.CreateTempSubdirectory("dalnebex-").FullName;
        Directory.CreateDirectory(Path.Combine(root, "config"));
        using var peer = Peer();
        await File.WriteAllTextAsync(Path.Combine(root, "config", "connect-config.json"),
            $$"""{ "interfaces": [ {{Udp("udp1", FreePort(), Port(peer), "count")}} ] }""");

        // No licence is supplied, so the host logs the refusal at start and registers no workers.
        await using var host = await GatewayHost.StartAsync(root);
        var logged = host.Service<LogBuffer>().Snapshot().Select(e => e.Message).ToList();
        Assert.Contains(logged, m => m.Contains("Gateway license is invalid; no protocol workers started"));
        Assert.False(host.Service<WorkerManager>().IsActive("udp1"));

        var status = JsonDocument.Parse(await host.Client.GetStringAsync("/api/status")).RootElement;
        var iface = Assert.Single(status.GetProperty("interfaces").EnumerateArray());
        Assert.Equal("udp1", iface.GetProperty("id").GetString());
        // An interface that was never started is reported with status "Disabled".
        Assert.Equal("Disabled", iface.GetProperty("status").GetString());

        // a config change does not start it either
        await host.Service<ConfigStore>().UpdateAsync(c => c.Interfaces[0].UpdateCycleMs = 20);
        Assert.False(host.Service<WorkerManager>().IsActive("udp1"));
    }

    // ---- job 1 behind the licence check: a real UDP worker starts, reloads alone, stops ----

    [Fact]
    public async Task Udp_StartsFromTheConfiguration_ReloadsOnlyTheChangedInterface_AndStops()
    {
        using var peerA = Peer();
        using var peerB = Peer();
        var portA = FreePort();
        var portB = FreePort();
        // Two interfaces, each on its own free local port and each sending to its own peer, so
        // that later a change to one can be seen leaving the other alone.
        await using var rig = await Rig.StartAsync(
            Udp("udpA", portA, Port(peerA), "a") + "," + Udp("udpB", portB, Port(peerB), "b"));
        var m = rig.Manager;
        // Until polls the condition; its text names what the test was waiting for if the wait
        // times out.
        await Until(() => m.GetWorker("udpA")?.Status == WorkerStatus.Connected
                          && m.GetWorker("udpB")?.Status == WorkerStatus.Connected, "both workers to bind");
        Assert.IsType<UdpWorker>(m.GetWorker("udpA"));

        // Sends the 4 bytes of the int 7 to udpA's local port. The store returns the value boxed,
        // so 7.Equals compares by value.
        await peerA.SendAsync(BitConverter.GetBytes(7), new IPEndPoint(IPAddress.Loopback, portA));
        await Until(() => 7.Equals(rig.Store.Get("a")), "the datagram on udpA");

        // move udpA to another local port: only udpA restarts
        var workerA = m.GetWorker("udpA");
        var workerB = m.GetWorker("udpB");
        var newPortA = FreePort();
        // Only udpA's LocalPort changes, so udpA is the only key in the restart reasons and udpB
        // keeps its worker instance.
        await rig.Config.UpdateAsync(c => c.Interfaces.Single(i => i.Id == "udpA").Udp!.LocalPort = newPortA);
        Assert.Equal(["udpA"], m.LastRestartReasons.Keys);
        Assert.Equal("definition changed", m.LastRestartReasons["udpA"]);
        Assert.Same(workerB, m.GetWorker("udpB"));
        Assert.NotSame(workerA, m.GetWorker("udpA"));
        // The replaced worker is already Stopped when UpdateAsync returns, so its old port has
        // been closed before the new one is bound.
        Assert.Equal(WorkerStatus.Stopped, workerA!.Status);
        await Until(() => m.GetWorker("udpA")?.Status == WorkerStatus.Connected, "udpA to bind again");
        await peerA.SendAsync(BitConverter.GetBytes(8), new IPEndPoint(IPAddress.Loopback, newPortA));
        await Until(() => 8.Equals(rig.Store.Get("a")), "the datagram on the new port");
        Assert.Equal(WorkerStatus.Connected, workerB!.Status);

        // Stopping the manager directly, before Rig disposal, lets the test check the outcome and
        // each worker's final state.
        var outcome = await m.StopAsync(CancellationToken.None);
        Assert.True(outcome.IsAllStopped);
        Assert.False(m.IsActive("udpA"));
        Assert.False(m.IsActive("udpB"));
        Assert.Equal(WorkerStatus.Stopped, workerB.Status);
    }

    // ---- the rules the lifecycle rests on ----

    [Fact]
    public async Task Reload_ComputesTheAffectedSet_AddedRemovedDisabledAndUnchanged()
    {
        // Records every worker the factory builds; the list is locked because the manager may call
        // the factory from more than one task.
        var made = new List<StubWorker>();
        await using var rig = await Rig.StartAsync(Stub("one") + "," + Stub("two") + "," + Stub("off", enabled: false),
            factory: c => { var w = new StubWorker(c); lock (made) made.Add(w); return w; });
        var m = rig.Manager;
        Assert.True(m.IsActive("one") && m.IsActive("two"));
        Assert.False(m.IsActive("off"));
        var two = m.GetWorker("two");

        // One change removes "one" and enables "off". Only "off" is started, so it is the only
        // restart reason; a removal stops the worker without being listed.
        await rig.Config.UpdateAsync(c =>
        {
            c.Interfaces.RemoveAll(i => i.Id == "one");
            c.Interfaces.Single(i => i.Id == "off").Enabled = true;
        });
        Assert.False(m.IsActive("one"));
        Assert.True(m.IsActive("off"));
        Assert.Same(two, m.GetWorker("two"));
        Assert.Equal(["off"], m.LastRestartReasons.Keys);

        // the same content written again restarts nothing
        await rig.Config.UpdateAsync(_ => { });
        Assert.Empty(m.LastRestartReasons);
        Assert.Same(two, m.GetWorker("two"));
        // Three workers in total: "one" and "two" at start, then "off". The no-op update built
        // none.
        Assert.Equal(3, made.Count);
    }

    [Fact]
    public async Task Admission_AllowListAndDocumentLeaseAndSignalLimitKeepWorkersFromStarting()
    {
        // allow-list: a type outside the delivery list is skipped
        var allowList = InterfaceAllowList.FromConfiguration(new ConfigurationBuilder()
            .AddInMemoryCollection(new Dictionary<string, string?> { [InterfaceAllowList.Key + ":0"] = "UDP" }).Build());
        // The allow list admits only UDP, so the MQTT-typed stub is never started.
        await using (var rig = await Rig.StartAsync(Stub("mq"), allowList: allowList, factory: c => new StubWorker(c)))
        {
            Assert.Equal(InterfaceTypeAdmission.NotAllowedInDelivery, rig.Manager.GetInterfaceTypeAdmission("MQTT"));
            // "udp" in lower case is Allowed although the list holds "UDP", so the type comparison
            // ignores case.
            Assert.Equal(InterfaceTypeAdmission.Allowed, rig.Manager.GetInterfaceTypeAdmission("udp"));
            Assert.False(rig.Manager.IsActive("mq"));
        }

        // document lease: a configuration bound to a web document starts nothing while no lease holds it
        await using (var rig = await Rig.StartAsync(Stub("doc"), factory: c => new StubWorker(c),
            extraJson: """ "webDocument": { "projectId": "p", "documentId": "d" }, """))
        {
            Assert.False(rig.Manager.IsActive("doc"));
            // Even an explicit call to start document workers starts nothing while no lease holds
            // the document.
            await rig.Manager.StartDocumentWorkersAsync();
            Assert.False(rig.Manager.IsActive("doc"));
        }

        // ... and binding a running configuration to a document stops its workers
        await using (var rig = await Rig.StartAsync(Stub("doc"), factory: c => new StubWorker(c)))
        {
            Assert.True(rig.Manager.IsActive("doc"));
            // Setting WebDocument on a running configuration stops its workers as part of the
            // update.
            await rig.Config.UpdateAsync(c => c.WebDocument = new DocumentKey("p", "d"));
            Assert.False(rig.Manager.IsActive("doc"));
        }

        // signal limit: the interface over the limit is registered but not started, and is admitted again after a change
        await using (var rig = await Rig.StartAsync(Stub("small", 2) + "," + Stub("big", 3), signalLimit: 4,
            factory: c => new StubWorker(c)))
        {
            var m = rig.Manager;
            await Until(() => m.GetWorker("small")?.Status == WorkerStatus.Connected, "the admitted worker");
            // small has 2 signals and big has 3. Admitting small uses 2; big would bring the total
            // to 5, above the limit of 4, so big stays registered with status SignalLimitExceeded.
            Assert.Equal(WorkerStatus.SignalLimitExceeded, m.GetWorker("big")!.Status);
            Assert.Contains("signal limit reached (4)", m.GetWorker("big")!.LastError);

            // Removing one of small's signals leaves 1 + 3 = 4, within the limit, so big is
            // retried with reason "signal-limit-retry".
            await rig.Config.UpdateAsync(c => c.Interfaces.Single(i => i.Id == "small").Signals.RemoveAt(1));
            Assert.Equal("signal-limit-retry", m.LastRestartReasons["big"]);
            await Until(() => m.GetWorker("big")?.Status == WorkerStatus.Connected, "the retried worker");
        }
    }

    [Fact]
    public async Task Stop_PastTheDeadline_QuarantinesTheWorker_AndRecoversOnceItEnds()
    {
        var made = new List<StubWorker>();
        // With a 1 s stop deadline, only the first worker built holds its teardown (made.Count is
        // 0 then); every later worker tears down at once.
        await using var rig = await Rig.StartAsync(Stub("slow"), stopTimeoutSeconds: 1,
            factory: c => { var w = new StubWorker(c) { HoldsTeardown = made.Count == 0 }; lock (made) made.Add(w); return w; });
        var m = rig.Manager;
        await Until(() => m.GetWorker("slow")?.Status == WorkerStatus.Connected, "the worker");
        var first = made[0];

        // The held teardown outlives the 1 s deadline, so "slow" is reported quiesced, its worker
        // is quarantined and kept registered in the Error state, and the timeout is logged.
        var restart = await m.TryRestartInterfacesAsync(["slow"], restart: true);
        Assert.Equal(["slow"], restart.Quiesced);
        Assert.True(first.IsQuarantined);
        Assert.Same(first, m.GetWorker("slow"));
        Assert.Equal(WorkerStatus.Error, first.Status);
        Assert.Contains(rig.Log, l => l.Contains("did not stop within 1s"));

        // while quarantined a further restart is refused
        Assert.Equal(["slow"], (await m.TryRestartInterfacesAsync(["slow"], restart: true)).Quiesced);

        // Completing the teardown lets quarantine recovery run; the test waits for it for up to 15
        // s, then for a new worker that reaches Connected.
        first.HoldTeardown.SetResult();
        await m.QuarantineRecoveryForTest.WaitAsync(TimeSpan.FromSeconds(15));
        await Until(() => m.GetWorker("slow") is { Status: WorkerStatus.Connected } w && !ReferenceEquals(w, first),
            "the recovered worker");
        // Exactly two workers were built: the quarantined one and its replacement. The refused
        // restart built none.
        Assert.Equal(2, made.Count);
    }
}

/*
 * Tests PlcSimAdvancedWorker against an in-memory simulated CPU runtime, loaded from an API
 * assembly built beside the tests under the expected file name. The first test starts the worker
 * with the real locator and bridge. It checks reads into the SignalStore, writes back onto the
 * CPU, issue reporting and data block filtering. The second test checks the locator's path and
 * version choice on temporary directories. The third replaces the API factory and clock to see how
 * the read performance level sets each cycle's wait.
 */
using dalnebex.Connect.Config;
using dalnebex.Connect.Core;
using dalnebex.Connect.Protocols.PlcSimAdvanced;
using dalnebex.Connect.Workers;
using Microsoft.Extensions.Logging.Abstractions;
using Newtonsoft.Json;
using Siemens.Simatic.Simulation.Runtime;
using Xunit;
using static dalnebex.Tests.Core.Wait;

namespace dalnebex.Tests.Workers;

/// <summary>The plcsim-advanced job (PlcSimAdvancedWorker) through the real API bridge against the in-memory runtime stand-in.</summary>
public class PlcSimAdvancedWorkerTests
{
    /// <summary>The runtime API stand-in assembly, built beside the tests under the vendor's file name.</summary>
    private static readonly string ApiDll = Path.Combine(AppContext.BaseDirectory, PlcSimAdvApiBridgeContract.ApiFileName);

    /// <summary>
    /// Builds the config as an anonymous object and round-trips it through JSON. ensureRunning and
    /// the DB1 filter drive the first test's checks, and apiPathOverride points the locator at the
    /// test assembly.
    /// </summary>
    private static InterfaceConfig Config(string instance, params (string Name, string Address)[] signals)
    {
        var json = JsonConvert.SerializeObject(new
        {
            id = "plcsim1",
            type = "plcsim-advanced",
            updateCycleMs = 50,
            reconnectDelaySec = 1,
            allowWebToPlc = true,
            plcSimAdvanced = new { instanceName = instance, ensureRunning = true, dataBlockFilter = "DB1", apiPathOverride = ApiDll },
            signals = signals.Select(s => new { name = s.Name, protocolAddress = s.Address }),
        });
        // Replace makes collections set up in InterfaceConfig take the JSON values instead of
        // being appended to.
        return JsonConvert.DeserializeObject<InterfaceConfig>(json,
            new JsonSerializerSettings { ObjectCreationHandling = ObjectCreationHandling.Replace })!;
    }

    /// <summary>
    /// Reads one tag straight from the simulated CPU, bypassing the worker, so writes can be
    /// checked on the device. The changed flag is needed only for the ref signature.
    /// </summary>
    private static SDataValue Read(SimulatedInstance cpu, string tag)
    {
        var a = new[] { new SDataValueByNameWithCheck { Name = tag } };
        var changed = false;
        cpu.ReadSignals(ref a, ref changed);
        return a[0].DataValue;
    }

    [Fact]
    public async Task TagsAreReadAndWrittenOnTheSimulatedCpu_UnknownTagBecomesAnIssue()
    {
        // Each test registers its own instance name so the runtime instances stay apart.
        var cpu = (SimulatedInstance)SimulationRuntimeManager.RegisterInstance("T_ReadWrite");
        cpu.DefineTag("Level", EArea.Output, EPrimitiveDataType.Int16);       // Q area: the gateway reads it
        cpu.DefineTag("\"DB1\".Start", EArea.DataBlock, EPrimitiveDataType.Bool); // DB: the gateway writes it
        cpu.DefineTag("\"DB2\".Hidden", EArea.DataBlock, EPrimitiveDataType.Bool); // not in the configured DB filter
        // Typo names a tag that was never defined, so it alone becomes an issue.
        var config = Config("T_ReadWrite", ("Level", "Level"), ("Start", "\"DB1\".Start"), ("Typo", "\"DB1\".Nope"));
        var store = new SignalStore(NullLogger<SignalStore>.Instance, () => 1000);
        // No factory seam: the locator validates the configured DLL, the resolver hooks it, the bridge attaches.
        var worker = new PlcSimAdvancedWorker(config, store, NullLogger<PlcSimAdvancedWorker>.Instance)
        {
            WriteSeatGate = () => true,
            ReadPerformance = () => PerformanceLevel.High,
        };
        await worker.StartAsync(CancellationToken.None);
        try
        {
            await Until(() => worker.Status == WorkerStatus.Connected, "the attach");
            Assert.Equal(EOperatingState.Run, cpu.OperatingState); // EnsureRunning powered it on and started it

            // Writes -1234 into the Output-area tag from the CPU side, and the worker must pick it
            // up on a later cycle.
            var w = new[] { new SDataValueByName { Name = "Level", DataValue = new SDataValue { Type = EPrimitiveDataType.Int16, Int16 = -1234 } } };
            cpu.WriteSignals(ref w);
            await Until(() => Equals(store.Get("Level"), -1234), "the read");
            // Store types follow the area: the Output tag is read-only Outint, and the data block
            // tag is writable Inbool.
            Assert.Equal("Outint", store.GetType("Level"));
            Assert.Equal("Inbool", store.GetType("Start"));

            // The store write travels to "DB1".Start and is verified with a direct read.
            store.Set("Start", true);
            await Until(() => Read(cpu, "\"DB1\".Start").Bool, "the write");

            Assert.Equal(new[] { "Typo" }, worker.SignalIssues.Select(i => i.Signal).ToArray());
            Assert.DoesNotContain(cpu.TagInfos, t => t.Name == "\"DB2\".Hidden"); // only the filtered DBs were browsed
        }
        finally { await worker.StopAsync(CancellationToken.None); }
    }

    [Fact]
    public void Locator_TakesOnlyAnX64AssemblyUnderTheVendorName_AndPrefersThePinnedVersion()
    {
        // An override path to a correctly named file is accepted as given and reported with
        // version "override".
        Assert.True(SiemensApiLocator.TryLocate(ApiDll, SiemensApiLocator.PinnedVersion, out var path, out var version, out _));
        Assert.Equal(("override", ApiDll), (version, path));

        var root = Directory.CreateTempSubdirectory("plcsimadv").FullName;
        try
        {
            // The same bytes under another file name are refused.
            var wrongName = Path.Combine(root, "other.dll");
            File.Copy(ApiDll, wrongName);
            Assert.False(SiemensApiLocator.TryLocate(wrongName, "7.0", out _, out _, out var reason));
            Assert.Contains("must point at", reason);
            // The right file name over the wrong assembly identity is refused as well.
            var notTheApi = Path.Combine(root, "Siemens.Simatic.Simulation.Runtime.Api.x64.dll");
            File.Copy(typeof(PlcSimTagMap).Assembly.Location, notTheApi); // a managed DLL under another assembly name
            Assert.False(SiemensApiLocator.TryLocate(notTheApi, "7.0", out _, out _, out reason));
            Assert.Contains("is not the expected", reason);

            // Installs three versions under root\SimRT\V4.0\<version>, and root is passed to
            // TryLocate as the search base.
            foreach (var v in new[] { "6.0", "7.0", "8.0" })
            {
                var dir = Directory.CreateDirectory(Path.Combine(root, @"SimRT\V4.0", v)).FullName;
                File.Copy(ApiDll, Path.Combine(dir, "Siemens.Simatic.Simulation.Runtime.Api.x64.dll"));
            }
            Assert.True(SiemensApiLocator.TryLocate("", "6.0", out _, out version, out _, root));
            Assert.Equal("6.0", version);                       // the pinned version wins
            Assert.True(SiemensApiLocator.TryLocate("", "5.0", out _, out version, out _, root));
            Assert.Equal("7.0", version);                       // else the highest below 7.1; 8.0 is never chosen
        }
        finally { Directory.Delete(root, true); }
    }

    /// <summary>
    /// Fake clock: GetTimestamp always returns 0, so no time counts as spent. DelayAsync records
    /// the requested wait and sleeps only 1 ms, so cycles repeat quickly.
    /// </summary>
    private sealed class RecordingClock : IPlcSimClock
    {
        /// <summary>
        /// volatile because the worker loop writes it while the test thread polls it.
        /// </summary>
        public volatile int LastWaitMs = -1;
        public long GetTimestamp() => 0; // no time passes inside a cycle: the wait is the whole cycle
        public double TicksPerSecond => 1000;
        public Task DelayAsync(TimeSpan delay, CancellationToken ct) { LastWaitMs = (int)delay.TotalMilliseconds; return Task.Delay(1, ct); }
    }

    [Fact]
    public async Task PerformanceLevel_SetsTheCycleTime_ReadEachCycle()
    {
        var cpu = (SimulatedInstance)SimulationRuntimeManager.RegisterInstance("T_Performance");
        cpu.DefineTag("Level", EArea.Output, EPrimitiveDataType.Int16);
        // Captured by the ReadPerformance lambda, so a change takes effect on the next cycle's
        // read.
        var level = PerformanceLevel.Low;
        var clock = new RecordingClock();
        var store = new SignalStore(NullLogger<SignalStore>.Instance, () => 1000);
        var worker = new PlcSimAdvancedWorker(Config("T_Performance", ("Level", "Level")), store, NullLogger<PlcSimAdvancedWorker>.Instance)
        {
            ReadPerformance = () => level,
            Clock = clock,
            ApiFactory = (PlcSimAdvancedSettings s, out IPlcSimAdvApi? api, out string reason) =>
            {
                // The factory hands over a bridge directly, skipping the locator, and reports
                // success with an empty reason.
                api = new PlcSimAdvApiBridge("test");
                reason = "";
                return true;
            },
        };
        await worker.StartAsync(CancellationToken.None);
        try
        {
            // With updateCycleMs 50, Low waits 50, High waits min(50, 20) = 20 and Realtime
            // min(50, 5) = 5. The whole cycle equals the wait because the clock reports no elapsed
            // time.
            await Until(() => clock.LastWaitMs == 50, "the configured cycle at Low");
            level = PerformanceLevel.High;
            await Until(() => clock.LastWaitMs == 20, "the 20 ms cap at High");
            level = PerformanceLevel.Realtime;
            await Until(() => clock.LastWaitMs == 5, "the 5 ms cap at Realtime");
        }
        finally { await worker.StopAsync(CancellationToken.None); }
    }
}

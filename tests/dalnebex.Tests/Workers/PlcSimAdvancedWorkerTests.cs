using dalnebex.Connect.Config;
using dalnebex.Connect.Core;
using dalnebex.Connect.Protocols.PlcSimAdvanced;
using dalnebex.Connect.Workers;
using Microsoft.Extensions.Logging.Abstractions;
using Newtonsoft.Json;
using Siemens.Simatic.Simulation.Runtime;
using Xunit;

namespace dalnebex.Tests.Workers;

/// <summary>The plcsim-advanced job (PlcSimAdvancedWorker) through the real API bridge against the in-memory runtime stand-in.</summary>
public class PlcSimAdvancedWorkerTests
{
    private static InterfaceConfig Config(string instance, params (string Name, string Address)[] signals)
    {
        var json = JsonConvert.SerializeObject(new
        {
            id = "plcsim1",
            type = "plcsim-advanced",
            updateCycleMs = 50,
            reconnectDelaySec = 1,
            allowWebToPlc = true,
            plcSimAdvanced = new { instanceName = instance, ensureRunning = true, dataBlockFilter = "DB1" },
            signals = signals.Select(s => new { name = s.Name, protocolAddress = s.Address }),
        });
        return JsonConvert.DeserializeObject<InterfaceConfig>(json,
            new JsonSerializerSettings { ObjectCreationHandling = ObjectCreationHandling.Replace })!;
    }

    private static async Task Until(Func<bool> condition, string what, int seconds = 10)
    {
        var deadline = DateTime.UtcNow.AddSeconds(seconds);
        while (!condition())
        {
            if (DateTime.UtcNow > deadline) throw new TimeoutException("Timed out waiting for " + what);
            await Task.Delay(10);
        }
    }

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
        var cpu = (SimulatedInstance)SimulationRuntimeManager.RegisterInstance("T_ReadWrite");
        cpu.DefineTag("Level", PlcSimArea.Output, PlcSimPrimitiveType.Int16);       // Q area: the gateway reads it
        cpu.DefineTag("\"DB1\".Start", PlcSimArea.DataBlock, PlcSimPrimitiveType.Bool); // DB: the gateway writes it
        cpu.DefineTag("\"DB2\".Hidden", PlcSimArea.DataBlock, PlcSimPrimitiveType.Bool); // not in the configured DB filter
        var config = Config("T_ReadWrite", ("Level", "Level"), ("Start", "\"DB1\".Start"), ("Typo", "\"DB1\".Nope"));
        var store = new SignalStore(NullLogger<SignalStore>.Instance, () => 1000);
        var worker = new PlcSimAdvancedWorker(config, store, NullLogger<PlcSimAdvancedWorker>.Instance)
        {
            WriteSeatGate = () => true,
            ReadPerformance = () => PerformanceLevel.High,
            ApiFactory = (PlcSimAdvancedSettings s, out IPlcSimAdvApi? api, out string reason) =>
            {
                api = new PlcSimAdvApiBridge("test");
                reason = "";
                return true;
            },
        };
        await worker.StartAsync(CancellationToken.None);
        try
        {
            await Until(() => worker.Status == WorkerStatus.Connected, "the attach");
            Assert.Equal(PlcSimOperatingState.Run, cpu.OperatingState); // EnsureRunning powered it on and started it

            var w = new[] { new SDataValueByName { Name = "Level", DataValue = new SDataValue { Type = PlcSimPrimitiveType.Int16, Int16 = -1234 } } };
            cpu.WriteSignals(ref w);
            await Until(() => Equals(store.Get("Level"), -1234), "the read");
            Assert.Equal("Outint", store.GetType("Level"));
            Assert.Equal("Inbool", store.GetType("Start"));

            store.Set("Start", true);
            await Until(() => Read(cpu, "\"DB1\".Start").Bool, "the write");

            Assert.Equal(new[] { "Typo" }, worker.SignalIssues.Select(i => i.Signal).ToArray());
            Assert.DoesNotContain(cpu.TagInfos, t => t.Name == "\"DB2\".Hidden"); // only the filtered DBs were browsed
        }
        finally { await worker.StopAsync(CancellationToken.None); }
    }

    private sealed class RecordingClock : IPlcSimClock
    {
        public volatile int LastWaitMs = -1;
        public long GetTimestamp() => 0; // no time passes inside a cycle: the wait is the whole cycle
        public double TicksPerSecond => 1000;
        public Task DelayAsync(TimeSpan delay, CancellationToken ct) { LastWaitMs = (int)delay.TotalMilliseconds; return Task.Delay(1, ct); }
    }

    [Fact]
    public async Task PerformanceLevel_SetsTheCycleTime_ReadEachCycle()
    {
        var cpu = (SimulatedInstance)SimulationRuntimeManager.RegisterInstance("T_Performance");
        cpu.DefineTag("Level", PlcSimArea.Output, PlcSimPrimitiveType.Int16);
        var level = PerformanceLevel.Low;
        var clock = new RecordingClock();
        var store = new SignalStore(NullLogger<SignalStore>.Instance, () => 1000);
        var worker = new PlcSimAdvancedWorker(Config("T_Performance", ("Level", "Level")), store, NullLogger<PlcSimAdvancedWorker>.Instance)
        {
            ReadPerformance = () => level,
            Clock = clock,
            ApiFactory = (PlcSimAdvancedSettings s, out IPlcSimAdvApi? api, out string reason) =>
            {
                api = new PlcSimAdvApiBridge("test");
                reason = "";
                return true;
            },
        };
        await worker.StartAsync(CancellationToken.None);
        try
        {
            await Until(() => clock.LastWaitMs == 50, "the configured cycle at Low");
            level = PerformanceLevel.High;
            await Until(() => clock.LastWaitMs == 20, "the 20 ms cap at High");
            level = PerformanceLevel.Realtime;
            await Until(() => clock.LastWaitMs == 5, "the 5 ms cap at Realtime");
        }
        finally { await worker.StopAsync(CancellationToken.None); }
    }
}

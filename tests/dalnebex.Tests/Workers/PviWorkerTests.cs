/*
 * Tests PviWorker on a PviSessionHost whose API creator returns a PviApiBridge over an in-memory
 * CPU image, plus the static address, module-split and type-mapping helpers. Worker tests add a
 * CPU to PviDeviceImage under a distinct IP and point the config's host at it. They then start the
 * worker or browse, and wait on the store or the CPU. The collection attribute keeps these tests
 * from running in parallel with others in the same collection.
 */
using BR.AN.PviServices;
using Task = System.Threading.Tasks.Task;
using dalnebex.Connect.Config;
using dalnebex.Connect.Core;
using dalnebex.Connect.Protocols.Pvi;
using Microsoft.Extensions.Logging.Abstractions;
using Newtonsoft.Json;
using Xunit;
using static dalnebex.Tests.Core.Wait;

namespace dalnebex.Tests.Workers;

/// <summary>The <c>pvi</c> job: PviWorker on a shared PviSessionHost whose API is the bridge over the
/// BR.AN.PviServices stand-in (in-memory CPU image). The session is created through the host's
/// PviApiCreator seam (the NLS preflight of PviApiFactory fails under ICU), and runs on PviThread's
/// non-Windows queue pump.</summary>
[Collection("PviDeviceImage")]
public class PviWorkerTests
{
    /// <summary>
    /// allowWebToPlc is false unless asked for; the read/write test turns it on for its Inint
    /// write. Short refresh and cycle times keep the waits brief.
    /// </summary>
    private static InterfaceConfig Interface(string host, string signals, bool allowWebToPlc = false) =>
        JsonConvert.DeserializeObject<InterfaceConfig>($$"""
            {"id":"pvi1","type":"pvi","enabled":true,"allowWebToPlc":{{(allowWebToPlc ? "true" : "false")}},
             "updateCycleMs":10,"reconnectDelaySec":1,
             "pvi":{"connectionType":"Ansl","host":"{{host}}","refreshTimeMs":10,"cpuStatePollSeconds":1,"licensePollSeconds":0},
             "signals":[{{signals}}]}
            """, new JsonSerializerSettings { ObjectCreationHandling = ObjectCreationHandling.Replace })!;

    /// <summary>
    /// The creator ignores the path and always returns a fresh PviApiBridge with success.
    /// </summary>
    private static PviSessionHost Host() => new(NullLogger.Instance,
        (string? path, out IPviApi? api, out string reason) => { api = new PviApiBridge(NullLogger.Instance); reason = ""; return true; },
        new PviSessionOptions());

    private static (PviWorker Worker, SignalStore Store) Create(InterfaceConfig config, PviSessionHost host)
    {
        var store = new SignalStore(NullLogger<SignalStore>.Instance, () => 1000);
        // WriteSeatGate always returns true, so store writes can reach the CPU.
        var worker = new PviWorker(config, store, NullLogger<PviWorker>.Instance, host) { WriteSeatGate = () => true };
        return (worker, store);
    }

    /// <summary>
    /// Seeds a global bool, a negative int and a settable int, plus a float local to Task_01, which
    /// the read and browse tests expect.
    /// </summary>
    private static SimulatedCpu Cpu(string ip)
    {
        // The IP is also the config host, so each test reaches only its own CPU.
        var cpu = PviDeviceImage.AddCpu(ip);
        cpu.AddModule("Task_01", ModuleType.CyclicTask);
        cpu.SetValue("gRun", true);
        cpu.SetValue("gCount", -7);
        cpu.SetValue("Task_01:speed", 1.5);
        cpu.SetValue("gSet", 0);
        return cpu;
    }

    [Fact]
    public async Task Reads_arrive_writes_reach_the_cpu_and_bad_addresses_become_issues()
    {
        var cpu = Cpu("10.9.0.1");
        await using var host = Host();
        var (worker, store) = Create(Interface("10.9.0.1", """
            {"name":"run","protocolAddress":"gRun","type":"Outbool"},
            {"name":"count","protocolAddress":"gCount","type":"Outint"},
            {"name":"speed","protocolAddress":"Task_01:speed","type":"Outfloat"},
            {"name":"set","protocolAddress":"gSet","type":"Inint"},
            {"name":"bad","protocolAddress":"a/b/c","type":"Outint"}
            """, allowWebToPlc: true), host);
        // bad has a three-part address that PviAddress rejects, as the grammar test shows, so it
        // becomes an issue while the other signals still read.
        await worker.StartAsync(CancellationToken.None);
        try
        {
            // The task-local 1.5 arrives as 1.5f because the signal is Outfloat.
            await Until(() => Equals(store.Get("run"), true) && Equals(store.Get("count"), -7) && Equals(store.Get("speed"), 1.5f),
                "first values");
            cpu.SetValue("gCount", 123);
            await Until(() => Equals(store.Get("count"), 123), "changed value");
            Assert.Contains(worker.SignalIssues, i => i.Signal == "bad");

            store.Set("set", 42);
            // gSet is compared after conversion to Int64, so the check does not depend on its
            // stored integer type.
            await Until(() => cpu.GetValue("gSet")?.ToInt64(null) == 42, "write on the CPU");
            // This one worker holds exactly one lease on the shared host.
            Assert.Equal(1, host.LeaseCount);
        }
        finally { await worker.StopAsync(CancellationToken.None); }
    }

    [Fact]
    public async Task Browse_lists_globals_and_task_locals()
    {
        Cpu("10.9.0.2");
        await using var host = Host();
        var (worker, _) = Create(Interface("10.9.0.2", ""), host);
        var signals = await worker.DiscoverAsync(CancellationToken.None);
        var names = signals.Select(s => s.Name).ToList();
        Assert.Contains("gCount", names);
        Assert.Contains("Task_01:speed", names);
    }

    [Fact]
    public void Address_grammar_and_module_split()
    {
        // The form is Module/Task:top-level, and the leading zeros in index 003 are dropped when
        // normalized.
        Assert.True(PviAddress.TryParse("MOD/Task_01:fb.arr[003].x", out var a, out _));
        Assert.Equal(("MOD", "Task_01", "fb"), (a!.Module, a.Task, a.TopLevel));
        Assert.Equal("MOD/Task_01:fb.arr[3].x", a.Normalized);
        Assert.False(PviAddress.TryParse("a/b/c", out _, out _));
        Assert.False(PviAddress.TryParse("", out _, out _));

        // A backslash separates the module from the name; without one the module is null.
        Assert.True(PviBrowser.TrySplitModule("Mod\\Task_01", out var module, out var name));
        Assert.Equal(("Mod", "Task_01"), (module, name));
        Assert.True(PviBrowser.TrySplitModule("gVar", out module, out name));
        Assert.Equal((null, "gVar"), (module, name));
    }
    [Fact]
    public void Type_mapping_into_the_store_and_onto_the_plc()
    {
        // Into the store: by the signal's type family; out-of-range integers and structs become issues.
        Assert.True(PviTypeMapping.TryToStore(PviValue.FromInt(1, PviDataType.Int16), "Outbool", out var stored, out _, out _));
        // An Int16 of 1 maps to true for a bool signal.
        Assert.Equal(true, stored);
        // A 2 s TimeSpan is stored as 2000, that is milliseconds, in an int signal.
        Assert.True(PviTypeMapping.TryToStore(PviValue.FromTimeSpan(TimeSpan.FromSeconds(2)), "Outint", out stored, out _, out _));
        Assert.Equal(2000, stored);
        // 5,000,000,000 lies beyond what the int signal takes and fails with one issue kind, while
        // a structure fails with the other type-mismatch kind.
        Assert.False(PviTypeMapping.TryToStore(PviValue.FromUInt(5_000_000_000, PviDataType.UInt64), "Outint", out _, out var kind, out _));
        Assert.Equal(dalnebex.Connect.Protocols.TwinCatParser.IssueKindAsTypeMismatch, kind);
        Assert.False(PviTypeMapping.TryToStore(new PviValue(PviDataType.Structure, null!), "Outint", out _, out kind, out _));
        Assert.Equal(dalnebex.Connect.Protocols.TwinCatParser.IssueKindTypeMismatch, kind);
        // A DT value becomes text in year-month-day-hour:minute:second form.
        Assert.True(PviTypeMapping.TryToStore(new PviValue(PviDataType.DT, new DateTime(2026, 12, 10, 8, 5, 3)), "Outstring", out stored, out _, out _));
        Assert.Equal("2026-12-10-08:05:03", stored);

        // Onto the PLC: the tag's declared type decides; fractions never truncate, ranges are checked.
        Assert.True(PviTypeMapping.TryToPlc(3, PviDataType.Single, out var value, out _));
        Assert.Equal(PviValue.FromDouble(3, PviDataType.Single), value);
        // 2.5 is refused for Int32 rather than truncated, and -1 for UInt16 and 300 for SByte fall
        // outside their ranges.
        Assert.False(PviTypeMapping.TryToPlc(2.5, PviDataType.Int32, out _, out _));
        Assert.False(PviTypeMapping.TryToPlc(-1, PviDataType.UInt16, out _, out _));
        Assert.False(PviTypeMapping.TryToPlc(300, PviDataType.SByte, out _, out _));
        // 65535 is the top of WORD's 16-bit range and is accepted as an unsigned value.
        Assert.True(PviTypeMapping.TryToPlc(65535, PviDataType.WORD, out value, out _));
        Assert.Equal(PviValue.FromUInt(65535, PviDataType.WORD), value);
        // An integer is refused for Boolean, and text is refused for DT.
        Assert.False(PviTypeMapping.TryToPlc(2, PviDataType.Boolean, out _, out _));
        Assert.False(PviTypeMapping.TryToPlc("x", PviDataType.DT, out _, out _));
    }
}

/*
 * Runs FmiWorker through a real co-simulation of a small tank model. The model's C source is
 * compiled once with the system compiler and packed with ModelDescription into an FMU zip. The FMU
 * is imported and trusted in an FmuStore under a per-test directory, then stepped by the worker.
 * Most tests drive the worker directly with ConnectForTestAsync, StepCycleForTestAsync and
 * DisconnectForTestAsync while moving a TestClock by hand, so the steps per cycle follow from the
 * clock. The failure tests use StartAsync and wait on LastError instead. The rules in
 * FmiVariableMap and FmiStartOverrideRules are tested without an FMU.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using dalnebex.Connect.Config;
using dalnebex.Connect.Core;
using dalnebex.Connect.Protocols.Fmi;
using dalnebex.Connect.Workers;
using Microsoft.Extensions.Logging.Abstractions;
using Newtonsoft.Json;
using Xunit;
using static dalnebex.Tests.Core.Wait;

namespace dalnebex.Tests.Workers;

/// <summary>
/// The FMI worker: an FMI 3.0 FMU built here around the tank model's binary (<c>FmiTank.c</c>, compiled with the
/// system C compiler), imported into the FMU store and run by the co-simulation master the gateway loads
/// (<see cref="FmiNativeBinding"/> over <c>libfmi2.so.0</c>) with a test clock.
/// </summary>
public class FmiWorkerTests : IDisposable
{
    /// <summary>
    /// Declares eleven variables spanning input, output, parameter and local causality and the
    /// Float64, Int32, Boolean, String and Enumeration types. h is local and so unmappable, and
    /// yAlias shares value reference 1 with y. Tests derive variant FMUs by string replacement on
    /// this text, which also changes the package's SHA-256.
    /// </summary>
    internal const string ModelDescription = """
        <?xml version="1.0" encoding="UTF-8"?>
        <fmiModelDescription fmiVersion="3.0" modelName="Tank" instantiationToken="{7d1c-tank}" description="a tank"
            generationTool="TestGen 1.0" generationDateAndTime="2026-01-02T03:04:05Z">
          <CoSimulation modelIdentifier="tank"/>
          <TypeDefinitions>
            <EnumerationType name="Mode"><Item name="Off" value="1"/><Item name="On" value="2"/></EnumerationType>
          </TypeDefinitions>
          <ModelVariables>
            <Float64 name="u" valueReference="0" causality="input" start="2" unit="m3/s" description="inflow" min="0" max="10"/>
            <Float64 name="y" valueReference="1" causality="output" variability="continuous" initial="exact" start="0"/>
            <Int32 name="k" valueReference="2" causality="parameter" variability="fixed" start="3"/>
            <Int32 name="count" valueReference="3" causality="output" variability="discrete" start="0"/>
            <Boolean name="on" valueReference="4" causality="input" start="false"/>
            <Boolean name="full" valueReference="5" causality="output" variability="discrete" start="false"/>
            <String name="label" valueReference="6" causality="parameter" variability="fixed"><Start value="tank-1"/></String>
            <Enumeration name="mode" valueReference="7" causality="parameter" variability="fixed" declaredType="Mode" start="1"/>
            <Float64 name="h" valueReference="8" causality="local" start="0"/>
            <Float64 name="yAlias" valueReference="1" causality="output" start="0"/>
            <String name="echo" valueReference="9" causality="output" variability="discrete"/>
          </ModelVariables>
        </fmiModelDescription>
        """;

    /// <summary>
    /// Each test gets its own directory, because xUnit creates a new instance of this class per
    /// test.
    /// </summary>
    private readonly string _dir = Path.Combine(Path.GetTempPath(), "fmi-test-" + Guid.NewGuid().ToString("N"));

    public void Dispose()
    {
        // A delete that fails with IOException is ignored, so cleanup cannot fail a test.
        try { Directory.Delete(_dir, true); } catch (IOException) { }
    }

    /// <summary>The tank model's binary, compiled once from FmiTank.c.</summary>
    private static readonly Lazy<byte[]> TankBinary = new(() =>
    {
        // Compiles in a scratch directory, keeps the bytes and deletes the directory. The default
        // Lazy mode runs this at most once per process.
        var dir = Directory.CreateTempSubdirectory("fmi-tank-").FullName;
        var output = Path.Combine(dir, "tank.so");
        using var cc = Process.Start(new ProcessStartInfo("cc", ["-shared", "-fPIC", "-O2", "-o", output,
            Path.Combine(AppContext.BaseDirectory, "FmiTank.c")]) { RedirectStandardError = true })!;
        // Stderr is read to the end before waiting, so a compiler that fills the pipe cannot block
        // forever.
        var errors = cc.StandardError.ReadToEnd();
        cc.WaitForExit();
        // A failed compile throws with the compiler's messages, which fails every test that needs
        // the binary.
        if (cc.ExitCode != 0) throw new InvalidOperationException("cc: " + errors);
        var bytes = File.ReadAllBytes(output);
        Directory.Delete(dir, true);
        return bytes;
    });

    /// <summary>An FMU package: modelDescription.xml plus the binary under binaries/&lt;platform&gt;/ (the tank model's
    /// unless given), and the resources given.</summary>
    internal static byte[] BuildFmu(string modelDescription, byte[]? binary = null, params string[] resources)
    {
        // Only Linux folders are produced, arm64 or x86-64 depending on the running process.
        var platform = RuntimeInformation.ProcessArchitecture == Architecture.Arm64 ? "aarch64-linux" : "x86_64-linux";
        using var ms = new MemoryStream();
        // leaveOpen true keeps ms usable after the archive is disposed. Disposing writes the zip's
        // central directory, so ToArray must come after this block.
        using (var zip = new ZipArchive(ms, ZipArchiveMode.Create, true))
        {
            // The model description is written as UTF-8 without a byte order mark.
            using (var w = new StreamWriter(zip.CreateEntry("modelDescription.xml").Open(), new UTF8Encoding(false)))
                w.Write(modelDescription);
            // The binary is always named tank.so, so only a modelIdentifier of tank finds it.
            using (var b = zip.CreateEntry($"binaries/{platform}/tank.so").Open())
                b.Write(binary ?? TankBinary.Value);
            // Resources are empty entries; only their names matter, such as one-instance in the
            // failure test.
            foreach (var resource in resources)
                zip.CreateEntry("resources/" + resource);
        }
        return ms.ToArray();
    }

    /// <summary>
    /// Each call builds a new FmuStore over the same _dir, so several imports within one test share
    /// a store directory.
    /// </summary>
    private async Task<(FmuStore Store, string Sha, FmuImportResult Result)> ImportAsync(string modelDescription = ModelDescription,
        bool trust = true, byte[]? binary = null, params string[] resources)
    {
        var fmu = BuildFmu(modelDescription, binary, resources);
        // The lower-case hex SHA-256 of the package is the key used to import, trust and configure
        // it.
        string sha = Convert.ToHexString(SHA256.HashData(fmu)).ToLowerInvariant();
        var store = new FmuStore(_dir, new FmuOptions(), NullLogger<FmuStore>.Instance);
        // long.MaxValue is passed as the size limit, so size never refuses the import.
        var result = await store.ImportAsync(new MemoryStream(fmu), sha, long.MaxValue, CancellationToken.None);
        // PreflightConfigurationError checks trust, so passing trust false yields an untrusted
        // FMU.
        if (trust) await store.SetTrustedAsync(sha, "test");
        return (store, sha, result);
    }

    /// <summary>
    /// startOverrides is written only when overrides is non-empty, and the text must already be
    /// JSON key/value pairs. stepSize 0.01 makes each step 10 ms of simulated time.
    /// </summary>
    private static InterfaceConfig Interface(string sha, string signals, string overrides = "", bool allow = true) =>
        JsonConvert.DeserializeObject<InterfaceConfig>($$"""
            {
              "id": "fmi1", "type": "FMI", "updateCycleMs": 10, "reconnectDelaySec": 1, "allowWebToPlc": {{(allow ? "true" : "false")}},
              "fmi": { "fmuSha256": "{{sha}}", "stepSize": 0.01 {{(overrides == "" ? "" : ", \"startOverrides\": {" + overrides + "}")}} },
              "signals": [ {{signals}} ]
            }
            """, new JsonSerializerSettings { ObjectCreationHandling = ObjectCreationHandling.Replace })!;

    private static string Signal(string name, string address) => $$"""{ "name": "{{name}}", "protocolAddress": "{{address}}" }""";

    /// <summary>
    /// level is addressed by value reference 1 instead of by name, and every other signal uses a
    /// variable name. h is left out because it is local.
    /// </summary>
    private static readonly string AllSignals = string.Join(",",
        Signal("inflow", "u"), Signal("level", "1"), Signal("gain", "k"), Signal("count", "count"),
        Signal("on", "on"), Signal("full", "full"), Signal("label", "label"), Signal("mode", "mode"), Signal("echo", "echo"));

    /// <summary>
    /// Time in seconds that the worker reads through its Clock delegate, so the test decides how
    /// much wall time has passed.
    /// </summary>
    private sealed class TestClock { public double Now; }

    /// <summary>As WorkerManager.CreateWorker builds it (the master the gateway loads), with a test clock.</summary>
    private static (FmiWorker Worker, SignalStore Store, TestClock Clock) Create(InterfaceConfig config, FmuStore fmus)
    {
        var store = new SignalStore(NullLogger<SignalStore>.Instance, () => 1000);
        var clock = new TestClock();
        // The seat gate always allows, so allowWebToPlc alone decides whether store writes reach
        // the FMU.
        var worker = new FmiWorker(config, store, fmus, NullLogger<FmiWorker>.Instance) { WriteSeatGate = () => true };
        worker.Clock = () => clock.Now;
        return (worker, store, clock);
    }

    [Fact]
    public async Task Import_reads_the_FMI3_model_description_into_metadata_and_variables()
    {
        var (store, sha, result) = await ImportAsync();

        // A first import of this package reports Created.
        Assert.Equal(FmuImportStatus.Created, result.Status);
        // Metadata is looked up by the package's SHA-256.
        var meta = store.GetMeta(sha)!;
        Assert.Equal(("Tank", "{7d1c-tank}", "tank"), (meta.ModelName, meta.Guid, meta.ModelIdentifier));
        Assert.Equal(("TestGen 1.0", "2026-01-02T03:04:05Z"), (meta.GenerationTool, meta.GenerationDateAndTime));
        Assert.NotNull(store.GetExtractedDirectory(sha));

        var u = meta.Variables.Single(v => v.Name == "u");
        // Float64 maps to REAL, and start, unit, description and bounds come from the attributes.
        Assert.Equal(("REAL", "2", "m3/s", "inflow", 0.0, 10.0), (u.Type, u.Start, u.Unit, u.Description, u.Min, u.Max));
        Assert.Equal("exact", meta.Variables.Single(v => v.Name == "y").Initial);
        Assert.Equal(("STRING", "tank-1"), (meta.Variables.Single(v => v.Name == "label").Type, meta.Variables.Single(v => v.Name == "label").Start));
        var mode = meta.Variables.Single(v => v.Name == "mode");
        Assert.Equal(("ENUMERATION", "Mode"), (mode.Type, mode.DeclaredType));
        // The enumeration items take their values from the declared Mode type.
        Assert.Equal([1, 2], mode.EnumItems!.Select(i => i.Value));
        // All eleven declared variables are kept, including the local h and the alias yAlias.
        Assert.Equal(11, meta.Variables.Count);

        // Another FMI version, or no binary for the entry point, is refused.
        var (_, _, v2) = await ImportAsync(ModelDescription.Replace("fmiVersion=\"3.0\"", "fmiVersion=\"2.0\""));
        Assert.Equal(("FMU_UNSUPPORTED_VERSION", FmuImportStatus.Invalid), (v2.Reason, v2.Status));
        // With the identifier pump, there is no binaries/<platform>/pump.so, because BuildFmu
        // always writes tank.so.
        var (_, _, noBin) = await ImportAsync(ModelDescription.Replace("modelIdentifier=\"tank\"", "modelIdentifier=\"pump\""));
        Assert.Equal("FMU_NO_BINARY", noBin.Reason);
    }

    [Fact]
    public void Variable_map_and_start_override_rules()
    {
        // Builds a variable named x with value reference 1. The null-forgiving start lets a test
        // pass an absent start.
        FmuVariable V(string causality, string type, string variability = "continuous", string? start = null) =>
            new("x", 1, causality, variability, type, start!, "", "");

        // Inputs and parameters are written into the FMU, outputs and structural parameters read from it.
        Assert.True(FmiVariableMap.TryMap(V("input", "REAL"), out var wire, out var dt, out var isIn, out _));
        // An input REAL maps to wire Input_FL with data type REAL and counts as written into the
        // FMU.
        Assert.Equal(("Input_FL", "REAL", true), (wire, dt, isIn));
        Assert.True(FmiVariableMap.TryMap(V("output", "ENUMERATION"), out wire, out dt, out isIn, out _));
        // An output enumeration is read from the FMU as Signal_DI with data type SINT.
        Assert.Equal(("Signal_DI", "SINT", false), (wire, dt, isIn));
        Assert.True(FmiVariableMap.TryMap(V("parameter", "STRING"), out wire, out _, out isIn, out _));
        Assert.Equal(("Input_SD", true), (wire, isIn));
        // A local variable has no mapping, and the reason names the causality.
        Assert.False(FmiVariableMap.TryMap(V("local", "REAL"), out _, out _, out _, out var reason));
        Assert.Contains("local", reason);
        // BINARY is refused even for an input.
        Assert.False(FmiVariableMap.TryMap(V("input", "BINARY"), out _, out _, out _, out _));

        // Start values take the wire's CLR type; an absent start is the wire's typed default.
        Assert.Equal(2.5f, FmiVariableMap.StartValue("Signal_FL", "2.5"));
        Assert.Equal(0f, FmiVariableMap.StartValue("Signal_FL", null!));
        Assert.Equal(false, FmiVariableMap.StartValue("Input_BL", null!));
        Assert.Equal(true, FmiVariableMap.StartValue("Input_BL", "1"));
        Assert.Equal(7, FmiVariableMap.StartValue("Input_DI", " 7 "));

        // Overrides: parameters and outputs only, never constants; values normalized per type.
        Assert.True(FmiStartOverrideRules.IsAllowed(V("parameter", "REAL"), out _));
        Assert.False(FmiStartOverrideRules.IsAllowed(V("input", "REAL"), out _));
        // A constant is refused even though parameters are otherwise allowed.
        Assert.False(FmiStartOverrideRules.IsAllowed(V("parameter", "REAL", "constant"), out _));
        Assert.True(FmiStartOverrideRules.TryNormalize(V("parameter", "REAL"), "1.50", out var c, out _));
        // Normalization rewrites 1.50 as 1.5.
        Assert.Equal("1.5", c);
        // A BOOL override does not accept 1.
        Assert.False(FmiStartOverrideRules.TryNormalize(V("parameter", "BOOL"), "1", out _, out _));
        var mode = new FmuVariable("m", 7, "parameter", "fixed", "ENUMERATION", "1", "", "", EnumItems: [new("Off", 1), new("On", 2)]);
        Assert.True(FmiStartOverrideRules.TryNormalize(mode, "2", out _, out _));
        // An enumeration override must be one of the item values: 2 is On, while 3 matches no
        // item.
        Assert.False(FmiStartOverrideRules.TryNormalize(mode, "3", out _, out _));
        Assert.Equal(1.5f, FmiStartOverrideRules.StoreValue("Input_FL", "1.5"));
    }

    [Fact]
    public async Task Steps_in_real_time_and_outputs_arrive_in_the_store()
    {
        var (fmus, sha, _) = await ImportAsync();
        var (worker, store, clock) = Create(Interface(sha, AllSignals), fmus);
        // There is no configuration error, because the FMU is imported and trusted.
        Assert.Null(worker.PreflightConfigurationError());
        await worker.ConnectForTestAsync();
        try
        {
            // Start values are in the store under the configured names and wire types before any step.
            Assert.Equal(("Input_FL", 2f), (store.GetType("inflow"), store.Get("inflow")));
            Assert.Equal(("Signal_FL", "Input_SD", "tank-1"), (store.GetType("level"), store.GetType("label"), store.Get("label")));
            // With the clock still at 0, no simulated time is owed, so the cycle takes no steps.
            Assert.Equal(0, await worker.StepCycleForTestAsync());

            clock.Now = 0.05; // 50 ms of wall clock: five 10 ms steps, computed by the model's binary
            Assert.Equal(5, await worker.StepCycleForTestAsync());
            // level integrates inflow: 2 × 0.01 s × 5 steps = 0.1.
            Assert.Equal(0.1f, (float)store.Get("level"), 5);
            // count grows by k × mode per step, so 3 × 1 × 5 = 15. full stays false and echo
            // repeats label.
            Assert.Equal((15, false, "tank-1"), (store.Get("count"), store.Get("full"), store.Get("echo")));
            Assert.Equal(0.05, worker.SimStateForTest.Time, 9);

            clock.Now = 10; // a long stall: at most 50 catch-up steps, the rest skipped
            Assert.Equal(FmiWorker.MaxCatchUpSteps, await worker.StepCycleForTestAsync());
            // 5 earlier steps plus 50 catch-up steps gives 55, so simulated time is 0.55 s while
            // the clock reads 10.
            Assert.Equal(55, worker.SimStateForTest.Steps);
            clock.Now = 10.01;
            // The skipped time is not owed any more, so 10 ms later exactly one step runs.
            Assert.Equal(1, await worker.StepCycleForTestAsync());
            // 56 steps at 3 per step give 168.
            Assert.Equal(56 * 3, store.Get("count"));
        }
        finally { await worker.DisconnectForTestAsync(); }
    }

    [Fact]
    public async Task Store_writes_reach_the_FMU_inputs_only_with_AllowWebToPlc()
    {
        var (fmus, sha, _) = await ImportAsync();
        var (worker, store, clock) = Create(Interface(sha, AllSignals), fmus);
        await worker.ConnectForTestAsync();
        try
        {
            store.Set("inflow", 5f);
            store.Set("on", true);
            store.Set("gain", 10);
            store.Set("label", "south");
            clock.Now = 0.01;
            await worker.StepCycleForTestAsync();
            // With inflow 5, one step gives 5 × 0.01 = 0.05.
            Assert.Equal(0.05f, (float)store.Get("level"), 5);
            // count is 10 × 1 for the single step with gain 10. full turns true with on set, and
            // echo follows the new label.
            Assert.Equal((10, true, "south"), (store.Get("count"), store.Get("full"), store.Get("echo")));
        }
        finally { await worker.DisconnectForTestAsync(); }

        // A second worker on the same FMU, this time with allowWebToPlc false.
        var (gated, gatedStore, gatedClock) = Create(Interface(sha, AllSignals, allow: false), fmus);
        await gated.ConnectForTestAsync();
        try
        {
            gatedStore.Set("inflow", 5f);
            gatedStore.Set("on", true);
            gatedClock.Now = 0.01;
            await gated.StepCycleForTestAsync();
            // inflow keeps its start of 2, so one step gives 0.02 and full stays false.
            Assert.Equal(0.02f, (float)gatedStore.Get("level"), 5);
            Assert.Equal(false, gatedStore.Get("full"));
        }
        finally { await gated.DisconnectForTestAsync(); }
    }

    [Fact]
    public async Task Start_overrides_go_in_before_setup_with_the_variable_type()
    {
        var (fmus, sha, _) = await ImportAsync();
        // Overrides cover an Int32, an Enumeration and a String parameter, plus the Int32 output
        // count.
        var (worker, store, clock) = Create(Interface(sha, AllSignals, "\"k\": \"4\", \"mode\": \"2\", \"label\": \"north\", \"count\": \"100\""), fmus);
        await worker.ConnectForTestAsync();
        try
        {
            Assert.Null(worker.LastError);
            // Input-side overrides are the store's start values; the model computes with all four (Int32, Enumeration, String).
            Assert.Equal((4, "north", 2), (store.Get("gain"), store.Get("label"), store.Get("mode")));
            clock.Now = 0.01;
            await worker.StepCycleForTestAsync();
            // count starts at the overridden 100 and gains k × mode = 4 × 2 in one step, giving
            // 108. echo repeats the overridden label.
            Assert.Equal((108, "north"), (store.Get("count"), store.Get("echo")));
        }
        finally { await worker.DisconnectForTestAsync(); }
    }

    [Fact]
    public async Task Discovery_lists_the_mappable_variables_from_the_model_description()
    {
        var (fmus, sha, _) = await ImportAsync();
        // No signals are configured; discovery reads the model description, and the k override
        // shows up as k's current value.
        var (worker, _, _) = Create(Interface(sha, "", "\"k\": \"9\""), fmus);

        var found = await worker.DiscoverAsync(CancellationToken.None);

        Assert.DoesNotContain(found, s => s.Name == "h"); // local
        var u = found.Single(s => s.Name == "u");
        // u is addressed by value reference 0. It is an input, so its direction is Write, and its
        // current value is its start of 2.
        Assert.Equal(("REAL", "Write", "0", 2f), (u.DataType, u.Direction, u.ProtocolAddress, u.CurrentValue));
        Assert.Equal(("Read", "SINT"), (found.Single(s => s.Name == "count").Direction, found.Single(s => s.Name == "count").DataType));
        // k reports the override 9, not its declared start of 3.
        Assert.Equal(9, found.Single(s => s.Name == "k").CurrentValue);
        // Variables sharing a value reference (aliases) are addressed by name.
        Assert.Equal(("y", "yAlias"), (found.Single(s => s.Name == "y").ProtocolAddress, found.Single(s => s.Name == "yAlias").ProtocolAddress));
    }

    [Fact]
    public async Task Unknown_or_unsupported_variables_become_signal_issues_and_preflight_names_the_cause()
    {
        var (fmus, sha, _) = await ImportAsync();
        // ghost names no variable and h is local, so both become issues while inflow maps
        // normally.
        var (worker, store, _) = Create(Interface(sha, string.Join(",", Signal("inflow", "u"), Signal("ghost", "nope"), Signal("local", "h"))), fmus);
        // Preflight passes, because unmappable signals are reported as issues after connecting,
        // not as a configuration error.
        Assert.Null(worker.PreflightConfigurationError());
        await worker.ConnectForTestAsync();
        try
        {
            Assert.Equal(["ghost:Unknown variable", "local:Unsupported variable"],
                worker.SignalIssues.Select(i => i.Signal + ":" + i.Kind));
            Assert.True(store.IsRegistered("inflow"));
            // Only mapped signals are registered in the store.
            Assert.False(store.IsRegistered("ghost"));
        }
        finally { await worker.DisconnectForTestAsync(); }

        // An empty SHA yields the select-a-file message.
        Assert.Equal("Select an FMU file", Create(Interface("", ""), fmus).Worker.PreflightConfigurationError());
        // The changed description gives a different SHA, which is imported without trust.
        var (untrustedStore, untrustedSha, _) = await ImportAsync(ModelDescription.Replace("a tank", "another tank"), trust: false);
        Assert.Equal("FMU is not trusted — re-import the file",
            Create(Interface(untrustedSha, ""), untrustedStore).Worker.PreflightConfigurationError());
    }

    [Fact]
    public async Task A_failed_step_ends_the_connection_and_load_failures_are_permanent_configuration_errors()
    {
        var (fmus, sha, _) = await ImportAsync();
        var (worker, store, clock) = Create(Interface(sha, AllSignals), fmus);
        await worker.ConnectForTestAsync();
        try
        {
            store.Set("inflow", -1f); // the model refuses a negative inflow
            clock.Now = 0.02;
            // The failed step throws FmiException out of the cycle, with the simulated time in the
            // message.
            var failed = await Assert.ThrowsAsync<FmiException>(worker.StepCycleForTestAsync);
            Assert.Equal("Step failed: Error at t=0s — see the FMU log", failed.Message);
        }
        finally { await worker.DisconnectForTestAsync(); }

        // An FMU that allows one instance per process refuses a second interface on it while the first runs.
        var (single, singleSha, _) = await ImportAsync(ModelDescription.Replace("a tank", "a single tank"), resources: "one-instance");
        var (first, _, _) = Create(Interface(singleSha, AllSignals), single);
        // The first instance stays connected for the whole inner block.
        await first.ConnectForTestAsync();
        try
        {
            var (second, _, _) = Create(Interface(singleSha, AllSignals), single);
            // The second worker goes through StartAsync, so its failure appears in LastError
            // instead of as an exception.
            await second.StartAsync(CancellationToken.None);
            try { await Until(() => second.LastError?.Contains("Restart the gateway") == true, "the once-per-process refusal"); }
            finally { await second.StopAsync(CancellationToken.None); }
        }
        finally { await first.DisconnectForTestAsync(); }

        // A binary that is no shared object for this platform (a Windows DLL's header) is named as such.
        var (broken, brokenSha, _) = await ImportAsync(ModelDescription.Replace("a tank", "a broken tank"), binary: [(byte)'M', (byte)'Z', .. new byte[510]]);
        var (w, _, _) = Create(Interface(brokenSha, AllSignals), broken);
        await w.StartAsync(CancellationToken.None);
        try { await Until(() => w.LastError?.Contains("ships no binary usable on this platform") == true, "the load diagnosis"); }
        finally { await w.StopAsync(CancellationToken.None); }

        // An override the FMU forbids (an input) stops the worker with the reason.
        var (bad, _, _) = Create(Interface(sha, AllSignals, "\"u\": \"3\""), fmus);
        await bad.StartAsync(CancellationToken.None);
        try { await Until(() => bad.LastError?.Contains("causality is 'input'") == true, "override error"); }
        finally { await bad.StopAsync(CancellationToken.None); }
    }
}

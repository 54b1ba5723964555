/*
 * Tests the project-source, build, load and job features for the C4 Modbus integration. C4Project
 * writes a temporary project folder, and GatewayFolder writes a gateway config whose single modbus
 * interface "press" points at that folder; GatewayHost then runs the composed host over it. The
 * source tests compare the project's signals with the interface through the preview and apply
 * endpoints. The build and load tests run the copied c4-cli script and a Codesys4RuntimeStandIn
 * runtime, then check the deployer's rollback and status. The remaining tests call
 * Codesys4ProjectReader, Codesys4Source, C4CliRunner and Codesys4Jobs directly, the jobs test on a
 * clock whose timers run a thousand times faster.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using dalnebex.Connect.Api;
using dalnebex.Connect.Config;
using dalnebex.Connect.Core;
using dalnebex.Connect.Plc.Codesys4;
using dalnebex.Connect.Protocols.Modbus.Codesys4;
using dalnebex.Tests.Core;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Hosting;
using Newtonsoft.Json;
using Xunit;

namespace dalnebex.Tests.Runtime;

/// <summary>A CODESYS 4 Modbus project folder as the tests make it, with the dalnebex Build Id extension.</summary>
internal sealed class C4Project : IDisposable
{
    /// <summary>
    /// Two signal objects without the surrounding array brackets, so SetSignals can splice them
    /// into the interface file and a test can append more after a leading comma, as the Torque step
    /// does: Speed is an INT read with readInputRegisters at byte 0, Setpoint a REAL read with
    /// readHoldingRegisters at byte 2.
    /// </summary>
    public const string Signals = """
        {"name":"Speed","direction":"Input","modbusFunction":"readInputRegisters","type":"INT","byteOffset":0},
        {"name":"Setpoint","direction":"Output","modbusFunction":"readHoldingRegisters","type":"REAL","byteOffset":2}
        """;

    /// <summary>
    /// The port only goes into the device file's connection block; the source tests pass 1502 and
    /// later expect that number as the applied interface's Modbus port, while the build tests pass
    /// FreePort().
    /// </summary>
    public C4Project(int port, string signals = Signals)
    {
        // Everything the project creates lives under this fresh temp root, including the runtime
        // directory and the copied CLI, so one recursive delete in Dispose removes all of it.
        Root = Directory.CreateTempSubdirectory("c4-").FullName;
        // Line1/Press is the relative path the build test sends as projectRelPath and the folder
        // under which build output and the reader's input are found.
        Dir = Path.Combine(Root, "Line1", "Press");
        Port = port;
        var app = Path.Combine(Dir, "Application.iecapp^");
        Directory.CreateDirectory(app);
        Directory.CreateDirectory(Path.Combine(Dir, "Devices"));
        // With three dollar signs only {{{port}}} is interpolated, so the JSON's own single and
        // double braces stay literal.
        Write(Codesys4ProjectReader.DeviceFile, $$$"""
            {"Device":{"version":"4.1.2.0","configuration":{
              "connection":{"port":{{{port}}},"discreteInputRegisterCount":16,"coilRegisterCount":16,"discreteInputOffset":0,"coilOffset":0},
              "mapping":{"inputMapping":[{"name":"input","symbol":"GVL.abIn"}],"coilMapping":[{"name":"output","symbol":"GVL.abOut"}] } } } }
            """);
        // Declares the 32-byte abIn and abOut arrays that the device mapping above names as
        // GVL.abIn and GVL.abOut.
        Write(Codesys4ProjectReader.GvlFile, """
            {attribute 'qualified_only'}
            VAR_GLOBAL GVL
                abIn  : ARRAY[0..31] OF BYTE; (* Modbus input registers *)
                abOut : ARRAY[0..31] OF BYTE;
            END_VAR
            """);
        // The interface file goes through SetSignals so the constructor and the tests that replace
        // signals write one format.
        SetSignals(signals);
        // This file, GVL_RvBuild.gvl and RvModbusSignals.json form the dalnebex Build Id extension
        // that the class summary names.
        Write("Application.app", """
            {"deviceDescriptions":{"dalnebex.Connect":{
              "parameterSizes":{"RvBuildRegressionId":4,"RvLibrarySequence":12,"TaskCycle":"MainTask"},
              "parameterApplications":{
                "CoreOut":[{"sContainingDUT":"value__r_v_modbus_map_core","sGVLVariable":"GVL_RvBuild.aCore"}],
                "BuildId":[{"sContainingDUT":"value__r_v_build_id","sGVLVariable":"GVL_RvBuild.aBuild"}]}}}}
            """);
        Write("Application.iecapp^/GVL_RvBuild.gvl", """
            VAR_GLOBAL
                aCore : ARRAY[0..31] OF WORD;
                aBuild : ARRAY[0..31] OF WORD;
                wBuildId : WORD;
                wCount : WORD;
            END_VAR
            """);
        Write("RvModbusSignals.json", """
            {"signals":[{"sContainingDUT":"Speed","linkAt":"INT","offset":0,"registerKind":"Input"},
                        {"sContainingDUT":"Setpoint","linkAt":"REAL","offset":2,"registerKind":"Holding"}]}
            """);
        Write("Application.iecapp^/Application.tools", """{"treeItems":[{"actions":{"MainTask":{"linkAt":"tab","links":[]}}}]}""");
        // A well-formed program for the c4-cli script to compile; the diagnostics test overwrites
        // it with a version missing END_VAR, and the rollback test with a different one to change
        // the project.
        Write("Application.iecapp^/PLC_PRG.prg.st", "PROGRAM PLC_PRG\nVAR\n    n : INT;\nEND_VAR\nn := n + 1;\nEND_PROGRAM\n");
    }

    public string Root { get; }
    public string Dir { get; }
    public int Port { get; }

    /// <summary>
    /// Paths resolve against Dir, not Root, so "Application.iecapp^/..." lands inside the
    /// application folder created above; the parent directory must already exist.
    /// </summary>
    public void Write(string relative, string text) => File.WriteAllText(Path.Combine(Dir, relative), text);

    /// <summary>
    /// Only {{signals}} is interpolated. protocolVersion, unitId 1 and wordOrder CDAB here are the
    /// values the apply test later expects on the interface.
    /// </summary>
    public void SetSignals(string signals) =>
        Write(Codesys4ProjectReader.InterfaceFile, $$"""{"protocolVersion":1,"unitId":1,"wordOrder":"CDAB","signals":[{{signals}}]}""");

    /// <summary>The c4-cli stand-in from stubs/, copied here and made executable.</summary>
    public string Cli()
    {
        // The script is copied into Root and given user read, write and execute bits so the runner
        // can start it directly; File.SetUnixFileMode throws on Windows, so these tests need a
        // Unix system.
        var cli = Path.Combine(Root, "c4-cli");
        File.Copy(StubFiles.Find("Codesys4Cli", "c4-cli.py"), cli, true);
        File.SetUnixFileMode(cli, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        return cli;
    }

    /// <summary>
    /// Created under Root so cleanup removes it; the rollback test finds the installed image at
    /// PlcLogic/Application beneath it.
    /// </summary>
    public string RuntimeDir()
    {
        var dir = Path.Combine(Root, "runtime");
        Directory.CreateDirectory(dir);
        return dir;
    }

    /// <summary>
    /// Listening on port 0 lets the OS choose an unused loopback port; the port is read from the
    /// bound endpoint and the listener is stopped, so the port is free again for the project to
    /// use.
    /// </summary>
    public static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    /// <summary>
    /// A delete that fails with IOException, for example because a file is still held open, is
    /// ignored so cleanup does not fail the test.
    /// </summary>
    public void Dispose()
    {
        try { Directory.Delete(Root, true); } catch (IOException) { }
    }
}

/// <summary>CODESYS 4 project source (preview and apply) and build/load as jobs, through the composed host.</summary>
[Collection(GatewayCollection.Name)]
public class Codesys4Tests
{
    private static StringContent Json(string json) => new(json, Encoding.UTF8, "application/json");

    /// <summary>
    /// Parses the whole body and returns its root element for property checks.
    /// </summary>
    private static async Task<JsonElement> ReadAsync(HttpResponseMessage response) =>
        JsonDocument.Parse(await response.Content.ReadAsStringAsync()).RootElement;

    /// <summary>
    /// The interface "press" starts with no signals, port 502 and word order ABCD, unlike the
    /// project's 1502 and CDAB, so a preview finds every project signal unconfigured and an apply
    /// visibly changes port and word order. JsonConvert.ToString quotes and escapes the folder path
    /// for the JSON. With enabled true the apply meets the signal limit checked in the licence
    /// test.
    /// </summary>
    private static string GatewayFolder(C4Project project, bool enabled = false)
    {
        var root = Directory.CreateTempSubdirectory("dalnebex-").FullName;
        Directory.CreateDirectory(Path.Combine(root, "config"));
        File.WriteAllText(Path.Combine(root, "config", ConfigStore.ConfigFileName), $$$"""
            {"Interfaces":[{"id":"press","type":"modbus","enabled":{{{(enabled ? "true" : "false")}}},
              "modbus":{"host":"127.0.0.1","port":502,"unitId":1,"wordOrder":"ABCD",
                        "projectSource":{"path":{{{JsonConvert.ToString(project.Dir)}}} } },"signals":[]}]}
            """);
        return root;
    }

    /// <summary>
    /// If-Match is added without validation because its value is "instance:revision", not a quoted
    /// entity tag, and the typed header parser would reject it; a null ifMatch sends no
    /// precondition at all.
    /// </summary>
    private static async Task<HttpResponseMessage> PostSourceAsync(GatewayHost host, string body, string? ifMatch)
    {
        var request = new HttpRequestMessage(HttpMethod.Post, "/api/v1/plc/c4/source") { Content = Json(body) };
        if (ifMatch != null) request.Headers.TryAddWithoutValidation("If-Match", ifMatch);
        return await host.Client.SendAsync(request);
    }

    // ---- job 3: project source -----------------------------------------------------------------------

    [Fact]
    public async Task Source_PreviewShowsConflicts_ApplyUnderIfMatchTakesTheProject()
    {
        // 1502 is only written into the device file; no connection to it is made in this test.
        using var project = new C4Project(1502);
        await using var host = await GatewayHost.StartAsync(GatewayFolder(project));
        // Hashing with a local reader means the endpoint must report the same SourceHash the
        // reader computes.
        var expectedHash = new Codesys4ProjectReader().Read(project.Dir).SourceHash;

        // Before any apply the interface has no signals, so both project signals come back as
        // SourceSignalNotConfigured and the overall status is SignalMismatch.
        var preview = await ReadAsync(await host.Client.GetAsync("/api/v1/plc/c4/source?interfaceId=press"));
        Assert.Equal(Codesys4ConflictKind.SignalMismatch, preview.GetProperty("status").GetString());
        Assert.Equal(expectedHash, preview.GetProperty("sourceHash").GetString());
        Assert.Equal(["Speed", "Setpoint"], preview.GetProperty("conflicts").EnumerateArray()
            .Where(c => c.GetProperty("kind").GetString() == Codesys4ConflictKind.SourceSignalNotConfigured)
            .Select(c => c.GetProperty("name").GetString()));

        // Apply under a stale precondition is refused and changes nothing; under the live one it takes the project.
        var read = await host.Client.GetAsync("/api/config");
        // The live precondition joins the instance and revision headers from GET /api/config with
        // a colon; the stale one keeps the instance part and replaces the revision with 999.
        var live = read.Headers.GetValues(ConfigEndpoints.InstanceHeader).Single() + ":" + read.Headers.GetValues(ConfigEndpoints.RevisionHeader).Single();
        var stale = await PostSourceAsync(host, """{"interfaceId":"press","apply":true}""", live.Split(':')[0] + ":999");
        Assert.Equal(HttpStatusCode.Conflict, stale.StatusCode);
        // After the 409 the stored interface still has no signals, so a refused precondition
        // leaves the configuration untouched.
        Assert.Empty(host.Service<ConfigStore>().Config.Interfaces.Single().Signals);

        var apply = await PostSourceAsync(host, """{"interfaceId":"press","apply":true}""", live);
        // The failure message carries the status code and body to show why an apply failed.
        Assert.True(apply.StatusCode == HttpStatusCode.OK, apply.StatusCode + await apply.Content.ReadAsStringAsync());
        var applied = await ReadAsync(apply);
        Assert.True(applied.GetProperty("applied").GetBoolean());
        // After the apply the result's status is Unchanged.
        Assert.Equal("Unchanged", applied.GetProperty("status").GetString());
        var iface = host.Service<ConfigStore>().Config.Interfaces.Single();
        // Speed (readInputRegisters, byte 0) becomes "I:0" and Setpoint (readHoldingRegisters,
        // byte 2) becomes "H:2"; the numbers equal the interface file's byteOffset values and the
        // types carry over.
        Assert.Equal([("Speed", "I:0", "INT"), ("Setpoint", "H:2", "REAL")], iface.Signals.Select(s => (s.Name, s.ProtocolAddress, s.DataType)));
        // Port, unit id and word order now come from the project (1502, 1, CDAB), replacing the
        // gateway's 502 and ABCD.
        Assert.Equal((1502, 1, ModbusWordOrder.CDAB), (iface.Modbus!.Port, iface.Modbus.UnitId, iface.Modbus.WordOrder));
        // The applied configuration is also persisted to the config file on disk, not only held in
        // ConfigStore.
        Assert.Contains("\"I:0\"", await File.ReadAllTextAsync(host.ConfigPath));

        // The project changes on disk: the preview shows it against the applied configuration.
        project.SetSignals(C4Project.Signals + """,{"name":"Torque","direction":"Input","modbusFunction":"readInputRegisters","type":"DINT","byteOffset":4}""");
        // Adding Torque changes the hash, and since Speed and Setpoint now match the applied
        // signals, Torque is the single conflict.
        var changed = await ReadAsync(await host.Client.GetAsync("/api/v1/plc/c4/source?interfaceId=press"));
        Assert.NotEqual(expectedHash, changed.GetProperty("sourceHash").GetString());
        var conflict = Assert.Single(changed.GetProperty("conflicts").EnumerateArray());
        Assert.Equal(("Torque", Codesys4ConflictKind.SourceSignalNotConfigured),
            (conflict.GetProperty("name").GetString(), conflict.GetProperty("kind").GetString()));
    }

    /// <summary>
    /// An enabled interface is checked against the licence's signal limit: the apply answers 400
    /// with "Signal limit exceeded" and stores no signals.
    /// </summary>
    [Fact]
    public async Task Source_ApplyToAnEnabledInterface_StaysWithinTheLicenceSignalLimit()
    {
        using var project = new C4Project(1502);
        await using var host = await GatewayHost.StartAsync(GatewayFolder(project, enabled: true));
        var apply = await PostSourceAsync(host, """{"interfaceId":"press","apply":true}""", null);
        Assert.True(apply.StatusCode == HttpStatusCode.BadRequest, await apply.Content.ReadAsStringAsync());
        Assert.Contains("Signal limit exceeded", await apply.Content.ReadAsStringAsync());
        Assert.Empty(host.Service<ConfigStore>().Config.Interfaces.Single().Signals);
    }

    // ---- job 4: build, load, status as jobs -----------------------------------------------------------

    [Fact]
    public async Task BuildLoadStatus_ThroughTheHost_LoadWithTheRuntimeStandIn()
    {
        using var project = new C4Project(C4Project.FreePort());
        var runtimeDir = project.RuntimeDir();
        // The command-line arguments set the CLI path, runtime directory and service name; the
        // service name reappears in the stop/start calls recorded below.
        await using var host = await GatewayHost.StartAsync(GatewayFolder(project),
            [$"--Codesys4:CliPath={project.Cli()}", $"--Codesys4:RuntimeDir={runtimeDir}", "--Codesys4:ServiceName=CODESYS Control V4"]);

        // The project is named by the Line1/Press part of Dir.
        var build = await host.Client.PostAsync("/api/v1/plc/c4/build", Json("""{"projectRelPath":"Line1/Press"}"""));
        Assert.True(build.StatusCode == HttpStatusCode.OK, await build.Content.ReadAsStringAsync());
        var built = await ReadAsync(build);
        Assert.True(built.GetProperty("ok").GetBoolean(), built.ToString());
        var artifact = built.GetProperty("artifact");
        var buildId = artifact.GetProperty("buildId").GetUInt16();
        var output = artifact.GetProperty("dir").GetString()!;
        // Each build's output goes to .codesys-build/<buildId> inside the project folder.
        Assert.Equal(Path.Combine(project.Dir, ".codesys-build", buildId.ToString()), output);
        // The artifact reports register 14 for the build id and 15 for the counter.
        Assert.Equal((14, 15), (artifact.GetProperty("buildIdRegister").GetInt32(), artifact.GetProperty("counterRegister").GetInt32()));
        // The Application.ipl written to the output folder carries the same build id as JSON.
        Assert.Equal(buildId, JsonDocument.Parse(File.ReadAllText(Path.Combine(output, "Application.ipl"))).RootElement.GetProperty("buildId").GetUInt16());

        // Through the host the service controller is the unsupported one on this OS: the load job says so.
        var refused = await ReadAsync(await host.Client.PostAsync("/api/v1/plc/c4/load", Json("""{"interfaceId":"press"}""")));
        Assert.False(refused.GetProperty("ok").GetBoolean());
        Assert.Contains("administrator", refused.GetProperty("error").GetString());
        Assert.Equal((buildId.ToString(), JsonValueKind.Null), (refused.GetProperty("expectedBuildId").GetString(), refused.GetProperty("loadedBuildId").ValueKind));

        // The deployer as the program creates it, with the runtime service stand-in.
        using var runtime = new Codesys4RuntimeStandIn(runtimeDir, new Version(4, 1, 0, 0));
        // Built from the host's own services, so it sees the build the host's build job just
        // recorded in Codesys4BuildState; only the runtime is replaced with the runtime object
        // from this test.
        var deployer = new Codesys4Deployer(host.Service<Codesys4BuildState>(), host.Service<Codesys4Settings>(), runtime,
            host.Service<IC4ApplicationFiles>(), host.Service<IC4ModbusReader>());
        // The artifact's sourceHash is passed as the expected source.
        var loaded = await deployer.LoadAsync(project.Dir, artifact.GetProperty("sourceHash").GetString(), CancellationToken.None);
        Assert.True(loaded.Ok, loaded.Error);
        Assert.Equal(buildId, loaded.LoadedBuildId);
        // The runtime was stopped and then started under the configured service name.
        Assert.Equal(["stop CODESYS Control V4", "start CODESYS Control V4"], runtime.Calls);

        // The host's status endpoint now reports the loaded build, a runtime counter above zero,
        // the successful last build and no verification error.
        var status = await ReadAsync(await host.Client.GetAsync("/api/v1/plc/c4/status?interfaceId=press"));
        Assert.Equal(buildId.ToString(), status.GetProperty("loadedBuildId").GetString());
        Assert.True(status.GetProperty("runtimeCounter").GetInt32() > 0);
        Assert.True(status.GetProperty("lastBuild").GetProperty("ok").GetBoolean());
        Assert.Equal(JsonValueKind.Null, status.GetProperty("verificationError").ValueKind);
    }

    // ---- rules: project reader and source conflicts ----------------------------------------------------

    [Fact]
    public void Reader_RefusesOverlapsAndDirectionsThatContradictTheFunction()
    {
        // A is a DINT at byte 0, occupying bytes 0 to 3, and B an INT at byte 1, so B overlaps A
        // and the reader throws.
        using var project = new C4Project(1502, """
            {"name":"A","direction":"Input","modbusFunction":"readInputRegisters","type":"DINT","byteOffset":0},
            {"name":"B","direction":"Input","modbusFunction":"readInputRegisters","type":"INT","byteOffset":1}
            """);
        var overlap = Assert.Throws<InvalidDataException>(() => new Codesys4ProjectReader().Read(project.Dir));
        Assert.Contains("signal 'B' overlaps", overlap.Message);

        // An Output direction contradicts readInputRegisters.
        project.SetSignals("""{"name":"A","direction":"Output","modbusFunction":"readInputRegisters","type":"INT","byteOffset":0}""");
        Assert.Contains("conflicts with Modbus function", Assert.Throws<InvalidDataException>(() => new Codesys4ProjectReader().Read(project.Dir)).Message);

        // A REAL starting at byte 15 does not fit inside the range the message names.
        project.SetSignals("""{"name":"A","direction":"Input","modbusFunction":"readInputRegisters","type":"REAL","byteOffset":15}""");
        Assert.Contains("outside 0..16", Assert.Throws<InvalidDataException>(() => new Codesys4ProjectReader().Read(project.Dir)).Message);
    }

    [Fact]
    public void Preview_NamesEachConflictKind_ApplyRefusesADirectionChange()
    {
        using var project = new C4Project(1502);
        // Preview and Apply are pure functions of an interface and a read result, so no host is
        // needed here.
        var read = new Codesys4ProjectReader().Read(project.Dir);
        // Speed is configured with another address (I:1) and type Outint, and Old exists only in
        // the gateway config.
        var iface = JsonConvert.DeserializeObject<InterfaceConfig>("""
            {"id":"press","type":"modbus","modbus":{"port":1502,"unitId":1,"wordOrder":"CDAB"},"signals":[
              {"name":"Speed","protocolAddress":"I:1","dataType":"INT","type":"Outint"},
              {"name":"Old","protocolAddress":"H:9","dataType":"INT","type":"Inint"}]}
            """)!;
        var status = Codesys4Source.Preview(iface, read);
        Assert.Equal(Codesys4ConflictKind.SignalMismatch, status.Status);
        // Conflicts list the configured signals in config order, then the project signals that are
        // not configured.
        Assert.Equal(
            [("Speed", Codesys4ConflictKind.SignalMismatch), ("Old", Codesys4ConflictKind.SignalMissingFromProject),
             ("Setpoint", Codesys4ConflictKind.SourceSignalNotConfigured)],
            status.Conflicts.Select(c => (c.Name, c.Kind)));
        Assert.Equal(read.SourceHash, status.SourceHash);

        iface.Signals[0].Type = "Inint";      // Speed written to the PLC, but the project reads it
        // The refused apply leaves the interface unchanged, including Speed's old address I:1.
        var refused = Codesys4Source.Apply(iface, read);
        Assert.False(refused.Applied);
        Assert.Contains(refused.Errors, e => e.Contains("Signal 'Speed'"));
        Assert.Equal("I:1", iface.Signals[0].ProtocolAddress);
    }

    // ---- rules: build diagnostics and the job timeouts ---------------------------------------------------

    private static Codesys4Settings Settings(string cli, string runtimeDir, int compileSeconds = 60, int verifySeconds = 15) => new()
    {
        CliPath = cli, RuntimeDir = runtimeDir, ServiceName = "CODESYS Control V4",
        CompileTimeout = TimeSpan.FromSeconds(compileSeconds), VerificationTimeout = TimeSpan.FromSeconds(verifySeconds),
    };

    [Fact]
    public async Task Build_CompilerErrorsBecomeDiagnostics_ACompilerPastItsTimeoutIsKilled()
    {
        using var project = new C4Project(C4Project.FreePort());
        project.Write("Application.iecapp^/PLC_PRG.prg.st", "PROGRAM PLC_PRG\nVAR\n    n : INT;\nn := n + 1;\nEND_PROGRAM\n");
        var state = new Codesys4BuildState();
        var failed = await new C4CliRunner(new ProcessRunner(), state, Settings(project.Cli(), project.RuntimeDir())).BuildAsync(project.Dir, CancellationToken.None);
        Assert.False(failed.Ok);
        Assert.All(failed.Diagnostics, d => Assert.Equal("Application.iecapp^/PLC_PRG.prg.st", d.File));
        Assert.Contains(failed.Diagnostics, d => d.Line == 5 && d.Message == "END_PROGRAM closes VAR");
        // A new Settings object with the same values finds the very same result object, so the
        // runner records failed builds too and the lookup does not depend on the settings
        // instance.
        Assert.Same(failed, state.LastBuild(project.Dir, Settings(project.Cli(), project.RuntimeDir())));

        // A script that only sleeps for 60 s, run with a one-second compile timeout.
        var hang = Path.Combine(project.Root, "hanging-cli");
        File.WriteAllText(hang, "#!/bin/sh\nexec sleep 60\n");
        File.SetUnixFileMode(hang, UnixFileMode.UserRead | UnixFileMode.UserExecute);
        var started = DateTime.UtcNow;
        var timedOut = await new C4CliRunner(new ProcessRunner(), state, Settings(hang, project.RuntimeDir(), compileSeconds: 1))
            .BuildAsync(project.Dir, CancellationToken.None);
        // Finishing well under the 60 s sleep shows the process is killed at the timeout rather
        // than awaited.
        Assert.True(DateTime.UtcNow - started < TimeSpan.FromSeconds(15));
        Assert.False(timedOut.Ok);
        // The timeout is the single diagnostic.
        Assert.Contains("did not finish within 1 s", Assert.Single(timedOut.Diagnostics).Message);
        // Neither the failed nor the timed-out build counts as a successful one.
        Assert.Null(state.LastSuccessful(project.Dir, Settings(hang, project.RuntimeDir())));
    }

    [Fact]
    public async Task Load_NotVerifiedWithinItsTimeout_RollsBackToTheRunningBuild()
    {
        using var project = new C4Project(C4Project.FreePort());
        var runtimeDir = project.RuntimeDir();
        // Verification times out after 2 s.
        var settings = Settings(project.Cli(), runtimeDir, verifySeconds: 2);
        var state = new Codesys4BuildState();
        var runner = new C4CliRunner(new ProcessRunner(), state, settings);
        using var runtime = new Codesys4RuntimeStandIn(runtimeDir, new Version(4, 1, 0, 0));
        // The deployer is built directly with C4ApplicationFiles and C4ModbusReader, sharing state
        // and settings with the runner.
        var deployer = new Codesys4Deployer(state, settings, runtime, new C4ApplicationFiles(), new C4ModbusReader());

        var first = await runner.BuildAsync(project.Dir, CancellationToken.None);
        Assert.True(first.Ok);
        // A null source hash still lets the first load succeed and verify.
        Assert.True((await deployer.LoadAsync(project.Dir, null, CancellationToken.None)).Ok);
        var installed = Path.Combine(runtimeDir, "PlcLogic", "Application", Codesys4ArtifactContract.IplFileName);
        var firstImage = File.ReadAllText(installed);

        // The next build loads, but the runtime's task does not run: the counter never advances.
        var second = await runner.BuildAsync(project.Dir, CancellationToken.None);
        // Build ids increase by one per build of the same project.
        Assert.Equal(first.Artifact!.BuildId + 1, second.Artifact!.BuildId);
        runtime.TaskStopped = true;
        var started = DateTime.UtcNow;
        var load = await deployer.LoadAsync(project.Dir, null, CancellationToken.None);
        // The failed load lasts at least the 2-s verification timeout and not much longer.
        Assert.InRange(DateTime.UtcNow - started, TimeSpan.FromSeconds(2), TimeSpan.FromSeconds(15));
        Assert.False(load.Ok);
        Assert.True(load.RolledBack);
        Assert.Contains("not verified within 2 s", load.Error);
        // Rollback restores the first image exactly, and the backup directory it came from is
        // kept.
        Assert.Equal(firstImage, File.ReadAllText(installed));
        Assert.True(Directory.Exists(load.BackupDir));
        // The runtime is running again after the rollback.
        Assert.True(runtime.Running);
        var status = await deployer.StatusAsync(project.Dir, CancellationToken.None);
        Assert.Equal(first.Artifact.BuildId, status.LoadedBuildId);
        // Status reports the first build as loaded and names the newer successful build in its
        // verification error.
        Assert.Contains("last successful build is " + second.Artifact.BuildId, status.VerificationError);

        // Loading refuses a build the project no longer matches.
        project.Write("Application.iecapp^/PLC_PRG.prg.st", "PROGRAM PLC_PRG\nEND_PROGRAM\n");
        // Rewriting the program makes the project differ from the last successful build, so load
        // refuses before touching the runtime.
        Assert.Contains("changed since the last successful build", (await deployer.LoadAsync(project.Dir, null, CancellationToken.None)).Error);
    }

    /// <summary>
    /// Tokens that never cancel and a no-op StopApplication are enough to construct Codesys4Jobs.
    /// </summary>
    private sealed class Lifetime : IHostApplicationLifetime
    {
        public CancellationToken ApplicationStarted => CancellationToken.None;
        public CancellationToken ApplicationStopping => CancellationToken.None;
        public CancellationToken ApplicationStopped => CancellationToken.None;
        public void StopApplication() { }
    }

    /// <summary>The clock's timers run a thousand times faster: the jobs' 120-s wait lasts 120 ms.</summary>
    private sealed class FastTime : TimeProvider
    {
        /// <summary>
        /// Timeout.InfiniteTimeSpan is kept as it is, because dividing its -1 ms by 1000 would give
        /// a negative value that timers reject; zero stays zero, and 120 s becomes 120 ms.
        /// </summary>
        private static TimeSpan Scale(TimeSpan t) => t == Timeout.InfiniteTimeSpan ? t : t / 1000;
        public override ITimer CreateTimer(TimerCallback callback, object? state, TimeSpan dueTime, TimeSpan period) =>
            System.CreateTimer(callback, state, Scale(dueTime), Scale(period));
    }

    /// <summary>
    /// Reads the value of a result that carries one; the cast fails for results without a value.
    /// </summary>
    private static object? Value(IResult result) => ((IValueHttpResult)result).Value;
    /// <summary>
    /// Reads Location by reflection, so this works for whichever result type carries it.
    /// </summary>
    private static string Location(IResult result) => (string)result.GetType().GetProperty("Location")!.GetValue(result)!;

    [Fact]
    public async Task Jobs_PastTheBoundedWaitAnswer202_ThenPollAndCancelById()
    {
        // With FastTime the bounded wait in SubmitAsync ends after milliseconds.
        var jobs = new Codesys4Jobs(new Lifetime(), new FastTime());
        // RunContinuationsAsynchronously keeps the job's continuation from running inline inside
        // SetResult.
        var release = new TaskCompletionSource<object>(TaskCreationOptions.RunContinuationsAsynchronously);
        // The job waits on a task nobody has completed yet, so the submit outlasts the wait and
        // answers 202 with a Location.
        var accepted = await jobs.SubmitAsync(_ => release.Task, CancellationToken.None);
        Assert.Equal(StatusCodes.Status202Accepted, ((IStatusCodeHttpResult)accepted).StatusCode);
        var location = Location(accepted);
        Assert.StartsWith("/api/v1/plc/c4/jobs/", location);
        // The job id is the tail of the Location after the jobs prefix.
        var id = location["/api/v1/plc/c4/jobs/".Length..];
        Assert.Equal("running", ((C4JobStatus)Value(jobs.Poll(id))!).Status);

        release.SetResult(new C4BuildResult(true, []));
        // Polls until the job leaves "running", with a 15-s limit so a stuck job fails the test
        // instead of hanging.
        var deadline = DateTime.UtcNow.AddSeconds(15);
        while (((C4JobStatus)Value(jobs.Poll(id))!).Status == "running" && DateTime.UtcNow < deadline) await Task.Delay(10);
        var done = (C4JobStatus)Value(jobs.Poll(id))!;
        Assert.Equal("done", done.Status);
        Assert.True(Assert.IsType<C4BuildResult>(done.Result).Ok);

        // A job still running is cancelled by id; an unknown id is 404.
        var waiting = await jobs.SubmitAsync(async ct => { await Task.Delay(Timeout.Infinite, ct); return "never"; }, CancellationToken.None);
        var second = Location(waiting)["/api/v1/plc/c4/jobs/".Length..];
        // Cancel answers 204; the job's Task.Delay observes the token and ends as "cancelled".
        Assert.Equal(StatusCodes.Status204NoContent, ((IStatusCodeHttpResult)jobs.Cancel(second)).StatusCode);
        deadline = DateTime.UtcNow.AddSeconds(15);
        while (((C4JobStatus)Value(jobs.Poll(second))!).Status == "running" && DateTime.UtcNow < deadline) await Task.Delay(10);
        Assert.Equal("cancelled", ((C4JobStatus)Value(jobs.Poll(second))!).Status);
        // An id that was never issued answers 404.
        Assert.Equal(StatusCodes.Status404NotFound, ((IStatusCodeHttpResult)jobs.Poll("nope")).StatusCode);

        // Within the wait the caller gets the result itself.
        var quick = await jobs.SubmitAsync(_ => Task.FromResult<object>("built"), CancellationToken.None);
        // A job finished within the wait returns its own result, not a job status.
        Assert.Equal("built", Value(quick));
    }
}

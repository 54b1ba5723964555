/*
 * Drives the gateway's CAD sync end to end over the bridge socket, then checks the body identity
 * and launch rules beneath it. CadBrowser opens a viewer tab, sends hello, waits for status and
 * then runs a background loop that answers each bridge call by recording its property_update and
 * replying with the applied revision. The sync tests send control messages through it and wait for
 * matching updates, taking Count before each step as a cursor so that later waits ignore earlier
 * updates. The rule tests call SolidCraftBodyIdentity, SolidCraftDesignState and
 * SolidCraftAppLauncher directly, with no host.
 */
using System.Text.Json.Nodes;
using dalnebex.Connect.Protocols.CadLive;
using dalnebex.Connect.Protocols.SolidCraft;
using dalnebex.Stubs.Servers.CadLive;
using dalnebex.Stubs.Servers.SolidCraft;
using dalnebex.Tests.Core;
using Newtonsoft.Json.Linq;
using Xunit;

namespace dalnebex.Tests.Cad;

/// <summary>A viewer tab on the bridge socket that applies every property_update it is called with.</summary>
internal sealed class CadBrowser : IAsyncDisposable
{
    /// <summary>
    /// Cancelled first in DisposeAsync, which lets the answer loop leave its wait and return.
    /// </summary>
    private readonly CancellationTokenSource _stop = new();
    /// <summary>
    /// Ids of calls already answered; the filter given to NextAsync skips them, so one call is
    /// never recorded or answered twice.
    /// </summary>
    private readonly HashSet<long> _answered = new();
    /// <summary>
    /// Shared by the answer loop and the test thread, so every read and write locks the list
    /// itself; entries stay in arrival order, which is what lets Count serve as the after cursor of
    /// UpdateAsync.
    /// </summary>
    private readonly List<(string Tool, JObject Update)> _updates = new();
    private Task? _loop;

    public BridgeTab Tab { get; private set; } = null!;

    public static async Task<CadBrowser> OpenAsync(GatewayHost host)
    {
        // Connects to the host's base address with a localhost origin.
        var browser = new CadBrowser { Tab = await BridgeTab.ConnectAsync(host.Client.BaseAddress!, "http://localhost:5173") };
        await browser.Tab.SendAsync(new { type = "hello", tabId = "cad-tab", kind = "viewer" });
        // The answer loop starts only once the status reply has been received.
        await browser.Tab.NextAsync("status");
        browser._loop = browser.AnswerAsync();
        return browser;
    }

    public Task ControlAsync(string module, string action, object? fields = null)
    {
        // type, module and action are written after the caller's fields, so they overwrite any
        // field of the same name; ControlAsync("solidCraft", "syncControlStart", new { port = 5 })
        // sends port 5 plus those three.
        var message = fields is null ? new JObject() : JObject.FromObject(fields);
        message["type"] = "control";
        message["module"] = module;
        message["action"] = action;
        return Tab.SendAsync(message);
    }

    /// <summary>The first update (after <paramref name="after"/> updates) that matches.</summary>
    public async Task<JObject> UpdateAsync(Func<JObject, bool> match, int after = 0)
    {
        JObject? found = null;
        // Polls the recorded updates until one matches; for example with Count 3 before an edit,
        // after = 3 considers only the fourth update onward, so a stale snapshot cannot satisfy
        // the wait.
        await Wait.Until(() =>
        {
            lock (_updates) found = _updates.Skip(after).Select(u => u.Update).FirstOrDefault(match);
            return found is not null;
        }, "property_update");
        return found!;
    }

    public int Count { get { lock (_updates) return _updates.Count; } }
    /// <summary>
    /// Distinct names of the tools that delivered updates, in first-seen order.
    /// </summary>
    public string[] Tools { get { lock (_updates) return _updates.Select(u => u.Tool).Distinct().ToArray(); } }

    private async Task AnswerAsync()
    {
        while (!_stop.IsCancellationRequested)
        {
            var next = Tab.NextAsync("call", m => !_answered.Contains((long)m["id"]!));
            // Races the next call against a delay that ends only when _stop is cancelled; the
            // continuation turns that cancelled delay into a completed task.
            await Task.WhenAny(next, Task.Delay(Timeout.Infinite, _stop.Token).ContinueWith(_ => { }));
            if (_stop.IsCancellationRequested) return;
            JObject call;
            // A TimeoutException from NextAsync only starts another wait, so an idle tab keeps the
            // loop alive.
            try { call = await next; }
            catch (TimeoutException) { continue; }
            var id = (long)call["id"]!;
            _answered.Add(id);
            // Expects the update under arguments.property_update; if the cast fails the loop
            // faults, and that fault is swallowed in DisposeAsync.
            var update = (JObject)call["arguments"]!["property_update"]!;
            lock (_updates) _updates.Add(((string)call["tool"]!, update));
            // Echoes the call id; the result is the JSON text of an object whose appliedRevision
            // is copied from the update's revision.
            await Tab.SendAsync(new { type = "result", id, result = new JObject { ["appliedRevision"] = update["revision"] }.ToString() });
        }
    }

    public async ValueTask DisposeAsync()
    {
        // Cancel, close the tab, then await the loop, swallowing any exception it ends with while
        // the tab closes beneath it.
        _stop.Cancel();
        await Tab.DisposeAsync();
        if (_loop is not null) try { await _loop; } catch (Exception) { }
    }
}

[Collection(GatewayCollection.Name)]
public sealed class CadLiveSyncTests
{
    /// <summary>
    /// A cube of edge size placed at x on the X axis; Box("Base", 0, 10) is 10 × 10 × 10, a volume
    /// of 1000.
    /// </summary>
    private static BoxBody Box(string name, double x, double size) => new(name, new[] { size, size, size }, new[] { x, 0, 0 });

    /// <summary>
    /// True for a full snapshot that lists exactly the given number of bodies.
    /// </summary>
    private static bool Snapshot(JObject u, int bodies) => (string?)u["kind"] == "snapshot" && u["bodies"]!.Count() == bodies;

    [Fact]
    public async Task SolidCraft_session_sends_snapshot_and_deltas_keeps_body_identity_and_answers_the_bridge_actions()
    {
        await using var host = await GatewayHost.StartAsync();
        using var app = new SolidCraftControlServer("Gripper", "/designs/Gripper.smod", Box("Base", 0, 10), Box("Finger", 20, 4));
        await using var browser = await CadBrowser.OpenAsync(host);
        await browser.ControlAsync("solidCraft", "syncControlStart", new { port = app.Port });

        var snapshot = await browser.UpdateAsync(u => Snapshot(u, 2));
        Assert.Equal("Gripper", (string?)snapshot["design"]!["name"]);
        Assert.Equal(2, snapshot["geometry"]!.Count());
        // Body name to key, used below to check that keys survive edits, renames and the metadata
        // written to the design.
        var keys = snapshot["bodies"]!.ToDictionary(b => (string)b["name"]!, b => (string)b["key"]!);
        // the body identity lands in the design, one uuid per body, with the fingerprint of its 3MF
        await Wait.Until(() => app.Metadata("io.dalnebex")?["bodies"]?.AsObject().Count == 2, "identity metadata");
        var written = app.Metadata("io.dalnebex")!["bodies"]!.AsObject();
        Assert.Equal(keys["Base"], written.Single(p => (string?)p.Value!["name"] == "Base").Key);
        // The Base fingerprint volume is 10³ = 1000, checked to three decimal places.
        Assert.Equal(1000.0, (double)written[keys["Base"]]!["fp"]!["volume"]!, 3);

        // a resized body goes as a delta; a renamed body keeps its key (same fingerprint)
        var seen = browser.Count;
        app.Edit(bodies => { bodies[1].Body.Size = new[] { 4.0, 4, 8 }; bodies[0].Body.Name = "Plate"; });
        // Only updates after the cursor count, and only a delta that carries geometry.
        var delta = await browser.UpdateAsync(u => (string?)u["kind"] == "delta" && u["geometry"] is not null, seen);
        // Only Finger changed shape, so the delta holds a single geometry entry, carrying Finger's
        // original key; Base shows up under bodies.updated with its new name and its old key.
        Assert.Equal(keys["Finger"], (string?)Assert.Single(delta["geometry"]!)["key"]);
        Assert.Equal(keys["Base"], (string?)delta["bodies"]!["updated"]!.Single(b => (string?)b["name"] == "Plate")["key"]);

        seen = browser.Count;
        await browser.ControlAsync("solidCraft", "syncControlResync");
        // A resync sends a full snapshot of both bodies again.
        await browser.UpdateAsync(u => Snapshot(u, 2), seen);

        await browser.ControlAsync("solidCraft", "syncControlIdentityResolved", new { name = "Plate", designUuid = keys["Base"] });
        await browser.ControlAsync("solidCraft", "syncControlIdentityReset");
        // After the identity reset, the test waits until the app has been asked for
        // metadata.remove.
        await Wait.Until(() => app.Methods.Contains("metadata.remove"), "identity reset");
        // Every update in this session came through the one property request tool.
        Assert.Equal(new[] { SolidCraftWire.PropertyRequestId }, browser.Tools);

        // The service is looked up before stopping, so the wait can watch its session clear.
        var service = host.Service<SolidCraftSyncService>();
        await browser.ControlAsync("solidCraft", "syncControlStop");
        await Wait.Until(() => service.CurrentSession is null, "stopped session");
    }

    [Fact]
    public async Task CadLive_reads_the_plugin_design_and_delegates_SolidCraft()
    {
        var root = Directory.CreateTempSubdirectory("dalnebex-").FullName;
        Directory.CreateDirectory(Path.Combine(root, "config"));
        // A temporary root whose config enables CadLive, handed to the host at start.
        File.WriteAllText(Path.Combine(root, "config", "connect-config.json"), "{\"CadLiveEnabled\": true}");
        await using var host = await GatewayHost.StartAsync(root);
        using var plugin = new CadLivePluginServer("CADLive", "design-7", "Conveyor", Box("Belt", 0, 10), Box("Frame", 30, 5));
        await using var browser = await CadBrowser.OpenAsync(host);
        await browser.ControlAsync("cadLive", "start", new { protocol = "CADLive", cadLivePort = plugin.Port });

        var snapshot = await browser.UpdateAsync(u => Snapshot(u, 2));
        Assert.Equal("design-7", (string?)snapshot["designId"]);
        // The plugin's geometry arrives as STL.
        Assert.Equal("stl", (string?)snapshot["geometry"]![0]!["format"]);
        var seen = browser.Count;
        // Resizing Frame to 5 × 5 × 9 must yield a delta with one geometry entry.
        plugin.Edit(bodies => bodies[1].Size = new[] { 5.0, 5, 9 });
        var delta = await browser.UpdateAsync(u => (string?)u["kind"] == "delta" && u["geometry"] is not null, seen);
        Assert.Single(delta["geometry"]!);
        Assert.Equal(SolidCraftStates.Connected, host.Service<CadLiveSyncService>().SessionStatus);

        using var app = new SolidCraftControlServer("Gripper", null, Box("Base", 0, 10));
        seen = browser.Count;
        // Starting cadLive with the SolidCraft protocol hands the session to the SolidCraft sync,
        // seen as a one-body snapshot.
        await browser.ControlAsync("cadLive", "start", new { protocol = "SolidCraft", port = app.Port });
        await browser.UpdateAsync(u => Snapshot(u, 1), seen);
        Assert.Contains(SolidCraftWire.PropertyRequestId, browser.Tools);
        // Across the test both the sync and async property request tools delivered updates.
        Assert.Contains(SolidCraftWire.PropertyAsyncRequestId, browser.Tools);
        await browser.ControlAsync("cadLive", "stop");
        // Stopping cadLive also ends the SolidCraft session it started.
        await Wait.Until(() => host.Service<SolidCraftSyncService>().CurrentSession is null, "stopped delegation");
    }
}

public sealed class SolidCraftIdentityRuleTests
{
    /// <summary>
    /// Fingerprint of the 3MF of a cube of edge size at x, so equal sizes and positions give equal
    /// fingerprints.
    /// </summary>
    private static ScFingerprint Print(double size, double x = 0) =>
        ScFingerprint.From3mf(SolidCraftControlServer.ThreeMf(new BoxBody("b", new[] { size, size, size }, new[] { x, 0, 0 })))!;

    /// <summary>Body "A" (10 mm cube) and "B" are known; then "A" comes back as <paramref name="name"/> with
    /// <paramref name="size"/>: a known name keeps its uuid, a renamed body with the same fingerprint keeps it too,
    /// a renamed body that changed shape is a question the browser's answer settles.</summary>
    [Theory]
    [InlineData("A", 7, "kept")]
    [InlineData("C", 10, "kept")]
    [InlineData("C", 7, "question")]
    public void Body_identity_follows_names_then_fingerprints_then_answers(string name, double size, string outcome)
    {
        var identity = new SolidCraftBodyIdentity();
        // First pass: no names are known yet, so A and B each get a new uuid, and they differ.
        var first = identity.Reconcile(new[] { "A", "B" },
            new Dictionary<string, ScFingerprint> { ["A"] = Print(10), ["B"] = Print(4, 20) }, null);
        var uuidA = first.UuidOfName["A"];
        Assert.NotEqual(uuidA, first.UuidOfName["B"]);

        var second = identity.Reconcile(new[] { name, "B" },
            new Dictionary<string, ScFingerprint> { [name] = Print(size), ["B"] = Print(4, 20) }, null);
        // B keeps its name and shape, so its uuid holds in every case.
        Assert.Equal(first.UuidOfName["B"], second.UuidOfName["B"]);
        if (outcome == "kept")
        {
            Assert.Equal(uuidA, second.UuidOfName[name]);
            Assert.Empty(second.Questions);
            return;
        }
        // For the renamed and reshaped body, the single question names it and offers A's uuid as
        // the first candidate, and the body gets no uuid until answered.
        var question = Assert.Single(second.Questions);
        Assert.Equal(name, question.Name);
        Assert.Equal(uuidA, question.Candidates[0].Label);
        Assert.False(second.UuidOfName.ContainsKey(name));
        // Once the browser's answer is recorded, the same inputs give the body A's uuid and raise
        // no question.
        identity.Resolve(name, uuidA);
        var answered = identity.Reconcile(new[] { name, "B" },
            new Dictionary<string, ScFingerprint> { [name] = Print(size), ["B"] = Print(4, 20) }, null);
        Assert.Equal(uuidA, answered.UuidOfName[name]);
        Assert.Empty(answered.Questions);
    }

    [Fact]
    public void Duplicate_body_names_get_no_uuid_and_are_reported()
    {
        var result = new SolidCraftBodyIdentity().Reconcile(new[] { "A", "A", "B" },
            new Dictionary<string, ScFingerprint>(), null);
        // Both bodies named A are left without a uuid and only B is keyed, with one duplicate-name
        // problem reported.
        Assert.Equal(new[] { "B" }, result.UuidOfName.Keys);
        Assert.Equal(SolidCraftBodyIdentity.ProblemDuplicateName, Assert.Single(result.Problems).Code);
    }

    [Fact]
    public void Each_occurrence_of_a_component_is_placed_by_its_own_matrix()
    {
        static System.Text.Json.JsonElement Json(string text) => System.Text.Json.JsonDocument.Parse(text).RootElement;
        // One component with two occurrences of Pin: the first without a matrix, the second with a
        // matrix whose element 3 is 100.
        var design = SolidCraftDesignState.Parse(Json("""{"bodies":[{"name":"Pin","feature":7}]}"""),
            Json("""{"component":[{"Id":1,"bodies":["Pin"],"occurrences":[{"Id":1},{"Id":2,"matrix":[1,0,0,100,0,1,0,0,0,0,1,0,0,0,0,1]}]}]}"""),
            Json("{}"), new Dictionary<string, byte[]> { ["Pin"] = [1] });
        // Ordered by occurrence, element 3 of the export matrix is 0 for the first occurrence and
        // 100 for the second.
        Assert.Equal([0d, 100d], design.Geometry.OrderBy(g => g.Key.Occurrence).Select(g => g.MatrixAtExport[3]));
    }
}

/// <summary>Starting SolidCraft.exe is Windows-only: the decision and the command line beneath the process start.</summary>
public sealed class SolidCraftLaunchRuleTests
{
    /// <summary>
    /// Records each requested start instead of starting a process.
    /// </summary>
    private sealed class RecordingHost : ISolidCraftProcessHost
    {
        public List<(string Exe, IReadOnlyList<string> Arguments)> Starts { get; } = new();
        public void Start(string exe, IReadOnlyList<string> arguments) => Starts.Add((exe, arguments));
    }

    [Theory]
    [InlineData(true, true, "Local", "C:/SC/SolidCraft.exe", "Start")]
    [InlineData(true, false, "Local", "C:/SC/SolidCraft.exe", "Disabled")]
    [InlineData(false, true, "Local", "C:/SC/SolidCraft.exe", "Disabled")]
    [InlineData(true, true, "Remote", "C:/SC/SolidCraft.exe", "NotLocal")]
    [InlineData(true, true, "Local", null, "ExeNotFound")]
    public void A_closed_port_starts_SolidCraft_only_on_Windows_for_a_local_tab_with_an_installed_exe(
        bool autoStart, bool windows, string origin, string? exe, string outcome)
    {
        var host = new RecordingHost();
        // The exe check returns true only for the exact exe path of the case, so a null exe is
        // never found.
        var launcher = new SolidCraftAppLauncher(host, Microsoft.Extensions.Logging.Abstractions.NullLogger.Instance,
            () => windows, path => path == exe, () => "/nowhere", () => "/nowhere");
        // autoStart off or a non-Windows platform gives Disabled, a Remote origin gives NotLocal
        // and a null exe gives ExeNotFound; only the first row reaches Start.
        var (decided, found) = launcher.DecideForClosedPort(autoStart, Enum.Parse<dalnebex.Connect.Workers.BridgeOwnerOrigin>(origin), exe);
        Assert.Equal(outcome, decided.ToString());
        if (decided != LaunchOutcome.Start) return;
        // TryStart returns null when the start succeeds, and the command line is --port, the port,
        // then the design path.
        Assert.Null(launcher.TryStart(found!, 7879, "/designs/Gripper.smod"));
        Assert.Equal(new[] { "--port", "7879", "/designs/Gripper.smod" }, Assert.Single(host.Starts).Arguments);
    }
}

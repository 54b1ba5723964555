/*
 * Builds diagnostics output, both from a running host and from hand-made inputs, and opens each
 * ZIP to check its entry names and order, its contents and the redaction of secrets. The host test
 * logs one warning carrying a unique marker and a password. It then finds that warning in the
 * merged bundle, the support ZIP and an upload snapshot, and takes the snapshot through consent.
 * The rule tests drive DiagnosticsLogSink and DiagnosticsLogWriter on a temporary folder, and feed
 * MergedDiagnosticsInput from records made by Entry. They step the snapshot store and the
 * client-log rate limiter with the settable Clock instead of waiting, and read options from
 * in-memory configuration.
 */
using System.IO.Compression;
using System.Text;
using System.Text.Json.Nodes;
using dalnebex.Connect.Api;
using dalnebex.Connect.Core;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Xunit;

namespace dalnebex.Tests.Core;

/// <summary>
/// Diagnostics. Through the composed host: every log line reaches the diagnostics log file
/// (DiagnosticsLoggerProvider → sink → DiagnosticsLogWriter under the data folder); the merged bundle the tray saves,
/// the support ZIP and the upload snapshot are built from it and opened (logs, licence/config summary, /api/status
/// snapshot, secrets redacted); upload options are read from the configuration. Then the rules they rest on.
/// </summary>
[Collection(GatewayCollection.Name)]
public class DiagnosticsTests
{
    /// <summary>
    /// The secret is logged as the password value, and every artifact built afterwards is checked
    /// not to contain it.
    /// </summary>
    private const string Secret = "hunter2-secret-value";

    private static string Read(ZipArchive zip, string name)
    {
        // A missing entry fails with the names the archive does hold, which shows at once a
        // renamed or reordered entry.
        var entry = zip.GetEntry(name) ?? throw new Xunit.Sdk.XunitException($"entry {name} missing; has {string.Join(", ", zip.Entries.Select(e => e.FullName))}");
        using var reader = new StreamReader(entry.Open(), Encoding.UTF8);
        return reader.ReadToEnd();
    }

    [Fact]
    public async Task Merged_bundle_support_zip_and_snapshot_through_the_composed_host()
    {
        await using var host = await GatewayHost.StartAsync();
        // A GUID in the marker makes the line unique in the host's shared log, so Single below
        // finds exactly this warning.
        var marker = "diag-marker-" + Guid.NewGuid().ToString("N");
        host.Service<ILoggerFactory>().CreateLogger("dalnebex.Tests.Diag")
            .LogWarning("{Marker} connecting with password={Password}", marker, Secret);
        var writer = host.Service<DiagnosticsLogWriter>();
        Assert.StartsWith(Path.Combine(host.Root, "data"), writer.Directory);
        var now = DateTimeOffset.UtcNow;

        // Merged bundle (tray "Save Diagnostics": BuildMergedBundle(sp, 15, null, now)).
        var bytes = DiagnosticsBundle.BuildMergedBundle(host.App.Services, 15, now.AddSeconds(-2), now);
        Assert.False(writer.IsFaulted);
        using (var zip = new ZipArchive(new MemoryStream(bytes)))
        {
            // Entry names are compared as an ordered sequence, so a change in the order of the
            // bundle's entries fails here too.
            Assert.Equal(["merged-diagnostics.ndjson", "diagnostics-summary.json", "readme.txt", "logs.txt"],
                zip.Entries.Select(e => e.FullName));
            var events = Read(zip, "merged-diagnostics.ndjson");
            var line = events.Split('\n').Single(l => l.Contains(marker));
            var record = JsonNode.Parse(line)!;
            // The logger's Warning level is written as "warn", and the source as "connect", in the
            // ndjson record.
            Assert.Equal("warn", (string?)record["lvl"]);
            Assert.Equal("connect", (string?)record["src"]);
            Assert.DoesNotContain(Secret, events);
            var logs = Read(zip, "logs.txt");
            Assert.Contains(marker, logs);
            Assert.DoesNotContain(Secret, logs);
            var summary = JsonNode.Parse(Read(zip, "diagnostics-summary.json"))!;
            var license = summary["connect"]!["configSnapshot"]!["license"]!;
            // Without a licence, the config snapshot reports gatewayAllowed as false, and the data
            // directory is the host's data folder.
            Assert.False((bool)license["gatewayAllowed"]!);
            Assert.Equal(Path.Combine(host.Root, "data"), (string?)summary["connect"]!["configSnapshot"]!["dataDirectory"]);
            Assert.NotNull(summary["connect"]!["interfaces"]); // the /api/status snapshot
            Assert.True((double)summary["connect"]!["uiConnectAgeMs"]! >= 2000);
            Assert.Contains("merged-diagnostics.ndjson", Read(zip, "readme.txt"));
        }

        // Support ZIP (the tray's fallback) from the same services.
        using (var ms = new MemoryStream())
        {
            // The support ZIP is written from only the Base part of the captured input. It
            // therefore has three entries and no merged ndjson, and its summary carries
            // license.state at the top level.
            DiagnosticsBundle.WriteZip(ms, DiagnosticsBundle.CaptureMergedInput(host.App.Services, 15, null, now).Base);
            using var zip = new ZipArchive(new MemoryStream(ms.ToArray()));
            Assert.Equal(["logs.txt", "diagnostics-summary.json", "readme.txt"], zip.Entries.Select(e => e.FullName));
            Assert.Contains(marker, Read(zip, "logs.txt"));
            Assert.DoesNotContain(Secret, Read(zip, "logs.txt"));
            Assert.NotNull(JsonNode.Parse(Read(zip, "diagnostics-summary.json"))!["license"]!["state"]);
        }

        // Upload snapshot: frozen ZIP, preview, one-minute consent consumed once.
        var store = new DiagnosticsSnapshotStore();
        // The email is passed with spaces around it, and the snapshot stores it trimmed.
        var snapshot = store.Create(DiagnosticsBundle.CaptureMergedInput(host.App.Services, 15, null, now),
            "gateway stalls", " someone@example.com ");
        Assert.Equal("someone@example.com", snapshot.Email);
        Assert.Contains(snapshot.Preview, l => l.Contains(marker));
        using (var zip = new ZipArchive(new MemoryStream(snapshot.CopyZip())))
        {
            Assert.Equal([DiagnosticsUpload.LogPath, DiagnosticsUpload.EnvironmentPath, DiagnosticsUpload.NotePath, DiagnosticsUpload.ManifestPath],
                zip.Entries.Select(e => e.FullName));
            var log = Read(zip, DiagnosticsUpload.LogPath);
            Assert.Contains(marker, log);
            Assert.DoesNotContain(Secret, log);
            Assert.Equal("gateway stalls", Read(zip, DiagnosticsUpload.NotePath));
            Assert.True((bool)JsonNode.Parse(Read(zip, DiagnosticsUpload.EnvironmentPath))!["logIncluded"]!);
        }
        Assert.Same(snapshot, store.Find(snapshot.Id));
        // Consent is granted only for the snapshot's own hash; any other hash gives null. The
        // nonce it returns is accepted by ConsumeConsent once, and a second use returns false.
        Assert.Null(store.Consent(snapshot.Id, "0"));
        var consent = store.Consent(snapshot.Id, snapshot.Hash)!;
        Assert.True(store.ConsumeConsent(snapshot.Id, consent.Nonce));
        Assert.False(store.ConsumeConsent(snapshot.Id, consent.Nonce));

    }

    // ---- rules ----

    private sealed class Clock(DateTimeOffset now) : TimeProvider
    {
        /// <summary>
        /// Now is a public field that the tests reassign to move time, and GetUtcNow returns it as
        /// it is.
        /// </summary>
        public DateTimeOffset Now = now;
        public override DateTimeOffset GetUtcNow() => Now;
    }

    /// <summary>
    /// A licence status with state "none", false and zero values and empty collections, used
    /// wherever a bundle input needs one.
    /// </summary>
    private static dalnebex.Connect.Licensing.LicenseStatus NoLicense(DateTimeOffset now)
        => new("none", false, 0, 0, now, null, null, null, null, [], new("none", null, now, null), 0, 0);

    /// <summary>
    /// The time is stored as a UTC string in DiagT.Format. The defaults give an info record from
    /// "connect" with no kind and no tab.
    /// </summary>
    private static DiagLogEntry Entry(DateTimeOffset t, string msg, string kind = "", string src = "connect", string lvl = "info", string? tab = null)
        => new() { T = t.UtcDateTime.ToString(DiagT.Format), Src = src, Lvl = lvl, Kind = kind, Msg = msg, Tab = tab };

    [Fact]
    public async Task Writer_keeps_records_queued_before_attach_reads_windows_and_rolls_at_half_the_budget()
    {
        var dir = Directory.CreateTempSubdirectory("dalnebex-diag-").FullName;
        try
        {
            var now = DateTimeOffset.UtcNow;
            var sink = new DiagnosticsLogSink();
            // These two records are written before a writer is attached. Only "early", one minute
            // old, falls inside the five-minute window read below.
            sink.Write(Entry(now.AddMinutes(-30), "old"));
            sink.Write(Entry(now.AddMinutes(-1), "early"));
            // A budget of MaxMB 1 is set. The twelve 64 KiB records below make 768 KiB, which is
            // more than half of 1 MiB, so the file rolls over to diagnostics.1.ndjson. A record
            // written after the roll is still found by ReadWindow.
            await using (var writer = new DiagnosticsLogWriter(dir, new DiagnosticsLogOptions(MaxMB: 1)))
            {
                sink.Attach(writer);
                sink.Write(Entry(now, "late", kind: DiagKind.State));
                await writer.FlushAsync();
                Assert.Equal(["early", "late"], writer.ReadWindow(now.AddMinutes(-5), now).Select(e => e.Msg));
                // The predicate filters within the window: over the last hour, only the State
                // record "late" passes.
                Assert.Equal(["late"], writer.ReadWindow(now.AddHours(-1), now, e => e.Kind == DiagKind.State).Select(e => e.Msg));

                var big = new string('x', 64 * 1024);
                for (var i = 0; i < 12; i++) writer.Enqueue(Entry(now, big));
                await writer.FlushAsync();
                writer.Enqueue(Entry(now, "after-roll"));
                await writer.FlushAsync();
                Assert.True(File.Exists(Path.Combine(dir, "diagnostics.1.ndjson")));
                Assert.Contains("after-roll", writer.ReadWindow(now.AddSeconds(-1), now.AddSeconds(1)).Select(e => e.Msg));
                Assert.False(writer.IsFaulted);
            }
        }
        finally { Directory.Delete(dir, true); }
    }

    [Fact]
    public void Merged_zip_keeps_the_latest_state_per_tab_and_falls_back_to_the_ring_when_the_writer_faulted()
    {
        var buffer = new LogBuffer();
        // The ring buffer's line ends up in the merged events because the input marks the writer
        // as faulted. The token value in that line is redacted.
        buffer.Add("Warning", "Ring", "from-ring token=abcdefgh");
        var now = DateTimeOffset.UtcNow.AddMilliseconds(1);
        var status = NoLicense(now);
        var @base = new DiagnosticsBundleInput(buffer.Snapshot(), "1.0", "os", TimeSpan.FromMinutes(1), "m", now, status, "/data");
        JsonObject State(string v) => new() { ["v"] = v };
        // Two State records for tab t1, from 90 minutes and 1 minute ago. The summary's
        // stateSupersession.running keeps only the newer one, "new".
        var history = new List<DiagLogEntry>
        {
            Entry(now.AddMinutes(-90), "s1", kind: DiagKind.State, tab: "t1") with { State = State("old") },
            Entry(now.AddMinutes(-1), "s2", kind: DiagKind.State, tab: "t1") with { State = State("new") },
        };
        // The window is 15 minutes, so "outside", at 20 minutes old, is dropped and "inside", at 1
        // minute old, is kept.
        var input = new MergedDiagnosticsInput(@base, [Entry(now.AddMinutes(-20), "outside"), Entry(now.AddMinutes(-1), "inside")],
            history, 15, null, null, WriterFaulted: true);
        using var ms = new MemoryStream();
        DiagnosticsBundle.WriteMergedZip(ms, input);
        using var zip = new ZipArchive(new MemoryStream(ms.ToArray()));
        var events = Read(zip, "merged-diagnostics.ndjson");
        Assert.Contains("inside", events);
        Assert.DoesNotContain("outside", events);
        Assert.Contains("from-ring", events);
        Assert.DoesNotContain("abcdefgh", events);
        var running = JsonNode.Parse(Read(zip, "diagnostics-summary.json"))!["stateSupersession"]!["running"]!.AsArray();
        Assert.Equal("new", (string?)Assert.Single(running)!["v"]);
        Assert.True((bool)JsonNode.Parse(Read(zip, "diagnostics-summary.json"))!["nativeMessagingOnly"]!["writerFaulted"]!);
    }

    [Fact]
    public void Snapshot_store_validates_requests_drops_debug_lines_and_expires()
    {
        var clock = new Clock(DateTimeOffset.UtcNow);
        var store = new DiagnosticsSnapshotStore(clock);
        var now = clock.Now;
        var @base = new DiagnosticsBundleInput([], "1.0", "os", TimeSpan.Zero, "m", now, NoLicense(now), "/d");
        // Input builds an input whose window is the given number of minutes. It holds one warn
        // record and one Dbg record, both 1 minute old; only the warn record should reach the
        // preview.
        MergedDiagnosticsInput Input(int minutes) => new(@base,
            [Entry(now.AddMinutes(-1), "kept", lvl: "warn"), Entry(now.AddMinutes(-1), "dropped", lvl: DiagLevel.Dbg)], [], minutes, null, null, false);

        // A 7-minute window is refused while 15 is accepted. An email with a display name, a
        // localhost domain, a licence id of the wrong shape and an unknown kind are each refused
        // with ArgumentException.
        Assert.Throws<ArgumentException>(() => store.Create(Input(7), "n", "a@b.de"));
        Assert.Throws<ArgumentException>(() => store.Create(Input(15), "n", "Name <a@b.de>"));
        Assert.Throws<ArgumentException>(() => store.Create(Input(15), "n", "a@localhost"));
        Assert.Throws<ArgumentException>(() => store.Create(Input(15), "n", "a@b.de", licenseId: "not a licence"));
        Assert.Throws<ArgumentException>(() => store.Create(Input(15), "n", "a@b.de", kind: "other"));

        // With the log included, the preview holds only "kept" and one entry is exported. With
        // includeLog false, the preview is empty and the licence id is dropped as well.
        var s = store.Create(Input(15), "n", "a@b.de", licenseId: "ABCD-EFGH");
        Assert.Equal(["kept"], s.Preview.Select(l => (string?)JsonNode.Parse(l)!["msg"]));
        Assert.Equal(1, s.Scope.ExportedEntries);
        var logFree = store.Create(Input(15), "n", "a@b.de", licenseId: "ABCD-EFGH", includeLog: false);
        Assert.Null(logFree.LicenseId);
        Assert.Empty(logFree.Preview);

        var consent = store.Consent(s.Id, s.Hash)!;
        // Consent lasts a minute, so consuming it at 61 s fails. At 16 minutes the snapshot itself
        // can no longer be found.
        clock.Now = now.AddSeconds(61);
        Assert.False(store.ConsumeConsent(s.Id, consent.Nonce));
        clock.Now = now.AddMinutes(16);
        Assert.Null(store.Find(s.Id));
    }

    [Fact]
    public void Options_and_client_log_rate_limit()
    {
        IConfiguration Config(params (string, string)[] pairs)
            => new ConfigurationBuilder().AddInMemoryCollection(pairs.Select(p => new KeyValuePair<string, string?>(p.Item1, p.Item2))).Build();

        // Out-of-range values are clamped: Minutes 1 becomes 5, MaxMB 9999 becomes 500, and
        // ClientLevel "debug" becomes "info".
        var log = DiagnosticsLogOptions.FromConfiguration(Config(("Diagnostics:Minutes", "1"), ("Diagnostics:MaxMB", "9999"), ("Diagnostics:ClientLevel", "debug")));
        Assert.Equal(new DiagnosticsLogOptions(5, 500, "info"), log);

        var licensing = new dalnebex.Connect.Licensing.LicenseActivationOptions(Config());
        // An empty configuration gives the default portal URL. DalnebexConnect:PortalBaseUrl wins
        // over PortalBaseUrl, and an ftp URL throws InvalidOperationException.
        Assert.Equal(new Uri(DiagnosticsUploadOptions.DefaultPortalBaseUrl), new DiagnosticsUploadOptions(Config(), licensing).PortalBaseUri);
        Assert.Equal(new Uri("https://p.example/x"),
            new DiagnosticsUploadOptions(Config(("DalnebexConnect:PortalBaseUrl", "https://p.example/x"), ("PortalBaseUrl", "https://other.example")), licensing).PortalBaseUri);
        Assert.Throws<InvalidOperationException>(() => new DiagnosticsUploadOptions(Config(("PortalBaseUrl", "ftp://x")), licensing));

        var clock = new Clock(DateTimeOffset.UtcNow);
        var limiter = new DiagnosticsClientLogRateLimiter(clock);
        // Thirty attempts at one fixed instant are made, and exactly RequestLimit succeed. One
        // second later, a new attempt is granted again.
        Assert.Equal(DiagnosticsClientLog.RequestLimit, Enumerable.Range(0, 30).Count(_ => limiter.TryAcquire()));
        clock.Now = clock.Now.AddSeconds(1);
        Assert.True(limiter.TryAcquire());
    }

    [Fact]
    public void Redactor_masks_a_credential_that_begins_like_the_mask_and_keeps_a_mask_as_it_is()
    {
        // The credential value after "password=" is replaced whole by [REDACTED], while text that
        // already holds the mask is returned unchanged.
        Assert.Equal("password=[REDACTED]", SecretRedactor.Redact("password=a-b1c2"));
        Assert.Equal("password [REDACTED]", SecretRedactor.Redact("password [REDACTED]"));
    }
}

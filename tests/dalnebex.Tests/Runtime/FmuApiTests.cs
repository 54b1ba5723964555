/*
 * Tests the FMU model and instance endpoints that MapFmuEndpoints registers, with one FMU built
 * once by FmiWorkerTests.BuildFmu and its lowercase SHA-256 hex. The two Host tests run the
 * composed GatewayHost, where upload, metadata, trust, deletion and leases work but the licence
 * refuses signals, so no FMI worker runs. The BehindLicence test and the provisioning-rules test
 * use Rig, which maps the same endpoints on its own WebApplication with a WorkerManager without a
 * LicenseService and a lease registry on Rig's TestClock, so tests can move lease time forward.
 * The other Rules tests call FmuStore, FmuLeaseRegistry, FmuLeaseReaper and OriginPolicy directly.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using dalnebex.Connect.Api;
using dalnebex.Connect.Config;
using dalnebex.Connect.Core;
using dalnebex.Connect.Protocols.Fmi;
using dalnebex.Connect.Protocols.TwinCat;
using dalnebex.Connect.Security;
using dalnebex.Connect.Workers;
using dalnebex.Tests.Core;
using dalnebex.Tests.Workers;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Xunit;
using static dalnebex.Tests.Core.Wait;

namespace dalnebex.Tests.Runtime;

/// <summary>
/// FMU models and instances (<c>MapFmuEndpoints</c>) with the FMI 3.0 FMU that <see cref="FmiWorkerTests"/> builds.
/// Through the composed host the missing licence keeps the FMI worker from running; behind that check the same
/// endpoints and services, with a <see cref="WorkerManager"/> built as Program builds it but without a LicenseService,
/// run the FMI worker that the manager creates on the co-simulation master the gateway loads.
/// </summary>
[Collection(GatewayCollection.Name)]
public class FmuApiTests
{
    /// <summary>
    /// The Origin header the trust tests expect to be accepted; a missing or different origin is
    /// refused with 403.
    /// </summary>
    private const string OfficialOrigin = "https://webui.example";

    /// <summary>
    /// Built once per test class, so every test uploads identical bytes under the same digest.
    /// </summary>
    private static readonly byte[] Fmu = FmiWorkerTests.BuildFmu(FmiWorkerTests.ModelDescription);
    /// <summary>
    /// Lowercase hex; the metadata test looks the model up by the uppercase form.
    /// </summary>
    private static readonly string Sha = Convert.ToHexString(SHA256.HashData(Fmu)).ToLowerInvariant();

    /// <summary>
    /// An empty body returns a default JsonElement whose ValueKind is Undefined. Clone detaches the
    /// element from its JsonDocument, which is not kept.
    /// </summary>
    private static async Task<(HttpStatusCode Status, JsonElement Body)> Send(HttpClient client, HttpMethod method,
        string url, HttpContent? content = null, string? origin = null)
    {
        using var request = new HttpRequestMessage(method, url) { Content = content };
        if (origin != null) request.Headers.Add("Origin", origin);
        using var response = await client.SendAsync(request);
        var text = await response.Content.ReadAsStringAsync();
        return (response.StatusCode, text.Length == 0 ? default : JsonDocument.Parse(text).RootElement.Clone());
    }

    private static ByteArrayContent Raw(byte[] bytes) =>
        new(bytes) { Headers = { ContentType = new MediaTypeHeaderValue("application/octet-stream") } };

    private static HttpContent Json(object body) => JsonContent.Create(body);

    /// <summary>
    /// Every instance request uses this FMU with allowWebToPlc true; signals default to an empty
    /// array and startOverrides to null.
    /// </summary>
    private static object Instance(string key, object[]? signals = null, object? overrides = null) => new
    {
        instanceKey = key, sha256 = Sha, allowWebToPlc = true, signals = signals ?? [], startOverrides = overrides,
    };

    /// <summary>
    /// fmu.count gives neither dataType nor direction, yet it is mapped as Signal_DI in the
    /// BehindLicence test, so those come from the model.
    /// </summary>
    private static readonly object[] TankSignals =
    [
        new { name = "fmu.inflow", valueReference = 0, dataType = "REAL", direction = "write" },
        new { name = "fmu.level", valueReference = 1, dataType = "REAL", direction = "read" },
        new { name = "fmu.count", valueReference = 3 },
    ];

    // ---- job 1 through the composed host: upload, metadata, trust (official origin), delete refused while in use ----

    [Fact]
    public async Task Host_UploadsRawAndMultipart_DescribesTheModel_TrustsFromTheOfficialOriginOnly_AndRefusesDeleteInUse()
    {
        // Three uploads per minute, so the fourth upload below is refused.
        await using var host = await GatewayHost.StartAsync(extraArgs: ["--FMUManager:UploadRateLimitPerMinute=3"]);
        var client = host.Client;

        var (status, created) = await Send(client, HttpMethod.Post, "/api/models/fmu?sha256=" + Sha, Raw(Fmu));
        Assert.Equal(HttpStatusCode.Created, status);
        Assert.True(created.GetProperty("created").GetBoolean());
        Assert.Equal(("Tank", "{7d1c-tank}", "3.0"), (created.GetProperty("model").GetProperty("modelName").GetString(),
            created.GetProperty("model").GetProperty("guid").GetString(), created.GetProperty("model").GetProperty("fmiVersion").GetString()));

        // A multipart upload of the same bytes hits the cache and answers 200 with created false.
        var form = new MultipartFormDataContent { { new ByteArrayContent(Fmu), "file", "tank.fmu" }, { new StringContent(Sha), "sha256" } };
        (status, var cached) = await Send(client, HttpMethod.Post, "/api/models/fmu", form);
        Assert.Equal((HttpStatusCode.OK, false), (status, cached.GetProperty("created").GetBoolean()));

        // Flipping the last byte makes the header digest wrong. This refused upload still counts
        // as the third one of the minute: raw, multipart, tampered, then 429.
        var tampered = (byte[])Fmu.Clone();
        tampered[^1] ^= 0xFF;
        var body = Raw(tampered);
        body.Headers.Add("X-Content-Sha256", Sha); // the header form of the digest
        (status, var mismatch) = await Send(client, HttpMethod.Post, "/api/models/fmu", body);
        Assert.Equal((HttpStatusCode.UnprocessableEntity, "SHA_MISMATCH"), (status, mismatch.GetProperty("error").GetString()));
        (status, _) = await Send(client, HttpMethod.Post, "/api/models/fmu?sha256=" + Sha, Raw(Fmu));
        Assert.Equal(HttpStatusCode.TooManyRequests, status); // the fourth upload within the minute

        (status, var meta) = await Send(client, HttpMethod.Get, "/api/models/fmu/" + Sha.ToUpperInvariant());
        Assert.Equal((HttpStatusCode.OK, false, 0), (status, meta.GetProperty("trusted").GetBoolean(), meta.GetProperty("interfaces").GetInt32()));
        // The input u has start 2, unit m3/s and can be mapped; k allows a start override.
        var u = meta.GetProperty("variables").EnumerateArray().Single(v => v.GetProperty("name").GetString() == "u");
        Assert.Equal(("input", "2", "m3/s", true), (u.GetProperty("causality").GetString(), u.GetProperty("start").GetString(),
            u.GetProperty("unit").GetString(), u.GetProperty("canMap").GetBoolean()));
        var k = meta.GetProperty("variables").EnumerateArray().Single(v => v.GetProperty("name").GetString() == "k");
        Assert.True(k.GetProperty("startOverrideAllowed").GetBoolean());

        // Trust: the official web UI only; a foreign or missing Origin is refused.
        var trust = $"/api/models/fmu/{Sha}/trust";
        // Without an Origin header the trust route answers 403.
        Assert.Equal(HttpStatusCode.Forbidden, (await Send(client, HttpMethod.Post, trust)).Status);
        Assert.Equal(HttpStatusCode.Forbidden, (await Send(client, HttpMethod.Post, trust, origin: "https://evil.example")).Status);
        (status, var trusted) = await Send(client, HttpMethod.Post, trust, origin: OfficialOrigin);
        Assert.Equal((HttpStatusCode.OK, true), (status, trusted.GetProperty("trusted").GetBoolean()));
        Assert.True(host.Service<FmuStore>().IsTrusted(Sha));
        (status, _) = await Send(client, HttpMethod.Delete, trust, origin: OfficialOrigin);
        Assert.Equal(HttpStatusCode.OK, status);
        Assert.False(host.Service<FmuStore>().IsTrusted(Sha));

        // Delete is refused while an interface uses the model, and succeeds once it is released.
        (status, var lease) = await Send(client, HttpMethod.Post, "/api/models/fmu/instances", Json(Instance("app-1")));
        // An instance without signals is provisioned, so the model is now in use by one interface.
        Assert.Equal(HttpStatusCode.Created, status);
        (status, var inUse) = await Send(client, HttpMethod.Delete, "/api/models/fmu/" + Sha);
        // While leased, delete answers 409 with the number of interfaces using the model.
        Assert.Equal((HttpStatusCode.Conflict, "fmu_in_use", 1), (status, inUse.GetProperty("error").GetString(), inUse.GetProperty("interfaces").GetInt32()));
        // Releasing the lease frees the model; after deletion its metadata is gone.
        Assert.Equal(HttpStatusCode.OK, (await Send(client, HttpMethod.Delete, "/api/models/fmu/instances/" + lease.GetProperty("leaseId").GetString())).Status);
        Assert.Equal(HttpStatusCode.OK, (await Send(client, HttpMethod.Delete, "/api/models/fmu/" + Sha)).Status);
        Assert.Equal(HttpStatusCode.NotFound, (await Send(client, HttpMethod.Get, "/api/models/fmu/" + Sha)).Status);
    }

    // ---- job 2 through the composed host: lease, renew, debounced restart, release, reaper; no worker (no licence) ----

    [Fact]
    public async Task Host_ProvisionsAnInstance_Renews_DebouncesRestart_ReleaseRemovesIt_AndReapsOrphans()
    {
        // The seeded interface "orphan" has an instance key but no lease, so the reaper is
        // expected to remove it.
        var root = Directory.CreateTempSubdirectory("dalnebex-").FullName;
        Directory.CreateDirectory(Path.Combine(root, "config"));
        await File.WriteAllTextAsync(Path.Combine(root, "config", "connect-config.json"), $$"""
            { "interfaces": [ { "id": "orphan", "name": "FMI - left over", "type": "fmi", "enabled": true,
              "fmi": { "fmuSha256": "{{Sha}}", "instanceKey": "crashed-app" }, "signals": [] } ] }
            """);
        // A 2-s lease TTL and a 0.2-s reaper interval let expiry and reaping happen within the
        // test.
        await using var host = await GatewayHost.StartAsync(root, ["--FMUManager:LeaseTtlSeconds=2", "--FMUManager:ReaperIntervalSeconds=0.2"]);
        var client = host.Client;
        var config = host.Service<ConfigStore>();
        Assert.Equal(HttpStatusCode.Created, (await Send(client, HttpMethod.Post, "/api/models/fmu?sha256=" + Sha, Raw(Fmu))).Status);

        // The licence allows no signals here, so the signals are refused; without signals the interface is provisioned.
        var (status, refused) = await Send(client, HttpMethod.Post, "/api/models/fmu/instances", Json(Instance("app-1", TankSignals)));
        // With TankSignals the licence's limit refuses the request with 400 signal_limit_exceeded.
        Assert.Equal((HttpStatusCode.BadRequest, "signal_limit_exceeded"), (status, refused.GetProperty("error").GetString()));
        (status, var lease) = await Send(client, HttpMethod.Post, "/api/models/fmu/instances", Json(Instance("app-1")));
        Assert.Equal(HttpStatusCode.Created, status);
        string id = lease.GetProperty("interfaceId").GetString()!, leaseId = lease.GetProperty("leaseId").GetString()!;
        // The interface id is derived from the instance key by FmuInstanceService.InterfaceIdFor.
        Assert.Equal(FmuInstanceService.InterfaceIdFor("app-1"), id);
        Assert.Equal("fmi", config.Config.Interfaces.Single(i => i.Id == id).Type);

        (status, var renewed) = await Send(client, HttpMethod.Post, $"/api/models/fmu/instances/{leaseId}/renew");
        Assert.Equal((HttpStatusCode.OK, id), (status, renewed.GetProperty("interfaceId").GetString()));
        (status, var restart) = await Send(client, HttpMethod.Post, $"/api/models/fmu/instances/{leaseId}/restart?cause=signal");
        // A restart right after provisioning is skipped as recent_restart.
        Assert.Equal((HttpStatusCode.OK, "recent_restart"), (status, restart.GetProperty("skipped").GetString()));

        (status, var released) = await Send(client, HttpMethod.Delete, "/api/models/fmu/instances/" + leaseId);
        // Releasing the only lease removes the interface; renewing the released lease then answers
        // 404.
        Assert.Equal((HttpStatusCode.OK, true), (status, released.GetProperty("removed").GetBoolean()));
        Assert.DoesNotContain(config.Config.Interfaces, i => i.Id == id);
        Assert.Equal(HttpStatusCode.NotFound, (await Send(client, HttpMethod.Post, $"/api/models/fmu/instances/{leaseId}/renew")).Status);

        // The reaper removes an FMI interface nobody leases, and one whose lease ran out.
        (_, lease) = await Send(client, HttpMethod.Post, "/api/models/fmu/instances", Json(Instance("app-2")));
        // app-2's lease is never renewed, so after its 2-s TTL the reaper removes its interface
        // along with "orphan".
        var expiring = lease.GetProperty("interfaceId").GetString()!;
        await Until(() => config.Config.Interfaces.All(i => i.Id != "orphan" && i.Id != expiring), "the reaper");
    }

    // ---- behind the licence check: the FMI worker runs the provisioned instance on the co-simulation master ----

    [Fact]
    public async Task BehindLicence_ProvisionedInstanceRuns_TrustRestartsIt_RestartIsDebounced_AndTheLastReleaseStopsIt()
    {
        await using var rig = await Rig.StartAsync();
        var client = rig.Client;
        Assert.Equal(HttpStatusCode.Created, (await Send(client, HttpMethod.Post, "/api/models/fmu?sha256=" + Sha, Raw(Fmu))).Status);

        // k = "4" is a start override the worker's model later counts by.
        var request = Instance("app-1", TankSignals, new { k = "4" });
        var (status, first) = await Send(client, HttpMethod.Post, "/api/models/fmu/instances", Json(request));
        Assert.Equal((HttpStatusCode.Created, false), (status, first.GetProperty("fmuTrusted").GetBoolean()));
        var id = first.GetProperty("interfaceId").GetString()!;
        var iface = rig.Config.Config.Interfaces.Single(i => i.Id == id);
        // A write direction maps to Input_FL, read to Signal_FL, and fmu.count without either to
        // Signal_DI; each address is the valueReference.
        Assert.Equal(["fmu.inflow:Input_FL:0", "fmu.level:Signal_FL:1", "fmu.count:Signal_DI:3"],
            iface.Signals.Select(s => $"{s.Name}:{s.Type}:{s.ProtocolAddress}"));
        Assert.Equal("4", iface.Fmi!.StartOverrides!["k"]);

        // Untrusted, the worker stays stopped; trusting from the official UI restarts it and the model runs.
        await Until(() => rig.Manager.GetWorker(id)?.LastError?.Contains("not trusted") == true, "the untrusted refusal");
        (status, var trusted) = await Send(client, HttpMethod.Post, $"/api/models/fmu/{Sha}/trust", origin: OfficialOrigin);
        // Trusting restarts the interface's worker, listed under "restarted".
        Assert.Equal(HttpStatusCode.OK, status);
        Assert.Equal([id], trusted.GetProperty("restarted").EnumerateArray().Select(e => e.GetString()));
        // fmu.count advances in steps of the overridden k = 4, so once it reaches 8 it must be a
        // multiple of 4.
        await Until(() => rig.Store.Get("fmu.count") is int n && n >= 8, "steps counting by the overridden gain");
        Assert.Equal(0, (int)rig.Store.Get("fmu.count")! % 4);
        Assert.Equal(WorkerStatus.Connected, rig.Manager.GetWorker(id)!.Status);

        // A second client shares the interface; a restart right after provisioning is debounced.
        (status, var second) = await Send(client, HttpMethod.Post, "/api/models/fmu/instances", Json(request));
        // Provisioning the same request again shares the existing interface and answers 200
        // instead of 201.
        Assert.Equal((HttpStatusCode.OK, id), (status, second.GetProperty("interfaceId").GetString()));
        string lease1 = first.GetProperty("leaseId").GetString()!, lease2 = second.GetProperty("leaseId").GetString()!;
        var (_, skipped) = await Send(client, HttpMethod.Post, $"/api/models/fmu/instances/{lease1}/restart");
        // The restart soon after provisioning is debounced.
        Assert.Equal("recent_restart", skipped.GetProperty("skipped").GetString());
        // Moving the lease clock 2 s past provisioning ends the debounce window.
        rig.Clock.Now += TimeSpan.FromSeconds(2);
        // The start generation before the restart; a higher one later shows the FMU was reloaded.
        long starts = FmiWorker.StartGenerationOf(id);
        var (_, restarted) = await Send(client, HttpMethod.Post, $"/api/models/fmu/instances/{lease1}/restart");
        Assert.True(restarted.GetProperty("restarted").GetBoolean());
        await Until(() => FmiWorker.StartGenerationOf(id) > starts, "the reloaded FMU");

        // The first release keeps the interface for the other lease; the last one removes it and its worker.
        var (_, r1) = await Send(client, HttpMethod.Delete, "/api/models/fmu/instances/" + lease1);
        // The first release leaves the interface and its worker for the other lease.
        Assert.False(r1.GetProperty("removed").GetBoolean());
        Assert.True(rig.Manager.IsActive(id));
        var (_, r2) = await Send(client, HttpMethod.Delete, "/api/models/fmu/instances/" + lease2);
        // The last release removes the interface; its worker stops and the config ends empty.
        Assert.True(r2.GetProperty("removed").GetBoolean());
        await Until(() => !rig.Manager.IsActive(id), "the worker to stop");
        Assert.Empty(rig.Config.Config.Interfaces);
    }

    // ---- the rules the jobs rest on ----

    private static byte[] Zip(params (string Name, string Text)[] entries)
    {
        using var ms = new MemoryStream();
        // leaveOpen keeps the MemoryStream usable after the archive is disposed, and the archive
        // must be disposed before ToArray so its central directory is written.
        using (var zip = new System.IO.Compression.ZipArchive(ms, System.IO.Compression.ZipArchiveMode.Create, true))
            foreach (var (name, text) in entries)
                using (var w = new StreamWriter(zip.CreateEntry(name).Open())) w.Write(text);
        return ms.ToArray();
    }

    [Fact]
    public async Task Rules_ArchiveAndModelValidation()
    {
        // A private store root, deleted in finally whatever the assertions do.
        var root = Directory.CreateTempSubdirectory("dalnebex-fmu-").FullName;
        try
        {
            // Import hashes the given bytes itself unless a digest is passed, so each case reaches
            // the archive checks rather than a digest mismatch; the size limit defaults to
            // long.MaxValue.
            var store = new FmuStore(root, new FmuOptions(), NullLogger<FmuStore>.Instance);
            async Task<FmuImportResult> Import(byte[] bytes, string? sha = null, long limit = long.MaxValue) =>
                await store.ImportAsync(new MemoryStream(bytes), sha ?? Convert.ToHexString(SHA256.HashData(bytes)), limit, CancellationToken.None);

            Assert.Equal("INVALID_ZIP", (await Import("not a zip"u8.ToArray())).Reason);
            Assert.Equal("FMU_NO_MODEL_DESCRIPTION", (await Import(Zip(("binaries/x86_64-linux/tank.so", "x")))).Reason);
            Assert.Equal("FMU_UNSAFE_PATH", (await Import(Zip(("../evil.txt", "x"), ("modelDescription.xml", "<a/>")))).Reason);
            Assert.Equal("FMU_INVALID_MODEL_DESCRIPTION", (await Import(Zip(("modelDescription.xml", "<fmi")))).Reason);
            Assert.Equal("FMU_NO_CO_SIMULATION", (await Import(FmiWorkerTests.BuildFmu(FmiWorkerTests.ModelDescription
                .Replace("<CoSimulation modelIdentifier=\"tank\"/>", "<ModelExchange modelIdentifier=\"tank\"/>")))).Reason);
            // The search starts at offset 4 to skip the first local header at 0 and find the
            // second. The data starts 30 bytes after its header plus the name length at header+26
            // and the extra-field length at header+28, and 8 of its bytes become 0xFF.
            var corrupt = (byte[])Fmu.Clone(); // the binary's deflated data is not deflate
            var binary = corrupt.AsSpan(4).IndexOf("PK\u0003\u0004"u8) + 4;
            corrupt.AsSpan(binary + 30 + BitConverter.ToUInt16(corrupt, binary + 26) + BitConverter.ToUInt16(corrupt, binary + 28), 8).Fill(0xFF);
            Assert.Equal("INVALID_ZIP", (await Import(corrupt)).Reason);
            // An empty stream is Empty, not a zip error.
            Assert.Equal(FmuImportStatus.Empty, (await Import([], Sha)).Status);
            // A 100-byte limit makes this FMU TooLarge.
            Assert.Equal(FmuImportStatus.TooLarge, (await Import(Fmu, limit: 100)).Status);
            // "abc" is not a valid digest, while the 64-digit digest that does not match the data
            // is SHA_MISMATCH.
            Assert.Equal("INVALID_SHA", (await Import(Fmu, "abc")).Reason);
            Assert.Equal("SHA_MISMATCH", (await Import(Fmu, new string('0', 64))).Reason);
            // No refused upload left metadata behind.
            Assert.Null(store.GetMeta(Sha)); // nothing of the refused uploads is stored
            // The first good import creates the model; the same bytes again are a cache hit.
            Assert.Equal((FmuImportStatus.Created, FmuImportStatus.CacheHit), ((await Import(Fmu)).Status, (await Import(Fmu)).Status));
        }
        finally { Directory.Delete(root, true); }
    }

    [Fact]
    public void Rules_LeaseRenewExpiryAndOrphans()
    {
        // The registry's clock reads this local, so adding to now moves lease time.
        var now = DateTimeOffset.UtcNow;
        var leases = new FmuLeaseRegistry(new FmuOptions { LeaseTtlSeconds = 60 }, () => now);
        // Two leases on one interface, both expiring at t=60 s.
        var a = leases.Acquire("if1", "app");
        var b = leases.Acquire("if1", "app");
        now += TimeSpan.FromSeconds(30);
        // Renewing at t=30 s moves a's expiry to t=90 s.
        Assert.Equal(now + TimeSpan.FromSeconds(60), leases.Renew(a.LeaseId)!.ExpiresAt);
        // At t=61 s b has expired at 60 while a lasts until 90.
        now += TimeSpan.FromSeconds(31); // b expired, a renewed
        Assert.Null(leases.Find(b.LeaseId));
        Assert.Null(leases.Renew(b.LeaseId));
        Assert.Equal(1, leases.CountValid("if1"));
        // Releasing a reports if1 with true, since only a counted as valid; releasing it again
        // gives null.
        Assert.Equal(("if1", true), leases.Release(a.LeaseId)!.Value); // the expired b does not keep it
        Assert.Null(leases.Release(a.LeaseId));

        // Reaped: a once-leased interface as soon as its leases are gone; a never-leased one after the TTL.
        var c = leases.Acquire("if2", "app2");
        // At t=61 s if1 was leased and has none left, so it is reaped; if2 is leased, and if3,
        // never leased, is not yet reaped.
        Assert.Equal(["if1"], leases.CollectOrphans(["if1", "if2", "if3"]));
        now += TimeSpan.FromSeconds(61);
        // At t=122 s c has expired at 121 and if3 is reaped too; Order() makes the comparison
        // independent of the returned order.
        Assert.Equal(["if1", "if2", "if3"], leases.CollectOrphans(["if1", "if2", "if3"]).Order());

        // The reaper manages FMI interfaces that came from provisioning (an instance key) only.
        var config = new ConnectConfig
        {
            Interfaces =
            [
                new InterfaceConfig { Id = "p", Type = "fmi", Fmi = new FmiSettings { InstanceKey = "k" } },
                new InterfaceConfig { Id = "P", Type = "FMI", Fmi = new FmiSettings { InstanceKey = "k2" } },
                new InterfaceConfig { Id = "hand", Type = "fmi", Fmi = new FmiSettings() },
                new InterfaceConfig { Id = "other", Type = "modbus" },
            ],
        };
        // Type matches regardless of case ("FMI"), and an instance key is required, so "hand" and
        // the modbus interface are left out.
        Assert.Equal(["p", "P"], FmuLeaseReaper.ManagedInterfaceIds(config));
    }

    [Fact]
    public void Rules_TrustRoutePath()
    {
        // The route test ignores case, rejects an empty model segment, and requires exactly
        // /api/models/fmu/{model}/trust.
        Assert.True(OriginPolicy.IsFmuTrustPath(new PathString($"/api/models/fmu/{Sha}/trust")));
        Assert.True(OriginPolicy.IsFmuTrustPath(new PathString("/API/Models/FMU/x/TRUST")));
        Assert.False(OriginPolicy.IsFmuTrustPath(new PathString("/api/x/trust")));
        Assert.False(OriginPolicy.IsFmuTrustPath(new PathString("/api/models/fmu//trust")));
        Assert.False(OriginPolicy.IsFmuTrustPath(new PathString($"/api/models/fmu/{Sha}")));
        Assert.False(OriginPolicy.IsFmuTrustPath(new PathString("/api/config/interfaces/x/trust")));
    }

    [Fact]
    public async Task Rules_ProvisioningChecksSignalsAndOverrides_AndAnOverrideOnlyChangeKeepsTheRestartDebounce()
    {
        await using var rig = await Rig.StartAsync();
        var client = rig.Client;
        await Send(client, HttpMethod.Post, "/api/models/fmu?sha256=" + Sha, Raw(Fmu));
        // Returns the status and the body's "code" property, or null when the body is not an
        // object or has no code.
        async Task<(HttpStatusCode, string?)> Provision(object body)
        {
            var (status, answer) = await Send(client, HttpMethod.Post, "/api/models/fmu/instances", Json(body));
            return (status, answer.ValueKind == JsonValueKind.Object && answer.TryGetProperty("code", out var code) ? code.GetString() : null);
        }
        // Signal names are "s" plus the valueReference, so two Signal(0) produce duplicate names.
        object Signal(uint vr, string? dataType = null, string? direction = null) => new { name = "s" + vr, valueReference = vr, dataType, direction };

        // Each refused request below leaves no interface behind, as the check after them confirms.
        Assert.Equal(HttpStatusCode.BadRequest, (await Provision(new { sha256 = Sha })).Item1); // no instance key
        Assert.Equal(HttpStatusCode.BadRequest, (await Provision(new { instanceKey = "a", sha256 = "abc" })).Item1);
        Assert.Equal((HttpStatusCode.NotFound, "fmu_not_found"), await Provision(new { instanceKey = "a", sha256 = new string('0', 64) }));
        Assert.Equal(HttpStatusCode.BadRequest, (await Provision(Instance("a", [Signal(0), Signal(0)]))).Item1); // duplicated name
        // valueReferences 99 and 8, reading vr 0, writing vr 1, and a BOOL type on vr 0 all answer
        // 422 signal_not_exposable.
        foreach (var refused in new[] { Signal(99), Signal(8), Signal(0, direction: "read"), Signal(1, direction: "write"), Signal(0, "BOOL") })
            Assert.Equal((HttpStatusCode.UnprocessableEntity, "signal_not_exposable"), await Provision(Instance("a", [refused])));
        // Overrides on u, mode, on and ghost are refused, unlike the k override used elsewhere.
        foreach (var overrides in new object[] { new { u = "3" }, new { mode = "3" }, new { on = "1" }, new { ghost = "1" } })
            Assert.Equal((HttpStatusCode.UnprocessableEntity, "invalid_start_overrides"), await Provision(Instance("a", overrides: overrides)));
        Assert.Empty(rig.Config.Config.Interfaces);

        // Only a changed live-writable override: the interface is updated in place and the debounce still
        // counts from the provisioning; any other change restarts the debounce.
        var (_, first) = await Send(client, HttpMethod.Post, "/api/models/fmu/instances", Json(Instance("a", [Signal(3)], new { k = "4" })));
        // The lease whose restart debounce the rest of the test checks.
        var lease = first.GetProperty("leaseId").GetString()!;
        rig.Clock.Now += TimeSpan.FromSeconds(2);
        // Changing only k updates the interface in place and answers 200 without a code.
        Assert.Equal((HttpStatusCode.OK, null), await Provision(Instance("a", [Signal(3)], new { k = "5" })));
        Assert.Equal("5", rig.Config.Config.Interfaces.Single().Fmi!.StartOverrides!["k"]);
        // The restart goes ahead: the debounce still counts from provisioning 2 s earlier and has
        // passed.
        var (_, restart) = await Send(client, HttpMethod.Post, $"/api/models/fmu/instances/{lease}/restart");
        Assert.False(restart.TryGetProperty("skipped", out _));
        rig.Clock.Now += TimeSpan.FromSeconds(2);
        // Adding a signal is a change beyond overrides, so it restarts the debounce and the next
        // restart is skipped.
        await Provision(Instance("a", [Signal(3), Signal(1)], new { k = "5" }));
        (_, restart) = await Send(client, HttpMethod.Post, $"/api/models/fmu/instances/{lease}/restart");
        Assert.Equal("recent_restart", restart.GetProperty("skipped").GetString());
    }

    /// <summary>The FMU endpoints and services as Program registers them, with a WorkerManager without a
    /// LicenseService; the lease clock is the test's.</summary>
    private sealed class Rig : IAsyncDisposable
    {
        /// <summary>
        /// A mutable field read by the lease registry's clock delegate, so tests move lease time by
        /// assignment.
        /// </summary>
        public sealed class TestClock { public DateTimeOffset Now = DateTimeOffset.UtcNow; }

        public required string Root { get; init; }
        public required WebApplication App { get; init; }
        public required HttpClient Client { get; init; }
        public required ConfigStore Config { get; init; }
        public required SignalStore Store { get; init; }
        public required WorkerManager Manager { get; init; }
        public required TestClock Clock { get; init; }

        public static async Task<Rig> StartAsync()
        {
            var root = Directory.CreateTempSubdirectory("dalnebex-fmu-").FullName;
            var builder = WebApplication.CreateBuilder();
            // Port 0 lets Kestrel choose a free port; the bound address is read from the server
            // after start.
            builder.WebHost.UseUrls("http://127.0.0.1:0");
            builder.Logging.ClearProviders();
            // The configuration lives in the rig's temp root and starts from whatever LoadAsync
            // finds there.
            var config = new ConfigStore(NullLogger<ConfigStore>.Instance, Path.Combine(root, ConfigStore.ConfigFileName));
            await config.LoadAsync();
            var store = new SignalStore(NullLogger<SignalStore>.Instance, () => 1000);
            var options = new FmuOptions();
            var fmus = new FmuStore(root, options, NullLogger<FmuStore>.Instance);
            var clock = new TestClock();
            var leases = new FmuLeaseRegistry(options, () => clock.Now);
            // With licenseService null the manager runs FMI workers for provisioned interfaces,
            // which the composed host does not.
            var manager = new WorkerManager(config, store, new TcpRouterService(), NullLoggerFactory.Instance,
                NullLogger<WorkerManager>.Instance, licenseService: null, fmuStore: fmus, writeGateStats: new WriteGateStats());
            var services = builder.Services;
            services.AddSingleton(config);
            services.AddSingleton(store);
            services.AddSingleton(options);
            services.AddSingleton(fmus);
            services.AddSingleton(leases);
            services.AddSingleton(manager);
            services.AddSingleton(new FmuUploadRateLimiter(options));
            services.AddSingleton(new FmuInstanceService(config, fmus, leases));
            services.AddSingleton(sp => new BridgePairingService(config, NullLogger<BridgePairingService>.Instance));
            services.AddSingleton(sp => new OriginPolicy(sp.GetRequiredService<IConfiguration>(), config,
                sp.GetRequiredService<BridgePairingService>(), NullLogger<OriginPolicy>.Instance));
            // The hosted service is the same manager instance the tests query, so app start and
            // stop also start and stop its workers.
            services.AddHostedService(_ => manager);
            var app = builder.Build();
            app.MapFmuEndpoints();
            await app.StartAsync();
            // The first listening address becomes the HttpClient's base address.
            var address = app.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()!.Addresses.First();
            return new Rig
            {
                Root = root, App = app, Client = new HttpClient { BaseAddress = new Uri(address) }, Config = config,
                Store = store, Manager = manager, Clock = clock,
            };
        }

        /// <summary>
        /// The client is disposed and the app stopped before the temp root is deleted; an
        /// IOException from the delete is ignored.
        /// </summary>
        public async ValueTask DisposeAsync()
        {
            Client.Dispose();
            await App.StopAsync();
            await App.DisposeAsync();
            try { Directory.Delete(Root, true); } catch (IOException) { }
        }
    }
}

using System.Net;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using dalnebex.Connect;
using dalnebex.Connect.Cli;
using dalnebex.Connect.Licensing;
using dalnebex.Connect.LicenseServer;
using dalnebex.Connect.LicenseServer.Client;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using dalnebex.Tests.Core;
using Xunit;

namespace dalnebex.Tests.Licensing;

/// <summary>
/// The licence server as <c>LicenseServerHost</c> composes it (LAN and loopback admin listener on free ports, a test
/// hardware fingerprint through its options), the gateway's lease client against it, and the lease rules of
/// <c>LeaseService</c> on a manual clock.
/// </summary>
[Collection(dalnebex.Tests.Core.GatewayCollection.Name)]
public class LicenseServerTests
{
    [Fact]
    public async Task Server_ServesHealthAndInfo_GuardsAdminWithItsSecret_PairsOnce_AndRefusesAFloatingTokenNotSignedByTheVendor()
    {
        await using var server = await Server.StartAsync();
        using var lan = LeaseClientConfiguration.CreateHttpClient(server.LanUrl, server.Pin);

        var health = await lan.GetAsync("/health");
        Assert.Equal(HttpStatusCode.OK, health.StatusCode);
        Assert.Equal("ok", (await Read(health)).GetProperty("status").GetString());
        var info = await Read(await lan.GetAsync("/v1/info"));
        Assert.False(string.IsNullOrEmpty(info.GetProperty("serverId").GetString()));
        Assert.Equal(0, info.GetProperty("seats").GetProperty("total").GetInt32());
        // The admin API is not served on the LAN listener.
        Assert.Equal(HttpStatusCode.NotFound, (await lan.GetAsync("/v1/admin/status")).StatusCode);

        using var admin = new HttpClient { BaseAddress = new Uri($"http://127.0.0.1:{server.Listeners.AdminPort}") };
        Assert.Equal(HttpStatusCode.Unauthorized, (await admin.GetAsync("/v1/admin/status")).StatusCode);
        Assert.Equal(HttpStatusCode.Unauthorized, (await admin.SendAsync(server.Admin(HttpMethod.Get, "/v1/admin/status", "wrong"))).StatusCode);
        Assert.Equal(HttpStatusCode.Unauthorized, (await admin.PostAsJsonAsync("/v1/admin/pair-codes", new { name = "press" })).StatusCode);
        Assert.Equal(HttpStatusCode.OK, (await admin.SendAsync(server.Admin(HttpMethod.Get, "/v1/admin/status"))).StatusCode);

        var pairCode = await Read(await admin.SendAsync(server.Admin(HttpMethod.Post, "/v1/admin/pair-codes", body: new { name = "press" })));
        var code = pairCode.GetProperty("code").GetProperty("code").GetString()!;
        Assert.Equal(server.Pin, pairCode.GetProperty("certificateSha256").GetString());
        var pair = await lan.PostAsJsonAsync("/v1/pair", new { code, instanceKey = "gateway-a" });
        Assert.Equal(HttpStatusCode.OK, pair.StatusCode);
        Assert.Equal(HttpStatusCode.Unauthorized, (await lan.PostAsJsonAsync("/v1/pair", new { code, instanceKey = "gateway-b" })).StatusCode);
        var clients = await Read(await admin.SendAsync(server.Admin(HttpMethod.Get, "/v1/admin/clients")));
        Assert.Equal("press", Assert.Single(clients.GetProperty("clients").EnumerateArray()).GetProperty("name").GetString());

        // A floating token signed by any key but the vendor's is refused, and no pool appears.
        var own = Floating.Token(ECDsa.Create(ECCurve.NamedCurves.nistP256), server.SigningKey, server.Fingerprint);
        foreach (var token in new[] { own, "not-a-token" })
        {
            var import = await admin.SendAsync(server.Admin(HttpMethod.Post, "/v1/admin/floating/import", body: new { token }));
            Assert.Equal(HttpStatusCode.BadRequest, import.StatusCode);
            Assert.Contains("License token", (await Read(import)).GetProperty("code").GetString());
        }
        Assert.Equal(0, (await Read(await lan.GetAsync("/v1/info"))).GetProperty("seats").GetProperty("total").GetInt32());
    }

    [Fact]
    public async Task LeaseClient_PairsWithTheServer_AndIsRefusedEntitlementAndSeatWithoutAVendorSignedFloatingToken()
    {
        await using var server = await Server.StartAsync();
        using var admin = new HttpClient { BaseAddress = new Uri($"http://127.0.0.1:{server.Listeners.AdminPort}") };
        var code = (await Read(await admin.SendAsync(server.Admin(HttpMethod.Post, "/v1/admin/pair-codes", body: new { })))).GetProperty("code").GetProperty("code").GetString()!;
        var gatewayDirectory = Directory.CreateTempSubdirectory("dalnebex-gw-").FullName;
        try
        {
            var config = await LeaseClientConfiguration.PairAsync(gatewayDirectory, 5100, server.LanUrl, code, server.Pin, CancellationToken.None);
            Assert.Equal(config, LeaseClientConfiguration.Load(gatewayDirectory, 5100));
            await Assert.ThrowsAsync<ArgumentException>(() =>
                LeaseClientConfiguration.PairAsync(gatewayDirectory, 5101, server.LanUrl, code, server.Pin, CancellationToken.None));

            using var client = new LeaseClient(config);
            await client.StartAsync(CancellationToken.None);
            Assert.Null(client.Entitlement.Current);
            Assert.Equal("no floating entitlement is available", client.Entitlement.Error);
            var seat = await client.AcquireAsync("rest:operator", CancellationToken.None);
            Assert.False(seat.Ok);
            await client.StopAsync(CancellationToken.None);

            // A client whose key the server does not know loses the entitlement with the server's refusal.
            using var stranger = new LeaseClient(config with { ClientKey = new string('k', 43) });
            await stranger.StartAsync(CancellationToken.None);
            Assert.Null(stranger.Entitlement.Current);
            Assert.Equal("invalid client key", stranger.Entitlement.Error);
            await stranger.StopAsync(CancellationToken.None);
        }
        finally { Directory.Delete(gatewayDirectory, true); }
    }

    [Fact]
    public async Task Gateway_PairedWithTheServer_TakesItsLicenceFromTheLeases_AndIsRefusedWithoutAFloatingToken()
    {
        await using var server = await Server.StartAsync();
        using var admin = new HttpClient { BaseAddress = new Uri($"http://127.0.0.1:{server.Listeners.AdminPort}") };
        var code = (await Read(await admin.SendAsync(server.Admin(HttpMethod.Post, "/v1/admin/pair-codes", body: new { })))).GetProperty("code").GetProperty("code").GetString()!;
        var root = Directory.CreateTempSubdirectory("dalnebex-").FullName;
        Directory.CreateDirectory(Path.Combine(root, "license"));
        // The composed host listens on port 0: the pairing is recorded for that listener.
        await LeaseClientConfiguration.PairAsync(Path.Combine(root, "license"), 0, server.LanUrl, code, server.Pin, CancellationToken.None);

        await using var gateway = await GatewayHost.StartAsync(root);
        var status = await Read(await gateway.Client.GetAsync("/api/license/status"));
        Assert.Equal("server", status.GetProperty("licenseSource").GetString());
        Assert.Equal("missing", status.GetProperty("state").GetString());
        Assert.False(status.GetProperty("gatewayAllowed").GetBoolean());
        Assert.Equal(HttpStatusCode.Conflict, (await gateway.Client.PostAsync("/api/seat/acquire", null)).StatusCode);
    }

    [Fact]
    public async Task Cli_LicenseServerRun_NeedsWindows_AndRefusesOtherSubcommands()
    {
        Assert.Null(await Program.RunLicenseServerCliAsync(["license", "status"]));
        Assert.Equal((int)CliExitCode.Usage, await Program.RunLicenseServerCliAsync(["license-server", "stop"]));
        Assert.Equal((int)CliExitCode.Usage, await Program.RunLicenseServerCliAsync(["license-server", "run", "--port", "x"]));
        if (!OperatingSystem.IsWindows())
            Assert.Equal((int)CliExitCode.FingerprintUnavailable, await Program.RunLicenseServerCliAsync(["license-server", "run", "--admin-port", "0"]));
    }

    // ---- rules of LeaseService, on a manual clock ----

    [Fact]
    public async Task PairingCode_IsSingleUse_AndExpiresAfterTenMinutes()
    {
        using var rig = await Rig.CreateAsync(withPool: false);
        var fresh = Code(await rig.Leases.CreatePairCodeAsync("a"));
        rig.Time.Advance(TimeSpan.FromMinutes(10) - TimeSpan.FromSeconds(1));
        await rig.Leases.PairAsync(fresh, "gateway-a");
        Assert.Equal(401, (await Assert.ThrowsAsync<LeaseServerException>(() => rig.Leases.PairAsync(fresh, "gateway-b"))).StatusCode);

        var stale = Code(await rig.Leases.CreatePairCodeAsync("b"));
        rig.Time.Advance(TimeSpan.FromMinutes(10));
        Assert.Equal(401, (await Assert.ThrowsAsync<LeaseServerException>(() => rig.Leases.PairAsync(stale, "gateway-b"))).StatusCode);
    }

    [Fact]
    public async Task Lease_LivesWhileHeartbeated_IsSweptAfterItsTimeout_AndFreesItsSeat()
    {
        using var rig = await Rig.CreateAsync();
        var key = await rig.PairAsync("gateway-a");
        var lease = Json(await rig.Leases.AcquireAsync(key, "gateway-a", "h1"));
        var leaseId = lease.GetProperty("leaseId").GetString()!;
        Assert.Equal(409, (await Assert.ThrowsAsync<LeaseServerException>(() => rig.Leases.AcquireAsync(key, "gateway-a", "h2"))).StatusCode);

        rig.Time.Advance(TimeSpan.FromSeconds(40));
        await rig.Leases.HeartbeatAsync(key, leaseId, "gateway-a::h1");
        rig.Time.Advance(TimeSpan.FromSeconds(40));
        Assert.Equal(1, Json(await rig.Leases.SweepAsync()).GetProperty("seats").GetProperty("used").GetInt32());

        rig.Time.Advance(TimeSpan.FromSeconds(5));
        Assert.Equal(0, Json(await rig.Leases.SweepAsync()).GetProperty("seats").GetProperty("used").GetInt32());
        Assert.Equal(404, (await Assert.ThrowsAsync<LeaseServerException>(() => rig.Leases.HeartbeatAsync(key, leaseId, "gateway-a::h1"))).StatusCode);
        await rig.Leases.AcquireAsync(key, "gateway-a", "h2");
    }

    [Fact]
    public async Task RevokedHolder_IsFenced_AndMayNotReacquireDuringTheCooldown()
    {
        using var rig = await Rig.CreateAsync();
        var key = await rig.PairAsync("gateway-a");
        var leaseId = Json(await rig.Leases.AcquireAsync(key, "gateway-a", "h1")).GetProperty("leaseId").GetString()!;
        await rig.Leases.RevokeAsync(leaseId);
        Assert.Equal(410, (await Assert.ThrowsAsync<LeaseServerException>(() => rig.Leases.HeartbeatAsync(key, leaseId, "gateway-a::h1"))).StatusCode);
        Assert.Equal(410, (await Assert.ThrowsAsync<LeaseServerException>(() => rig.Leases.ReleaseAsync(key, leaseId, "gateway-a::h1"))).StatusCode);

        // The revoked lease runs out (45 s) before the cooldown (60 s) does: the seat is free, the holder still barred.
        rig.Time.Advance(TimeSpan.FromSeconds(50));
        Assert.Equal(409, (await Assert.ThrowsAsync<LeaseServerException>(() => rig.Leases.AcquireAsync(key, "gateway-a", "h1"))).StatusCode);
        await rig.Leases.AcquireAsync(key, "gateway-a", "other");
        rig.Time.Advance(TimeSpan.FromSeconds(60));
        await rig.Leases.AcquireAsync(key, "gateway-a", "h1");
    }

    [Fact]
    public async Task LeaseClient_AdoptsTheServersSignedEntitlementAndSeat_BehindTheSignatureCheck_AndIsFencedOnRevocation()
    {
        // The server's LAN endpoints around a LeaseService whose one pool a test key signed (behind the check); the
        // client validates the chain with that key through LeaseChainValidator's publicKeys seam.
        using var rig = await Rig.CreateAsync();
        var builder = WebApplication.CreateSlimBuilder();
        builder.WebHost.UseKestrel(kestrel => kestrel.Listen(IPAddress.Loopback, 0));
        builder.Services.AddSingleton(rig.Leases).AddSingleton(rig.Journal).AddSingleton(new LicenseServerRuntime())
            .AddSingleton(new LicenseServerListeners()).AddSingleton(new LicenseServerLog()).AddSingleton(rig.SigningKey)
            .AddSingleton(rig.Machine).AddSingleton(new LicenseServerHostOptions(rig.Directory))
            .AddSingleton<FloatingActivationClient>(_ => throw new NotSupportedException());
        await using var app = builder.Build();
        // Refusals reach the client as the host's middleware answers them: the status and the code.
        app.Use(async (context, next) =>
        {
            try { await next(context); }
            catch (LeaseServerException refusal)
            {
                context.Response.StatusCode = refusal.StatusCode;
                await context.Response.WriteAsJsonAsync(new { code = refusal.Code });
            }
        });
        dalnebex.Connect.Api.LicenseServerEndpoints.Map(app);
        await app.StartAsync();
        var baseAddress = new Uri(app.Urls.First());
        var gatewayDirectory = Directory.CreateTempSubdirectory("dalnebex-gw-").FullName;
        try
        {
            var code = Code(await rig.Leases.CreatePairCodeAsync());
            using var pairing = new HttpClient { BaseAddress = baseAddress };
            var config = await LeaseClientConfiguration.PairAsync(gatewayDirectory, 5100, "https://" + baseAddress.Authority, code,
                new string('A', 64), pairing, CancellationToken.None);
            var time = new ManualTime();
            using var client = new LeaseClient(config, new HttpClient { BaseAddress = baseAddress }, time, new LeaseChainValidator(rig.VendorKeys));
            await client.StartAsync(CancellationToken.None);
            var entitlement = client.Entitlement.Current;
            Assert.NotNull(entitlement);
            Assert.Equal(LicenseState.LicensedLifetime, entitlement.State);
            Assert.Equal("lic-1", entitlement.LicenseId);

            var seat = await client.AcquireAsync("rest:operator", CancellationToken.None);
            Assert.True(seat.Ok);
            Assert.Equal((1, 1), (client.Info().Max, client.Info().Used));
            Assert.False((await client.AcquireAsync("rest:other", CancellationToken.None)).Ok);
            time.Advance(TimeSpan.FromSeconds(20));
            Assert.True(await client.HeartbeatAsync(seat.Lease!, CancellationToken.None));

            var lease = Assert.Single(Json(await rig.Leases.LeasesAsync()).GetProperty("leases").EnumerateArray());
            await rig.Leases.RevokeAsync(lease.GetProperty("leaseId").GetString()!);
            time.Advance(TimeSpan.FromSeconds(20));
            Assert.False(await client.HeartbeatAsync(seat.Lease!, CancellationToken.None));
            Assert.Equal(0, client.Info().Used);
            await client.StopAsync(CancellationToken.None);
        }
        finally { Directory.Delete(gatewayDirectory, true); }
    }

    // ---- helpers ----

    private static async Task<JsonElement> Read(HttpResponseMessage response) =>
        JsonDocument.Parse(await response.Content.ReadAsStringAsync()).RootElement.Clone();

    private static JsonElement Json(object value) => JsonSerializer.SerializeToElement(value, new JsonSerializerOptions(JsonSerializerDefaults.Web));

    private static string Code(object created) => Json(created).GetProperty("code").GetString()!;

    /// <summary>Fixed hardware identifiers, as a machine exposes them.</summary>
    internal sealed class TestHardware : IHardwareInfoProvider
    {
        public string GetCpuId() => "BFEBFBFF000906EA";
        public string GetMotherboardSerial() => "BOARD-4711";
        public string GetSystemDiskSignature() => "DISK-0815";
    }

    /// <summary>A clock that moves only when told.</summary>
    internal sealed class ManualTime : TimeProvider
    {
        private DateTimeOffset now = new(2026, 3, 1, 8, 0, 0, TimeSpan.Zero);
        private long ticks = 1;
        public override DateTimeOffset GetUtcNow() => now;
        public override long GetTimestamp() => ticks;
        public override long TimestampFrequency => TimeSpan.TicksPerSecond;
        public void Advance(TimeSpan by) { now += by; ticks += by.Ticks; }
    }

    /// <summary>Floating tokens in the vendor's form, signed with whatever key the test hands in.</summary>
    internal static class Floating
    {
        public static string Token(ECDsa signer, ServerSigningKey server, HardwareFingerprint machine, int seats = 1, string kid = "test")
        {
            var header = new { alg = "ES256", typ = EnvTokenVerifier.Algorithm, kid };
            var payload = new Dictionary<string, object>
            {
                ["iss"] = ConnectLicenseContract.Issuer, ["aud"] = ConnectLicenseContract.Audience, ["schema_version"] = 2,
                ["sub"] = "customer-1", ["contract_version"] = 1, ["license_type"] = ConnectLicenseContract.LifetimeType,
                ["token_id"] = "jti-1", ["license_id"] = "lic-1", ["issued_at"] = "2026-01-01T00:00:00Z",
                ["product"] = ConnectLicenseContract.ConnectInterfaceProduct, [ConnectLicenseContract.MaxSignalsClaim] = 100,
                ["fingerprint_components"] = machine.GetFingerprint().Components, ["licenseMode"] = "floating",
                ["seats"] = seats, ["customerId"] = "cust-1", ["floatingServerKey"] = server.PublicJwk,
            };
            var unsigned = Es256TokenVerifier.Encode(JsonSerializer.SerializeToUtf8Bytes(header)) + "." +
                           Es256TokenVerifier.Encode(JsonSerializer.SerializeToUtf8Bytes(payload));
            var signature = signer.SignData(Encoding.ASCII.GetBytes(unsigned), HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
            return unsigned + "." + Es256TokenVerifier.Encode(signature);
        }
    }

    /// <summary>The licence server host on free loopback ports, in a fresh folder.</summary>
    private sealed class Server : IAsyncDisposable
    {
        private Server(string directory, WebApplication app, HardwareFingerprint fingerprint)
        {
            Directory = directory;
            App = app;
            Fingerprint = fingerprint;
        }

        public string Directory { get; }
        public WebApplication App { get; }
        public HardwareFingerprint Fingerprint { get; }
        public LicenseServerListeners Listeners => App.Services.GetRequiredService<LicenseServerListeners>();
        public ServerSigningKey SigningKey => App.Services.GetRequiredService<ServerSigningKey>();
        public string LanUrl => $"https://127.0.0.1:{Listeners.LanPort}";
        public string Pin => Listeners.CertificateSha256!;
        private string Secret => App.Services.GetRequiredService<LicenseServerRuntime>().Identity!.Record.Secret;

        public static async Task<Server> StartAsync()
        {
            var directory = System.IO.Directory.CreateTempSubdirectory("dalnebex-ls-").FullName;
            var fingerprint = new HardwareFingerprint(new TestHardware());
            var app = LicenseServerHost.Build(new LicenseServerHostOptions(directory, 0, 0, BindAddress: IPAddress.Loopback, Fingerprint: fingerprint), []);
            await app.StartAsync();
            return new Server(directory, app, fingerprint);
        }

        public HttpRequestMessage Admin(HttpMethod method, string path, string? secret = null, object? body = null)
        {
            var request = new HttpRequestMessage(method, path);
            request.Headers.Add("X-RV-Connect-Admin", secret ?? Secret);
            if (body is not null) request.Content = JsonContent.Create(body);
            return request;
        }

        public async ValueTask DisposeAsync()
        {
            await App.StopAsync();
            await App.DisposeAsync();
            try { System.IO.Directory.Delete(Directory, true); } catch (IOException) { }
        }
    }

    /// <summary>
    /// <c>LeaseService</c> composed as the host composes it, on a manual clock, with one floating pool whose token a
    /// test key signed: the key reaches only this validator's <c>publicKeys</c> seam, so the rules are tested behind
    /// the signature check (the product trusts no key).
    /// </summary>
    private sealed class Rig : IDisposable
    {
        private Rig(string directory, ServerSigningKey signingKey, HardwareFingerprint machine, IReadOnlyDictionary<string, string> vendorKeys,
            LeaseJournal journal, LeaseService leases, ManualTime time)
        {
            Directory = directory;
            SigningKey = signingKey;
            Machine = machine;
            VendorKeys = vendorKeys;
            Journal = journal;
            Leases = leases;
            Time = time;
        }

        public string Directory { get; }
        public ServerSigningKey SigningKey { get; }
        public HardwareFingerprint Machine { get; }
        public IReadOnlyDictionary<string, string> VendorKeys { get; }
        public LeaseJournal Journal { get; }
        public LeaseService Leases { get; }
        public ManualTime Time { get; }

        public static async Task<Rig> CreateAsync(bool withPool = true)
        {
            var directory = System.IO.Directory.CreateTempSubdirectory("dalnebex-lease-").FullName;
            var machine = new HardwareFingerprint(new TestHardware());
            var signingKey = new ServerSigningKey(directory);
            using var vendor = ECDsa.Create(ECCurve.NamedCurves.nistP256);
            var keys = new Dictionary<string, string> { ["test"] = vendor.ExportSubjectPublicKeyInfoPem() };
            var pools = new FloatingPoolStore(new FloatingTokenValidator(machine, keys), signingKey);
            var time = new ManualTime();
            var journal = new LeaseJournal(directory);
            var leases = new LeaseService(journal, pools, signingKey, time, new LeaseOptions(15, 45));
            if (withPool)
                Assert.True(Json(await leases.ImportAsync(Floating.Token(vendor, signingKey, machine))).GetProperty("imported").GetBoolean());
            return new Rig(directory, signingKey, machine, keys, journal, leases, time);
        }

        public async Task<string> PairAsync(string instanceKey) =>
            Json(await Leases.PairAsync(Code(await Leases.CreatePairCodeAsync()), instanceKey)).GetProperty("clientKey").GetString()!;

        public void Dispose()
        {
            SigningKey.Dispose();
            try { System.IO.Directory.Delete(Directory, true); } catch (IOException) { }
        }
    }
}

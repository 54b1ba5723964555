/*
 * Checks licensing in two ways. First through GatewayHost's HTTP routes, with the activation,
 * registration and customer portals started locally and named by extra configuration arguments;
 * then by building LicenseStore, LicenseService and the portal clients directly through
 * LocalLicence, which signs ES256 tokens with a key made in the test and hands its public key to
 * the store. FixedHardware supplies the hardware values and TestClock supplies time, so
 * fingerprints and expiry can be stepped. Several route tests branch on whether the real machine
 * yields a valid fingerprint, since that decides whether the gateway talks to a portal at all.
 */
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using dalnebex.Connect.Core;
using dalnebex.Connect.Licensing;
using dalnebex.Connect.Licensing.WriteSeats;
using dalnebex.Stubs.Servers.ActivationPortal;
using dalnebex.Stubs.Servers.CustomerPortal;
using dalnebex.Stubs.Servers.RegistrationPortal;
using dalnebex.Tests.Core;
using Microsoft.Extensions.Logging.Abstractions;
using Xunit;

namespace dalnebex.Tests.Licensing;

/// <summary>
/// The gateway's licensing jobs through the host that <c>Program</c> composes, against the refusing portal
/// stand-ins; then the rules they rest on (token checks, expiry and clock, fingerprint matching), begun behind
/// the signature check through <see cref="LicenseStore"/>'s key seam with a key this test makes and the product
/// never trusts.
/// </summary>
[Collection(GatewayCollection.Name)]
public class GatewayLicensingTests
{
    /// <summary>
    /// The customer key used for setting, masking and refreshing; the tests require it never to
    /// appear unmasked in any answer.
    /// </summary>
    private const string CustomerKeyText = "ak_Press4Line7Cell9Robot2Weld5";

    private static StringContent Json(string json) => new(json, Encoding.UTF8, "application/json");

    private static async Task<JsonElement> ReadAsync(HttpResponseMessage response) =>
        JsonDocument.Parse(await response.Content.ReadAsStringAsync()).RootElement;

    /// <summary>
    /// Throws when the property is absent, so a missing field fails the test at this point.
    /// </summary>
    private static string Text(JsonElement element, string name) => element.GetProperty(name).GetString()!;

    // ----- jobs -----

    [Fact]
    public async Task Status_WithoutVendorToken_IsMissingAndTheGatewayNotAllowed()
    {
        // A fresh folder holds no token, so the state is missing, the gateway is not allowed and
        // the signal limit is zero.
        await using var host = await GatewayHost.StartAsync();
        var status = await ReadAsync(await host.Client.GetAsync("/api/license/status"));
        Assert.Equal("missing", Text(status, "state"));
        Assert.False(status.GetProperty("gatewayAllowed").GetBoolean());
        Assert.Equal(0, status.GetProperty("maxSignals").GetInt32());

        var local = await host.Client.GetAsync("/api/license/local-status");
        Assert.Equal("missing", Text(await ReadAsync(local), "state"));
        // The header carries the licence folder URL-escaped, so it is unescaped before being
        // compared with the licence folder under the host's root.
        Assert.Equal(Path.Combine(host.Root, "license"),
            Uri.UnescapeDataString(local.Headers.GetValues("X-Dalnebex-License-Store").Single()));
        Assert.False(host.Service<LicenseService>().GatewayAllowed);
    }

    [Fact]
    public async Task Activation_OnlineOfflineAndRequestCode_AreRefused()
    {
        await using var portal = await ActivationPortalStandIn.StartAsync();
        // The key's seat is marked as held by another host name, so the portal refuses activation
        // and lists that device.
        portal.TakenSeats["KEY-PRESS-1"] = [("press-hall-pc", DateTimeOffset.Parse("2025-03-01T08:00:00Z"))];
        await using var host = await GatewayHost.StartAsync(extraArgs: [$"--dalnebex:Connect:License:PortalBaseUrl={portal.BaseUri}"]);
        // The real machine's fingerprint decides which of the two answer sets below is expected.
        var machine = host.Service<HardwareFingerprint>().GetFingerprint().IsValid;

        var activate = await host.Client.PostAsync("/api/activation/online/activate", Json("""{"licenseKey":"KEY-PRESS-1"}"""));
        var deactivate = await host.Client.PostAsync("/api/activation/online/deactivate", Json("""{"licenseKey":"KEY-PRESS-1"}"""));
        var code = await host.Client.GetAsync("/api/license/fingerprint-code");
        if (machine)
        {
            Assert.Equal(HttpStatusCode.BadRequest, activate.StatusCode);
            var refused = await ReadAsync(activate);
            // The portal's seat refusal is passed on as a 400 with the error code and the holding
            // devices.
            Assert.Equal("seat-limit-reached", Text(refused, "error"));
            Assert.Equal("press-hall-pc", Text(refused.GetProperty("devices")[0], "hostname"));
            Assert.Equal("deactivation-rejected", Text(await ReadAsync(deactivate), "error"));
            Assert.Equal(HttpStatusCode.OK, code.StatusCode);
        }
        else
        {
            // Without a usable hardware fingerprint the gateway says so and never asks the portal.
            Assert.Equal(HttpStatusCode.ServiceUnavailable, activate.StatusCode);
            // The refusal reason appears under reason, not error, when the fingerprint is missing.
            Assert.Equal("fingerprint-unavailable", Text(await ReadAsync(activate), "reason"));
            Assert.Equal(HttpStatusCode.ServiceUnavailable, deactivate.StatusCode);
            Assert.Equal(HttpStatusCode.ServiceUnavailable, code.StatusCode);
            Assert.Equal(OfflineActivationRequest.FingerprintUnavailable, Text(await ReadAsync(code), "reason"));
            // No recorded request proves the gateway answered without contacting the portal.
            Assert.Empty(portal.Requests);
        }

        // A key made here is not among the keys the gateway trusts, so importing a token it signed
        // must be refused and leave the state missing.
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var import = await host.Client.PostAsync("/api/license/activate",
            Json(JsonSerializer.Serialize(new { token = Tokens.Sign(key, Tokens.Lifetime()) })));
        Assert.Equal(HttpStatusCode.BadRequest, import.StatusCode);
        Assert.Equal("License token was signed by an unknown key.", Text(await ReadAsync(import), "reason"));
        Assert.Equal("missing", Text(await ReadAsync(await host.Client.GetAsync("/api/license/status")), "state"));
    }

    [Fact]
    public async Task CommunityRegistration_IsRefusedByThePortal()
    {
        await using var portal = await RegistrationPortalStandIn.StartAsync();
        await using var host = await GatewayHost.StartAsync(extraArgs: [$"--dalnebex:Connect:License:PortalBaseUrl={portal.BaseUri}"]);

        var register = await host.Client.PostAsync("/api/activation/community/register",
            Json("""{"email":"line.engineer@example.com","productUpdatesConsent":false}"""));
        Assert.Equal(HttpStatusCode.ServiceUnavailable, register.StatusCode);
        Assert.Equal(LicenseService.RegistrationPortalInvalidResponse, Text(await ReadAsync(register), "error"));
        Assert.Equal("line.engineer@example.com", Assert.Single(portal.Registrations).Value);

        var status = await ReadAsync(await host.Client.GetAsync("/api/license/status"));
        Assert.Equal("missing", Text(status, "state"));
        // The failed attempt is remembered in the status under registration, while the licence
        // state stays missing.
        Assert.Equal("failed", Text(status.GetProperty("registration"), "status"));
    }

    [Fact]
    public async Task RuntimeProof_ForLoopbackCallers_VerifiesAgainstThePublishedRecord()
    {
        await using var host = await GatewayHost.StartAsync();
        // 24 random bytes give a 48-character hex nonce; the three-character nonce further down
        // must be refused.
        var nonce = Convert.ToHexString(RandomNumberGenerator.GetBytes(24));
        var response = await host.Client.GetAsync("/api/license/runtime-proof?nonce=" + nonce);
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        var proof = JsonSerializer.Deserialize<LicenseRuntimeProof>(await response.Content.ReadAsStringAsync(), JsonSerializerOptions.Web)!;

        // Exactly one runtime record file is expected under the licence folder, and its port must
        // be the one the test client talks to.
        var file = Assert.Single(Directory.GetFiles(Path.Combine(host.Root, "license", LicenseRuntimeIdentity.RuntimeDirectoryName)));
        var record = JsonSerializer.Deserialize<LicenseRuntimeRecord>(File.ReadAllText(file), JsonSerializerOptions.Web)!;
        Assert.Equal(host.Client.BaseAddress!.Port, record.Port);
        Assert.True(LicenseRuntimeIdentity.Verify(record, nonce, proof.Connection, proof));
        // Changing the nonce by one appended character must make verification fail, so the proof
        // is bound to this nonce.
        Assert.False(LicenseRuntimeIdentity.Verify(record, nonce + "0", proof.Connection, proof));

        var shortNonce = await host.Client.GetAsync("/api/license/runtime-proof?nonce=abc");
        Assert.Equal(HttpStatusCode.BadRequest, shortNonce.StatusCode);
        Assert.Equal(LicenseRuntimeIdentity.ProofUnavailable, Text(await ReadAsync(shortNonce), "error"));
    }

    [Fact]
    public async Task CustomerKeyAndSync_AreRefusedByTheCustomerPortal()
    {
        await using var portal = await CustomerPortalStandIn.StartAsync();
        await using var host = await GatewayHost.StartAsync(extraArgs: [$"--dalnebex:plc:portal={portal.BaseUri}"]);
        // With a usable fingerprint the portal refuses the key as invalid; without one the gateway
        // refuses before asking.
        var refusal = host.Service<HardwareFingerprint>().GetFingerprint().IsValid ? "invalid_key" : "missing_environment_fingerprint";

        // A key this short is refused with 400 before it is stored.
        Assert.Equal(HttpStatusCode.BadRequest, (await host.Client.PostAsync("/api/customer/key", Json("""{"key":"rv_cust_short"}"""))).StatusCode);
        // The double-dollar raw string keeps single braces literal, so only the doubled braces
        // interpolate the key.
        var set = await ReadAsync(await host.Client.PostAsync("/api/customer/key", Json($$"""{"key":"{{CustomerKeyText}}"}""")));
        Assert.True(set.GetProperty("status").GetProperty("hasKey").GetBoolean());
        // Both status answers show the key masked, never the key itself.
        var shown = await host.Client.GetStringAsync("/api/customer/key");
        // For this key the answer keeps its first seven characters followed by three asterisks.
        Assert.Equal("ak_Pres***", Text(JsonDocument.Parse(shown).RootElement, "key"));
        // The raw text of both answers is searched, so no field anywhere may hold the full key.
        Assert.DoesNotContain(CustomerKeyText, set.GetRawText() + shown);
        Assert.Equal(refusal, Text(set.GetProperty("validation"), "status"));

        var target = Path.Combine(host.Root, "repo");
        var sync = await ReadAsync(await host.Client.PostAsync("/api/customer/sync",
            Json(JsonSerializer.Serialize(new { target, project = "press-line", confirmation = "" }))));
        // The plain sync answer carries the same refusal as the key validation.
        Assert.Equal(refusal, Text(sync, "status"));
        var stream = await host.Client.PostAsync("/api/customer/sync/stream",
            Json(JsonSerializer.Serialize(new { target, project = "press-line", confirmation = "" })));
        Assert.Equal("application/x-ndjson", stream.Content.Headers.ContentType!.MediaType);
        // The stream is newline-delimited JSON, one object per line; the last line carries the
        // result, so the body is trimmed before splitting to drop a trailing empty line.
        var last = JsonDocument.Parse((await stream.Content.ReadAsStringAsync()).Trim().Split('\n').Last()).RootElement;
        Assert.Equal(refusal, Text(last.GetProperty("result"), "status"));
        // A refused sync must not create the target folder.
        Assert.False(Directory.Exists(target));

        var cleared = await ReadAsync(await host.Client.PostAsync("/api/customer/key/clear", null));
        Assert.False(cleared.GetProperty("hasKey").GetBoolean());
        // With the key cleared, sync reports missing_key instead of the portal refusal.
        Assert.Equal("missing_key", Text(await ReadAsync(await host.Client.PostAsync("/api/customer/sync",
            Json(JsonSerializer.Serialize(new { target, project = "press-line", confirmation = "" })))), "status"));
    }

    [Fact]
    public async Task WriteSeats_AcquireRenewRelease_FromTheLocalSeatSource()
    {
        await using var host = await GatewayHost.StartAsync();
        var acquired = await ReadAsync(await host.Client.PostAsync("/api/seat/acquire", null));
        var seat = Text(acquired, "seatId");
        // The seat id must be 32 lowercase hex characters and the lease 60 seconds; renewing
        // answers 200 and releasing 204.
        Assert.Matches("^[0-9a-f]{32}$", seat);
        Assert.Equal(60, acquired.GetProperty("leaseSeconds").GetInt32());
        Assert.Equal(HttpStatusCode.OK, (await host.Client.PostAsync("/api/seat/renew?token=" + seat, null)).StatusCode);
        Assert.Equal(HttpStatusCode.NoContent, (await host.Client.DeleteAsync("/api/seat/release?token=" + seat)).StatusCode);

        // Without a licence that names a write-session ceiling the local pool enforces nothing (the licence gate does).
        Assert.False(host.Service<WriteSeatRegistry>().Enforced);
        // With no licence naming a ceiling, the registry does not enforce and the status reports
        // writeSeats as null.
        Assert.Equal(JsonValueKind.Null, (await ReadAsync(await host.Client.GetAsync("/api/license/status"))).GetProperty("writeSeats").ValueKind);
    }

    // ----- the same portal exchanges with a usable fingerprint (the class as the program creates it) -----

    [Fact]
    public async Task ActivationPortal_RefusesActivationAndDeactivation_AndTheLocalLicenceIsKept()
    {
        // Same seat setup as the route test, but here the client gets machine A's fingerprint, so
        // it always reaches the portal.
        await using var portal = await ActivationPortalStandIn.StartAsync();
        portal.TakenSeats["KEY-PRESS-1"] = [("press-hall-pc", DateTimeOffset.Parse("2025-03-01T08:00:00Z"))];
        using var local = new LocalLicence(Tokens.Lifetime());
        // The base address ends in a slash, so relative request paths resolve under api/.
        using var http = new HttpClient { BaseAddress = new Uri(portal.BaseUri, "api/") };
        var client = new LicenseActivationClient(http, Machines.A, local.Service);

        var seatTaken = await client.ActivateAsync("KEY-PRESS-1", CancellationToken.None);
        Assert.Equal((LicenseActivationFailure.PortalRejected, LicenseActivationClientStrings.SeatLimitReached), (seatTaken.Failure, seatTaken.ErrorCode));
        Assert.Equal("press-hall-pc", Assert.Single(seatTaken.Devices!).Hostname);
        // An unknown key is refused with the generic portal-rejected code instead of the
        // seat-limit code.
        Assert.Equal(LicenseActivationClientStrings.PortalRejected, (await client.ActivateAsync("KEY-UNKNOWN", CancellationToken.None)).ErrorCode);

        var deactivated = await client.DeactivateAsync("KEY-PRESS-1", CancellationToken.None);
        Assert.Equal(LicenseActivationClientStrings.DeactivationRejected, deactivated.ErrorCode);
        // A refused deactivation leaves the imported lifetime licence in place, so the gateway
        // stays allowed.
        Assert.True(local.Service.GatewayAllowed);

        // Activation carries the hashed components; deactivation only their aggregate hash.
        Assert.Contains(Machines.A.GetFingerprint().Components[0], portal.Requests[0].Body);
        Assert.DoesNotContain(Machines.A.GetFingerprint().Components[0], portal.Requests[2].Body);
    }

    [Fact]
    public async Task CustomerPortal_ReportsKeysInvalidRevokedOrCoolingDown()
    {
        await using var portal = await CustomerPortalStandIn.StartAsync();
        // No token is imported, so the client runs against a service without a licence.
        using var local = new LocalLicence(null);
        var keys = new CustomerKeyStore(local.Directory);
        using var http = new HttpClient { BaseAddress = portal.BaseUri };
        var client = new CustomerKeyClient(http, keys, Machines.A, local.Service);

        keys.Set(CustomerKeyText);
        Assert.Equal("invalid_key", (await client.RefreshAsync()).Status);
        // An invalid key is kept stored; only the revoked case below removes it.
        Assert.True(keys.HasStoredKey);

        // Together with the refresh above this makes RequestsPerMinute refreshes, so the next one
        // exceeds the portal's per-minute limit and must report cooldown.
        for (var i = 1; i < CustomerPortalStandIn.RequestsPerMinute; i++) await client.RefreshAsync();
        var cooling = await client.RefreshAsync();
        Assert.Equal("cooldown", cooling.Status);
        // The retry delay must lie between one second and one minute.
        Assert.InRange(cooling.RetryAfter!.Value, TimeSpan.FromSeconds(1), TimeSpan.FromMinutes(1));

        // An unreachable portal changes nothing locally.
        var closed = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0);
        closed.Start();
        var port = ((IPEndPoint)closed.LocalEndpoint).Port;
        closed.Stop();
        using (var nowhere = new HttpClient { BaseAddress = new Uri($"http://127.0.0.1:{port}/") })
            Assert.Equal("update_unavailable", (await new CustomerKeyClient(nowhere, keys, Machines.A, local.Service).RefreshAsync()).Status);
        // The unreachable portal left the stored key untouched.
        Assert.True(keys.HasStoredKey);

        var revokedKey = CustomerKeyText + "Revoked";
        portal.RevokedKeys[revokedKey] = true;
        keys.Set(revokedKey);
        var revoked = await client.RefreshAsync();
        Assert.Equal("revoked", revoked.Status);
        Assert.False(revoked.CanDownload);
        // A revoked key blocks downloads and is removed from the store.
        Assert.False(keys.HasStoredKey);
    }

    [Fact]
    public void LocalSeats_FollowTheLicensedWriteSessionCeiling()
    {
        // The max_drives claim of 1 gives a licensed ceiling of one write seat, so the registry
        // enforces.
        using var local = new LocalLicence(Tokens.Lifetime(p => p["max_drives"] = 1));
        using var source = new LocalSeatLeaseSource(local.Store, local.Service);
        using var seats = new WriteSeatRegistry(source);
        Assert.True(seats.Enforced);

        Assert.True(seats.TryEnsure("browser-seat:first").Ok);
        var second = seats.TryEnsure("browser-seat:second");
        Assert.False(second.Ok);
        // The refusal names the current holder in the registry's display form.
        Assert.Equal(WriteSeatRegistry.Display("browser-seat:first"), second.Holder);
        seats.Release("browser-seat:first");
        // Releasing the first holder frees the single seat for the second.
        Assert.True(seats.TryEnsure("browser-seat:second").Ok);
    }

    // ----- rules -----

    [Fact]
    public void Token_UnknownKeyOrBadSignatureRefused_ThenClaimRulesBehindTheCheck()
    {
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var good = Tokens.Sign(key, Tokens.Lifetime());
        // An untrusted LocalLicence passes no extra keys to the store, so a correct signature from
        // an unknown key is still refused.
        using (var vendor = new LocalLicence(null, trusted: false))
            Assert.Equal("License token was signed by an unknown key.", vendor.Store.ValidateToken(good).Error);

        // Here the key enters the store's public keys under the name test, matching the kid that
        // Tokens.Sign writes.
        using var local = new LocalLicence(null, key);
        var store = local.Store;
        Assert.True(store.ValidateToken(good).IsValid);

        var parts = good.Split('.');
        var otherPayload = Es256TokenVerifier.Encode(Encoding.UTF8.GetBytes(JsonSerializer.Serialize(Tokens.Lifetime(p => p["max_signals"] = 100000))));
        // The original header and signature are kept around a different payload, so the signature
        // no longer covers the body.
        Assert.Equal("License token signature is invalid.", store.ValidateToken(parts[0] + "." + otherPayload + "." + parts[2]).Error);
        using (var stranger = ECDsa.Create(ECCurve.NamedCurves.nistP256))
            Assert.Equal("License token signature is invalid.", store.ValidateToken(Tokens.Sign(stranger, Tokens.Lifetime())).Error);
        // A header typ that differs from the expected sender constraint is refused as a type
        // mismatch.
        Assert.Equal("License token type does not match.", store.ValidateToken(Tokens.Sign(key, Tokens.Lifetime(), typ: "JWT")).Error);

        // Signs a default lifetime payload after the given change and returns the store's error
        // text, or null when it is accepted.
        string? Refusal(Action<Dictionary<string, object?>> change) => store.ValidateToken(Tokens.Sign(key, Tokens.Lifetime(change))).Error;
        Assert.Equal("License sender constraint does not match.", Refusal(p => p["sender_constraint"] = "someone-else"));
        const string missing = "License payload is missing required claims.";
        // A wrong issuer, audience, schema version 2 or 3, contract version 0, or a missing
        // token_id all give the same generic missing-claims message.
        Assert.Equal(missing, Refusal(p => p["iss"] = "portal.elsewhere.example"));
        Assert.Equal(missing, Refusal(p => p["aud"] = "other-product"));
        Assert.Equal(missing, Refusal(p => p["schema_version"] = 3));
        Assert.Equal(missing, Refusal(p => p["schema_version"] = 2));
        Assert.Equal(missing, Refusal(p => p["contract_version"] = 0));
        Assert.Equal(missing, Refusal(p => p.Remove("token_id")));
        Assert.Equal("Unknown dalnebex.Connect license type.", Refusal(p => p["license_type"] = "trial"));
        // An annual licence must carry valid_until, while any other type must not.
        Assert.Equal("Annual license expiration is required.", Refusal(p => p["license_type"] = "annual"));
        Assert.Equal("Only annual licenses may contain an expiration.", Refusal(p => p["valid_until"] = "2031-01-01T00:00:00Z"));
        const string component = "Invalid dalnebex.Connect fingerprint component.";
        var hash = new string('a', 64);
        // The refusals cover one component, two equal ones, one that is not hex, and four; the
        // bound token further down carries machine A's three.
        Assert.Equal(component, Refusal(p => p["fingerprint_components"] = new[] { hash }));
        Assert.Equal(component, Refusal(p => p["fingerprint_components"] = new[] { hash, hash }));
        Assert.Equal(component, Refusal(p => p["fingerprint_components"] = new[] { hash, new string('z', 64) }));
        Assert.Equal(component, Refusal(p => p["fingerprint_components"] = new[] { hash, new string('b', 64), new string('c', 64), new string('d', 64) }));
        Assert.Equal("License byte limit is invalid.", Refusal(p => p["max_bytes"] = -1));
        // A negative byte limit and an absent signal limit are both refused.
        Assert.Equal("License signal limit is invalid.", Refusal(p => p.Remove("max_signals")));
    }

    [Fact]
    public void AnnualExpiry_HasThirtyDaysGrace_AndTheClockNeverRunsBack()
    {
        var clock = new TestClock(DateTimeOffset.Parse("2029-06-01T00:00:00Z"));
        var annual = Tokens.Lifetime(p => { p["license_type"] = "annual"; p["valid_until"] = "2030-01-01T00:00:00Z"; });
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        using var local = new LocalLicence(annual, key, clock);
        // The clock starts about seven months before valid_until, so the licence is active and the
        // gateway allowed.
        Assert.Equal(("active", true), (local.Service.GetStatus().State, local.Service.GatewayAllowed));

        clock.Now = DateTimeOffset.Parse("2030-01-21T00:00:00Z");
        var grace = local.Service.GetStatus();
        Assert.Equal(("grace", true), (grace.State, grace.GatewayAllowed));
        // Twenty days past valid_until, ten of the thirty grace days remain, the state is grace
        // and the gateway still allowed.
        Assert.Contains("10 day(s) of grace", grace.Warning);

        clock.Now = DateTimeOffset.Parse("2030-02-01T00:00:01Z");
        // Just over 31 days past valid_until is beyond the grace period, so the licence is expired
        // and the gateway not allowed.
        Assert.Equal(("expired", false), (local.Service.GetStatus().State, local.Service.GatewayAllowed));

        // Turning the clock back does not revive it, neither in this process nor after a restart.
        clock.Now = DateTimeOffset.Parse("2029-06-01T00:00:00Z");
        Assert.Equal("expired", local.Service.GetStatus().State);
        using var restarted = local.Restart(clock);
        Assert.Equal(("expired", false), (restarted.Service.GetStatus().State, restarted.Service.GatewayAllowed));
        // The store over the same folder still reports an effective time past that point, so the
        // clock moved back cannot revive the licence.
        Assert.True(restarted.Store.GetEffectiveNow() > DateTimeOffset.Parse("2030-02-01T00:00:00Z"));

        // A clock behind the token's sign date reads as the sign date.
        var early = new TestClock(DateTimeOffset.Parse("2020-01-01T00:00:00Z"));
        using var fresh = new LocalLicence(annual, key, early);
        // With the clock before the payload's issued_at, the effective time equals issued_at.
        Assert.Equal(DateTimeOffset.Parse("2029-01-01T00:00:00Z"), fresh.Store.GetEffectiveNow());
    }

    [Fact]
    public void Fingerprint_NeedsTwoUsableComponents_AndTwoOfThreeToMatch()
    {
        var placeholderBoard = new HardwareFingerprint(new FixedHardware("BFEBFBFF000906EA", "To be filled by O.E.M.", "S4EWNX0R123456"));
        var print = placeholderBoard.GetFingerprint();
        // The board value is counted unavailable, leaving CPU and disk as two components, which is
        // still valid.
        Assert.True(print.IsValid);
        Assert.Equal(2, print.Components.Count);
        Assert.Equal(new[] { "Motherboard Serial" }, print.UnavailableComponents);
        // Only the CPU value is usable here, which is one component and not enough.
        Assert.False(new HardwareFingerprint(new FixedHardware("BFEBFBFF000906EA", "Default string", " ")).GetFingerprint().IsValid);

        var a = Machines.A.GetFingerprint().Components;
        // The new board shares CPU and disk with machine A, two of three, so it matches; the other
        // PC shares only the CPU.
        Assert.True(HardwareFingerprint.Matches(Machines.NewBoard.GetFingerprint().Components, a));
        Assert.False(HardwareFingerprint.Matches(Machines.OtherPc.GetFingerprint().Components, a));

        // A token bound to machine A: accepted where two components still match, refused elsewhere.
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        // The token lists machine A's three component hashes, binding it to that machine.
        var bound = Tokens.Sign(key, Tokens.Lifetime(p => p["fingerprint_components"] = a.ToArray()));
        using (var sameBoardless = new LocalLicence(null, key, fingerprint: Machines.NewBoard))
            Assert.True(sameBoardless.Store.ValidateToken(bound).IsValid);
        using (var other = new LocalLicence(null, key, fingerprint: Machines.OtherPc))
            Assert.Equal("Hardware fingerprint does not match this machine.", other.Store.ValidateToken(bound).Error);
        using (var blind = new LocalLicence(null, key, fingerprint: new HardwareFingerprint(new FixedHardware("", "", ""))))
            Assert.Equal("hardware fingerprint unavailable", blind.Store.ValidateToken(bound).Error);
    }

    // ----- helpers -----

    private sealed class FixedHardware(string cpu, string board, string disk) : IHardwareInfoProvider
    {
        public string GetCpuId() => cpu;
        public string GetMotherboardSerial() => board;
        public string GetSystemDiskSignature() => disk;
    }

    private static class Machines
    {
        /// <summary>
        /// All three machines share the CPU value and differ in board, disk or both, which sets how
        /// many components match.
        /// </summary>
        public static readonly HardwareFingerprint A = new(new FixedHardware("BFEBFBFF000906EA", "PF2XK4LM", "S4EWNX0R123456"));
        public static readonly HardwareFingerprint NewBoard = new(new FixedHardware("BFEBFBFF000906EA", "PF9ZZ1QR", "S4EWNX0R123456"));
        public static readonly HardwareFingerprint OtherPc = new(new FixedHardware("BFEBFBFF000906EA", "MB77311A", "WD-WX12A3456789"));
    }

    private sealed class TestClock(DateTimeOffset now) : ILicenseClock
    {
        /// <summary>
        /// Settable, so a test can move time forwards or back between calls; UtcNow reads the same
        /// value.
        /// </summary>
        public DateTimeOffset Now { get; set; } = now;
        public DateTimeOffset UtcNow => Now;
    }

    /// <summary>Builds ES256 licence tokens signed by a key made here (never one the product trusts).</summary>
    private static class Tokens
    {
        public static Dictionary<string, object?> Lifetime(Action<Dictionary<string, object?>>? change = null)
        {
            // Defaults form a lifetime licence with no valid_until; token_id gets a new value on
            // each call, so two tokens never share it.
            var payload = new Dictionary<string, object?>
            {
                ["iss"] = ConnectLicenseContract.Issuer,
                ["aud"] = ConnectLicenseContract.Audience,
                ["schema_version"] = 1,
                ["sub"] = "line.engineer@example.com",
                ["contract_version"] = 1,
                ["license_type"] = "lifetime",
                ["token_id"] = "tok-" + Guid.NewGuid().ToString("N"),
                ["license_id"] = "lic-press-line",
                ["issued_at"] = "2029-01-01T00:00:00Z",
                ["max_signals"] = 500,
            };
            // The change runs after the defaults, so it can override or remove any claim.
            change?.Invoke(payload);
            return payload;
        }

        public static string Sign(ECDsa key, Dictionary<string, object?> payload, string typ = LicensePublicKeyPin.ExpectedSenderConstraint)
        {
            // Header and body are base64url-encoded JSON; the kid test matches the name
            // LocalLicence gives the public key.
            var header = Es256TokenVerifier.Encode(Encoding.UTF8.GetBytes(JsonSerializer.Serialize(new { alg = "ES256", typ, kid = "test" })));
            var body = Es256TokenVerifier.Encode(Encoding.UTF8.GetBytes(JsonSerializer.Serialize(payload)));
            // The signature covers the ASCII text header.body and uses the fixed-length r and s
            // encoding that ES256 in JWS expects.
            var signature = key.SignData(Encoding.ASCII.GetBytes(header + "." + body), HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
            return header + "." + body + "." + Es256TokenVerifier.Encode(signature);
        }
    }

    /// <summary>
    /// A licence store and service in a temporary folder. <paramref name="key"/> enters through the store's
    /// <c>publicKeys</c> seam (behind the signature check); without it (or untrusted) only the product's keys
    /// count, and there are none. A given payload is signed and imported.
    /// </summary>
    private sealed class LocalLicence : IDisposable
    {
        private readonly ECDsa? key;
        private readonly bool ownsKey;
        private readonly HardwareFingerprint? fingerprint;

        public LocalLicence(Dictionary<string, object?>? payload, ECDsa? key = null, ILicenseClock? clock = null,
            bool trusted = true, HardwareFingerprint? fingerprint = null, string? directory = null)
        {
            // The key is disposed here only when this instance made it; a key passed in belongs to
            // the caller.
            ownsKey = key is null && trusted;
            this.key = key ?? (trusted ? ECDsa.Create(ECCurve.NamedCurves.nistP256) : null);
            this.fingerprint = fingerprint;
            Directory = directory ?? System.IO.Directory.CreateTempSubdirectory("dalnebex-lic-").FullName;
            // Without a key no extra public keys reach the store, so only the product's own keys
            // count.
            var keys = this.key is null ? null
                : new Dictionary<string, string> { ["test"] = this.key.ExportSubjectPublicKeyInfoPem() };
            // The fingerprint defaults to machine A, and a null clock is passed through unchanged.
            Store = new LicenseStore(NullLogger<LicenseStore>.Instance, clock, Directory, keys, fingerprint ?? Machines.A);
            Service = new LicenseService(Store, NullLogger<LicenseService>.Instance);
            // The service is initialised before any import, with no token of its own.
            Service.Initialize(null);
            if (payload is not null)
                Assert.True(Service.ImportActivation(Tokens.Sign(this.key!, payload)).IsValid);
        }

        public string Directory { get; }
        public LicenseStore Store { get; }
        public LicenseService Service { get; }

        /// <summary>A new store and service over the same folder (a restart), sharing the key.</summary>
        public LocalLicence Restart(ILicenseClock clock) => new(null, key, clock, fingerprint: fingerprint, directory: Directory);

        public void Dispose()
        {
            Service.Dispose();
            if (ownsKey) key!.Dispose();
            // The folder is deleted last, after the service is disposed; an IOException during
            // deletion is ignored.
            try { System.IO.Directory.Delete(Directory, true); } catch (IOException) { }
        }
    }
}

using System.Net;
using dalnebex.Connect;
using dalnebex.Connect.Api;
using dalnebex.Connect.Core;
using dalnebex.Connect.Security;
using Microsoft.AspNetCore.Cors.Infrastructure;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging.Abstractions;
using Xunit;

namespace dalnebex.Tests.Core;

/// <summary>
/// Request admission: the API key middleware (keys, session cookies), the request gate (origin,
/// fetch site, host), the CORS policy provider and the <c>/__open</c> local page. First through the composed host from
/// loopback, then the rules for remote peers and each origin case.
/// </summary>
[Collection(GatewayCollection.Name)]
public class AdmissionTests
{
    private const string Key = "gw-key-1";
    private const string DevKey = "dev-key-1";
    private const string Trusted = "https://trusted.example";
    private const string Foreign = "https://evil.example";

    private static async Task<HttpResponseMessage> Send(HttpClient client, HttpMethod method, string url,
        params (string Name, string Value)[] headers)
    {
        using var request = new HttpRequestMessage(method, url);
        foreach (var (name, value) in headers)
        {
            // The Host goes through the typed property so the request carries it instead of the
            // host of the base address.
            if (name == "Host") request.Headers.Host = value;
            else request.Headers.TryAddWithoutValidation(name, value);
        }
        return await client.SendAsync(request);
    }

    [Fact]
    public async Task Admission_through_the_composed_host()
    {
        await using var host = await GatewayHost.StartAsync(extraArgs: ["--ApiKey=" + Key, "--TRUSTED_ORIGINS:0=" + Trusted]);
        // Redirects are not followed and cookies are not kept. The 302 and its Set-Cookie are
        // therefore seen directly, and a cookie is sent only where a step adds it.
        using var client = new HttpClient(new SocketsHttpHandler { AllowAutoRedirect = false, UseCookies = false })
            { BaseAddress = host.Client.BaseAddress };
        var get = HttpMethod.Get;

        // Loopback callers without a key, without an Origin or from a loopback/trusted one, are admitted.
        Assert.Equal(HttpStatusCode.OK, (await Send(client, get, "/api/status")).StatusCode);
        Assert.Equal(HttpStatusCode.OK, (await Send(client, get, "/api/status", ("Origin", "http://localhost:5173"))).StatusCode);
        var trusted = await Send(client, get, "/api/status", ("Origin", Trusted));
        Assert.Equal(HttpStatusCode.OK, trusted.StatusCode);
        Assert.Equal(Trusted, trusted.Headers.GetValues("Access-Control-Allow-Origin").Single());
        // A foreign origin, or a cross-site fetch without one, is refused.
        Assert.Equal(HttpStatusCode.Forbidden, (await Send(client, get, "/api/status", ("Origin", Foreign))).StatusCode);
        Assert.Equal(HttpStatusCode.Forbidden, (await Send(client, get, "/api/status", ("Sec-Fetch-Site", "cross-site"))).StatusCode);

        // Preflight: the trusted origin is answered, a foreign one gets no CORS grant.
        var preflight = await Send(client, HttpMethod.Options, "/api/status", ("Origin", Trusted), ("Access-Control-Request-Method", "POST"));
        Assert.Equal(Trusted, preflight.Headers.GetValues("Access-Control-Allow-Origin").Single());
        var foreignPreflight = await Send(client, HttpMethod.Options, "/api/status", ("Origin", Foreign), ("Access-Control-Request-Method", "POST"));
        Assert.False(foreignPreflight.Headers.Contains("Access-Control-Allow-Origin"));

        // A host name the gateway does not answer to needs the key: header, or the cookie a query-key navigation gets.
        Assert.Equal(HttpStatusCode.Forbidden, (await Send(client, get, "/api/status", ("Host", "gw.example"))).StatusCode);
        Assert.Equal(HttpStatusCode.OK, (await Send(client, get, "/api/status", ("Host", "gw.example"), ("X-API-Key", Key))).StatusCode);
        // The query key is removed from the redirect and the other parameters are kept.
        // "?apikey=…&x=1" becomes "/api/status?x=1".
        var exchange = await Send(client, get, "/api/status?apikey=" + Key + "&x=1", ("Sec-Fetch-Dest", "document"));
        Assert.Equal(HttpStatusCode.Redirect, exchange.StatusCode);
        Assert.Equal("/api/status?x=1", exchange.Headers.Location!.OriginalString);
        var cookie = exchange.Headers.GetValues("Set-Cookie").Single();
        Assert.StartsWith(CookieNames.ApiKey + "=", cookie);
        Assert.Contains("httponly", cookie, StringComparison.OrdinalIgnoreCase);
        Assert.Equal(HttpStatusCode.OK, (await Send(client, get, "/api/status", ("Host", "gw.example"),
            ("Cookie", cookie.Split(';')[0]))).StatusCode);

        // /__open: a page opened directly by the user on this machine is redirected to; anything else is refused.
        var open = await Send(client, get, "/__open?path=/api/status", ("Sec-Fetch-Site", "none"), ("Sec-Fetch-Mode", "navigate"));
        Assert.Equal((HttpStatusCode.Redirect, "/api/status"), (open.StatusCode, open.Headers.Location!.OriginalString));
        var notNavigation = await Send(client, get, "/__open?path=/api/status");
        Assert.Equal(HttpStatusCode.Forbidden, notNavigation.StatusCode);
        Assert.Contains("Sec-Fetch-Site is not none", await notNavigation.Content.ReadAsStringAsync());
        // "//evil.example" would be a protocol-relative target, so it is refused as a bad request
        // instead of redirected.
        Assert.Equal(HttpStatusCode.BadRequest, (await Send(client, get, "/__open?path=//evil.example",
            ("Sec-Fetch-Site", "none"), ("Sec-Fetch-Mode", "navigate"))).StatusCode);
    }

    // ---- rules ----

    private sealed class Rig : IAsyncDisposable
    {
        private readonly string _root;

        private Rig(string root, ConfigStore config, OriginPolicy policy)
        {
            _root = root;
            Config = config;
            Policy = policy;
        }

        public ConfigStore Config { get; }
        public OriginPolicy Policy { get; }

        public static async Task<Rig> StartAsync(bool devRemoteAllowed = false)
        {
            var root = Directory.CreateTempSubdirectory("dalnebex-adm-").FullName;
            var config = new ConfigStore(NullLogger<ConfigStore>.Instance, Path.Combine(root, "connect-config.json"));
            await config.LoadAsync();
            // The remote dev opt-in is persisted in the security settings, the same as the later
            // calls in the tests.
            if (devRemoteAllowed) await config.UpdateSecuritySettingsAsync(c => c.DevRemoteAllowed = true);
            var settings = new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string?>
            {
                ["TRUSTED_ORIGINS:0"] = Trusted, [ConnectSettings.ApiKey] = Key, [ConnectSettings.DevApiKey] = DevKey,
            }).Build();
            var pairing = new BridgePairingService(config, NullLogger<BridgePairingService>.Instance);
            return new Rig(root, config, new OriginPolicy(settings, config, pairing, NullLogger<OriginPolicy>.Instance));
        }

        public RequestGate Gate() => new(Policy, Config, new EmbeddedShellAssets([]), NullLogger.Instance, Key, DevKey, pairingEnabled: true);

        public ApiKeyMiddleware Keys(RequestDelegate next) => new(next, new ConfigurationBuilder().AddInMemoryCollection(
            new Dictionary<string, string?> { [ConnectSettings.ApiKey] = Key, [ConnectSettings.DevApiKey] = DevKey }).Build(),
            NullLogger<ApiKeyMiddleware>.Instance);

        public ValueTask DisposeAsync()
        {
            try { Directory.Delete(_root, true); } catch (IOException) { }
            return ValueTask.CompletedTask;
        }
    }

    /// <summary>
    /// The default peer is not a loopback address, so requests built here count as remote unless a
    /// test passes a peer.
    /// </summary>
    private static DefaultHttpContext Request(string path, string peer = "192.0.2.10", string host = "127.0.0.1:5100",
        string method = "GET", params (string Name, string Value)[] headers)
    {
        var context = new DefaultHttpContext();
        context.Connection.RemoteIpAddress = IPAddress.Parse(peer);
        context.Request.Method = method;
        context.Request.Scheme = "http";
        context.Request.Host = new HostString(host);
        // The query is split off the path. For example, "/?apikey=k" gives Path "/" and
        // QueryString "?apikey=k".
        var query = path.IndexOf('?');
        context.Request.Path = query < 0 ? path : path[..query];
        if (query >= 0) context.Request.QueryString = new QueryString(path[query..]);
        foreach (var (name, value) in headers) context.Request.Headers.Append(name, value);
        return context;
    }

    /// <summary>Runs the key middleware; the proof it tagged, or null when the request was refused.</summary>
    private static async Task<ConnectAccessProof?> Authenticate(Rig rig, DefaultHttpContext context)
    {
        var passed = false;
        await rig.Keys(_ => { passed = true; return Task.CompletedTask; }).InvokeAsync(context, rig.Config);
        // The proof is read only when the middleware called next. A refusal, including a cookie
        // exchange, yields null.
        return passed ? ConnectAccess.GetProof(context) : null;
    }

    [Fact]
    public async Task Api_and_dev_keys_and_session_cookies_of_remote_peers()
    {
        await using var rig = await Rig.StartAsync();
        var remote = (string path, (string, string)[] headers) => Request(path, headers: headers);

        Assert.Null(await Authenticate(rig, remote("/api/status", [])));
        Assert.Equal(ConnectAccessProof.Header, await Authenticate(rig, remote("/api/status", [("X-API-Key", Key)])));
        Assert.Equal(ConnectAccessProof.Header, await Authenticate(rig, remote("/api/status", [("Authorization", "Bearer " + Key)])));
        Assert.Null(await Authenticate(rig, remote("/api/status", [("X-API-Key", "wrong")])));
        // The query key is no key on a plain request; on a document navigation it is exchanged for a cookie.
        Assert.Null(await Authenticate(rig, remote("/api/status?apikey=" + Key, [])));
        var navigation = remote("/?apikey=" + Key, [("Sec-Fetch-Dest", "document")]);
        // A key navigation is not passed on. It is answered with a redirect that sets the session
        // cookie.
        Assert.Null(await Authenticate(rig, navigation));
        Assert.Equal(StatusCodes.Status302Found, navigation.Response.StatusCode);
        Assert.StartsWith(CookieNames.ApiKey + "=", navigation.Response.Headers.SetCookie.ToString());

        // Session cookies: valid, expired, signed with another key.
        var cookie = ApiKeyMiddleware.SessionCookie.Gateway;
        var valid = cookie.Encode(Key, DateTimeOffset.UtcNow.AddHours(1));
        Assert.Equal(ConnectAccessProof.Cookie, await Authenticate(rig, remote("/api/status", [("Cookie", $"{CookieNames.ApiKey}={valid}")])));
        // This cookie expired a minute ago and must be refused even though its key is right.
        Assert.Null(await Authenticate(rig, remote("/api/status",
            [("Cookie", $"{CookieNames.ApiKey}={cookie.Encode(Key, DateTimeOffset.UtcNow.AddMinutes(-1))}")])));
        // This cookie is signed with a key other than the gateway key.
        Assert.Null(await Authenticate(rig, remote("/api/status",
            [("Cookie", $"{CookieNames.ApiKey}={cookie.Encode("other", DateTimeOffset.UtcNow.AddHours(1))}")])));

        // Loopback-only paths need a dev proof from remote peers; the dev key counts only with the remote dev opt-in.
        Assert.Null(await Authenticate(rig, remote("/connect/x", [("X-API-Key", Key)])));
        Assert.Null(await Authenticate(rig, remote("/connect/x", [("X-Dev-Key", DevKey)])));
        await rig.Config.UpdateSecuritySettingsAsync(c => c.DevRemoteAllowed = true);
        Assert.Equal(ConnectAccessProof.DevHeader, await Authenticate(rig, remote("/connect/x", [("X-Dev-Key", DevKey)])));
        var dev = ApiKeyMiddleware.SessionCookie.Dev.Encode(DevKey, DateTimeOffset.UtcNow.AddHours(1));
        // A dev session cookie also admits ordinary API paths.
        Assert.Equal(ConnectAccessProof.DevCookie, await Authenticate(rig, remote("/api/status", [("Cookie", $"{CookieNames.DevKey}={dev}")])));

        // Loopback peers pass without a key, unless an unconsumed proxy header says the caller is elsewhere; /health is open.
        Assert.Equal(ConnectAccessProof.Loopback, await Authenticate(rig, Request("/connect/x", peer: "127.0.0.1")));
        // An IPv4-mapped IPv6 loopback address counts as loopback.
        Assert.Equal(ConnectAccessProof.Loopback, await Authenticate(rig, Request("/api/status", peer: "::ffff:127.0.0.1")));
        // A loopback peer that forwards for a remote address loses the loopback pass and needs a
        // key.
        Assert.Null(await Authenticate(rig, Request("/api/status", peer: "127.0.0.1", headers: [("X-Forwarded-For", "192.0.2.10")])));
        Assert.Equal(ConnectAccessProof.None, await Authenticate(rig, remote("/health", [])));
    }

    /// <summary>Runs the gate; the admission it recorded, or null when it refused (403).</summary>
    private static async Task<OriginReason?> Admit(RequestGate gate, DefaultHttpContext context)
    {
        var passed = false;
        await gate.InvokeAsync(context, _ => { passed = true; return Task.CompletedTask; });
        if (!passed)
        {
            Assert.Equal(StatusCodes.Status403Forbidden, context.Response.StatusCode);
            return null;
        }
        // A pass without a recorded admission is read as NoOrigin.
        return context.Items.TryGetValue(OriginAdmission.ItemKey, out var item) ? ((OriginAdmission)item!).Reason : OriginReason.NoOrigin;
    }

    [Fact]
    public async Task Origin_fetch_site_and_host_admission()
    {
        await using var rig = await Rig.StartAsync();
        var gate = rig.Gate();
        var origin = (string value) => Request("/api/status", headers: [("Origin", value)]);

        Assert.Equal(OriginReason.Configured, await Admit(gate, origin(Trusted)));        // trusted from configuration
        // A trailing slash on the origin is normalized away before the comparison.
        Assert.Equal(OriginReason.Configured, await Admit(gate, origin(Trusted + "/")));  // normalized
        Assert.Null(await Admit(gate, origin(Foreign)));                                   // foreign
        Assert.Null(await Admit(gate, origin("null")));                                    // opaque origin
        Assert.Equal(OriginReason.NoOrigin, await Admit(gate, Request("/api/status")));    // missing
        Assert.Equal(OriginReason.Loopback, await Admit(gate, origin("http://localhost:5173")));
        Assert.Equal(OriginReason.Loopback, await Admit(gate, origin("http://[::1]:3000")));
        // The origin matches the request's own host and port, so it is same origin without any
        // configuration.
        Assert.Equal(OriginReason.SameOrigin, await Admit(gate, Request("/api/status", host: "10.0.0.2:5100",
            headers: [("Origin", "http://10.0.0.2:5100")])));
        // An origin the operator adds (persisted settings) is trusted from then on.
        Assert.True(await rig.Policy.AddAsync("https://added.example"));
        Assert.Equal(OriginReason.Configured, await Admit(gate, origin("https://added.example")));

        // Without an Origin the fetch site decides.
        Assert.Null(await Admit(gate, Request("/api/status", headers: [("Sec-Fetch-Site", "cross-site")])));
        Assert.Equal(OriginReason.SameOrigin, await Admit(gate, Request("/api/status", headers: [("Sec-Fetch-Site", "same-origin")])));
        // "none" means the user opened the page directly, so it is treated as same origin.
        Assert.Equal(OriginReason.SameOrigin, await Admit(gate, Request("/api/status", headers: [("Sec-Fetch-Site", "none")])));

        // The official web origin reaches the FMU trust route only, and only to POST/DELETE.
        Assert.Equal(OriginReason.Configured, await Admit(gate, Request("/api/models/fmu/ab12/trust", method: "POST",
            headers: [("Origin", "https://webui.example")])));
        // The same route is refused to this origin for GET.
        Assert.Null(await Admit(gate, Request("/api/models/fmu/ab12/trust", headers: [("Origin", "https://webui.example")])));
        Assert.Null(await Admit(gate, origin("https://webui.example")));

        // Host names: loopback, IP literals and the trusted origins' hosts pass; others need the gateway key.
        Assert.NotNull(await Admit(gate, Request("/api/status", host: "trusted.example")));
        Assert.Null(await Admit(gate, Request("/api/status", host: "gw.example")));
        Assert.NotNull(await Admit(gate, Request("/api/status", host: "gw.example", headers: [("X-API-Key", Key)])));

        // Preflight and the runtime configuration are always open; the pairing route refuses a foreign non-socket caller.
        Assert.NotNull(await Admit(gate, Request("/api/status", host: "gw.example", method: "OPTIONS", headers: [("Origin", Foreign)])));
        Assert.NotNull(await Admit(gate, Request(ApiPaths.RuntimeConfig, host: "gw.example", headers: [("Origin", Foreign)])));
        Assert.Null(await Admit(gate, Request(ApiPaths.BridgePairing, headers: [("Origin", Foreign)])));

        // With the remote dev opt-in a dev-key caller skips the host rule, but a foreign Origin is still refused.
        await rig.Config.UpdateSecuritySettingsAsync(c => c.DevRemoteAllowed = true);
        Assert.NotNull(await Admit(gate, Request("/api/status", host: "gw.example", headers: [("X-Dev-Key", DevKey)])));
        Assert.Null(await Admit(gate, Request("/api/status", host: "gw.example", headers: [("X-Dev-Key", DevKey), ("Origin", Foreign)])));
    }

    [Fact]
    public async Task Cors_policy_allows_loopback_trusted_and_the_official_origin_on_the_trust_route()
    {
        await using var rig = await Rig.StartAsync();
        var provider = new OriginCorsPolicyProvider(rig.Policy);
        async Task<bool> Allowed(string origin, string path = "/api/status", string method = "GET")
        {
            // The preflight carries the requested method, so the provider can apply its route and
            // method rule.
            var context = Request(path, method: "OPTIONS", headers: [("Access-Control-Request-Method", method)]);
            var policy = await provider.GetPolicyAsync(context, null!);
            // Every policy supports credentials. An allowed origin is therefore echoed back rather
            // than answered with a wildcard.
            Assert.True(policy!.SupportsCredentials);
            return policy.IsOriginAllowed(origin);
        }

        Assert.True(await Allowed(Trusted));
        Assert.True(await Allowed("http://localhost:5173"));
        // The first official origin is allowed on an ordinary route as well.
        Assert.True(await Allowed(OriginPolicy.DalnebexOrigins[0]));
        Assert.False(await Allowed(Foreign));
        Assert.True(await Allowed("https://webui.example", "/api/models/fmu/ab12/trust", "POST"));
        Assert.False(await Allowed("https://webui.example", "/api/models/fmu/ab12/trust", "GET"));
        Assert.False(await Allowed("https://webui.example"));
    }
}

/*
 * Drives the gateway's browser bridge over a real WebSocket. BridgeTab connects as a browser tab
 * with a chosen Origin, and a background pump parses each complete text frame into a JSON object
 * and stores it. NextAsync then polls that store for a frame of a given type. TestPrompter keeps
 * pairing prompts so a test can answer them later through the stored callback. The tests use these
 * pieces to check the hello/status handshake, a tool call answered by the tab, relayed log lines,
 * origin admission, and how pairing decisions, cooldowns and the prompt limit show up as close
 * codes.
 */
using System.Net;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using dalnebex.Connect.Api;
using dalnebex.Connect.Core;
using dalnebex.Connect.Security;
using dalnebex.Connect.Workers;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json.Linq;
using Xunit;
using static dalnebex.Tests.Core.Wait;

namespace dalnebex.Tests.Core;

/// <summary>A browser tab on the bridge socket: a ClientWebSocket whose frames are collected in order.</summary>
internal sealed class BridgeTab : IAsyncDisposable
{
    private readonly ClientWebSocket _socket = new();
    /// <summary>
    /// Frames in arrival order, shared by the pump task and NextAsync, so every access locks this
    /// list. Frames are never removed.
    /// </summary>
    private readonly List<JObject> _received = new();
    /// <summary>
    /// Null until the upgrade succeeds; DisposeAsync awaits it so the receive loop ends before the
    /// socket is disposed.
    /// </summary>
    private Task? _pump;

    /// <summary>
    /// Null while the socket is open; it is set once the gateway's close frame has been received,
    /// which ClosedWithAsync polls for.
    /// </summary>
    public WebSocketCloseStatus? CloseStatus => _socket.CloseStatus;

    /// <summary>Opens the socket; a refused upgrade throws with <see cref="HttpStatusCode"/> in the data.</summary>
    public static async Task<BridgeTab> ConnectAsync(Uri http, string? origin)
    {
        var tab = new BridgeTab();
        // Without this, HttpStatusCode stays unset on a refused upgrade and RefusedAsync would
        // have no status to read.
        tab._socket.Options.CollectHttpResponseDetails = true;
        if (origin is not null) tab._socket.Options.SetRequestHeader("Origin", origin);
        // Keeps host and port of the HTTP base address but switches the scheme to ws and replaces
        // the path with the bridge socket path.
        var uri = new UriBuilder(http) { Scheme = "ws", Path = BridgeAuth.WebSocketPath }.Uri;
        try { await tab._socket.ConnectAsync(uri, CancellationToken.None); }
        catch (WebSocketException ex)
        {
            // The status goes into the exception's Data and the exception is rethrown, so the
            // stack trace is kept.
            ex.Data["status"] = tab._socket.HttpStatusCode;
            throw;
        }
        // The pump starts only once the socket is open.
        tab._pump = tab.PumpAsync();
        return tab;
    }

    public static async Task<HttpStatusCode> RefusedAsync(Uri http, string origin)
    {
        var ex = await Assert.ThrowsAsync<WebSocketException>(() => ConnectAsync(http, origin));
        // Unboxes the status that ConnectAsync stored in Data.
        return (HttpStatusCode)ex.Data["status"]!;
    }

    /// <summary>The close code the gateway ended the socket with, waited for up to 15 s.</summary>
    public static async Task<int> ClosedWithAsync(Uri http, string origin)
    {
        // By the time the tab is disposed the gateway has closed the socket, so DisposeAsync skips
        // the close handshake and only awaits the pump.
        await using var tab = await ConnectAsync(http, origin);
        await Until(() => tab.CloseStatus is not null, "close");
        return (int)tab.CloseStatus!.Value;
    }

    /// <summary>
    /// Any object is serialized through JObject, so anonymous members give the wire names as
    /// written: new { type = "claim" } becomes {"type":"claim"}, sent as one complete text frame.
    /// </summary>
    public Task SendAsync(object message) => _socket.SendAsync(Encoding.UTF8.GetBytes(JObject.FromObject(message).ToString()),
        WebSocketMessageType.Text, true, CancellationToken.None);

    public async Task<JObject> NextAsync(string type, Func<JObject, bool>? match = null)
    {
        JObject? found = null;
        await Until(() =>
        {
            // Matching starts from the first frame, so an earlier frame of the same type is
            // returned again; the match filter is how a caller picks a later one.
            lock (_received) found = _received.FirstOrDefault(m => (string?)m["type"] == type && (match is null || match(m)));
            return found is not null;
        }, type + " frame");
        return found!;
    }

    private async Task PumpAsync()
    {
        // A message larger than 64 KiB arrives over several reads, which are appended to the
        // memory stream until EndOfMessage.
        var buffer = new byte[64 * 1024];
        // A WebSocketException from a dropped connection ends the pump quietly, so awaiting it in
        // DisposeAsync does not throw.
        try
        {
            while (_socket.State == WebSocketState.Open)
            {
                using var frame = new MemoryStream();
                WebSocketReceiveResult result;
                do
                {
                    result = await _socket.ReceiveAsync(buffer, CancellationToken.None);
                    frame.Write(buffer, 0, result.Count);
                } while (!result.EndOfMessage);
                // A close frame carries no JSON, so the loop stops before parsing.
                if (result.MessageType == WebSocketMessageType.Close) break;
                lock (_received) _received.Add(JObject.Parse(Encoding.UTF8.GetString(frame.ToArray())));
            }
        }
        catch (WebSocketException) { }
    }

    public async ValueTask DisposeAsync()
    {
        // Only a socket that is still open gets a close handshake.
        if (_socket.State == WebSocketState.Open)
            try { await _socket.CloseAsync(WebSocketCloseStatus.NormalClosure, null, CancellationToken.None); }
            catch (WebSocketException) { }
        // Awaiting the pump before Dispose keeps ReceiveAsync from running on a disposed socket.
        if (_pump is not null) await _pump;
        _socket.Dispose();
    }
}

/// <summary>Stands in for the tray dialog: prompts are kept until the test answers them.</summary>
internal sealed class TestPrompter : IBridgePairingPrompter
{
    /// <summary>
    /// Each entry keeps the origin and the callback the pairing service passed; calling Decide
    /// answers that prompt.
    /// </summary>
    public List<(string Origin, Action<BridgePairingDecision> Decide)> Prompts { get; } = new();

    public void Prompt(string origin, Action<BridgePairingDecision> onDecision)
    {
        lock (Prompts) Prompts.Add((origin, onDecision));
    }
}

/// <summary>
/// Sharing the gateway collection keeps xUnit from running these tests in parallel with the other
/// gateway tests.
/// </summary>
[Collection(GatewayCollection.Name)]
public sealed class BrowserBridgeTests
{
    [Fact]
    public async Task Tab_lists_answers_a_call_and_receives_gateway_logs()
    {
        await using var host = await GatewayHost.StartAsync();
        var bridge = host.Service<WebViewerBridge>();
        await using var tab = await BridgeTab.ConnectAsync(host.Client.BaseAddress!, "http://localhost:5173");
        await tab.SendAsync(new { type = "hello", tabId = "tab-1", kind = "viewer" });
        var status = await tab.NextAsync("status");
        Assert.Equal("tab-1", (string?)status["tabId"]);
        // The tabKey from the status frame authenticates the tab; this loopback tab gets the flag
        // set, while the paired remote tab further down does not.
        Assert.True(bridge.AuthenticateTab((string?)status["tabKey"]).Grant!.SolidCraftAllowed);

        await tab.SendAsync(new { type = "claim" });
        // The claim is handled asynchronously, so ownership is polled.
        await Wait.Until(() => bridge.HasOwner, "owner");
        var entry = Assert.Single(bridge.GetTabList());
        Assert.Equal("tab-1", entry.TabId);

        var target = bridge.ResolveTarget("tab-1", null).Tab!;
        // Not awaited yet: the call stays pending until the tab replies with a result frame
        // carrying the same id, and only then does it complete with the result string.
        var answer = bridge.CallBrowserAsync("scene_info", new Dictionary<string, JsonElement>
            { ["depth"] = JsonSerializer.SerializeToElement(2) }, TimeSpan.FromSeconds(15), null,
            target.Target, BrowserCallPurpose.Internal, CancellationToken.None);
        var call = await tab.NextAsync("call");
        Assert.Equal("scene_info", (string?)call["tool"]);
        Assert.Equal(2, (int)call["arguments"]!["depth"]!);
        await tab.SendAsync(new { type = "result", id = (long)call["id"]!, result = "{\"nodes\":3}" });
        Assert.Equal("{\"nodes\":3}", await answer);

        host.Service<ILoggerFactory>().CreateLogger("BridgeTest").LogWarning("relayed line {Marker}", "m-42");
        // The filter picks out the frame holding the marker, because other log frames may already
        // have arrived.
        var log = await tab.NextAsync("log", m => m["lines"]!.Any(l => ((string?)l["msg"])!.Contains("m-42")));
        Assert.Equal("warn", (string?)log["lines"]!.First(l => ((string?)l["msg"])!.Contains("m-42"))["level"]);
    }

    [Fact]
    public async Task Bridge_admits_loopback_and_paired_origins_and_refuses_foreign_ones()
    {
        await using var host = await GatewayHost.StartAsync();
        var http = host.Client.BaseAddress!;
        // A foreign plain-HTTP origin is refused at the upgrade with 403, so no socket opens.
        Assert.Equal(HttpStatusCode.Forbidden, await BridgeTab.RefusedAsync(http, "http://evil.example"));
        // A TLS origin may be paired, but without an operator dialog it is closed with 4405.
        Assert.Equal(BridgePairingCloseCodes.Unavailable, await BridgeTab.ClosedWithAsync(http, "https://viewer.example"));

        await using var local = await BridgeTab.ConnectAsync(http, "http://127.0.0.1:3000");
        await local.SendAsync(new { type = "hello", tabId = "local" });
        await local.NextAsync("status");
        // Both sides are cast to nullable ints, so the assertion shows the socket is still open.
        Assert.Equal((int?)null, (int?)local.CloseStatus);
    }

    [Fact]
    public async Task Pairing_prompts_once_persists_the_decision_and_limits_prompts()
    {
        await using var host = await GatewayHost.StartAsync();
        var http = host.Client.BaseAddress!;
        var pairing = host.Service<BridgePairingService>();
        var prompter = new TestPrompter();
        pairing.AttachPrompter(prompter);
        // The gateway lets go of a pairing socket just after the tab has seen it closed; the next socket of the
        // same origin waits for that, as a second socket at once is refused as busy.
        async Task<int> Closed(string origin)
        {
            var code = await BridgeTab.ClosedWithAsync(http, origin);
            // Waits for the service to release the socket, because a second socket for the same
            // origin while one is held is refused as busy.
            await Until(() => pairing.ActivePairingSockets == 0, "the pairing socket released");
            return code;
        }

        // Unknown origin: one prompt, further sockets wait (4401) while it is open.
        Assert.Equal(BridgePairingCloseCodes.Pending, await Closed("https://a.example"));
        // The second origin is also told to wait, but no prompt is raised for it while the first
        // is open, as the Single below shows.
        Assert.Equal(BridgePairingCloseCodes.Pending, await Closed("https://b.example"));
        Assert.Equal("https://a.example", Assert.Single(prompter.Prompts).Origin);

        // Allow is written to the config file and the origin is served as a remote tab.
        prompter.Prompts[0].Decide(BridgePairingDecision.Allow);
        // Awaiting the decision ensures persistence has finished before the config and the file
        // are read.
        await pairing.LastDecision;
        Assert.Contains("https://a.example", host.Service<ConfigStore>().Config.PairedBridgeOrigins!);
        Assert.Contains("https://a.example", await File.ReadAllTextAsync(host.ConfigPath));
        await using (var paired = await BridgeTab.ConnectAsync(http, "https://a.example"))
        {
            await paired.SendAsync(new { type = "hello", tabId = "paired" });
            var status = await paired.NextAsync("status");
            Assert.False(host.Service<WebViewerBridge>().AuthenticateTab((string?)status["tabKey"]).Grant!.SolidCraftAllowed);
        }

        // Deny is persisted (4403 from then on) and puts the origin in cooldown.
        Assert.Equal(BridgePairingCloseCodes.Pending, await Closed("https://b.example"));
        prompter.Prompts[1].Decide(BridgePairingDecision.Deny);
        await pairing.LastDecision;
        Assert.Contains("https://b.example", pairing.DeniedOrigins);
        Assert.Equal(BridgePairingCloseCodes.Denied, await Closed("https://b.example"));

        // An unanswered prompt (timeout) leaves the origin silent for the cooldown.
        Assert.Equal(BridgePairingCloseCodes.Pending, await Closed("https://c.example"));
        prompter.Prompts[2].Decide(BridgePairingDecision.Timeout);
        // After a timeout the origin is closed with the cooldown code and raises no new prompt, so
        // the count stays at 3.
        Assert.Equal(BridgePairingCloseCodes.Cooldown, await Closed("https://c.example"));
        Assert.Equal(3, prompter.Prompts.Count);

        // Five prompts per hour: after two more, a sixth origin is told to back off (4430).
        foreach (var origin in new[] { "https://d.example", "https://e.example" })
        {
            Assert.Equal(BridgePairingCloseCodes.Pending, await Closed(origin));
            prompter.Prompts[^1].Decide(BridgePairingDecision.Timeout);
        }
        // Origins a through e used the five prompts, so f gets Busy without a prompt and the count
        // stays at 5.
        Assert.Equal(BridgePairingCloseCodes.Busy, await Closed("https://f.example"));
        Assert.Equal(5, prompter.Prompts.Count);
    }
}

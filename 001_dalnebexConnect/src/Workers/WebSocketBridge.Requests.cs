/*
 * Answers the viewer socket's request messages and sends the config and settings broadcasts.
 * OnRequestAsync classifies a message and builds at most one answer, which goes back to the
 * requesting client with its request id echoed: resync begin/end, document lease activate/release,
 * config get/set and interface discovery. Lease and config requests are handled only when a
 * ConfigStore was supplied; otherwise no case matches and nothing is answered. SetConfigAsync
 * checks a submitted config against the interface allow-list and the signal limit before writing
 * it under the session's lease. OnClosedAsync releases a session's lease once its last socket is
 * gone.
 */
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Extensions.Logging;
using dalnebex.Connect.Config;
using dalnebex.Connect.Core;

namespace dalnebex.Connect.Workers;

// The request/answer messages of the viewer socket: resync, document lease, config get/set, discover; and the
// config/settings broadcasts of the ConfigChangeNotifier.
public sealed partial class WebSocketBridge
{
    /// <summary>
    /// Web defaults (camelCase names, case-insensitive property matching) with enums as strings.
    /// Used both to deserialize config.set payloads and to render config.get views.
    /// </summary>
    private static readonly JsonSerializerOptions ConfigJson = new(JsonSerializerDefaults.Web)
    {
        Converters = { new JsonStringEnumConverter() },
    };

    /// <summary>
    /// Optional services, null when not supplied. A null _config disables the lease and config
    /// requests, a null _license lets the gateway check pass, and a null _workers makes every
    /// discovery answer "not found".
    /// </summary>
    private readonly ConfigStore? _config;
    private readonly Licensing.LicenseService? _license;
    private readonly WorkerManager? _workers;
    private readonly Api.DiscoveryResultCache? _discovery;

    /// <summary>Broadcasts a <c>config</c> message (ConfigChangeNotifier's bridge send).</summary>
    public Task SendConfigAsync(ConfigMessage message, CancellationToken ct) => BroadcastJsonAsync(message, ct);

    /// <summary>Broadcasts a revision-stamped <c>settings</c> message (ConfigChangeNotifier's settings send).</summary>
    public Task SendSettingsAsync(ConfigChangeNotifier.SettingsMessage message, CancellationToken ct) => BroadcastJsonAsync(message, ct);

    /// <summary>
    /// Serializes once with the default System.Text.Json options and sends the same bytes to every
    /// client. A socket that fails or is already disposed is skipped, so one dead viewer does not
    /// stop the broadcast.
    /// </summary>
    private async Task BroadcastJsonAsync<T>(T message, CancellationToken ct)
    {
        var payload = JsonSerializer.SerializeToUtf8Bytes(message);
        foreach (var client in _clients.Values)
        {
            try { await client.SendAsync(payload, ct).ConfigureAwait(false); }
            catch (Exception ex) when (ex is System.Net.WebSockets.WebSocketException or ObjectDisposedException) { }
        }
    }

    private async Task OnRequestAsync(Client client, WsMessage message, CancellationToken ct)
    {
        // HandleClientAsync always gives a client a session id, falling back to a fresh GUID, so
        // the null-forgiving access holds for clients it created.
        var session = client.SessionId!;
        WsMessage? answer = null;
        switch (WsProtocol.Classify(message))
        {
            case MessageAction.ResyncBegin:
                // The viewer resends its state; what it held before no longer counts.
                client.Forget();
                break;
            case MessageAction.ResyncEnd:
                // Names the store's signals; the next publish sends the values the viewer did not write itself.
                answer = new WsMessage
                {
                    Type = caa.fqz.BPs(), RequestId = message.RequestId, ResyncId = message.ResyncId,
                    ResyncSignals = _store.GetAllNames().OrderBy(n => n, StringComparer.Ordinal).ToArray(),
                };
                break;
            // Activates the lease for this session on the requested project/document, with missing
            // ids passed as empty strings. The gateway check counts as allowed when there is no
            // license service, and the callbacks passed as Task.CompletedTask do nothing.
            case MessageAction.LeaseActivate when _config is not null:
                var document = new DocumentKey(message.ProjectId ?? string.Empty, message.DocumentId ?? string.Empty);
                answer = WsProtocol.BuildLeaseResult(message.RequestId, await _config.DocumentLease.ActivateAsync(session,
                    document, () => _license?.GatewayAllowed ?? true, () => Task.CompletedTask, () => Task.CompletedTask,
                    () => _config.Config.WebDocument).ConfigureAwait(false));
                break;
            case MessageAction.LeaseRelease when _config is not null:
                answer = WsProtocol.BuildLeaseResult(message.RequestId, await _config.DocumentLease.ReleaseAsync(session,
                    message.LeaseId ?? string.Empty, () => Task.CompletedTask).ConfigureAwait(false));
                break;
            case MessageAction.ConfigGet when _config is not null:
                // The config is rendered to a JSON string inside ReadAsync with the secret shadow
                // applied. It is then reparsed as a Newtonsoft JToken, the form BuildConfigAnswer
                // takes.
                var view = await _config.ReadAsync(c => ConfigReadView.Create(c, _config.SecretShadow).ToJsonString(ConfigJson), ct)
                    .ConfigureAwait(false);
                answer = WsProtocol.BuildConfigAnswer(Newtonsoft.Json.Linq.JToken.Parse(view.Value));
                answer.RequestId = message.RequestId;
                break;
            case MessageAction.ConfigSet when _config is not null:
                answer = await SetConfigAsync(session, message, ct).ConfigureAwait(false);
                answer.RequestId = message.RequestId;
                break;
            case MessageAction.DiscoverRequest:
                var interfaceId = message.InterfaceId ?? string.Empty;
                var discoverer = _workers?.GetDiscoverer(interfaceId);
                if (discoverer is null)
                {
                    answer = WsProtocol.BuildDiscoverAnswer(interfaceId, new List<DiscoveredSignal>());
                    answer.Message = Api.Texts.ErrorInterfaceNotFound + interfaceId + Api.Texts.ErrorNotRunning;
                }
                else
                {
                    // Discovery stops after 30 seconds or when the socket's token is cancelled,
                    // whichever comes first. A finished result is cached for the interface before
                    // it is answered.
                    using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
                    timeout.CancelAfter(TimeSpan.FromSeconds(30));
                    var signals = await discoverer.DiscoverAsync(timeout.Token).ConfigureAwait(false);
                    _discovery?.Remember(interfaceId, signals);
                    answer = WsProtocol.BuildDiscoverAnswer(interfaceId, signals);
                }
                answer.RequestId = message.RequestId;
                break;
        }
        if (answer is not null)
            await client.SendAsync(answer, ct).ConfigureAwait(false);
    }

    // config.set: the viewer's interfaces, mirrors and mappings, admitted by the signal limit and the allow-list,
    // written under the viewer's document lease.
    private async Task<WsMessage> SetConfigAsync(string session, WsMessage message, CancellationToken ct)
    {
        ConnectConfig? config;
        // A missing Config field is parsed as the JSON literal null, which gives a null config
        // that is rejected below. Malformed JSON returns the parser's message as the failure
        // reason.
        try { config = JsonSerializer.Deserialize<ConnectConfig>(message.Config?.ToString() ?? "null", ConfigJson); }
        catch (JsonException ex) { return WsProtocol.BuildConfigResult(false, ex.Message); }
        if (config is null) return WsProtocol.BuildConfigResult(false, "config missing");
        // Both checks run before any write, so a rejected config leaves the stored one unchanged.
        // The allow-list is checked first, so a config breaking both rules reports
        // interface-type-not-allowed.
        var allowList = _config!.EnforceInterfaceAllowList(config);
        if (!allowList.IsAllowed) return WsProtocol.BuildConfigResult(false, "interface-type-not-allowed");
        var signalLimit = _config.EnforceSignalLimit(config);
        if (!signalLimit.IsAllowed) return WsProtocol.BuildConfigResult(false, "signal-limit-exceeded");
        // WriteAsync gets the session and the presented lease id and reports whether the update
        // was written; false is answered as document_changed. Inside the update, null lists in the
        // submitted config replace the stored ones with empty lists.
        var written = await _config.DocumentLease.WriteAsync(session, message.LeaseId, () => _config.UpdateAsync(c =>
        {
            c.Interfaces = config.Interfaces ?? new List<InterfaceConfig>();
            c.Mirrors = config.Mirrors ?? new List<MirrorRule>();
            c.Mappings = config.Mappings ?? new List<SignalMapping>();
        }, ct)).ConfigureAwait(false);
        return WsProtocol.BuildConfigResult(written, written ? null : "document_changed");
    }

    // A session's document lease ends with its last socket.
    private async Task OnClosedAsync(Client client)
    {
        // This runs after the client was removed from _clients, so any remaining match is another
        // socket of the same session, and that socket keeps the lease. A failing release is only
        // logged at debug level.
        if (_config is null || client.SessionId is not { } session) return;
        if (_clients.Values.Any(c => c.SessionId == session)) return;
        try { await _config.DocumentLease.ReleaseOwnerAsync(session, () => Task.CompletedTask).ConfigureAwait(false); }
        catch (Exception ex) { _logger.LogDebug(ex, "Lease release of viewer {Session} failed", session); }
    }
}

/*
 * Routes "cadLive" control requests from the web viewer bridge either to the SolidCraft sync
 * service or to a SolidCraftSyncSession of its own, fed by a CadLive protocol source.
 * HandleControlAsync does all routing under one lock: it drops stale or foreign requests, then
 * dispatches stop, resync, identity and start actions. A start builds the session from config plus
 * overrides in the message. StopSession cancels the session and keeps its task as _retiring, so
 * the next session waits for it before running. ExecuteAsync idles until host shutdown, then
 * cancels everything and awaits that task, while Dispose cancels without waiting.
 */
using System.Text.Json;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using dalnebex.Connect.Core;
using dalnebex.Connect.Protocols.SolidCraft;
using dalnebex.Connect.Workers;

namespace dalnebex.Connect.Protocols.CadLive;

public sealed class CadLiveSyncService : BackgroundService
{
    private readonly ISolidCraftBrowser _browser;
    private readonly WebViewerBridge? _bridge;
    private readonly Func<Config.ConnectConfig> _config;
    private readonly ILogger _logger;
    /// <summary>
    /// Guards every mutable field below; each entry point that reads or changes session state takes
    /// this lock first.
    /// </summary>
    private readonly object _gate = new();
    private readonly SolidCraftSyncService _solidCraft;
    /// <summary>
    /// Parent of each session's linked token; once cancelled by shutdown or Dispose,
    /// HandleControlAsync ignores all further requests.
    /// </summary>
    private readonly CancellationTokenSource _lifetime = new();
    private readonly SolidCraftTimings _timings;
    private SolidCraftSyncSession? _session;
    private CancellationTokenSource? _sessionCts;
    private Task? _sessionTask;
    /// <summary>
    /// True when the active session belongs to _solidCraft rather than _session; it decides where
    /// stop, resync and identity actions go and which session reports status and log ownership.
    /// </summary>
    private bool _usingSolidCraft;
    /// <summary>
    /// Fallback text for SessionStatus when there is no session or its State is null.
    /// </summary>
    private string _status = "Disconnected";
    /// <summary>
    /// Kept as an int, 0 or 1, so Interlocked.Exchange can make Dispose run once.
    /// </summary>
    private int _disposed;
    /// <summary>
    /// Task of the last stopped session; a newly started session awaits it before running, so two
    /// of this service's sessions never run at once.
    /// </summary>
    private Task? _retiring;

    public CadLiveSyncService(
        WebViewerBridge bridge,
        ConfigStore config,
        SolidCraftSyncService solidCraft,
        ILogger<CadLiveSyncService> logger)
        : this(new WebViewerBridgeBrowser(bridge), () => config.Config, solidCraft, logger,
            SolidCraftTimings.Production)
    {
        _bridge = bridge;
        // The sync log owner reports the connection id and incarnation of whichever session is
        // active, with 0 as the third value, or null when idle.
        bridge.RegisterControlHandler("cadLive", HandleControlAsync);
        bridge.ConnectionClosed += HandleConnectionClosed;
        bridge.RegisterSyncLogOwner("cadLive", () =>
        {
            lock (_gate)
            {
                SolidCraftSyncSession? session = _usingSolidCraft ? _solidCraft.CurrentSession : _session;
                return session is null
                    ? null
                    : new(session.ConnectionId, session.Incarnation, 0);
            }
        });
    }

    /// <summary>
    /// Without a bridge, _bridge stays null, so the connection-currency check is skipped and
    /// ownership warnings are not sent.
    /// </summary>
    internal CadLiveSyncService(
        ISolidCraftBrowser browser,
        Func<Config.ConnectConfig> config,
        SolidCraftSyncService solidCraft,
        ILogger logger,
        SolidCraftTimings timings)
    {
        _browser = browser;
        _config = config;
        _solidCraft = solidCraft;
        _logger = logger;
        _timings = timings;
    }

    public string SessionStatus
    {
        get
        {
            lock (_gate)
            {
                return _usingSolidCraft
                    ? _solidCraft.CurrentSession?.State ?? _status
                    : _session?.State ?? _status;
            }
        }
    }

    internal SolidCraftSyncSession? CurrentSession
    {
        get { lock (_gate) return _session; }
    }

    internal Task? CurrentSessionTask
    {
        get { lock (_gate) return _sessionTask; }
    }

    internal Task HandleControlAsync(BridgeControlRequest request, CancellationToken ct = default)
    {
        lock (_gate)
        {
            // Requests arriving after shutdown, or whose ConnectionId and Incarnation the bridge
            // no longer treats as current, are dropped silently.
            if (_disposed != 0 || _lifetime.IsCancellationRequested ||
                (_bridge is not null && !_bridge.IsConnectionCurrent(request.ConnectionId, request.Incarnation)))
                return Task.CompletedTask;
            SolidCraftSyncSession? current = _usingSolidCraft ? _solidCraft.CurrentSession : _session;
            // Only the tab that owns the live session may control it; another tab gets a warning,
            // while the same tab, or any tab when idle, proceeds.
            if (current is not null &&
                !string.Equals(current.TabId, request.TabId, StringComparison.Ordinal))
            {
                var message = "Connection '" + current.TabId + "' is already controlling the bridge.";
                _logger.LogWarning("cadLive SyncControl ignored: {Warning}", message);
                return _bridge?.SendControlWarningAsync(request, message) ?? Task.CompletedTask;
            }

            // Actions compare in lowercase, so "Start" and "START" both match and identity actions
            // match as "identityresolved" and "identityreset".
            var action = request.Action.ToLowerInvariant();
            if (action == "stop")
            {
                StopSession();
                _status = "Disconnected";
                // The SolidCraft stop task is captured before the flag is cleared, because the
                // flag decides whether SolidCraft is told to stop.
                Task stopping = _usingSolidCraft
                    ? _solidCraft.HandleControlAsync(request with { Action = "syncControlStop" })
                    : Task.CompletedTask;
                _usingSolidCraft = false;
                return stopping;
            }
            if (action == "resync")
            {
                if (_usingSolidCraft)
                    return _solidCraft.HandleControlAsync(request with { Action = "syncControlResync" });
                _session?.RequestResync();
                return Task.CompletedTask;
            }
            if (action is "identityresolved" or "identityreset")
            {
                if (_usingSolidCraft)
                {
                    return _solidCraft.HandleControlAsync(request with
                    {
                        Action = action.Replace("identity", "syncControlIdentity")
                    });
                }

                // A resolve needs a string "name"; "designUuid" is optional and passes as null
                // when it is missing or not a string.
                if (action == "identityreset") _session?.RequestIdentityReset();
                else if (Text(request.Message, "name") is { } name)
                    _session?.ResolveIdentity(name, Text(request.Message, "designUuid"));
                return Task.CompletedTask;
            }
            if (action != "start")
                return Task.CompletedTask;

            // A start first tears down any running session of either kind, so a repeated start
            // restarts instead of stacking sessions.
            StopSession();
            if (_usingSolidCraft) _solidCraft.HandleControlAsync(request with { Action = "syncControlStop" });
            _usingSolidCraft = false;

            var config = _config();
            if (!config.CadLiveEnabled)
            {
                _status = "CadLive data connection disabled";
                return Task.CompletedTask;
            }
            var protocol = Text(request.Message, "protocol");
            // The SolidCraft path counts as taken only if the service's resulting session matches
            // this request's tab, connection and incarnation; otherwise the flag stays false.
            if (protocol == "SolidCraft")
            {
                Task started = _solidCraft.HandleControlAsync(request with { Action = "syncControlStart" });
                SolidCraftSyncSession? solidCraftSession = _solidCraft.CurrentSession;
                _usingSolidCraft = solidCraftSession is not null
                    && solidCraftSession.TabId == request.TabId
                    && solidCraftSession.ConnectionId == request.ConnectionId
                    && solidCraftSession.Incarnation == request.Incarnation;
                return started;
            }
            if (string.IsNullOrWhiteSpace(protocol))
            {
                _status = "Invalid cadLive configuration";
                return Task.CompletedTask;
            }
            // With ConnectionId 0 and OwnerGeneration 5, the value checked is 5; with a nonzero
            // ConnectionId, Incarnation is used instead.
            var connectionId = request.ConnectionId == 0 ? request.OwnerGeneration : request.Incarnation;
            if (!_browser.SupportsCadLive(connectionId, request.ConnectionId))
            {
                _status = "SolidCraft/dalnebex handshake required";
                _logger.LogInformation("cadLive SyncControlStart ignored: browser does not send cadLive transport metadata");
                return Task.CompletedTask;
            }

            var requestedHost = Text(request.Message, "cadLiveHost");
            // A requested host is accepted only if it is loopback or equals the configured host,
            // ignoring case. An empty string counts as loopback, then fails the blank-host check
            // below.
            if (requestedHost is not null && !IsLoopbackHost(requestedHost) &&
                !string.Equals(requestedHost, config.CadLiveHost, StringComparison.OrdinalIgnoreCase))
            {
                _status = "Invalid cadLive configuration";
                return Task.CompletedTask;
            }
            var host = requestedHost ?? config.CadLiveHost;
            var port = config.CadLivePort;
            // An override must be a JSON number that fits an int: "5000" as a string or 5000.5 is
            // rejected here, and 80 passes here but fails the 1024–65535 range check.
            if (request.Message.TryGetProperty("cadLivePort", out var portProperty))
            {
                if (portProperty.ValueKind != JsonValueKind.Number || !portProperty.TryGetInt32(out port))
                {
                    _status = "Invalid cadLive configuration";
                    return Task.CompletedTask;
                }
            }
            if (string.IsNullOrWhiteSpace(host) || port is < 1024 or > 65535)
            {
                _status = "Invalid cadLive configuration";
                return Task.CompletedTask;
            }
            // Missing, non-numeric or non-integer values give 0; other integers, negatives
            // included, pass through unchanged.
            long debounce = request.Message.TryGetProperty("syncDebounceMs", out var debounceProperty)
                && debounceProperty.ValueKind == JsonValueKind.Number
                && debounceProperty.TryGetInt64(out var debounceValue)
                    ? debounceValue
                    : 0;
            // "designPath" wins over "filePath" when both are strings.
            var hinted = Text(request.Message, "designPath") ?? Text(request.Message, "filePath");
            var source = new CadLiveProtocolSource(protocol, host, null, null, null, 67108864, 50331648);
            // The session id is a fresh GUID in "N" format, 32 hex digits with no hyphens.
            _session = new SolidCraftSyncSession(Guid.NewGuid().ToString("N"),
                new SolidCraftConnectRequest(port, debounce, hinted, request.OwnerGeneration,
                OwnerOrigin: BridgeOwnerOrigin.Unknown) { TabId = request.TabId, ConnectionId = request.ConnectionId,
                    Incarnation = request.Incarnation },
                _browser, _timings, logger: _logger, cadLive: source);
            // Linked to _lifetime so that shutdown or Dispose also cancels the session.
            _sessionCts = CancellationTokenSource.CreateLinkedTokenSource(_lifetime.Token);
            var session = _session;
            var cancellation = _sessionCts.Token;
            var retiring = _retiring;
            // CancellationToken.None keeps Task.Run from skipping the delegate if already
            // cancelled; the session sees cancellation through its own token after the retiring
            // task finishes.
            _sessionTask = Task.Run(async () =>
            {
                if (retiring is not null) await retiring.ConfigureAwait(false);
                await session.RunAsync(cancellation).ConfigureAwait(false);
            }, CancellationToken.None);
            _status = "Connecting to CadLive";
            return Task.CompletedTask;
        }
    }

    /// <summary>
    /// Stops only this service's own session and only when its ConnectionId matches;
    /// SolidCraft-owned sessions are left alone.
    /// </summary>
    internal void HandleConnectionClosed(string tabId, long connectionId)
    {
        lock (_gate)
            if (_session?.ConnectionId == connectionId)
            {
                StopSession();
                _status = "Disconnected";
            }
    }

    /// <summary>
    /// Must be called with _gate held. The token source is disposed only after the session task
    /// completes, since the running session may still observe its token.
    /// </summary>
    private void StopSession()
    {
        if (_sessionCts is null) return;
        var cts = _sessionCts;
        cts.Cancel();
        _retiring = _sessionTask;
        if (_sessionTask is not null)
            _ = _sessionTask.ContinueWith(_ => cts.Dispose(), TaskScheduler.Default);
        else cts.Dispose();
        _sessionCts = null;
        _sessionTask = null;
        _session = null;
    }

    /// <summary>
    /// Waits until the host stops. The retiring task is awaited after the lock is released, because
    /// C# does not allow await inside a lock block.
    /// </summary>
    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        try
        {
            try { await Task.Delay(Timeout.InfiniteTimeSpan, stoppingToken).ConfigureAwait(false); }
            catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested) { return; }
        }
        finally
        {
            Task? retiring;
            lock (_gate) { _lifetime.Cancel(); StopSession(); retiring = _retiring; }
            if (retiring is not null) await retiring.ConfigureAwait(false);
        }
    }

    public override void Dispose()
    {
        // A second Dispose returns at once; the handler is unsubscribed before cancelling so
        // closed-connection events stop arriving.
        if (Interlocked.Exchange(ref _disposed, 1) != 0) return;
        if (_bridge is not null) _bridge.ConnectionClosed -= HandleConnectionClosed;
        lock (_gate) { _lifetime.Cancel(); StopSession(); }
        base.Dispose();
    }

    /// <summary>
    /// Brackets are stripped so "[::1]" parses as IPv6 loopback; "LocalHost" and any 127.x.x.x
    /// address also count, and blank input counts as loopback.
    /// </summary>
    public static bool IsLoopbackHost(string host)
    {
        if (string.IsNullOrWhiteSpace(host)) return true;
        var value = host.Trim().Trim('[', ']');
        if (string.Equals(value, "localhost", StringComparison.OrdinalIgnoreCase)) return true;
        return System.Net.IPAddress.TryParse(value, out var ip) && System.Net.IPAddress.IsLoopback(ip);
    }

    /// <summary>
    /// Returns null when the key is missing or its value is not a JSON string.
    /// </summary>
    private static string? Text(JsonElement message, string key) =>
        message.TryGetProperty(key, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() : null;
}

/// <summary>
/// Passed to ICadLiveSource.ReadStateAsync alongside the opening element and document id.
/// </summary>
internal sealed record CadReadContext(bool Seen, long Revision, string? Path, string? Name, bool FullRead);

/// <summary>
/// Returned by ReadStateAsync; the optional error and replacement flag default to null and false.
/// </summary>
internal sealed record CadReadResult(
    CadDesignState State,
    JsonElement Closing,
    string? IdentityError = null,
    bool InstanceReplaced = false);

/// <summary>
/// Implementations must supply connect, inspect, read and close. The identity members have no-op
/// defaults returning null, so sources without identity support need not override them.
/// </summary>
internal interface ICadLiveSource : IDisposable
{
    string Source { get; }
    bool IsConnected { get; }
    Task ConnectAsync(int port, int connectTimeoutMs, int responseTimeoutMs, CancellationToken ct);
    Task<JsonElement> InspectAsync(CancellationToken ct);
    Task<CadReadResult> ReadStateAsync(JsonElement opening, string? documentId, CadReadContext context, CancellationToken ct);
    void Close();

    Task<string?> ReadDocumentIdAsync(CancellationToken ct) => Task.FromResult<string?>(null);
    Task<long?> WriteIdentityAsync(CadDesignState state, JsonElement closing, CancellationToken ct) =>
        Task.FromResult<long?>(null);
    Task ResetIdentityAsync(CancellationToken ct) => Task.CompletedTask;
    void ResolveIdentity(string name, string? uuid) { }
}

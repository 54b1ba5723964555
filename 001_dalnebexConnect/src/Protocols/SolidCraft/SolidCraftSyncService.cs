/*
 * Runs a hosted background service that keeps at most one SolidCraft sync session, driven by
 * control requests from the web viewer bridge. Requests are first checked for a current connection
 * and the owning tab, then dispatched. Connect builds a session, with optional app-launch support,
 * and runs it on the thread pool under a token linked to the service lifetime. Disconnect, a
 * closed bridge connection, shutdown and dispose tear the session down. One lock guards the
 * current session, its token source and task, and the per-port pending-launch table that launch
 * support reaches through delegates. The identity store is passed to every session.
 */
namespace dalnebex.Connect.Protocols.SolidCraft;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Config;
using Core;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Protocols.CadLive;
using Workers;

public sealed class SolidCraftSyncService : BackgroundService
{
    internal const string ApplyTool = "rv_solidcraft_apply";
    private readonly ISolidCraftBrowser _browser;
    /// <summary>
    /// Pending launches keyed by port; ended or expired entries are removed lazily when next read
    /// or replaced.
    /// </summary>
    private readonly Dictionary<int, SolidCraftPendingLaunch> _launches = new();
    private readonly WebViewerBridge? _bridge;
    private readonly Func<ConnectConfig> _config;
    private readonly Microsoft.Extensions.Logging.ILogger _logger;
    private readonly SolidCraftIdentityStore _identities = new();
    private readonly SolidCraftTimings _timings;
    private readonly Func<int, string?>? _tokenReader;
    private readonly Func<ICadLiveSource>? _sourceFactory;
    /// <summary>
    /// Cancelled on shutdown or dispose; each session token is linked to it, and once cancelled
    /// every control request is ignored.
    /// </summary>
    private readonly CancellationTokenSource _lifetime = new();
    private readonly SolidCraftAppLauncher? _launcher;
    private readonly TimeProvider _time;
    private readonly Func<int, CancellationToken, Task<bool>> _probePort;
    private readonly object _gate = new();
    private SolidCraftSyncSession? _session;
    private CancellationTokenSource? _sessionCts;
    private Task? _sessionTask;
    /// <summary>
    /// Int so Interlocked.Exchange can make Dispose run once.
    /// </summary>
    private int _disposed;

    public SolidCraftSyncService(WebViewerBridge bridge, ConfigStore configStore,
        SolidCraftAppLauncher? launcher, Microsoft.Extensions.Logging.ILogger<SolidCraftSyncService> logger) :
        this(new WebViewerBridgeBrowser(bridge), () => configStore.Config, logger, SolidCraftTimings.Production, null,
            launcher)
    {
        _bridge = bridge;
        // The sync-log owner callback yields the current session's connection and incarnation, or
        // null when no session exists.
        bridge.RegisterControlHandler(SolidCraftBridgeModule.ModuleId, (request, _) => HandleControlAsync(request));
        bridge.ConnectionClosed += HandleConnectionClosed;
        bridge.RegisterSyncLogOwner(SolidCraftBridgeModule.ModuleId,
            () => CurrentSession is { } owned
                ? new BridgeTarget(owned.ConnectionId, owned.Incarnation, 0L)
                : null);
    }

    /// <summary>
    /// Builds the service from abstractions; the default port probe counts only a Reachable result
    /// as true, with ConnectTimeout converted to whole milliseconds.
    /// </summary>
    internal SolidCraftSyncService(ISolidCraftBrowser browser, Func<ConnectConfig> config,
        Microsoft.Extensions.Logging.ILogger logger, SolidCraftTimings timings, Func<int, string?>? tokenReader,
        SolidCraftAppLauncher? launcher = null, TimeProvider? time = null,
        Func<int, CancellationToken, Task<bool>>? portProbe = null,
        Func<ICadLiveSource>? sourceFactory = null)
    {
        _browser = browser;
        _config = config;
        _logger = logger;
        _timings = timings;
        _tokenReader = tokenReader;
        _sourceFactory = sourceFactory;
        _launcher = launcher;
        _time = time ?? TimeProvider.System;
        _probePort = portProbe ?? (async (port, ct) =>
        (await SolidCraftControlClient.ProbePortAsync(port, (int)timings.ConnectTimeout.TotalMilliseconds, ct)
            .ConfigureAwait(false)) == SolidCraftControlClient.PortProbe.Reachable);
    }

    internal SolidCraftPendingLaunch? PendingLaunchFor(int port) => GetLaunch(port, _time.GetUtcNow());

    /// <summary>
    /// Prunes a stale entry (ended, or expired at now) while reading, so the next TryBeginLaunch
    /// for that port finds it free.
    /// </summary>
    private SolidCraftPendingLaunch? GetLaunch(int port, DateTimeOffset now)
    {
        lock (_gate)
            if (!_launches.TryGetValue(port, out var launch)) return null;
            else if (launch.Ended || launch.IsExpired(now))
            {
                _launches.Remove(port);
                return null;
            }
            else return launch;
    }

    /// <summary>
    /// Returns null while a live launch holds the port, so a second launch for it is refused;
    /// otherwise overwrites any stale entry with a fresh launch bounded by LaunchDeadline.
    /// </summary>
    private SolidCraftPendingLaunch? TryBeginLaunch(int port, string openFile, DateTimeOffset now)
    {
        lock (_gate)
        {
            if (_launches.TryGetValue(port, out var current) && !current.Ended && !current.IsExpired(now))
                return null;
            var launch = new SolidCraftPendingLaunch(port, openFile, now, _timings.LaunchDeadline);
            _launches[port] = launch;
            return launch;
        }
    }

    /// <summary>
    /// Removes the entry only if it is still this exact instance, so ending an old launch cannot
    /// drop a newer launch on the same port.
    /// </summary>
    private void EndLaunch(SolidCraftPendingLaunch launch)
    {
        launch.End();
        lock (_gate)
            if (_launches.TryGetValue(launch.Port, out var current) && ReferenceEquals(current, launch))
                _launches.Remove(launch.Port);
    }

    internal SolidCraftSyncSession? CurrentSession { get { lock (_gate) return _session; } }

    /// <summary>
    /// A caller holding an older browser incarnation gets null even while a session runs.
    /// </summary>
    public SolidCraftLiveEndpoint? LiveLinkEndpointFor(long incarnation)
    {
        var session = CurrentSession;
        return session is null || session.BrowserIncarnation != incarnation ? null : session.LiveEndpoint;
    }

    internal Task? CurrentSessionTask { get { lock (_gate) return _sessionTask; } }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        try
        {
            // Sessions do the real work; this only waits for shutdown, swallowing cancellation
            // only when it comes from the stopping token.
            try { await Task.Delay(Timeout.InfiniteTimeSpan, stoppingToken).ConfigureAwait(false); }
            catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested) { /* expected */ }
        }
        finally
        {
            // Cancelling the lifetime first makes HandleControlAsync refuse new connects before
            // the session is stopped and its cleanup awaited.
            CancelLifetime();
            await StopSessionAsync(wait: true).ConfigureAwait(false);
        }
    }

    public override void Dispose()
    {
        // A second or later Dispose call returns here.
        if (Interlocked.Exchange(ref _disposed, 1) != 0) return;
        if (_bridge is not null) _bridge.ConnectionClosed -= HandleConnectionClosed;
        CancelLifetime();
        // With wait false the stop never awaits, so its task is already complete and this does not
        // block on the session ending.
        StopSessionAsync(wait: false).GetAwaiter().GetResult();
        base.Dispose();
    }

    private void CancelLifetime()
    {
        try { _lifetime.Cancel(); }
        catch (ObjectDisposedException) { }
    }

    internal Task HandleControlAsync(BridgeControlRequest request)
    {
        lock (_gate)
        {
            // Requests are dropped after dispose or shutdown, or when the bridge says the
            // connection and incarnation are not current; without a bridge only the first two
            // checks apply.
            if (_disposed != 0 || _lifetime.IsCancellationRequested ||
                (_bridge is not null && !_bridge.IsConnectionCurrent(request.ConnectionId, request.Incarnation)))
                return Task.CompletedTask;
            var current = _session;
            // While a session exists, a request of any action from another tab, disconnect
            // included, only gets a warning naming the owning tab.
            if (current is not null &&
                !string.Equals(current.TabId, request.TabId, StringComparison.Ordinal))
            {
                var warning = SolidCraftBridgeModule.MultiTabMessagePrefix + current.TabId +
                              SolidCraftBridgeModule.MultiTabMessageSuffix;
                _logger.LogWarning(SolidCraftBridgeModule.CrossTabLogMessage, warning);
                return _bridge?.SendControlWarningAsync(request, warning) ?? Task.CompletedTask;
            }
            // Actions are lowercased first, so a case constant matches only if it is written in
            // lowercase.
            switch (request.Action.ToLowerInvariant())
            {
                case SolidCraftBridgeModule.ActionConnect:
                    var config = _config();
                    if (!config.SolidCraftEnabled)
                    {
                        _logger.LogWarning(SolidCraftBridgeModule.EnableLogMessage);
                        return Task.CompletedTask;
                    }
                    var message = request.Message;
                    // The message port is used only when it is 1 through 65535; missing, 0 or
                    // 70000 falls back to config.SolidCraftPort.
                    var port = ReadInt(message, SolidCraftBridgeModule.PropertyPort) is > 0 and < 65536
                        ? ReadInt(message, SolidCraftBridgeModule.PropertyPort)!.Value
                        : config.SolidCraftPort;
                    // A missing or non-integer epoch becomes 0.
                    var epoch = ReadLong(message, SolidCraftBridgeModule.PropertyOwnerEpoch) ?? 0;
                    var openFile = ReadString(message, SolidCraftBridgeModule.PropertyOpenFile);
                    var open = ReadString(message, SolidCraftBridgeModule.PropertyOpen);
                    // Needs an open file and a JSON true; the string "true" does not count, and
                    // the 3D file list is read only when this holds.
                    var open3D = openFile is not null &&
                                 message.TryGetProperty(SolidCraftBridgeModule.PropertyOpen3d, out var flag) &&
                                 flag.ValueKind == System.Text.Json.JsonValueKind.True;
                    // Runs with _gate held; Monitor locks are reentrant, so the locks inside
                    // StartSession and StopSessionAsync do not deadlock.
                    StartSession(new SolidCraftConnectRequest(port, epoch, openFile, request.OwnerGeneration, open,
                        request.OwnerOrigin, open3D,
                        open3D
                            ? ReadStrings(message, SolidCraftBridgeModule.PropertyOpen3DFiles)
                            : null)
                    { TabId = request.TabId, ConnectionId = request.ConnectionId, Incarnation = request.Incarnation},
                        config);
                    return Task.CompletedTask;
                case SolidCraftBridgeModule.ActionDisconnect:
                    // Returns an already completed task; the old session finishes cancelling in
                    // the background.
                    return StopSessionAsync(wait: false);
                case SolidCraftBridgeModule.ActionResync:
                    // Resync, resolve and clear do nothing when no session exists.
                    CurrentSession?.RequestResync();
                    return Task.CompletedTask;
                case SolidCraftBridgeModule.ActionResolve:
                    var id = ReadString(request.Message, SolidCraftBridgeModule.PropertyIdentityId);
                    if (id is not null)
                        CurrentSession?.ResolveIdentity(id,
                            ReadString(request.Message, SolidCraftBridgeModule.PropertyIdentityComponent));
                    return Task.CompletedTask;
                case SolidCraftBridgeModule.ActionClear:
                    CurrentSession?.RequestIdentityReset();
                    return Task.CompletedTask;
                default:
                    _logger.LogWarning(SolidCraftBridgeModule.ActionLogMessage, request.Action);
                    return Task.CompletedTask;
            }
        }
    }

    internal void HandleConnectionClosed(string tabId, long connectionId)
    {
        lock (_gate)
        {
            var current = _session;
            // Only a session bound to the closed connection id is stopped; sessions of other
            // connections keep running.
            if (current is not null && current.ConnectionId == connectionId)
                StopSessionAsync(
                    wait: false); // the session belongs to the closed connection
        }
    }

    private void StartSession(SolidCraftConnectRequest request, ConnectConfig config)
    {
        // Detaches and cancels any previous session first; its cleanup continues on its own task.
        StopSessionAsync(wait: false); // one Connect, one SolidCraft session
        // Launch support exists only with a launcher, auto-start enabled and Windows; otherwise
        // the session gets null.
        var launch = _launcher is not null && config.SolidCraftAutoStart && _launcher.IsWindows
            ? new SolidCraftLaunchSupport(_launcher, GetLaunch, TryBeginLaunch, EndLaunch, _time, _probePort,
                config.SolidCraftExePath)
            : null;
        var session = new SolidCraftSyncSession(
            Guid.NewGuid().ToString("N"), request, _browser, _timings, _tokenReader, _logger, launch, _identities,
            _sourceFactory?.Invoke());
        // Linked, so either service shutdown or StopSessionAsync cancels this session.
        var cts = CancellationTokenSource.CreateLinkedTokenSource(_lifetime.Token);
        lock (_gate)
        {
            _session = session;
            _sessionCts = cts;
            // Task.Run keeps the session off the caller's thread, which may hold _gate.
            _sessionTask = Task.Run(() => session.RunAsync(cts.Token));
        }

        // Logs the design, or a session-only description when none was requested.
        _logger.LogInformation(SolidCraftBridgeModule.ConnectLogMessage, session.Id, request.Port,
            request.Design ?? ToolIds.DescriptionSessionOnly);
    }

    /// <summary>
    /// Detaching under the lock means only one of several racing callers gets the token source; the
    /// rest return early. It is disposed only after the session task ends, whatever its outcome, so
    /// the running session never sees a disposed source; wait awaits that disposal.
    /// </summary>
    private async Task StopSessionAsync(bool wait)
    {
        CancellationTokenSource? cts;
        Task? task;
        lock (_gate)
        {
            cts = _sessionCts;
            task = _sessionTask;
            _session = null;
            _sessionCts = null;
            _sessionTask = null;
        }

        if (cts is null) return;
        try { cts.Cancel(); }
        catch (ObjectDisposedException) { /* a racing session end already cleaned up */ }

        if (task is null) return;
        var cleanup = task.ContinueWith(_ => cts.Dispose(), TaskScheduler.Default);
        if (wait) await cleanup.ConfigureAwait(false);
    }

    /// <summary>
    /// Null for a missing, non-string or blank property.
    /// </summary>
    private static string? ReadString(System.Text.Json.JsonElement message, string property) =>
        message.TryGetProperty(property, out var element)
        && element.ValueKind == System.Text.Json.JsonValueKind.String
        && !string.IsNullOrWhiteSpace(element.GetString())
            ? element.GetString()
            : null;

    /// <summary>
    /// Empty for a missing or non-array property; non-strings and blanks are dropped and ordinal
    /// duplicates removed in first-seen order, so ["a","","a",3,"b"] gives ["a","b"].
    /// </summary>
    private static IReadOnlyList<string> ReadStrings(System.Text.Json.JsonElement message, string property) =>
        !message.TryGetProperty(property, out var element) ||
        element.ValueKind != System.Text.Json.JsonValueKind.Array
            ? Array.Empty<string>()
            : [..element.EnumerateArray()
                .Where(v => v.ValueKind == System.Text.Json.JsonValueKind.String &&
                            !string.IsNullOrWhiteSpace(v.GetString())).Select(v => v.GetString()!).Distinct(StringComparer.Ordinal)];

    /// <summary>
    /// Null for a non-number, a fraction such as 1.5, or a value outside Int32 range.
    /// </summary>
    private static int? ReadInt(System.Text.Json.JsonElement message, string property) =>
        message.TryGetProperty(property, out var element)
        && element.ValueKind == System.Text.Json.JsonValueKind.Number
        && element.TryGetInt32(out var value)
            ? value
            : null;

    /// <summary>
    /// Same rule as ReadInt, for the Int64 range.
    /// </summary>
    private static long? ReadLong(System.Text.Json.JsonElement message, string property) =>
        message.TryGetProperty(property, out var element)
        && element.ValueKind == System.Text.Json.JsonValueKind.Number
        && element.TryGetInt64(out var value)
            ? value
            : null;
}

/*
 * Connects one configured interface to a ctrlX CORE Data Layer over HTTPS REST and server-sent
 * events, moving values between the controller and the shared SignalStore. ConnectAsync logs in,
 * compiles the signals into read nodes and write targets, reads each read node once, and then
 * starts SSE subscriptions in chunks, each on its own task that feeds OnUpdate. Each ProcessAsync
 * pass rethrows a fault staged by a stream, refreshes the token by rebuilding the streams, sends
 * pending writes, polls due nodes and sleeps. Store subscriptions keep only the newest value per
 * write signal in _pendingWrites. DisconnectAsync counts short-lived connections into _failures,
 * which lengthens the reconnect delay, and then stops the streams and logs out. DiscoverAsync
 * walks the node tree with a separate client of its own.
 */
using System.Collections.Concurrent;
using Microsoft.Extensions.Logging;
using dalnebex.Connect.Api;
using dalnebex.Connect.Config;
using dalnebex.Connect.Core;
using dalnebex.Connect.Workers;

namespace dalnebex.Connect.Protocols.CtrlXDataLayer;

/// <summary>
/// ctrlX CORE Data Layer over its REST API: login at the identity manager, one named SSE
/// subscription per chunk of at most <see cref="CtrlXDataLayerSettings.MaxSubscriptionNodes"/> read
/// nodes, REST writes of the pending values, token refresh before expiry and re-login on a 401.
/// Each read node is read once over REST on connect (its first value; a node the controller does not
/// know becomes a signal issue and stays out of the subscription); signals with <c>pollValue</c> (or
/// without <c>subscribeValue</c>) are read over REST every <c>pollCycleMs</c> instead of subscribed.
/// </summary>
public sealed class CtrlXDataLayerWorker : WorkerBase, IDiscoveryCapable
{
    /// <summary>
    /// Static and incremented atomically, so each StartStreams call in the process draws its own
    /// generation number for its subscription ids.
    /// </summary>
    private static int _generationCounter;

    private readonly InterfaceConfig _config;
    private readonly SignalStore _store;
    private readonly ILogger<CtrlXDataLayerWorker> _logger;
    private readonly TokenRefreshSchedule _tokenSchedule = new();

    private sealed record ReadSignal(string Name, string WireType, bool Poll, int PollCycleMs);
    private sealed record WriteSignal(string Node, string WireType, string DlType);

    /// <summary>
    /// Keyed by node path without leading slashes, the form Deliver looks up; a later signal with
    /// the same path replaces an earlier one.
    /// </summary>
    private readonly Dictionary<string, ReadSignal> _readByNode = new(StringComparer.Ordinal);
    private readonly Dictionary<string, WriteSignal> _writeByName = new(StringComparer.Ordinal);
    /// <summary>
    /// Newest value per signal name: store callbacks overwrite it, and FlushWritesAsync removes it
    /// as it sends.
    /// </summary>
    private readonly ConcurrentDictionary<string, object> _pendingWrites = new(StringComparer.Ordinal);
    private readonly List<CtrlXSseSubscription> _subscriptions = new();
    /// <summary>
    /// Keyed by signal name: failed initial reads, poll errors and write errors found while
    /// connected, published after the configuration issues.
    /// </summary>
    private readonly ConcurrentDictionary<string, SignalIssue> _runtimeIssues = new(StringComparer.Ordinal);
    /// <summary>
    /// Next due time per polled node; a node with no entry is due at once.
    /// </summary>
    private readonly Dictionary<string, DateTime> _nextPoll = new(StringComparer.Ordinal);
    private List<SignalIssue> _configIssues = new();

    private CtrlXDataLayerClient? _client;
    private HttpClient? _streamHttp;
    private CancellationTokenSource? _streamCts;
    private readonly List<Task> _streams = new();
    private string _baseUrl = "";
    private DateTime? _connectedSince;
    /// <summary>
    /// Drives ReconnectDelaySec as base &lt;&lt; min(failures, 4), capped at 300 s: a 5 s base
    /// gives 5, 10, 20, 40, 80 and then stays at 80; a 30 s base at four failures gives 480, capped
    /// to 300.
    /// </summary>
    private int _failures;
    /// <summary>
    /// Never reset in this class, so the blocked-write warning appears once per worker instance.
    /// </summary>
    private bool _writeGateWarned;

    public CtrlXDataLayerWorker(InterfaceConfig config, SignalStore store, ILogger<CtrlXDataLayerWorker> logger) : base(logger)
    {
        _config = config;
        _store = store;
        _logger = logger;
    }

    public override string WorkerName => $"ctrlx-datalayer:{_config.Id}";
    public string InterfaceId => _config.Id;

    /// <summary>
    /// Writes need both the configuration's permission and the write seat.
    /// </summary>
    internal bool ShouldWriteToPlc => _config.AllowWebToPlc && HasWriteSeat;

    /// <summary>Backs off further after repeated failures of connections that did not stay up
    /// <see cref="CtrlXDataLayerSettings.StableConnectionSec"/>.</summary>
    protected override int ReconnectDelaySec =>
        Math.Min(Math.Max(1, _config.ReconnectDelaySec) << Math.Min(_failures, 4), 300);

    /// <summary>Login plus one REST read per read node.</summary>
    protected override TimeSpan ConnectTimeout => TimeSpan.FromSeconds(30);

    /// <summary>
    /// The read count shrinks when initial reads fail, and the subscription count is zero between
    /// connections.
    /// </summary>
    public override object? StatusDetails => _config.CtrlXDataLayer is { } s
        ? new { address = s.Address, port = s.Port, reads = _readByNode.Count, writes = _writeByName.Count, subscriptions = _subscriptions.Count }
        : null;

    /// <summary>
    /// Returns the first problem found, or null when the settings can be used.
    /// </summary>
    public override string? PreflightConfigurationError()
    {
        var s = _config.CtrlXDataLayer;
        if (s == null) return "ctrlX Data Layer settings are missing";
        if (string.IsNullOrWhiteSpace(s.Address)) return "Enter the ctrlX CORE address";
        if (s.MaxSubscriptionNodes <= 0) return "maxSubscriptionNodes must be greater than 0";
        return null;
    }

    private CtrlXDataLayerSettings Settings =>
        _config.CtrlXDataLayer ?? throw new InvalidOperationException($"{WorkerName}: ctrlX Data Layer settings are missing.");

    // ---------------------------------------------------------------- connect

    protected override async Task ConnectAsync(CancellationToken ct)
    {
        // The order matters: the token is needed for reads and subscriptions, and streams start
        // only after the initial reads have dropped unknown nodes.
        var s = Settings;
        _baseUrl = CtrlXNodePath.BaseUrl(s);
        // A new client per connection; DisconnectAsync disposes it and sets it to null.
        _client = new CtrlXDataLayerClient(s.AllowUntrustedCertificate);
        await LoginAsync(ct).ConfigureAwait(false);

        CompileSignals();
        await ReadInitialAsync(ct).ConfigureAwait(false);
        StartStreams();
        // Start of the window after which _failures is reset.
        _connectedSince = DateTime.UtcNow;
        ClearFault();
        _logger.LogInformation("{Worker}: connected to {Url} ({Reads} reads in {Chunks} subscriptions, {Writes} writes)",
            WorkerName, _baseUrl, _readByNode.Count, _subscriptions.Count, _writeByName.Count);
    }

    private async Task LoginAsync(CancellationToken ct)
    {
        var s = Settings;
        // Missing credentials are sent as empty strings; the expiry time returned arms the refresh
        // schedule.
        var expiresAt = await _client!.AuthenticateAndStoreAsync(_baseUrl, s.Username ?? "", s.Password ?? "",
            s.TokenTtlMinutes, ct).ConfigureAwait(false);
        _tokenSchedule.Arm(expiresAt);
    }

    private void CompileSignals()
    {
        // Rebuilt from the configuration on every connect, so nodes dropped after a failed read
        // are tried again.
        _readByNode.Clear();
        _writeByName.Clear();
        _pendingWrites.Clear();
        _runtimeIssues.Clear();
        _nextPoll.Clear();
        // Drops the store subscriptions of an earlier connect before this one adds its own, so no
        // duplicate write callbacks build up.
        ClearStoreSubscriptions();
        var issues = new List<SignalIssue>();
        foreach (var sig in _config.Signals)
        {
            if (string.IsNullOrWhiteSpace(sig.Name)) continue;
            // A Data Layer type (float64, bool8, …) names its family for the store's wire type.
            var wireType = SignalDirection.ResolveOpaqueAddress(sig.Type, KindOf(sig.DataType ?? "") ?? sig.DataType ?? "");
            // Registered with a default value before any check, so a signal with a configuration
            // issue still exists in the store.
            _store.Register(sig.Name, wireType, SignalValues.Default(wireType));
            // Surrounding spaces and leading slashes are stripped: "/plc/app/x" becomes
            // "plc/app/x".
            var node = sig.ProtocolAddress?.Trim().TrimStart('/') ?? "";
            if (node.Length == 0)
            {
                issues.Add(new SignalIssue(sig.Name, SignalIssueKind.ConfigError, "The signal has no Data Layer node path."));
                continue;
            }
            // Signals IsInput accepts are written to the controller; all others become read nodes.
            if (SignalDirection.IsInput(wireType))
            {
                if (!CtrlXDataLayerTypeMap.IsSupported(wireType, sig.DataType))
                {
                    issues.Add(new SignalIssue(sig.Name, SignalIssueKinds.TypeMismatch,
                        $"'{sig.DataType}' / '{wireType}' cannot be written over the Data Layer REST API."));
                    continue;
                }
                var name = sig.Name;
                _writeByName[name] = new WriteSignal(node, wireType, CtrlXDataLayerTypeMap.WireToDataLayerType(wireType, sig.DataType));
                // Each store change overwrites the pending entry, so rapid changes collapse to the
                // last value before the next flush.
                StoreUnsubscribes.Add(_store.Subscribe(name, v => _pendingWrites[name] = v));
                // A value the store already holds is queued with TryAdd, so a callback value that
                // arrived in between is kept.
                if (_store.TryGetInitialWrite(name, out var seeded) && seeded != null)
                    _pendingWrites.TryAdd(name, seeded);
            }
            else
            {
                // Polled when pollValue is set or subscribeValue is not. The cycle is the signal's
                // own pollCycleMs, or else UpdateCycleMs floored at 10 ms: 0 and 5 give 10.
                _readByNode[node] = new ReadSignal(sig.Name, wireType, sig.PollValue || !sig.SubscribeValue,
                    sig.PollCycleMs > 0 ? sig.PollCycleMs : Math.Max(10, _config.UpdateCycleMs));
            }
        }
        _configIssues = issues;
        PublishIssues();
        SetBoundReadTags(_readByNode.Count);
        SetProgressIsPeriodic(false);
    }

    /// <summary>
    /// Configuration issues first, then runtime issues sorted by signal name.
    /// </summary>
    private void PublishIssues() =>
        SetSignalIssues(_configIssues.Concat(_runtimeIssues.Values.OrderBy(i => i.Signal, StringComparer.Ordinal)).ToList());

    /// <summary>Reads every read node once over REST. A node the controller answers with an error (unknown
    /// path, not readable) becomes a signal issue and is dropped from this connection's reads.</summary>
    private async Task ReadInitialAsync(CancellationToken ct)
    {
        var failed = new ConcurrentDictionary<string, string>(StringComparer.Ordinal);
        // Keys are copied because the map is changed afterwards; at most four reads run at once,
        // and Deliver is called from these parallel bodies.
        await Parallel.ForEachAsync(_readByNode.Keys.ToList(), new ParallelOptions { MaxDegreeOfParallelism = 4, CancellationToken = ct },
            async (node, token) =>
            {
                try
                {
                    var (_, value) = await _client!.ReadNodeAsync(_baseUrl, node, token).ConfigureAwait(false);
                    Deliver(node, value);
                }
                catch (Exception ex) when (IsRefusal(ex))
                {
                    // Only controller refusals are recorded; auth expiry, transport, timeout and
                    // cancellation errors propagate and fail the connect.
                    failed[node] = ex.Message;
                }
            }).ConfigureAwait(false);
        // Failed nodes are removed only after the parallel loop, so the map is not changed while
        // the bodies read it.
        foreach (var (node, message) in failed)
        {
            var signal = _readByNode[node];
            _readByNode.Remove(node);
            _runtimeIssues[signal.Name] = new SignalIssue(signal.Name, SignalIssueKind.AddressInvalid, message);
        }
        if (!failed.IsEmpty)
        {
            PublishIssues();
            SetBoundReadTags(_readByNode.Count);
        }
    }

    /// <summary>An answer of the controller (an HTTP status other than 401) rather than a lost connection.</summary>
    private static bool IsRefusal(Exception ex) =>
        ex is not (CtrlXAuthExpiredException or HttpRequestException or OperationCanceledException or TimeoutException);

    private void StartStreams()
    {
        var s = Settings;
        // A separate HttpClient with no timeout, because SSE responses stay open for as long as
        // the subscription runs.
        var handler = new SocketsHttpHandler { PooledConnectionIdleTimeout = TimeSpan.FromMinutes(2) };
        if (s.AllowUntrustedCertificate)
            handler.SslOptions.RemoteCertificateValidationCallback = static (_, _, _, _) => true;
        _streamHttp = new HttpClient(handler) { Timeout = Timeout.InfiniteTimeSpan };
        // One token source for all streams of this start, so a failing stream cancels its
        // siblings.
        _streamCts = new CancellationTokenSource();

        // Polled nodes are left out, and the rest are sorted ordinally so the same configuration
        // always yields the same chunks.
        var nodes = _readByNode.Where(r => !r.Value.Poll).Select(r => r.Key).OrderBy(n => n, StringComparer.Ordinal).ToList();
        // The HttpClient and token source exist even when nothing is subscribed, and
        // StopStreamsAsync disposes them.
        if (nodes.Count == 0) return;
        var generation = Interlocked.Increment(ref _generationCounter);
        // Each chunk holds at most MaxSubscriptionNodes nodes, so 250 nodes with a limit of 100
        // need at least three subscriptions.
        var chunks = CtrlXSubscriptionBody.Chunk(nodes, s.MaxSubscriptionNodes);
        for (var i = 0; i < chunks.Count; i++)
        {
            // The current token is handed to the subscription when it is built, which is why a
            // token refresh rebuilds every stream.
            var subscription = new CtrlXSseSubscription(_streamHttp, _baseUrl, _client!.Token ?? "", _logger, WorkerName);
            _subscriptions.Add(subscription);
            var id = CtrlXSubscriptionBody.SubscriptionId(_config.Id, generation, i);
            var chunk = chunks[i];
            // Captured locally so the task cancels the source of its own start, not a later one
            // stored in _streamCts.
            var streams = _streamCts;
            var token = streams.Token;
            _streams.Add(Task.Run(async () =>
            {
                try
                {
                    await subscription.RunAsync(s, id, chunk, OnUpdate, token).ConfigureAwait(false);
                }
                catch (OperationCanceledException) when (token.IsCancellationRequested)
                {
                }
                catch (Exception ex)
                {
                    // A 401 (CtrlXAuthExpiredException) or a dead stream: ProcessAsync rethrows it and the
                    // worker reconnects, logging in afresh; the other streams of this connection end with it.
                    Fault(ex);
                    // The source may already be disposed by StopStreamsAsync, so
                    // ObjectDisposedException is ignored.
                    try { streams.Cancel(); } catch (ObjectDisposedException) { }
                }
            }));
        }
    }

    private void OnUpdate(CtrlXSseParser.NodeUpdate update)
    {
        // Update paths may carry a leading slash; trimming matches them to the map keys.
        Deliver(update.Node.TrimStart('/'), update.Value);
    }

    private void Deliver(string node, object? value)
    {
        // Updates for nodes not in the map, such as ones dropped after a failed initial read, are
        // ignored.
        if (!_readByNode.TryGetValue(node, out var signal)) return;
        try
        {
            _store.Set(signal.Name, SignalValues.Coerce(value, signal.WireType));
            MarkTagValid(node);
            ReportReadProgress();
        }
        catch (Exception ex) when (ex is FormatException or InvalidCastException or OverflowException)
        {
            // A value that cannot be coerced is dropped with a debug log; the store keeps its old
            // value and the tag is not marked valid.
            _logger.LogDebug("{Worker}: value of {Node} does not fit {Type}: {Message}", WorkerName, node, signal.WireType, ex.Message);
        }
    }

    // ---------------------------------------------------------------- process

    protected override async Task ProcessAsync(CancellationToken ct)
    {
        // Surfaces a fault staged by a stream task, so this pass ends in an exception.
        ThrowIfFaulted();
        // After StableConnectionSec of uptime, earlier short connections stop lengthening the
        // reconnect delay.
        if (_connectedSince is { } since && _failures > 0
            && DateTime.UtcNow - since >= TimeSpan.FromSeconds(Math.Max(1, Settings.StableConnectionSec)))
            _failures = 0;

        if (_tokenSchedule.IsDue)
        {
            // The streams carry the token they were opened with: refresh, then rebuild them.
            _tokenSchedule.Disarm();
            await StopStreamsAsync().ConfigureAwait(false);
            await _client!.LogoutAsync(_baseUrl, ct).ConfigureAwait(false);   // frees the old session slot
            await LoginAsync(ct).ConfigureAwait(false);
            StartStreams();
            _logger.LogDebug("{Worker}: token refreshed", WorkerName);
        }

        // Writes go out before polled reads on each pass.
        await FlushWritesAsync(ct).ConfigureAwait(false);
        await PollAsync(ct).ConfigureAwait(false);
        // Sleeps UpdateCycleMs, capped at the token check interval and floored at 10 ms, so token
        // checks are not delayed past that interval.
        await Task.Delay(Math.Max(10, Math.Min(_config.UpdateCycleMs, (int)TokenRefreshSchedule.CheckInterval.TotalMilliseconds)), ct)
            .ConfigureAwait(false);
    }

    /// <summary>REST reads of the polled nodes whose cycle is due.</summary>
    private async Task PollAsync(CancellationToken ct)
    {
        if (_client == null) return;
        var now = DateTime.UtcNow;
        foreach (var (node, signal) in _readByNode)
        {
            // Polled nodes with no due time are read at once. The next due time is set before the
            // read, so a failed read also waits a full cycle.
            if (!signal.Poll || (_nextPoll.TryGetValue(node, out var due) && due > now)) continue;
            _nextPoll[node] = now.AddMilliseconds(signal.PollCycleMs);
            try
            {
                var (_, value) = await _client.ReadNodeAsync(_baseUrl, node, ct).ConfigureAwait(false);
                Deliver(node, value);
                // A successful read clears an earlier read issue for the signal.
                if (_runtimeIssues.TryRemove(signal.Name, out _)) PublishIssues();
            }
            catch (Exception ex) when (IsRefusal(ex))
            {
                _runtimeIssues[signal.Name] = new SignalIssue(signal.Name, SignalIssueKind.ReadError, ex.Message);
                PublishIssues();
            }
        }
    }

    private async Task FlushWritesAsync(CancellationToken ct)
    {
        if (_client == null || _pendingWrites.IsEmpty) return;
        if (!ShouldWriteToPlc)
        {
            // While writes are blocked, pending values are discarded, not kept for later.
            _pendingWrites.Clear();
            if (!_writeGateWarned)
            {
                _writeGateWarned = true;
                _logger.LogWarning("{Worker}: PLC writes blocked (PLC output disabled or this process does not hold the write seat) - pending writes are discarded.", WorkerName);
            }
            return;
        }
        foreach (var name in _pendingWrites.Keys.ToArray())
        {
            // The seat is checked before each value; if it is lost midway, the rest stay pending
            // for a later pass.
            if (!HasWriteSeat) return;
            // Removed before sending, so a change arriving during the write is queued again and
            // sent on the next pass.
            if (!_pendingWrites.TryRemove(name, out var value) || !_writeByName.TryGetValue(name, out var target)) continue;
            try
            {
                using (BeginWriteOperation())
                    await _client.WriteNodeAsync(_baseUrl, target.Node, target.DlType, value, ct).ConfigureAwait(false);
                if (_runtimeIssues.TryRemove(name, out _)) PublishIssues();
            }
            catch (CtrlXAuthExpiredException)
            {
                // TryAdd keeps a newer value queued during the failed write, and this value is
                // restored only when none is.
                _pendingWrites.TryAdd(name, value);   // keep the newest value for after the re-login
                throw;
            }
            catch (Exception ex) when (IsRefusal(ex))
            {
                // The controller refused this value (unknown node, type mismatch, read-only): the link is fine.
                ReportWriteFailure(name);
                // The issue stays until a later write of the same signal succeeds.
                _runtimeIssues[name] = new SignalIssue(name, SignalIssueKind.WriteError, ex.Message);
                PublishIssues();
                _logger.LogWarning("{Worker}: write {Node} failed: {Message}", WorkerName, target.Node, ex.Message);
            }
        }
    }

    // ---------------------------------------------------------------- disconnect

    private async Task StopStreamsAsync()
    {
        // Cancels first, then waits at most five seconds for the stream tasks.
        _streamCts?.Cancel();
        try { await Task.WhenAll(_streams).WaitAsync(TimeSpan.FromSeconds(5)).ConfigureAwait(false); }
        catch { /* the streams end with their cancellation; faults were already staged */ }
        _streams.Clear();
        // All subscriptions share one five-second budget for their delete calls.
        using (var deleteTimeout = new CancellationTokenSource(TimeSpan.FromSeconds(5)))
            foreach (var subscription in _subscriptions)
                await subscription.DeleteAsync(deleteTimeout.Token).ConfigureAwait(false);
        _subscriptions.Clear();
        _streamCts?.Dispose();
        _streamCts = null;
        // Disposed only after the subscriptions built on it have been deleted.
        _streamHttp?.Dispose();
        _streamHttp = null;
    }

    protected override async Task DisconnectAsync()
    {
        // A failure is counted when the connection never completed or lasted less than
        // StableConnectionSec, which defaults to 30 s without settings.
        if (_connectedSince is not { } since
            || DateTime.UtcNow - since < TimeSpan.FromSeconds(Math.Max(1, _config.CtrlXDataLayer?.StableConnectionSec ?? 30)))
            _failures++;
        _connectedSince = null;
        _tokenSchedule.Disarm();
        // Store callbacks and queued values are dropped so nothing piles up for a closed
        // connection.
        ClearStoreSubscriptions();
        _pendingWrites.Clear();
        await StopStreamsAsync().ConfigureAwait(false);
        if (_client != null)
        {
            try
            {
                // Logout is best effort with a five-second limit; its errors are only logged.
                using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(5));
                await _client.LogoutAsync(_baseUrl, timeout.Token).ConfigureAwait(false);
            }
            catch (Exception ex) { _logger.LogDebug("{Worker}: logout: {Message}", WorkerName, ex.Message); }
            // PollAsync and FlushWritesAsync check for null, so no REST call follows a disconnect.
            _client.Dispose();
            _client = null;
        }
    }

    // ---------------------------------------------------------------- discovery

    /// <summary>Browses below the configured roots (default: the whole tree) and reads each leaf's
    /// dlType; every scalar leaf becomes a read candidate.</summary>
    public async Task<List<DiscoveredSignal>> DiscoverAsync(CancellationToken ct)
    {
        var s = Settings;
        var baseUrl = CtrlXNodePath.BaseUrl(s);
        // A separate client and login, independent of any running connection.
        using var client = new CtrlXDataLayerClient(s.AllowUntrustedCertificate);
        await client.AuthenticateAndStoreAsync(baseUrl, s.Username ?? "", s.Password ?? "", s.TokenTtlMinutes, ct).ConfigureAwait(false);
        var result = new List<DiscoveredSignal>();
        var pending = new Stack<(string Path, int Depth)>();
        // Without configured roots, one empty path stands for the root of the tree.
        var roots = s.BrowseRootPaths is { Count: > 0 } r ? r : new List<string> { "" };
        foreach (var root in roots) pending.Push((root.Trim().Trim('/'), 0));
        // The cap counts every browsed path, folders included; at 20000 the walk stops and returns
        // what it has found.
        const int maxNodes = 20000;
        var visited = 0;
        while (pending.Count > 0 && visited < maxNodes)
        {
            ct.ThrowIfCancellationRequested();
            var (path, depth) = pending.Pop();
            visited++;
            // A node with children is treated as a folder and never read; only childless nodes are
            // read for their type.
            var children = await client.BrowseAsync(baseUrl, path, ct).ConfigureAwait(false);
            if (children.Count > 0)
            {
                // Children deeper than 32 levels are not pushed; pushing in reverse makes them pop
                // in browse order.
                if (depth < 32)
                    foreach (var child in children.Reverse())
                        pending.Push((path.Length == 0 ? child : path + "/" + child, depth + 1));
                continue;
            }
            // An empty root path with no children yields nothing.
            if (path.Length == 0) continue;
            string type;
            try { (type, _) = await client.ReadNodeAsync(baseUrl, path, ct).ConfigureAwait(false); }
            catch (Exception ex) when (IsRefusal(ex)) { continue; }   // not readable (a method or a folder without children)
            var kind = KindOf(type);
            // Only scalar types that KindOf maps become candidates.
            if (kind == null) continue;
            result.Add(new DiscoveredSignal
            {
                Name = path,
                DisplayName = path[(path.LastIndexOf('/') + 1)..],
                DataType = type,
                Direction = SignalDirection.Read,
                BrowsePath = path,
                SymbolKey = path,
                ProtocolAddress = path,
            });
        }
        // Logout runs only when the walk completes; an exception skips it, and the client is
        // disposed either way.
        await client.LogoutAsync(baseUrl, ct).ConfigureAwait(false);
        return result;
    }

    /// <summary>
    /// Case-insensitive: "INT32" gives "int"; any name not listed gives null.
    /// </summary>
    private static string? KindOf(string dlType) => dlType.ToLowerInvariant() switch
    {
        "bool8" or "boolean" => "bool",
        "int8" or "int16" or "int32" or "int64" or "uint8" or "uint16" or "uint32" or "uint64" => "int",
        "float" or "float32" or "double" or "float64" => "float",
        "string" => "string",
        _ => null,
    };
}

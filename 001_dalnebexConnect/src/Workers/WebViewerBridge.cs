/*
 * Keeps the live browser-tab sockets and a single viewer-service socket, with all shared tab state
 * guarded by one lock. A tab sends hello to receive an id, an incarnation and a key. It sends
 * claim to become the owner (default target), catalog to replace its tools, and result to answer
 * calls. Each tab call is registered under a fresh id, sent as a call frame and awaited with a
 * timeout; a timed-out call with a session is parked in PendingCalls and finished by its late
 * result. The owner generation rises on every claim and on loss of the owner, so callers holding
 * an older generation are fenced off. Service calls are JSON-RPC frames tracked per service
 * client, so replacing or closing that client fails its outstanding waiters.
 */
using System.Collections.Concurrent;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using dalnebex.Connect.Api.Mcp;

namespace dalnebex.Connect.Workers;

/// <summary>
/// The services bridge between the gateway and the viewer: browser tabs connect over
/// <see cref="Api.BridgeAuth.WebSocketPath"/> (JSON frames: <c>hello</c>, <c>catalog</c>, <c>claim</c>,
/// <c>result</c>, <c>control</c>, <c>report</c> in; <c>status</c>, <c>call</c>, <c>config</c>, <c>log</c>,
/// broadcasts out), the kiosk viewer service connects over the viewer-service socket and answers
/// JSON-RPC <c>tools/call</c> requests. The tab that claimed last is the owner (default target).
/// </summary>
public sealed class WebViewerBridge
{
    /// <summary>Budget of one browser tool call unless the tool names its own.</summary>
    public static readonly TimeSpan DefaultCallTimeout = TimeSpan.FromSeconds(30);

    /// <summary>Cap on sending one broadcast frame to one tab.</summary>
    public static readonly TimeSpan BroadcastSendTimeout = TimeSpan.FromSeconds(5);

    /// <summary>The one tool the viewer service exposes; its <c>name</c> argument selects the action.</summary>
    public const string ServiceToolUri = "dalnebex://viewer-service/tool";

    public const string StaleGenerationFenceMessage =
        "The viewer service restarted; the call was not delivered to the current viewer instance.";

    /// <summary>Marks a refusal by the viewer's own caller validation.</summary>
    public const string CallerValidationRefusalPrefix = "CALLER_VALIDATION:";

    /// <summary>Marks a caller-validation refusal of a test run whose commands could not be classified.</summary>
    public const string TestRunClassificationRefusalPrefix = "TEST_RUN_CLASSIFICATION:";

    /// <summary>Response header telling whether a start request started the viewer or attached to it.</summary>
    public const string AttachReadinessHeader = "X-Viewer-Service-Readiness";

    /// <summary>
    /// Cap on one reassembled incoming frame; ReceiveAsync closes the socket with MessageTooBig
    /// once the bytes received exceed it.
    /// </summary>
    private const int MaxFrameBytes = 4 * 1024 * 1024;
    /// <summary>
    /// Cap on the raw JSON of service-call arguments, checked in IsServiceCallAllowed.
    /// </summary>
    private const int MaxServiceArgumentBytes = 1024 * 1024;
    /// <summary>
    /// Web defaults (camelCase names, case-insensitive reading) apply to every frame sent to tabs
    /// and to catalog entries read from them.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// Guards _connections, _owner, _service and the mutable fields of each Connection; the callers
    /// snapshot under it and then send outside it.
    /// </summary>
    private readonly object _gate = new();
    /// <summary>
    /// Keyed by connection id; an entry is added when the socket is accepted and removed in
    /// Disconnect.
    /// </summary>
    private readonly Dictionary<long, Connection> _connections = new();
    /// <summary>
    /// Tab calls in flight, keyed by call id. A parked entry outlives CallAsync until its late
    /// result arrives or its tab disconnects.
    /// </summary>
    private readonly ConcurrentDictionary<long, PendingCall> _calls = new();
    private readonly ConcurrentDictionary<string, Func<BridgeControlRequest, CancellationToken, Task>> _controlHandlers =
        new(StringComparer.Ordinal);
    /// <summary>
    /// Maps a log category to a function naming the connection that receives that module's log
    /// lines.
    /// </summary>
    private readonly ConcurrentDictionary<string, Func<BridgeTarget?>> _syncLogOwners = new(StringComparer.Ordinal);
    /// <summary>
    /// Service waiters share the _nextCallId counter with tab calls, so the ids in the two maps
    /// never coincide.
    /// </summary>
    private readonly ConcurrentDictionary<long, TaskCompletionSource<JsonElement>> _serviceCalls = new();
    private Func<BridgeStatus>? _statusProvider;
    private Connection? _owner;
    private ServiceClient? _service;
    private long _nextConnectionId;
    /// <summary>
    /// Each hello takes a new incarnation, so targets captured before a repeated hello on the same
    /// socket stop matching.
    /// </summary>
    private long _nextIncarnation;
    private long _nextCallId;
    /// <summary>
    /// Incremented on each claim and on each loss of the owner; the claiming connection stores the
    /// value as its OwnerGeneration.
    /// </summary>
    private long _ownerGeneration;
    /// <summary>
    /// Orders catalog publications, including the empty publication sent when the owner leaves.
    /// </summary>
    private long _catalogSequence;

    /// <summary>
    /// Holds the session-bound calls that timed out but are still running in a tab.
    /// </summary>
    public McpPendingCalls PendingCalls { get; } = new();

    /// <summary>The tab id a caller picked for browser calls outside AI routing; null follows the owner.</summary>
    public static string? SelectedBrowserId { get; set; }

    /// <summary>Raised when the default (owner) catalog changed or the owner went away.</summary>
    public event Action? CatalogChanged;

    /// <summary>Raised with each new catalog publication of the owner tab.</summary>
    public event Action<CatalogPublication>? CatalogPublished;

    /// <summary>Raised after a tab's connection closed: (tab id, connection id).</summary>
    public event Action<string, long>? ConnectionClosed;

    public bool HasOwner
    {
        get { lock (_gate) return _owner is not null; }
    }

    public int ConnectionCount
    {
        get { lock (_gate) return _connections.Count; }
    }

    /// <summary>
    /// BuildStatus falls back to a status carrying only the process id while no provider is set.
    /// </summary>
    public void SetStatusProvider(Func<BridgeStatus> provider) => _statusProvider = provider;

    /// <summary>
    /// One handler per module; registering the same module again replaces the earlier handler.
    /// </summary>
    public void RegisterControlHandler(string module, Func<BridgeControlRequest, CancellationToken, Task> handler)
        => _controlHandlers[module] = handler;

    /// <summary>Names the connection that owns a module's sync log; log lines go to that tab only.</summary>
    internal void RegisterSyncLogOwner(string module, Func<BridgeTarget?> owner) => _syncLogOwners[module] = owner;

    /// <summary>
    /// True only when the connection still exists and has not sent a newer hello since the
    /// incarnation was captured.
    /// </summary>
    public bool IsConnectionCurrent(long connectionId, long incarnation)
    {
        lock (_gate)
            return _connections.TryGetValue(connectionId, out var connection) && connection.Incarnation == incarnation;
    }

    // ---- tabs ----

    internal TabResolution ResolveTarget() => ResolveTarget(null, null);

    /// <summary>
    /// The tab a call goes to: the named tab, else the session's bound tab, else the owner. A named or
    /// bound tab that is not connected is an error; with nothing named and no owner there is no tab.
    /// </summary>
    internal TabResolution ResolveTarget(string? tab, string? boundTab)
    {
        // A blank tab argument falls back to the session's bound tab. For example, tab "" with
        // boundTab "a" looks up "a", while tab null with boundTab null resolves to the owner.
        var requested = string.IsNullOrWhiteSpace(tab) ? boundTab : tab;
        lock (_gate)
        {
            // With nothing requested and no owner, the result has neither a tab nor an error.
            if (requested is null)
                return new TabResolution(_owner is null ? null : Resolve(_owner), null, null);
            // Tab ids come from the tabs themselves; if two connections share an id, the first one
            // found in the dictionary is used.
            var match = _connections.Values.FirstOrDefault(c => c.TabId == requested);
            return match is null
                ? new TabResolution(null, "tab_not_found",
                    $"No connected viewer tab '{requested}'. Call web_tab_list for the connected tabs.")
                : new TabResolution(Resolve(match), null, null);
        }
    }

    public IReadOnlyList<TabListEntry> GetTabList()
    {
        lock (_gate)
        {
            // Only tabs that have said hello are listed, oldest connection first. A tab counts as
            // offering tools when its catalog is non-empty and Ai is not explicitly false, so a
            // null Ai counts as on.
            return _connections.Values
                .Where(c => c.TabId is not null)
                .OrderBy(c => c.ConnectedAt)
                .Select(c => new TabListEntry(c.TabId!, c.Kind, c.Visible, c.Ai, ReferenceEquals(c, _owner), c.MultiTab,
                    c.Catalog.Count > 0 && c.Ai != false, c.Paused, c.ConnectedAt, c.State, c.Report))
                .ToList();
        }
    }

    internal BridgeTargetState TargetAiState(McpPendingTarget target)
    {
        lock (_gate)
        {
            // A removed connection or a changed incarnation both read as Gone; AiOff is returned
            // only when the tab reported ai false.
            if (!_connections.TryGetValue(target.ConnectionId, out var connection)
                || connection.Incarnation != target.Incarnation)
                return BridgeTargetState.Gone;
            return connection.Ai == false ? BridgeTargetState.AiOff : BridgeTargetState.Ok;
        }
    }

    /// <summary>Checks a tab key (issued in the tab's <c>status</c> frame) against the live tabs.</summary>
    public TabAuthentication AuthenticateTab(string? tabKey)
    {
        // A missing or blank key never authenticates.
        if (string.IsNullOrWhiteSpace(tabKey)) return new TabAuthentication(false, null);
        var presented = Encoding.UTF8.GetBytes(tabKey);
        lock (_gate)
        {
            foreach (var connection in _connections.Values)
            {
                if (connection.TabId is null) continue;
                // Each live tab's key is compared in fixed time. The first match yields a grant
                // carrying the tab id, its current incarnation and whether its socket was admitted
                // as Local.
                if (CryptographicOperations.FixedTimeEquals(Encoding.UTF8.GetBytes(connection.TabKey), presented))
                    return new TabAuthentication(true, new TabGrant(connection.TabId, connection.Incarnation,
                        connection.Origin == BridgeOwnerOrigin.Local));
            }
        }
        return new TabAuthentication(true, null);
    }

    /// <summary>
    /// A tab that has not said hello is named by its connection id in invariant culture; the target
    /// also records the catalog revision seen at resolution.
    /// </summary>
    private ResolvedTab Resolve(Connection c)
        => new(c.TabId ?? c.Id.ToString(System.Globalization.CultureInfo.InvariantCulture),
            new BridgeTarget(c.Id, c.Incarnation, c.CatalogRevision),
            ReferenceEquals(c, _owner), c.Ai, c.MultiTab, c.Catalog, c.OwnerGeneration);

    // ---- calls to tabs ----

    /// <summary>Calls a tool on the owner tab; <paramref name="generation"/> 0 accepts any catalog generation.</summary>
    public Task<string> CallBrowserAsync(string name, IDictionary<string, JsonElement>? arguments, TimeSpan timeout,
        string? sessionId, long generation, CancellationToken ct)
    {
        Connection? target;
        lock (_gate)
        {
            target = _owner;
            if (target is null)
                throw new InvalidOperationException("No viewer is connected to Connect; open the viewer and retry.");
            // Generation 0 skips the check. Any other value must equal the current owner's
            // generation, so a caller holding an earlier owner's catalog cannot reach a newer
            // owner.
            if (generation != 0 && target.OwnerGeneration != generation)
                throw new WebViewerOwnerChangedException();
        }
        // fixedTarget false marks a parked record as following the default target rather than one
        // named tab.
        return CallAsync(target, name, arguments, timeout, sessionId, fixedTarget: false, ct);
    }

    /// <summary>Calls a tool on one resolved tab.</summary>
    internal Task<string> CallBrowserAsync(string name, IDictionary<string, JsonElement>? arguments, TimeSpan timeout,
        string? browserId, BridgeTarget target, BrowserCallPurpose purpose, CancellationToken ct)
    {
        Connection? connection;
        lock (_gate)
        {
            // A stale incarnation is treated like a closed tab. An AI-purpose call is refused only
            // when the tab explicitly reported ai false.
            if (!_connections.TryGetValue(target.ConnectionId, out connection) || connection.Incarnation != target.Incarnation)
                throw new InvalidOperationException("The viewer tab of this call is no longer connected.");
            if (purpose == BrowserCallPurpose.Ai && connection.Ai == false)
                throw new AiDisabledException(name);
        }
        return CallAsync(connection, name, arguments, timeout, browserId, fixedTarget: true, ct);
    }

    private async Task<string> CallAsync(Connection connection, string name, IDictionary<string, JsonElement>? arguments,
        TimeSpan timeout, string? sessionId, bool fixedTarget, CancellationToken ct)
    {
        var id = Interlocked.Increment(ref _nextCallId);
        var pending = new PendingCall(connection.Id, name);
        // Registered before sending, so a result arriving immediately still finds its record.
        _calls[id] = pending;
        try
        {
            await connection.SendAsync(new CallMessage
            {
                Id = id, Tool = name,
                Arguments = arguments ?? new Dictionary<string, JsonElement>()
            }, ct).ConfigureAwait(false);
            // The delay uses the caller's token, so cancellation ends the wait at once. The
            // following check then raises OperationCanceledException instead of reporting a
            // timeout.
            var finished = await Task.WhenAny(pending.Result.Task, Task.Delay(timeout, ct)).ConfigureAwait(false);
            ct.ThrowIfCancellationRequested();
            if (finished != pending.Result.Task)
            {
                // With a session, the call is recorded in PendingCalls and marked Parked. The
                // finally block then keeps the _calls entry, and CompleteCall routes the late
                // answer to PendingCalls. Without a session the entry is dropped and a late result
                // is ignored.
                if (sessionId is not null)
                {
                    // The call keeps running in the viewer; its late answer completes the pending record.
                    PendingCalls.Register(sessionId, id, name,
                        new McpPendingTarget(connection.Id, connection.Incarnation, connection.TabId ?? string.Empty, fixedTarget));
                    pending.Parked = true;
                    throw new WebViewerCallTimeoutException(name, id, timeout);
                }
                // For example, the default 30-second budget produces the text "within 30 s".
                throw new TimeoutException($"The viewer did not answer '{name}' within {timeout.TotalSeconds:0} s.");
            }
            var (failed, text) = await pending.Result.Task.ConfigureAwait(false);
            // A tab error reaches the caller as an InvalidOperationException carrying the tab's
            // text.
            if (failed) throw new InvalidOperationException(text);
            return text;
        }
        finally
        {
            // Unparked entries are removed on every exit path, including a failed send.
            if (!pending.Parked) _calls.TryRemove(id, out _);
        }
    }

    private void CompleteCall(long id, bool failed, string text)
    {
        // Removing the entry first means each id completes at most once; unknown or already
        // finished ids are ignored.
        if (!_calls.TryRemove(id, out var pending)) return;
        if (pending.Parked) PendingCalls.Complete(id, failed, text);
        else pending.Result.TrySetResult((failed, text));
    }

    // ---- frames to tabs ----

    public async Task SendStatusAsync()
    {
        Connection[] targets;
        // Only tabs that have said hello receive status. Sends run one after another outside the
        // lock, and a failed send to one tab is ignored.
        lock (_gate) targets = _connections.Values.Where(c => c.TabId is not null).ToArray();
        foreach (var connection in targets)
        {
            try { await connection.SendAsync(BuildStatus(connection), CancellationToken.None).ConfigureAwait(false); }
            catch (Exception) { }
        }
    }

    private StatusMessage BuildStatus(Connection connection)
    {
        lock (_gate)
        {
            // Each tab receives its own key, resume secret, incarnation and acknowledged config
            // revision, plus the owner's tab id and document as the seat holder.
            return new StatusMessage
            {
                Claimed = _owner is not null,
                SeatHolder = _owner is null ? null : new SeatHolderTab(_owner.TabId, _owner.Report?.Document),
                Status = _statusProvider?.Invoke() ?? new BridgeStatus { Pid = Environment.ProcessId },
                TabKey = connection.TabKey,
                TabId = connection.TabId,
                Incarnation = connection.Incarnation,
                ResumeSecret = connection.ResumeSecret,
                Ack = connection.ConfigAck,
            };
        }
    }

    /// <summary>Sends one message to every connected tab; a tab that cannot take it in time is skipped.</summary>
    public async Task BroadcastAsync<T>(T message, CancellationToken ct)
    {
        Connection[] targets;
        // This snapshot includes tabs that have not yet said hello. The payload is serialized once
        // and shared by every send.
        lock (_gate) targets = _connections.Values.ToArray();
        var payload = JsonSerializer.SerializeToUtf8Bytes(message, Json);
        await Task.WhenAll(targets.Select(async connection =>
        {
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // Each tab gets at most BroadcastSendTimeout; its failure is swallowed unless the
            // caller's own token was cancelled, in which case the exception escapes through
            // WhenAll.
            cts.CancelAfter(BroadcastSendTimeout);
            try { await connection.SendRawAsync(payload, cts.Token).ConfigureAwait(false); }
            catch (Exception) when (!ct.IsCancellationRequested) { }
        })).ConfigureAwait(false);
    }

    /// <summary>Relays gateway log lines; lines of a module's sync log go only to that module's owner tab.</summary>
    public async Task SendLogAsync(List<BridgeLogLine> lines, CancellationToken ct)
    {
        // An empty batch sends nothing.
        if (lines.Count == 0) return;
        var owned = new Dictionary<long, List<BridgeLogLine>>();
        var general = new List<BridgeLogLine>();
        foreach (var line in lines)
        {
            // A line whose category has a registered owner goes only to that owner, and only while
            // the owner's connection is current. Otherwise the line is dropped, never broadcast.
            if (line.Category is { } category && _syncLogOwners.TryGetValue(category, out var owner))
            {
                if (owner() is { } target && IsConnectionCurrent(target.ConnectionId, target.Incarnation))
                {
                    if (!owned.TryGetValue(target.ConnectionId, out var list)) owned[target.ConnectionId] = list = new();
                    list.Add(line);
                }
                continue;
            }
            general.Add(line);
        }
        // General lines are broadcast first, then each owned group is sent to its own connection.
        if (general.Count > 0) await BroadcastAsync(new LogMessage { Lines = general }, ct).ConfigureAwait(false);
        foreach (var (connectionId, list) in owned)
        {
            Connection? connection;
            // A connection that closed after grouping is skipped.
            lock (_gate) _connections.TryGetValue(connectionId, out connection);
            if (connection is not null)
                await connection.SendAsync(new LogMessage { Lines = list }, ct).ConfigureAwait(false);
        }
    }

    public async Task SendConfigAsync(long revision, string instance, CancellationToken ct = default)
        => await BroadcastAsync(new ConfigMessage { Revision = revision, Instance = instance }, ct).ConfigureAwait(false);

    /// <summary>Answers a refused control request with a warning frame to the tab that sent it.</summary>
    public Task SendControlWarningAsync(BridgeControlRequest request, string warning)
    {
        Connection? connection;
        lock (_gate) _connections.TryGetValue(request.ConnectionId, out connection);
        // A request from a tab that has gone away or said hello again gets no warning.
        if (connection is null || connection.Incarnation != request.Incarnation) return Task.CompletedTask;
        return connection.SendAsync(new { type = "control.warning", action = request.Action, message = warning },
            CancellationToken.None);
    }

    // ---- browser socket ----

    /// <summary>Serves one browser tab's bridge socket until it closes.</summary>
    public async Task HandleBrowserClientAsync(WebSocket socket, BridgeOwnerOrigin origin, CancellationToken ct)
    {
        // The connection is registered before its first frame, so it is counted but has no TabId
        // until hello.
        var connection = new Connection(socket, Interlocked.Increment(ref _nextConnectionId), origin);
        lock (_gate) _connections[connection.Id] = connection;
        try
        {
            // The loop ends on cancellation, on a socket that is no longer open, or on a null
            // frame (peer close or oversized frame).
            while (!ct.IsCancellationRequested && socket.State == WebSocketState.Open)
            {
                var frame = await ReceiveAsync(socket, ct).ConfigureAwait(false);
                if (frame is null) break;
                JsonElement root;
                // The root is cloned so it outlives the disposed document. Malformed JSON and
                // non-object frames are skipped without closing the socket.
                try { using var document = JsonDocument.Parse(frame); root = document.RootElement.Clone(); }
                catch (JsonException) { continue; }
                if (root.ValueKind != JsonValueKind.Object) continue;
                await OnBrowserFrameAsync(connection, root, ct).ConfigureAwait(false);
            }
        }
        catch (Exception ex) when (ex is WebSocketException or OperationCanceledException) { }
        finally
        {
            // Runs on every exit path, so calls and ownership tied to this socket are always
            // released.
            Disconnect(connection);
        }
    }

    private async Task OnBrowserFrameAsync(Connection connection, JsonElement root, CancellationToken ct)
    {
        switch (Text(root, "type"))
        {
            case "hello":
                lock (_gate)
                {
                    // A tab without a tabId gets a random 32-character id. A repeated hello keeps
                    // the same key and secret but takes a new incarnation.
                    connection.TabId = Text(root, "tabId") ?? Guid.NewGuid().ToString("N");
                    connection.Kind = Text(root, "kind") ?? "viewer";
                    connection.MultiTab = Bool(root, "multiTab") ?? false;
                    connection.Ai = Bool(root, "ai");
                    connection.Visible = Bool(root, "visible") ?? true;
                    connection.Incarnation = Interlocked.Increment(ref _nextIncarnation);
                    if (root.TryGetProperty("tab_view", out var view) && view.ValueKind == JsonValueKind.Object)
                        connection.Report = TabReportView.From(view);
                }
                await connection.SendAsync(BuildStatus(connection), ct).ConfigureAwait(false);
                break;
            case "report":
                lock (_gate)
                {
                    // Fields missing from a report keep their previous values.
                    connection.Ai = Bool(root, "ai") ?? connection.Ai;
                    connection.Visible = Bool(root, "visible") ?? connection.Visible;
                    connection.Paused = Bool(root, "paused") ?? connection.Paused;
                    connection.State = Text(root, "state") ?? connection.State;
                    if (root.TryGetProperty("tab_view", out var view) && view.ValueKind == JsonValueKind.Object)
                        connection.Report = TabReportView.From(view);
                }
                // Fires on every report, because the tab list flags depend on ai and the other
                // reported state.
                CatalogChanged?.Invoke();
                break;
            case "claim":
                lock (_gate)
                {
                    // A claim sent before hello is ignored.
                    if (connection.TabId is null) return;
                    _owner = connection;
                    connection.OwnerGeneration = ++_ownerGeneration;
                }
                // Parked calls aimed at the default target are expired, because the default target
                // has just changed.
                PendingCalls.ExpireDefaultTarget();
                PublishOwnerCatalog(connection);
                // Every tab learns the new seat holder through a status frame.
                await SendStatusAsync().ConfigureAwait(false);
                break;
            case "catalog":
                var tools = new List<WebToolDefinition>();
                if (root.TryGetProperty("tools", out var list) && list.ValueKind == JsonValueKind.Array)
                {
                    foreach (var item in list.EnumerateArray())
                    {
                        try
                        {
                            // Entries that fail to parse or have an empty name are skipped one by
                            // one. The resulting list replaces the catalog, so a frame without
                            // tools empties it.
                            if (item.Deserialize<WebToolDefinition>(Json) is { Name.Length: > 0 } tool) tools.Add(tool);
                        }
                        catch (JsonException) { }
                    }
                }
                bool isOwner;
                lock (_gate)
                {
                    connection.Catalog = tools;
                    // The revision bump lets a target captured at resolution be compared with the
                    // tab's current catalog.
                    connection.CatalogRevision++;
                    isOwner = ReferenceEquals(connection, _owner);
                }
                // Only the owner's catalog is published; catalogs of other tabs are only stored.
                if (isOwner) PublishOwnerCatalog(connection);
                break;
            case "result":
                // A result is accepted only from the connection the call was sent to. A non-null
                // error wins over result, and string values pass as plain text while other JSON
                // passes as raw text. A frame with neither leaves the call waiting.
                if (root.TryGetProperty("id", out var idElement) && idElement.TryGetInt64(out var id)
                    && _calls.TryGetValue(id, out var call) && call.ConnectionId == connection.Id)
                {
                    if (root.TryGetProperty("error", out var error) && error.ValueKind != JsonValueKind.Null)
                        CompleteCall(id, true, error.ValueKind == JsonValueKind.String ? error.GetString()! : error.GetRawText());
                    else if (root.TryGetProperty("result", out var result))
                        CompleteCall(id, false, result.ValueKind == JsonValueKind.String ? result.GetString()! : result.GetRawText());
                }
                break;
            case "ack":
                if (root.TryGetProperty("revision", out var ack) && ack.TryGetInt64(out var revision))
                    lock (_gate) connection.ConfigAck = revision;
                break;
            case "control":
                var module = Text(root, "module");
                var action = Text(root, "action");
                // Frames that lack a module or action, or name a module with no handler, are
                // ignored.
                if (module is null || action is null || !_controlHandlers.TryGetValue(module, out var handler)) return;
                BridgeControlRequest request;
                lock (_gate)
                {
                    // The request carries the current owner generation (0 with no owner) and the
                    // sender's id and incarnation, so SendControlWarningAsync can reach the same
                    // tab.
                    request = new BridgeControlRequest(action, root, _owner?.OwnerGeneration ?? 0, connection.Origin)
                    {
                        ConnectionId = connection.Id,
                        TabId = connection.TabId,
                        Incarnation = connection.Incarnation,
                    };
                }
                // The handler is awaited inline, so further frames from this tab wait until it
                // finishes.
                await handler(request, ct).ConfigureAwait(false);
                break;
        }
    }

    private void PublishOwnerCatalog(Connection owner)
    {
        CatalogPublication publication;
        // A publication pairs the owner's generation with the next sequence number; the events are
        // raised outside the lock.
        lock (_gate)
            publication = new CatalogPublication(owner.OwnerGeneration, ++_catalogSequence, owner.Catalog);
        CatalogPublished?.Invoke(publication);
        CatalogChanged?.Invoke();
    }

    private void Disconnect(Connection connection)
    {
        bool wasOwner;
        lock (_gate)
        {
            _connections.Remove(connection.Id);
            wasOwner = ReferenceEquals(connection, _owner);
            // Losing the owner bumps the generation, which fences calls that were resolved against
            // this owner.
            if (wasOwner)
            {
                _owner = null;
                ++_ownerGeneration;
            }
        }
        // Unparked calls on this socket fail with an error result, and parked ones are finished
        // through PendingCalls.
        foreach (var (id, pending) in _calls)
        {
            if (pending.ConnectionId == connection.Id)
                CompleteCall(id, true, $"The viewer tab closed before '{pending.Tool}' completed.");
        }
        PendingCalls.ExpireConnection(connection.Id);
        if (wasOwner)
        {
            // Listeners receive an empty catalog so the departed owner's tools are withdrawn.
            CatalogPublished?.Invoke(new CatalogPublication(_ownerGeneration, Interlocked.Increment(ref _catalogSequence),
                Array.Empty<WebToolDefinition>()));
            CatalogChanged?.Invoke();
        }
        if (connection.TabId is not null) ConnectionClosed?.Invoke(connection.TabId, connection.Id);
        // Remaining tabs are told of the change without waiting for the sends.
        _ = SendStatusAsync();
    }

    // ---- viewer service (kiosk) ----

    /// <summary>A service call is allowed when it addresses the service tool with a <c>name</c> and object <c>arguments</c>.</summary>
    public static bool IsServiceCallAllowed(string uri, JsonElement args)
    {
        // The URI must match exactly and args must be an object.
        if (uri != ServiceToolUri || args.ValueKind != JsonValueKind.Object) return false;
        if (!args.TryGetProperty("name", out var name) || name.ValueKind != JsonValueKind.String) return false;
        var text = name.GetString();
        // The name must be 1 to 64 characters drawn from ASCII letters, digits, underscore, hyphen
        // and dot.
        if (string.IsNullOrEmpty(text) || text.Length > 64 || !text.All(c => char.IsAsciiLetterOrDigit(c) || c is '_' or '-' or '.'))
            return false;
        if (args.TryGetProperty("arguments", out var arguments) && arguments.ValueKind is not (JsonValueKind.Object or JsonValueKind.Null))
            return false;
        // No key other than name and arguments is allowed, and the raw JSON must fit within 1 MiB.
        // For example, {"name":"open","arguments":{}} passes, while {"name":"open","x":1} fails.
        return args.EnumerateObject().All(p => p.Name is "name" or "arguments")
               && Encoding.UTF8.GetByteCount(args.GetRawText()) <= MaxServiceArgumentBytes;
    }

    /// <summary>
    /// Serves the viewer service's socket (one at a time; a newer generation replaces the older). Besides the answers
    /// to service calls the page sends <c>status</c> notifications, whose <c>params</c> go to <paramref name="onStatus"/>.
    /// </summary>
    public async Task HandleServiceClientAsync(WebSocket socket, long generation, CancellationToken ct,
        Action<JsonElement>? onStatus = null)
    {
        var client = new ServiceClient(socket, generation);
        ServiceClient? previous;
        lock (_gate)
        {
            previous = _service;
            _service = client;
        }
        // The newest socket takes over, and waiters sent through the previous one fail with
        // ServiceRestartedException.
        if (previous is not null) FailServiceCalls(previous);
        try
        {
            while (!ct.IsCancellationRequested && socket.State == WebSocketState.Open)
            {
                var frame = await ReceiveAsync(socket, ct).ConfigureAwait(false);
                if (frame is null) break;
                try
                {
                    using var document = JsonDocument.Parse(frame);
                    var root = document.RootElement;
                    // A frame whose id matches a waiter resolves it with a clone. Otherwise a
                    // status method with object params goes to onStatus, and any other frame is
                    // ignored.
                    if (root.ValueKind == JsonValueKind.Object && root.TryGetProperty("id", out var id)
                        && id.TryGetInt64(out var callId) && _serviceCalls.TryRemove(callId, out var waiter))
                        waiter.TrySetResult(root.Clone());
                    else if (root.ValueKind == JsonValueKind.Object && Text(root, "method") == "status"
                             && root.TryGetProperty("params", out var status) && status.ValueKind == JsonValueKind.Object)
                        onStatus?.Invoke(status);
                }
                catch (JsonException) { }
            }
        }
        catch (Exception ex) when (ex is WebSocketException or OperationCanceledException) { }
        finally
        {
            // _service is cleared only if this client still holds it, so a replaced client's exit
            // leaves the newer one connected.
            lock (_gate) if (ReferenceEquals(_service, client)) _service = null;
            FailServiceCalls(client);
        }
    }

    private void FailServiceCalls(ServiceClient client)
    {
        // Only calls sent through this client are failed; other clients' waiters stay untouched.
        foreach (var id in client.Calls.Keys)
            if (_serviceCalls.TryRemove(id, out var waiter)) waiter.TrySetException(new ServiceRestartedException());
    }

    /// <summary>
    /// One JSON-RPC <c>tools/call</c> of the service tool; returns the JSON text of its result. A stale
    /// <paramref name="expectedGeneration"/> or a service restart during the call raises
    /// <see cref="ServiceRestartedException"/>; a tool error raises <see cref="ServiceToolRefusedException"/>.
    /// </summary>
    public async Task<string> CallServiceAsync(string uri, JsonElement args, TimeSpan timeout, CancellationToken ct,
        long? expectedGeneration = null)
    {
        ServiceClient client;
        lock (_gate)
        {
            client = _service ?? throw new InvalidOperationException("The viewer service is not connected.");
        }
        // The generation fence is checked before any id is taken or any frame is sent.
        if (expectedGeneration is { } expected && expected != client.Generation) throw new ServiceRestartedException();

        var id = Interlocked.Increment(ref _nextCallId);
        // Continuations run asynchronously, so the receive loop that completes the waiter does not
        // run the caller's code inline.
        var waiter = new TaskCompletionSource<JsonElement>(TaskCreationOptions.RunContinuationsAsynchronously);
        _serviceCalls[id] = waiter;
        // The client tracks its own call ids so FailServiceCalls can fail exactly these; the byte
        // value is not used.
        client.Calls[id] = 0;
        try
        {
            var request = new JsonObject
            {
                ["jsonrpc"] = "2.0",
                ["id"] = id,
                ["method"] = "tools/call",
                ["params"] = new JsonObject { ["uri"] = uri, ["arguments"] = JsonNode.Parse(args.GetRawText()) },
            };
            await client.SendAsync(Encoding.UTF8.GetBytes(request.ToJsonString()), ct).ConfigureAwait(false);
            var finished = await Task.WhenAny(waiter.Task, Task.Delay(timeout, ct)).ConfigureAwait(false);
            ct.ThrowIfCancellationRequested();
            // On timeout the finally block removes the waiter, so a late answer finds no entry and
            // is ignored.
            if (finished != waiter.Task) throw new TimeoutException();
            var response = await waiter.Task.ConfigureAwait(false);
            // Only an object error counts as a refusal, reported by its message when that is a
            // string and by its raw JSON otherwise. A non-object error falls through to the result
            // check.
            if (response.TryGetProperty("error", out var error) && error.ValueKind == JsonValueKind.Object)
            {
                var message = error.TryGetProperty("message", out var text) && text.ValueKind == JsonValueKind.String
                    ? text.GetString()! : error.GetRawText();
                throw new ServiceToolRefusedException(message);
            }
            if (!response.TryGetProperty("result", out var result))
                throw new JsonException("The JSON-RPC response has neither result nor error.");
            return result.GetRawText();
        }
        finally
        {
            // Both maps are cleaned on every exit, including sends that fail or are cancelled.
            _serviceCalls.TryRemove(id, out _);
            client.Calls.TryRemove(id, out _);
        }
    }

    // ---- plumbing ----

    private static async Task<byte[]?> ReceiveAsync(WebSocket socket, CancellationToken ct)
    {
        // The message is reassembled from 16 KiB chunks.
        var buffer = new byte[16 * 1024];
        using var frame = new MemoryStream();
        while (true)
        {
            var result = await socket.ReceiveAsync(buffer, ct).ConfigureAwait(false);
            if (result.MessageType == WebSocketMessageType.Close)
            {
                // When the peer started the close, the handshake is completed from this side.
                if (socket.State == WebSocketState.CloseReceived)
                    await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, null, CancellationToken.None).ConfigureAwait(false);
                return null;
            }
            frame.Write(buffer, 0, result.Count);
            // The cap is checked after each chunk; once exceeded, the output side is closed and
            // null ends the caller's loop.
            if (frame.Length > MaxFrameBytes)
            {
                await socket.CloseOutputAsync(WebSocketCloseStatus.MessageTooBig, "frame too large", CancellationToken.None)
                    .ConfigureAwait(false);
                return null;
            }
            if (result.EndOfMessage) return frame.ToArray();
        }
    }

    /// <summary>
    /// Returns null when the property is missing or is not a string.
    /// </summary>
    private static string? Text(JsonElement root, string name)
        => root.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() : null;

    /// <summary>
    /// Returns null when the property is missing or is not a JSON boolean.
    /// </summary>
    private static bool? Bool(JsonElement root, string name)
        => root.TryGetProperty(name, out var value) && value.ValueKind is JsonValueKind.True or JsonValueKind.False
            ? value.GetBoolean() : null;

    private sealed class PendingCall(long connectionId, string tool)
    {
        public long ConnectionId { get; } = connectionId;
        public string Tool { get; } = tool;
        /// <summary>
        /// Volatile because CallAsync sets it on the caller's thread while CompleteCall reads it on
        /// the receive loop.
        /// </summary>
        public volatile bool Parked;
        public TaskCompletionSource<(bool Failed, string Text)> Result { get; } =
            new(TaskCreationOptions.RunContinuationsAsynchronously);
    }

    private sealed class Connection(WebSocket socket, long id, BridgeOwnerOrigin origin)
    {
        /// <summary>
        /// Serializes sends, since a WebSocket allows only one send in progress at a time.
        /// </summary>
        private readonly SemaphoreSlim _send = new(1, 1);
        public long Id { get; } = id;
        public BridgeOwnerOrigin Origin { get; } = origin;
        public DateTimeOffset ConnectedAt { get; } = DateTimeOffset.UtcNow;
        /// <summary>
        /// Both secrets are generated once per connection, 48 and 32 hex characters, and a repeated
        /// hello does not change them.
        /// </summary>
        public string TabKey { get; } = Convert.ToHexString(RandomNumberGenerator.GetBytes(24));
        public string ResumeSecret { get; } = Convert.ToHexString(RandomNumberGenerator.GetBytes(16));
        public string? TabId { get; set; }
        public string Kind { get; set; } = "viewer";
        public bool? Ai { get; set; }
        public bool MultiTab { get; set; }
        public bool Visible { get; set; } = true;
        public bool Paused { get; set; }
        public string? State { get; set; }
        public TabReportView? Report { get; set; }
        public long Incarnation { get; set; }
        public long OwnerGeneration { get; set; }
        public long CatalogRevision { get; set; }
        public long? ConfigAck { get; set; }
        public IReadOnlyList<WebToolDefinition> Catalog { get; set; } = Array.Empty<WebToolDefinition>();

        public Task SendAsync<T>(T message, CancellationToken ct)
            => SendRawAsync(JsonSerializer.SerializeToUtf8Bytes(message, Json), ct);

        public async Task SendRawAsync(byte[] payload, CancellationToken ct)
        {
            await _send.WaitAsync(ct).ConfigureAwait(false);
            try
            {
                // A socket that is no longer open drops the frame silently.
                if (socket.State == WebSocketState.Open)
                    await socket.SendAsync(payload, WebSocketMessageType.Text, true, ct).ConfigureAwait(false);
            }
            finally { _send.Release(); }
        }
    }

    private sealed class ServiceClient(WebSocket socket, long generation)
    {
        private readonly SemaphoreSlim _send = new(1, 1);
        public long Generation { get; } = generation;
        public ConcurrentDictionary<long, byte> Calls { get; } = new();

        public async Task SendAsync(byte[] payload, CancellationToken ct)
        {
            await _send.WaitAsync(ct).ConfigureAwait(false);
            try { await socket.SendAsync(payload, WebSocketMessageType.Text, true, ct).ConfigureAwait(false); }
            finally { _send.Release(); }
        }
    }
}

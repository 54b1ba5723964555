using System.Buffers;
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Text;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Connections;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using dalnebex.Connect.Api;
using dalnebex.Connect.Config;
using dalnebex.Connect.Core;
using dalnebex.Connect.Workers;

namespace dalnebex.Connect.Protocols.WebSocketRealtime;

/// <summary>
/// <c>websocket-realtime</c> interface: a WebSocket that carries a cyclic stream of
/// <see cref="SignalStore"/> signals. One implementation runs in either role –
/// <list type="bullet">
/// <item><b>server</b> (<c>isServer</c>, default) – Connect listens at <c>bind:port + path</c>
/// and any number of peers connect; this is the connector an HMI wants. <b>The Gateway binds
/// the configured address itself, not via <c>listeners.*</c>.</b> Kestrel cannot
/// subscribe to the Gateway's <c>IConnectionListenerFactory</c>, so it gets its own
/// endpoint.</item>
/// <item><b>client</b> (<c>isServer: false</c>) – Connect connects out to <c>address:port</c>
/// (ws:// or wss://), sending hello + subscribe and listening.</item>
/// </list>
/// <para>Read signals (<c>Input</c>) flow in; write signals (<c>Output</c>) flow out on a cyclic
/// timer (<c>updateCycleMs</c>), so the signal store is an atomic snapshot per cycle. A slow peer
/// is disconnected and never stalls the scan or the other peers (<see cref="SendTimeout"/>).</para>
/// <para>This worker owns its socket from start to end: the cyclic transmission therefore lives
/// in <see cref="ProcessAsync"/> and shares one clock with reading.</para>
/// </summary>
public sealed class WebSocketRealtimeWorker : WorkerBase, IDiscoveryCapable
{
    private readonly record struct ReadSignal(string Local, string Type);
    private readonly record struct WriteSignal(string Local, string Wire, string Type);
    private readonly record struct Incoming(byte[] Data, Session Session);

    // One peer's endpoint. A failing or stalled peer is cut off here and nowhere else.
    private sealed class Session
    {
        public Session(string id, WebSocket socket, string remote)
        {
            Id = id;
            Socket = socket;
            Remote = remote;
        }

        public string Id { get; }
        public WebSocket Socket { get; }
        public string Remote { get; }
        public volatile string ClientName;
        public volatile bool LegacyWarned;

        // The peer's subscription (signal names, i.e. wires). Null means "send everything".
        // WHY volatile: written by the dispatch task on subscribe, read by the send cycle.
        public volatile HashSet<string> Subscriptions;

        // One sender per socket. WebSocket allows only one concurrent send; the cycle and an
        // import answer must not interleave.
        private readonly SemaphoreSlim _sendLock = new(1, 1);

        public async Task<bool> SendAsync(byte[] frame, CancellationToken ct)
        {
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            cts.CancelAfter(SendTimeout);
            try
            {
                // The timeout also covers waiting for the lock, so time spent queued behind
                // another send counts against the same 5 s.
                await _sendLock.WaitAsync(cts.Token);
                try
                {
                    // A socket that is no longer open is reported as not sent, without aborting
                    // it.
                    if (Socket.State != WebSocketState.Open) return false;
                    await Socket.SendAsync(frame, WebSocketMessageType.Text, true, cts.Token);
                    return true;
                }
                finally
                {
                    _sendLock.Release();
                }
            }
            catch (Exception)
            {
                // Too slow or broken: cut it off. The accept loop cleans up.
                Abort();
                // Cancellation of ct, e.g. at shutdown, also lands here and aborts the socket.
                return false;
            }
        }

        public void Abort()
        {
            try { Socket.Abort(); } catch { }
        }
    }

    private readonly InterfaceConfig _config;
    private readonly SignalStore _store;
    private readonly ILogger<WebSocketRealtimeWorker> _logger;
    private readonly ConnectListener _listener;

    // Read signals by wire name.
    private readonly Dictionary<string, ReadSignal> _reads = new(StringComparer.Ordinal);
    private readonly List<WriteSignal> _writes = [];

    // Wires used by a write signal. Each wire carries one write signal at most, and a wire that
    // is written is never registered as a read – writes are write-only.
    private readonly HashSet<string> _writeWires = new(StringComparer.Ordinal);

    // Work arrives on the network thread and is applied on the worker thread.
    private readonly ConcurrentQueue<Incoming> _incoming = new();
    private readonly ConcurrentDictionary<string, Session> _sessions = new(StringComparer.Ordinal);

    // Output values from the store subscriptions, taken over by FlushWrites on the worker thread.
    private readonly ConcurrentDictionary<string, object> _pendingWrites = new(StringComparer.Ordinal);

    // Client mode only: the one peer we hold.
    private ClientWebSocket _client;
    private CancellationTokenSource _clientCts;
    private Task _clientReceiveTask;
    private string _url;
    private bool _clientLegacyWarned;

    // Server mode only: Kestrel endpoint for this interface (not routes.yaml).
    private WebApplication _app;
    private CancellationTokenSource _serverCts;
    private string _servedPath = "/";
    private long _importAnswers;

    // Coerced output values by local name and the names changed since the last cycle; worker thread only.
    private readonly Dictionary<string, object> _tx = new(StringComparer.Ordinal);
    private readonly HashSet<string> _dirty = new(StringComparer.Ordinal);
    // Read values of one drain, committed as one signal-store snapshot.
    private readonly Dictionary<string, object> _batch = new(StringComparer.Ordinal);
    private readonly HashSet<string> _warnedNames = new(StringComparer.Ordinal);
    // Signal descriptions received in import answers, kept for discovery.
    private readonly ConcurrentDictionary<string, (string Type, object Value)> _remoteSignals = new(StringComparer.Ordinal);

    /// <summary>Extra idle wait.</summary>
    protected override int ReconnectDelaySec => _config.ReconnectDelaySec;

    public override string WorkerName => "ws_rt_" + _config.Id;

    public string InterfaceId => _config.Id;

    /// <summary>True when plant writes may enter the signal store.</summary>
    internal bool ShouldWriteToPlc => _config.AllowWebToPlc && HasWriteSeat;

    /// <summary>
    /// Test aid: treat every peer as remote so the loopback exemption on ApiKey is not in effect and
    /// the wrong-API-key path can be pinned. Never set outside tests.
    /// </summary>
    internal bool TreatPeersAsRemoteForTest { get; set; }

    /// <summary>Test aid: the port the server actually bound.</summary>
    internal int BoundPort => _boundPort;

    /// <summary>Test aid: number of connected peers.</summary>
    internal int ClientCount => _sessions.Count;

    /// <summary>Test aid: count of bind attempts for this server.</summary>
    internal int BindAttempts { get; private set; }

    /// <summary>Test aid: write signals waiting for a write-capable cycle.</summary>
    internal int PendingWriteCount => _pendingWrites.Count;

    private static readonly TimeSpan SendTimeout = TimeSpan.FromSeconds(5);
    private static readonly TimeSpan DiscoveryTimeout = TimeSpan.FromSeconds(10);

    // Each peer gets its own receive buffer of this size; _maxMessageBytes bounds the assembled message.
    private const int ReceiveBufferSize = 8 * 1024;
    private const int MaxQueuedMessages = 10_000;
    private const int MaxWarnedNames = 1_000;
    private const int MaxRemoteSignals = 100_000;

    // Type prefix that marks a signal as an output.
    private const string OutputTypePrefix = "PLCOutput";

    /// <summary>
    /// Observability: parsed, dropped and rejected counters appear in <see cref="StatusDetails"/>; endpoint
    /// and lifecycle events in the log.
    /// </summary>
    public override object StatusDetails
    {
        get
        {
            var ws = _config.WebSocketRealtime;
            if (ws == null) return null;
            var role = ws.IsServer ? "server" : "client";
            var endpoint = ws.IsServer ? ws.BindAddress : null;
            int port = ws.Port;
            var path = NormalizePath(ws.Path);
            string remote = ws.IsServer ? null : _url;
            bool listening = ws.IsServer && _app != null && _boundPort != 0;
            bool keyed = !string.IsNullOrEmpty(ws.ApiKey);
            // Client mode counts 1 only while its single socket is open.
            int connected = ws.IsServer ? _sessions.Count : (_client != null && _client.State == WebSocketState.Open ? 1 : 0);
            // A peer is labelled by client name, else remote address, else session id.
            string[] peers = ws.IsServer
                ? _sessions.Values.Select(x => x.ClientName ?? x.Remote ?? x.Id).ToArray()
                : null;
            int writes = _writes.Count;
            int reads = _reads.Count;
            long received = Interlocked.Read(ref _messagesReceived);
            long sent = Interlocked.Read(ref _messagesSent);
            long accepted = Interlocked.Read(ref _connectionsAccepted);
            long rejectedOrigin = Interlocked.Read(ref _rejectedOrigin);
            long rejectedKey = Interlocked.Read(ref _rejectedKey);
            long rejectedOther = Interlocked.Read(ref _rejectedOther);
            long oversized = Interlocked.Read(ref _oversizedMessages);
            long legacy = Interlocked.Read(ref _legacyMessages);
            long invalid = Interlocked.Read(ref _invalidMessages);
            long dropped = Interlocked.Read(ref _droppedMessages);
            int remoteSignals = _remoteSignals.Count;
            return new
            {
                role,
                endpoint,
                port,
                path,
                remote,
                listening,
                keyed,
                connected,
                peers,
                writes,
                reads,
                received,
                sent,
                accepted,
                rejected = rejectedOrigin + rejectedKey + rejectedOther,
                rejectedOrigin,
                rejectedKey,
                oversized,
                legacy,
                invalid,
                dropped,
                remoteSignals,
            };
        }
    }

    public WebSocketRealtimeWorker(InterfaceConfig config, SignalStore store, ILogger<WebSocketRealtimeWorker> logger, ConnectListener listener = null)
        : base(logger)
    {
        _config = config;
        _store = store;
        _logger = logger;
        _listener = listener;
    }

    public override string PreflightConfigurationError()
    {
        var s = _config.WebSocketRealtime;
        if (s == null) return "no websocketRealtime block";
        var structural = ValidateSettings(s, GatewayPort(_listener));
        if (structural != null) return structural;
        if (!s.IsServer) return null;

        var bind = ParseBindAddress(s.BindAddress);
        if (bind == null) return null; // ValidateSettings already returned above.

        return ProbePort(ListenerBinding.Apply(bind), s.Port);
    }

    /// <summary>
    /// Structural validation shared by the preflight and the process gate: every defect it names
    /// makes the gateway refuse to start, so none of them can reach a running process any other way.
    /// </summary>
    internal static string ValidateSettings(WebSocketRealtimeSettings s, int gatewayPort)
    {
        // Checks run in this order and the first failure is returned, so only one defect is
        // reported per attempt.
        if (s.Port < 1 || s.Port > 65535)
            return $"port {s.Port} not valid (1..65535)";
        if (s.MaxMessageBytes < 1)
            return $"maxMessageBytes must be at least 1, got {s.MaxMessageBytes}";
        var defaultDirection = s.DefaultSignalDirection?.Trim() ?? "";
        if (defaultDirection.Length > 0
            && !defaultDirection.Equals("Input", StringComparison.OrdinalIgnoreCase)
            && !defaultDirection.Equals("Output", StringComparison.OrdinalIgnoreCase)
            && !defaultDirection.Equals("Both", StringComparison.OrdinalIgnoreCase))
            return $"defaultSignalDirection '{s.DefaultSignalDirection}' is not valid (Input, Output, Both or empty)";
        if (!s.IsServer)
        {
            // Client mode owns an outbound connection; it neither binds an address nor speaks
            // the socket-level API key, so the server-only constraints do not apply.
            return string.IsNullOrWhiteSpace(s.Address)
                ? "client mode needs an `address`"
                : null;
        }
        // The server endpoint speaks plain ws only; TLS is not terminated here.
        if (s.UseSsl)
            return "isServer with useSsl is not supported – terminate TLS in HTTP.{host,port}.SSLEnabled with a trusted server certificate";
        var bind = ParseBindAddress(s.BindAddress);
        if (bind == null) return $"bindAddress '{s.BindAddress}' is not a valid IP address";
        // A non-loopback bind reaches other hosts, so it must not be open without an ApiKey.
        if (!IPAddress.IsLoopback(bind) && string.IsNullOrEmpty(s.ApiKey))
            return $"a non-loopback bindAddress ('{s.BindAddress}') needs an `apiKey`";
        // Compared by port only, whatever bindAddress is configured.
        if (s.Port == gatewayPort)
            return $"port {s.Port} is the Gateway listener's own port (check winDisabled / isService)";
        return null;
    }

    /// <summary>The Gateway listener's port: the live listener's, else the environment's, else the default.</summary>
    internal static int GatewayPort(ConnectListener listener = null)
    {
        if (listener != null) return listener.Port;
        var text = Environment.GetEnvironmentVariable("CONNECT_PORT");
        // An unset, non-numeric or out-of-range CONNECT_PORT falls back to 5100.
        if (string.IsNullOrWhiteSpace(text) || !int.TryParse(text, out var port) || port <= 0 || port > 65535)
            return 5100;
        return port;
    }

    /// <summary>Binds and releases the port once, so a taken port is reported before the worker starts.</summary>
    internal static string ProbePort(IPAddress bind, int port)
    {
        using var socket = new Socket(bind.AddressFamily, SocketType.Stream, ProtocolType.Tcp);
        // Without exclusive use Windows would let the probe share a port another process holds.
        if (OperatingSystem.IsWindows())
        {
            try { socket.ExclusiveAddressUse = true; } catch (SocketException) { }
        }
        try
        {
            // The port is released again when the socket is disposed. Another process can still
            // take it before StartServerAsync binds, and StartAsync errors are mapped through the
            // same message.
            socket.Bind(new IPEndPoint(bind, port));
            socket.Listen(1);
            return null;
        }
        catch (SocketException ex)
        {
            return PortInUseMessage(bind.ToString(), port, ex.SocketErrorCode);
        }
    }

    private static string PortInUseMessage(string bind, int port, SocketError code)
    {
        // Only AccessDenied and AddressAlreadyInUse are reported as a taken port; other codes are
        // reported by name.
        if (code != SocketError.AccessDenied && code != SocketError.AddressAlreadyInUse)
            return $"binding {bind}:{port} failed: {code}";
        return $"port {port} on {bind} is already in use or reserved by another process – stop that process or configure another port for this interface";
    }

    /// <summary>Server mode: the Gateway's own endpoint for this interface – independent of routes.yaml.</summary>
    internal static IPAddress ParseBindAddress(string text)
    {
        var t = text?.Trim() ?? "";
        // Empty or "localhost" means IPv4 loopback. No other host name is resolved; it returns
        // null.
        if (t.Length == 0 || t.Equals("localhost", StringComparison.OrdinalIgnoreCase))
            return IPAddress.Loopback;
        return IPAddress.TryParse(t, out var ip) ? ip : null;
    }

    internal static string NormalizePath(string path)
    {
        if (string.IsNullOrWhiteSpace(path)) return "/";
        var p = path.Trim();
        // Only adds the leading slash: "rt" becomes "/rt", and a trailing slash is kept.
        return p.StartsWith('/') ? p : "/" + p;
    }

    private static string WireName(SignalConfig sig)
    {
        // ProtocolAddress is trimmed, while Name is used as is.
        return !string.IsNullOrWhiteSpace(sig.ProtocolAddress) ? sig.ProtocolAddress.Trim() : sig.Name;
    }

    // ------------------------------------------------------------------ connect

    protected override async Task ConnectAsync(CancellationToken ct)
    {
        var s = _config.WebSocketRealtime ?? throw new WorkerConfigurationException("no websocketRealtime block");
        var structural = ValidateSettings(s, GatewayPort(_listener));
        if (structural != null) throw new WorkerConfigurationException(structural);

        while (_incoming.TryDequeue(out _)) { }    // a message from the previous session must not arrive now
        CompileSignals();
        // Order matters: CompileSignals empties _dirty and FlushWrites marks only changed values,
        // so every kept _tx value is marked dirty after both. _tx survives DisconnectAsync, so
        // after a reconnect the first cycle resends the last known outputs even in changed-only
        // mode.
        FlushWrites();                          // publish any current values into the tx snapshot
        // Push the initial snapshot on the next cycle.
        foreach (var k in _tx.Keys) _dirty.Add(k);

        if (s.IsServer)
            await StartServerAsync(s, ct);
        else
            await ConnectClientAsync(s, ct);
    }

    protected override async Task ProcessAsync(CancellationToken ct)
    {
        ThrowIfFaulted();
        // A peer closing on us is NOT of our own making, so it must fail and reconnect like any
        // dropped connection. Checking only _faulted would let the worker idle forever.
        // Server mode is different: with no peer connected it is simply waiting.
        var s = _config.WebSocketRealtime;
        if (!s.IsServer && (_client == null || _client.State != WebSocketState.Open))
            throw new Exception($"WebSocket {_url} not connected ({_client?.State.ToString() ?? "no socket"}).");
        // Order per cycle: stage store changes, send, then apply what peers sent. Values read in
        // this cycle therefore reach the store after this cycle's frame has left.
        FlushWrites();
        await SendCycleAsync(s, ct);
        await DrainIncomingAsync(s, ct);
        // Math.Max keeps a zero or negative UpdateCycleMs from turning the loop into a busy spin;
        // the wait is at least 1 ms.
        await Task.Delay(Math.Max(1, _config.UpdateCycleMs), ct);
    }

    /// <summary>Normal shutdown is not a failure: clean up without throwing.</summary>
    protected override async Task DisconnectAsync()
    {
        var cts = _clientCts; _clientCts = null;
        // Cancelled before the socket is closed, so the receive loop sees a deliberate shutdown.
        try { cts?.Cancel(); } catch { }

        var ws = _client; _client = null;
        if (ws != null)
        {
            try
            {
                if (ws.State == WebSocketState.Open)
                {
                    using var closeCts = new CancellationTokenSource(TimeSpan.FromSeconds(1));
                    await ws.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "shutdown", closeCts.Token);
                }
            }
            catch { }
            try { ws.Abort(); } catch { }
            ws.Dispose();
        }

        var recv = _clientReceiveTask; _clientReceiveTask = null;
        if (recv != null)
        {
            // Waits at most 2 s for the receive loop. Its token source is disposed only after this
            // wait, since the loop may still be reading the token.
            try { await recv.WaitAsync(TimeSpan.FromSeconds(2)); } catch { }
        }
        cts?.Dispose();

        var scts = _serverCts; _serverCts = null;
        try { scts?.Cancel(); } catch { }
        // Aborting each session ends its receive loop in HandleRequestAsync, which removes it from
        // _sessions; the Clear below catches any that remain.
        foreach (var u in _sessions.Values) u.Abort();
        var app = _app; _app = null;
        if (app != null)
        {
            try
            {
                using var sctsTimeout = new CancellationTokenSource(TimeSpan.FromSeconds(3));
                // Bounded at 3 s; the ShutdownTimeout set in StartServerAsync also caps the host
                // at 2 s.
                await app.StopAsync(sctsTimeout.Token);
            }
            catch { }
            try { await app.DisposeAsync(); } catch { }
        }
        _sessions.Clear();
        _boundPort = 0;
        scts?.Dispose();

        ClearStoreSubscriptions();
        _pendingWrites.Clear();
        while (_incoming.TryDequeue(out _)) { }
        // Cleared last, after every socket is down, so a fault recorded during this teardown is
        // not carried into the next session.
        ClearFault();
    }

    // ------------------------------------------------------------------ cycle

    /// <summary>Test aid: rebuild the signal tables.</summary>
    internal void CompileSignalsForTest() => CompileSignals();

    /// <summary>
    /// Builds the signal tables from the configuration.
    /// <para>A signal is told apart by its <b>type</b>, not by its name, and the type decides the
    /// direction: an output type is sent to the peers, every other type is read from them.</para>
    /// </summary>
    private void CompileSignals()
    {
        _reads.Clear();
        _writes.Clear();
        _writeWires.Clear();
        _pendingWrites.Clear();
        // Per worker lifetime: failures are logged once here; a respawned worker may repeat them.
        _warnedNames.Clear();
        ClearStoreSubscriptions();

        var issues = new List<SignalIssue>();
        foreach (var sig in _config.Signals)
        {
            // The type is the authoritative direction.
            var resolvedType = SignalDirection.ResolveOpaqueAddress(sig.Type, sig.DataType);
            // Every configured signal is registered, including ones rejected below as duplicates.
            _store.Register(sig.Name, resolvedType,
                SignalValues.Default(resolvedType), ofWorker: false);

            var wire = WireName(sig);
            // Contains, not StartsWith, and case-insensitive: any resolved type containing
            // "PLCOutput" is a write signal.
            if (resolvedType.Contains(OutputTypePrefix, StringComparison.OrdinalIgnoreCase))
            {
                // The first write signal keeps the wire; later ones get no store subscription and
                // never reach _tx.
                if (!_writeWires.Add(wire))
                {
                    // Each remote signal name must be unique. The later signal
                    // is reported and skipped.
                    issues.Add(new SignalIssue(sig.Name, "Error",
                        $"signal '{wire}': more than one write signal uses the same WebSocket signal name", null));
                    continue;
                }
                _writes.Add(new WriteSignal(sig.Name, wire, resolvedType));

                var local = sig.Name;
                // The callback runs on whichever thread updates the store and only overwrites
                // _pendingWrites[local], so several changes between two cycles collapse to the
                // last value. The seed below uses TryAdd, so it does not replace a value the
                // callback has already delivered.
                StoreUnsubscribes.Add(_store.Subscribe(local,
                    v => _pendingWrites[local] = v));
                // Seed the output so the initial cyclic transmission cannot miss a value
                // changed between registration and subscription.
                if (_store.TryGetInitialWrite(local, out var current) && current != null)
                    _pendingWrites.TryAdd(local, current);
            }
            else if (_reads.ContainsKey(wire))
            {
                // The first read signal with this wire keeps it; this one is only reported.
                issues.Add(new SignalIssue(sig.Name, "Error",
                    $"signal '{wire}': more than one read signal uses the same WebSocket signal name", null));
            }
            else
            {
                _reads[wire] = new(sig.Name, resolvedType);
            }
        }

        // Drop transmit values of signals that are no longer configured.
        var locals = _writes.Select(w => w.Local).ToHashSet(StringComparer.Ordinal);
        // Values of write signals that are still configured are kept, so a recompile does not
        // reset staged outputs.
        foreach (var stale in _tx.Keys.Where(k => !locals.Contains(k)).ToList())
            _tx.Remove(stale);

        _dirty.Clear();

        SetSignalIssues(issues);
    }

    private void FlushWrites()
    {
        if (_pendingWrites.IsEmpty) return;
        // Without allowWebToPlc or a write seat, pending values are discarded and never staged in _tx.
        if (!ShouldWriteToPlc)
        {
            // Values are discarded rather than kept, so gaining the write seat later starts from
            // fresh store changes only. The warning is logged once per worker instance, because
            // _writeGateWarned is not reset on reconnect.
            _pendingWrites.Clear();
            if (!_writeGateWarned)
            {
                _writeGateWarned = true;
                _logger.LogWarning(
                    "{Worker}: plant writes blocked – needs isServer=true with allowWebToPlc " +
                    "(client mode declares NotAllowed); dropping pending writes",
                    WorkerName);
            }
            return;
        }
        foreach (var w in _writes)
            if (_pendingWrites.TryRemove(w.Local, out var v))
            {
                object c;
                try { c = SignalValues.Coerce(v, w.Type); }
                catch (Exception ex) when (ex is FormatException or InvalidCastException or OverflowException)
                {
                    _logger.LogWarning("{Worker}: write to signal {Local}: value {Value} does not fit ({Type}) – dropped",
                        WorkerName, w.Local, v, w.Type);
                    // A value that fails coercion leaves the previously staged value in _tx.
                    continue;
                }
                // Compared with object.Equals on the boxed values. Rewriting an equal value does
                // not mark it dirty, so it sends nothing in changed-only mode.
                if (!_tx.TryGetValue(w.Local, out var cur) || !Equals(cur, c))
                {
                    _tx[w.Local] = c;
                    _dirty.Add(w.Local);
                }
            }
    }

    /// <summary>The signals this cycle may send, restricted by each client's subscription when needed.</summary>
    private List<KeyValuePair<string, object>> AllowedValues(Func<WriteSignal, bool> include)
    {
        // Order follows _writes, i.e. configuration order. Keys are wire names, not local names,
        // and a write signal with nothing staged in _tx is left out.
        var list = new List<KeyValuePair<string, object>>();
        foreach (var w in _writes)
        {
            if (!include(w)) continue;
            if (_tx.TryGetValue(w.Local, out var v)) list.Add(new(w.Wire, v));
        }
        return list;
    }

    /// <summary>
    /// One cyclic transmission. In server mode each subscribed client receives only the signals it
    /// asked for; in client mode the server receives everything. An empty frame is never sent.
    /// </summary>
    private async Task SendCycleAsync(WebSocketRealtimeSettings s, CancellationToken ct)
    {
        // Both early returns leave _dirty intact, so changes made while no write seat is held go
        // out on the first cycle that has one.
        if (!HasWriteSeat) return;
        if (_tx.Count == 0) return;

        var all = s.OnlyTransmitChangedInputs
            ? AllowedValues(w => _dirty.Contains(w.Local))
            : AllowedValues(_ => true);
        // _dirty is emptied whether or not any send succeeds. A peer that misses this frame gets
        // those values again only when they change, on subscribe, or every cycle when
        // OnlyTransmitChangedInputs is off.
        _dirty.Clear();
        if (all.Count == 0) return;
        var frame = WebSocketRealtimeCodec.BuildSignals(WebSocketRealtimeCodec.TypeSignals, all);
        if (s.IsServer)
            await BroadcastFilteredAsync(frame, all, ct);
        else
            await SendClientAsync(frame, ct);
    }

    private async Task BroadcastFilteredAsync(byte[] fullFrame, List<KeyValuePair<string, object>> signals, CancellationToken ct)
    {
        foreach (var peer in _sessions.Values)
        {
            var subs = peer.Subscriptions;
            byte[] frame;
            List<KeyValuePair<string, object>> list;
            if (subs == null)
                frame = fullFrame;
            else
            {
                // A peer that subscribed with an empty array matches nothing and gets no cyclic
                // frame at all. Unfiltered peers share the one prebuilt frame.
                list = signals.Where(kv => subs.Contains(kv.Key)).ToList();
                if (list.Count == 0) continue;
                frame = WebSocketRealtimeCodec.BuildSignals(WebSocketRealtimeCodec.TypeSignals, list);
            }
            // Peers are served one after another, each bounded by SendTimeout; a peer that times
            // out is aborted inside SendAsync.
            if (await peer.SendAsync(frame, ct)) Interlocked.Increment(ref _messagesSent);
        }
    }

    private async Task SendClientAsync(byte[] frame, CancellationToken ct)
    {
        var ws = _client;
        if (ws == null) return;
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        cts.CancelAfter(SendTimeout);
        // Unlike Session.SendAsync this does not catch: a timeout or send error ends the calling
        // ProcessAsync or ConnectClientAsync with an exception.
        await _clientSendLock.WaitAsync(cts.Token);
        try
        {
            // The socket may have closed while waiting for the lock. It is skipped here, and the
            // next ProcessAsync reports the state.
            if (ws.State != WebSocketState.Open) return;
            await ws.SendAsync(frame, WebSocketMessageType.Text, true, cts.Token);
            Interlocked.Increment(ref _messagesSent);
        }
        finally
        {
            _clientSendLock.Release();
        }
    }

    // ------------------------------------------------------------------ dispatch

    private void Enqueue(byte[] data, Session session)
    {
        // Bounded queue: a flooding peer must not grow memory without limit. Drop visibly.
        if (_incoming.Count >= MaxQueuedMessages)
        {
            // Dropped frames are counted separately and never in _messagesReceived.
            Interlocked.Increment(ref _droppedMessages);
            return;
        }
        Interlocked.Increment(ref _messagesReceived);
        _incoming.Enqueue(new(data, session));
    }

    private async Task DrainIncomingAsync(WebSocketRealtimeSettings s, CancellationToken ct)
    {
        // The read values of one batch become one signal-store snapshot.
        _batch.Clear();
        // Drains until empty, so frames that arrive during the drain are handled in this cycle
        // too. A signal sent twice within one drain keeps its last value in the snapshot.
        while (_incoming.TryDequeue(out var item))
            await DispatchAsync(s, item, ct);
        if (_batch.Count > 0) _store.SetMany(_batch);
        _batch.Clear();
    }

    /// <summary>Test aid: run one frame through the same dispatch path and commit the snapshot.</summary>
    internal async Task HandleFrameForTestAsync(string json)
    {
        // Without a websocketRealtime block the frame is handled as in client mode.
        var s = _config.WebSocketRealtime ?? new WebSocketRealtimeSettings { IsServer = false };
        _batch.Clear();
        // A null session takes the client-mode paths, so a subscribe frame is ignored here.
        await DispatchAsync(s, new(Encoding.UTF8.GetBytes(json), null), CancellationToken.None);
        if (_batch.Count > 0) _store.SetMany(_batch);
        _batch.Clear();
    }

    private async Task DispatchAsync(WebSocketRealtimeSettings s, Incoming item, CancellationToken ct)
    {
        var msg = WebSocketRealtimeCodec.Parse(item.Data);
        if (msg == null)
        {
            // One warning per worker lifetime, plus a counter for StatusDetails.
            Interlocked.Increment(ref _invalidMessages);
            if (!_parseWarned)
            {
                _parseWarned = true;
                _logger.LogWarning("{Worker}: received a message that is not valid JSON or carries no type – dropped", WorkerName);
            }
            return;
        }

        if (msg.IsLegacy)
        {
            // Messages of the earlier protocol are counted and reported once per peer, but not applied.
            Interlocked.Increment(ref _legacyMessages);
            // A null session means client mode, whose single flag is reset on each connect.
            var legacyWarned = item.Session?.LegacyWarned ?? _clientLegacyWarned;
            if (!legacyWarned)
            {
                if (item.Session != null) item.Session.LegacyWarned = true;
                else _clientLegacyWarned = true;
                _logger.LogWarning(
                    "{Worker}: peer uses message type '{Type}' – the cyclic frame is expected here (\"type\":\"signals\"). " +
                    "Legacy signal-set messages are ignored; switch the producer to the cyclic frame",
                    WorkerName, msg.LegacyTag);
            }
            // A legacy hello carries a client descriptor; it is only logged.
            if (msg.LegacyTag == "init")
                _logger.LogInformation("{Worker}: client descriptor ignored: {Value} (signals are fixed by configuration)",
                    WorkerName, msg.LegacyContent);
            return;
        }

        switch (msg.Type)
        {
            case WebSocketRealtimeCodec.TypeSignals:
            case WebSocketRealtimeCodec.TypeSignalsAll:
                if (msg.Signals != null) ApplyIncoming(msg.Signals);
                break;

            case "init":
                // ClientName is taken as sent, null included; it only labels the peer in logs and
                // StatusDetails.
                if (item.Session != null) item.Session.ClientName = msg.Name;
                _logger.LogInformation("{Worker}: client '{Name}' identified itself (version {Version})",
                    WorkerName, msg.Name ?? "unknown", msg.Version);
                break;

            case WebSocketRealtimeCodec.TypeSubscribe:
                // Only a server gives a peer somewhere to subscribe from; a client receives what
                // it is sent. A peer without a subscription keeps receiving everything.
                if (!s.IsServer || item.Session == null) break;
                {
                    var keys = msg.Subscribe;
                    // A later subscribe replaces the previous set wholesale. A missing or
                    // non-array "subscribe" restores send-everything, while an empty array gives
                    // an empty set, which stops cyclic frames to this peer.
                    item.Session.Subscriptions = keys == null
                        ? null
                        : new HashSet<string>(keys, StringComparer.Ordinal);
                    _logger.LogInformation("{Worker}: {Peer} subscribed to {Count} signal(s)",
                        WorkerName, item.Session.ClientName ?? item.Session.Id,
                        keys?.Count ?? 0);
                    // Every live value the peer may see, right now.
                    if (keys is { Count: > 0 })
                    {
                        var subs = item.Session.Subscriptions;
                        var all = AllowedValues(w => subs.Contains(w.Wire));
                        // Without a write seat nothing is sent now. Marking all staged values
                        // dirty makes the first cycle with a seat send them, since SendCycleAsync
                        // keeps _dirty until then.
                        if (!HasWriteSeat)
                            _dirty.UnionWith(_tx.Keys);
                        // The immediate frame is signals_all and carries only the subscribed names
                        // that have a staged value.
                        if (HasWriteSeat && all.Count > 0 && await item.Session.SendAsync(
                                WebSocketRealtimeCodec.BuildSignals(WebSocketRealtimeCodec.TypeSignalsAll, all), ct))
                            Interlocked.Increment(ref _messagesSent);
                    }
                }
                break;

            case WebSocketRealtimeCodec.TypeImportRequest:
                await AnswerImportRequestAsync(s, item.Session, ct);
                break;

            // Every import_answer counts toward discovery, even one without signalTypes.
            case WebSocketRealtimeCodec.TypeImportAnswer:
                // The remote signal descriptions are kept for discovery, never applied to the store.
                if (msg.SignalTypes != null)
                {
                    var values = msg.Signals?.ToDictionary(kv => kv.Key, kv => kv.Value, StringComparer.Ordinal);
                    foreach (var (name, type) in msg.SignalTypes)
                    {
                        // At the cap, the first new name ends the loop, so the rest of this
                        // answer, known names included, is not updated.
                        if (_remoteSignals.Count >= MaxRemoteSignals && !_remoteSignals.ContainsKey(name)) break;
                        _remoteSignals[name] = (type, values != null && values.TryGetValue(name, out var value) ? value : null);
                    }
                }
                // Counted, not logged: discovery watches this counter.
                Interlocked.Increment(ref _importAnswers);
                break;

            default:
                _logger.LogDebug("{Worker}: unknown message type '{Type}'", WorkerName, msg.Type);
                break;
        }
    }

    /// <summary>Apply one signals message to the store, without letting it touch the socket.</summary>
    private void ApplyIncoming(List<KeyValuePair<string, object>> signals)
    {
        foreach (var (name, value) in signals)
        {
            // Wire names match ordinally and case-sensitively; a name not in _reads is never
            // stored.
            if (_reads.TryGetValue(name, out var read))
            {
                // Values are coerced here, on the worker thread: a bad value from a peer must
                // not be stored raw, and the signal store does not know the wire types.
                try { _batch[read.Local] = SignalValues.Coerce(value, read.Type); }
                catch (Exception ex) when (ex is FormatException or InvalidCastException or OverflowException)
                {
                    WarnOnce(name, $"value {value} does not fit signal {name} ({read.Type}) – dropped");
                }
            }
            else
            {
                // A name this configuration does not use arrives on every cycle where the peer is
                // ahead of the local config. Telling about it once is useful; every cycle is not.
                WarnOnce(name,
                    _writeWires.Contains(name)
                        ? $"signal '{name}' is a write signal of this interface – dropped"
                        : $"signal '{name}' is unknown – ignored");
            }
        }
    }

    private void WarnOnce(string name, string message)
    {
        if (_warnedNames.Count >= MaxWarnedNames) return;
        // One warning per name whatever the reason: a name already warned about for a bad value is
        // not warned about again. Once MaxWarnedNames (1000) names are held, new names stay silent
        // until CompileSignals clears the set.
        if (!_warnedNames.Add(name)) return;
        _logger.LogWarning("{Worker}: {Message}", WorkerName, message);
    }

    /// <remarks>
    /// <para>Answers with this interface's own write signals (name, current value and type), so a
    /// peer can discover the Gateway's outputs.</para>
    /// </remarks>
    private async Task AnswerImportRequestAsync(WebSocketRealtimeSettings s, Session session, CancellationToken ct)
    {
        // Each value is the staged _tx value, or the type's default when none is staged yet. The
        // type token is OutputTypePrefix plus the kind, e.g. "PLCOutputDWord" gives
        // "PLCOutputdword".
        var answer = WebSocketRealtimeCodec.BuildImportAnswer(_writes
            .Select(w => (w.Wire, _tx.TryGetValue(w.Local, out var v) ? v : SignalValues.Default(w.Type),
                OutputTypePrefix + WebSocketRealtimeCodec.KindOf(w.Type)))
            .ToList());

        if (s.IsServer)
        {
            if (session != null)
            {
                if (await session.SendAsync(answer, ct)) Interlocked.Increment(ref _messagesSent);
            }
            else
            {
                // In server mode a null session comes only from the test path; the answer then
                // goes to every peer.
                foreach (var peer in _sessions.Values)
                    if (await peer.SendAsync(answer, ct)) Interlocked.Increment(ref _messagesSent);
            }
        }
        else
        {
            await SendClientAsync(answer, ct);
        }
    }

    // ------------------------------------------------------------------ client mode (we connect out)

    // Assembles one message up to `max` bytes. A close frame yields (null, false); an oversized
    // message closes the socket with MessageTooBig and yields (null, true).
    internal static async Task<(byte[] Message, bool TooLarge)> ReceiveMessageAsync(WebSocket ws, byte[] buffer, int max, CancellationToken ct)
    {
        // The initial capacity is the smaller of max and one receive buffer, and the writer grows
        // as chunks arrive.
        var acc = new ArrayBufferWriter<byte>(Math.Min(max, ReceiveBufferSize));
        WebSocketReceiveResult result;
        do
        {
            result = await ws.ReceiveAsync(buffer, ct);
            if (result.MessageType == WebSocketMessageType.Close) return (null, false);
            // Checked before appending, so a message of exactly max bytes passes. With max 10000
            // and 8192-byte reads, 8192 + 1808 is accepted and 8192 + 1809 is refused. The socket
            // is only half-closed here; aborting or disposing it is left to the caller.
            if (acc.WrittenCount + result.Count > max)
            {
                try
                {
                    using var closeCts = new CancellationTokenSource(TimeSpan.FromSeconds(1));
                    await ws.CloseOutputAsync(WebSocketCloseStatus.MessageTooBig,
                        $"message exceeds {max} bytes", closeCts.Token);
                }
                catch { }
                return (null, true);
            }
            acc.Write(buffer.AsSpan(0, result.Count));
        } while (!result.EndOfMessage);
        return (acc.WrittenSpan.ToArray(), false);
    }

    private static string BuildUrl(WebSocketRealtimeSettings s)
    {
        var scheme = s.UseSsl ? "wss" : "ws";
        return $"{scheme}://{FormatHost(s.Address.Trim())}:{s.Port}{NormalizePath(s.Path)}";
    }

    // A bare IPv6 literal needs brackets in the URL or .NET rejects it.
    private static string FormatHost(string host)
    {
        // "::1" becomes "[::1]"; host names and IPv4 literals are kept as given.
        return IPAddress.TryParse(host, out var ip) && ip.AddressFamily == AddressFamily.InterNetworkV6
            ? "[" + host + "]"
            : host;
    }

    /// <summary>Opens the socket and names the target on failure ("session not found" alone is useless to an operator).</summary>
    private static async Task<ClientWebSocket> OpenClientAsync(WebSocketRealtimeSettings s, string url, CancellationToken ct)
    {
        var ws = new ClientWebSocket();
        if (!string.IsNullOrEmpty(s.ApiKey))
            ws.Options.SetRequestHeader(ApiKeyMiddleware.HeaderName, s.ApiKey);
        // Cancellation requested through ct passes through unwrapped; every other failure is
        // wrapped with the URL. In discovery, ct is already the timeout-linked token, so the
        // timeout passes through and DiscoverAsync maps it.
        try
        {
            await ws.ConnectAsync(new Uri(url), ct);
            return ws;
        }
        catch (Exception ex) when (ex is not OperationCanceledException || !ct.IsCancellationRequested)
        {
            ws.Dispose();
            throw new Exception($"WebSocket connect to {url} failed: {ex.Message}", ex);
        }
    }

    private async Task ConnectClientAsync(WebSocketRealtimeSettings s, CancellationToken ct)
    {
        _url = BuildUrl(s);

        var ws = await OpenClientAsync(s, _url, ct);
        _client = ws;
        _clientLegacyWarned = false;
        // Cleared only once the new socket is open, so a fault left from the previous session does
        // not fail the first ProcessAsync.
        ClearFault();

        // The receive loop is tied to this worker's lifetime. Its token is created and owned
        // here, on the worker – the caller's token is the process-wide one.
        var cts = new CancellationTokenSource();
        _clientCts = cts;

        // Captured once, so the loop keeps the limit this connection was opened with.
        var max = s.MaxMessageBytes;
        _clientReceiveTask = Task.Run(async () =>
        {
            var buffer = new byte[ReceiveBufferSize];
            try
            {
                while (!cts.Token.IsCancellationRequested)
                {
                    var (bytes, tooLarge) = await ReceiveMessageAsync(ws, buffer, max, cts.Token);
                    if (tooLarge)
                    {
                        Interlocked.Increment(ref _oversizedMessages);
                        Fault(new Exception($"server sent a message larger than {max} bytes – connection closed"));
                        return;
                    }
                    // A close by the server is treated as a failure of the connection, not as a
                    // normal end.
                    if (bytes == null) { Fault(new Exception($"WebSocket {_url} closed by server.")); return; }
                    Enqueue(bytes, null);
                }
            }
            catch (OperationCanceledException) { }   // deliberate shutdown
            catch (Exception ex) { Fault(ex); }      // reported like any dropped connection
        }, CancellationToken.None);   // cancellation is via `cts`; Task.Run must not double-cancel

        // Announce ourselves and declare what this side reads; afterwards we send a cyclic
        // frame of outputs until the process stops.
        await SendClientAsync(WebSocketRealtimeCodec.BuildInit(s.ClientName), ct);
        // Sent after init. It lists this side's read wires, the only names ApplyIncoming stores.
        await SendClientAsync(WebSocketRealtimeCodec.BuildSubscribe(_reads.Keys), ct);

        _logger.LogInformation("{Worker}: WebSocket connected to {Url} ({Writes} writes / {Reads} reads configured)",
            WorkerName, _url, _writes.Count, _reads.Count);
    }

    // ------------------------------------------------------------------ server mode (peers connect in)

    private async Task StartServerAsync(WebSocketRealtimeSettings s, CancellationToken ct)
    {
        // ValidateSettings in ConnectAsync has already rejected any address ParseBindAddress
        // cannot read.
        var bind = ListenerBinding.Apply(ParseBindAddress(s.BindAddress)!);
        _servedPath = NormalizePath(s.Path);

        var serverCts = new CancellationTokenSource();
        _serverCts = serverCts;

        BindAttempts++;
        var builder = WebApplication.CreateBuilder();
        // Do not wait 30s for a socket that outlived a cancelled ProcessAsync.
        builder.Services.Configure<HostOptions>(o => o.ShutdownTimeout = TimeSpan.FromSeconds(2));
        builder.WebHost.ConfigureKestrel(o =>
        {
            // No Server header: a peer learns at most the transport.
            o.AddServerHeader = false;
            // Kestrel listens only on this endpoint, separate from the Gateway's own listeners.
            o.Listen(bind, s.Port);
        });

        var app = builder.Build();
        // Stored before StartAsync, so DisconnectAsync stops and disposes the app even when
        // binding fails.
        _app = app;

        app.UseWebSockets();
        // Every path reaches HandleRequestAsync, where Admit does the routing. Sessions follow
        // serverCts rather than ct, so they end when DisconnectAsync cancels it.
        app.Run(context => HandleRequestAsync(context, s, serverCts.Token));

        try
        {
            await app.StartAsync(ct);
        }
        catch (Exception ex) when (FindSocketError(ex) is { } code)
        {
            throw new Exception(PortInUseMessage(bind.ToString(), s.Port, code), ex);
        }

        var first = app.Urls.FirstOrDefault();
        // app.Urls reports the address Kestrel bound; the configured port is only the fallback.
        _boundPort = first != null ? new Uri(first).Port : s.Port;

        _logger.LogInformation("{Worker}: WebSocket listening on ws{S}://{Host}:{Port}{Path} (apiKey {Auth})",
            WorkerName, s.UseSsl ? "s" : "", bind, _boundPort, _servedPath,
            string.IsNullOrEmpty(s.ApiKey) ? "none (open)" : "required");
    }

    private static SocketError? FindSocketError(Exception ex)
    {
        // Follows InnerException only, and the first socket-level cause found decides the message.
        for (var e = ex; e != null; e = e.InnerException)
        {
            if (e is SocketException se) return se.SocketErrorCode;
            if (e is AddressInUseException) return SocketError.AddressAlreadyInUse;
        }
        return null;
    }

    private static readonly TimeSpan ServerDiscoveryWait = TimeSpan.FromSeconds(5);

    internal enum Admission { Accept = 0, NotFound = 1, NotWebSocket = 2, ForbiddenOrigin = 3, Unauthorized = 4 }

    internal Admission Admit(HttpContext context, WebSocketRealtimeSettings s)
    {
        var requested = context.Request.Path.Value;
        if (string.IsNullOrEmpty(requested)) requested = "/";
        // Exact, case-sensitive match against the normalised path: with "/rt" served, "/rt/" and
        // "/RT" get 404. It runs before every other check, so a wrong path gets 404 without origin
        // or key evaluation.
        if (!string.Equals(requested, _servedPath, StringComparison.Ordinal))
            return Admission.NotFound;

        if (!context.WebSockets.IsWebSocketRequest) return Admission.NotWebSocket;

        // Browser CSWSH guard: when an Origin header is present it must exactly match
        // an allow-list entry (host + effective port, scheme ignored). Browsers always
        // send Origin on WebSocket upgrades; native peers normally omit it.
        var origin = context.Request.Headers.Origin.Count > 0 ? context.Request.Headers.Origin.ToString() : null;
        if (!IsOriginAllowed(origin, s.AllowedOrigins))
            return Admission.ForbiddenOrigin;

        // Loopback peers need no key; every other peer must present the configured ApiKey.
        var loopback = !TreatPeersAsRemoteForTest && ApiKeyMiddleware.IsLoopbackPeer(context);
        // Origin is checked before the key, so a browser from an unlisted origin gets 403 even
        // with a valid key.
        if (!loopback && !HasValidKey(context.Request, s.ApiKey)) return Admission.Unauthorized;

        return Admission.Accept;
    }

    /// <summary>
    /// Exact origin comparison against the allow-list (scheme-insensitive, host + effective
    /// port). No allow-list entry or unparseable → false. Absent Origin (native client) → true.
    /// </summary>
    internal static bool IsOriginAllowed(string originHeader, IReadOnlyList<string> allowed)
    {
        if (originHeader == null) return true;
        var requestOrigin = Program.NormalizeOrigin(originHeader);
        if (requestOrigin == null || allowed == null) return false;
        foreach (var entry in allowed)
        {
            var candidate = Program.NormalizeOrigin(entry);
            if (candidate != null && string.Equals(requestOrigin, candidate, StringComparison.OrdinalIgnoreCase))
                return true;
        }
        return false;
    }

    /// <summary>
    /// True when the request presents the configured key – none configured never matches here:
    /// a socket without an APIKey is the profile the operator chose, not a socket with a secret
    /// nobody set.
    /// </summary>
    internal static bool HasValidKey(HttpRequest request, string configuredKey)
    {
        // With no ApiKey configured, every non-loopback peer is refused with 401.
        if (string.IsNullOrEmpty(configuredKey)) return false;
        if (request.Headers.TryGetValue(ApiKeyMiddleware.HeaderName, out var header)
            && ApiKeyMiddleware.KeysMatch(configuredKey, header.ToString()))
            return true;
        // Browsers cannot set custom headers on ``new WebSocket(url)`` – accept Bearer or
        // an ``apiKey`` query parameter (same secret).
        if (request.Headers.TryGetValue("Authorization", out var authorization)
            && authorization.ToString() is { } auth
            && auth.StartsWith(ApiKeyMiddleware.BearerPrefix, StringComparison.OrdinalIgnoreCase)
            && ApiKeyMiddleware.KeysMatch(
                configuredKey,
                auth[ApiKeyMiddleware.BearerPrefix.Length..].Trim()))
            return true;
        // Sources are tried in order: header, then Bearer token (prefix case-insensitive, token
        // trimmed), then query parameter. Any one match is enough.
        return request.Query.TryGetValue(ApiKeyMiddleware.QueryKey, out var query)
            && ApiKeyMiddleware.KeysMatch(configuredKey, query.ToString());
    }

    private async Task HandleRequestAsync(HttpContext context, WebSocketRealtimeSettings s, CancellationToken serverToken)
    {
        switch (Admit(context, s))
        {
            // NotFound is not added to any rejection counter.
            case Admission.NotFound:
                // 404 (not a bare 400): a probe can tell "wrong path" from "not a WebSocket request".
                context.Response.StatusCode = StatusCodes.Status404NotFound;
                return;
            case Admission.NotWebSocket:
                Interlocked.Increment(ref _rejectedOther);
                context.Response.StatusCode = StatusCodes.Status400BadRequest;
                return;
            case Admission.ForbiddenOrigin:
                Interlocked.Increment(ref _rejectedOrigin);
                _logger.LogWarning("{Worker}: rejected WebSocket upgrade from origin '{Origin}' (peer {Remote})", WorkerName, context.Request.Headers.Origin.ToString(), context.Connection.RemoteIpAddress);
                context.Response.StatusCode = StatusCodes.Status403Forbidden;
                return;
            // The answer of a wrong API key, so a client can tell it apart from "not here".
            case Admission.Unauthorized:
                Interlocked.Increment(ref _rejectedKey);
                _logger.LogWarning("{Worker}: peer {Remote} was rejected – wrong API key", WorkerName, context.Connection.RemoteIpAddress);
                context.Response.StatusCode = StatusCodes.Status401Unauthorized;
                return;
            default: break;
        }

        using var ws = await context.WebSockets.AcceptWebSocketAsync();
        var session = new Session(Guid.NewGuid().ToString("N"), ws, context.Connection.RemoteIpAddress?.ToString());
        // Registered only after the upgrade succeeds and removed in finally, so _sessions holds
        // only accepted sockets. The socket itself is disposed by the using after finally.
        _sessions[session.Id] = session;
        Interlocked.Increment(ref _connectionsAccepted);
        _logger.LogInformation("{Worker}: peer {Id} connected from {Remote}", WorkerName, session.Id, session.Remote);

        // Ends on DisconnectAsync (serverToken) or when the peer's HTTP connection goes away.
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(serverToken, context.RequestAborted);
        var buffer = new byte[ReceiveBufferSize];
        try
        {
            while (!cts.Token.IsCancellationRequested)
            {
                var (bytes, tooLarge) = await ReceiveMessageAsync(ws, buffer, s.MaxMessageBytes, cts.Token);
                if (tooLarge)
                {
                    Interlocked.Increment(ref _oversizedMessages);
                    _logger.LogWarning("{Worker}: peer {Peer} sent a message larger than {Max} bytes – disconnected",
                        WorkerName, session.Id, s.MaxMessageBytes);
                    // ReceiveMessageAsync has already sent the MessageTooBig close; leaving the
                    // loop disposes the socket.
                    break;
                }
                if (bytes == null)
                {
                    // The peer closed: complete the close handshake.
                    try
                    {
                        using var closeCts = new CancellationTokenSource(TimeSpan.FromSeconds(1));
                        await ws.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "shutdown", closeCts.Token);
                    }
                    catch { }
                    break;
                }
                Enqueue(bytes, session);
            }
        }
        catch (OperationCanceledException) { }
        catch (WebSocketException) { }
        finally
        {
            _sessions.TryRemove(session.Id, out _);
            _logger.LogInformation("{Worker}: peer {Peer} ({Name}) disconnected", WorkerName, session.Id, session.ClientName ?? "unknown");
        }
    }

    // ------------------------------------------------------------------ discovery

    /// <summary>
    /// Discovery: asks the remote side for its signal descriptions with an ``importRequest``.
    /// <para>Server: the request goes to every connected peer; the answers arrive through the
    /// normal receive path and are collected in the remote signal catalogue.</para>
    /// <para>Client: a short-lived connection of its own asks the server, so the running
    /// receive loop keeps sole ownership of its socket.</para>
    /// </summary>
    /// <remarks>
    /// <para>Contract: returns the collected remote signals <b>without applying</b> them.</para>
    /// <para><c>CurrentValue</c> is filled from the same answer the types come from.</para>
    /// </remarks>
    public async Task<List<DiscoveredSignal>> DiscoverAsync(CancellationToken ct)
    {
        var s = _config.WebSocketRealtime;
        if (s == null)
            throw new InterfaceDiscoveryException(
                "The interface has no `websocketRealtime` configuration, so there is nothing to describe.");

        if (s.IsServer)
        {
            // Snapshot of peers: peers that connect after this are neither asked nor counted.
            var peers = _sessions.Values.ToList();
            if (peers.Count == 0)
                throw new InterfaceDiscoveryException(
                    $"{_config.Id}: no remote peer is connected on port {s.Port}, so there is nothing to ask. " +
                    "Start the remote side first – only a connected peer can be asked.");

            var answersBefore = Interlocked.Read(ref _importAnswers);
            var request = WebSocketRealtimeCodec.BuildImportRequest();
            foreach (var peer in peers)
                if (await peer.SendAsync(request, ct)) Interlocked.Increment(ref _messagesSent);
            _logger.LogDebug("{Worker}: import request sent to {Count} peer(s)", WorkerName, peers.Count);

            var deadline = DateTime.UtcNow + ServerDiscoveryWait;
            // Polls every 50 ms until the answer counter has risen by the peer count or
            // ServerDiscoveryWait passes. Answers are counted, not matched to peers, so one peer
            // answering twice counts as two. The counter only moves when ProcessAsync drains the
            // queue, so the worker loop must be running.
            while (Interlocked.Read(ref _importAnswers) - answersBefore < peers.Count && DateTime.UtcNow < deadline)
                await Task.Delay(50, ct);

            // The request fails only when there is no answer at all; a partial set of answers is
            // accepted.
            if (Interlocked.Read(ref _importAnswers) == answersBefore)
                throw new InterfaceDiscoveryException(
                    $"No connected peer answered the import request within {ServerDiscoveryWait.TotalSeconds:0} s – " +
                    "is the remote side a Connect Gateway with this protocol enabled, or only a cyclic one?");

            // The catalogue is cumulative: it also holds names from earlier answers and from peers
            // that have since left.
            var remote = _remoteSignals.Select(kv => (kv.Key, kv.Value.Type, kv.Value.Value)).ToList();
            _logger.LogInformation("{Worker}: {Count} signal(s) imported from connected peers", WorkerName, remote.Count);
            return Map(s, remote);
        }

        var url = BuildUrl(s);
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        cts.CancelAfter(DiscoveryTimeout);
        try
        {
            using var ws = await OpenClientAsync(s, url, cts.Token);
            await ws.SendAsync(WebSocketRealtimeCodec.BuildImportRequest(), WebSocketMessageType.Text, true, cts.Token);
            _logger.LogDebug("{Worker}: import request sent to {Url}", WorkerName, url);

            // The remote side may interleave cyclic sends, so the answer is found by type rather
            // than taken as the next message.
            var buffer = new byte[ReceiveBufferSize];
            while (true)
            {
                var (bytes, tooLarge) = await ReceiveMessageAsync(ws, buffer, s.MaxMessageBytes, cts.Token);
                if (tooLarge)
                    throw new InterfaceDiscoveryException(
                        $"The remote side sent a message larger than {s.MaxMessageBytes} bytes.");
                if (bytes == null)
                    throw new InterfaceDiscoveryException(
                        $"{url} closed the connection without an importable signal description.");

                var msg = WebSocketRealtimeCodec.Parse(bytes);
                // Cyclic frames, legacy messages and answers without signalTypes are skipped while
                // the DiscoveryTimeout runs.
                if (msg == null || msg.IsLegacy || msg.Type != WebSocketRealtimeCodec.TypeImportAnswer || msg.SignalTypes == null)
                    continue;

                var values = msg.Signals?.ToDictionary(kv => kv.Key, kv => kv.Value, StringComparer.Ordinal);
                var remote = msg.SignalTypes.Select(kv =>
                    (kv.Key, kv.Value, values != null && values.TryGetValue(kv.Key, out var value) ? value : null)).ToList();

                try
                {
                    using var closeCts = new CancellationTokenSource(TimeSpan.FromSeconds(1));
                    await ws.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "shutdown", closeCts.Token);
                }
                catch { }

                _logger.LogInformation("{Worker}: {Count} signal(s) received from the remote side", WorkerName, remote.Count);
                return Map(s, remote);
            }
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            // Only the DiscoveryTimeout is mapped here; cancellation by the caller propagates
            // unchanged.
            throw new InterfaceDiscoveryException(
                $"No ``importAnswer`` from {url} within {DiscoveryTimeout.TotalSeconds:0} s – is the remote side a Connect Gateway with this protocol enabled?");
        }
    }

    /// <summary>
    /// Local signal from the remote type token, direction resolved with
    /// <see cref="WebSocketRealtimeCodec.ImportDirection"/>: a recognised kind stays, an unknown one is resolved by wire
    /// pattern or inherits the protocol's default signal direction.
    /// </summary>
    internal static List<DiscoveredSignal> Map(WebSocketRealtimeSettings s, IEnumerable<(string Name, string Type, object Value)> remote)
    {
        // Sorted ordinally by name, so the result is stable across calls. DisplayName is the part
        // after the last dot: "line1.motor.speed" gives "speed".
        return [.. remote.OrderBy(r => r.Name, StringComparer.Ordinal).Select(r => new DiscoveredSignal
        {
            Name = r.Name,
            DisplayName = r.Name.Contains('.') ? r.Name[(r.Name.LastIndexOf('.') + 1)..] : r.Name,
            DataType = WebSocketRealtimeCodec.ImportKind(r.Type),
            Direction = DiscoveryContract.NormalizeDirection(WebSocketRealtimeCodec.ImportDirection(r.Type, r.Name, s.UsePatternMatching,
                s.InputPatterns, s.OutputPatterns, s.DefaultSignalDirection)),
            BrowsePath = r.Name,
            CurrentValue = r.Value,
            SymbolKey = r.Name,
            ProtocolAddress = r.Name,
        })];
    }

    // ------------------------------------------------------------------ helpers

    private readonly SemaphoreSlim _clientSendLock = new(1, 1);

    private bool _writeGateWarned;
    private bool _parseWarned;

    // The port Kestrel actually bound; 0 while not listening.
    private int _boundPort;

    // Counters for StatusDetails. Every increment is Interlocked: receive paths and the worker loop
    // run on different threads.
    private long _messagesReceived;
    private long _messagesSent;
    private long _rejectedOrigin;
    private long _rejectedKey;
    private long _rejectedOther;
    private long _oversizedMessages;
    private long _legacyMessages;
    private long _invalidMessages;
    private long _droppedMessages;
    private long _connectionsAccepted;
}

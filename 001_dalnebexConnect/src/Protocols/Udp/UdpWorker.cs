using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using dalnebex.Connect.Config;
using dalnebex.Connect.Core;
using dalnebex.Connect.Workers;
using Microsoft.Extensions.Logging;
using dalnebex.Connect.Api;
using dalnebex.Connect.Protocols.Udp.Nvl;

namespace dalnebex.Connect.Protocols.Udp;

/// <summary>
/// One UDP interface worker (milestone v2) covering both telegram framings.
///
/// <para><b>Raw framing</b> (<see cref="dalnebex.Connect.Config.UdpFraming.Raw"/>, the default) — the original fixed-layout
/// byte image mapped from the interface's .cs symbol table (<see cref="dalnebex.Connect.Protocols.Udp.UdpSymbolTable"/>).
/// The byte image lives in the shared class
/// <see cref="dalnebex.Connect.Protocols.Udp.UdpRawFraming"/> and is reused unchanged in
/// milestone v3, where the TwinCAT/AMS source differs (event piggy-backing)
/// but everything else is identical (Konzept-UDP-Zyklisch.md §5).</para>
///
/// <para><b>NVL framing</b> (<see cref="dalnebex.Connect.Config.UdpFraming.CodesysNvl"/>) — real CODESYS NVL (List Data
/// Transfer) telegrams: 28-byte big-endian header (counter/id/offset/bytes,
/// 0xFFFF markers), process data written with the declared per-type atomic
/// widths, per-list counter/id bookkeeping and per-id counter-drop warnings.
/// Implemented in <see cref="NvlFraming"/>, which reuses the same .cs symbol
/// table, the same NVL-list rows and the same
/// <see cref="dalnebex.Connect.Core.SignalStore"/> contract (reads from the
/// received image, contributes its send image exactly once per due send).
/// Wire format and datagram grouping are specified in Konzept-UDP-NVL.md §4.</para>
///
/// <para>Worker lifecycle (Konzept-UDP-Zyklisch.md §4.3): OPEN binds the
/// receive socket on <c>LocalBindAddress</c>:<c>LocalPort</c> and resolves
/// <c>RemoteHost</c>:<c>RemotePort</c>; the persistent connect retry loop
/// (<see cref="dalnebex.Connect.Workers.WorkerBase"/>) handles failures and
/// reconnects. SEND transmits the send image to the remote endpoint each
/// cycle (Raw: one datagram per cycle; NVL: each list on its own cadence,
/// Konzept-UDP-NVL.md §4.4). RECEIVE processes every datagram arriving on the
/// socket — nothing is filtered by configuration.</para>
/// </summary>
public sealed class UdpWorker : WorkerBase, IDiscoveryCapable
{
    private const int MaxDatagram = 65536; // max UDP payload

    private readonly InterfaceConfig _config;
    private readonly SignalStore _store;
    private readonly ILogger<UdpWorker> _logger;
    // Deferred alive/status publication (Konzept-Isolations-Alive-Status.md §4.3).
    private bool _issuesDirty;
    // One-shot WARN latch for the write gate (allowWebToPlc): the first cycle
    // with web writes pending but no PLC seat logs once; reset when the gate
    // opens so a later gate-close warns again.
    private bool _writeGateWarned;
    // One-shot latch: NVL telegrams wait in the ring because the .cs table has
    // no write seat (no [WRITE] signal with a block). Reset once a seat exists,
    // so the configuration error (symbol table without writable signals) is
    // visible once per connection instead of every 10 ms cycle.
    private bool _nvlSeatWarned;
    // Last NVL send fault (unreachable peer etc.) — WARN once per error class
    // (OpenTCP-worker convention), announce the recovery once.
    private SocketError? _nvlSendError;
    // ------------------------------------------------------------------
    // Both framings share this skeleton: socket setup, remote-endpoint
    // resolution, the datagram receive loop and the deferred alive/issue status
    // (Konzept-UDP-NVL.md §4.5/§4.6). The framing-specific compiled image —
    // _raw (shared with v3) or _nvl — owns the byte image, the symbol table,
    // counters and the counter-drop detection; the worker forwards datagrams
    // and send cycles to it (Konzept-UDP-Zyklisch.md §8).
    // ------------------------------------------------------------------
    private readonly UdpRawFraming _raw;
    private NvlFraming? _nvl;
    private readonly NvlSend _sendNvl;
    // Test capture (RunNvlCycleForTest): when non-null, NVL datagrams are
    // recorded here instead of hitting the socket — observation only.
    private List<byte[]>? _captured;
    // Last remote that sent a datagram (FilterByRemote observation; never gates).
    private string? _lastSender;
    // Outlives the per-iteration ReceiveFromAsync result buffer (must survive).
    private SocketAddress? _lastSenderAddress;
    private Socket? _rxSocket;
    private Socket? _txSocket;
    private SocketAddress? _remote;
    private string? _remoteText;
    private CancellationTokenSource? _rxCts;
    private Task? _receiveTask;
    // Test-only fault injection: a fixed SocketError makes the NEXT NVL send
    // throw a SocketException with that error class (real SendTo never fails
    // synchronously on a connect()-less UDP socket — verified on Windows), so
    // the warn-once latch (_nvlSendError) is demonstrable by a test. Null =
    // inactive. Never set in production code.
    internal SocketError? NvlSendFaultForTest { get; set; }

    protected override int ReconnectDelaySec { get => _config.ReconnectDelaySec; }

    public override string WorkerName { get => "Interface '" + _config.Id + "'"; }
    public string InterfaceId { get => _config.Id; }

    // Writes — TWO orthogonal gates (Konzept-UDP-Zyklisch.md §4.4; the static
    // telegram design §4.5: read-only .cs tables are valid — states arrive
    // as remote coordination telegrams).
    //   Outbound (RPC → PLC): the write-seat gate. When the interface's
    //       AllowWebToPlc checkbox is off, the flush discards every pending
    //       write, so they never flush later in a burst when it is switched
    //       on. No seat block in the .cs table = no writable signals anyway.
    //   Inbound (remote → Web-GUI): always on, unconditionally — received
    //       telegrams always land in the SignalStore.
    internal bool ShouldWriteToPlc => _config.AllowWebToPlc && HasWriteSeat;

    public override object? StatusDetails
    {
        get
        {
            var udp = _config.Udp;
            if (udp is null)
                return null;
            if (udp.Framing == UdpFraming.CodesysNvl)
                return _nvl?.Status(_remoteText, _lastSender) ?? NvlFraming.UncompiledStatus(udp, _remoteText, _lastSender);
            return _raw.Status(udp, _remoteText, _lastSender); // object? covariance — no cast needed
        }
    }

    // RPC → remote writes: compiled write targets; drained by a limited flush
    // at the top of each send cycle (safe interleaving — only the processing
    // task reads the store / rebuilds the send image).
    private readonly ConcurrentDictionary<string, object?> _pendingWrites = new();
    private IReadOnlyList<SignalIssue> _compileIssues = Array.Empty<SignalIssue>();
    private readonly Dictionary<string, SignalIssue> _runtimeIssues = new(StringComparer.Ordinal);
    /// <summary>
    /// This single buffer is shared by the receive loop and the test seam. Bytes past the latest
    /// datagram's length hold older data.
    /// </summary>
    private readonly byte[] _rx = new byte[MaxDatagram];
    internal TimeProvider TimeProvider { get; set; } = TimeProvider.System; // test seam — mirrors the TCP worker

    public UdpWorker(InterfaceConfig config, SignalStore store, ILogger<UdpWorker> logger) : base(logger)
    {
        _config = config;
        _store = store;
        _logger = logger;
        // The framing-specific compiled image (Konzept-UDP-Zyklisch.md §8); the
        // delegates keep the worker's lifecycle helpers shared by both framings.
        _raw = new UdpRawFraming(config, store, logger, _pendingWrites,
            subscribe: StoreUnsubscribes.Add,
            setIssue: SetRuntimeIssue,
            clearIssue: ClearRuntimeIssue);
        // NVL uses the shared framing-agnostic send cadence (CyclicSend.cs);
        // SendNvlTelegram is the delegate CyclicSend forwards to.
        _sendNvl = new NvlSend(SendNvlTelegram);
    }

    protected override async Task ConnectAsync(CancellationToken ct)
    {
        var udp = _config.Udp
            ?? throw new Exception("UDP interface '" + WorkerName + "' has no transport settings"); // raw UDP settings missing

        // Validate the port strings here — readers bypass InterfaceLoader (test
        // inputs, standalone apps); a bad configuration fails at open, never as
        // an unexpected socket exception.
        if (udp.LocalPort is < 1 or > 65535)
            throw new Exception("UDP interface '" + WorkerName + "': invalid localPort '" + udp.LocalPort + "' (1-65535)");
        if (udp.RemotePort is < 1 or > 65535)
            throw new Exception("UDP interface '" + WorkerName + "': invalid remotePort '" + udp.RemotePort + "' (1-65535)");
        IPAddress bind = ListenerBinding.Apply(ParseBindAddress(udp.LocalBindAddress));
        IPEndPoint remote = await ResolveRemoteAsync(udp.RemoteHost, udp.RemotePort, ct);

        // Compile runs before any socket is opened, so configuration errors throw without leaving
        // a bound port. It also assigns _nvl, which FlushWrites and the code below rely on.
        CompileSignals(udp); // resolve symbols (surfaced per signal); schema/rows errors throw -> retry loop / Test-Connection
        // This needs the compiled image from the line above, and must run before the first send
        // cycle.
        FlushWrites();       // seed the immediately sent area with pending (retained) writes

        // Receive socket: bind on the explicit local interface (Konzept §4.2 —
        // never IPv4-any). Exclusive address use on Windows bars a second
        // SOCK_DGRAM socket from binding the same port (0xC0070035); on other
        // OSes (and loopback) SO_REUSEPORT would weaken the collision guard.
        var rx = new Socket(bind.AddressFamily, SocketType.Dgram, ProtocolType.Udp);
        // The socket is stored before Bind so that DisconnectAsync can dispose it even when Bind
        // throws.
        _rxSocket = rx;
        if (OperatingSystem.IsWindows())
        {
            // This option has to be set before Bind. If the platform refuses it, binding goes
            // ahead without it.
            try { rx.ExclusiveAddressUse = true; } catch (SocketException) { }
        }
        try
        {
            rx.Bind(new IPEndPoint(bind, udp.LocalPort));
        }
        catch (SocketException ex)
        {
            // A second instance opening the same port is the common cause of
            // exclusive-address-use errors (the worker source pulling from a
            // listener instance, or two listener instances on one port).
            SocketError err = ex.SocketErrorCode;
            // Both error codes get the in-use wording; any other bind error reports its code.
            bool inUse = err == SocketError.AccessDenied || err == SocketError.AddressAlreadyInUse;
            string message = inUse
                ? "UDP port " + udp.LocalPort + " on " + udp.LocalBindAddress
                  + " is already served by another instance or blocked by firewall restrictions"
                : "Cannot bind UDP receive socket on " + udp.LocalBindAddress + ":" + udp.LocalPort
                  + " (" + ex.SocketErrorCode + ")";
            throw new Exception(message, ex); // HandleWorkerError logs message + cause chain
        }

        // Transmit socket: mirror the remote endpoint's address family.
        // Deliberately SEPARATE from the receive socket: with a shared socket a
        // send to a loopback destination could be answered by the OS with
        // ICMP port-unreachable, which Windows delivers as SocketException
        // (CONNRESET/REFUSED) on the next ReceiveFromAsync and would kill the
        // listener.
        _txSocket = new Socket(remote.AddressFamily, SocketType.Dgram, ProtocolType.Udp);
        if (IPAddress.IsLoopback(remote.Address))
        {
            // A loopback remote must leave via loopback (ephemeral port) —
            // binding the dedicated transmit socket to :0 makes the OS route to
            // the peer on 127.0.0.1 instead of the LAN address.
            _txSocket.Bind(new IPEndPoint(remote.AddressFamily == AddressFamily.InterNetworkV6 ? IPAddress.IPv6Loopback : IPAddress.Loopback, 0));
        }
        if (remote.AddressFamily == AddressFamily.InterNetwork && !IPAddress.IsLoopback(remote.Address))
        {
            // Non-loopback IPv4 remote: broadcast-capable so a /24 or directed
            // broadcast remote (legacy discovery convention) is also reachable.
            _txSocket.EnableBroadcast = true;
        }
        // The endpoint is serialized once so every SendTo uses the SocketAddress overload without
        // converting the endpoint again.
        _remote = remote.Serialize();
        _remoteText = remote.ToString();
        _nvl?.Connected(); // fresh timers: a retry with an intact success-timestamp generation must not be stale immediately

        var cts = new CancellationTokenSource();
        _rxCts = cts;
        // The loop gets the socket and token as locals, so DisconnectAsync can null the fields
        // without affecting a running loop. CancellationToken.None makes sure the loop task always
        // starts.
        _receiveTask = Task.Run(() => ReceiveLoopAsync(rx, cts.Token), CancellationToken.None);

        if (_nvl is not null)
            _logger.LogInformation("UDP+OpenNVL worker for interface '{Id}': bound {BindAddr}:{BindPort}, remote {Remote}, {Lists} NVL lists (cycles 10/50/100 ms)",
                WorkerName, udp.LocalBindAddress, udp.LocalPort, _remoteText, udp.NvlLists.Count);
        else
            _logger.LogInformation("UDP worker for interface '{Id}': bound {BindAddr}:{BindPort}, remote {Remote}, send image {SendLen} bytes / {SendCount} signals, receive {RecvLen} bytes / {RecvCount} signals, {Endian} byte order",
                WorkerName, udp.LocalBindAddress, udp.LocalPort, _remoteText, _raw.SendLength, _raw.SendCount,
                _raw.ReceiveLength, _raw.ReceiveCount, udp.LittleEndian ? "little-endian" : "big-endian");
    }

    protected override async Task ProcessAsync(CancellationToken ct)
    {
        ThrowIfFaulted(); // receive-loop fault -> worker status fault model
        RunCycle();
        // Milestone v2: pure cycle cadence.
        // 1 ms granularity keeps sub-tick cycle periods (CODESYS NVL 10 ms).
        await Task.Delay(Math.Max(1, _config.UpdateCycleMs), ct);
    }

    protected override async Task DisconnectAsync()
    {
        // Fields are taken and nulled first, so a second DisconnectAsync finds nothing left to
        // cancel or dispose.
        var cts = _rxCts;
        _rxCts = null;
        try { cts?.Cancel(); } catch { }

        // Disposing the socket while a ReceiveFromAsync is outstanding makes the
        // phase-2 await complete with WSA 995 immediately (Windows, verified by
        // raw probe — OpenTCP-worker convention).
        Socket? rx = _rxSocket; _rxSocket = null; try { rx?.Dispose(); } catch { }
        Socket? tx = _txSocket; _txSocket = null; try { tx?.Dispose(); } catch { }

        Task? recvTask = _receiveTask;
        _receiveTask = null;
        if (recvTask is not null)
        {
            // A timeout or a fault of the loop is swallowed here; disconnect always continues past
            // this point.
            try { await recvTask.WaitAsync(TimeSpan.FromSeconds(2)); } catch { }
        }
        // The source is disposed only after the loop has finished or the wait has run out.
        cts?.Dispose();
        ClearStoreSubscriptions();
        _pendingWrites.Clear();
        ClearFault(); // permanent HealthStatus.Error resets on reopen (incl. RestartWorker)
    }

    private static IPAddress ParseBindAddress(string? text)
    {
        string address = text?.Trim() ?? "";
        if (address.Length == 0 || address == "0.0.0.0")
            return IPAddress.Any; // everywhere an IPv4 destination arrives
        if (address == "::")
            return IPAddress.IPv6Any;
        if (IPAddress.TryParse(address, out IPAddress? bind))
            return bind; // interface-specific bind (e.g. 10.10.81.10)
        throw new Exception("Unknown UDP localBindAddress '" + text + "' — use an IP address or 0.0.0.0");
    }

    private async Task<IPEndPoint> ResolveRemoteAsync(string? host, int port, CancellationToken ct)
    {
        string target = host?.Trim() ?? "";
        if (target.Length == 0)
            throw new Exception("UDP interface '" + WorkerName + "' has no remoteHost");

        // A literal address skips DNS entirely.
        if (IPAddress.TryParse(target, out IPAddress? literal))
            return new IPEndPoint(literal, port); // IPv4 or IPv6 literal, no resolution

        IPAddress[] resolved;
        try
        {
            resolved = await Dns.GetHostAddressesAsync(target, ct);
        }
        catch (SocketException ex)
        {
            throw new Exception("Cannot resolve UDP remote host '" + target + "' (" + ex.SocketErrorCode + ")", ex);
        }

        // Prefer an IPv4 result, then any result.
        IPAddress address = resolved.FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork)
                            ?? resolved.FirstOrDefault()
                            ?? throw new Exception("Cannot resolve UDP remote host '" + target + "' — no addresses");
        return new IPEndPoint(address, port);
    }

    /// <summary>Compiles the .cs table for the configured framing (test seam:
    /// lets offline tests inspect resolution warnings and issue surfacing).</summary>
    internal void CompileSignalsForTest() => CompileSignals(_config.Udp ?? new UdpSettings());

    /// <summary>Pending remote writes (test seam: observes the shared
    /// write-seat / flush behaviour of both framings, Konzept §4.4).</summary>
    internal int PendingWriteCount => _pendingWrites.Count;

    /// <summary>Total send-image byte length (test seam).</summary>
    internal int SendTelegramLength => _raw.SendLength;

    /// <summary>Total receive-image byte length (test seam; milestone v3 diff
    /// base, Konzept §5.2).</summary>
    internal int ReceiveTelegramLength => _raw.ReceiveLength;

    /// <summary>True while the receive socket is bound and its receive loop is
    /// still running (test seam: observes the datagram-error poll loop).</summary>
    internal bool IsListening => _rxSocket is { IsBound: true } && _receiveTask is { IsCompleted: false };

    /// <summary>Builds the telegram as the next SEND cycle would transmit it
    /// (flush pending writes, rebuild the image, copy) without touching the
    /// socket (test seam; NOT thread-safe like RunCycle).</summary>
    internal byte[] BuildSendTelegramForTest()
    {
        FlushWrites();
        PublishIssuesIfChanged();
        return _raw.SendImage.ToArray();
    }

    /// <summary>Processes a datagram as the receive loop would, without a
    /// socket or listener (test seam): reads bound to the received image,
    /// last-sender bookkeeping for the optional source-IP filter.</summary>
    internal void HandleDatagramForTest(byte[] datagram, IPEndPoint? sender = null)
    {
        // A datagram longer than _rx throws here. Only the first Length bytes are passed on.
        datagram.CopyTo(_rx, 0);
        StoreDatagram(datagram.Length);
        if (sender is not null)
            TrackSender(sender.Serialize());
        // Raw receipt is published here. In NVL mode the next RunCycle publishes it.
        if (_nvl is null)
            _raw.PublishReceived(); // NVL publishes receipt in RunCycle (per datagram, ring + scope source)
        PublishIssuesIfChanged();
    }

    /// <summary>
    /// Compile schema + NVL rows, then the post-connect state an open worker
    /// has (test seam): the configuration-error latch is set and the shared
    /// data-stale health trigger is silent. Lets unit tests drive condition
    /// cycles without a socket or listener.
    /// </summary>
    internal void ConnectNvlForTest()
    {
        CompileSignalsForTest();
        MarkConfigurationError("test fixture: connected without socket");
        SetDataStale(null);
        // This requires NVL framing, since _nvl is null otherwise.
        _nvl!.Connected();
    }

    /// <summary>Runs one SEND cycle and returns every due telegram (test seam,
    /// capture mode): each list on its own cadence as telegram datagrams, in
    /// list order, header exactly as on the wire. NOT thread-safe against the
    /// processing task.</summary>
    internal IReadOnlyList<byte[]> RunNvlCycleForTest()
    {
        var captured = new List<byte[]>();
        _captured = captured;
        // The finally block resets capture mode even when the cycle throws, so later cycles use
        // the socket again.
        try { RunCycle(); }
        finally { _captured = null; }
        return captured;
    }

    /// <summary>Counter bookkeeping seed (test seam): the next telegram of a
    /// list is sent with <c>next</c>.</summary>
    internal void SetNvlCounterForTest(int listId, ushort next) => _nvl!.SetCounter(listId, next);

    private void CompileSignals(UdpSettings settings)
    {
        if (settings.Framing == UdpFraming.CodesysNvl)
        {
            try { NvlFraming.Validate(settings); }
            catch (ArgumentException ex)
            {
                // Unfixable configuration: never retried; ConfigurationError via HandleWorkerError.
                throw new WorkerConfigurationException("UDP+OpenNVL interface '" + WorkerName + "' configuration invalid: " + ex.Message, ex);
            }
        }
        // Old subscriptions are dropped before the new framing subscribes, so a reconnect never
        // leaves two images listening to the store.
        ClearStoreSubscriptions(); // reconnect: drop the previous image's subscriptions first
        _pendingWrites.Clear();    // reconnect: old-image resolver pointers must not flush (writes already applied to the store are re-sent via OnItemChanged)
        _runtimeIssues.Clear();    // reconnect: fresh image rebuilds per-signal issues
        if (settings.Framing == UdpFraming.CodesysNvl)
        {
            // A new connection starts without a remembered send error, so its first failure warns
            // again.
            _nvlSendError = null;
            _nvl = new NvlFraming(_config, _store, TimeProvider,
                issue: SetRuntimeIssue,
                clearIssue: ClearRuntimeIssue,
                stale: SetDataStale,
                warnForeignList: WarnForeignNvlList,
                subscribe: StoreUnsubscribes.Add,
                pending: _pendingWrites,
                previous: _nvl); // reconnect: existing received-Err drop warn latches survive
            _compileIssues = _nvl.CompileIssues;
        }
        else
        {
            _nvl = null;
            _compileIssues = _raw.CompileSignals(settings); // one per-item issue per resolution warning (update path tolerates missing)
        }
        // Compile-time issues are replaced wholesale (runtime issues kept).
        SetSignalIssues(_compileIssues);
        // This clears the flag that SetSignalIssues made redundant.
        _issuesDirty = false;
    }

    // Limited flush (Konzept-UDP-Zyklisch.md §4.4): drains the write queue into
    // the send image at the top of each cycle. Framing-specific: NVL writes
    // apply to the list process images (Konzept-UDP-NVL.md §4.5).
    private void FlushWrites()
    {
        // The gate needs both the checkbox and a write seat. If either is missing, queued writes
        // are discarded on every cycle.
        if (!ShouldWriteToPlc)
        {
            // Drop queued web writes at the gate. Without this the queue would
            // keep growing and everything would flush at once the moment
            // allowWebToPlc is switched on.
            _pendingWrites.Clear();
            // The warning covers only the unchecked checkbox. A missing seat alone drops writes
            // silently here.
            if (!_config.AllowWebToPlc && !_writeGateWarned)
            {
                _writeGateWarned = true;
                _logger.LogWarning("UDP worker for interface '{Id}': web write dropped — AllowWebToPlc is off; enable the interface checkbox to write PLC image positions",
                    WorkerName);
            }
            return; // no write seat / write gate: writes are rejected, data only arrives via received telegrams
        }
        // Re-arms the warning so that a later gate close logs again.
        _writeGateWarned = false;
        if (_nvl is not null)
        {
            // Seeding comes before flushing, so the queued writes are applied over the seeded
            // values.
            _nvl.SeedWrites(_pendingWrites); // first flush carries the pre-connect store values too
            _nvl.FlushWrites(_pendingWrites);
            return;
        }
        // The raw framing was given this same _pendingWrites dictionary at construction, so the
        // rebuild works from it.
        _raw.RebuildSendImage();
    }

    /// <summary>Drops queued remote writes without applying them (test seam:
    /// isolates send/fault observations from the write flush; milestone v2
    /// no-write syntax matrix).</summary>
    internal void DropPendingWritesForTest() => _pendingWrites.Clear();

    /// <summary>NVL foreign-list notice (Konzept-UDP-NVL.md §6.1.1): first
    /// unknown-list datagram of a source. Gated on <see cref="UdpSettings.FilterByRemote"/>
    /// (default on, KlebeL1 finding): the legacy client drops lists from other
    /// stations before processing, and legacy integrations — where all stations
    /// may intentionally share one port — switch the filter off. Raw (no lists)
    /// never warns.</summary>
    private void WarnForeignNvlList(int id)
    {
        // This returns both when the filter is off and when there are no UDP settings.
        if (_config.Udp?.FilterByRemote != true)
            return;
        // _lastSender is written by the receive task, hence the volatile read.
        string sender = Volatile.Read(ref _lastSender) is { } src ? " from " + src : "";
        string known = string.Join(", ", _config.Udp!.NvlLists.Select(l => l.ListId + "(" + l.Direction + ")"));
        _logger.LogWarning(
            "Interface '{Id}': datagram for NVL list(s) [{Id2}]{Sender} received, known lists [{Known}] - "
            + "the peer utilizes NVL lists outside of the station table that was compiled for this interface; send lists"
            + " are only sent if a patched .cs backup carries them (CODESYS NVL spec section 3.3, Konzept-UDP-NVL.md §6.1.1)",
            WorkerName, id, sender, known);
    }

    private void StoreDatagram(int length)
    {
        if (_nvl is not null)
            _nvl.HandleDatagram(new ReadOnlySpan<byte>(_rx, 0, length));
        else
            _raw.StoreDatagram(new ReadOnlySpan<byte>(_rx, 0, length));
    }

    /// <summary>NVL transmit seam (Konzept-UDP-Zyklisch.md §6.2): without a
    /// write seat no telegram is sent; transmit faults (e.g. destination
    /// unreachable) warn once and set the send-failure shadow; recovery
    /// announced once (OpenTCP-worker convention).</summary>
    private bool SendNvlTelegram(ReadOnlySpan<byte> datagram)
    {
        // Returning false means the telegram was not sent.
        if (!HasWriteSeat)
        {
            // NVL telegrams wait in the ring until the worker gets a write
            // seat (a block-adopted .cs table, Konzept-UDP-NVL.md §4.1).
            // First occurrence warns once to make the configuration error
            // visible instead of silently dropping outcomes.
            if (!_nvlSeatWarned)
            {
                _nvlSeatWarned = true;
                _logger.LogWarning("UDP+OpenNVL worker for interface '{Id}': no NVL telegram can be sent - the symbol table has no write seat (no data outcome with a [WRITE](n) block); PLC side cannot write process data on this table",
                    WorkerName);
            }
            return false;
        }
        // Re-arms the no-seat warning for a later loss of the seat.
        _nvlSeatWarned = false;
        try
        {
            // Test fault injection (NvlSendFaultForTest) before the real send —
            // exercises exactly the catch path below.
            if (NvlSendFaultForTest is { } fault)
                throw new SocketException((int)fault);
            if (_captured is not null) // test capture mode, bypasses the socket
                _captured.Add(datagram.ToArray());
            else if (_txSocket is not null && _remote is not null)
                _txSocket.SendTo(datagram, SocketFlags.None, _remote);
        }
        catch (SocketException ex)
        {
            // Only a change of error code warns. A repeat of the same code is dropped silently,
            // while a different code warns again.
            if (_nvlSendError != ex.SocketErrorCode)
            {
                _nvlSendError = ex.SocketErrorCode;
                _nvl?.SetSendFailure(ex.SocketErrorCode.ToString() + " sending to " + (_remoteText ?? "?")); // received-Err shadow: drop/send failure bit (Konzept-UDP-NVL.md §4.4)
                _logger.LogWarning("UDP+OpenNVL worker for interface '{Id}': send to {Remote} failed ({Error}) — telegram dropped, retrying next send",
                    WorkerName, _remoteText, ex.SocketErrorCode);
            }
            return false;
        }
        // Recovery is reported once, on the first successful send after any failure.
        if (_nvlSendError is not null)
        {
            _nvlSendError = null;
            _nvl?.SetSendFailure(null);
            _logger.LogInformation("UDP+OpenNVL worker for interface '{Id}': send to {Remote} recovered",
                WorkerName, _remoteText);
        }
        return true;
    }

    private void RunCycle()
    {
        // Writes are flushed first, so a write queued before this cycle goes out in the same
        // cycle.
        FlushWrites();                 // apply queued RPC writes to the send image first (framing dispatch inside)
        if (_nvl is not null)
        {
            _nvl.PublishReceivedAndHealth(); // received Sts + per-id + per-jump drop counters (Konzept-UDP-NVL.md §4.6)
            _nvl.SendDue(_sendNvl);    // each list on its own cadence, capped per cycle; forwards to SendNvlTelegram
        }
        else
        {
            SendTelegram();            // send image to the remote endpoint
            _raw.PublishReceived();    // Raw health snapshot (milestone v3, change-gated)
        }
        PublishIssuesIfChanged();      // per-signal issues, published on change only
    }

    private void SendTelegram()
    {
        if (!HasWriteSeat)
            return; // Raw: receive-only interface — no telegram without a write seat (HasWriteSeat false)
        Socket? tx = _txSocket;
        SocketAddress? remote = _remote;
        // The fields are read once into locals. Sending stops when the image is empty or when the
        // connection is not yet open or already closed.
        if (_raw.SendLength == 0 || tx is null || remote is null)
            return;
        // The whole send image is one contiguous buffer — one datagram per
        // send (Konzept-UDP-Zyklisch.md §3.3).
        tx.SendTo(_raw.SendImage, SocketFlags.None, remote);
        _raw.RecordSent();
    }

    private async Task ReceiveLoopAsync(Socket socket, CancellationToken ct)
    {
        // One SocketAddress for the loop (SocketAddress-overload: no per-call
        // allocation — Konzept-UDP-Zyklisch.md §9). Filled by each completed
        // receive and handed to the last-sender tracking.
        var sender = new SocketAddress(socket.AddressFamily);
        while (!ct.IsCancellationRequested)
        {
            int received;
            try
            {
                received = await socket.ReceiveFromAsync(_rx, SocketFlags.None, sender, ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                break;
            }
            catch (ObjectDisposedException) // socket disposed by the retry loop after a fault
            {
                break;
            }
            // Per-datagram outcomes (Konzept-UDP-Zyklisch.md §10): on Windows an
            // ICMP "port unreachable" surfaces as SocketException(CONNRESET) on
            // the next ReceiveFromAsync, and an oversized datagram as MSGSIZE.
            // Both are absorbed here instead of tearing the listener down; only
            // genuine socket faults escalate to the retry loop.
            catch (SocketException ex) when (ct.IsCancellationRequested)
            {
                break; // disposed by DisconnectAsync — the cancel precedes the dispose, be robust
            }
            catch (SocketException ex) when (ex.SocketErrorCode is SocketError.MessageSize or SocketError.ConnectionReset)
            {
                continue;
            }
            catch (Exception ex)
            {
                if (!ct.IsCancellationRequested)
                    Fault(ex); // WorkerError -> worker status fault model, then the retry loop reopens
                break;
            }
            // The loop handles one receive at a time, so _rx is read here before the next
            // ReceiveFromAsync overwrites it. StoreDatagram runs on the receive task, not the
            // processing task.
            StoreDatagram(received);
            TrackSender(sender);
        }
    }

    // Last-sender tracking (FilterByRemote observation; SocketAddress-overload
    // pattern — copy outlives the per-iteration buffer, no allocation when the
    // sender is unchanged).
    private void TrackSender(SocketAddress sender)
    {
        // An unchanged sender returns early, so a steady peer causes no allocation per datagram.
        if (_lastSenderAddress is not null && _lastSenderAddress.Equals(sender))
            return;
        // The copy is needed because the next receive overwrites the loop's shared sender buffer.
        var copy = new SocketAddress(sender.Family, sender.Size);
        sender.Buffer.Span[..sender.Size].CopyTo(copy.Buffer.Span);
        _lastSenderAddress = copy;
        try
        {
            IPEndPoint any = sender.Family == AddressFamily.InterNetworkV6
                ? new IPEndPoint(IPAddress.IPv6Any, 0)
                : new IPEndPoint(IPAddress.Any, 0);
            // The template endpoint only supplies the address family for Create. The text is built
            // from the stable copy.
            Volatile.Write(ref _lastSender, ((EndPoint)any).Create(copy).ToString()!);
        }
        catch
        {
            // On any failure the text becomes "(unknown)", but the address copy above is still
            // kept.
            Volatile.Write(ref _lastSender, "(unknown)");
        }
    }

    // Runtime issues are collected outside the cycle pass and stay published
    // until the transient state recovers (Konzept §4.1); compile-time issues
    // arrive as a replace-all from CompileSignals.
    private void SetRuntimeIssue(SignalIssue issue)
    {
        // The NUL separator keeps keys distinct. For example, signal "ab" with kind "c" and signal
        // "a" with kind "bc" would otherwise collide as "abc".
        var key = issue.Signal + "\0" + issue.Kind;
        // An identical issue does not mark the list dirty, so repeating the same state causes no
        // republish.
        if (_runtimeIssues.TryGetValue(key, out SignalIssue existing) && existing == issue)
            return;
        _runtimeIssues[key] = issue;
        _issuesDirty = true;
    }

    private void ClearRuntimeIssue(string signal, string kind)
    {
        // Fast path for the common case of no runtime issues.
        if (_runtimeIssues.Count == 0)
            return;
        if (_runtimeIssues.Remove(signal + "\0" + kind))
            _issuesDirty = true;
    }

    // Change-gated: the cycle never publishes every cycle; issues push on
    // changes only.
    private void PublishIssuesIfChanged()
    {
        if (!_issuesDirty)
            return;
        _issuesDirty = false;
        // Compile issues come first, then runtime issues.
        SetSignalIssues(_compileIssues.Concat(_runtimeIssues.Values).ToList());
    }

    // ------------------------------------------------------------------
    // IDiscoveryCapable
    // ------------------------------------------------------------------

    public Task<List<DiscoveredSignal>> DiscoverAsync(CancellationToken ct)
    {
        // Discovery = parse the .cs table again (UDP has no protocol-level
        // browse; Konzept §8).
        return Task.Run(() =>
        {
            var signals = new List<DiscoveredSignal>();
            UdpSettings? udp = _config.Udp;
            // Discovery only parses raw .cs tables. In NVL mode, or with no table configured, the
            // result is an empty list.
            if (udp is null || udp.Framing == UdpFraming.CodesysNvl || string.IsNullOrWhiteSpace(udp.SymbolTable))
                return signals; // NVL mode or no table: discovery reads .cs tables only

            // A relative path resolves against the process's current directory.
            string path = Path.GetFullPath(udp.SymbolTable.Trim());
            if (!File.Exists(path))
            {
                _logger.LogWarning("UDP worker for interface '{Id}': symbol table '{Path}' not found — discovery empty",
                    WorkerName, path);
                return signals;
            }

            UdpSymbolTableResult table = UdpSymbolTable.ParseFile(path, udp.SplitChar);
            // Cancellation is checked once after parsing; parsing itself is not interrupted.
            ct.ThrowIfCancellationRequested();
            // Only the first 20 errors are logged, but the summary below reports the full count.
            foreach (string error in table.Errors.Take(20))
                _logger.LogWarning("UDP worker for interface '{Id}': .cs table: {Error}", WorkerName, error);
            foreach (UdpSymbol symbol in table.Symbols)
                signals.Add(ToDiscoveredSignal(symbol));
            _logger.LogInformation("UDP worker for interface '{Id}': discovered {Count} symbols in '{Path}' (cycle {SendBytes}/{RecvBytes} bytes, {Errors} table error(s))",
                WorkerName, path, signals.Count, table.SendBytes, table.ReceiveBytes, table.Errors.Count);
            return signals;
        }, ct);
    }

    internal static DiscoveredSignal ToDiscoveredSignal(UdpSymbol symbol)
    {
        return new DiscoveredSignal
        {
            Name = symbol.Name,
            DisplayName = symbol.Name,
            DataType = symbol.Address.Kind,
            Direction = symbol.IsSend ? "Send" : "Receive",
            BrowsePath = symbol.Address.Normalized,
            SymbolKey = symbol.Name,
            ProtocolAddress = symbol.Address.Normalized,
        };
    }
}

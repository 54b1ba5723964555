/*
 * Serves the KUKA RSI exchange over UDP, with two threads that pass data through a lock. A
 * dedicated reply thread receives each controller datagram into `_rx`. `HandlePacket` parses it
 * into the `_rx*` fields, copies them into the `_pub*` snapshot under `_sync`, takes the latest
 * controller inputs from the `_shared*` fields and `BuildReply` writes the answer into `_tx`. The
 * periodic `ProcessAsync` pass runs the other direction. `FlushWrites` turns queued store writes
 * into `_allowed*` values and then into `_shared*` values. `PublishSnapshot` copies `_pub*` into
 * `_proc*` and pushes it to the signal store. `CompileSignals` must run before the socket opens,
 * because it fixes channel counts, tag bytes and the reply prefix that the reply path reads
 * without locking.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using dalnebex.Connect.Config;
using dalnebex.Connect.Core;
using dalnebex.Connect.Workers;
namespace dalnebex.Connect.Protocols.KukaRsi
{
    /// <summary>
    /// KUKA RSI server: each cycle the robot controller sends an <c>&lt;Rob&gt;</c> packet with
    /// its actual axis positions and outputs. This worker binds the RSI UDP port, answers every
    /// datagram with a <c>&lt;Sen&gt;</c> reply addressed back to the sender, publishes the
    /// received values to the signal store and returns written signals as controller inputs.
    ///
    /// The tag bytes of every XML element are precomputed per channel index, and numbers are
    /// parsed from / formatted into raw UTF-8 bytes by <see cref="RsiXml"/>.
    /// </summary>
    public sealed partial class KukaRsiWorker : WorkerBase
    {
        /// <summary>
        /// Precomputes UTF-8 tag bytes for every possible channel, so the reply path never formats
        /// strings. Array index i is XML channel i + 1: index 0 gives `&lt;AIPos A1="` and
        /// `&lt;ANAOUT_E1&gt;`. The axis attribute names always use the AIPos prefix, while only
        /// the element's opening tag follows the configured AxisPosTag.
        /// </summary>
        public KukaRsiWorker(InterfaceConfig config, SignalStore store, ILogger<KukaRsiWorker> logger)
            : base(logger)
        {
            _config = config;
            _store = store;
            _logger = logger;
            // Gives `AxisSignals.Publish` indexed access to the process-side axis copy, so
            // publishing reads `_procAxes` and never the arrays that the reply thread writes.
            _axisAt = i => _procAxes[i];
            for (var i = 0; i < MaxAxes; i++)
                _axisAttr[i] = RsiXml.Bytes($"<AIPos A{i + 1}=\"");
            for (var i = 0; i < MaxAnalog; i++)
            {
                _anaOutOpen[i] = RsiXml.Bytes($"<ANAOUT_E{i + 1}>");
                _anaOutClose[i] = RsiXml.Bytes($"</ANAOUT_E{i + 1}>");
                _anaInOpen[i] = RsiXml.Bytes($"<ANAIN_E{i + 1}>");
                _anaInClose[i] = RsiXml.Bytes($"</ANAIN_E{i + 1}>");
            }
        }

        private const int MaxDatagram = 64 * 1024;
        private const int ReplyBufferSize = 16 * 1024;
        private const int MaxAxes = 12;
        /// <summary>
        /// Digital channels are bits of a single ulong, so 64 is the most that `1ul &lt;&lt; index`
        /// can address.
        /// </summary>
        private const int MaxDigital = 64;
        private const int MaxAnalog = 64;

        /// <summary>
        /// Codes kept in `_lastMalformedReason`, which `ReportMalformed` maps to its log text.
        /// </summary>
        private const int MalformedNoContent = 1;
        private const int MalformedInvalidValue = 2;
        private const int MalformedOversized = 3;

        private readonly InterfaceConfig _config;
        private readonly SignalStore _store;
        private readonly ILogger<KukaRsiWorker> _logger;
        private readonly Func<int, float> _axisAt;
        /// <summary>
        /// Maps each writable signal name (DigIn or AnaIn address) to its parsed address, so
        /// `FlushWrites` can find the bit or analog slot that a queued write targets.
        /// </summary>
        private readonly Dictionary<string, KukaRsiAddress> _inputs =
            new Dictionary<string, KukaRsiAddress>(StringComparer.Ordinal);
        private readonly List<(string Signal, int Index)> _digOuts = new List<(string, int)>();
        private readonly List<(string Signal, int Index)> _anaOuts = new List<(string, int)>();
        private readonly Dictionary<int, string> _axisSignals = new Dictionary<int, string>();
        /// <summary>
        /// Filled by store subscriptions from any thread. A later write to the same signal
        /// overwrites the earlier one, so only the newest value per signal reaches the controller.
        /// </summary>
        private readonly ConcurrentDictionary<string, object> _pendingWrites = new ConcurrentDictionary<string, object>();

        // `_sync` guards the published snapshot, the shared input values and the sender address
        // passed between the reply thread and the Process pass.
        private readonly object _sync = new object();
        /// <summary>
        /// Reused on every publish pass to avoid allocating a dictionary per snapshot.
        /// </summary>
        private Dictionary<string, object> _batch = new Dictionary<string, object>(StringComparer.Ordinal);
        /// <summary>
        /// Snapshot handed from the reply thread to the process pass. All `_pub*` fields are read
        /// and written only under `_sync`.
        /// </summary>
        private readonly float[] _pubAxes = new float[MaxAxes];
        private readonly float[] _pubAna = new float[MaxAnalog];
        private ulong _pubDigout;
        private bool _pubAxesSeen;
        private bool _pubDigoutSeen;
        private ulong _pubAnaSeen;
        /// <summary>
        /// Incremented once per handled packet. `PublishSnapshot` compares it with `_procSeq` and
        /// skips the copy when no new packet arrived.
        /// </summary>
        private long _pubSeq;
        /// <summary>
        /// Controller inputs handed from the process pass to the reply thread under `_sync`. Bit n
        /// of `_sharedDigin` becomes digital input n + 1 of the reply.
        /// </summary>
        private ulong _sharedDigin;
        private readonly float[] _sharedAnain = new float[MaxAnalog];
        private SocketAddress _pubRemote;
        private bool _remoteChanged;
        private IReadOnlyList<SignalIssue> _compileIssues = Array.Empty<SignalIssue>();
        /// <summary>
        /// Process-pass copy of the snapshot, touched only outside the reply thread, so the store
        /// is fed without holding the lock.
        /// </summary>
        private readonly float[] _procAxes = new float[MaxAxes];
        private readonly float[] _procAna = new float[MaxAnalog];
        private ulong _procDigout;
        private bool _procAxesSeen;
        private bool _procDigoutSeen;
        private ulong _procAnaSeen;
        private long _procSeq;
        /// <summary>
        /// Process-side working copy of the inputs. `FlushWrites` edits these without a lock and
        /// copies them to `_sharedDigin`/`_sharedAnain` only when something changed.
        /// </summary>
        private ulong _allowedDigin;
        private readonly float[] _allowedAnain = new float[MaxAnalog];
        private SocketAddress _procRemote;

        private bool _echoIpoc = true;
        private long _cycleTicks;
        private int _digitalChannels;
        private int _analogChannels;
        private int _axisParseCount;
        private int _receiveTimeoutMs = 100;
        private int _maxTimeouts = 10;

        /// <summary>
        /// Has no closing `&gt;` because attributes follow the element name.
        /// </summary>
        private byte[] _axisOpen = RsiXml.Bytes("<AIPos");
        /// <summary>
        /// Fixed start of every reply, up to and including the `&lt;ST_DIGIN&gt;` opening tag,
        /// built once by `CompileSignals`.
        /// </summary>
        private byte[] _replyPrefix = Array.Empty<byte>();
        private readonly byte[][] _axisAttr = new byte[MaxAxes][];
        private readonly byte[][] _anaOutOpen = new byte[MaxAnalog][];
        private readonly byte[][] _anaOutClose = new byte[MaxAnalog][];
        private readonly byte[][] _anaInOpen = new byte[MaxAnalog][];
        private readonly byte[][] _anaInClose = new byte[MaxAnalog][];

        /// <summary>
        /// Receive and reply buffers and the `_rx*` parse results belong to the reply thread alone.
        /// Values that a packet omits keep their previous content, so a missing field repeats its
        /// last known value.
        /// </summary>
        private readonly byte[] _rx = new byte[MaxDatagram];
        private readonly byte[] _tx = new byte[ReplyBufferSize];
        private readonly float[] _rxAxes = new float[MaxAxes];
        private readonly float[] _rxAna = new float[MaxAnalog];
        private readonly float[] _txAna = new float[MaxAnalog];
        private ulong _rxDigout;
        private bool _rxAxesSeen;
        private bool _rxDigoutSeen;
        private ulong _rxAnaSeen;
        private SocketAddress _rxAddress;

        private string _remoteText;
        private long _reportedMalformed;
        private bool _writeGateWarned;
        private long _allocBaseline;
        /// <summary>
        /// Stays -1 until the reply thread has measured its allocations after warm-up.
        /// </summary>
        private long _allocAfterWarmup = -1;

        /// <summary>
        /// 64-bit counters are written from the reply thread and read through `Interlocked.Read`,
        /// so readers on other threads never see a torn value.
        /// </summary>
        private long _cycles;
        private long _lateReplies;
        private long _timeouts;
        private long _malformed;
        private int _lastMalformedReason;
        private long _lastCycleTicks;
        private long _maxCycleTicks;

        private Socket _socket;
        private Thread _thread;
        /// <summary>
        /// Volatile so that the reply thread sees a stop request set on another thread without
        /// stale caching.
        /// </summary>
        private volatile bool _stop;
        private int _generation;
        private TaskCompletionSource _firstPacket;
        private IPEndPoint _boundEndPoint;

        protected override int ReconnectDelaySec => _config.ReconnectDelaySec;

        /// <summary>
        /// Connecting means waiting for the controller's first datagram, which can take arbitrarily
        /// long, so only the cancellation token ends the wait.
        /// </summary>
        protected override TimeSpan ConnectTimeout => Timeout.InfiniteTimeSpan;

        public override string WorkerName => "KukaRsi:" + _config.Id;

        /// <summary>
        /// Writes reach the controller only when the configuration allows web-to-PLC writes and
        /// this worker currently holds the write seat. Both are checked again on every flush.
        /// </summary>
        internal bool ShouldWriteToPlc => _config.AllowWebToPlc && HasWriteSeat;

        public override object StatusDetails
        {
            get
            {
                // Returns null when the interface has no RSI settings. The counters are read
                // atomically, but together they do not form one consistent snapshot.
                var settings = _config.KukaRsi;
                if (settings == null) return null;
                return new
                {
                    settings.ListenIp,
                    settings.RsiPort,
                    Remote = _remoteText,
                    settings.AxisPosTag,
                    settings.CycleMs,
                    settings.EchoIpoc,
                    Cycles = Interlocked.Read(ref _cycles),
                    LastCycleMs = TicksToMs(Interlocked.Read(ref _lastCycleTicks)),
                    MaxCycleMs = TicksToMs(Interlocked.Read(ref _maxCycleTicks)),
                    LateReplies = Interlocked.Read(ref _lateReplies),
                    Timeouts = Interlocked.Read(ref _timeouts),
                    Malformed = Interlocked.Read(ref _malformed),
                    Inputs = _inputs.Count,
                    Outputs = _digOuts.Count + _anaOuts.Count,
                    AxisSignals = _axisSignals.Count,
                };
            }
        }

        // ------------------------------------------------------------------ connect

        protected override async Task ConnectAsync(CancellationToken ct)
        {
            // Checks the settings one at a time before any socket exists, so a bad configuration
            // fails the connect with a specific message.
            var settings = _config.KukaRsi ?? throw new Exception("KUKA RSI interface " + WorkerName + " has no kukaRsi settings");
            if (settings.RsiPort is < 1 or > 65535)
                throw new Exception($"KUKA RSI interface {WorkerName}: rsiPort {settings.RsiPort} is outside of 1..65535");
            var listenAddress = ListenerBinding.Apply(ParseListenIp(settings.ListenIp));
            // A null or blank tag becomes "" here and fails the pattern, so the AIPos default in
            // `CompileSignals` only applies on the test path.
            if (!TagNameRegex().IsMatch(settings.AxisPosTag ?? ""))
                throw new Exception($"KUKA RSI interface {WorkerName}: axisPosTag '{settings.AxisPosTag}' is not a valid XML tag name");
            // An unusual cycle time only logs a warning; the value still drives `_cycleTicks`.
            if (settings.CycleMs is not (4 or 8 or 12))
                Microsoft.Extensions.Logging.LoggerExtensions.LogWarning((Microsoft.Extensions.Logging.ILogger)_logger, "KUKA RSI interface {Name}: cycleMs {Cycle} is none of the RSI 3.4 cycles 4/8/12 — the connect button would reject it, the controller waits anyway", WorkerName, settings.CycleMs);
            // Compiling comes first because it clears the inputs, the pending writes and the
            // subscriptions. The following flush then sends only the initial writes that this
            // compile queued.
            CompileSignals(settings);
            FlushWrites();

            _stop = false;
            _boundEndPoint = new IPEndPoint(listenAddress, settings.RsiPort);
            var socket = new Socket(listenAddress.AddressFamily, SocketType.Dgram, ProtocolType.Udp);
            _socket = socket;
            if (OperatingSystem.IsWindows())
            {
                try
                {
                    // On Windows, an ICMP "port unreachable" for an earlier send otherwise makes a
                    // later receive on a UDP socket fail with a connection reset. The four-byte
                    // false input turns that behaviour off. Failure is ignored because the socket
                    // still works without it.
                    socket.IOControl(-1744830452 /* SIO_UDP_CONNRESET */, new byte[4], null);
                }
                catch (SocketException)
                {
                }
            }
            // Maps the "address in use" error to a message about a shared port. Every other bind
            // error keeps its socket error code in the message.
            try
            {
                socket.Bind(_boundEndPoint);
            }
            catch (SocketException ex) when (ex.SocketErrorCode == SocketError.AddressAlreadyInUse)
            {
                throw new Exception($"KUKA RSI interface: UDP port {settings.RsiPort} on {settings.ListenIp} is already used by another interface (two RSI channels cannot share one port, and only one application may keep a controller sending there)", ex);
            }
            catch (SocketException ex)
            {
                throw new Exception($"KUKA RSI interface: cannot listen on {settings.ListenIp} UDP {settings.RsiPort}: {ex.SocketErrorCode}", ex);
            }

            // Receive and snapshot addresses are created with the socket's family, so the byte
            // copies in `HandlePacket` and `UpdateRemote` fit.
            _rxAddress = new SocketAddress(socket.AddressFamily);
            lock (_sync)
            {
                _pubRemote = new SocketAddress(socket.AddressFamily);
                _remoteChanged = false;
            }
            _procRemote = new SocketAddress(socket.AddressFamily);
            _remoteText = null;
            WarmUpReplyPath();
            // The reply thread completes this task. Running continuations asynchronously keeps the
            // rest of `ConnectAsync` off that high-priority thread.
            var firstPacket = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            _firstPacket = firstPacket;
            // Highest priority is used because the controller expects an answer within each RSI
            // cycle. As a background thread, it does not keep the process alive.
            _thread = new Thread(ReplyLoop) { IsBackground = true, Name = WorkerName, Priority = ThreadPriority.Highest };
            _thread.Start();
            Microsoft.Extensions.Logging.LoggerExtensions.LogInformation((Microsoft.Extensions.Logging.ILogger)_logger, "KUKA RSI interface {Name}: listening on {Listen} UDP {Port} ({Inputs} inputs, {Outputs} outputs, {Axes} axis signals) — the controller connects as soon as this port is reachable", WorkerName, settings.ListenIp, settings.RsiPort, _inputs.Count, _digOuts.Count + _anaOuts.Count, _axisSignals.Count);
            // The connect completes only once a first datagram has been handled, and cancellation
            // aborts the wait.
            await firstPacket.Task.WaitAsync(ct);
            // Resolves the sender that the first packet recorded, so the log line below names it.
            UpdateRemote();
            Microsoft.Extensions.Logging.LoggerExtensions.LogInformation((Microsoft.Extensions.Logging.ILogger)_logger, "KUKA RSI interface {Name}: {Remote} connected", WorkerName, _remoteText);
        }

        protected override async Task ProcessAsync(CancellationToken ct)
        {
            // Surfaces a fault recorded by the reply thread, so the base class can reconnect.
            ThrowIfFaulted();
            var thread = _thread;
            // A dead receive thread without a stop request means the reply path has ended
            // unexpectedly, and throwing forces a reconnect.
            if (thread != null && !thread.IsAlive && !_stop)
                throw new Exception("KUKA RSI interface " + WorkerName + " receive thread is not running");
            // Flushes writes before publishing, so new inputs reach the reply thread as early as
            // possible in the pass.
            FlushWrites();
            PublishSnapshot();
            UpdateRemote();
            ReportMalformed();
            // Waits at least 1 ms, so an UpdateCycleMs of 0 cannot spin the loop.
            await Task.Delay(Math.Max(1, _config.UpdateCycleMs), ct);
        }

        protected override Task DisconnectAsync()
        {
            // Sets the stop flag and bumps the generation before disposing the socket. That way, a
            // receive failing because of the dispose can be told apart from a real error.
            _stop = true;
            Interlocked.Increment(ref _generation);
            var socket = _socket;
            _socket = null;
            try
            {
                // Disposing the socket also ends a receive that is blocked on it, which lets the
                // reply thread exit.
                socket?.Dispose();
            }
            catch
            {
            }
            var thread = _thread;
            _thread = null;
            // The join is skipped when disconnect runs on the reply thread itself, because a
            // thread cannot wait for its own end. The join is capped at two seconds.
            if (thread != null && thread != Thread.CurrentThread)
                thread.Join(TimeSpan.FromSeconds(2));
            // Cancels a connect that is still waiting for its first packet.
            _firstPacket?.TrySetCanceled();
            _firstPacket = null;
            // Drops subscriptions and queued writes, so nothing written while disconnected is
            // replayed after the next compile.
            ClearStoreSubscriptions();
            _pendingWrites.Clear();
            ClearFault();
            return Task.CompletedTask;
        }

        private static IPAddress ParseListenIp(string text)
        {
            var value = text?.Trim() ?? "";
            if (value.Length == 0 || value == "*")
                return IPAddress.Any;
            if (IPAddress.TryParse(value, out var address))
                return address;
            throw new Exception($"KUKA RSI interface: listenIp '{text}' is not an IP address (use * for all interfaces)");
        }

        // ------------------------------------------------------------------ signals

        internal void CompileSignalsForTest()
        {
            CompileSignals(_config.KukaRsi ?? new KukaRsiSettings());
        }

        internal int PendingWriteCount => _pendingWrites.Count;

        /// <summary>
        /// Is the UDP port bound AND is the reply thread still alive.
        /// </summary>
        internal bool IsListening => _socket?.IsBound == true && _thread?.IsAlive == true;

        /// <summary>
        /// Hands one packet to the reply path and returns the reply, exactly as the live socket
        /// would. Shares the code of the real cycle.
        /// </summary>
        internal string HandlePacketForTest(string packet)
        {
            // Flushes pending writes first, so the returned reply already carries them, as it
            // would on the next live cycle.
            FlushWrites();
            var bytes = Encoding.UTF8.GetBytes(packet);
            bytes.CopyTo(_rx, 0);
            // The test string must fit within the 64 KiB receive buffer.
            var length = HandlePacket(bytes.Length);
            PublishSnapshot();
            ReportMalformed();
            return Encoding.UTF8.GetString(_tx, 0, length);
        }

        /// <summary>
        /// Managed bytes allocated on the reply thread after its warm-up cycles (-1 while not
        /// measured yet).
        /// </summary>
        internal long ReplyThreadAllocatedBytes => Interlocked.Read(ref _allocAfterWarmup);

        internal long CycleCount => Interlocked.Read(ref _cycles);

        internal long LateReplyCount => Interlocked.Read(ref _lateReplies);

        internal double MaxCycleMs => TicksToMs(Interlocked.Read(ref _maxCycleTicks));

        /// <summary>
        /// -1 leaves the warm-up length for the allocation measurement to the reply thread's own
        /// default.
        /// </summary>
        internal int AllocWarmupCycles { get; set; } = -1;

        private void CompileSignals(KukaRsiSettings settings)
        {
            // Resets every compiled table, the queued writes, the controller inputs and the old
            // subscriptions. A recompile starts from nothing and does not keep the previous
            // configuration.
            _inputs.Clear();
            _digOuts.Clear();
            _anaOuts.Clear();
            _axisSignals.Clear();
            _pendingWrites.Clear();
            ClearInputs();
            ClearStoreSubscriptions();
            // Out-of-range counts are clamped. For example, DigitalChannels 100 becomes 64 and -1
            // becomes 0.
            _digitalChannels = Math.Clamp(settings.DigitalChannels, 0, MaxDigital);
            _analogChannels = Math.Clamp(settings.AnalogChannels, 0, MaxAnalog);
            _echoIpoc = settings.EchoIpoc;
            // Converts the RSI cycle to Stopwatch ticks. For example, 4 ms at a 10 MHz
            // Stopwatch.Frequency gives 4 × 10,000,000 / 1000 = 40,000 ticks, and a CycleMs of 0
            // is treated as 1 ms.
            _cycleTicks = Math.Max(1, settings.CycleMs) * Stopwatch.Frequency / 1000L;
            _receiveTimeoutMs = Math.Max(1, settings.ReceiveTimeoutMs);
            // 0 is allowed here; negative values are raised to 0.
            _maxTimeouts = Math.Max(0, settings.MaxConsecutiveTimeouts);
            // Only the opening tag name is configurable; the attribute names stay in their AIPos
            // form.
            var axisName = string.IsNullOrWhiteSpace(settings.AxisPosTag) ? "AIPos" : settings.AxisPosTag.Trim();
            _axisOpen = RsiXml.Bytes("<" + axisName);
            var issues = new List<SignalIssue>();
            var digOutResources = new HashSet<int>();
            var anaOutResources = new HashSet<int>();
            foreach (var signal in _config.Signals)
            {
                if (!KukaRsiAddressParser.TryParse(signal.ProtocolAddress, out var address, out var error))
                {
                    Microsoft.Extensions.Logging.LoggerExtensions.LogWarning((Microsoft.Extensions.Logging.ILogger)_logger, "KUKA RSI interface {Name}: signal {Signal} has an unsupported address — skipped: {Reason}", WorkerName, signal.Name, error);
                    issues.Add(new SignalIssue(signal.Name, SignalIssueKinds.BadAddress, error));
                    continue;
                }
                // Axis signals are registered even when out of range, so they exist in the store,
                // but only axes within MaxAxes are read from packets.
                if (address.Kind == KukaRsiAddressKind.Axis)
                {
                    _store.Register(signal.Name, address.WireType, 0f, false);
                    if (address.Number > MaxAxes)
                    {
                        issues.Add(new SignalIssue(signal.Name, SignalIssueKinds.ChannelOutOfRange, $"{address.Normalized} is beyond the {MaxAxes} axes of the RSI reply and is never echoed back"));
                        continue;
                    }
                    _axisSignals[address.Index] = signal.Name;
                    continue;
                }
                // A signal without its own direction takes the address's wire type. One with a
                // conflicting type is still registered with its own default, so it exists in the
                // store, but it is not wired to the address.
                var effective = SignalDirection.HasDirection(signal.Type) ? signal.Type : address.WireType;
                if (!string.Equals(effective, address.WireType, StringComparison.OrdinalIgnoreCase))
                {
                    // The published value would be the configured Default of the wrong family;
                    // the written value would be coerced to it — the destination interpretation
                    // disagrees with the signal in both directions, the address is refused.
                    _store.Register(signal.Name, effective, SignalValues.Default(effective), false);
                    var mismatch = $"{address.Normalized} enumerates {address.WireType}; signal type {effective} would neither publish the address value correctly nor coerce written values to it";
                    Microsoft.Extensions.Logging.LoggerExtensions.LogWarning((Microsoft.Extensions.Logging.ILogger)_logger, "KUKA RSI interface {Name}: signal {Signal} — skipped: {Reason}", WorkerName, signal.Name, mismatch);
                    issues.Add(new SignalIssue(signal.Name, SignalIssueKinds.TypeMismatch, mismatch));
                    continue;
                }
                _store.Register(signal.Name, effective, SignalValues.Default(effective), false);
                var isDigital = address.Kind is KukaRsiAddressKind.DigIn or KukaRsiAddressKind.DigOut;
                var channels = isDigital ? _digitalChannels : _analogChannels;
                // Channel numbers are 1-based here. With DigitalChannels 16, DigOut 16 is accepted
                // and DigOut 17 is refused.
                if (address.Number > channels)
                {
                    var reason = $"{address.Normalized} is beyond the configured channel count of {(isDigital ? "digitalChannels" : "analogChannels")} {channels}";
                    Microsoft.Extensions.Logging.LoggerExtensions.LogWarning((Microsoft.Extensions.Logging.ILogger)_logger, "KUKA RSI interface {Name}: signal {Signal} — skipped: {Reason}", WorkerName, signal.Name, reason);
                    issues.Add(new SignalIssue(signal.Name, SignalIssueKinds.ChannelOutOfRange, reason));
                    continue;
                }
                switch (address.Kind)
                {
                    case KukaRsiAddressKind.DigOut:
                        _digOuts.Add((signal.Name, address.Index));
                        break;
                    case KukaRsiAddressKind.AnaOut:
                        _anaOuts.Add((signal.Name, address.Index));
                        break;
                    default:
                        {
                            // Each set is named for an output but holds DigIn or AnaIn indices. A
                            // duplicate only records an issue; both signals stay wired and write
                            // the same channel, and the last flushed value wins.
                            var resources = address.Kind == KukaRsiAddressKind.DigIn ? digOutResources : anaOutResources;
                            if (!resources.Add(address.Index))
                                issues.Add(new SignalIssue(signal.Name, SignalIssueKinds.DuplicateChannel, $"several SPS signals share {address.Normalized}"));
                            _inputs[signal.Name] = address;
                            var name = signal.Name;
                            // The store callback can run on any thread, so it only queues the
                            // value, and `FlushWrites` applies it on the process pass.
                            StoreUnsubscribes.Add(_store.Subscribe(name, v => _pendingWrites[name] = v));
                            // `TryAdd` keeps a value that the subscription has already queued, in
                            // preference to the stored initial write.
                            if (_store.TryGetInitialWrite(name, out var initial) && initial != null)
                                _pendingWrites.TryAdd(name, initial);
                            break;
                        }
                }
            }
            // Registers default axis signals up to AxisCount, clamped to 0..12.
            AxisSignals.RegisterDefaults(_store, _config.Id, Math.Clamp(settings.AxisCount, 0, MaxAxes), _axisSignals);
            // Parses axes up to the highest mapped index. For example, axis signals on indices 0
            // and 5 give 6 parsed attributes, A1 to A6.
            _axisParseCount = _axisSignals.Count == 0 ? 0 : _axisSignals.Keys.Max() + 1;
            // The reply is never shorter than the declared axes — unobserved axes are answered at 0.
            var replyAxes = Math.Max(Math.Clamp(settings.AxisCount, 0, MaxAxes), _axisParseCount);
            var prefix = new StringBuilder("<Sen Type=\"ImFree\"><EStr>dalnebex.connect</EStr>");
            for (var i = 0; i < replyAxes; i++)
                prefix.Append(CultureInfo.InvariantCulture, $"<RKorr A{i + 1}=\"0.0\"/>");
            prefix.Append("<ST_DIGIN>");
            _replyPrefix = RsiXml.Bytes(prefix.ToString());
            // Keeps the compile issues, so `ReportMalformed` can append to them and does not
            // replace them.
            _compileIssues = issues;
            // Counting starts from the current malformed total, so datagrams counted before the
            // recompile are not reported again.
            _reportedMalformed = Interlocked.Read(ref _malformed);
            SetSignalIssues(issues);
        }

        // ------------------------------------------------------------------ reply path

        /// <summary>
        /// Runs the reply path on a discarded datagram before the thread starts and clears
        /// everything it produced.
        /// </summary>
        private void WarmUpReplyPath()
        {
            // The probe contains an axis element, a digital word, an analog value and an IPOC.
            // Running it sends each parse and format branch through once before the live thread
            // starts.
            ReadOnlySpan<byte> probe =
                "<Rob><AIPos A1=\"0.0\"/><ST_DIGOUT>0</ST_DIGOUT><ANAOUT_E1>0.0</ANAOUT_E1><IPOC>0</IPOC></Rob>"u8;
            probe.CopyTo(_rx);
            // The probe also advances `_pubSeq`; only the values are cleared below, so one pass
            // may still see a new sequence holding cleared data.
            HandlePacket(probe.Length);
            var backup = 0;
            // Formats a float at offset 0 even when no analog channel is configured. `_tx` is
            // overwritten by every reply, so the bytes written here are never sent.
            RsiXml.AppendF6(_tx, ref backup, 0f);
            // Clears the probe's values and "seen" flags on both the receive side and the
            // published side. The probe's zeros must not look like real controller data.
            _rxDigout = 0;
            _rxAxesSeen = false;
            _rxDigoutSeen = false;
            _rxAnaSeen = 0;
            Array.Clear(_rxAxes);
            Array.Clear(_rxAna);
            lock (_sync)
            {
                _pubDigout = 0;
                _pubAxesSeen = false;
                _pubDigoutSeen = false;
                _pubAnaSeen = 0;
                Array.Clear(_pubAxes);
                Array.Clear(_pubAna);
            }
        }

        /// <summary>
        /// The whole per-cycle logic: parse one packet, publish the snapshot, build the reply.
        /// Returns the reply length.
        /// </summary>
        private int HandlePacket(int length)
        {
            // A packet counts as content when at least one known field parses. A field present
            // with a non-numeric value marks the packet malformed, but its other valid fields are
            // still used.
            var packet = _rx.AsSpan(0, length);
            var parsedContent = false;
            var malformed = false;

            // Only attributes up to `_axisParseCount` are read. A missing attribute keeps the
            // previous value, and an invalid attribute leaves the previous value and flags the
            // packet.
            if (_axisParseCount > 0 && RsiXml.TryFindElement(packet, _axisOpen, out var elementBody))
            {
                parsedContent = true;
                _rxAxesSeen = true;
                for (var i = 0; i < _axisParseCount; i++)
                {
                    var field = RsiXml.TryReadAttributeFloat(elementBody, _axisAttr[i], out var value);
                    if (field == RsiField.Ok) _rxAxes[i] = value;
                    else if (field == RsiField.Invalid) malformed = true;
                }
            }
            else if (_axisParseCount == 0 && RsiXml.TryFindElement(packet, _axisOpen, out _))
            {
                // Without mapped axes, the presence of the axis element alone still counts as
                // content.
                parsedContent = true;
            }

            var digoutField = RsiXml.TryReadLong(packet, "<ST_DIGOUT>"u8, "</ST_DIGOUT>"u8, out var digout);
            if (digoutField == RsiField.Ok)
            {
                parsedContent = true;
                // Reinterprets the bits unchanged, so a negative 64-bit value keeps its bit
                // pattern for the per-bit outputs.
                _rxDigout = unchecked((ulong)digout);
                _rxDigoutSeen = true;
            }
            else if (digoutField == RsiField.Invalid)
            {
                malformed = true;
            }

            // `_rxAnaSeen` gets bit c once channel c has parsed. For example, channels 0 and 2
            // give 0b101.
            for (var c = 0; c < _analogChannels; c++)
            {
                var field = RsiXml.TryReadFloat(packet, _anaOutOpen[c], _anaOutClose[c], out var value);
                if (field == RsiField.Ok)
                {
                    parsedContent = true;
                    _rxAna[c] = value;
                    _rxAnaSeen |= 1ul << c;
                }
                else if (field == RsiField.Invalid)
                {
                    malformed = true;
                }
            }

            // Without a valid IPOC, the reply omits the IPOC element.
            var ipocField = RsiXml.TryReadULong(packet, "<IPOC>"u8, "</IPOC>"u8, out var ipoc);
            if (ipocField == RsiField.Ok)
                parsedContent = true;
            else if (ipocField == RsiField.Invalid)
                malformed = true;

            // One lock publishes the snapshot so the Process pass never sees a half cycle,
            // records the sender and takes the input values to answer with.
            lock (_sync)
            {
                // Whole arrays are copied, including values kept from earlier packets, so the
                // snapshot always reflects the latest known state.
                Array.Copy(_rxAxes, _pubAxes, MaxAxes);
                Array.Copy(_rxAna, _pubAna, MaxAnalog);
                _pubDigout = _rxDigout;
                _pubAxesSeen = _rxAxesSeen;
                _pubDigoutSeen = _rxDigoutSeen;
                _pubAnaSeen = _rxAnaSeen;
                _pubSeq++;
                // An empty packet gives "no content". A packet with content and a bad value gives
                // "invalid value".
                if (!parsedContent || malformed)
                    _lastMalformedReason = parsedContent ? MalformedInvalidValue : MalformedNoContent;
                var remote = _rxAddress;
                // The sender address is copied only when it differs, and `_remoteChanged` tells
                // `UpdateRemote` to refresh the status text.
                if (remote != null && _pubRemote != null && !_pubRemote.Equals(remote))
                {
                    remote.Buffer.Span[..remote.Size].CopyTo(_pubRemote.Buffer.Span);
                    _pubRemote.Size = remote.Size;
                    _remoteChanged = true;
                }
                // Reuses `digout` to carry the digital input word into the reply, read in the same
                // lock as the snapshot. The reply then pairs with a consistent input state.
                digout = unchecked((long)_sharedDigin);
                Array.Copy(_sharedAnain, _txAna, _analogChannels);
            }
            // The counter is incremented outside the lock, through `Interlocked`, because other
            // threads read it that way.
            if (!parsedContent || malformed)
                Interlocked.Increment(ref _malformed);

            // The IPOC is echoed only when this packet carried a valid one.
            return BuildReply(digout, ipocField == RsiField.Ok, ipoc);
        }

        /// <summary>
        /// Writes the <c>&lt;Sen…&gt;</c> reply: the precomputed prefix, the digital inputs, the
        /// analog inputs and, when echoed, the <c>&lt;IPOC&gt;</c> of the received packet.
        /// </summary>
        private int BuildReply(long digin, bool hasIpoc, ulong ipoc)
        {
            // Stops at the first append that does not fit, then throws, so a truncated reply is
            // never sent.
            var tx = _tx.AsSpan();
            var position = 0;
            // With 2 reply axes and no analog channels, the reply reads: prefix with `A1`/`A2`
            // `RKorr`, then the `ST_DIGIN` value, then `</ST_DIGIN>`, the optional IPOC echo and
            // `</Sen>`.
            var ok = RsiXml.Append(tx, ref position, _replyPrefix)
                && RsiXml.Append(tx, ref position, digin)
                && RsiXml.Append(tx, ref position, "</ST_DIGIN>"u8);
            for (var c = 0; ok && c < _analogChannels; c++)
            {
                ok = RsiXml.Append(tx, ref position, _anaInOpen[c])
                    && RsiXml.AppendF6(tx, ref position, _txAna[c])
                    && RsiXml.Append(tx, ref position, _anaInClose[c]);
            }
            // The IPOC is echoed only when enabled and received, and then as the same number that
            // came in.
            if (ok && _echoIpoc && hasIpoc)
                ok = RsiXml.Append(tx, ref position, "<IPOC>"u8)
                    && RsiXml.Append(tx, ref position, ipoc)
                    && RsiXml.Append(tx, ref position, "</IPOC>"u8);
            ok = ok && RsiXml.Append(tx, ref position, "</Sen>"u8);
            if (!ok)
                throw new InvalidOperationException("KUKA RSI reply buffer too small");
            return position;
        }

        // ------------------------------------------------------------------ cycle buffer

        /// <summary>
        /// Takes the newest published snapshot and writes the received values to the store.
        /// </summary>
        private void PublishSnapshot()
        {
            lock (_sync)
            {
                // Nothing is written to the store when no packet has arrived since the last pass.
                if (_pubSeq == _procSeq)
                    return;
                _procSeq = _pubSeq;
                Array.Copy(_pubAxes, _procAxes, MaxAxes);
                Array.Copy(_pubAna, _procAna, MaxAnalog);
                _procDigout = _pubDigout;
                _procAxesSeen = _pubAxesSeen;
                _procDigoutSeen = _pubDigoutSeen;
                _procAnaSeen = _pubAnaSeen;
            }
            _batch.Clear();
            // A digital output is published only after a valid `ST_DIGOUT` word has been seen. For
            // example, word 5 (binary 101) gives index 0 true, index 1 false and index 2 true.
            if (_procDigoutSeen)
                foreach (var (signal, index) in _digOuts)
                    _batch[signal] = (_procDigout >> index & 1UL) != 0;
            // Each analog output is published only after its own channel has been seen, so
            // channels the controller never sent keep their store default.
            foreach (var (signal, index) in _anaOuts)
                if ((_procAnaSeen & 1UL << index) != 0)
                    _batch[signal] = _procAna[index];
            // Axis values are published only after the axis element has been seen at least once.
            if (_procAxesSeen)
                AxisSignals.Publish(_batch, _axisSignals, _axisParseCount, _axisAt);
            if (_batch.Count > 0)
                _store.SetMany(_batch);
        }

        /// <summary>
        /// Applies pending web writes to the controller inputs and hands them to the reply thread.
        /// </summary>
        private void FlushWrites()
        {
            // Once writing is no longer allowed, any non-zero input is cleared, so the robot stops
            // receiving values it was sent earlier.
            if (!ShouldWriteToPlc && (_allowedDigin != 0 || Array.Exists(_allowedAnain, a => a != 0)))
                ClearInputs();
            if (_pendingWrites.IsEmpty)
                return;
            // Queued writes are dropped rather than kept, and the warning is logged only once per
            // worker lifetime.
            if (!ShouldWriteToPlc)
            {
                _pendingWrites.Clear();
                if (!_writeGateWarned)
                {
                    _writeGateWarned = true;
                    Microsoft.Extensions.Logging.LoggerExtensions.LogWarning((Microsoft.Extensions.Logging.ILogger)_logger, "KUKA RSI interface {Name}: publish is off — web writes are dropped (AllowWebToPlc)", WorkerName);
                }
                return;
            }
            var changed = false;
            // The keys are read from a live view, so writes queued during the loop may or may not
            // be included in this pass.
            foreach (var signal in _pendingWrites.Keys)
            {
                // Losing the seat mid-loop stops the flush. Later writes stay queued, and values
                // already applied to `_allowed*` are not copied to the reply thread in this pass.
                if (!HasWriteSeat)
                    return;
                // `TryRemove` takes the newest value. Keys that no longer map to an input are
                // discarded.
                if (!_pendingWrites.TryRemove(signal, out var attempted)
                    || !_inputs.TryGetValue(signal, out var address))
                    continue;
                try
                {
                    if (address.Kind == KukaRsiAddressKind.DigIn)
                    {
                        // For example, index 3 gives bit 8; true sets it, false clears it, and the
                        // other bits are kept.
                        var bit = (ulong)1 << address.Index;
                        var value = (bool)SignalValues.Coerce(attempted, SignalDirection.Bool);
                        _allowedDigin = value ? _allowedDigin | bit : _allowedDigin & ~bit;
                    }
                    else
                    {
                        // Any value that `Coerce` turns into a real is stored as a float. A
                        // conversion error skips just this write and is logged at debug level.
                        _allowedAnain[address.Index] = Convert.ToSingle(
                            SignalValues.Coerce(attempted, SignalDirection.Real), CultureInfo.InvariantCulture);
                    }
                    changed = true;
                }
                catch (Exception ex) when (ex is FormatException or InvalidCastException or OverflowException)
                {
                    Microsoft.Extensions.Logging.LoggerExtensions.LogDebug((Microsoft.Extensions.Logging.ILogger)_logger, "KUKA RSI interface {Name}: ignoring non-convertible POST write to {Signal} = {Value} ({Type})", WorkerName, signal, attempted, address.WireType);
                }
            }
            // The lock is taken only when at least one input actually changed.
            if (!changed)
                return;
            lock (_sync)
            {
                _sharedDigin = _allowedDigin;
                Array.Copy(_allowedAnain, _sharedAnain, MaxAnalog);
            }
        }

        /// <summary>Blanks the controller inputs set earlier, so they stop reaching the robot.</summary>
        private void ClearInputs()
        {
            // Clears the process-side copy and the copy the reply thread reads. The next reply
            // then sends zeros.
            _allowedDigin = 0;
            Array.Clear(_allowedAnain);
            lock (_sync)
            {
                _sharedDigin = 0;
                Array.Clear(_sharedAnain);
            }
        }

        /// <summary>
        /// Takes over a changed sender address and refreshes its text for the status.
        /// </summary>
        private void UpdateRemote()
        {
            // Runs on the process side only. The copy happens under the lock, and text formatting
            // happens outside it.
            var target = _procRemote;
            var ep = _boundEndPoint;
            if (target == null || ep == null)
                return;
            lock (_sync)
            {
                // Returns without work unless the reply thread has recorded a new sender since the
                // last call.
                if (!_remoteChanged || _pubRemote == null)
                    return;
                _remoteChanged = false;
                _pubRemote.Buffer.Span[.._pubRemote.Size].CopyTo(target.Buffer.Span);
                target.Size = _pubRemote.Size;
            }
            try
            {
                // Uses the bound endpoint's type to turn raw address bytes into an IP endpoint. An
                // address it cannot interpret clears the status text instead of failing the pass.
                _remoteText = ep.Create(target).ToString();
            }
            catch (Exception ex) when (ex is ArgumentException or SocketException)
            {
                _remoteText = null;
            }
        }

        private void ReportMalformed()
        {
            // Logs only when new malformed datagrams have arrived since the last report or
            // compile. The message names the total and the reason of the latest one.
            var count = Interlocked.Read(ref _malformed);
            if (count == _reportedMalformed)
                return;
            _reportedMalformed = count;
            int reason;
            lock (_sync)
                reason = _lastMalformedReason;
            // Unknown codes fall back to the "no content" text.
            var what = reason switch
            {
                MalformedInvalidValue => "a tag carried a value that is not a number of its kind",
                MalformedOversized => "datagram larger than " + MaxDatagram + " bytes",
                _ => "no useful RSI content",
            };
            Microsoft.Extensions.Logging.LoggerExtensions.LogWarning((Microsoft.Extensions.Logging.ILogger)_logger, "KUKA RSI interface {Name}: received {Count} useless datagram(s) so far — last one: {What}; the axis targets stayed frozen", WorkerName, count, what);
            // Rebuilt from the compile issues each time, so only one current malformed entry is
            // shown next to them.
            var issues = new List<SignalIssue>(_compileIssues)
            {
                new SignalIssue(_config.Id, SignalIssueKinds.ReceivedMalformed, $"{count} useless datagram(s) received since connect — last one: {what}; the axis targets stayed frozen"),
            };
            SetSignalIssues(issues);
        }

        /// <summary>
        /// For example, 40,000 ticks at a 10 MHz Stopwatch.Frequency give 40,000 × 1000 /
        /// 10,000,000 = 4.0 ms.
        /// </summary>
        private static double TicksToMs(long ticks) => ticks * 1000.0 / Stopwatch.Frequency;

        /// <summary>
        /// Accepts a letter or underscore followed by letters, digits or underscores. For example,
        /// "AIPos" passes and "1Pos" or "A-Pos" fail.
        /// </summary>
        [GeneratedRegex("^[A-Za-z_][A-Za-z0-9_]*$", RegexOptions.CultureInvariant)]
        private static partial Regex TagNameRegex();
    }
}

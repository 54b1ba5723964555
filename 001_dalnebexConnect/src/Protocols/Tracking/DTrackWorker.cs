/*
 * Receives DTrack tracking datagrams over UDP and republishes body poses, flystick poses and
 * inputs, and a frame counter as signals in a SignalStore. ConnectAsync checks the settings, opens
 * the receiver, compiles the signal layout and waits for the first packet or a fault. The receive
 * callback parses each datagram into a private frame, converts its axes and merges it into a
 * shared frame under _sync, bumping a sequence number. ProcessAsync copies that frame when the
 * sequence has changed, publishes it as one batch and checks the timeout. CompileSignals must run
 * before any datagram is handled, because it sizes every frame and array the later steps index.
 */
using dalnebex.Connect.Config;
using dalnebex.Connect.Core;
using dalnebex.Connect.Workers;

using Microsoft.Extensions.Logging;

namespace dalnebex.Connect.Protocols.Tracking;

public sealed class DTrackWorker : WorkerBase
{
    private readonly InterfaceConfig _config;
    private readonly SignalStore _store;
    private readonly ILogger<DTrackWorker> _logger;

    public DTrackWorker(InterfaceConfig config, SignalStore store, ILogger<DTrackWorker> logger) : base(logger)
    {
        _config = config;
        _store = store;
        _logger = logger;
    }

    protected override int ReconnectDelaySec => 1;
    /// <summary>
    /// ConnectAsync waits for the first datagram or a receive fault, so no connect deadline
    /// applies.
    /// </summary>
    protected override TimeSpan ConnectTimeout => Timeout.InfiniteTimeSpan;
    public override string WorkerName => $"DTrack '{_config.Id}'";

    public override object? StatusDetails
    {
        get
        {
            var dt = _config.DTrack; if (dt is null) { return null; }
            // Reports the clamped counts and timeout, so the values shown can differ from the raw
            // configuration.
            var (bodies, butt, buttonLimit, timeoutMs) = dt.Clamped();
            // Null while no receiver is open.
            var remote = _receiver?.LastSender;
            return new
            {
                localBindAddress = dt.LocalBindAddress, localPort = dt.LocalPort,
                bodies, flysticks = butt, maxButtonsPerFlystick = buttonLimit,
                sourceUpAxis = dt.SourceUpAxis.ToString(), timeoutMs,
                packetsReceived = Interlocked.Read(ref _packetsReceived),
                frameCounter = Volatile.Read(ref _sharedFrameCounter),
                malformedLines = Interlocked.Read(ref _malformedLines),
                lastParseError = _lastParseError,
                ignoredIds = Interlocked.Read(ref _ignoredIds),
                unrecognizedPackets = Interlocked.Read(ref _unrecognizedPackets),
                stale = Volatile.Read(ref _stale),
                remote,
            };
        }
    }

    /// <summary>Frame-counter signal name: <c>{id}_FrameCounter</c>.</summary>
    internal static string FrameSignal(string interfaceId) => interfaceId + "_FrameCounter";
    /// <summary>Signal prefix of tracked body <paramref name="n"/>: <c>{id}_Body{n}</c>.</summary>
    internal static string BodyPrefix(string interfaceId, int n) => $"{interfaceId}_Body{n}";
    /// <summary>Signal prefix of flystick <paramref name="n"/>: <c>{id}_Flystick{n}</c>.</summary>
    internal static string FlystickPrefix(string interfaceId, int n) => $"{interfaceId}_Flystick{n}";

    /// <summary>Every signal <see cref="CompileSignalsForTest"/> registers for <paramref name="iface"/>.</summary>
    internal static IEnumerable<string> AutoSignalNames(InterfaceConfig iface)
    {
        // A missing dtrack section falls back to default settings, the same as
        // CompileSignalsForTest, so these names match what gets registered.
        var (bodies, fly, maxButtons, _) = (iface.DTrack ?? new DTrackSettings()).Clamped();
        yield return FrameSignal(iface.Id);
        // Bodies are pose-only.
        for (int b = 1; b <= bodies; b++)
        {
            foreach (var n in QuatPoseSignals.Names(BodyPrefix(iface.Id, b))) { yield return n; }
        }
        for (int f = 1; f <= fly; f++)
        {
            foreach (var n in FlystickSignals.Names(FlystickPrefix(iface.Id, f), maxButtons)) { yield return n; }
        }
    }

    protected override async Task ConnectAsync(CancellationToken ct)
    {
        var settings = _config.DTrack ?? throw new Exception($"{WorkerName}: no dtrack section configured.");
        // The port is checked before any socket is created, so an out-of-range value fails the
        // connect with a plain message.
        if (settings.LocalPort is < 1 or > 65535)
        {
            throw new Exception($"{WorkerName}: local tracking port {settings.LocalPort} is outside 1..65535.");
        }
        UdpReceiver receiver;
        try
        {
            receiver = new UdpReceiver(settings.LocalBindAddress, settings.LocalPort);
        }
        catch (ArgumentException ex)
        {
            // An ArgumentException from the receiver is rewrapped with the same message and kept
            // as the inner exception.
            throw new Exception(ex.Message, ex);
        }
        // Compiling before Start means the callback never sees arrays from an earlier layout or
        // unseeded counters.
        CompileSignals(settings);

        // RunContinuationsAsynchronously keeps the awaiting connect code from running inline on
        // the receive thread that completes this source.
        var first = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        _firstPacket = first;
        _receiver = receiver;
        receiver.Start(
            OnDatagram,
            ex =>
            {
                // A receive fault also completes the first-packet wait, so ConnectAsync wakes and
                // ThrowIfFaulted rethrows the fault.
                Fault(ex);
                first.TrySetResult();
            });

        _logger.LogInformation("{Worker} listening on {Endpoint}: {Bodies} bodies, {Fly} flysticks (buttons: {Buttons}), up axis {Axis}, timeout {Timeout} ms",
            WorkerName, receiver.Endpoint, _bodies.Length, _flysticks.Length,
            _flysticks.Length == 0 ? 0 : _flysticks[0].ButtonCount, _upAxis, _timeoutMs);

        await first.Task.WaitAsync(ct);
        ThrowIfFaulted();
    }

    protected override async Task ProcessAsync(CancellationToken ct)
    {
        try
        {
            // Faults raised on the receive thread surface here on the polling side.
            ThrowIfFaulted();
        }
        catch
        {
            // Receive fault: stop receiving and drop the stale poses before rethrowing.
            await StopReceivingAsync();
            throw;
        }
        PublishLatest();
        CheckTimeout();
        // Waits at least 1 ms, even when UpdateCycleMs is zero or negative.
        await Task.Delay(Math.Max(1, _config.UpdateCycleMs), ct);
    }

    protected override async Task DisconnectAsync()
    {
        await StopReceivingAsync();
        // Clearing after the receiver is stopped keeps an old fault from failing the next connect.
        ClearFault();
    }

    private async Task StopReceivingAsync()
    {
        var receiver = _receiver;
        // The field is cleared first, so StatusDetails and IsListening stop reporting the receiver
        // while it shuts down.
        _receiver = null;
        if (receiver is not null)
        {
            await receiver.DisposeAsync();  // stop reading before invalidating
        }
        // Cancels a connect still waiting for its first packet; once it has completed this does
        // nothing.
        _firstPacket?.TrySetCanceled();
        _firstPacket = null;
        // Fold and publish any datagram the listener delivered before the socket
        // was disposed.
        PublishLatest();
        // Runs after PublishLatest so the last counts and buttons still land while the poses end
        // up invalid.
        InvalidatePoses();
        Volatile.Write(ref _stale, false);
    }

    internal void CompileSignalsForTest() => CompileSignals(_config.DTrack ?? new DTrackSettings());

    /// <summary>
    /// Runs the receive and publish steps in one call; the helpers below drive single steps.
    /// </summary>
    internal void HandlePacketForTest(byte[] datagram)
    {
        HandleDatagram(datagram);
        PublishLatest();
    }

    internal void ReceivePacketForTest(byte[] datagram) => HandleDatagram(datagram);
    internal void PublishForTest() => PublishLatest();
    internal void FaultForTest(Exception ex) => Fault(ex);
    internal void CheckTimeoutForTest() => CheckTimeout();
    internal bool IsListening => _receiver?.IsListening == true;

    // ----- step 1: compile -----

    private string _frameName = "";
    private int _timeoutMs = 1000;
    private QuatPoseSignals[] _bodies = Array.Empty<QuatPoseSignals>();
    private FlystickSignals[] _flysticks = Array.Empty<FlystickSignals>();
    private IReadOnlyList<SignalIssue> _compileIssues = Array.Empty<SignalIssue>();
    private TrackingUpAxis _upAxis;
    private readonly Dictionary<string, object> _batch = new(StringComparer.Ordinal);

    private void CompileSignals(DTrackSettings settings)
    {
        // Clamped yields the body count, flystick count, buttons per flystick and timeout in
        // milliseconds.
        var (n, butt, buttonLimit, timeoutMs) = settings.Clamped();
        _upAxis = settings.SourceUpAxis;
        _timeoutMs = timeoutMs;
        var id = _config.Id;

        _frameName = FrameSignal(id);
        // The frame counter is registered as an Int starting at 0.
        _store.Register(_frameName, "Int", 0);
        _bodies = new QuatPoseSignals[n];
        for (int b = 1; b <= n; b++)
        {
            _bodies[b - 1] = new QuatPoseSignals(BodyPrefix(id, b));
            _bodies[b - 1].Register(_store);
        }
        _flysticks = new FlystickSignals[butt];
        var counters = new ButtonPressCounter[butt];
        _procCounts = new int[butt][];
        for (int f = 1; f <= butt; f++)
        {
            var fs = new FlystickSignals(FlystickPrefix(id, f), buttonLimit);
            fs.Register(_store);
            _flysticks[f - 1] = fs;
            // Continue the persisted count; an interface restart must not republish 0.
            var counter = new ButtonPressCounter(buttonLimit);
            for (int b = 1; b <= buttonLimit; b++)
            {
                // Each counter starts from the value already in the store for that button's count
                // signal.
                counter.Seed(b, _store.GetInt(fs.CountSignal(b)));
            }
            counters[f - 1] = counter;
            _procCounts[f - 1] = new int[buttonLimit];
        }
        // _rxFrame is used only by the receive path, _procFrame only by publishing, and _shared
        // only under _sync.
        _rxFrame = new TrackingFrame(n, butt);
        _procFrame = new TrackingFrame(n, butt);
        lock (_sync)
        {
            _shared = new TrackingFrame(n, butt);
            _counters = counters;
            _sharedSeq = 0;
            // The timeout is measured from this compile, not from a packet of an earlier
            // connection.
            _lastPacketTicks = System.Diagnostics.Stopwatch.GetTimestamp();
            // The frame counter carries on from the stored value when packets have no counter of
            // their own.
            _sharedFrameCounter = _store.GetInt(_frameName);
            _lastParseError = null;
        }
        // With both sequences at 0, PublishLatest sends nothing until a recognized datagram
        // arrives.
        _procSeq = 0;
        Volatile.Write(ref _stale, false);
        _frameMarked = false;
        // Fresh flags make every tag group be marked valid again on its first real data.
        _bodyMarked = new bool[n];
        _flyPoseMarked = new bool[butt];
        _flyInputsMarked = new bool[butt];
        Interlocked.Exchange(ref _malformedLines, 0);
        Interlocked.Exchange(ref _ignoredIds, 0);
        Interlocked.Exchange(ref _unrecognizedPackets, 0);
        _batch.Clear();
        // Every pose starts out invalid until a frame carries it.
        foreach (var b in _bodies) { b.PublishInvalid(_batch); }
        foreach (var f in _flysticks) { f.Pose.PublishInvalid(_batch); }
        if (_batch.Count > 0)
        {
            _store.SetMany(_batch);
        }
        // The fixed issues persist until the next compile; parse state is added on publish.
        var fixedIssues = new List<SignalIssue>();
        // Every configured signal with a non-blank name is reported unsupported; these issues stay
        // until the next compile.
        foreach (var def in _config.Signals)
        {
            if (string.IsNullOrWhiteSpace(def.Name))
            {
                continue;
            }
            fixedIssues.Add(new SignalIssue(def.Name, "unsupported", "DTrack does not implement SignalIn."));
        }
        _compileIssues = fixedIssues;
        // Dropping the key forces the next PublishIssuesIfChanged to publish parse state on top of
        // the fresh list.
        _publishedIssueKey = null;
        SetSignalIssues(fixedIssues);
        // One tag for the frame counter, C pose components per body, and per flystick C plus two
        // per button plus two; with C components, 2 bodies and one 4-button flystick that is 1 +
        // 2C + (C + 10).
        SetBoundReadTags(1 + _bodies.Length * QuatPoseSignals.Components.Count
            + _flysticks.Sum(f => QuatPoseSignals.Components.Count + 2 * f.ButtonCount + 2));
    }

    // ----- step 2: receive -----

    private void OnDatagram(ReadOnlySpan<byte> datagram, System.Net.SocketAddress sender) => HandleDatagram(datagram);

    private void HandleDatagram(ReadOnlySpan<byte> datagram)
    {
        // The error list is reused for each datagram; only its last entry is kept.
        _parseErrors.Clear();
        int malformed = DTrackParser.Parse(datagram, _rxFrame, _parseErrors);
        Interlocked.Increment(ref _packetsReceived);
        if (malformed > 0)
        {
            Interlocked.Add(ref _malformedLines, malformed);
            _lastParseError = _parseErrors[^1];
        }
        // Unrecognized packets are counted but never merged, so they do not refresh
        // _lastPacketTicks and cannot hold off the timeout.
        if (!_rxFrame.Recognized)
        {
            Interlocked.Increment(ref _unrecognizedPackets);
            return;
        }
        // Source-frame axes -> dalnebex Y-up millimetres once, off the shared lock.
        for (int b = 0; b < _rxFrame.Bodies.Length; b++)
        {
            if (_rxFrame.Bodies[b].Valid)
            {
                AxisConvention.ToYUpMm(ref _rxFrame.Bodies[b], _upAxis);
            }
        }
        for (int f = 0; f < _rxFrame.Flysticks.Length; f++)
        {
            if (_rxFrame.Flysticks[f].Pose.Valid)
            {
                AxisConvention.ToYUpMm(ref _rxFrame.Flysticks[f].Pose, _upAxis);
            }
        }
        lock (_sync)
        {
            _rxFrame.MergeInto(_shared);
            // Press counters only observe frames whose inputs are known; an absent flystick is
            // observed as no buttons pressed.
            if (!_rxFrame.FlystickInputsUnknown)
            {
                for (int f = 0; f < _counters.Length; f++)
                {
                    var fs = _rxFrame.Flysticks[f];
                    _counters[f].Observe(fs.Present ? fs.Buttons : 0u);
                }
            }
            // Uses the packet's own counter when present, otherwise adds one, so 41 becomes 42.
            _sharedFrameCounter = _rxFrame.HasFrameCounter
                ? (int)_rxFrame.FrameCounter
                : _sharedFrameCounter + 1;
            // The sequence and timestamp move only for recognized packets.
            _sharedSeq++;
            _lastPacketTicks = System.Diagnostics.Stopwatch.GetTimestamp();
        }
        if (_rxFrame.IgnoredIds > 0)
        {
            Interlocked.Add(ref _ignoredIds, _rxFrame.IgnoredIds);
        }
        // The first completion wakes ConnectAsync; later calls do nothing.
        _firstPacket?.TrySetResult();
    }

    // ----- step 3: publish -----

    private TrackingFrame _shared = new(0, 0);
    private ButtonPressCounter[] _counters = Array.Empty<ButtonPressCounter>();
    private TrackingFrame _procFrame = new(0, 0);
    private int[][] _procCounts = Array.Empty<int[]>();
    private bool[] _bodyMarked = Array.Empty<bool>();
    private bool[] _flyPoseMarked = Array.Empty<bool>();
    private bool[] _flyInputsMarked = Array.Empty<bool>();

    private void PublishLatest()
    {
        bool newData;
        lock (_sync)
        {
            // The frame and counts are copied under the lock, and the store writes happen outside
            // it.
            newData = _sharedSeq != _procSeq;
            if (newData)
            {
                _procSeq = _sharedSeq;
                _shared.CopyTo(_procFrame);
                for (int f = 0; f < _counters.Length; f++)
                {
                    _counters[f].Counts.CopyTo(_procCounts[f]);
                }
                _procFrameCounter = _sharedFrameCounter;
            }
        }
        if (!newData)
        {
            // Parse errors and ignored ids can change without a new frame, so issues are still
            // refreshed.
            PublishIssuesIfChanged();
            return;
        }
        _batch.Clear();
        _batch[_frameName] = _procFrameCounter;
        for (int b = 0; b < _bodies.Length; b++)
        {
            ref var pose = ref _procFrame.Bodies[b];
            if (pose.Valid)
            {
                _bodies[b].Publish(_batch, pose.X, pose.Y, pose.Z, pose.Qx, pose.Qy, pose.Qz, pose.Qw);
            }
            else
            {
                _bodies[b].PublishInvalid(_batch);
            }
        }
        for (int f = 0; f < _flysticks.Length; f++)
        {
            ref var fs = ref _procFrame.Flysticks[f];
            var fly = _flysticks[f];
            if (fs.Pose.Valid)
            {
                fly.Pose.Publish(_batch, fs.Pose.X, fs.Pose.Y, fs.Pose.Z, fs.Pose.Qx, fs.Pose.Qy, fs.Pose.Qz, fs.Pose.Qw);
            }
            else
            {
                fly.Pose.PublishInvalid(_batch);
            }
            // Inputs are written every time, with buttons as 0 while the flystick is absent.
            fly.PublishInputs(_batch, fs.Present ? fs.Buttons : 0u, _procCounts[f], fs.JoyX, fs.JoyY);
        }
        _store.SetMany(_batch);
        // Tags are marked valid only after the batch is in the store.
        MarkPublishedTagsValid();
        ReportReadProgress();
        PublishIssuesIfChanged();
    }

    private bool _frameMarked;

    private void MarkPublishedTagsValid()
    {
        if (!_frameMarked)
        {
            MarkTagValid(_frameName);
            _frameMarked = true;
        }
        for (int b = 0; b < _bodies.Length; b++)
        {
            // A body's tags are marked once, on its first valid pose; invalid frames never mark
            // them.
            if (!_bodyMarked[b] && _procFrame.Bodies[b].Valid)
            {
                foreach (var n in _bodies[b].SignalNames) { MarkTagValid(n); }
                _bodyMarked[b] = true;
            }
        }
        for (int f = 0; f < _flysticks.Length; f++)
        {
            ref var fs = ref _procFrame.Flysticks[f];
            if (!_flyPoseMarked[f] && fs.Pose.Valid)
            {
                foreach (var n in _flysticks[f].Pose.SignalNames) { MarkTagValid(n); }
                _flyPoseMarked[f] = true;
            }
            // Input tags depend on the flystick being present, not on its pose being valid.
            if (!_flyInputsMarked[f] && fs.Present)
            {
                foreach (var n in _flysticks[f].InputSignalNames) { MarkTagValid(n); }
                _flyInputsMarked[f] = true;
            }
        }
    }

    /// <summary>Publish invalid pose components. Button signals keep their last values.</summary>
    private void InvalidatePoses()
    {
        // Reuses the shared batch, so it must not overlap with PublishLatest.
        _batch.Clear();
        foreach (var b in _bodies) { b.PublishInvalid(_batch); }
        foreach (var f in _flysticks) { f.Pose.PublishInvalid(_batch); }
        if (_batch.Count > 0)
        {
            _store.SetMany(_batch);
        }
    }

    /// <summary>Polling-thread stale detection/recovery: after the timeout without a
    /// good frame the poses go invalid and the data is marked stale; the first good
    /// frame after that clears it.</summary>
    private void CheckTimeout()
    {
        long lastTicks;
        lock (_sync) { lastTicks = _lastPacketTicks; }
        // Converts the tick difference to milliseconds: with a Frequency of 10,000,000 and a
        // difference of 15,000,000 ticks, ageMs is 1500.
        long ageMs = (System.Diagnostics.Stopwatch.GetTimestamp() - lastTicks) * 1000 / System.Diagnostics.Stopwatch.Frequency;
        if (ageMs < _timeoutMs)
        {
            // A good frame within the timeout ends the stale state and clears the reported error.
            if (_stale)
            {
                Volatile.Write(ref _stale, false);
                SetDataStale(null);
                _logger.LogInformation("{Worker} data stream resumed", WorkerName);
            }
            return;
        }
        // Invalidation and the warning happen once per stale period, not on every poll.
        if (!_stale)
        {
            Volatile.Write(ref _stale, true);
            InvalidatePoses();
            var error = $"no tracking data within {_timeoutMs} ms (last sender {_receiver?.LastSender ?? "(none)"})";
            SetDataStale(error);
            _logger.LogWarning("{Worker} data stale: {Error}", WorkerName, error);
        }
    }

    private void PublishIssuesIfChanged()
    {
        var parseError = _lastParseError;
        long ignored = Interlocked.Read(ref _ignoredIds);
        // The key covers the parse error text and whether any id was ignored, for example "bad
        // line|1"; a rising malformed count alone does not republish.
        var key = $"{parseError}|{(ignored > 0 ? 1 : 0)}";
        if (key == _publishedIssueKey)
        {
            return;
        }
        _publishedIssueKey = key;
        // Starts from the compile issues so they stay in every published set.
        var set = new List<SignalIssue>(_compileIssues);
        if (parseError is not null)
        {
            set.Add(new SignalIssue(_frameName, "parse_error",
                $"{parseError} ({Interlocked.Read(ref _malformedLines)} malformed lines)"));
        }
        if (ignored > 0)
        {
            set.Add(new SignalIssue(_frameName, "unknown_id", "received an unconfigured tracking id (ignored)"));
        }
        SetSignalIssues(set);
    }

    /// <summary>Receiver running or being stopped; null until ConnectAsync creates it.</summary>
    private UdpReceiver? _receiver;
    private TaskCompletionSource? _firstPacket;

    /// <summary>
    /// Guards the shared frame, counters, sequence, frame counter and packet timestamp between the
    /// receive and polling sides.
    /// </summary>
    private object _sync = new();
    /// <summary>Monotonic shared-frame sequence: only ever increments. The processing
    /// thread republishes whenever its seq differs from the last one it published.</summary>
    private long _sharedSeq;
    private int _sharedFrameCounter;
    private long _lastPacketTicks;
    private long _malformedLines;
    /// <summary>
    /// Written by the receive path and read by publishing and status.
    /// </summary>
    private string? _lastParseError;
    private long _ignoredIds;
    private long _unrecognizedPackets;
    private long _packetsReceived;

    /// <summary>
    /// Parse target for each datagram; only the receive path touches it outside CompileSignals.
    /// </summary>
    private TrackingFrame _rxFrame = new(0, 0);
    private long _procSeq;
    private int _procFrameCounter;
    private string? _publishedIssueKey;
    /// <summary>
    /// Set by CheckTimeout and cleared by compile and StopReceivingAsync.
    /// </summary>
    private bool _stale;
    private readonly List<string> _parseErrors = new();
}

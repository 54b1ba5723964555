using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Net.Sockets;
using Microsoft.Extensions.Logging;
using dalnebex.Connect.Config;
using dalnebex.Connect.Core;
using dalnebex.Connect.Workers;

namespace dalnebex.Connect.Protocols.Kuka;

/// <summary>
/// KONI-over-TCP worker: Connect connects as a TCP client to the KUKA controller and every cycle
/// exchanges one <c>1024</c>-byte request frame (packed Bool inputs) and one
/// <c>1144</c>-byte response frame (packed Bool outputs + six little-endian double axis values
/// at offset <c>1024</c>). Addresses are symbolic (<c>in1</c>/<c>out1</c>/<c>axis1</c>).
/// </summary>
public sealed class KukaWorker : WorkerBase
{
    internal const int RequestFrameSize = 1024;
    internal const int ResponseFrameSize = 1144;
    /// <summary>
    /// The six axis doubles take bytes 1024 to 1071. The response bytes after 1071 are never read.
    /// </summary>
    internal const int AxisOffset = 1024;

    private readonly InterfaceConfig _config;
    private readonly SignalStore _store;
    private readonly Microsoft.Extensions.Logging.ILogger<KukaWorker> _logger;

    private TcpClient? _client;
    private NetworkStream? _stream;
    private CancellationTokenSource? _ioCts;

    private readonly byte[] _request = new byte[RequestFrameSize];
    private readonly byte[] _response = new byte[ResponseFrameSize];
    private readonly double[] _axes = new double[6];

    // Compile output: every signal registered with the store, packed into the frame layout.
    private readonly bool[] _inBits = new bool[KukaAddressParser.MaxDigitalBits];
    private readonly Dictionary<string, int> _inByName = new(StringComparer.Ordinal);
    private readonly List<int> _inIndices = new();
    private readonly List<(string Name, int Index)> _outSignals = new();
    private readonly Dictionary<int, string> _axisSignals = new();
    private readonly ConcurrentDictionary<string, object> _pendingWrites = new();
    private readonly Dictionary<string, object?> _batch = new(StringComparer.Ordinal);
    private readonly Func<int, float> _axisAt;
    private bool _writeGateWarned;

    private long _cycles;

    protected override int ReconnectDelaySec => _config.ReconnectDelaySec;

    /// <summary>
    /// This is always at least 5 s longer than the TCP connect timeout in ConnectAsync, so that
    /// inner timeout reports first. With ConnectTimeoutMs 5000 the two are 10000 ms and 5000 ms.
    /// With 200 they are 6000 ms and 200 ms.
    /// </summary>
    protected override TimeSpan ConnectTimeout => TimeSpan.FromMilliseconds(Math.Max(1000, _config.Kuka?.ConnectTimeoutMs ?? 5000) + 5000);

    public override string WorkerName => "KUKA " + _config.Id;

    /// <summary>Writes need webToPlc enabled and a free write seat.</summary>
    internal bool ShouldWriteToPlc => _config.AllowWebToPlc && HasWriteSeat;

    public override object? StatusDetails =>
        _config.Kuka == null
            ? null
            : new { _config.Kuka.Host, _config.Kuka.Port, in_signals = _inByName.Count, out_signals = _outSignals.Count, axis_signals = _axisSignals.Count, cycles = Interlocked.Read(ref _cycles) };

    public KukaWorker(InterfaceConfig config, SignalStore store, Microsoft.Extensions.Logging.ILogger<KukaWorker> logger) : base(logger)
    {
        _config = config;
        _store = store;
        _logger = logger;
        // The delegate is built once here rather than per cycle, and it narrows each axis double
        // to float.
        _axisAt = i => (float)_axes[i];
    }

    protected override async Task ConnectAsync(CancellationToken ct)
    {
        KukaSettings settings = _config.Kuka ?? throw new Exception($"{WorkerName}: config.kuka missing.");
        if (string.IsNullOrWhiteSpace(settings.Host))
        {
            throw new Exception($"{WorkerName}: host missing.");
        }
        if (settings.Port is < 1 or > 65535)
        {
            throw new Exception($"{WorkerName}: port {settings.Port} out of range.");
        }
        // Compiling runs before the connect. Store registrations and signal issues therefore exist
        // even when the connect fails.
        CompileSignals(settings);

        _client = new TcpClient { NoDelay = true }; // KUKA cycles are tiny and rely on prompt delivery
        int timeoutMs = Math.Max(100, settings.ConnectTimeoutMs);
        using (CancellationTokenSource connectCts = CancellationTokenSource.CreateLinkedTokenSource(ct))
        {
            connectCts.CancelAfter(timeoutMs);
            try
            {
                await _client.ConnectAsync(settings.Host, settings.Port, connectCts.Token);
            }
            catch (OperationCanceledException) when (!ct.IsCancellationRequested)
            {
                throw new TimeoutException($"KUKA ({settings.Host}:{settings.Port}) connect timed out after {timeoutMs} ms.");
            }
            catch (SocketException e)
            {
                throw new Exception($"KUKA ({settings.Host}:{settings.Port}) TCP connect failed: {e.SocketErrorCode}." + " Check that the controller is reachable and the port is open.", e);
            }
        }
        _stream = _client.GetStream();
        _logger.LogInformation("{Worker} connected to {Host}:{Port}. inSignals={In} outSignals={Out} axisSignals={Axes}",
            WorkerName, settings.Host, settings.Port, _inByName.Count, _outSignals.Count, _axisSignals.Count);
    }

    internal void CompileSignalsForTest() => CompileSignals(_config.Kuka ?? new KukaSettings());

    internal int PendingWriteCount => _pendingWrites.Count;

    internal byte[] BuildRequestForTest()
    {
        FlushWrites();
        BuildRequest();
        return (byte[])_request.Clone();
    }

    /// <summary>Compiles the configured signals into the frame layout + registers them with the store.</summary>
    /// <remarks>
    /// Unparseable or out-of-range addresses are logged and excluded from the cycle so one bad row can't
    /// take the whole connection down. Digital input Bool signals are SignalSet targets: a <c>SignalSet</c>
    /// on one queues a packed-bit write that <see cref="BuildRequest"/>'s next cycle packs at that bit.
    /// </remarks>
    private void CompileSignals(KukaSettings settings)
    {
        _inByName.Clear();
        _inIndices.Clear();
        _outSignals.Clear();
        _axisSignals.Clear();
        _pendingWrites.Clear(); // fresh compile → fresh store subscriptions; stale writes must not survive a reconnect
        Array.Clear(_inBits);
        ClearStoreSubscriptions();
        // Zero or negative becomes 1, and anything above KukaAddressParser.MaxDigitalBits is
        // capped to it.
        int maxBits = Math.Clamp(settings.MaxDigitalSignals, 1, KukaAddressParser.MaxDigitalBits);

        List<SignalIssue> issues = new();
        HashSet<int> usedInBits = new();
        foreach (SignalConfig signal in _config.Signals)
        {
            if (!KukaAddressParser.TryParse(signal.ProtocolAddress, out KukaAddress addr, out string? parseError))
            {
                _logger.LogWarning("{Worker} signal '{Name}' skipped: {Err}", WorkerName, signal.Name, parseError);
                issues.Add(new SignalIssue(signal.Name, SignalIssueReason.InvalidAddress, parseError!));
                continue;
            }

            if (addr.Kind == KukaAddressKind.Axis)
            {
                // An out-of-range axis stays registered with the store and keeps its mapping; it
                // is only reported as an issue.
                _store.Register(signal.Name, addr.WireType, 0f, isStatus: false);
                _axisSignals[addr.Index] = signal.Name;
                if (addr.Number > KukaAddressParser.FrameAxisCount)
                {
                    issues.Add(new SignalIssue(signal.Name, SignalIssueReason.AddressOutOfRange, $"{addr.Normalized} — KONI carries only axis1–axis{KukaAddressParser.FrameAxisCount}."));
                }
                continue;
            }

            string? awType = SignalDirection.HasDirection(signal.Type) ? signal.Type : addr.WireType;
            if (!string.Equals(awType, addr.WireType, StringComparison.OrdinalIgnoreCase))
            {
                // A mismatched signal gets a store entry of its own type but is left out of the
                // frame.
                _store.Register(signal.Name, awType!, SignalValues.Default(awType!), isStatus: false);
                string msg = $"{addr.Normalized} is {addr.WireType} on the wire; AwType '{awType}' would be reliably truncated — configure Bool or leave it implicit.";
                _logger.LogWarning("{Worker} signal '{Name}' ({Msg})", WorkerName, signal.Name, msg);
                issues.Add(new SignalIssue(signal.Name, SignalIssueReason.TypeMismatch, msg));
                continue;
            }

            // Registration comes before the range check, so an address over maxBits still has a
            // store entry.
            _store.Register(signal.Name, awType!, false, isStatus: false); // Bool: SignalSet may write in / pass through out
            if (addr.Number > maxBits)
            {
                string msg = $"{addr.Normalized} exceeds maxDigitalSignals={maxBits} — raise kuka.maxDigitalSignals to include it.";
                _logger.LogWarning("{Worker} signal '{Name}' ({Msg})", WorkerName, signal.Name, msg);
                issues.Add(new SignalIssue(signal.Name, SignalIssueReason.AddressOutOfRange, msg));
                continue;
            }
            if (addr.Kind == KukaAddressKind.In)
            {
                // A duplicate bit is packed only once. Both names map to it, so whichever write is
                // flushed last sets the bit.
                if (!usedInBits.Add(addr.Index))
                {
                    issues.Add(new SignalIssue(signal.Name, SignalIssueReason.DuplicateAddress, $"Two configured signals map to {addr.Normalized}; the later value replaces the earlier each cycle."));
                }
                else
                {
                    _inIndices.Add(addr.Index);
                }
                _inByName[signal.Name] = addr.Index;
                string name = signal.Name;
                // The name is copied to a local for the closure. Each new value overwrites the
                // queued one, so only the latest write per signal is sent.
                StoreUnsubscribes.Add(_store.Subscribe(name, v => _pendingWrites[name] = v));
                if (_store.TryGetInitialWrite(name, out object? initial) && initial is not null)
                {
                    // TryAdd lets a value already queued by the subscription win over the initial
                    // write.
                    _pendingWrites.TryAdd(name, initial); // a startup write from any origin survives the connect-time compile
                }
            }
            else
            {
                _outSignals.Add((signal.Name, addr.Index));
            }
        }

        // The axis count is kept within 0 to FrameAxisCount.
        int axisCount = Math.Clamp(settings.AxisCount, 0, KukaAddressParser.FrameAxisCount);
        AxisSignals.RegisterDefaults(_store, _config.Id, axisCount, _axisSignals);
        SetSignalIssues(issues);
    }

    protected override async Task ProcessAsync(CancellationToken ct)
    {
        NetworkStream stream = _stream ?? throw new Exception($"{WorkerName}: not connected");
        int timeoutMs = Math.Max(100, _config.Kuka?.ConnectTimeoutMs ?? 5000);

        // Flushing before packing sends writes queued since the last cycle in this cycle's frame.
        FlushWrites();
        BuildRequest();
        _ioCts ??= CancellationTokenSource.CreateLinkedTokenSource(ct);
        // One linked source is reused across cycles. CancelAfter restarts the limit so it covers
        // both the write and the read.
        _ioCts.CancelAfter(timeoutMs);
        try
        {
            await stream.WriteAsync(_request, _ioCts.Token);
            // This waits for all 1144 bytes. A close before then ends as EndOfStreamException.
            await stream.ReadExactlyAsync(_response, _ioCts.Token);
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            throw new TimeoutException($"KUKA cycle timed out after {timeoutMs} ms.");
        }
        catch (EndOfStreamException e)
        {
            throw new IOException("KUKA controller closed the TCS link.", e);
        }
        // TryReset refuses once the source has been cancelled, for example after a timeout.
        if (!_ioCts.TryReset())
        {
            _ioCts.Dispose(); // reset refused: recreate on the next cycle
            _ioCts = null;
        }

        PublishResponse();

        Interlocked.Increment(ref _cycles);
        // The delay is at least 1 ms even when UpdateCycleMs is 0 or negative.
        await Task.Delay(Math.Max(1, _config.UpdateCycleMs), ct);
    }

    /// <summary>Packs the Bool inputs into the request's packed-bit block.</summary>
    private void BuildRequest()
    {
        Array.Clear(_request); // bits that went false must be blanked too
        // While the gate is closed every input goes out false. The bits stay false after it
        // reopens until new writes arrive.
        if (!ShouldWriteToPlc)
        {
            Array.Clear(_inBits);
        }
        // Only compiled input bits are packed. Mismatched or out-of-range signals never reach the
        // frame.
        foreach (int index in _inIndices)
        {
            if (_inBits[index])
            {
                BitPacker.SetBit(_request, index, true);
            }
        }
    }

    /// <summary>Unpacks the response's digital outputs and axis block into the store with one lock round.</summary>
    private void PublishResponse()
    {
        _batch.Clear();
        foreach ((string name, int index) in _outSignals)
        {
            _batch[name] = BitPacker.GetBit(_response, index);
        }
        if (_axisSignals.Count > 0)
        {
            for (int i = 0; i < _axes.Length; i++)
            {
                // Axis i is read from bytes 1024 + 8*i to 1031 + 8*i; the third axis sits at bytes
                // 1040 to 1047.
                _axes[i] = BinaryPrimitives.ReadDoubleLittleEndian(_response.AsSpan(AxisOffset + i * 8, 8));
            }
            AxisSignals.Publish(_batch, _axisSignals, _axes.Length, _axisAt);
        }
        // The store is not touched when there are no output or axis signals.
        if (_batch.Count > 0)
        {
            _store.SetMany(_batch);
        }
    }

    /// <summary>
    /// Commits queued SignalSet values into <see cref="_inBits"/> per signal. Writes fed while
    /// <see cref="ShouldWriteToPlc"/> is false are discarded so a stale value can't land when the gate reopens.
    /// </summary>
    private void FlushWrites()
    {
        if (_pendingWrites.IsEmpty)
        {
            return;
        }
        if (!ShouldWriteToPlc)
        {
            _pendingWrites.Clear();
            if (!_writeGateWarned) // steady-state warnings would flood the log at SignalSet poll rate
            {
                _writeGateWarned = true;
                _logger.LogWarning("{Worker} SignalSet write ignored: webToPlc is off or a TcpServer/Doing NC owns the robot's inputs.", WorkerName);
            }
            return;
        }
        // Keys is a snapshot, so a write queued during this loop waits for the next cycle.
        foreach (string name in _pendingWrites.Keys)
        {
            if (!HasWriteSeat)
            {
                // Entries not yet flushed stay queued.
                return; // the write seat was lost: stop writing immediately
            }
            // Queued names with no compiled input bit are removed and dropped.
            if (_pendingWrites.TryRemove(name, out object? value) && _inByName.TryGetValue(name, out int index))
            {
                bool bit;
                try
                {
                    // A value that cannot be coerced skips only that signal; the rest of the queue
                    // is still flushed.
                    bit = (bool)SignalValues.Coerce(value, "Bool")!; // Bool→Bool is identity; only mixed remote writes can throw
                }
                catch (Exception e) when (e is FormatException or InvalidCastException)
                {
                    _logger.LogDebug("{Worker} ignoring incompatible write for '{Name}': {Value}", WorkerName, name, value);
                    continue;
                }
                _inBits[index] = bit;
            }
        }
    }

    protected override Task DisconnectAsync()
    {
        ClearStoreSubscriptions();
        _pendingWrites.Clear(); // queued PLC writes must not outlive the session that earned them
        try
        {
            _stream?.Dispose();
        }
        catch
        {
            // link already gone
        }
        try
        {
            _client?.Dispose();
        }
        catch
        {
            // already closed
        }
        _stream = null;
        _client = null;
        _ioCts?.Dispose();
        _ioCts = null;
        ClearFault();
        return Task.CompletedTask;
    }
}

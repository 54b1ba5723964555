/*
 * Maps the configured signals to byte ranges in one UDP datagram and keeps two byte images: a send
 * image rebuilt from the store's write values, and a receive image filled by the receive thread
 * and decoded into the store by the worker thread. CompileSignals must run first, because it sizes
 * both images and resets the shared receive state. StoreDatagram and PublishReceived hand data
 * over through _sharedImage under _sync, and a sequence counter tells the worker whether a new
 * datagram arrived. Packet counters are updated with Interlocked and Volatile calls, so Status can
 * read them without taking the lock.
 */
using System.Collections.Concurrent;
using Microsoft.Extensions.Logging;
using dalnebex.Connect.Config;
using dalnebex.Connect.Core;

namespace dalnebex.Connect.Protocols.Udp;

/// <summary>
/// The raw UDP framing of the UDP worker: fixed byte layout (signals at byte addresses
/// in the datagram). The send image is rebuilt from the current write values at every
/// send tick.
/// </summary>
internal sealed class UdpRawFraming
{
    private readonly InterfaceConfig _config;
    private readonly SignalStore _store;
    private readonly ILogger<UdpWorker> _logger;
    /// <summary>
    /// Filled by the store subscriptions that CompileSignals registers, and emptied at the start of
    /// every RebuildSendImage.
    /// </summary>
    private readonly ConcurrentDictionary<string, object?> _pendingWrites;
    /// <summary>
    /// Receives the object that each _store.Subscribe call returns, so the owner of this framing
    /// keeps it.
    /// </summary>
    private readonly Action<Action> _subscribe;
    private readonly Action<SignalIssue> _setIssue;
    private readonly Action<string, string> _clearIssue;
    private string WorkerName => "UDP-" + _config.Id;

    private readonly List<Field> _send = [];
    private readonly List<Field> _receive = [];
    private bool _littleEndian = true;
    private int _sendLength;
    private int _receiveLength;
    private byte[] _txImage = [];
    /// <summary>
    /// Holds the offset and type of every send field. The send image is kept across recompiles only
    /// when both this key and the length are unchanged, so bytes already written stay in place.
    /// </summary>
    private string _txLayout = "";
    private byte[] _procImage = [];
    private readonly Dictionary<string, object?> _batch = new(StringComparer.Ordinal);
    /// <summary>
    /// Largest datagram length seen since the last PublishReceived. It is reset to 0 there, so each
    /// publish counts only datagrams that are new to it.
    /// </summary>
    private int _sharedCovered;
    private int _sharedLastLength;
    /// <summary>
    /// PublishReceived compares this counter with _procSeq. If they are equal, no datagram has
    /// arrived since the last publish.
    /// </summary>
    private long _sharedSeq;
    private long _procSeq;
    /// <summary>
    /// The datagram length for which DatagramTooShort issues were last set. The value -1 after a
    /// compile forces them to be checked again.
    /// </summary>
    private int _issueDatagramLength = -1;
    private readonly object _sync = new();

    // Per-datagram diagnostics (shared lock).
    private byte[] _sharedImage = [];
    private long _packetsSent;
    private long _packetsReceived;
    private long _shortDatagrams;
    private int _lastDatagramBytes = -1;
    private int _lastShortDatagramBytes = -1;

    public UdpRawFraming(
        InterfaceConfig config,
        SignalStore store,
        ILogger<UdpWorker> logger,
        ConcurrentDictionary<string, object?> pending,
        Action<Action> subscribe,
        Action<SignalIssue> setIssue,
        Action<string, string> clearIssue)
    {
        _config = config;
        _store = store;
        _logger = logger;
        _pendingWrites = pending;
        _subscribe = subscribe;
        _setIssue = setIssue;
        _clearIssue = clearIssue;
    }

    public int SendLength => _sendLength;
    public int ReceiveLength => _receiveLength;
    public int SendCount => _send.Count;
    public int ReceiveCount => _receive.Count;

    /// <summary>The send image of the last tick — valid until the next <see cref="RebuildSendImage"/>.</summary>
    public ReadOnlySpan<byte> SendImage => _txImage.AsSpan(0, _sendLength);

    /// <summary>Records one successful send (status counters).</summary>
    public void RecordSent() => Interlocked.Increment(ref _packetsSent);

    /// <summary>
    /// Each counter is read atomically, but the counters are not read together as one consistent
    /// set.
    /// </summary>
    public object Status(UdpSettings s, string remote, string lastSender) => new
    {
        s.LocalBindAddress, s.LocalPort, s.RemoteHost,
        s.RemotePort, Remote = remote, s.LittleEndian,
        SendLength = _sendLength, ReceiveLength = _receiveLength,
        SendSignals = _send.Count, ReceiveSignals = _receive.Count,
        PacketsSent = Interlocked.Read(ref _packetsSent), PacketsReceived = Interlocked.Read(ref _packetsReceived),
        ShortDatagrams = Interlocked.Read(ref _shortDatagrams), LastDatagramBytes = Volatile.Read(ref _lastDatagramBytes), LastShortDatagramBytes = Volatile.Read(ref _lastShortDatagramBytes),
        LastSender = lastSender,
    };

    /// <summary>Complete framing recompile from config — returns the mapping issues; images and register aligned.</summary>
    public IReadOnlyList<SignalIssue> CompileSignals(UdpSettings settings)
    {
        // A recompile replaces the whole mapping; fields from earlier configs are not kept.
        _send.Clear();
        _receive.Clear();
        _issueDatagramLength = -1;
        _littleEndian = settings.LittleEndian;
        var issues = new List<SignalIssue>();

        // Coverage: who claimed which byte, per direction.
        var sendCover = new Dictionary<int, string>();
        var receiveCover = new Dictionary<int, string>();
        foreach (var s in _config.Signals)
        {
            if (!UdpAddressParser.TryParse(s.ProtocolAddress, out var address, out var parseError))
            {
                // Register without an address mapping: counts into the type registry
                // but not into TX/RX coverage.
                var regType = Core.SignalDirection.HasDirection(s.Type) ? s.Type! : "BOOL";
                _store.Register(s.Name, regType, Core.SignalValues.Default(regType));
                _logger.LogWarning("Udp worker '{WorkerId}': signal '{SignalName}' has no valid address ({Error}) — not mapped",
                    WorkerName, s.Name, parseError);
                issues.Add(new SignalIssue(s.Name, SignalIssue.NotMapped, parseError!));
                continue;
            }

            // A type without a direction falls back to the address kind. For example, "12:REAL"
            // with no type gives "REAL", which is not a send type, so the field becomes a receive
            // field.
            var wireType = UdpAddressParser.EffectiveWireType(address, s.Type);
            _store.Register(s.Name, wireType, Core.SignalValues.Default(wireType));
            if (!UdpAddressParser.KindMatches(address, wireType))
            {
                var msg = $"Address '{address.Normalized}' type {UdpAddress.TypeName(address.Type)} "
                          + $"does not fit signal type '{wireType}'";
                _logger.LogWarning("Udp worker '{WorkerId}': signal '{SignalName}': {Message} — not mapped", WorkerName, s.Name, msg);
                issues.Add(new SignalIssue(s.Name, SignalIssue.TypeMismatch, msg));
                continue;
            }

            var isSend = UdpAddressParser.IsSend(wireType);
            var coverage = isSend ? sendCover : receiveCover;
            string? overlap = null;
            // Send and receive bytes are tracked apart, so the same offset in both directions does
            // not clash. Only the first earlier owner is reported, and the later signal takes over
            // the bytes. For example, A at 0:INT covers 0..3, and B at 2:BOOL reports A. Both
            // signals stay mapped.
            for (var b = address.Offset; b < address.End; b++)
            {
                if (overlap == null && coverage.TryGetValue(b, out var owner)) overlap = owner;
                coverage[b] = s.Name;
            }
            if (overlap != null)
            {
                issues.Add(new SignalIssue(s.Name, SignalIssue.OverlappingAddress,
                    $"Address '{address.Normalized}' overlaps with signal '{overlap}' (byte, type '{(isSend ? ":>" : ":<")}')"));
            }

            var field = new Field(s.Name, address);
            if (isSend)
            {
                _send.Add(field);
                var name = s.Name;
                // The subscription is made before the initial value is read. TryAdd then lets any
                // value the subscription already stored win over the initial one.
                _subscribe(_store.Subscribe(name, value => _pendingWrites[name] = value));
                // Subscription before the snapshot: changes from now on win, the startup value otherwise stays
                // the initial value until the first write.
                if (_store.TryGetInitialWrite(name, out var initial) && initial != null)
                    _pendingWrites.TryAdd(name, initial);
            }
            else _receive.Add(field);
        }

        // The lengths come from the highest End, gaps included. Fields 0:INT and 10:BOOL give 11
        // bytes.
        _sendLength = _send.Count == 0 ? 0 : _send.Max(f => f.Address.End);
        _receiveLength = _receive.Count == 0 ? 0 : _receive.Max(f => f.Address.End);

        var layoutKey = string.Join("|",
            _send.OrderBy(f => f.Address.Offset).ThenBy(f => (int)f.Address.Type)
                .Select(f => f.Address.Offset + ":" + (int)f.Address.Type));

        if (_txImage.Length != _sendLength || layoutKey != _txLayout)
            _txImage = new byte[_sendLength];
        _txLayout = layoutKey;
        // The receive images are always reallocated. The shared one is reset under the lock,
        // because StoreDatagram may be running on the receive thread at the same time.
        _procImage = new byte[_receiveLength];
        lock (_sync)
        {
            _sharedImage = new byte[_receiveLength];
            _sharedCovered = 0;
            _sharedLastLength = -1;
            _sharedSeq = 0;
        }
        _procSeq = 0;

        return issues;
    }

    /// <summary>At every send tick: shows the effective write values in the send image.</summary>
    public void RebuildSendImage()
    {
        if (!_pendingWrites.IsEmpty)
            _pendingWrites.Clear();

        foreach (var f in _send)
        {
            // A field with no write value keeps its earlier bytes, which are zero in a fresh
            // image.
            if (!_store.TryGetInitialWrite(f.Name, out var value) || value == null) continue;
            var address = f.Address;
            // If coercion fails, a ValueMismatch issue is set and the field's bytes are left as
            // they were.
            if (!UdpCodec.TryCoerce(value, address, out var typed, out var error))
            {
                _setIssue(new SignalIssue(f.Name, SignalIssue.ValueMismatch,
                    $"Address '{address.Normalized}': {error}"));
                continue;
            }

            _clearIssue(f.Name, SignalIssue.ValueMismatch);
            UdpCodec.Write(_txImage, address, typed, _littleEndian);
        }
    }

    /// <summary>
    /// Takes over the received datagram atomically (image + serial + length) — called
    /// from the receive thread, no parsing there.
    /// </summary>
    public void StoreDatagram(ReadOnlySpan<byte> datagram)
    {
        var length = datagram.Length;
        lock (_sync)
        {
            // The datagram takes its place in the shared image; coverage tracked so a
            // datagram too short for all fields is detectable.
            var copyLen = Math.Min(length, _sharedImage.Length);
            if (copyLen > 0) datagram[..copyLen].CopyTo(_sharedImage);
            if (length > _sharedCovered) _sharedCovered = length;
            _sharedLastLength = length;
            _sharedSeq++;
        }
        Interlocked.Increment(ref _packetsReceived);
        Volatile.Write(ref _lastDatagramBytes, length);
        // Compared with _receiveLength, which is read without the lock.
        if (length < _receiveLength)
        {
            Interlocked.Increment(ref _shortDatagrams);
            Volatile.Write(ref _lastShortDatagramBytes, length);
        }
    }

    /// <summary>
    /// Publishes a newly received datagram into the signal store (only fields covered by it) —
    /// part of the worker thread.
    /// </summary>
    public void PublishReceived()
    {
        int covered;
        int lastLength;
        lock (_sync)
        {
            if (_sharedSeq == _procSeq) return;
            _procSeq = _sharedSeq;
            // The image is copied while the lock is held, so decoding below works on a stable copy
            // and the receive thread is never blocked by it.
            _sharedImage.AsSpan().CopyTo(_procImage);
            covered = _sharedCovered;
            lastLength = _sharedLastLength;
            _sharedCovered = 0;
        }

        _batch.Clear();
        // Only fields that lie fully inside the covered length are decoded. With 6 covered bytes,
        // a field at 4:INT (End 8) is skipped and keeps its store value.
        foreach (var f in _receive)
            if (f.Address.End <= covered)
                _batch[f.Name] = UdpCodec.Read(_procImage, f.Address, _littleEndian);
        if (_batch.Count > 0) _store.SetMany(_batch);

        // Issues are checked again only when the latest datagram length changes. They use that
        // last length, not the largest covered length.
        if (lastLength == _issueDatagramLength) return;
        _issueDatagramLength = lastLength;

        foreach (var f in _receive)
        {
            // A field that now fits has its DatagramTooShort issue cleared, so issues follow the
            // datagram length both ways.
            if (f.Address.End <= lastLength) { _clearIssue(f.Name, SignalIssue.DatagramTooShort); continue; }
            _setIssue(new SignalIssue(f.Name, SignalIssue.DatagramTooShort,
                $"The received datagram has {lastLength} byte, address '{f.Address.Normalized}' (bytes {f.Address.Offset}..{f.Address.End - 1}) lies beyond it"
                + $" (layout needs {_receiveLength} bytes)"));
        }
    }

    /// <summary>
    /// Pairs a signal name with its parsed address; it is used for both the send list and the
    /// receive list.
    /// </summary>
    private readonly record struct Field(string Name, UdpAddress Address);
}

/// <summary>
/// Pairs a signal name with its parsed address and whether it is sent.
/// </summary>
internal sealed record UdpSymbol(string Name, UdpAddress Address, bool IsSend);

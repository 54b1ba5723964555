/*
 * Maps configured NVL lists onto signals of a SignalStore and moves their bytes over UDP in both
 * directions. The constructor validates the settings, builds state for each list, checks every
 * signal address, collects compile issues and hooks send signals into a shared pending table.
 * Outbound, FlushWrites encodes pending values into send images, and SendDue frames due images as
 * telegrams made of a 20-byte header plus one segment each. Inbound, HandleDatagram feeds a
 * reassembler under the list's lock. PublishReceivedAndHealth copies finished images out, decodes
 * changed fields, pushes them to the store and maintains issues and the stale summary, while
 * Status reports counters in one fixed shape.
 */
using System.Collections.Concurrent;
using dalnebex.Connect.Config;
using dalnebex.Connect.Core;

namespace dalnebex.Connect.Protocols.Udp.Nvl;

/// <summary>
/// NVL layer of the shared UDP socket: decodes received telegrams into signals and
/// poll-and-send encodes configured send signals. Pure transport — the
/// <c>UdpProtocol</c> drives it off its poll loop and owns socket lifetime and issue
/// strings. Compiled against the signal store before the socket opens so NVL-only
/// problems surface early.
/// </summary>
internal sealed class NvlFraming
{
    private readonly UdpSettings _settings;
    private readonly SignalStore _store;
    private readonly System.TimeProvider _time;
    /// <summary>
    /// Issue callbacks receive SignalIssue records; _clearIssue takes a signal name and an issue
    /// kind and is the counterpart used once a condition ends.
    /// </summary>
    private readonly System.Action<SignalIssue> _issue;
    private readonly System.Action<string, string> _clearIssue;
    /// <summary>
    /// Receives the aggregated stale summary text, or null once nothing is stale any more.
    /// </summary>
    private readonly System.Action<string> _stale;
    private readonly System.Action<int> _warnForeignList;

    private sealed class Field
    {
        public readonly string Name;
        public readonly NvlAddress Address;
        /// <summary>
        /// Set while the current bytes of this field could not be read; the field is then left out
        /// of store updates until a read succeeds again.
        /// </summary>
        public bool OutOfRange;
        /// <summary>
        /// Last successfully decoded value; null means the field has never decoded, which forces a
        /// read on the next complete image.
        /// </summary>
        public object? Value;

        public Field(string name, NvlAddress address)
        {
            Name = name;
            Address = address;
        }
    }

    private sealed class ListState
    {
        public readonly NvlListConfig Config;
        public readonly bool IsSend;
        public readonly List<Field> Fields = new();
        public readonly List<string> SignalNames = new();
        /// <summary>
        /// Segments come from NvlSegmenter.Pack; each one is sent as a separate telegram, and
        /// receive lists reassemble them.
        /// </summary>
        public IReadOnlyList<NvlSegment> Segments = Array.Empty<NvlSegment>();

        // Decoded values of a received list, pushed to the store in one call per list.
        // Owned by the UDP protocol's poll thread.
        public readonly Dictionary<string, object> Batch = new(StringComparer.Ordinal);

        // A send list's image carries over a reload when its layout is unchanged.
        public string Layout = string.Empty;
        public readonly object Sync = new();
        public NvlReassembler Reassembler;
        /// <summary>
        /// For receive lists, Ready is filled by the reassembler under Sync, Image is the poll
        /// thread's copy of it, and Decoded holds the bytes last decoded so unchanged fields can be
        /// skipped. For send lists, only Image and Telegram are used.
        /// </summary>
        public byte[] Image;
        public byte[] Ready;
        public byte[] Decoded;
        public byte[] Telegram;
        /// <summary>
        /// Sequence counts complete images under Sync; the poll thread compares it with
        /// ProcessedSequence to see whether a new image waits. ProcessedSequence stays 0 until the
        /// first image is taken, which the stale summary reads as "nothing received".
        /// </summary>
        public long Sequence;
        public long ProcessedSequence;
        public long Sent;
        public long Received;
        public long CompleteImages;
        public long LayoutMismatches;
        public ushort NextCounter = 1;
        public ushort LastCounter;
        public long LastSend;
        public long LastComplete;
        public bool HasComplete;
        public bool Stale;
        public bool Dirty;
        /// <summary>
        /// Starts true and is set again by Connected and by stale recovery; SendDue sends a list
        /// with Resync set regardless of interval or change.
        /// </summary>
        public bool Resync = true;
        /// <summary>
        /// Mismatch is written under Sync by the receive path, and PublishedMismatch is what issues
        /// were last raised for, so issues change only when the two differ.
        /// </summary>
        public NvlLayoutMismatch? Mismatch;
        public NvlLayoutMismatch? PublishedMismatch;
        /// <summary>
        /// Checksum flags once a received header has flag bit 2 set; the issue it causes is raised
        /// once and never cleared.
        /// </summary>
        public bool Checksum;
        public bool PublishedChecksum;

        public ListState(NvlListConfig config)
        {
            Config = config;
            IsSend = config.Direction == NvlListDirection.Send;
            Reassembler = default!;
            Image = Array.Empty<byte>();
            Ready = Array.Empty<byte>();
            Decoded = Array.Empty<byte>();
            Telegram = Array.Empty<byte>();
        }
    }

    private readonly Dictionary<int, ListState> _byId = new();
    private readonly List<ListState> _lists = new();

    public IReadOnlyList<SignalIssue> CompileIssues { get; }

    // Off-configuration traffic counters: incremented on the receive path (see
    // HandleDatagram) and read by the status snapshot.
    private long _connectTime;
    private long _invalidDatagrams;
    private long _foreignTelegrams;
    private long _ownEcho;
    /// <summary>
    /// Room for eight distinct unconfigured list ids; entries are written before _foreignListCount
    /// is raised, so readers that load the count first see only filled slots.
    /// </summary>
    private readonly int[] _foreignListIds = new int[8];
    private readonly long[] _foreignListTelegrams = new long[8];
    private int _foreignListCount;
    private int _publishedForeignListCount;
    private string? _foreignHint;

    // One stale summary per protocol instance.
    private string? _aggregate;

    // Send-socket state: written by whichever thread transmits, read for the status.
    private volatile bool _sendBlocked;

    // Last send failure reported by the protocol; the poll thread publishes it on change.
    private string? _sendFailure;
    private string? _publishedSendFailure;

    public NvlFraming(InterfaceConfig config, SignalStore store, System.TimeProvider time,
        System.Action<SignalIssue> issue, System.Action<string, string> clearIssue,
        System.Action<string> stale, System.Action<int> warnForeignList, System.Action<System.Action> subscribe,
        ConcurrentDictionary<string, object?> pending, NvlFraming? previous)
    {
        _settings = config.Udp;
        _store = store;
        _time = time;
        _issue = issue;
        _clearIssue = clearIssue;
        _stale = stale;
        _warnForeignList = warnForeignList;
        Validate(_settings);

        var issues = new List<SignalIssue>();
        foreach (var list in _settings.NvlLists)
        {
            // Build every list first so the signal loop below can resolve list ids through _byId.
            var state = new ListState(list) { Segments = NvlSegmenter.Pack(list.ItemSizes, list.Pack) };
            _lists.Add(state);
            _byId.Add(list.ListId, state);
        }

        // Signal byte ownership: one offset never carries two signals. Unparseable addresses
        // are not owners; they already carry their own issue.
        var owners = new Dictionary<(int ListId, int Offset), string>();
        foreach (var signal in config.Signals)
        {
            // Unparseable addresses still register the signal, with its own type when it names a
            // direction and "Real" otherwise, so the name exists in the store alongside its
            // Unusable issue.
            if (!NvlAddressParser.TryParse(signal.ProtocolAddress, out var normalized, out var error))
            {
                var fallback = SignalDirection.HasDirection(signal.Type) ? signal.Type : "Real";
                store.Register(signal.Name, fallback, SignalValues.Default(fallback), false);
                issues.Add(new SignalIssue(signal.Name, SignalValues.Unusable, error!));
                continue;
            }

            // The signal is registered with the address's effective wire type.
            var effectiveType = NvlAddressParser.EffectiveWireType(normalized, signal.Type);
            store.Register(signal.Name, effectiveType, SignalValues.Default(effectiveType), false);
            if (!_byId.TryGetValue(normalized.ListId, out var fieldList))
            {
                issues.Add(new SignalIssue(signal.Name, "UnknownList",
                    $"NVL list {normalized.ListId} is not configured on this UDP interface."));
                continue;
            }

            // The name is recorded before the bounds, direction and type checks, so layout and
            // checksum issues for the list still reach signals that later fail those checks.
            fieldList.SignalNames.Add(signal.Name);
            if (normalized.End > fieldList.Config.TotalBytes)
            {
                issues.Add(new SignalIssue(signal.Name, "OutOfBounds",
                    $"{normalized.Normalized} ends at byte {normalized.End} past NVL list {fieldList.Config.TotalBytes}."));
                continue;
            }

            if (NvlAddressParser.IsSend(effectiveType) != (fieldList.Config.Direction == NvlListDirection.Send))
            {
                issues.Add(new SignalIssue(signal.Name, "DirectionMismatch",
                    $"{normalized.Normalized} expects {effectiveType} but the list direction is {fieldList.Config.Direction}."));
                continue;
            }

            if (!NvlAddressParser.KindMatches(normalized, effectiveType))
            {
                issues.Add(new SignalIssue(signal.Name, "TypeMismatch",
                    $"{normalized.Normalized} is {normalized.TypeName} but signal type is {effectiveType}."));
                continue;
            }

            string? owner = null;
            // Every byte of the field is claimed; the first earlier owner found is reported. The
            // map then holds the latest name, and an overlapping field is still added, unlike the
            // failures above.
            for (var o = normalized.Offset; o < normalized.End; o++)
            {
                if (owners.TryGetValue((normalized.ListId, o), out var at) && owner is null)
                    owner = at;
                owners[(normalized.ListId, o)] = signal.Name;
            }

            if (owner is not null)
                issues.Add(new SignalIssue(signal.Name, "Overlap",
                    $"{normalized.Normalized} overlaps bytes already used by {owner}."));

            fieldList.Fields.Add(new Field(signal.Name, normalized));
        }

        // Send lists get one telegram buffer (header plus largest segment); receive lists
        // get their reassembly buffers.
        foreach (var state in _lists)
        {
            var list = state.Config;
            state.Batch.EnsureCapacity(state.Fields.Count);
            // Layout is a canonical text such as "0:INT; 2:REAL" sorted by offset and type name,
            // independent of signal names or configuration order.
            state.Layout = string.Join("; ", state.Fields
                .OrderBy(f => f.Address.Offset).ThenBy(f => f.Address.TypeName, StringComparer.Ordinal)
                .Select(f => $"{f.Address.Offset}:{f.Address.TypeName}"));
            if (state.IsSend)
            {
                // A send image from the previous instance is reused only if that list was also a
                // send list with the same size and layout, so values already encoded survive a
                // reload.
                state.Image = previous is not null && previous._byId.TryGetValue(list.ListId, out var before)
                              && before.IsSend && before.Image.Length == list.TotalBytes && before.Layout == state.Layout
                    ? before.Image : new byte[list.TotalBytes];
                // 276 bytes is the 20-byte header plus 256 payload bytes.
                state.Telegram = new byte[276];
            }
            else
            {
                state.Image = new byte[list.TotalBytes];
                state.Ready = new byte[list.TotalBytes];
                state.Decoded = new byte[list.TotalBytes];
                // The reassembler writes complete images into Ready; Image and Decoded are handled
                // by the poll thread.
                state.Reassembler = new NvlReassembler(list.TotalBytes, state.Segments);
            }
        }

        // Send signals queue their changes in the pending table; initial writes are seeded
        // only where nothing is queued yet.
        foreach (var sendState in _lists.Where(l => l.IsSend))
        {
            foreach (var field in sendState.Fields)
            {
                var name = field.Name;
                // Each later store change of a send signal overwrites its pending entry; the
                // action returned by store.Subscribe is handed to the subscribe callback.
                subscribe(store.Subscribe(name, value => pending[name] = value));
                // TryAdd keeps a value already queued, so a pending change is not replaced by the
                // initial write.
                if (store.TryGetInitialWrite(name, out var initial) && initial is not null)
                    pending.TryAdd(name, initial);
            }
        }

        CompileIssues = issues;
        // Starts the timeout baseline and marks every list for resync before the socket is used.
        Connected();
    }

    public static void Validate(UdpSettings settings)
    {
        if (settings.NvlLists is null || settings.NvlLists.Count == 0)
            throw new ArgumentException("NVL interface needs at least one NVL list.");
        var ids = new HashSet<int>();
        foreach (var list in settings.NvlLists)
        {
            var context = $"NVL list {list.ListId} (“{list.Name}”)";
            // Ranges follow the header fields: ids and total sizes must fit in 16 bits.
            if (list.ListId is < 0 or > 0xFFFF) throw new ArgumentException(context + " list id must be 0..65535 (NVLHeader.ListID).");
            if (!ids.Add(list.ListId)) throw new ArgumentException(context + " appears twice.");
            if (list.TotalBytes is <= 0 or > 0xFFFF) throw new ArgumentException(context + " total size must be 1..65535 bytes (NVLHeader.NVLLength).");
            if (list.ItemSizes is null) throw new ArgumentException(context + " needs item sizes.");
            long sum = 0;
            foreach (var size in list.ItemSizes)
            {
                if (size is <= 0 or > 256) throw new ArgumentException(context + " item sizes must be 1..256 bytes.");
                sum += size;
            }

            // Example: item sizes 4, 2 and 2 sum to 8, so TotalBytes 8 passes and TotalBytes 10
            // throws with "sum to 8".
            if (sum != list.TotalBytes) throw new ArgumentException($"{context} is configured with {list.TotalBytes} bytes but item sizes sum to {sum}");
            if (list.IntervalMs < 0 || list.MinGapMs < 0 || list.TimeoutMs < 0) throw new ArgumentException(context + " intervals and timeout cannot be negative.");
            // A send list with neither an interval nor OnChange would never become due in SendDue
            // except on resync.
            if (list.Direction == NvlListDirection.Send && list.IntervalMs == 0 && !list.OnChange)
                throw new ArgumentException(context + " sends nothing: set IntervalMs or OnChange.");
        }
    }

    /// <summary>
    /// Socket just opened: reset the timeout baseline and resend every send list.
    /// </summary>
    public void Connected()
    {
        // Before a list has a complete image, its timeout is measured from this moment.
        _connectTime = _time.GetTimestamp();
        foreach (var state in _lists) state.Resync = true;
    }

    /// <summary>
    /// Only stored here; PublishReceivedAndHealth publishes it into the stale summary on change,
    /// and Status reports it.
    /// </summary>
    public void SetSendFailure(string reason) => _sendFailure = reason;

    /// <summary>
    /// Re-seeds the outbound pending table with the initial values of all send signals
    /// and returns how many were seeded.
    /// </summary>
    public int SeedWrites(ConcurrentDictionary<string, object?> pending)
    {
        var count = 0;
        foreach (var state in _lists)
        {
            if (!state.IsSend) continue;
            foreach (var field in state.Fields)
            {
                if (_store.TryGetInitialWrite(field.Name, out var initial) && initial is not null)
                {
                    // Unlike the constructor, this overwrites anything already queued with the
                    // initial value.
                    pending[field.Name] = initial;
                    count++;
                }
            }
        }

        return count;
    }

    /// <summary>
    /// Encodes queued outbound values into the send images; a list whose bytes changed
    /// is marked dirty.
    /// </summary>
    public void FlushWrites(ConcurrentDictionary<string, object?> pending)
    {
        // Skips the stackalloc and the list walk when nothing is queued.
        if (pending.IsEmpty) return;
        // Scratch space for one encoded field; each field is encoded at offset 0 of it and then
        // compared with its slot in the image.
        Span<byte> buffer = stackalloc byte[512];
        foreach (var state in _lists)
        {
            if (!state.IsSend) continue;
            foreach (var field in state.Fields)
            {
                // Only names of fields on send lists are removed, so other entries remain in
                // pending.
                if (!pending.TryRemove(field.Name, out var value)) continue;
                // A value that cannot be coerced is dropped from pending and raises InvalidValue;
                // the image keeps its previous bytes.
                if (!NvlTypes.TryCoerce(value, field.Address, out var coerced, out var reason))
                {
                    _issue(new SignalIssue(field.Name, "InvalidValue",
                        $"{field.Address.Normalized} expects {reason}."));
                    continue;
                }

                _clearIssue(field.Name, "InvalidValue");
                var encoded = buffer.Slice(0, field.Address.Size);
                var writeAt = field.Address with { Offset = 0 };
                NvlTypes.Write(encoded, writeAt, coerced, _settings.NvlStringEncoding);
                var destination = state.Image.AsSpan(field.Address.Offset, field.Address.Size);
                // Identical bytes leave Dirty unchanged, so an on-change send is not triggered by
                // rewriting the same value.
                if (destination.SequenceEqual(encoded)) continue;
                encoded.CopyTo(destination);
                state.Dirty = true;
            }
        }
    }

    /// <summary>
    /// Receive path: sorts a datagram into invalid, foreign, own echo or a configured
    /// receive list, whose reassembler publishes complete images as a snapshot.
    /// </summary>
    public void HandleDatagram(ReadOnlySpan<byte> datagram)
    {
        if (!NvlHeader.TryRead(datagram, out var header))
        {
            Interlocked.Increment(ref _invalidDatagrams);
            return;
        }

        // A well-formed telegram for a list id not configured here is counted per id.
        if (!_byId.TryGetValue(header.Index, out var state))
        {
            TrackForeignList(header.Index);
            return;
        }

        // A telegram carrying one of this instance's send list ids is counted as an own echo and
        // never decoded.
        if (state.IsSend)
        {
            Interlocked.Increment(ref _ownEcho);
            return;
        }

        // Sync keeps the reassembler, Ready and counters consistent with PublishReceivedAndHealth
        // and Status on other threads.
        lock (state.Sync)
        {
            state.Received++;
            state.LastCounter = header.Counter;
            if ((header.Flags & 2) != 0) state.Checksum = true;
            // The payload is the bytes from offset 20 up to the header's length; Accept returns
            // true when it has written a complete image into Ready.
            if (state.Reassembler.Accept(header, datagram.Slice(20, header.Length - 20), state.Ready, out var mismatch))
            {
                state.Sequence++;
                state.CompleteImages++;
                state.LastComplete = _time.GetTimestamp();
                state.HasComplete = true;
                // A stored mismatch is cleared only by an image completed without one; a mismatch
                // reported in the same call is set again below.
                if (state.Reassembler.CompletedWithoutMismatch) state.Mismatch = null;
            }

            if (mismatch.HasValue)
            {
                state.LayoutMismatches++;
                state.Mismatch = mismatch;
            }
        }
    }

    private void TrackForeignList(int id)
    {
        Interlocked.Increment(ref _foreignTelegrams);
        // Linear search over at most eight known ids.
        var count = _foreignListCount;
        for (var i = 0; i < count; i++)
            if (_foreignListIds[i] == id) { Interlocked.Increment(ref _foreignListTelegrams[i]); return; }
        // Past capacity, telegrams still count in the interface-wide total only.
        if (count == _foreignListIds.Length) return;
        _foreignListIds[count] = id;
        // The first telegram of a new id is counted as 1 here rather than by an increment.
        Interlocked.Exchange(ref _foreignListTelegrams[count], 1L);
        // The count is raised last, after the id and its counter are in place.
        Volatile.Write(ref _foreignListCount, count + 1);
    }

    private bool PublishForeignLists()
    {
        var count = Volatile.Read(ref _foreignListCount);
        // Returns false when no new foreign id appeared, so no summary is rebuilt.
        if (count == _publishedForeignListCount) return false;
        while (_publishedForeignListCount < count)
        {
            // Each newly seen id is warned about once, in the order it was recorded.
            _warnForeignList(_foreignListIds[_publishedForeignListCount]);
            _publishedForeignListCount++;
        }

        // Example: ids 7 and 9 give "list 7 is not configured here, list 9 is not configured
        // here".
        _foreignHint = string.Join(", ", _foreignListIds.Take(count).Select(id => $"list {id} is not configured here"));
        return true;
    }

    /// <summary>
    /// Receive-complete images become signal updates here, on the poll thread: callbacks
    /// and issue state stay single-threaded while receivers publish snapshots only.
    /// </summary>
    public void PublishReceivedAndHealth()
    {
        var now = _time.GetTimestamp();
        var changed = PublishForeignLists();
        // A changed send failure forces the summary to be rebuilt.
        if (_sendFailure != _publishedSendFailure)
        {
            _publishedSendFailure = _sendFailure;
            changed = true;
        }

        var timedOut = false;
        foreach (var state in _lists)
        {
            if (state.IsSend) continue;
            bool dirty;
            bool timeout;
            NvlLayoutMismatch? mismatch;
            bool checksum;
            lock (state.Sync)
            {
                // A new image arrived when Sequence moved past ProcessedSequence; copying Ready
                // into Image under the lock gives the decode below a stable image while the
                // receiver keeps filling Ready.
                dirty = state.Sequence != state.ProcessedSequence;
                if (dirty)
                {
                    // First complete image with a foreign-list hint pending: refresh the summary.
                    if (state.ProcessedSequence == 0 && _foreignHint is not null) changed = true;
                    state.Ready.CopyTo(state.Image, 0);
                    state.ProcessedSequence = state.Sequence;
                }

                mismatch = state.Mismatch;
                checksum = state.Checksum;
                // Example: with TimeoutMs 500 and the last complete image 600 ms ago, the list
                // times out; TimeoutMs 0 never times out.
                timeout = state.Config.TimeoutMs > 0
                          && _time.GetElapsedTime(state.HasComplete ? state.LastComplete : _connectTime, now).TotalMilliseconds
                          >= state.Config.TimeoutMs;
                // A fresh image on a list that was stale and is no longer timed out counts as
                // recovery.
                if (dirty && state.Stale && !timeout) timedOut = true;
            }

            // Issues change only when the mismatch differs from the one last published; null
            // clears LayoutMismatch for every signal of the list.
            if (mismatch != state.PublishedMismatch)
            {
                var issue = mismatch is null ? null : $"NVL list {state.Config.ListId} (“{state.Config.Name}”): {mismatch}";
                foreach (var name in state.SignalNames)
                {
                    if (issue is null) _clearIssue(name, SignalValues.LayoutMismatch);
                    else _issue(new SignalIssue(name, SignalValues.LayoutMismatch, issue));
                }

                state.PublishedMismatch = mismatch;
            }

            if (checksum && !state.PublishedChecksum)
            {
                var issue = $"NVL list {state.Config.ListId} (“{state.Config.Name}”) carries a checksum; not verified by this release.";
                foreach (var name in state.SignalNames) _issue(new SignalIssue(name, SignalValues.ChecksumPresent, issue));
                state.PublishedChecksum = true;
            }

            // Stale changes in either direction trigger a rebuild of the summary.
            if (state.Stale != timeout)
            {
                state.Stale = timeout;
                changed = true;
            }

            if (!dirty) continue;
            // The batch carries every field with a good value, not only the fields that changed.
            state.Batch.Clear();
            foreach (var field in state.Fields)
            {
                var address = field.Address;
                // Only fields whose bytes changed (or that never decoded) are read again.
                if (field.Value is null
                    || !state.Image.AsSpan(address.Offset, address.Size).SequenceEqual(state.Decoded.AsSpan(address.Offset, address.Size)))
                {
                    // A failed read raises OutOfRange once and skips the field; field.Value keeps
                    // the last good value but is left out of the batch while OutOfRange is set.
                    if (!NvlTypes.TryRead(state.Image, address, _settings.NvlStringEncoding, out var value))
                    {
                        if (!field.OutOfRange)
                            _issue(new SignalIssue(field.Name, SignalValues.OutOfRange,
                                $"{address.Normalized} is not UTF-8."));
                        field.OutOfRange = true;
                        continue; // withheld: the last good value stays
                    }

                    field.Value = value;
                    if (field.OutOfRange) _clearIssue(field.Name, SignalValues.OutOfRange);
                    field.OutOfRange = false;
                }

                if (!field.OutOfRange && field.Value is not null) state.Batch[field.Name] = field.Value;
            }

            // Decoded now matches Image, so the next image decodes only fields whose bytes differ.
            state.Image.CopyTo(state.Decoded, 0);
            if (state.Batch.Count > 0) _store.SetMany(state.Batch);
        }

        // A receive list that recovered from stale resends every send list.
        if (timedOut)
            foreach (var list in _lists)
                if (list.IsSend) list.Resync = true;

        if (changed)
        {
            // Only received lists summarize: stale ones, and never-received ones while foreign
            // lists are seen.
            var parts = string.Join(", ", _lists.Where(l => !l.IsSend && (l.Stale || (_foreignHint is not null && l.ProcessedSequence == 0)))
                .Select(l => $"list {l.Config.ListId} (“{l.Config.Name}”): " + (l.ProcessedSequence == 0
                    ? "nothing received"
                    : $"no telegram for {l.Config.TimeoutMs} ms")));
            // The foreign hint is appended only next to a list entry; a send failure alone still
            // produces a summary.
            if (parts.Length > 0 && _foreignHint is not null) parts += ", " + _foreignHint;
            if (_publishedSendFailure is not null)
                parts += (parts.Length == 0 ? string.Empty : ", ") + "NVL send failed: " + _publishedSendFailure;
            var aggregate = parts.Length == 0 ? null : $"Received UDP I/O stale: {parts}";
            // The callback runs only when the text differs from the last one passed, and receives
            // null once nothing remains.
            if (aggregate != _aggregate)
            {
                _aggregate = aggregate;
                _stale(aggregate!);
            }
        }
    }

    /// <summary>
    /// Poll-and-send: each send list that needs a resync, whose interval elapsed, or whose
    /// change waited the minimum gap is sent as all its segments; a failed send leaves the
    /// list's counters and clocks untouched so it is retried on the next poll.
    /// </summary>
    public void SendDue(NvlSend send)
    {
        var now = _time.GetTimestamp();
        foreach (var state in _lists)
        {
            var list = state.Config;
            if (!state.IsSend) continue;
            // sinceSend drives both triggers; the interval counts from the last complete send of
            // the list.
            var sinceSend = _time.GetElapsedTime(state.LastSend, now).TotalMilliseconds;
            var dueInterval = list.IntervalMs > 0 && sinceSend >= list.IntervalMs;
            // Changes wait the minimum gap between telegrams.
            var dueChange = list.OnChange && state.Dirty && sinceSend >= list.MinGapMs;
            if (!state.Resync && !dueInterval && !dueChange) continue;

            // All segments of one send share the same counter.
            var counter = state.NextCounter;
            var sentAll = true;
            for (var segment = 0; segment < state.Segments.Count; segment++)
            {
                var part = state.Segments[segment];
                // Example: a 100-byte segment gives a 120-byte telegram, the header's length field
                // included.
                var framing = 20 + part.Length;
                new NvlHeader(
                    (ushort)list.ListId,
                    part.SubIndex,
                    part.Items,
                    (ushort)framing,
                    counter,
                    0,
                    0,
                    0u).Write(state.Telegram);

                // The payload goes right after the 20-byte header; only framing bytes of the
                // buffer are sent.
                state.Image.AsSpan(part.Offset, part.Length).CopyTo(state.Telegram.AsSpan(20));

                // On a failed send the method returns at once, so later send lists wait for the
                // next poll; segments already sent stay counted in Sent.
                if (!send(state.Telegram.AsSpan(0, framing)))
                {
                    sentAll = false;
                    break;
                }

                Interlocked.Increment(ref state.Sent);
            }

            // Reflects the most recently attempted list only.
            _sendBlocked = !sentAll;
            if (!sentAll) return; // all-or-none per list, retried next poll

            state.LastCounter = counter;
            // The counter wraps, so 65535 is followed by 0.
            state.NextCounter = unchecked((ushort)(counter + 1));
            state.LastSend = now;
            state.Resync = false;
            // State is updated only after all segments went out, so a failed list stays due with
            // its counter unchanged.
            state.Dirty = false;
        }
    }

    /// <summary>
    /// Continuity restart after live reconfiguration: lists keep counting where they left off.
    /// </summary>
    public void SetCounter(int listId, ushort next) => _byId[listId].NextCounter = next;

    /// <summary>
    /// Status before the framing is compiled.
    /// </summary>
    public static object UncompiledStatus(UdpSettings settings, string? remote, string? lastSender)
        => new
        {
            Framing = settings.Framing.ToString(),
            settings.LocalBindAddress,
            settings.LocalPort,
            settings.RemoteHost,
            settings.RemotePort,
            Remote = remote,
            StringEncoding = settings.NvlStringEncoding.ToString(),
            SendBlocked = false,
            SendFailure = (string?)null,
            InvalidDatagrams = 0L,
            ForeignTelegrams = 0L,
            ForeignLists = Array.Empty<object>(),
            OwnEcho = 0L,
            LastSender = lastSender,
            Lists = Array.Empty<object>()
        };

    /// <summary>
    /// Counters shared with the receive path are read with Interlocked or Volatile; per-list
    /// figures are read under each list's lock, and SinceCompleteMs is null until the first
    /// complete image.
    /// </summary>
    public object Status(string? remote, string? lastSender)
        => new
        {
            Framing = _settings.Framing.ToString(),
            _settings.LocalBindAddress,
            _settings.LocalPort,
            _settings.RemoteHost,
            _settings.RemotePort,
            Remote = remote,
            StringEncoding = _settings.NvlStringEncoding.ToString(),
            SendBlocked = _sendBlocked,
            SendFailure = _sendFailure,
            InvalidDatagrams = Interlocked.Read(ref _invalidDatagrams),
            ForeignTelegrams = Interlocked.Read(ref _foreignTelegrams),
            ForeignLists = Enumerable.Range(0, Volatile.Read(ref _foreignListCount))
                .Select(i => new
                {
                    ListId = _foreignListIds[i],
                    Telegrams = Interlocked.Read(ref _foreignListTelegrams[i])
                }).ToArray(),
            OwnEcho = Interlocked.Read(ref _ownEcho),
            LastSender = lastSender,
            Lists = _lists.Select(list =>
            {
                lock (list.Sync)
                {
                    var config = list.Config;
                    return new
                    {
                        config.ListId,
                        config.Name,
                        Direction = config.Direction.ToString(),
                        config.TotalBytes,
                        Segments = list.Segments.Count,
                        Sent = Interlocked.Read(ref list.Sent),
                        list.Received,
                        list.CompleteImages,
                        list.LayoutMismatches,
                        list.LastCounter,
                        SinceCompleteMs = list.HasComplete
                            ? _time.GetElapsedTime(list.LastComplete).TotalMilliseconds
                            : (double?)null,
                        list.Stale
                    };
                }
            }).ToArray()
        };
}

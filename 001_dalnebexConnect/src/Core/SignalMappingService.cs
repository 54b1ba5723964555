using dalnebex.Connect.Config;
using dalnebex.Conversion;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Hosting;

namespace dalnebex.Connect.Core;

/// <summary>
/// Config-driven signal conversion: reacts to source pushes and writes destinations.
/// <para>
/// SignalStore stays pure. This service holds the only reverse index (destination to
/// writer), a per-destination lock around each write, and a generation counter so mappings
/// replaced by a config change go fully silent. Writes use origin "mapping" so the
/// service does not react to its own writes.
/// </para>
/// </summary>
public sealed class SignalMappingService : IHostedService
{
    private const string MappingOrigin = "mapping";
    private readonly ConfigStore _configStore;
    private readonly SignalStore _store;
    private readonly Func<bool>? _seatGate;
    private readonly ILogger<SignalMappingService> _logger;
    private readonly object _gate = new();
    private readonly object _warnGate = new();
    private readonly List<Action> _unsubscribes = new();
    private readonly HashSet<string> _warned = new(StringComparer.Ordinal);
    private readonly List<Writer> _writers = new();
    private readonly Dictionary<string, WordAggregator> _aggregators = new(StringComparer.Ordinal);
    private long _generation; // long for Interlocked

    public SignalMappingService(ConfigStore configStore, SignalStore store,
        ILogger<SignalMappingService> logger, WriteSeatRegistry? writeSeats = null)
    {
        _configStore = configStore;
        _store = store;
        _logger = logger;
        // Without a registry no destination is gated.
        _seatGate = writeSeats is null ? null : writeSeats.HasActiveSeat;
    }

    public Task StartAsync(CancellationToken cancellationToken)
    {
        _configStore.ConfigChanged += OnConfigChanged;
        _store.Registered += OnSignalRegistered;
        Rebuild();
        return Task.CompletedTask;
    }

    public Task StopAsync(CancellationToken cancellationToken)
    {
        _configStore.ConfigChanged -= OnConfigChanged;
        _store.Registered -= OnSignalRegistered;
        lock (_gate)
        {
            // Same ordering as Rebuild: silence in-flight callbacks first. Words are not zeroed on
            // stop, so written values stay in the store.
            Interlocked.Increment(ref _generation);
            ClearSubscriptions();
            RetireAll(zeroOrphanedWords: false, keepDest: null);
        }
        return Task.CompletedTask;
    }

    private void OnConfigChanged() => Rebuild();

    /// <summary>
    /// Counts subscriptions: one per plain mapping and one per word member.
    /// </summary>
    internal int ActiveMappingCount { get { lock (_gate) return _unsubscribes.Count; } }
    internal long Generation => Interlocked.Read(ref _generation);
    internal int AggregatorCount { get { lock (_gate) return _aggregators.Count; } }

    /// <summary>
    /// Test seam: called with the destination about to be written, just before its write lock
    /// is taken and after the pushed value has been converted.
    /// </summary>
    internal Action<string>? BeforeWriteHook { get; set; }

    /// <summary>
    /// Rebuilds the mapping plan from the current snapshot: silences the generation being
    /// replaced, subscribes the new generation, and replays the current source values so
    /// a mapping added while the value is already in the store still runs once.
    /// </summary>
    private void Rebuild()
    {
        lock (_gate)
        {
            // Bump the generation before unsubscribing and retiring. A callback already past its
            // subscription then reaches its writer lock, sees a newer generation and drops its
            // write. For example, after a rebuild moves the generation from 3 to 4, a writer built
            // at 3 never writes again.
            var newGeneration = Interlocked.Increment(ref _generation);
            ClearSubscriptions();
            lock (_warnGate) _warned.Clear();

            var enabled = new List<SignalMapping>();
            foreach (var m in _configStore.Config.Mappings)
            {
                if (!m.Enabled) continue;
                if (string.IsNullOrWhiteSpace(m.SourceSignal) || string.IsNullOrWhiteSpace(m.DestSignal)) continue;
                // A mapping whose source and destination are the same signal is dropped.
                if (string.Equals(m.SourceSignal, m.DestSignal, StringComparison.Ordinal)) continue;
                enabled.Add(m);
            }

            // Every destination still declared by an enabled mapping. A written word whose
            // destination is not in this set is zeroed when its writer retires.
            var enabledDests = new HashSet<string>(enabled.Select(m => m.DestSignal),
                StringComparer.Ordinal);
            // Runs before any new writer is built because it clears _writers and _aggregators. It
            // returns the words the old generation had written, so they can be rewritten with the
            // new fold.
            var writtenWords = RetireAll(zeroOrphanedWords: true, keepDest: enabledDests);

            // A word-shape error skips the whole destination: a writer for only some of its bits
            // would still produce a partly wrong word. The first error is reported for the group.
            var badWordDests = new HashSet<string>(StringComparer.Ordinal);
            foreach (var group in enabled.GroupBy(m => m.DestSignal, StringComparer.Ordinal))
            {
                if (!group.Any(m => m.Mode == SignalConnectorMode.BitToWord)) continue;
                var errors = SignalMappingConversion.BitWordErrors(group).ToList();
                // The key carries a "bitword:" prefix, so one report per destination stays
                // separate from per-mapping reports.
                if (errors.Count > 0) { badWordDests.Add(group.Key); WarnOnce("bitword:" + group.Key, group.Key, errors[0]); }
            }

            var newPlainWriters = new List<PlainWriter>();
            foreach (var m in enabled)
            {
                // Skips every mapping to a destination whose word shape failed, plain mappings to
                // that destination included.
                if (badWordDests.Contains(m.DestSignal)) continue;
                if (m.Mode == SignalConnectorMode.BitToWord)
                {
                    // All BitToWord mappings to one destination share one aggregator and fold into
                    // one word.
                    if (!_aggregators.TryGetValue(m.DestSignal, out var agg))
                    {
                        agg = new WordAggregator(m.DestSignal, newGeneration);
                        _aggregators[m.DestSignal] = agg;
                        _writers.Add(agg);
                    }
                    agg.Add(m);
                }
                else
                {
                    var w = new PlainWriter(m, newGeneration);
                    _writers.Add(w);
                    newPlainWriters.Add(w);
                }
            }

            var startupReplays = new List<Action>();
            // Pushes that arrive before an aggregator is ready only update its members; members not
            // seen by then are seeded from the source's last write in MakeReady.
            foreach (var agg in _aggregators.Values)
            {
                foreach (var member in agg.Members)
                {
                    var w = agg;
                    var mm = member;
                    _unsubscribes.Add(_store.SubscribeWithOrigin(mm.Mapping.SourceSignal,
                        (value, origin) => ApplyBit(w, mm, value, origin)));
                }
            }
            foreach (var w in newPlainWriters)
            {
                var writer = w;
                _unsubscribes.Add(_store.SubscribeWithOrigin(writer.Mapping.SourceSignal,
                    (value, origin) => ApplyPlain(writer, value, origin)));
                startupReplays.Add(() =>
                {
                    // Origin null keeps the replay from being dropped by the origin filter in
                    // ApplyPlain.
                    if (_store.TryGetInitialWrite(writer.Mapping.SourceSignal, out var a) && a is not null)
                        ApplyPlain(writer, a, null);
                });
            }
            foreach (var agg in _aggregators.Values)
            {
                var ready = agg;
                // A word the previous generation had written is rewritten with the new fold.
                var rewrite = writtenWords.Contains(agg.Dest);
                startupReplays.Add(() => MakeReady(ready, rewrite));
            }

            // Replays run only after every subscription exists, and still under _gate, so replays
            // from a later rebuild cannot interleave with these.
            foreach (var replay in startupReplays)
                replay();
        }
    }

    /// <summary>
    /// Plain mapping: forwards a source push to its single destination. With an explicit mode the
    /// value is converted by kind; without one it is coerced to the destination's declared type.
    /// A refusal is reported once per mapping rather than per push.
    /// </summary>
    private void ApplyPlain(PlainWriter w, object value, string? origin)
    {
        // Every write this service makes is ignored here, not just writes to this destination. So
        // a destination written by one mapping never triggers a mapping that uses it as a source,
        // and chained mappings do not propagate.
        if (string.Equals(origin, MappingOrigin, StringComparison.Ordinal)) return;
        var m = w.Mapping;
        var destType = _store.GetType(m.DestSignal);
        if (destType == null)
        {
            WarnOnce(m, "destination " + m.DestSignal + " is not registered");
            return;
        }
        // An unregistered source is treated as having the destination's type.
        var sourceType = _store.GetType(m.SourceSignal) ?? destType;
        object write;
        if (m.Mode is { } m0)
        {
            var mode = m0;
            var source = SignalMappingConversion.KindOf(sourceType);
            var dest = SignalMappingConversion.KindOf(destType);
            if (source is not { } sk || dest is not { } dk || !SignalMappingConversion.Accepts(mode, sk, dk))
            {
                WarnOnce(m, mode + " does not accept " + sourceType + " to " + destType);
                return;
            }
            if (!SignalMappingConversion.TryRead(value, sk, out var sv))
            {
                WarnOnce(m, "source value " + value + " is not a " + sk);
                return;
            }
            var options = m.ToConversionOptions();
            if (!SignalConversion.TryConvert(sv, dk, options, out var converted))
            {
                WarnOnce(m, "conversion refused the value");
                return;
            }
            write = SignalMappingConversion.Box(converted);
        }
        else
        {
            if (!SignalCoercion.IsAllowed(sourceType, destType, m.Coercion, out var reason))
            { WarnOnce(m, reason!); return; }
            // Coercion failures are reported once per mapping instead of propagating into the
            // store's push callback.
            try { write = SignalValues.Coerce(value, destType); }
            catch (Exception ex) { WarnOnce(m, "coercion failed: " + ex.Message); return; }
        }
        BeforeWriteHook?.Invoke(m.DestSignal);
        lock (w.Lock)
        {
            // Retired is set under this same lock in RetireAll, so once RetireAll has passed this
            // writer, no write from an older generation can land after it.
            if (w.Retired || w.Generation != Interlocked.Read(ref _generation)) return;
            if (AllowsSeat(m.DestSignal)) _store.Set(m.DestSignal, write, MappingOrigin);
        }
    }

    /// <summary>
    /// Reads one source push as the member's bit, per the member's own options. Returns false when
    /// the push cannot be interpreted. Source and destination types are looked up per call; an
    /// unregistered source counts as Bool and an unregistered destination as Int.
    /// </summary>
    private bool TryBit(BitMember member, object value, out bool on)
    {
        on = false;
        var m = member.Mapping;
        var srcType = _store.GetType(m.SourceSignal);
        var dstType = _store.GetType(m.DestSignal);
        // Defaults let a member fold before its signals are registered.
        var srcKind = srcType is null ? ValueKind.Bool : SignalMappingConversion.KindOf(srcType);
        var dstKind = dstType is null ? ValueKind.Int : SignalMappingConversion.KindOf(dstType);
        if (srcKind is not { } sk || dstKind is not { } dk
            || !SignalMappingConversion.Accepts(SignalConnectorMode.BitToWord, sk, dk))
        {
            WarnOnce(m, "BitToWord does not accept " + (srcType ?? "?") + " to " + (dstType ?? "?"));
            return false;
        }
        // A push that cannot be read as the source kind is dropped without a warning.
        if (!SignalMappingConversion.TryRead(value, sk, out var sv)) return false;
        if (!SignalConversion.TryConvert(sv, ValueKind.Bool, member.Options, out var read))
        { WarnOnce(m, "source bit " + member.Options.Bit + " is outside " + member.Options.Width); return false; }
        on = read.Bool;
        return true;
    }

    /// <summary>
    /// Folds one source push into its destination word and writes that word. Origin "mapping" is
    /// filtered so the service does not react to its own write. The fold and the write share the
    /// destination's lock so two source threads cannot finish out of order.
    /// </summary>
    private void ApplyBit(WordAggregator agg, BitMember member, object value, string? origin)
    {
        if (string.Equals(origin, MappingOrigin, StringComparison.Ordinal)) return;
        if (!TryBit(member, value, out var on)) return;
        BeforeWriteHook?.Invoke(agg.Dest);
        lock (agg.Lock)
        {
            if (agg.Retired || agg.Generation != Interlocked.Read(ref _generation)) return;
            // Re-read the source inside the lock so the last section to run folds the current
            // value rather than the possibly older pushed one.
            var fresh = _store.Get(member.Mapping.SourceSignal);
            // A push whose fresh value cannot be read as a bit falls back to the pushed value.
            if (fresh is not null && TryBit(member, fresh, out var freshOn)) on = freshOn;
            member.On = on;
            member.Seen = true;
            // The member state is kept; MakeReady writes the word once the rebuild finishes.
            if (!agg.Ready) return; // written when the rebuild makes it ready
            WriteIfInt(agg);
        }
    }

    /// <summary>
    /// Startup replay: every member not yet seen by this generation gets its source's initial
    /// write folded in. The word is then written when <paramref name="write"/> is set (the word had
    /// been written before the rebuild) or any member holds a value.
    /// </summary>
    private void MakeReady(WordAggregator agg, bool write)
    {
        lock (agg.Lock)
        {
            if (agg.Retired || agg.Generation != Interlocked.Read(ref _generation)) return;
            foreach (var member in agg.Members)
            {
                // A member already set by a push keeps that value; the initial write only fills
                // members nothing has reached yet.
                if (member.Seen) continue;
                if (_store.TryGetInitialWrite(member.Mapping.SourceSignal, out var v) && v is not null
                    && TryBit(member, v, out var on)) { member.On = on; member.Seen = true; }
            }
            agg.Ready = true;
            // A word nobody has fed and that was never written is left alone rather than written
            // as 0.
            if (write || agg.Members.Any(m => m.Seen)) WriteIfInt(agg);
        }
    }

    /// <summary>
    /// Registration replay for aggregator bit sources: a source registered after the rebuild gets
    /// its initial write folded into any member not yet seen, and a word that was waiting for its
    /// destination to register is written.
    /// </summary>
    private void OnSignalRegistered(string name)
    {
        List<WordAggregator> snapshot;
        // Snapshot under _gate, then release it before taking aggregator locks. This keeps the
        // lock order _gate before aggregator lock, which is the order Rebuild uses.
        lock (_gate) snapshot = _aggregators.Values.ToList();
        foreach (var agg in snapshot)
        {
            lock (agg.Lock)
            {
                // An aggregator that is not ready yet is skipped; MakeReady will seed it from
                // initial writes.
                if (agg.Retired || !agg.Ready || agg.Generation != Interlocked.Read(ref _generation)) continue;
                var changed = false;
                foreach (var member in agg.Members)
                    if (!member.Seen && string.Equals(member.Mapping.SourceSignal, name, StringComparison.Ordinal)
                        && _store.TryGetInitialWrite(name, out var v) && v is not null && TryBit(member, v, out var on))
                    { member.On = on; member.Seen = true; changed = true; }
                // A word that waited for a non-integer destination is written as soon as that
                // destination registers.
                if (changed || (agg.Pending && string.Equals(agg.Dest, name, StringComparison.Ordinal))) WriteIfInt(agg);
            }
        }
    }

    /// <summary>
    /// Whether this destination may be written. Only destinations whose declared type carries the
    /// seat prefix are gated, and only while a write seat registry is present; all others pass.
    /// </summary>
    private bool AllowsSeat(string name)
    {
        // The type name is matched for the prefix without regard to case.
        if (_seatGate is not null && _store.GetType(name)?.Contains(RemoteClientPool.ContextPrefix, StringComparison.OrdinalIgnoreCase) == true)
        {
            return _seatGate();
        }
        return true;
    }

    /// <summary>
    /// Whether the destination is declared as an integer signal, the only kind a word may be
    /// written to. Queries the store per check. An unregistered destination answers false.
    /// </summary>
    private bool IsIntSignal(string name)
    {
        var t = _store.GetType(name);
        return t is not null && SignalMappingConversion.KindOf(t) == ValueKind.Int;
    }

    /// <summary>
    /// Writes the whole word when the destination is an integer signal; otherwise marks the word
    /// pending until the destination registers. Caller holds the aggregator's lock.
    /// </summary>
    private void WriteIfInt(WordAggregator agg)
    {
        // Pending is cleared only after a real attempt; a seat refusal in Write still counts as
        // done.
        if (IsIntSignal(agg.Dest)) { Write(agg); agg.Pending = false; }
        else { agg.Pending = true; }
    }

    private void Write(WordAggregator agg)
    {
        if (!AllowsSeat(agg.Dest)) return;
        _store.Set(agg.Dest, agg.Word(), MappingOrigin);
        agg.Wrote = true;
    }

    /// <summary>Retires every writer and, when asked, zeroes written BitToWord words whose
    /// destination is not kept. Returns the word destinations that had been written.</summary>
    private HashSet<string> RetireAll(bool zeroOrphanedWords, HashSet<string>? keepDest)
    {
        var cleared = new HashSet<string>(StringComparer.Ordinal);
        foreach (var w in _writers)
        {
            lock (w.Lock)
            {
                w.Retired = true;
                // Every written word is returned, whether or not it gets zeroed, so Rebuild can
                // rewrite it.
                if (w is WordAggregator a && a.Wrote) cleared.Add(a.Dest);
                // Only words that were actually written, are no longer declared by an enabled
                // mapping, are integer signals and pass the seat gate are reset to 0.
                if (zeroOrphanedWords && w is WordAggregator { Wrote: true } orphan
                    && keepDest is not null && !keepDest.Contains(orphan.Dest)
                    && IsIntSignal(orphan.Dest) && AllowsSeat(orphan.Dest))
                    _store.Set(orphan.Dest, 0, MappingOrigin);
            }
        }
        _writers.Clear();
        _aggregators.Clear();
        return cleared;
    }

    private void WarnOnce(SignalMapping m, string reason) =>
        WarnOnce(
            m.SourceSignal + " > " + m.DestSignal,
            "'" + m.SourceSignal + "' -> '" + m.DestSignal + "'",
            reason);

    private void WarnOnce(string key, string subject, string reason)
    {
        // The key is recorded under the lock, and the log call runs outside it. Rebuild clears the
        // keys, so each generation reports a problem once again.
        lock (_warnGate) { if (!_warned.Add(key)) return; }
        _logger.LogWarning("Signal mapping {Subject}: {Reason}", subject, reason);
    }

    private void ClearSubscriptions()
    {
        lock (_gate)
        {
            foreach (var u in _unsubscribes)
            {
                // One failing unsubscribe must not leave the rest subscribed.
                try { u(); } catch { }
            }
            _unsubscribes.Clear();
        }
    }

    private abstract class Writer
    {
        protected Writer(long generation) { Generation = generation; }
        public long Generation { get; }
        public bool Retired;
        public readonly object Lock = new();
    }

    private sealed class PlainWriter : Writer
    {
        public PlainWriter(SignalMapping mapping, long generation) : base(generation) { Mapping = mapping; }
        public SignalMapping Mapping { get; }
    }

    /// <summary>One source signal folded into its destination bit: the mapping, plus the member's
    /// bit state, updated under the destination aggregator's lock.</summary>
    private sealed class BitMember
    {
        public BitMember(SignalMapping mapping)
        {
            Mapping = mapping;
            Options = mapping.ToConversionOptions();
        }
        public SignalMapping Mapping { get; }
        /// <summary>Resolved once at build: folding reads these, not the mapping's raw fields.</summary>
        public ConversionOptions Options { get; }
        public bool On;
        /// <summary>True once this generation has computed On from a real value, even when that value is false.</summary>
        public bool Seen;
    }

    /// <summary>
    /// BitToWord destination state: its members, the widest member width the bits fold into,
    /// and whether every member is signed.
    /// </summary>
    private sealed class WordAggregator : Writer
    {
        public WordAggregator(string dest, long generation) : base(generation) { Dest = dest; }
        public string Dest { get; }
        public List<BitMember> Members { get; } = new();
        public bool Ready;
        public bool Wrote;   // true once a value was actually written, even 0
        /// <summary>The last write waited because the destination was not an integer signal.</summary>
        public bool Pending;

        public BitMember Add(SignalMapping m)
        {
            var member = new BitMember(m);
            Members.Add(member);
            // The word width is the widest member width. Width is compared by bit count, starting
            // from the default WordWidth.
            if (SignalConversion.WidthBits(member.Options.Width) > SignalConversion.WidthBits(_width)) _width = member.Options.Width;
            // Starts true and is ANDed, so the word is signed only when every member is signed.
            _signed &= member.Options.Signed;
            return member;
        }

        public int Word()
        {
            var mask = 0;
            foreach (var m in Members)
            {
                // A bit that does not fit the chosen width is left out of the mask.
                if (m.On && SignalConversion.BitFitsWidth(m.Options.Bit, _width))
                    mask = SignalConversion.SetMaskBit(mask, m.Options.Bit, true);
            }
            return SignalConversion.WordFromMask(mask, _width, _signed);
        }

        private WordWidth _width;
        private bool _signed = true;
    }
}

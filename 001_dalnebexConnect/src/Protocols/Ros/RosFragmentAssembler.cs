namespace dalnebex.Connect.Protocols.Ros;

/// <summary>
/// Reassembles fragment frames keyed by id, with hard limits against memory growth
/// from a misbehaving peer.
/// </summary>
internal sealed class RosFragmentAssembler
{
    private const int MaxFragments = 4096;

    private const int MaxCharacters = 4_194_304;
    private readonly Dictionary<string, Pending> _pending = new(StringComparer.Ordinal);

    public void Clear() => _pending.Clear();

    /// <summary>Adds a fragment; returns null while more parts are needed, or the
    /// assembled frame — or an Invalid frame if the bounds are exceeded.</summary>
    public RosFrame? Add(RosFrame frame)
    {
        if (frame.Kind != RosFrameKind.Fragment) return frame;
        var id = frame.Id!;
        var total = frame.Total!.Value;
        if (total > MaxFragments || frame.Data!.Length > MaxCharacters)
            return RosWireProtocol.Invalid(frame.Raw, err.fragmentLimit);
        if (!_pending.TryGetValue(id, out var p))
        {
            // At most 32 ids may be pending; new ids are refused while existing ones continue.
            if (_pending.Count >= 32) return RosWireProtocol.Invalid(frame.Raw, err.fragmentMemory);
            _pending[id] = p = new Pending(total);
        }
        var num = frame.Num!.Value;
        // A repeated part must match the stored text, and every part must carry the first part's
        // total; any mismatch discards the whole entry.
        if (p.Parts.Length != total || (p.Parts[num] is { } existing && existing != frame.Data))
        {
            _pending.Remove(id);
            return RosWireProtocol.Invalid(frame.Raw, err.fragmentConflict);
        }
        // Identical duplicates are accepted but counted once, so Count reaches total only when
        // every slot is filled.
        if (p.Parts[num] == null)
        {
            p.Parts[num] = frame.Data;
            p.Characters += frame.Data.Length;
            p.Count++;
        }
        // The character cap also bounds the sum of all parts.
        if (p.Characters > MaxCharacters)
        {
            _pending.Remove(id);
            return RosWireProtocol.Invalid(frame.Raw, err.fragmentTooLarge);
        }
        if (p.Count != total) return null;
        _pending.Remove(id);
        return RosWireProtocol.Parse(string.Concat(p.Parts));
    }

    private sealed class Pending(int total)
    {
        public string?[] Parts { get; } = new string[total];

        public int Count { get; set; }

        public int Characters { get; set; }
    }
}

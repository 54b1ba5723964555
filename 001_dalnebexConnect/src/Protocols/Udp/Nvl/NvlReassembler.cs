using System;
using System.Collections.Generic;

namespace dalnebex.Connect.Protocols.Udp.Nvl;

/// <summary>
/// Reassembles one set for the receiver. Fragments land in a shadow buffer and the ready buffer is
/// only refreshed once every variable of the set has arrived, so a half-arrived set never exists in
/// the address space. A header that disagrees with the negotiated layout is reported as an error
/// and marks the current set as mismatched.
/// </summary>
internal sealed class NvlReassembler
{
    private readonly IReadOnlyList<NvlSegment> _segments;
    private readonly bool[] _arrived;
    private readonly byte[] _shadow;
    private int _count;
    private bool _mismatch;

    public bool CompletedWithoutMismatch { get; private set; }

    public NvlReassembler(int totalBytes, IReadOnlyList<NvlSegment> segments)
    {
        _segments = segments;
        _arrived = new bool[segments.Count];
        _shadow = new byte[totalBytes];
    }

    public bool Accept(NvlHeader header, ReadOnlySpan<byte> data, Span<byte> ready,
        out NvlLayoutMismatch? error)
    {
        error = null;
        if (header.SubIndex >= _segments.Count)
        {
            error = new NvlLayoutMismatch(header.SubIndex, header.Items, data.Length, -1, -1, _segments.Count);
        }
        else
        {
            var expected = _segments[header.SubIndex];
            if (expected.Items != header.Items || expected.Length != data.Length)
            {
                error = new NvlLayoutMismatch(header.SubIndex, header.Items, data.Length,
                    expected.Items, expected.Length, _segments.Count);
            }
            else
            {
                data.CopyTo(_shadow.AsSpan(expected.Offset, expected.Length));
                // A repeated variable overwrites its shadow slice but counts only once, so
                // duplicates never complete a set early.
                if (!_arrived[header.SubIndex])
                {
                    _arrived[header.SubIndex] = true;
                    _count++;
                }
            }
        }

        if (error is not null)
        {
            // A mismatch taints the set in progress. The set is still published once the remaining
            // variables arrive, but CompletedWithoutMismatch then reports false.
            _mismatch = true;
            return false;
        }

        if (_count != _segments.Count)
        {
            return false;
        }

        // The ready span must hold at least totalBytes, or CopyTo throws.
        _shadow.CopyTo(ready);
        // Reset for the next set. The mismatch flag is consumed by this completion.
        Array.Clear(_arrived);
        _count = 0;
        CompletedWithoutMismatch = !_mismatch;
        _mismatch = false;
        return true;
    }
}

namespace dalnebex.Connect.Workers;

/// <summary>
/// Counts cumulative rising edges (press count) per button.
/// </summary>
internal sealed class ButtonPressCounter
{
    private readonly int[] _counts;
    private uint _previous;
    private bool _primed;

    public ButtonPressCounter(int buttonCount)
    {
        // The bitmask passed to Observe is a uint, so at most 32 buttons can be tracked. A
        // negative count gives an empty array, and then nothing is counted.
        _counts = new int[Math.Clamp(buttonCount, 0, 32)];
    }

    /// <summary>
    /// Cumulative press counts, index 0 = button 1.
    /// Rising edges are accumulated after the first observed frame; a button
    /// already held in that first frame is not counted.
    /// </summary>
    public ReadOnlySpan<int> Counts => _counts;

    /// <summary>
    /// Sets the press count of 1-based <paramref name="button"/>; out-of-range buttons are ignored.
    /// </summary>
    public void Seed(int button, int value)
    {
        if (button >= 1 && button <= _counts.Length)
        {
            _counts[button - 1] = value;
        }
    }

    /// <summary>
    /// First frame establishes the baseline (no counts); afterwards rising edges increment
    /// their count.
    /// </summary>
    public void Observe(uint buttons)
    {
        if (!_primed)
        {
            _previous = buttons;
            _primed = true;
            return;
        }

        // Keeps only bits that are set now but were clear in the previous frame. For example,
        // previous 0b0101 and current 0b0110 give 0b0010, so only button 2 is incremented.
        var rising = buttons & ~_previous;
        _previous = buttons;
        if (rising == 0)
        {
            return;
        }

        // Bit i maps to button i + 1. Bits beyond _counts.Length are ignored.
        for (var i = 0; i < _counts.Length; i++)
        {
            if ((rising & (1u << i)) != 0)
            {
                _counts[i]++;
            }
        }
    }
}

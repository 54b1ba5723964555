/*
 * Derives the exact signal names for one Flystick body from its prefix: pose names via
 * QuatPoseSignals, then a latched bool and an int press count for each button, then two real
 * joystick axes. Register declares them in a SignalStore with defaults, PublishInputs writes one
 * frame's values under the same names, and static Names yields the full set without an instance,
 * pose names first.
 */
namespace dalnebex.Connect.Workers;

using dalnebex.Connect.Core;

/// <summary>
/// Signal contract of one tracked Flystick body (<c>&lt;prefix&gt;.*</c>):
/// pose inputs, per-button latched + press-count inputs, and joystick
/// axis inputs. <c>prefix</c> is the tracked body's own exact signal
/// prefix (e.g. <c>Flystick.Position.*</c>,
/// <c>FlystickL.FlystickLeft/Position.*</c>) — no wildcard.
/// </summary>
internal sealed class FlystickSignals
{
    private readonly string[] _buttons;
    private readonly string[] _counts;
    private readonly string _joyX;
    private readonly string _joyY;

    public FlystickSignals(string prefix, int buttonCount)
    {
        Pose = new QuatPoseSignals(prefix);
        // A negative button count yields no button signals.
        var n = Math.Max(0, buttonCount);
        _buttons = new string[n];
        _counts = new string[n];
        for (var k = 0; k < n; k++)
        {
            // Array index k holds button k+1, matching the 1-based accessors.
            _buttons[k] = ButtonName(prefix, k + 1);
            _counts[k] = CountName(prefix, k + 1);
        }

        _joyX = prefix + SignalNames.FlystickJoyX;
        _joyY = prefix + SignalNames.FlystickJoyY;
    }

    public QuatPoseSignals Pose { get; }

    public int ButtonCount => _buttons.Length;

    /// <summary>Press-count signal for 1-based <paramref name="button"/>.</summary>
    public string CountSignal(int button) => _counts[button - 1];

    /// <summary>Latched button-state signal for 1-based <paramref name="button"/>.</summary>
    public string ButtonSignal(int button) => _buttons[button - 1];

    /// <summary>
    /// Unlike Names, this omits pose signals. It yields each button's state then its count, then X
    /// and Y.
    /// </summary>
    public IEnumerable<string> InputSignalNames
    {
        get
        {
            for (var i = 0; i < _buttons.Length; i++)
            {
                yield return _buttons[i];
                yield return _counts[i];
            }

            yield return _joyX;
            yield return _joyY;
        }
    }

    /// <summary>
    /// Yields the same names an instance would build, without allocating arrays.
    /// </summary>
    public static IEnumerable<string> Names(string prefix, int buttonCount)
    {
        foreach (var name in QuatPoseSignals.Names(prefix))
            yield return name;
        for (var k = 1; k <= buttonCount; k++)
        {
            yield return ButtonName(prefix, k);
            yield return CountName(prefix, k);
        }

        yield return prefix + SignalNames.FlystickJoyX;
        yield return prefix + SignalNames.FlystickJoyY;
    }

    private static string ButtonName(string prefix, int k) => $"{prefix}{SignalNames.FlystickButtonSeg}{k}";

    /// <summary>
    /// A count name is the button name plus the count suffix.
    /// </summary>
    private static string CountName(string prefix, int k) => $"{prefix}{SignalNames.FlystickButtonSeg}{k}{SignalNames.FlystickCountSuffix}";

    public void Register(SignalStore store)
    {
        Pose.Register(store);
        for (var i = 0; i < _buttons.Length; i++)
        {
            store.Register(_buttons[i], SignalTypes.Bool, false);
            store.Register(_counts[i], SignalTypes.Int, 0);
        }

        store.Register(_joyX, SignalTypes.Real, 0.0f);
        store.Register(_joyY, SignalTypes.Real, 0.0f);
    }

    public void PublishInputs(
        IDictionary<string, object> batch,
        uint buttons,
        ReadOnlySpan<int> pressCounts,
        double joyX,
        double joyY
    )
    {
        for (var i = 0; i < _buttons.Length; i++)
        {
            // Bit i is button i+1, so buttons = 0b101 sets buttons 1 and 3 true.
            batch[_buttons[i]] = (buttons & (1u << i)) != 0;
            // Buttons beyond the supplied counts publish 0.
            batch[_counts[i]] = i < pressCounts.Length ? pressCounts[i] : 0;
        }

        // Narrowed to float to match the Real registration.
        batch[_joyX] = (float)joyX;
        batch[_joyY] = (float)joyY;
    }
}

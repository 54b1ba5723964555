namespace dalnebex.Connect.Workers;

using dalnebex.Connect.Core;

/// <summary>
/// The eight signals that carry a position and quaternion across the PLC boundary, laid
/// out under a tag as <c>{Prefix}.X/.Y/.Z/.Qx/.Qy/.Qz/.Qw/.Valid</c>. Owns their
/// names so every robot worker registers and publishes the Position in one place
/// and a consumer reads it back the same way.
/// </summary>
internal sealed class QuatPoseSignals
{
    /// <summary>
    /// Valid is the last entry, so looping below ValidIndex covers exactly the seven float
    /// components.
    /// </summary>
    private const int ValidIndex = 7;

    // The seven float components form the consumer contract; Valid is the eighth
    // entry.
    public static readonly IReadOnlyList<string> Components = new[] { "X", "Y", "Z", "Qx", "Qy", "Qz", "Qw", "Valid" };

    private readonly string[] _names;

    public QuatPoseSignals(string prefix)
    {
        if (string.IsNullOrWhiteSpace(prefix))
            throw new ArgumentException("Prefix cannot be empty.", nameof(prefix));

        Prefix = prefix;
        _names = BuildNames(prefix);
    }

    /// <summary>The tag prefix, e.g. "TCPPositionRobotKUKA01". The eight signals are this plus a component.</summary>
    public string Prefix { get; }

    public IReadOnlyList<string> SignalNames => _names;
    public string ValidName => _names[ValidIndex];

    /// <summary>The signal names a prefix owns, without constructing a QuatPoseSignals.</summary>
    public static IReadOnlyList<string> Names(string prefix) => BuildNames(prefix);

    public void Register(SignalStore store)
    {
        // Qw sits at index 6 and defaults to 1, so a Position read before any publish is the
        // identity quaternion (0,0,0,1) rather than an all-zero one.
        for (var i = 0; i < ValidIndex; i++)
            store.Register(_names[i], "PLCOutputFloat", i == (ValidIndex - 1) ? 1f : 0f);
        // Valid starts false, so no Position reads as valid until Publish sets it.
        store.Register(_names[ValidIndex], "PLCOutputBool", false);
    }

    public void Publish(IDictionary<string, object?> batch, double x, double y, double z, double qx, double qy, double qz, double qw)
    {
        // Doubles narrow to float before they are published.
        batch[_names[0]] = (float)x;
        batch[_names[1]] = (float)y;
        batch[_names[2]] = (float)z;
        batch[_names[3]] = (float)qx;
        batch[_names[4]] = (float)qy;
        batch[_names[5]] = (float)qz;
        batch[_names[6]] = (float)qw;
        // Every Publish sets Valid to true. Values cannot be published while also flagged invalid.
        batch[_names[ValidIndex]] = true;
    }

    /// <summary>Marks the whole Position invalid without touching its last values, for when the source cannot be read.</summary>
    public void PublishInvalid(IDictionary<string, object?> batch) => batch[_names[ValidIndex]] = false;

    private static string[] BuildNames(string prefix)
    {
        var names = new string[Components.Count];
        for (var i = 0; i < names.Length; i++)
            names[i] = prefix + "." + Components[i];
        return names;
    }
}

namespace dalnebex.Connect.Workers;

using dalnebex.Connect.Core;

/// <summary>
/// The six signals that carry a <see cref="Pose"/> across the PLC boundary, laid
/// out under a tag as <c>{Prefix}.X/.Y/.Z/.Rx/.Ry/.Rz</c>. Owns their names so
/// the producer registers and publishes the Pose in one place and a consumer
/// reads it back the same way.
/// </summary>
/// <remarks>
/// There is deliberately no validity signal: the Pose is not declared invalid in-band.
/// </remarks>
internal sealed class PoseSignals
{
    /// <summary>The component name of each signal, in <see cref="Pose"/> field order.</summary>
    public static readonly IReadOnlyList<string> Components = new[] { "X", "Y", "Z", "Rx", "Ry", "Rz" };

    /// <summary>
    /// Built once in the constructor in Components order, so indexes 0 to 5 line up with the Pose
    /// fields X to Rz.
    /// </summary>
    private readonly string[] _names;

    public PoseSignals(string prefix)
    {
        if (string.IsNullOrWhiteSpace(prefix))
            throw new ArgumentException("Prefix cannot be empty.", nameof(prefix));

        Prefix = prefix;
        _names = BuildNames(prefix);
    }

    /// <summary>The tag prefix, e.g. "TCPPositionRobotKUKA01". The six signals are this plus a component.</summary>
    public string Prefix { get; }

    public IReadOnlyList<string> SignalNames => _names;

    /// <summary>The signal names a prefix owns, without constructing a PoseSignals.</summary>
    public static IReadOnlyList<string> Names(string prefix) => BuildNames(prefix);

    /// <summary>
    /// Every component starts at 0 until a value is published, and with no validity flag a consumer
    /// cannot tell that default from a real zero.
    /// </summary>
    public void Register(SignalStore store, string plcType = "PLCOutputFloat")
    {
        foreach (var name in _names)
            store.Register(name, plcType, 0f);
    }

    public void Publish(IDictionary<string, object?> batch, in Pose pose)
    {
        // Writing by indexer overwrites any earlier entry for the same name, so the last Publish
        // into a batch wins. Values go in as boxed floats, which ToFloat reads back unchanged.
        batch[_names[0]] = pose.X;
        batch[_names[1]] = pose.Y;
        batch[_names[2]] = pose.Z;
        batch[_names[3]] = pose.Rx;
        batch[_names[4]] = pose.Ry;
        batch[_names[5]] = pose.Rz;
    }

    /// <summary>The Pose currently held under the prefix. A signal that is absent or not numeric reads as 0.</summary>
    public Pose Read(SignalStore store) => new(
        ToFloat(store.Get(_names[0])), ToFloat(store.Get(_names[1])), ToFloat(store.Get(_names[2])),
        ToFloat(store.Get(_names[3])), ToFloat(store.Get(_names[4])), ToFloat(store.Get(_names[5])));

    /// <summary>
    /// Converts a stored signal value of any supported numeric type to a float;
    /// anything else reads as 0.
    /// </summary>
    private static float ToFloat(object? value) =>
        value switch
        {
            float f => f,
            double d => (float)d,
            int i => i,
            long l => l,
            short s => s,
            _ => 0f,
        };

    /// <summary>
    /// For prefix "R1" this yields "R1.X", "R1.Y", "R1.Z", "R1.Rx", "R1.Ry", "R1.Rz".
    /// </summary>
    private static string[] BuildNames(string prefix)
    {
        var names = new string[Components.Count];
        for (var i = 0; i < names.Length; i++)
            names[i] = prefix + "." + Components[i];
        return names;
    }
}

namespace dalnebex.Connect.Protocols.Pvi;

/// <summary>
///     Fires when one or more leaves of a sub-object's structured value have changed since the
///     previous read cycle. <see cref="ChangedPaths" /> lists the relative paths
///     (e.g. <c>screen.number</c>) so a subscriber can skip work when it only cares about a single
///     field; <see cref="Values" /> contains the freshly read values keyed by the same paths.
/// </summary>
public sealed record PviValueChangedEvent(
    string ObjectName,
    long HandleId,
    IReadOnlyList<string> ChangedPaths,
    IReadOnlyDictionary<string, PviValue> Values
) : PviEvent(ObjectName)
{
    public bool TryGetValue(string path, out PviValue value) => Values.TryGetValue(path, out value);
}

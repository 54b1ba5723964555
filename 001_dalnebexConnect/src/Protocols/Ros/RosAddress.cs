namespace dalnebex.Connect.Protocols.Ros;

/// <summary>
/// One segment of a field path within a message. A segment with an index selects one element
/// of an array field ("len[9]" → field len, index 9).
/// </summary>
internal readonly record struct RosFieldSegment(string Name, int? Index);

/// <summary>
/// One ProtocolMapping endpoint decomposed: the topic to subscribe + the field path within its message.
/// </summary>
internal sealed record RosAddress(string Topic, string FieldPath, RosFieldSegment[] Segments)
{
    /// <summary>Lookup key — topic and field path joined by the '#' alias separator.</summary>
    public string Normalized => Topic + "#" + FieldPath;
}

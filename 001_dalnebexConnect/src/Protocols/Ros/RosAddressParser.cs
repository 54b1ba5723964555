/*
 * Splits a ROS address of the form "/topic#a.b[2].c" into a topic and a list of
 * name/optional-index segments, then uses those segments to read from or write into a decoded JSON
 * message. TryParse validates the address and rebuilds a canonical field path. TryGetField walks
 * the segments and returns false at the first missing property, non-object or out-of-range index.
 * SetField expects every intermediate object and array to exist already.
 */
using System.Globalization;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace dalnebex.Connect.Protocols.Ros;

/// <summary>Parses a ROS protocolAddress string: "/topic#Field.Sub[0].Leaf" → RosAddress.</summary>
internal static class RosAddressParser
{
    private static readonly Regex TopicName = new(@"^/[A-Za-z_][A-Za-z0-9_]*(/[A-Za-z_][A-Za-z0-9_]*)*$", RegexOptions.CultureInvariant);
    private static readonly Regex Segment = new(@"^([A-Za-z_][A-Za-z0-9_]*)(?:\[(\d+)\])?$", RegexOptions.CultureInvariant);

    public static bool TryParse(string? text, out RosAddress? address, out string error)
    {
        address = null;
        error = "";
        if (string.IsNullOrWhiteSpace(text))
            return false;
        int h = text.IndexOf('#');
        // Rejects a missing '#' (-1), an empty topic (index 0), an empty field path (trailing '#')
        // and a second '#'; these early failures leave error empty.
        if (h <= 0 || h == text.Length - 1 || text.LastIndexOf('#') != h)
            return false;

        string topic = text[..h];
        if (!TopicName.IsMatch(topic))
        {
            error = $"'{topic}' is not a valid ROS topic name (expected /segment/segment, letters/digits/underscore).";
            return false;
        }

        string fieldPath = text[(h + 1)..];
        // An empty part, as in "a..b", fails the Segment match below.
        string[] parts = fieldPath.Split('.');
        var segments = new RosFieldSegment[parts.Length];
        for (int p = 0; p < parts.Length; p++)
        {
            Match m = Segment.Match(parts[p]);
            if (!m.Success)
            {
                error = "Invalid field path: " + fieldPath;
                return false;
            }
            int? index = null;
            if (m.Groups[2].Success)
            {
                // NumberStyles.None accepts digits only, so an index too large for int, such as
                // [99999999999], fails here.
                if (!int.TryParse(m.Groups[2].Value, NumberStyles.None, CultureInfo.InvariantCulture, out int i))
                {
                    error = "Array index out of range in field path.";
                    return false;
                }
                index = i;
            }
            segments[p] = new RosFieldSegment(m.Groups[1].Value, index);
        }
        // Rewrites the path in canonical form, so "arm[007].x" is stored as "arm[7].x".
        fieldPath = string.Join('.', segments.Select(s => s.Name + (s.Index is null ? "" : "[" + s.Index.Value.ToString(CultureInfo.InvariantCulture) + "]")));
        address = new RosAddress(topic, fieldPath, segments);
        error = "";
        return true;
    }

    /// <summary>Walks the path through a decoded message object. False when any segment is missing.</summary>
    public static bool TryGetField(JsonObject message, IReadOnlyList<RosFieldSegment> segments, out JsonNode? value)
    {
        JsonNode? node = message;
        foreach (RosFieldSegment s in segments)
        {
            if (node is not JsonObject obj || !obj.TryGetPropertyValue(s.Name, out node)) { value = null; return false; }
            if (s.Index is int i)
            {
                // Indexes are never negative, so only the upper bound needs checking.
                if (node is not JsonArray arr || i >= arr.Count) { value = null; return false; }
                node = arr[i];
            }
        }
        value = node;
        return true;
    }

    public static void SetField(JsonObject message, IReadOnlyList<RosFieldSegment> segments, JsonNode value)
    {
        JsonNode node = message;
        for (int i = 0; i < segments.Count; i++)
        {
            RosFieldSegment s = segments[i];
            JsonObject holder = node.AsObject();
            if (s.Index is int n)
            {
                JsonArray arr = holder[s.Name]!.AsArray();
                // When the last segment carries an index, the value replaces that array element
                // rather than the whole property.
                if (i == segments.Count - 1) { arr[n] = value; return; }
                node = arr[n]!;
            }
            else
            {
                if (i == segments.Count - 1) { holder[s.Name] = value; return; }
                node = holder[s.Name]!;
            }
        }
    }
}

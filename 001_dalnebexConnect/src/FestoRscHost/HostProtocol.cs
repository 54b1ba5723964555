using Newtonsoft.Json.Linq;

namespace dalnebex.Connect.FestoRscHost;

/// <summary>The FestoRscHost stdio protocol: one JSON object per line.</summary>
internal static class HostProtocol
{
    /// <summary>Parses one response line; anything but a JSON object is malformed.</summary>
    public static JObject Parse(string line)
    {
        ArgumentNullException.ThrowIfNull(line);
        // Invalid JSON throws from JToken.Parse itself; a valid array or scalar is turned into a
        // FormatException instead.
        return JToken.Parse(line) as JObject
            ?? throw new FormatException("FestoRscHost response is not a JSON object.");
    }
}

using System.Text.Json;
using System.Text.Json.Nodes;
using Newtonsoft.Json.Linq;
using dalnebex.Connect.Config;

namespace dalnebex.Connect.Protocols.CtrlXDataLayer;

/// <summary>
/// URL builders for the Data Layer REST endpoints. Node paths contain `/`,
/// `[index]` and quoted client names, so each path segment is percent-encoded
/// before it goes into the URL.
/// </summary>
public static class CtrlXNodePath
{
    private const string ApiBase = "/automation/api/v2";

    public static string BaseUrl(CtrlXDataLayerSettings settings)
    {
        var port = settings.Port;
        return port == 443 ? $"https://{settings.Address}" : $"https://{settings.Address}:{port}";
    }

    /// Percent-encodes each path segment separately (so `/` survives but `[` `"` ` `
    /// etc. are encoded).
    public static string EncodePath(string path)
    {
        // A null path becomes "". Empty segments from leading or doubled slashes are kept, e.g.
        // "a//b" stays "a//b".
        var segments = (path ?? "").Split('/');
        for (var i = 0; i < segments.Length; i++)
            segments[i] = Uri.EscapeDataString(segments[i]);
        return string.Join('/', segments);
    }

    /// Node URL; the overload with `kind` appends the encoded kind.
    public static string NodeUrl(string baseUrl, string path) =>
        $"{baseUrl}{ApiBase}/nodes/{EncodePath(path)}";

    public static string NodeUrl(string baseUrl, string path, string kind) =>
        $"{baseUrl}{ApiBase}/nodes/{EncodePath(path)}:{Uri.EscapeDataString(kind)}";

    /// Create a NAMED event subscription.
    public static string EventsCreateUrl(string baseUrl) => $"{baseUrl}{ApiBase}/events/";

    /// Stream / delete a NAMED event subscription by its value id.
    public static string EventsStreamUrl(string baseUrl, string id) =>
        $"{baseUrl}{ApiBase}/events/{Uri.EscapeDataString(id)}";

    /// Stateless subscription — watch a ready-made node set with no create step.
    public static string StatelessEventsUrl(string baseUrl, IEnumerable<string> nodes, int publishIntervalMs) =>
        $"{baseUrl}{ApiBase}/events/stateless/nodes/{string.Join(',', nodes.Select(EncodePath))}?publishInterval={publishIntervalMs}";

    /// <summary>
    /// The token endpoint lives under the identity manager, outside ApiBase.
    /// </summary>
    public static string AuthTokenUrl(string baseUrl) =>
        $"{baseUrl}/identity-manager/api/v2/auth/token";
}

/// <summary>Pure SSE parsing for the event stream.</summary>
public static class CtrlXSseParser
{
    /// <summary>One SSE event.</summary>
    public readonly record struct SseEvent(string Event, string Id, string Data);

    /// <summary>Assemble one blank-line-terminated block of SSE lines into an event.</summary>
    public static SseEvent? ParseBlock(IEnumerable<string> lines)
    {
        string? ev = null, id = null, data = null;
        var any = false;

        foreach (var line in lines)
        {
            if (string.IsNullOrEmpty(line)) continue; // blank = terminator
            var colon = line.IndexOf(':');
            // A line without a colon carries no field and is dropped.
            if (colon < 0) continue;
            var field = line[..colon];
            var value = line[(colon + 1)..];
            // Only one space is removed, so "data:  x" yields " x".
            if (value.StartsWith(' ')) value = value[1..]; // exactly one leading space
            switch (field)
            {
                case "event": ev = value; any = true; break;
                case "id": id = value; any = true; break;
                // Several data lines join with newlines, e.g. "a" then "b" gives "a\nb".
                case "data": data = data is null ? value : data + "\n" + value; any = true; break;
                // retry:, comments (":keepalive") and unknown fields are ignored.
            }
        }
        // A block of only comments or retry lines gives null, not an empty event.
        return any ? new SseEvent(ev ?? "", id ?? "", data ?? "") : null;
    }

    /// <summary>One node update carried by a "nodes" frame.</summary>
    public readonly record struct NodeUpdate(string Node, string Type, object? Value, DateTime Timestamp);

    /// <summary>Parse a "nodes" event payload — `{node,type,value,timestamp}`. Returns null
    /// for blank data, unparsable JSON or a missing node name. Values are returned as the
    /// JSON tokens convert to plain objects.</summary>
    public static NodeUpdate? ParseNodeUpdate(string dataJson)
    {
        if (string.IsNullOrWhiteSpace(dataJson)) return null;
        JObject root;
        try { root = JObject.Parse(dataJson); }
        catch (Newtonsoft.Json.JsonException) { return null; }

        var node = root.Value<string>("node");
        if (string.IsNullOrEmpty(node)) return null;

        var type = root.Value<string>("type") ?? "";
        // A missing value field gives a null Value.
        var value = root["value"]?.ToObject<object>();
        var ts = FileTimeToUtc(root.Value<long?>("timestamp"));
        return new NodeUpdate(node, type, value, ts);
    }

    /// <summary>Windows FILETIME (100-ns ticks since 1601) → UTC, clamped to UtcNow when
    /// the value is absent, zero or out of DateTime's range.</summary>
    public static DateTime FileTimeToUtc(long? fileTime)
    {
        // Null, zero and negative timestamps all map to the current time.
        if (fileTime is null or <= 0) return DateTime.UtcNow;
        try { return DateTime.FromFileTimeUtc(fileTime.Value); }
        catch (ArgumentOutOfRangeException) { return DateTime.UtcNow; }
    }
}

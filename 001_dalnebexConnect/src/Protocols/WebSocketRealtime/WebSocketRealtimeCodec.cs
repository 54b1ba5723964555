/*
 * Converts between UTF-8 JSON frames and WsRtMessage objects for a realtime signal protocol, and
 * maps remote type strings to a signal direction and kind. Parse reads one frame into a message;
 * it picks the legacy tag/content shape only when there is no type property, and returns null when
 * the input is not a JSON object. Every Build method goes through Write, which wraps a body
 * callback in one JSON object, and through Header, which puts type and the protocol version first.
 * WriteValue and ToClr map scalars in each direction. ImportDirection, ImportKind and KindOf are
 * pure string rules and hold no state.
 */
using System.Buffers;
using System.Globalization;
using System.Text.Json;

namespace dalnebex.Connect.Protocols.WebSocketRealtime;

// Transport-free codec for the WebSocketRealtime wire format: flat JSON objects plus the legacy
// tag/content form. Parse returns null on invalid JSON; signal values are scalar
// (bool/long/double/string/null).
internal sealed class WsRtMessage
{
    /// <summary>
    /// Defaults to "" and Parse never sets it to null, so callers can compare it without a null
    /// check; legacy messages leave it empty.
    /// </summary>
    public string Type { get; init; } = "";
    /// <summary>
    /// Zero when "v" is missing, is not a number, or does not fit in an int.
    /// </summary>
    public int Version { get; init; }
    public string Name { get; init; }
    /// <summary>
    /// Null when the frame has no "signals" object, and an empty list when the object has no
    /// properties; duplicate names are kept as separate entries.
    /// </summary>
    public List<KeyValuePair<string, object>> Signals { get; init; }
    public Dictionary<string, string> SignalTypes { get; init; }
    public List<string> Subscribe { get; init; }
    public bool HasConfig { get; init; }
    public bool? Success { get; init; }
    public string Message { get; init; }
    /// <summary>
    /// When true, only LegacyTag and LegacyContent are filled and every other property keeps its
    /// default.
    /// </summary>
    public bool IsLegacy { get; init; }
    public string LegacyTag { get; init; }
    public string LegacyContent { get; init; }
}

internal static partial class WebSocketRealtimeCodec
{
    /// <summary>
    /// Header writes this into every built frame; Parse only records the received "v" and does not
    /// compare it with this value.
    /// </summary>
    public const int ProtocolVersion = 2;

    /// <summary>
    /// Documents nested deeper than 32 levels make JsonDocument.Parse throw a JsonException, so
    /// Parse returns null for them.
    /// </summary>
    private static readonly JsonDocumentOptions ReadOptions = new() { MaxDepth = 32 };

    public const string TypeInit = "init";
    public const string TypeData = "data";
    public const string TypeSnapshot = "snapshot";
    public const string TypeSubscribe = "subscribe";
    public const string TypeImportRequest = "import_request";
    public const string TypeImportAnswer = "import_answer";
    public const string TypeConfigGet = "config_get";
    public const string TypeConfigAnswer = "config_answer";
    public const string TypeConfigSet = "config_set";
    public const string TypeConfigResult = "config_result";

    public static WsRtMessage Parse(ReadOnlyMemory<byte> utf8)
    {
        JsonDocument document;
        try
        {
            document = JsonDocument.Parse(utf8, ReadOptions);
        }
        catch (JsonException)
        {
            // Malformed or truncated input yields null rather than an exception, so callers must
            // check the result.
            return null;
        }
        using (document)
        {
            JsonElement root = document.RootElement;
            // A valid JSON array, string or number at the root is also rejected with null.
            if (root.ValueKind != JsonValueKind.Object)
            {
                return null;
            }

            // Legacy format: {"tag": "...", "content": ...}.
            if (!root.TryGetProperty("type", out JsonElement typeElement) &&
                root.TryGetProperty("tag", out JsonElement tagElement))
            {
                // A missing content property leaves contentElement at its default, whose ValueKind
                // is Undefined, so the switch below maps it to null.
                root.TryGetProperty("content", out JsonElement contentElement);
                return new WsRtMessage
                {
                    IsLegacy = true,
                    LegacyTag = tagElement.ValueKind == JsonValueKind.String ? tagElement.GetString() : tagElement.GetRawText(),
                    LegacyContent = contentElement.ValueKind switch
                    {
                        JsonValueKind.String => contentElement.GetString(),
                        JsonValueKind.Undefined or JsonValueKind.Null => null,
                        _ => contentElement.GetRawText()
                    }
                };
            }

            // This branch also handles a frame with neither "type" nor "tag"; typeElement is then
            // Undefined and Type becomes "".
            return new WsRtMessage
            {
                Type = typeElement.ValueKind == JsonValueKind.String ? typeElement.GetString() ?? "" : "",
                Version = root.TryGetProperty("v", out JsonElement vElement) && vElement.ValueKind == JsonValueKind.Number && vElement.TryGetInt32(out int v) ? v : 0,
                Name = StringOrNull(root, "name"),
                Signals = ReadSignals(root),
                SignalTypes = ReadSignalTypes(root),
                Subscribe = ReadSubscribe(root),
                HasConfig = root.TryGetProperty("config", out JsonElement configElement) && configElement.ValueKind == JsonValueKind.Object,
                Success = root.TryGetProperty("ok", out JsonElement okElement) &&
                          (okElement.ValueKind == JsonValueKind.True || okElement.ValueKind == JsonValueKind.False)
                              ? okElement.GetBoolean()
                              : null,
                Message = StringOrNull(root, "message"),
            };
        }
    }

    /// <summary>
    /// Returns null both when the property is missing and when it holds a non-string value such as
    /// a number.
    /// </summary>
    private static string StringOrNull(JsonElement root, string name) =>
        root.TryGetProperty(name, out JsonElement element) && element.ValueKind == JsonValueKind.String ? element.GetString() : null;

    // Property order of the wire object is preserved as the caller emitted it.
    private static List<KeyValuePair<string, object>> ReadSignals(JsonElement root)
    {
        if (!root.TryGetProperty("signals", out JsonElement element) || element.ValueKind != JsonValueKind.Object)
        {
            return null;
        }
        var list = new List<KeyValuePair<string, object>>();
        foreach (JsonProperty property in element.EnumerateObject())
        {
            // Nested objects and arrays pass through ToClr as null, so only scalar signal values
            // survive.
            list.Add(new KeyValuePair<string, object>(property.Name, ToClr(property.Value)));
        }
        return list;
    }

    /// <summary>
    /// Example: 42 becomes a long, while 1.5 and 1e20 become doubles; arrays, objects and null all
    /// map to null.
    /// </summary>
    internal static object ToClr(JsonElement value) => value.ValueKind switch
    {
        JsonValueKind.True => true,
        JsonValueKind.False => false,
        // Integral values that fit in a long become long, all other numbers double.
        JsonValueKind.Number => value.TryGetInt64(out long i) ? (object)i : value.GetDouble(),
        JsonValueKind.String => value.GetString(),
        _ => null,
    };

    private static Dictionary<string, string> ReadSignalTypes(JsonElement root)
    {
        if (!root.TryGetProperty("signalTypes", out JsonElement element) || element.ValueKind != JsonValueKind.Object)
        {
            return null;
        }
        var map = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (JsonProperty property in element.EnumerateObject())
        {
            if (property.Value.ValueKind == JsonValueKind.String)
            {
                // Non-string type values are skipped, and a repeated name overwrites the earlier
                // entry, unlike ReadSignals, which keeps duplicates.
                map[property.Name] = property.Value.GetString() ?? "";
            }
        }
        return map;
    }

    private static List<string> ReadSubscribe(JsonElement root)
    {
        if (!root.TryGetProperty("subscribe", out JsonElement element) || element.ValueKind != JsonValueKind.Array)
        {
            return null;
        }
        // Capacity is the full array length even though non-string items are dropped below, so the
        // list may end up shorter.
        var list = new List<string>(element.GetArrayLength());
        foreach (JsonElement item in element.EnumerateArray())
        {
            if (item.ValueKind == JsonValueKind.String && item.GetString() is { } s)
            {
                list.Add(s);
            }
        }
        return list;
    }

    /// <summary>
    /// With a null name the frame is only {"type":"init","v":2}.
    /// </summary>
    public static byte[] BuildInit(string name) => Write(w =>
    {
        Header(w, TypeInit);
        if (name is not null)
        {
            w.WriteString("name", name);
        }
    });

    public static byte[] BuildSubscribe(IEnumerable<string> names) => Write(w =>
    {
        Header(w, TypeSubscribe);
        w.WriteStartArray("subscribe");
        foreach (string name in names)
        {
            w.WriteStringValue(name);
        }
        w.WriteEndArray();
    });

    public static byte[] BuildImportRequest() => Write(w => Header(w, TypeImportRequest));

    /// <summary>
    /// The caller picks the type, such as TypeData or TypeSnapshot; names are written in
    /// enumeration order and are not checked for duplicates.
    /// </summary>
    public static byte[] BuildSignals(string type, IEnumerable<KeyValuePair<string, object>> signals) => Write(w =>
    {
        Header(w, type);
        w.WriteStartObject("signals");
        foreach ((string name, object value) in signals)
        {
            w.WritePropertyName(name);
            WriteValue(w, value);
        }
        w.WriteEndObject();
    });

    // Import answer: signal values plus their types.
    public static byte[] BuildImportAnswer(IEnumerable<(string Name, object Adapter, string Kind)> signals)
    {
        // The sequence is enumerated twice, once for "signals" and once for "signalTypes", so a
        // lazy source is copied into a list once. The cast also accepts tuples without element
        // names, because tuple names do not affect type identity.
        IReadOnlyCollection<(string Name, object Adapter, string Kind)> item = signals as IReadOnlyCollection<(string, object, string)>
            ?? signals.ToList();
        return Write(w =>
        {
            Header(w, TypeImportAnswer);
            w.WriteStartObject("signals");
            foreach ((string name, object adapter, _) in item)
            {
                w.WritePropertyName(name);
                WriteValue(w, adapter);
            }
            w.WriteEndObject();
            w.WriteStartObject("signalTypes");
            // Each name gets its kind string under "signalTypes", matching the value written under
            // the same name in "signals".
            foreach ((string name, _, string kind) in item)
            {
                w.WriteString(name, kind);
            }
            w.WriteEndObject();
        });
    }

    private static void Header(Utf8JsonWriter w, string type)
    {
        // Type and version come first in every frame, ahead of whatever the body writes.
        w.WriteString("type", type);
        w.WriteNumber("v", ProtocolVersion);
    }

    // CLR scalar -> JSON value; non-finite floats and other types are written as strings.
    private static void WriteValue(Utf8JsonWriter w, object value)
    {
        switch (value)
        {
            case null:
                w.WriteNullValue();
                break;
            case bool b:
                w.WriteBooleanValue(b);
                break;
            case int i:
                w.WriteNumberValue(i);
                break;
            case long l:
                w.WriteNumberValue(l);
                break;
            case float f:
                // Utf8JsonWriter throws on NaN or infinity as a number, so those values are sent
                // as invariant strings such as "NaN" instead.
                if (float.IsFinite(f))
                {
                    w.WriteNumberValue(f);
                }
                else
                {
                    w.WriteStringValue(f.ToString(CultureInfo.InvariantCulture));
                }
                break;
            case double d:
                if (double.IsFinite(d))
                {
                    w.WriteNumberValue(d);
                }
                else
                {
                    w.WriteStringValue(d.ToString(CultureInfo.InvariantCulture));
                }
                break;
            case string s:
                w.WriteStringValue(s);
                break;
            default:
                // Other types, for example a decimal or a DateTime, are sent as their
                // invariant-culture text, and Parse reads them back as strings.
                w.WriteStringValue(Convert.ToString(value, CultureInfo.InvariantCulture));
                break;
        }
    }

    private static byte[] Write(Action<Utf8JsonWriter> body)
    {
        var buffer = new ArrayBufferWriter<byte>(256);
        // The writer must be disposed, which flushes it, before WrittenSpan is read; otherwise
        // buffered bytes would be missing from the returned array.
        using (var writer = new Utf8JsonWriter(buffer))
        {
            writer.WriteStartObject();
            body(writer);
            writer.WriteEndObject();
        }
        return buffer.WrittenSpan.ToArray();
    }

    // Direction rule: a plc.in/plc.out type prefix wins; otherwise the name patterns decide when
    // enabled; without a single pattern match the default direction applies.
    public static string ImportDirection(
        string remoteType,
        string name,
        bool usePatterns,
        IReadOnlyList<string> inputPatterns,
        IReadOnlyList<string> outputPatterns,
        string defaultDirection)
    {
        // The prefix check is ordinal and case-sensitive, and it comes before the patterns, so
        // "plc.in.bool" is always an input whatever the name looks like.
        if (remoteType.StartsWith("plc.in", StringComparison.Ordinal))
        {
            return "input";
        }
        if (remoteType.StartsWith("plc.out", StringComparison.Ordinal))
        {
            return "output";
        }
        // Any default other than "output", after trimming and ignoring case, falls back to
        // "input"; a null default also gives "input".
        string fallback = string.Equals(defaultDirection?.Trim(), "output", StringComparison.OrdinalIgnoreCase) ? "output" : "input";
        if (!usePatterns)
        {
            return fallback;
        }
        bool input = Matches(name, inputPatterns);
        bool output = Matches(name, outputPatterns);
        // Example: name "Motor_In_Out" with input pattern "_in" and output pattern "_out" matches
        // both sides case-insensitively, so the default decides.
        if (input && output)
        {
            return fallback;
        }
        if (input)
        {
            return "input";
        }
        if (output)
        {
            return "output";
        }
        return fallback;
    }

    private static bool Matches(string name, IReadOnlyList<string> patterns)
    {
        if (patterns is null)
        {
            return false;
        }
        foreach (string pattern in patterns)
        {
            // Empty patterns are skipped because Contains with an empty string would match every
            // name.
            if (!string.IsNullOrEmpty(pattern) && name.Contains(pattern, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }
        return false;
    }

    public static string ImportKind(string remoteType)
    {
        // The check is case-sensitive, so "BOOL" falls through to "dint". "dword" is tested before
        // "word" because "word" is a substring of "dword".
        if (remoteType.Contains("bool", StringComparison.Ordinal))
        {
            return "bool";
        }
        if (remoteType.Contains("dword", StringComparison.Ordinal))
        {
            return "dword";
        }
        if (remoteType.Contains("word", StringComparison.Ordinal))
        {
            return "word";
        }
        return "dint";
    }

    /// <summary>
    /// Same mapping as ImportKind but case-insensitive, so "DWord" gives "dword" here while
    /// ImportKind would give "word".
    /// </summary>
    public static string KindOf(string wireType)
    {
        if (wireType.Contains("bool", StringComparison.OrdinalIgnoreCase))
        {
            return "bool";
        }
        if (wireType.Contains("dword", StringComparison.OrdinalIgnoreCase))
        {
            return "dword";
        }
        if (wireType.Contains("word", StringComparison.OrdinalIgnoreCase))
        {
            return "word";
        }
        return "dint";
    }
}

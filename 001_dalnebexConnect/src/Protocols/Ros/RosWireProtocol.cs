/*
 * Translates between RosBridge JSON text and RosFrame values, and reads ROS API response payloads
 * into typed results. Outgoing frames are built on one shared envelope that leaves out any
 * optional field passed as null, and each builder returns compact JSON text. Incoming text goes
 * through Parse, which also checks the fields that later code relies on; RosFragmentAssembler
 * sends joined fragment text back through Parse and reports its own failures through Invalid. The
 * payload parsers throw FormatException inside ReadValues, which turns the first such error into
 * the result's message.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace dalnebex.Connect.Protocols.Ros;

/// <summary>
/// Pure translator: RosBridge v2 wire JSON ⇄ normalized <see cref="RosFrame"/> and ROS type
/// details. No sockets, timers or resources.
/// </summary>
internal static partial class RosWireProtocol
{
    #region Client v2 frame builders

    public static string Advertise(string topic, string type, string? id = null) =>
        Envelope(op.advertise, id, topic: topic, type: type).ToJsonString();

    public static string Unadvertise(string topic, string? id = null) =>
        Envelope(op.unadvertise, id, topic: topic).ToJsonString();

    public static string Publish(string topic, JsonObject msg, string? id = null)
    {
        // The envelope passes topic but no type, so a publish frame never carries a type field.
        var f = Envelope(op.publish, id, topic: topic);
        // A JsonNode can belong to only one parent, so the caller's message is deep-cloned instead
        // of being moved into this frame.
        f[fld.msg] = msg.DeepClone();
        return f.ToJsonString();
    }

    public static string Subscribe(string topic, string? type = null, int throttleRateMs = 0, int queueLength = 1, string? id = null)
    {
        var f = Envelope(op.subscribe, id, topic: topic, type: type);
        // Throttle rate and queue length are always written, even at their defaults of 0 and 1.
        f[fld.throttleRate] = throttleRateMs;
        f[fld.queueLength] = queueLength;
        return f.ToJsonString();
    }

    public static string Unsubscribe(string topic, string? id = null) =>
        Envelope(op.unsubscribe, id, topic: topic).ToJsonString();

    public static string CallService(string service, JsonObject? args, string id)
    {
        var f = Envelope(op.callService, id);
        f[fld.service] = service;
        if (args != null) f[fld.args] = args.DeepClone();
        return f.ToJsonString();
    }

    public static string ServiceResponse(string service, string id, JsonNode? values, bool result)
    {
        var f = Envelope(op.serviceResponse, id);
        f[fld.service] = service;
        // A null values argument still writes the property, as a JSON null.
        f[fld.values] = values?.DeepClone();
        f[fld.result] = result;
        return f.ToJsonString();
    }

    private static JsonObject Envelope(string op, string? id, string? topic = null, string? type = null)
    {
        var f = new JsonObject { [fld.op] = op };
        if (id != null) f[fld.id] = id;
        if (topic != null) f[fld.topic] = topic;
        if (type != null) f[fld.type] = type;
        return f;
    }

    #endregion

    public static RosFrame Parse(string json)
    {
        JsonNode? root;
        // Only JsonException is caught; malformed text becomes an Invalid frame with an empty raw
        // object and the parser's message appended to the error.
        try { root = JsonNode.Parse(json); }
        catch (JsonException e) { return Invalid(new JsonObject(), err.invalidJson + e.Message); }
        // A valid document that is not an object, such as an array or a bare number, is rejected
        // here.
        if (root is not JsonObject m) return Invalid(new JsonObject(), err.jsonObject);

        var opName = ReadString(m[fld.op]);
        if (string.IsNullOrEmpty(opName)) return Invalid(m, err.missingOp);

        // An op that is present but not recognised gives an Unknown frame, not an Invalid one.
        var kind = opName switch
        {
            op.publish => RosFrameKind.Publish,
            op.callService => RosFrameKind.CallService,
            op.serviceResponse => RosFrameKind.ServiceResponse,
            op.advertise => RosFrameKind.Advertise,
            op.unadvertise => RosFrameKind.Unadvertise,
            op.subscribe => RosFrameKind.Subscribe,
            op.unsubscribe => RosFrameKind.Unsubscribe,
            op.status => RosFrameKind.Status,
            op.fragment => RosFrameKind.Fragment,
            op.png => RosFrameKind.Png,
            _ => RosFrameKind.Unknown
        };

        // The msg and values fields are each read two ways: Msg and Values keep structured nodes,
        // while StatusMessage and ValuesText are set only when the same field is a string. Result
        // is set only for a JSON boolean.
        var frame = new RosFrame(kind, m)
        {
            Op = opName,
            Topic = ReadString(m[fld.topic]),
            Service = ReadString(m[fld.service]),
            Id = ReadString(m[fld.id]),
            Msg = m[fld.msg] as JsonObject,
            Values = m[fld.values],
            ValuesText = ReadString(m[fld.values]),
            Result = m[fld.result] is JsonValue rv && rv.TryGetValue<bool>(out var b) ? b : null,
            Level = ReadString(m[fld.level]),
            StatusMessage = ReadString(m[fld.msg]),
            Num = ReadInt32(m[fld.num]),
            Total = ReadInt32(m[fld.total]),
            Data = ReadString(m[fld.data])
        };

        if (kind == RosFrameKind.Publish && string.IsNullOrEmpty(frame.Topic))
            return frame with { Kind = RosFrameKind.Invalid, Error = err.publishNoTopic };
        // These checks allow the assembler to dereference Id, Num, Total and Data directly and to
        // use Num as an index into an array of Total slots; for example, Total 3 accepts Num 0, 1
        // or 2.
        if (kind == RosFrameKind.Fragment && (string.IsNullOrEmpty(frame.Id) || frame.Num == null
                || frame.Total == null || frame.Total <= 0 || frame.Num < 0 || frame.Num >= frame.Total || frame.Data == null))
            return frame with { Kind = RosFrameKind.Invalid, Error = err.fragmentBad };
        // A png frame keeps its own kind and only gains a warning in Error.
        if (kind == RosFrameKind.Png) return frame with { Error = err.pngWarn };
        return frame;
    }

    /// <summary>
    /// The op is read back from the raw object so an Invalid frame still reports which operation
    /// failed, or null if it had none.
    /// </summary>
    internal static RosFrame Invalid(JsonObject raw, string error) => new(RosFrameKind.Invalid, raw)
    { Error = error, Op = ReadString(raw[fld.op]) };

    internal static string? ReadString(JsonNode? n) => n is JsonValue v && v.TryGetValue<string>(out var s) ? s : null;

    /// <summary>
    /// Numbers outside the int range, or with a fractional part such as 1.5, give null rather than
    /// being truncated.
    /// </summary>
    private static int? ReadInt32(JsonNode? n) =>
        TryReadInt64(n, out var v) && v >= int.MinValue && v <= int.MaxValue ? (int)v : null;

    /// <summary>Lossless integer read: the raw JSON number is parsed as a 64-bit
    /// integer so values beyond 2^53 (and exact 64-bit integers) are not rounded.</summary>
    public static bool TryReadInt64(JsonNode? node, out long value)
    {
        value = 0;
        return TryNumberElement(node, out var e) && e.TryGetInt64(out value);
    }

    /// <summary>Lossless unsigned read.</summary>
    public static bool TryReadUInt64(JsonNode? node, out ulong value)
    {
        value = 0;
        return TryNumberElement(node, out var e) && e.TryGetUInt64(out value);
    }

    public static bool TryReadDouble(JsonNode? node, out double value, out bool wasNull)
    {
        // A missing node or a JSON null counts as success, with NaN as the value and wasNull set,
        // so callers must check wasNull before they use the value.
        wasNull = node is null;
        value = double.NaN;
        return wasNull || (TryNumberElement(node, out var e) && e.TryGetDouble(out value));
    }

    private static bool TryNumberElement(JsonNode? node, out JsonElement element)
    {
        element = default;
        if (node is not JsonValue v || v.GetValueKind() != JsonValueKind.Number) return false;
        // A value that already wraps a JsonElement is used as is; a value built from a CLR number
        // is serialised into an element first, so both cases are read through the same JsonElement
        // methods.
        element = v.TryGetValue<JsonElement>(out var e) ? e : JsonSerializer.SerializeToElement(node);
        return true;
    }

    /// <summary>
    /// Walks a dotted path segment by segment, for example a.b[2]: it reads property a, then
    /// property b of that object, then item 2 of the array. Any segment that is malformed or
    /// missing, a non-object step, or an index past the end returns false.
    /// </summary>
    public static bool TryGetField(JsonObject msg, string path, out JsonNode? value)
    {
        value = null;
        if (string.IsNullOrEmpty(path)) return false;
        JsonNode? n = msg;
        foreach (var seg in path.Split('.'))
        {
            var match = FieldSegment.Match(seg);
            if (!match.Success) return false;
            if (n is not JsonObject o || !o.TryGetPropertyValue(match.Groups[1].Value, out n)) return false;
            if (match.Groups[2].Success)
            {
                if (!int.TryParse(match.Groups[2].Value, NumberStyles.None, CultureInfo.InvariantCulture, out var index)
                    || n is not JsonArray a || index >= a.Count)
                    return false;
                n = a[index];
            }
        }
        // A field that exists but holds JSON null returns true with a null value.
        value = n;
        return true;
    }

    #region ROS type/service payload parsing

    public static string NormalizeTypeName(string type, bool ros2 = false)
    {
        var parts = type.Split('/');
        // A three-part name such as a/msg/B is kept whole for ROS 2 and shortened to a + slash + B
        // otherwise; for ROS 2 a two-part name gets the msg infix between its parts. Any other
        // shape is returned unchanged.
        if (parts.Length == 3 && parts[1] == "msg") return ros2 ? type : parts[0] + sep.slash + parts[2];
        return ros2 && parts.Length == 2 ? parts[0] + sep.msgInfix + parts[1] : type;
    }

    public static RosApiResult<IReadOnlyList<(string Topic, string Type)>> ParseTopics(JsonNode? values)
        => ReadValues<IReadOnlyList<(string Topic, string Type)>>(() =>
        {
            var o = Object(values);
            var topics = Strings(o[fld.topics]);
            var types = Strings(o[fld.types]);
            if (topics.Count != types.Count) throw new FormatException(err.topicsLength);
            // Topics and types are paired by position, which is why their counts must match.
            return topics.Zip(types, (topic, type) => (topic, type)).ToArray();
        });

    public static RosApiResult<string> ParseTopicType(JsonNode? values) => ParseType(values);
    public static RosApiResult<string> ParseServiceType(JsonNode? values) => ParseType(values);

    /// <summary>
    /// Topic type and service type responses have the same shape, so both use this reader.
    /// </summary>
    private static RosApiResult<string> ParseType(JsonNode? values) => ReadValues(()
        => ReadString(Object(values)[fld.type]) ?? throw new FormatException(err.missingTypeField));

    public static RosApiResult<IReadOnlyList<RosTypeDef>> ParseMessageDetails(JsonNode? values) => ReadValues<IReadOnlyList<RosTypeDef>>(() =>
    {
        if (Object(values)[fld.typedefs] is not JsonArray arr) throw new FormatException(err.typedefsMissing);
        var defs = new List<RosTypeDef>();
        foreach (var node in arr)
        {
            var o = Object(node);
            var type = ReadString(o[fld.type]) ?? throw new FormatException(err.typedefTypeMissing);
            var fieldNames = Strings(o[fld.fieldnames]);
            var fieldTypes = Strings(o[fld.fieldTypes]);
            if (o[fld.fieldArrayLens] is not JsonArray lenNodes) throw new FormatException(err.fieldArrayLensMissing);
            var examples = Strings(o[fld.examples]);
            // The four per-field arrays are parallel, one entry per field, so any difference in
            // length rejects the whole response.
            if (fieldNames.Count != fieldTypes.Count || fieldNames.Count != lenNodes.Count || fieldNames.Count != examples.Count)
                throw new FormatException(err.typedefLengths);
            var lens = lenNodes.Select(n =>
            {
                // An array length must be an integer of at least -1.
                return ReadInt32(n) is { } l && l >= -1 ? l : throw new FormatException(err.invalidArrayLength);
            }).ToArray();
            // The type and every field type are normalised with the ROS 1 form.
            defs.Add(new RosTypeDef(NormalizeTypeName(type), fieldNames,
                fieldTypes.Select(t => NormalizeTypeName(t)).ToArray(), lens, examples));
        }
        return defs;
    });

    public static RosApiResult<IReadOnlyList<string>> ParsePublishers(JsonNode? values)
        => ParseList(values, fld.publishers);

    public static RosApiResult<IReadOnlyList<string>> ParseSubscribers(JsonNode? values)
        => ParseList(values, fld.subscribers);

    public static RosApiResult<IReadOnlyList<string>> ParseServices(JsonNode? values)
        => ParseList(values, fld.services);

    public static RosApiResult<IReadOnlyList<string>> ParseNodes(JsonNode? values) => ParseList(values, fld.nodes);

    public static RosApiResult<RosNodeDetails> ParseNodeDetails(JsonNode? values) => ReadValues(() =>
    {
        var o = Object(values);
        return new RosNodeDetails(Strings(o[fld.publishing]), Strings(o[fld.subscribing]), Strings(o[fld.services]));
    });

    private static RosApiResult<IReadOnlyList<string>> ParseList(JsonNode? values, string key)
        => ReadValues(() => Strings(Object(values)[key]));

    private static JsonObject Object(JsonNode? node) => node as JsonObject ?? throw new FormatException(err.valuesNotObject);

    /// <summary>
    /// A single item that is not a string fails the whole list, not just that item.
    /// </summary>
    private static IReadOnlyList<string> Strings(JsonNode? node)
    {
        if (node is not JsonArray arr) throw new FormatException(err.stringsNotArray);
        return arr.Select(n => ReadString(n) ?? throw new FormatException(err.stringsItems)).ToArray();
    }

    /// <summary>
    /// Only FormatException becomes an error result, carrying a default value and the message; any
    /// other exception propagates to the caller.
    /// </summary>
    private static RosApiResult<T> ReadValues<T>(Func<T> read)
    {
        try { return new RosApiResult<T>(read(), null); }
        catch (FormatException e) { return new RosApiResult<T>(default, e.Message); }
    }

    #endregion

    /// <summary>
    /// A segment is an identifier with at most one bracketed decimal index, so a[1][2] or a[-1]
    /// does not match.
    /// </summary>
    private static readonly Regex FieldSegment = new(@"^([A-Za-z_][A-Za-z0-9_]*)(?:\[(\d+)\])?$", RegexOptions.CultureInvariant);
}

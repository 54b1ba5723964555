/*
 * Describes ROS message schemas as trees of fields and uses them to build default JSON messages,
 * validate incoming JSON, resolve a field address to a typed primitive and grow arrays before a
 * write. RosTypeRegistry holds a fixed table of built-in message and std_srvs service types, built
 * once into a static field. It can also turn received type definitions into a separate table,
 * which TryGet consults before the built-ins. Nested fields point at the same RosMessageType
 * instances held in a table, so schemas form a shared graph rather than copies.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;

namespace dalnebex.Connect.Protocols.Ros;

/// <summary>
/// A message schema: an ordered field list plus a flag marking the two builtin_interfaces Time
/// types, which get an extra whole-object check during validation.
/// </summary>
internal sealed class RosMessageType(string name, IReadOnlyList<RosField> fields, bool isTime = false)
{
    public string Name { get; } = name;
    public IReadOnlyList<RosField> Fields { get; } = fields;
    public bool IsTime { get; } = isTime;

    public JsonObject CreateMessage()
    {
        // Each field's default comes from RosField.CreateDefault, so nested fields produce nested
        // objects and array fields produce whatever that method builds for them.
        JsonObject message = new();
        foreach (RosField field in Fields) message[field.Name] = field.CreateDefault();

        return message;
    }

    public bool TryValidateMessage(JsonObject message, out string error)
    {
        // The error text is reassigned as validation advances, so on failure it names the last
        // step reached: the time check, a missing field, an array shape or an element error.
        error = $"RosMessageType::TryValidateMessage 失败：{Name}";
        // Time messages must also pass RosPrimitive.TryTime on the object as a whole, on top of
        // the per-field checks below.
        if (IsTime && !RosPrimitive.TryTime(message, out _)) return false;
        foreach (RosField field in Fields)
        {
            error = $"RosMessageType::TryValidateMessage 找不到：{Name}.{field.Name}";
            // A missing property fails at once. Extra properties not in the schema are not checked
            // and do not cause a failure.
            if (!message.TryGetPropertyValue(field.Name, out JsonNode? node)) return false;
            if (field.ArrayKind == RosArrayKind.Scalar)
            {
                if (!ValidateElement(field, node, out error)) return false;

                continue;
            }

            error = $"RosMessageType::TryValidateMessage 陣列型別錯誤：{Name}.{field.Name}";
            // Array fields must arrive as a JSON array. Only fixed arrays are held to ArrayLength;
            // other arrays may have any count, including zero.
            if (node is not JsonArray array || (field.ArrayKind == RosArrayKind.Fixed && array.Count != field.ArrayLength))
                return false;
            foreach (JsonNode? item in array)
                if (!ValidateElement(field, item, out error))
                    return false;
        }

        // Cleared only on success, so a caller can rely on an empty error meaning the message
        // passed.
        error = string.Empty;

        return true;
    }

    /// <summary>
    /// Primitive fields delegate to the primitive's own check. Nested fields recurse into
    /// TryValidateMessage, but only when the node is a JSON object; null or any other node shape
    /// falls through to the type error.
    /// </summary>
    private static bool ValidateElement(RosField field, JsonNode? node, out string error)
    {
        if (field.Primitive != null) return field.Primitive.TryValidate(node, out error);

        if (field.Nested != null && node is JsonObject nested) return field.Nested.TryValidateMessage(nested, out error);

        error = $"RosMessageType::ValidateElement 欄位型別錯誤：{field.Name}.";

        return false;
    }

    /// <summary>
    /// Walks the address one segment at a time through nested schemas. On success it yields the
    /// leaf primitive, tagged with the innermost non-None unit seen along the path.
    /// </summary>
    public bool TryGetPrimitive(RosAddress address, out RosPrimitive? primitive)
    {
        primitive = null;
        RosMessageType message = this;
        RosUnit unit = RosUnit.None;
        for (int i = 0; i < address.Segments.Length; i++)
        {
            RosFieldSegment segment = address.Segments[i];
            RosField? field = message.Fields.FirstOrDefault(f => f.Name == segment.Name);
            // Rejects a missing field and any mismatch between indexing and array kind: an index
            // on a scalar, or no index on an array. A fixed array also rejects an index at or past
            // its length, for example covariance[36].
            if (field == null || (field.ArrayKind == RosArrayKind.Scalar) == segment.Index.HasValue ||
                (field.ArrayKind == RosArrayKind.Fixed && segment.Index >= field.ArrayLength)) return false;
            // A unit set deeper in the path overrides an outer one. For Twist "linear.x", linear
            // sets LinearVelocity and x has None, so the result is LinearVelocity. For Header
            // "stamp.sec", stamp's Time unit is kept.
            if (field.Unit != RosUnit.None) unit = field.Unit;
            if (i == address.Segments.Length - 1)
            {
                // A leaf is either a primitive, copied with the inherited unit, or a nested Time
                // message, which is exposed as one synthetic Time primitive. Any other nested leaf
                // fails.
                if (field.Primitive != null)
                    primitive = field.Primitive with { Unit = unit };
                else if (field.Nested?.IsTime == true)
                    primitive = new RosPrimitive(RosPrimitiveKind.Time, field.TypeName, 0, 0, 64, unit);

                return primitive != null;
            }

            // Every segment before the last must descend into a nested message. Addressing past a
            // primitive fails.
            if (field.Nested == null) return false;
            message = field.Nested;
        }

        return false;
    }

    /// <summary>
    /// Assumes every segment names an existing field holding the expected JSON shape. First, the
    /// null-forgiving access, AsArray and AsObject all throw otherwise, so the address is best
    /// checked first with TryGetPrimitive.
    /// </summary>
    public bool PrepareWritePath(JsonObject message, RosAddress address, out string error)
    {
        error = string.Empty;
        RosMessageType schema = this;
        JsonObject current = message;
        foreach (RosFieldSegment segment in address.Segments)
        {
            RosField field = schema.Fields.First(f => f.Name == segment.Name);
            JsonNode node = current[segment.Name]!;
            if (segment.Index.HasValue)
            {
                int index = segment.Index.Value;
                JsonArray array = node.AsArray();
                // Caps growth at index 65535. Below that, the array is padded with default
                // elements until the index exists, so writing position[3] into an empty array adds
                // four elements.
                if (index >= 65536) return false;
                while (array.Count <= index) array.Add(field.CreateElement());

                node = array[index]!;
            }

            // Primitive fields stay on the current object. Only nested fields move both the JSON
            // cursor and the schema one level down.
            if (field.Nested != null)
            {
                current = node.AsObject();
                schema = field.Nested;
            }
        }

        error = string.Empty;

        return true;
    }
}

internal static class RosTypeRegistry
{
    /// <summary>
    /// Built once at type initialisation and never changed afterwards. Learned types live in
    /// separate dictionaries passed to TryGet.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, RosMessageType> Types = Build();

    public static bool TryGetService(string name, out RosMessageType? request, out RosMessageType? response)
    {
        // A null name becomes empty and fails. The send_goal action suffix is removed first, so an
        // action path that ends in one of the three std_srvs names maps to that service.
        string canonical = (name ?? string.Empty).Replace("/_action/send_goal", string.Empty, StringComparison.Ordinal);
        request = response = null;
        // Only these three services are accepted. A match then looks up "<name>_Request" and
        // "<name>_Response", both of which Build registers.
        return (canonical == "std_srvs/srv/Trigger" ||
                canonical == "std_srvs/srv/SetBool" ||
                canonical == "std_srvs/srv/Empty")
               && Types.TryGetValue(canonical + "_Request", out request) && Types.TryGetValue(canonical + "_Response", out response);
    }

    public static bool TryGet(string name, out RosMessageType? type, IReadOnlyDictionary<string, RosMessageType>? learnedTypes = null)
    {
        type = null;
        if (string.IsNullOrWhiteSpace(name)) return false;
        string normalized = RosWireProtocol.NormalizeTypeName(name, false);

        // Learned types win over built-ins with the same normalized name.
        return (learnedTypes != null && learnedTypes.TryGetValue(normalized, out type)) || Types.TryGetValue(normalized, out type);
    }

    public static bool IsRejected(string type, out string reason)
    {
        string normalized = RosWireProtocol.NormalizeTypeName(type ?? string.Empty, false);
        // An empty reason means the type is allowed. Twist is rejected here as a top-level type,
        // yet it is still built, because TwistStamped and TwistWithCovariance nest it.
        reason = normalized switch
        {
            "sensor_msgs/Image" or "sensor_msgs/CompressedImage" or "sensor_msgs/PointCloud2" or "sensor_msgs/LaserScan" or "nav_msgs/OccupancyGrid" => normalized + " 超過 v1 資料量限制",
            "geometry_msgs/Twist" => normalized + " 不得自動透過 cmd_vel 控制機器人",
            _ when normalized.StartsWith("nav_msgs/Action", StringComparison.Ordinal) || normalized.StartsWith("control_msgs/Action", StringComparison.Ordinal) => normalized + " 必須等 action feedback 模型完成",
            _ => string.Empty
        };

        return reason.Length > 0;
    }

    public static IReadOnlyDictionary<string, RosMessageType> RegisterFromTypeDefs(IReadOnlyList<RosTypeDef> definitions)
    {
        // Keys are normalized names. ToDictionary throws if two definitions normalize to the same
        // name.
        var defs = definitions.ToDictionary(d => RosWireProtocol.NormalizeTypeName(d.Type, false), StringComparer.Ordinal);
        var result = new Dictionary<string, RosMessageType>(StringComparer.Ordinal);
        var visiting = new HashSet<string>(StringComparer.Ordinal);

        // Depth-first resolution memoised in result, so a shared nested type is built once. The
        // visiting set holds the current chain and turns a self-referencing definition into a
        // FormatException instead of endless recursion.
        RosMessageType Resolve(string name)
        {
            name = RosWireProtocol.NormalizeTypeName(name, false);
            if (result.TryGetValue(name, out RosMessageType? existing)) return existing;
            // Nested types must be defined in this same batch. Built-in types are not consulted
            // here.
            if (!defs.TryGetValue(name, out RosTypeDef? definition)) throw new FormatException("typedesc 缺少 " + name);
            if (!visiting.Add(name)) throw new FormatException("ROS2 型別遞迴定義：" + name);
            if (definition.FieldNames.Count != definition.FieldTypes.Count || definition.FieldNames.Count != definition.FieldArrayLen.Count)
                throw new FormatException("typedesc 欄位數量不一致：" + name);
            var fields = new List<RosField>();
            for (int i = 0; i < definition.FieldNames.Count; i++)
            {
                string fieldName = definition.FieldNames[i];
                // A field name is accepted only if "/x#" plus the name parses as exactly one
                // unindexed segment. Duplicate names, and array lengths below -1 or above 65536,
                // are also refused.
                if (!RosAddressParser.TryParse("/x#" + fieldName, out RosAddress address, out _) || address.Segments.Length != 1 ||
                    address.Segments[0].Index.HasValue || fields.Any(f => f.Name == fieldName) ||
                    definition.FieldArrayLen[i] < -1 || definition.FieldArrayLen[i] > 65536)
                    throw new FormatException("typedesc 欄位名稱或陣列長度不合法：" + name + "." + fieldName);
                string fieldType = RosWireProtocol.NormalizeTypeName(definition.FieldTypes[i], false);
                RosPrimitive? primitive = RosPrimitive.FromName(fieldType);
                // Primitive fields store the primitive's own type name. Anything else is resolved
                // recursively before this field is added, so children always exist first.
                fields.Add(new RosField(fieldName, primitive?.TypeName ?? fieldType, primitive,
                    primitive == null ? Resolve(fieldType) : null, definition.FieldArrayLen[i]));
            }

            visiting.Remove(name);

            // IsTime is set by name, so a received Time definition gets the same whole-object time
            // check as the built-in one.
            return result[name] = new RosMessageType(name, fields, name == "builtin_interfaces/Time" || name == "builtin_interfaces/msg/Time");
        }

        // Every definition is resolved, including ones not referenced by others. The result holds
        // only learned types.
        foreach (string name in defs.Keys) Resolve(name);

        return result;
    }

    /// <summary>
    /// Insertion order matters: Nested looks up result[type] immediately, so Time must precede
    /// Header, Vector3 must precede Twist, and so on. Reordering throws KeyNotFoundException during
    /// static initialisation.
    /// </summary>
    private static Dictionary<string, RosMessageType> Build()
    {
        var result = new Dictionary<string, RosMessageType>(StringComparer.Ordinal);
        // Each std_msgs wrapper has a single field named "data" of the matching primitive.
        foreach ((string seq, string primitive) in new[] { ("Bool", "bool"), ("Byte", "byte"), ("Char", "char"), ("Int8", "int8"), ("Int16", "int16"), ("Int32", "int32"), ("Int64", "int64"), ("UInt8", "uint8"), ("UInt16", "uint16"), ("UInt32", "uint32"), ("UInt64", "uint64"), ("Float32", "float32"), ("Float64", "float64"), ("String", "string") })
            result["std_msgs/" + seq] = new RosMessageType("std_msgs/" + seq, [Primitive("data", primitive)]);
        result["std_msgs/Empty"] = new RosMessageType("std_msgs/Empty", Array.Empty<RosField>());
        foreach (string time in new[] { "builtin_interfaces/Time", "builtin_interfaces/msg/Time" }) result[time] = new RosMessageType(time, [Primitive("sec", "int32", RosUnit.Time), Primitive("nanosec", "uint32", RosUnit.Time)], true);
        result["std_msgs/Header"] = new RosMessageType("std_msgs/Header", [Nested("stamp", "builtin_interfaces/Time", RosUnit.Time, result), Primitive("frame_id", "string")]);
        result["rosgraph_msgs/Clock"] = new RosMessageType("rosgraph_msgs/Clock", [Nested("clock", "builtin_interfaces/Time", RosUnit.Time, result)]);
        result["geometry_msgs/Vector3"] = new RosMessageType("geometry_msgs/Vector3", [Primitive("x", "float64"), Primitive("y", "float64"), Primitive("z", "float64")]);
        result["geometry_msgs/Point"] = new RosMessageType("geometry_msgs/Point", [Primitive("x", "float64"), Primitive("y", "float64"), Primitive("z", "float64")]);
        result["geometry_msgs/Quaternion"] = new RosMessageType("geometry_msgs/Quaternion", [Primitive("x", "float64"), Primitive("y", "float64"), Primitive("z", "float64"), Primitive("w", "float64")]);
        result["geometry_msgs/Twist"] = new RosMessageType("geometry_msgs/Twist", [Nested("linear", "geometry_msgs/Vector3", RosUnit.LinearVelocity, result), Nested("angular", "geometry_msgs/Vector3", RosUnit.AngularVelocity, result)]);
        result["geometry_msgs/Pose"] = new RosMessageType("geometry_msgs/Pose", [Nested("position", "geometry_msgs/Point", RosUnit.Length, result), Nested("orientation", "geometry_msgs/Quaternion", RosUnit.None, result)]);
        result["geometry_msgs/Transform"] = new RosMessageType("geometry_msgs/Transform", [Nested("translation", "geometry_msgs/Vector3", RosUnit.Length, result), Nested("rotation", "geometry_msgs/Quaternion", RosUnit.None, result)]);
        result["geometry_msgs/TwistStamped"] = new RosMessageType("geometry_msgs/TwistStamped", [Nested("header", "std_msgs/Header", RosUnit.None, result), Nested("twist", "geometry_msgs/Twist", RosUnit.None, result)]);
        result["geometry_msgs/PoseStamped"] = new RosMessageType("geometry_msgs/PoseStamped", [Nested("header", "std_msgs/Header", RosUnit.None, result), Nested("pose", "geometry_msgs/Pose", RosUnit.None, result)]);
        result["geometry_msgs/TransformStamped"] = new RosMessageType("geometry_msgs/TransformStamped", [Nested("header", "std_msgs/Header", RosUnit.None, result), Primitive("child_frame_id", "string"), Nested("transform", "geometry_msgs/Transform", RosUnit.None, result)]);
        result["geometry_msgs/PoseWithCovariance"] = new RosMessageType("geometry_msgs/PoseWithCovariance", [Nested("pose", "geometry_msgs/Pose", RosUnit.None, result), Primitive("covariance", "float64", length: 36)]);
        result["geometry_msgs/TwistWithCovariance"] = new RosMessageType("geometry_msgs/TwistWithCovariance", [Nested("twist", "geometry_msgs/Twist", RosUnit.None, result), Primitive("covariance", "float64", length: 36)]);
        result["nav_msgs/Odometry"] = new RosMessageType("nav_msgs/Odometry", [Nested("header", "std_msgs/Header", RosUnit.None, result), Primitive("child_frame_id", "string"), Nested("pose", "geometry_msgs/PoseWithCovariance", RosUnit.None, result), Nested("twist", "geometry_msgs/TwistWithCovariance", RosUnit.None, result)]);
        result["std_srvs/srv/Trigger_Request"] = new RosMessageType("std_srvs/srv/Trigger_Request", Array.Empty<RosField>());
        result["std_srvs/srv/Trigger_Response"] = new RosMessageType("std_srvs/srv/Trigger_Response", [Primitive("success", "bool"), Primitive("message", "string")]);
        result["std_srvs/srv/SetBool_Request"] = new RosMessageType("std_srvs/srv/SetBool_Request", [Primitive("data", "bool")]);
        result["std_srvs/srv/SetBool_Response"] = new RosMessageType("std_srvs/srv/SetBool_Response", [Primitive("success", "bool"), Primitive("message", "string")]);
        result["std_srvs/srv/Empty_Request"] = new RosMessageType("std_srvs/srv/Empty_Request", Array.Empty<RosField>());
        result["std_srvs/srv/Empty_Response"] = new RosMessageType("std_srvs/srv/Empty_Response", Array.Empty<RosField>());
        // Length 0 is used for the variable-length JointState arrays. Covariance uses 36 and plain
        // fields use the default -1.
        result["sensor_msgs/JointState"] = new RosMessageType("sensor_msgs/JointState", [Nested("header", "std_msgs/Header", RosUnit.None, result), Primitive("name", "string", length: 0), Primitive("position", "float64", RosUnit.Angle, 0), Primitive("velocity", "float64", RosUnit.AngularVelocity, 0), Primitive("effort", "float64", length: 0)]);

        return result;
    }

    /// <summary>
    /// Builds a field from a primitive type name. The length defaults to -1, the value every plain
    /// field in Build uses.
    /// </summary>
    internal static RosField Primitive(string name, string primitive, RosUnit unit = RosUnit.None, int length = -1) => new(name, primitive, RosPrimitive.FromName(primitive), null, length, unit);
    /// <summary>
    /// The nested field reuses the schema instance already in the table rather than a copy, and it
    /// is never an array.
    /// </summary>
    private static RosField Nested(string name, string type, RosUnit unit, Dictionary<string, RosMessageType> result) => new(name, type, null, result[type], -1, unit);
}

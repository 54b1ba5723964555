/*
 * Holds the fixed strings of the rosbridge v2 JSON protocol: operation names, frame and rosapi
 * reply fields, error texts for the frame parser and the rosapi payload readers, type-name
 * separators, and the address and status conventions of RosWireProtocol. None of it executes
 * logic; the values matter because they must match, character for character, what the rosbridge
 * server sends and expects.
 */
namespace dalnebex.Connect.Protocols.Ros;

/// <summary>rosbridge v2 operation names (the <c>op</c> field).</summary>
internal static class op
{
    public const string advertise = "advertise";
    public const string unadvertise = "unadvertise";
    public const string publish = "publish";
    public const string subscribe = "subscribe";
    public const string unsubscribe = "unsubscribe";
    public const string callService = "call_service";
    public const string serviceResponse = "service_response";
    public const string status = "status";
    /// <summary>
    /// Large messages arrive split into fragment frames, which carry the id, num, total and data
    /// fields; the fragment errors below cover their validation.
    /// </summary>
    public const string fragment = "fragment";
    /// <summary>
    /// Compressed frames use this op; err.pngWarn is the text for them, since they are not
    /// supported.
    /// </summary>
    public const string png = "png";
}

/// <summary>rosbridge v2 frame fields and the rosapi service reply fields.</summary>
internal static class fld
{
    public const string op = "op";
    public const string id = "id";
    public const string topic = "topic";
    public const string type = "type";
    public const string msg = "msg";
    /// <summary>
    /// rosbridge subscribe options: throttle_rate is the minimum time in milliseconds between
    /// messages, and queue_length is how many messages the server may buffer.
    /// </summary>
    public const string throttleRate = "throttle_rate";
    public const string queueLength = "queue_length";
    public const string service = "service";
    public const string args = "args";
    public const string values = "values";
    public const string result = "result";
    public const string level = "level";
    public const string num = "num";
    public const string total = "total";
    public const string data = "data";

    /// <summary>
    /// Fields of rosapi service replies, requested through the services in RosServiceConstants.
    /// </summary>
    public const string topics = "topics";
    public const string types = "types";
    public const string typedefs = "typedefs";
    public const string fieldnames = "fieldnames";
    public const string fieldTypes = "fieldtypes";
    public const string fieldArrayLens = "fieldarraylen";
    public const string examples = "examples";
    public const string publishers = "publishers";
    public const string subscribers = "subscribers";
    public const string services = "services";
    public const string nodes = "nodes";
    public const string publishing = "publishing";
    public const string subscribing = "subscribing";
}

/// <summary>Errors of the rosbridge frame parser and the rosapi payload readers.</summary>
internal static class err
{
    public const string invalidJson = "Invalid rosbridge JSON: ";
    public const string jsonObject = "rosbridge message is not a JSON object.";
    public const string missingOp = "rosbridge message has no op.";
    public const string publishNoTopic = "publish message has no topic.";
    public const string fragmentBad = "fragment message has an invalid id, num, total or data.";
    public const string pngWarn = "png-compressed messages are not supported; disable compression on the rosbridge server.";
    /// <summary>
    /// In a topics reply, topics and types are parallel arrays: entry i of each belongs to the same
    /// topic.
    /// </summary>
    public const string topicsLength = "topics and types differ in length.";
    public const string missingTypeField = "values has no type field.";
    public const string typedefsMissing = "values has no typedefs array.";
    public const string typedefTypeMissing = "typedef has no type.";
    public const string fieldArrayLensMissing = "typedef has no fieldarraylen array.";
    /// <summary>
    /// The four typedef arrays are parallel, so index i describes the same field in each of them.
    /// </summary>
    public const string typedefLengths = "typedef fieldnames, fieldtypes, fieldarraylen and examples differ in length.";
    public const string invalidArrayLength = "typedef has an invalid array length.";
    public const string valuesNotObject = "values is not a JSON object.";
    public const string stringsNotArray = "expected an array of strings.";
    public const string stringsItems = "array contains a non-string item.";
    public const string fragmentLimit = "fragment exceeds the fragment count or size limit.";
    public const string fragmentMemory = "too many fragmented messages pending.";
    public const string fragmentConflict = "fragment conflicts with an earlier part of the same message.";
    public const string fragmentTooLarge = "fragmented message exceeds the size limit.";
}

/// <summary>Separators of ROS type names (package/Type, package/msg/Type).</summary>
internal static class sep
{
    public const string slash = "/";
    /// <summary>
    /// Tells the two type spellings apart: "geometry_msgs/msg/PoseStamped" contains "/msg/", while
    /// "geometry_msgs/PoseStamped" has a single slash.
    /// </summary>
    public const string msgInfix = "/msg/";
}

internal static partial class RosWireProtocol
{
    /// <summary>Wire type of a signal without a direction type: "Read " + its data kind.</summary>
    public const string DefaultTypePrefix = "Read ";
    public const string WriteDirection = "Write";
    /// <summary>A field suffix that makes a bare topic name a parseable read address (topic check only).</summary>
    public const string ReadDirection = Separator + "Read";

    /// <summary>rosbridge status levels (the <c>level</c> field of a status op).</summary>
    public const string LevelWarning = "warning";
    /// <summary>
    /// Also forms RosConventions.ServiceErrorSuffix, so a service trigger's error leg is named
    /// ".error".
    /// </summary>
    public const string LevelError = "error";
    public const string LevelFatal = "fatal";

    /// <summary>Topic/field separator of a ROS address ("/topic#field").</summary>
    public const string Separator = "#";
    /// <summary>
    /// Aliases of fld.topic and fld.type, so addresses and frames share one spelling of these field
    /// names.
    /// </summary>
    public const string TopicField = fld.topic;
    public const string TypeField = fld.type;
    /// <summary>sensor_msgs/JointState joint name array.</summary>
    public const string JointStateNameField = "name";
}

namespace dalnebex.Connect.Protocols.Ros;

internal static partial class RosConventions
{
    public const string GeometryMsgType = "geometry_msgs";
    public const string GeometryMsgsPoseStamped = "geometry_msgs/PoseStamped";
    /// <summary>The ROS 2 spelling, should a type reach the check unnormalized.</summary>
    public const string GeometryPoseStamped = "geometry_msgs/msg/PoseStamped";

    public const string PrimitiveFloat64 = "float64";

    /// <summary>Pose fields (geometry_msgs/Pose) and JointState.position.</summary>
    public const string PositionField = "position";
    public const string OrientationField = "orientation";
    public const string GeometryPositionField = "position";
    public const string GeometryOrientationField = "orientation";
    public const string X = "x";
    public const string Y = "y";
    public const string Z = "z";
    public const string GeometryW = "w";

    /// <summary>Id prefix of the service calls Connect sends.</summary>
    public const string FragmentIdPrefix = "dalnebex-";

    /// <summary>Request/response roles of a service tag address ("/service#Request.field").</summary>
    public const string RequestPrefix = "Request";
    public const string ResponsePrefix = "Response";

    /// <summary>std_srvs-style response text field.</summary>
    public const string ServiceMessageField = "message";
    public const string ServiceCallField = "call";

    /// <summary>Status legs of a service trigger: {prefix}.call/.busy/.success/.error/.message.</summary>
    public const string ServiceBusy = "busy";
    public const string ServiceSuccess = "success";
    public const string ServiceCallSuffix = "." + ServiceCallField;
    public const string ServiceBusySuffix = "." + ServiceBusy;
    public const string ServiceSuccessSuffix = "." + ServiceSuccess;
    public const string ServiceErrorSuffix = "." + RosWireProtocol.LevelError;
    public const string ServiceMessageSuffix = "." + ServiceMessageField;
}

/// <summary>rosapi services used by discovery.</summary>
internal static class RosServiceConstants
{
    public const string GetTopics = "/rosapi/topics";
    public const string GetPublishers = "/rosapi/publishers";
    public const string GetSubscribers = "/rosapi/subscribers";
    public const string GetMessageDetails = "/rosapi/message_details";
}

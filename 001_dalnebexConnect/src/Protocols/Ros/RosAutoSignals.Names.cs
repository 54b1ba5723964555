namespace dalnebex.Connect.Protocols.Ros;

internal static partial class RosAutoSignals
{
    public const string WebSocketScheme = "ws";
    public const string WebSocketSecureScheme = "wss";

    /// <summary>Topic modes: the ordinary (default) topic, the jog JointState shape, the pose shape, PoseStamped.</summary>
    public const string ModeGeneric = "subscribe";
    public const string ModeJointState = "jog";
    public const string ModePose = "pose";
    public const string ModePoseStamped = "PoseStamped";

    /// <summary>Wire types of the signals the worker registers itself.</summary>
    public const string PoseReadType = "Read Float";
    public const string PoseWriteType = "Write Float";
    public const string ServiceCallType = "Write Bool";
    public const string ServiceStatusType = "Read Bool";
    public const string ServiceMessageType = "Read String";
}

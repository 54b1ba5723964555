using dalnebex.Connect.Core;

namespace dalnebex.Connect.Protocols.Ros;

/// <summary>Texts of the ROS primitive codec: signal kinds, ROS type names, time fields and errors.</summary>
internal static class Out
{
    public static string Ex() => "";

    /// <summary>Connect signal kinds a primitive maps to (the kinds RosWorker compiles).</summary>
    public static string Vi() => SignalDataType.Bool;
    public static string fm() => SignalDataType.String;
    public static string VJ() => SignalDataType.Double;
    public static string fk() => SignalDataType.Float;

    /// <summary>
    /// ROS primitive type names as the codec matches them.
    /// </summary>
    public static string abm() => "bool";
    public static string abo() => "string";
    /// <summary>ROS 2 IDL aliases of float32/float64.</summary>
    public static string abT() => "float";
    public static string abq() => "double";
    /// <summary>
    /// Canonical names; float and double above are only aliases of these.
    /// </summary>
    public static string abt() => "float32";
    public static string abU() => "float64";

    /// <summary>builtin_interfaces/Time fields.</summary>
    public static string abu() => "sec";
    /// <summary>
    /// These must stay equal to the sec and nanosec field names that RosTypeRegistry builds for
    /// builtin_interfaces/Time.
    /// </summary>
    public static string abV() => "nanosec";

    /// <summary>Unit mode that passes ROS SI units through unconverted.</summary>
    public static string abM() => "Ros";

    public static string abv() => "Value is not a valid ";
    public static string pX() => ".";
    public static string abZ() => "ROS value cannot be read as ";
    public static string abz() => "ROS integer is outside the Int32 range; use a Float signal.";
    public static string aCA() => "ROS value is outside the Float range.";
}

namespace dalnebex.Connect.Config;

/// <summary>
/// Interface type ids as stored in <see cref="InterfaceConfig.Type"/> and listed by the
/// interface-type catalog (compared case-insensitively; <see cref="InterfaceType"/> holds the
/// upper-cased worker keys).
/// </summary>
public static class InterfaceTypes
{
    public const string DTrack = "dtrack";
    /// <summary>
    /// Constant names differ from the ids: DensoRcap is "denso", FanucRmi is "fanuc".
    /// </summary>
    public const string DensoRcap = "denso";
    public const string FanucRmi = "fanuc";
    public const string Festo = "festo";
    public const string Fmi = "fmi";
    public const string IgusRebel = "igusrebel";
    /// <summary>KUKA KSS (RSI XML with the <c>Kuka</c> settings block, up to 6 axes).</summary>
    public const string KukaRsiXml = "kuka-kss";
    /// <summary>KUKA RSI server (<c>KukaRsi</c> settings block, up to 12 axes).</summary>
    public const string KukaRsiXmlLegacy = "kuka-rsi";
    /// <summary>MCP server entries: not a protocol worker, never gated by the document lease.</summary>
    public const string Mcp = "mcp";
    public const string NatNet = "natnet";
    /// <summary>
    /// This is the only mixed-case id. Because matching ignores case, it still pairs with the
    /// upper-cased ROBODK key.
    /// </summary>
    public const string RoboDk = "roboDk";
    public const string Ros = "ros";
    public const string Ros2 = "ros2";
    public const string Staubli = "staubli";
    public const string UniversalRobots = "universal-robots";
    public const string WandelbotsNova = "wandelbots-nova";
    public const string Yaskawa = "yaskawa";
}

/*
 * Lists the worker keys as upper-case string constants, matched against the upper-cased Type.
 * Several keys differ from their constant names or settings blocks, so a new interface type needs
 * its key to equal its catalog id upper-cased.
 */
namespace dalnebex.Connect.Config;

/// <summary>
/// Worker keys: the catalog type ids (<c>InterfaceTypeEndpoints.Catalog</c>) upper-cased, as
/// <c>WorkerManager.CreateWorker</c> switches on <c>iface.Type.ToUpperInvariant()</c>.
/// </summary>
public static class InterfaceType
{
    public const string Mqtt = "MQTT";
    /// <summary>CODESYS native (catalog "codesys", settings block <c>RestApi</c>).</summary>
    public const string RestApi = "CODESYS";
    public const string OpcUa = "OPCUA";
    public const string S7 = "S71";
    public const string TwinCat = "TWINCAT";
    public const string Modbus = "MODBUS";
    public const string ModbusServer = "MODBUS-SERVER";
    /// <summary>EtherNet/IP (CIP).</summary>
    public const string EthernetIp = "CIP";
    public const string CtrlX = "CTRLX";
    public const string CtrlXDataLayer = "CTRLX-DATALAYER";
    public const string Ros = "ROS";
    public const string Keba = "KEBA";
    /// <summary>
    /// KUKA-KSS and KUKA-RSI are separate keys, the upper-cased kuka-kss and kuka-rsi ids of
    /// InterfaceTypes.
    /// </summary>
    public const string Kuka = "KUKA-KSS";
    public const string KukaRsi = "KUKA-RSI";
    public const string UniversalRobots = "UNIVERSAL-ROBOTS";
    public const string IgusRebel = "IGUSREBEL";
    public const string Mitsubishi = "MITSUBISHI";
    public const string Udp = "UDP";
    public const string DTrack = "DTRACK";
    public const string NatNet = "NATNET";
    public const string WebSocket = "WEBSOCKET";
    public const string RoboDk = "ROBODK";
    public const string WandelbotsNova = "WANDELBOTS-NOVA";
    public const string Staubli = "STAUBLI";
    public const string Yaskawa = "YASKAWA";
    public const string Festo = "FESTO";
    public const string Fanuc = "FANUC";
    public const string Denso = "DENSO";
    /// <summary>
    /// The key WINMODREDIS is not derived from the WinmodY200 name.
    /// </summary>
    public const string WinmodY200 = "WINMODREDIS";
    public const string Pvi = "PVI";
    public const string Abb = "ABB-ROBOTSTUDIO";
    /// <summary>
    /// Shared memory goes by SHM.
    /// </summary>
    public const string Shm = "SHM";
    public const string PlcSimAdvanced = "PLCSIM-ADVANCED";
    public const string Fmi = "FMI";
}

namespace dalnebex.Connect.Config;

public sealed partial class UdpSettings
{
    /// <summary>
    /// Only lists sent by <see cref="RemoteHost"/> are expected: the first datagram of an unknown NVL list
    /// from another station is reported once. Observation only, datagrams are never dropped. Default on.
    /// </summary>
    public bool FilterByRemote { get; set; } = true;
}

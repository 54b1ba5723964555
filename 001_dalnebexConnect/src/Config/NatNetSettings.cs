using Newtonsoft.Json;

namespace dalnebex.Connect.Config;

/// <summary>
/// NatNet Motion Capture Plugin Settings
/// Connects to OptiTrack Motive to receive rigid body/skeleton tracking data
/// </summary>
/// <param name="ServerAddress">IP address of the Motive server (where the data comes from, typically your own PC)</param>
/// <param name="CommandPort">Command port for server communication (default: 1510)</param>
/// <param name="MulticastGroup">Multicast group address for data streaming (e.g., "239.255.42.99")</param>
/// <param name="DataPort">Data port for receiving multicast motion capture data (default: 1511, but we choose default by OptiTrack)</param>
/// <param name="LocalInterface">Local network interface IP to bind to</param>
/// <param name="BodyIds">Optional list of body IDs to receive data for (empty = all bodies)</param>
/// <param name="BitstreamVersion">NatNet protocol version to request. "AUTO" lets the agent adopt the server's advertised version from the connect handshake (recommended).</param>
/// <param name="SourceUpAxis">Up axis the tracker's database is authored in (Y-up or Z-up); poses are remapped to Unity world-up Y.</param>
public sealed class NatNetSettings
{
    public string ServerAddress { get; set; } = "";
    public int CommandPort { get; set; } = NatNetProtocol.DefaultCommandPort;
    public string MulticastGroup { get; set; } = NatNetProtocol.DefaultMulticastGroup;
    public int DataPort { get; set; } = NatNetProtocol.DefaultMulticastPort;
    public string LocalInterface { get; set; } = "";
    public string BitstreamVersion { get; set; } = NatNetProtocol.DefaultBitstreamVersion;
    /// <summary>
    /// Replace makes a JSON list overwrite this empty default instead of being appended to it.
    /// </summary>
    [JsonProperty(ObjectCreationHandling = ObjectCreationHandling.Replace)]
    public List<int> BodyIds { get; set; } = new List<int>();
    public TrackingUpAxis SourceUpAxis { get; set; } = AxisNormalizer.DefaultSourceUpAxis;
    public int TimeoutMs { get; set; } = 3000;

    /// <summary>
    /// Validates ranges, addresses and the supported BitstreamVersion values.
    /// </summary>
    /// <returns>An error message, or null when the settings are valid.</returns>
    internal string? ValidationError()
    {
        // Checks run in order and only the first failure is returned, so a bad port is reported
        // before any address error.
        if (CommandPort < 1 || CommandPort > 65535 || DataPort < 1 || DataPort > 65535)
        {
            return "CommandPort and DataPort must each be in 1..65535.";
        }

        // A blank ServerAddress passes here; only the AUTO branch below insists on one.
        if (!string.IsNullOrWhiteSpace(ServerAddress) && !IsIpAddress(ServerAddress))
        {
            return "ServerAddress must be an IP address.";
        }

        // The AUTO sentinel case-insensitively survives validation; concrete
        // versions keep the case-sensitive ordinal equality.
        if (string.Equals(BitstreamVersion, NatNetProtocol.AutoBitstreamVersion, StringComparison.OrdinalIgnoreCase))
        {
            // AUTO still requires a valid ServerAddress so the command-channel
            // Connect() call has somewhere to talk before the version is known.
            if (!IsIpAddress(ServerAddress))
            {
                return "BitstreamVersion \"AUTO\" requires a valid ServerAddress (it must be used to negotiate the version).";
            }
        }
        else
        {
            // Ordinal, case-sensitive comparison: only the exact constant strings pass, unlike
            // AUTO above.
            var v = BitstreamVersion;
            if (v != NatNetProtocol.DefaultBitstreamVersion
                && v != NatNetProtocol.V33BitstreamVersion
                && v != NatNetProtocol.V40BitstreamVersion)
            {
                return "Unsupported BitstreamVersion: " + BitstreamVersion;
            }
        }

        if (!string.IsNullOrWhiteSpace(LocalInterface) && !IsIpAddress(LocalInterface))
        {
            return "LocalInterface must be an IP address (e.g., \"192.168.10.1\").";
        }

        // An empty or blank MulticastGroup skips both multicast checks.
        if (!string.IsNullOrWhiteSpace(MulticastGroup))
        {
            if (!IsIpAddress(MulticastGroup))
            {
                return "MulticastGroup must be an IPv4 multicast address (224.0.0.0/4).";
            }

            // Parse cannot throw here because IsIpAddress has just accepted the same string.
            var firstOctet = System.Net.IPAddress.Parse(MulticastGroup).GetAddressBytes()[0];
            if (firstOctet is < 224 or > 239) // 224.0.0.0/4 = IPv4 multicast range
            {
                return "MulticastGroup must be an IPv4 multicast address (224.0.0.0/4).";
            }
        }

        // A null list fails too. [1, 2, 1] has 2 distinct of 3 entries and fails; an empty list
        // passes and means all bodies.
        if (BodyIds is null || BodyIds.Distinct().Count() != BodyIds.Count)
        {
            return "BodyIds must be a list of distinct integers.";
        }

        // Catches enum values other than Y and Z, which a numeric JSON value or integer cast can
        // produce.
        if (SourceUpAxis is not (TrackingUpAxis.Y or TrackingUpAxis.Z))
        {
            return $"Unsupported SourceUpAxis '{SourceUpAxis}'.";
        }

        // Same 50..60000 window as DTrack, but here an out-of-range value is rejected rather than
        // clamped.
        if (TimeoutMs is < 50 or > 60000)
        {
            return "TimeoutMs must be in the range 50..60000.";
        }

        return null;
    }

    /// <summary>
    /// IPv4 only: an IPv6 literal such as ::1 parses but is refused.
    /// </summary>
    internal static bool IsIpAddress(string value) =>
        System.Net.IPAddress.TryParse(value, out var ip) && ip.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork;
}

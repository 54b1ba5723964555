namespace dalnebex.Connect.Config;

/// <summary>OptiTrack NatNet defaults and the bitstream versions the parser reads (3.1, 4.0, 4.1).</summary>
public static class NatNetProtocol
{
    /// <summary>Motive's command (request/response) port.</summary>
    public const int DefaultCommandPort = 1510;
    /// <summary>Motive's default multicast data group and port.</summary>
    public const string DefaultMulticastGroup = "239.255.42.99";
    /// <summary>
    /// Frames arrive on 1511, one above the 1510 command port. Both are Motive defaults, and the
    /// multicast group above goes with this port.
    /// </summary>
    public const int DefaultMulticastPort = 1511;

    /// <summary>Sentinel: adopt the version the server advertises in its ServerInfo reply.</summary>
    public const string AutoBitstreamVersion = "AUTO";

    /// <summary>NatNet 4.1 (Motive 3.1 and later; frames carry block sizes).</summary>
    public const string DefaultBitstreamVersion = "4.1";
    /// <summary>NatNet 4.0 (Motive 3.0).</summary>
    public const string V40BitstreamVersion = "4.0";
    /// <summary>The NatNet 3.x bitstream (Motive 2.x), read as 3.1.</summary>
    public const string V33BitstreamVersion = "3.1";
}

/// <summary>Source up-axis of a tracker database before poses are remapped to Y-up.</summary>
public static class AxisNormalizer
{
    /// <summary>Motive authors in Y-up by default.</summary>
    public const TrackingUpAxis DefaultSourceUpAxis = TrackingUpAxis.Y;
}

/// <summary>Signal naming of the tracking interfaces (as the DTrack worker names them).</summary>
public static class InterfaceDefinitions
{
    /// <summary>Frame counter signal before an interface id is known.</summary>
    public const string TrackingFrame = "FrameCounter";
    /// <summary>Frame counter signal: <c>{id}_FrameCounter</c>.</summary>
    public const string TrackingFrameSuffix = "_" + TrackingFrame;
    /// <summary>Body signal prefix: <c>{id}_Body{n}</c>.</summary>
    public const string AutoBodyPrefix = "_Body";
}

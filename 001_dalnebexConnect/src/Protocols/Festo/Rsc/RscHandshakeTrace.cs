namespace dalnebex.Connect.Protocols.Festo.Rsc;

/// <summary>
/// Both frames of the connection handshake, with the outcome of the version detection they carried.
/// </summary>
internal sealed record RscHandshakeTrace(
    RscVersionProbeOutcome ProbeOutcome = RscVersionProbeOutcome.NotAnswered,
    RscHandshakeFrame? ProbeReply = null,
    RscHandshakeFrame? ConnectConfirm = null)
{
    /// <summary>
    /// A dash stands for a frame still null, which is what the defaults give.
    /// </summary>
    internal string Summary => $"probe {ProbeOutcome} (reply {ProbeReply?.Summary ?? "-"}; CONNECT {ConnectConfirm?.Summary ?? "-"})";
};

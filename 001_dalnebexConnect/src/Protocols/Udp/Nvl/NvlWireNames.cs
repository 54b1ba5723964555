namespace dalnebex.Connect.Protocols.Udp.Nvl;

/// <summary>Wire-type prefix of NVL signals whose type carries no direction: values received from the list.</summary>
internal static class WireTypes
{
    /// <summary>Receive direction (no <c>Send</c> marker); the value kind is appended.</summary>
    public const string Scalar = "Receive";
}

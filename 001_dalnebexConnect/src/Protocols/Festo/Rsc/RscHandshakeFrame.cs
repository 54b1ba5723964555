namespace dalnebex.Connect.Protocols.Festo.Rsc;

/// <summary>
/// A RSC frame observed during the connection handshake: the decoded header and as much of the payload as can be read up front.
/// RSC is a binary protocol, so the payload is carried as a hexadecimal rendering rather than a decoded value.
/// </summary>
internal sealed record RscHandshakeFrame(RscHeader Header, string PayloadHexPrefix)
{
    /// <summary>
    /// One-line view of the header fields; the ServiceProviderHandle and the payload hex are left
    /// out.
    /// </summary>
    internal string Summary => $"version {Header.Version}, flags {Header.Flags}, {Header.CommandType}, additional header {Header.AdditionalHeaderSize}, data {Header.DataLength}, service {Header.ServiceHandle}, method {Header.MethodHandle}";
};

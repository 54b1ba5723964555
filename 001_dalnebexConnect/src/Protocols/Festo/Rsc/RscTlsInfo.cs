namespace dalnebex.Connect.Protocols.Festo.Rsc;

/// <summary>What the TLS handshake of an RSC connection negotiated and which certificate the controller presented.</summary>
internal sealed record RscTlsInfo(string Protocol, string CipherSuite, string? Subject, string? Thumbprint, string PolicyErrors);

namespace dalnebex.Connect.Protocols.Udp;

/// <summary>Address-format texts the UDP interface reports for an NVL address it cannot parse.</summary>
internal static class UdpInterfaceConfig
{
    /// <summary>The text has the NVL shape ('/') but not a valid list, offset, type or capacity.</summary>
    public const string AddressShapeHint =
        "Invalid NVL address: list and offset are 0..65535, the type a CODESYS type (BOOL, INT, REAL, STRING, ...); only STRING and WSTRING take a capacity (1..255, 80 when omitted).";

    /// <summary>The text is not an NVL address at all.</summary>
    public const string ExpectedAddressFormat =
        "Expected an NVL address '{ListId}/{Offset}:{Type}', for example '101/2:BOOL' or '201/216:STRING(64)'.";
}

namespace Evlarel.Services
{
    /// <summary>
    /// OPC UA style status code: Good = 0, the top bit marks a bad result
    /// </summary>
    public enum StatusCode : uint
    {
        Good = 0x00000000,
        Uncertain = 0x40000000,
        Bad = 0x80000000,
        BadInternalError = 0x80020000,
        BadTimeout = 0x800A0000,
        BadUserAccessDenied = 0x801F0000,
        BadNotSupported = 0x803D0000,
        BadNotFound = 0x803E0000,
        BadInvalidArgument = 0x80AB0000,
        BadInvalidState = 0x80AF0000,
    }
}

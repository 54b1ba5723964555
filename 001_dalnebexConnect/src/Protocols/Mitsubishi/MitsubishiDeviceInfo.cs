/*
 * Holds one device code's fixed traits, including its highest CSV address.
 */
namespace dalnebex.Connect.Protocols.Mitsubishi;

internal readonly record struct MitsubishiDeviceInfo(
    MitsubishiDevice Device,
    bool IsBit,
    bool IsHex,
    bool ReadOnly,
    int CsvMaxAddress,
    string Description);

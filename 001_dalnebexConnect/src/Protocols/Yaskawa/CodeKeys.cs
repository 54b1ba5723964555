using dalnebex.Connect.Core;

namespace dalnebex.Connect.Protocols.Yaskawa;

/// <summary>Wire-type keys of the Yaskawa signals.</summary>
internal static class CodeKeys
{
    /// <summary>Prefix of a writable (read/write) wire type: the PLC-input marker, i.e. Connect writes it.</summary>
    public const string Rw = "PLCInput";
}

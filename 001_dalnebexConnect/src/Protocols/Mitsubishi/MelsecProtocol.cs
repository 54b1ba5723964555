using System.Text.Json;
using dalnebex.Connect.Protocols.S7.S7CommPlus;
using dalnebex.Connect.Worker;

namespace dalnebex.Connect.Protocols.Mitsubishi;

internal enum MitsubishiDevice
{
    X,
    Y,
    M,
    S,
    SM,
    D,
    W,
    R,
    SD,
    T,
    C,
}

internal enum MitsubishiValueType
{
    Bool,
    Int16,
    Int32,
    Float,
}

/*
 * The device areas an address can name, and the four value types read from them.
 */
using System.Text.Json;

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

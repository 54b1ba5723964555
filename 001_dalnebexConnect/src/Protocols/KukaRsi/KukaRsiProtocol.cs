using System.Text.Json;
using dalnebex.Connect.Worker;

namespace dalnebex.Connect.Protocols.KukaRsi;

internal enum RsiField
{
    Missing,
    Ok,
    Invalid,
}

internal enum KukaRsiAddressKind
{
    DigIn,
    DigOut,
    AnaIn,
    AnaOut,
    Axis,
}

using System.Text.Json;
using dalnebex.Connect.Worker;

namespace dalnebex.Connect.Protocols.Kuka;

internal enum KukaAddressKind
{
    In,
    Out,
    Axis,
}

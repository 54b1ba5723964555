using System.Text.Json;
using dalnebex.Connect.Worker;

namespace dalnebex.Connect.Protocols.WandelbotsNova;

internal enum NovaAddressKind
{
    Axis,
    Io,
    ProgRun,
    ProgStop,
    ProgLoop,
}

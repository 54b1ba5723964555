/*
 * Address kinds: axes, I/O, and program run, stop and loop.
 */
using System.Text.Json;

namespace dalnebex.Connect.Protocols.WandelbotsNova;

internal enum NovaAddressKind
{
    Axis,
    Io,
    ProgRun,
    ProgStop,
    ProgLoop,
}

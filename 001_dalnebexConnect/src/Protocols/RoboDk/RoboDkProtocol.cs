
/*
 * Address kinds: axes, parameters, program run, stop and loop, and simulation speed.
 */
namespace dalnebex.Connect.Protocols.RoboDk;

internal enum RoboDkAddressKind
{
    Axis,
    Param,
    ProgRun,
    ProgStop,
    ProgLoop,
    SimSpeed,
}

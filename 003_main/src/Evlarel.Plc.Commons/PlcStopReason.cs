/*
 * Reasons a PLC stopped; None is the zero default.
 */
namespace Evlarel.Plc.Commons.Domain
{
    public enum PlcStopReason
    {
        None,
        PlcStop,
        PlcError,
        SystemShutdown,
        SystemTerminate,
        NoLicense,
    }
}

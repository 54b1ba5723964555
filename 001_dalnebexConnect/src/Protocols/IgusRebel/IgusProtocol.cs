/*
 * Seven address kinds, ranging from axes and signals to joint and Cartesian moves.
 */
using System.Text.Json;

namespace dalnebex.Connect.Protocols.IgusRebel;

internal enum IgusAddressKind
{
    Axis,
    DigitalOut,
    GlobalSignal,
    Override,
    Active,
    MoveJoint,
    MoveCart,
}

using System.Text.Json;
using dalnebex.Connect.Worker;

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

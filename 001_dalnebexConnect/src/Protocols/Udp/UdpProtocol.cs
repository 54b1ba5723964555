/*
 * Three value types a UDP address can carry: bool, int and real.
 */
using System.Text.Json;
using dalnebex.Connect.Worker;

namespace dalnebex.Connect.Protocols.Udp;

internal enum UdpValueType
{
    Bool,
    Int,
    Real,
}

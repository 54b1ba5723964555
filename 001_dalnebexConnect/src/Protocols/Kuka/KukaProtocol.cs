/*
 * Three address kinds: inputs, outputs and axes.
 */
using System.Text.Json;

namespace dalnebex.Connect.Protocols.Kuka;

internal enum KukaAddressKind
{
    In,
    Out,
    Axis,
}

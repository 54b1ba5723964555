/*
 * A three-state result for checking one field, and five address kinds covering digital, analog and
 * axis data.
 */
using System.Text.Json;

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

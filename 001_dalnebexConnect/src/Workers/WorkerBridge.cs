/*
 * Enums for where a bridge owner comes from and the state of a bridge target. Unknown and Gone are
 * their zero values.
 */
using System.Text.Json;
using dalnebex.Connect.Config;
using dalnebex.Connect.Core;

namespace dalnebex.Connect.Workers;

public enum BridgeOwnerOrigin
{
    Unknown,
    Local,
    Remote,
}

internal enum BridgeTargetState
{
    Gone,
    AiOff,
    Ok,
}

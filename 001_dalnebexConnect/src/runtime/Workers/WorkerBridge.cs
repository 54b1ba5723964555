using System.Text.Json;
using dalnebex.Connect.Config;
using dalnebex.Connect.Core;
using dalnebex.Connect.Protocols.Kuka;
using dalnebex.Connect.Worker;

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

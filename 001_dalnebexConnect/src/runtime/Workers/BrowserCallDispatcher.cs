using dalnebex.Connect.ExternalIo;

namespace dalnebex.Connect.Workers;

public enum BrowserCallPurpose
{
    Ai,
    Internal,
}

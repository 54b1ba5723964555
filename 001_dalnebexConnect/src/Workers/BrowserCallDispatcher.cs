
/*
 * The purposes a browser call can carry: AI or internal.
 */
namespace dalnebex.Connect.Workers;

public enum BrowserCallPurpose
{
    Ai,
    Internal,
}

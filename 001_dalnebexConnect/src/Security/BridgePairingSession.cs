/*
 * Recognises a WebSocket handshake from its headers alone, and holds a pairing-candidate item key
 * and a two-second close deadline.
 */
using Microsoft.AspNetCore.Http;

namespace dalnebex.Connect.Security;

internal static class BridgePairingEndpoint
{
    public const string PairingCandidateKey = "rv.bridge.pairingCandidate";

    public static readonly TimeSpan CloseDeadline = TimeSpan.FromSeconds(2);

    public static bool IsWebSocketUpgrade(HttpRequest request)
    {
        var upgrade = request.Headers.Upgrade.ToString();
        var connection = request.Headers.Connection.ToString();
        // These are substring checks, so a Connection value such as "keep-alive, Upgrade" still
        // counts.
        return upgrade.Contains("websocket", StringComparison.OrdinalIgnoreCase)
            && connection.Contains("Upgrade", StringComparison.OrdinalIgnoreCase);
    }
}

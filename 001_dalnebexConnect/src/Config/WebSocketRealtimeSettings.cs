using Newtonsoft.Json;

namespace dalnebex.Connect.Config;

/// <summary>
/// WebSocket-Realtime plugin settings - a generic two-way JSON signal bus
/// carried over a WebSocket link. Runs as either server (Unity pushes signal
/// changes to subscribed remote clients) or client (connects out to an existing
/// dalnebex WebXR / remote-control server).
/// </summary>
/// <param name="IsServer">True = run the WebSocket listener (server role). False = connect to a client endpoint.</param>
/// <param name="UseSsl">True = wss:// (TLS) instead of ws://.</param>
/// <param name="Address">IP address the server binds to or the client connects to.</param>
/// <param name="Port">TCP port the server binds to or the client connects to.</param>
/// <param name="Path">WebSocket path (must match what a client/server on the other end serves, e.g. "/dalnebex-rt").</param>
/// <param name="ClientName">Name for the WebSocket client when acting as client role.</param>
/// <param name="BindAddress">Network interface (IP) to bind the server listener to.</param>
/// <param name="AllowedOrigins">List of CORS origins this server may serve (e.g. "http://localhost:5055").</param>
/// <param name="MaxMessageBytes">Hard cap on inbound message size (bytes).</param>
/// <param name="ApiKey">Optional API key.</param>
/// <param name="DefaultSignalDirection">Declared direction for signals that don't carry an explicit direction field: "input" (client pushes to Unity) or "output" (Unity pushes to client) or "both".</param>
/// <param name="UsePatternMatching">Recognise signals by a regex pattern list against the name string instead of exact match.</param>
/// <param name="InputPatterns">Regex whitelist applied to inbound signal names. Empty list = accept everything.</param>
/// <param name="OutputPatterns">Regex blacklist applied to outgoing signal names. Empty list = do not filter.</param>
/// <param name="OnlyTransmitChangedInputs">When true, the server only transmits inputs/IO whose value differs from what the client already acknowledged. When false (default), ALL inputs/IO are transmitted on every cycle regardless of change.</param>
public sealed class WebSocketRealtimeSettings
{
    /// <summary>
    /// Server role by default; set false to connect out as a client.
    /// </summary>
    public bool IsServer { get; set; } = true;
    public bool UseSsl { get; set; }
    public string Address { get; set; } = "";
    public int Port { get; set; } = 8080;
    /// <summary>
    /// Root path by default; the peer must serve or request the same path.
    /// </summary>
    public string Path { get; set; } = "/";
    public string ClientName { get; set; } = "dalnebex-ws-client";
    public string BindAddress { get; set; } = "";

    /// <summary>
    /// Replace keeps configured origins from being appended to the empty default.
    /// </summary>
    [JsonProperty(ObjectCreationHandling = ObjectCreationHandling.Replace)]
    public List<string> AllowedOrigins { get; set; } = new List<string>();

    /// <summary>
    /// 1 &lt;&lt; 20 is 1,048,576 bytes.
    /// </summary>
    public int MaxMessageBytes { get; set; } = 1 << 20; // 1 MiB

    public string? ApiKey { get; set; }

    /// <summary>
    /// Used only for signals without a direction field; "input" and "output" are the other values
    /// named in the class doc.
    /// </summary>
    public string DefaultSignalDirection { get; set; } = "both";

    public bool UsePatternMatching { get; set; } = true;

    /// <summary>
    /// Replace matters here: without it a configured list would be appended to this default
    /// pattern, which could then never be removed. The anchored pattern matches whole names like
    /// kl3.A12 or kl10.B0, not kl3.C1 or xkl3.A1.
    /// </summary>
    [JsonProperty(ObjectCreationHandling = ObjectCreationHandling.Replace)]
    public List<string> InputPatterns { get; set; } = new List<string>
    {
        @"^kl\d+\.[AB]\d+$"
    };

    /// <summary>
    /// Empty by default, so no outgoing names are filtered.
    /// </summary>
    [JsonProperty(ObjectCreationHandling = ObjectCreationHandling.Replace)]
    public List<string> OutputPatterns { get; set; } = new List<string>();

    /// <summary>
    /// When true, the server only transmits inputs/IO whose value differs
    /// from what the client already acknowledged. When false (default), ALL inputs/IO are
    /// transmitted on every cycle regardless of change.
    /// </summary>
    public bool OnlyTransmitChangedInputs { get; set; }
}

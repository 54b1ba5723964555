namespace dalnebex.Connect.Protocols.WebSocketRealtime;

internal static partial class WebSocketRealtimeCodec
{
    /// <summary>The cyclic frame: the signals that changed (<c>"type":"signals"</c>).</summary>
    public const string TypeSignals = "signals";

    /// <summary>The full set of signals, sent on subscribe and on request.</summary>
    public const string TypeSignalsAll = "signals_all";
}

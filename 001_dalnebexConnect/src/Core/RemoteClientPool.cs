namespace dalnebex.Connect.Core;

/// <summary>Signals that live in a remote controller's context (PLC-side types: PLCInput…, PLCOutput…).</summary>
public static class RemoteClientPool
{
    /// <summary>Type prefix of a signal declared by a PLC; writes to such a signal need the write seat.</summary>
    public const string ContextPrefix = "PLC";
}

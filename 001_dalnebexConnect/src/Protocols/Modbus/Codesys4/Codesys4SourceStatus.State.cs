namespace dalnebex.Connect.Protocols.Modbus.Codesys4;

public sealed partial record Codesys4SourceStatus
{
    /// <summary>Watcher form: the source state is reported by its name.</summary>
    public Codesys4SourceStatus(Codesys4SourceState state, IReadOnlyList<Codesys4Conflict> conflicts, string? error = null, string? sourceHash = null)
        : this(state.ToString(), conflicts, error, sourceHash) { }
}

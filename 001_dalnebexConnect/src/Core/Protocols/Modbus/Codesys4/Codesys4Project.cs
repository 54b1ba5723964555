using dalnebex.Connect.Config;

namespace dalnebex.Connect.Protocols.Modbus.Codesys4;

public enum Codesys4SourceState { NotInspected, NotApproved, BrokenProject, BrokenGateway, Equal, Different }
public sealed record Codesys4Conflict(string Kind, string Name, string Before, string After);
public sealed record Codesys4SourceStatus(Codesys4SourceState State, IReadOnlyList<Codesys4Conflict> Conflicts,
    string? Error = null, string? UnderlyingFault = null);
public sealed record Codesys4Signal(string Name, string Direction, ModbusAddress Address, string TypeToken);

/// <summary>Validated, immutable CODESYS Modbus source model. Settings never contain transport state.</summary>
public sealed class Codesys4Project
{
    public Codesys4Project(ModbusSettings settings, IReadOnlyList<Codesys4Signal> signals, string sourceHash)
    {
        Settings = settings with { IsServer = false, Transport = ModbusTransport.Tcp, TransportSpecific = null };
        Signals = signals;
        SourceHash = sourceHash;
    }

    public ModbusSettings Settings { get; }
    public IReadOnlyList<Codesys4Signal> Signals { get; }
    public string SourceHash { get; }
}

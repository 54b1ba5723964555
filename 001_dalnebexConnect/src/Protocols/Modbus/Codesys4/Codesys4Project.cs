/*
 * Holds a project's Modbus settings, signals and source hash; each signal builds a model-type
 * string and a protocol-address string from its own fields.
 */
using dalnebex.Connect.Config;

namespace dalnebex.Connect.Protocols.Modbus.Codesys4;

public sealed record Codesys4Signal(string Name, string Direction, ModbusAddress Address, string DataType)
{
    public string ModelType => (Direction == caa.fqz.agB() ? caa.fqz.Vb() : caa.fqz.VB())
        + Core.SignalDataType.KindOf(DataType);

    public string ProtocolAddress => (Address.Kind == ModbusRegisterKind.Input ? caa.fqz.aGS() : caa.fqz.aGr())
        + Address.Offset.ToString(Address.Offset >= 10000 ? caa.fqz.agb() : caa.fqz.vD(),
            System.Globalization.CultureInfo.InvariantCulture);
}

public sealed record Codesys4Project(
    ModbusSettings Settings,
    IReadOnlyList<Codesys4Signal> Signals,
    string SourceHash);

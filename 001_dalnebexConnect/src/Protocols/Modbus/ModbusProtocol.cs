using System.Text.Json;
using FluentModbus;

namespace dalnebex.Connect.Protocols.Modbus;

/// <summary>Register kind of a Modbus source.</summary>
public enum ModbusRegisterKind
{
    /// <summary>
    /// Coil is 0, so a default register kind is Coil.
    /// </summary>
    Coil,
    DiscreteInput,
    Input,
    Holding,
}

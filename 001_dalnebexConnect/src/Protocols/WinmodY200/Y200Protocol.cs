/*
 * Value types an address can carry, from bool through byte and integers to real.
 */
using System.Text.Json;
using dalnebex.Connect.Worker;

namespace dalnebex.Connect.Protocols.WinmodY200;

public enum Y200ValueType { Bool, Byte, Int16, DInt, Real }

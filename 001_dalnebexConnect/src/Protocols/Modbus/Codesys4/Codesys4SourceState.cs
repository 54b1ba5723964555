/*
 * Defines the inspection states of a project source and a record describing one before/after
 * conflict.
 */
using dalnebex.Connect.Config;

namespace dalnebex.Connect.Protocols.Modbus.Codesys4;

public enum Codesys4SourceState { NotInspected, NotApproved, BrokenProject, BrokenGateway, Equal, Different }
public sealed record Codesys4Conflict(string Kind, string Name, string Before, string After);

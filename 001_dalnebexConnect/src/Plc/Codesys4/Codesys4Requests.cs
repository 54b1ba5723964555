using dalnebex.Connect.Protocols.Modbus.Codesys4;

namespace dalnebex.Connect.Plc.Codesys4;

/// <summary>
/// Both fields default to null, so a request with neither set is valid.
/// </summary>
public sealed record Codesys4BuildRequest(string? InterfaceId = null, string? ProjectRelPath = null);

/// <summary>Sets (Path), clears (empty Path) or keeps (null) the interface's project source; Apply takes the project's signals.</summary>
public sealed record Codesys4SourceRequest(string InterfaceId, string? Path = null, bool Apply = false);

/// <summary>
/// Conflicts is always present and may be empty; Errors and SourceHash may be null.
/// </summary>
public sealed record Codesys4SourceResponse(
    string InterfaceId,
    string? ProjectPath,
    string Status,
    IReadOnlyList<Codesys4Conflict> Conflicts,
    bool Applied,
    string? Error,
    IReadOnlyList<string>? Errors,
    string? SourceHash);

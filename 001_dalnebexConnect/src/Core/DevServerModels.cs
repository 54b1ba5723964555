namespace dalnebex.Connect.Core;

using Api;

/// <summary>
/// As a record, identities with equal Server and Root compare and hash equal.
/// </summary>
public sealed record DevServerIdentity(string Server, string Root);

/// <summary>
/// Omitted dependency fields default to null and unacknowledged.
/// </summary>
public sealed record DevServerStatus(
    DevServerState State,
    DevServerOwnership Ownership,
    int Port,
    string Message,
    bool CanStop,
    bool CanRestart,
    bool CanStart,
    DependencyCondition? Dependencies = null,
    bool DependenciesAcknowledged = false);

/// <summary>
/// How a dev server process is launched: executable, arguments, working directory,
/// environment and an optional output callback.
/// </summary>
public sealed record DevServerLaunch(
    string FileName,
    IReadOnlyList<string> Arguments,
    string WorkingDirectory,
    IReadOnlyDictionary<string, string> Environment,
    Action<string, string>? Output = null,
    string? RawArguments = null);

namespace dalnebex.Connect.Plc.Codesys4;

/// <summary>
/// C4 target binding: the runtime directory and service name found, with an optional suggestion and error.
/// </summary>
public sealed record C4TargetBinding(
    bool Ok,
    string RuntimeDir,
    string ServiceName,
    string? Suggestion,
    string? Error);

/// <summary>C4 precheck result: whether the device PLC's version matches the C4Runtime version.</summary>
public sealed record C4VersionCheck(
    bool Ok,
    string? DeviceVersion,
    string? RuntimeVersion,
    string? Error);

/// <summary>C4 load result: the loaded build id, an error, and whether a rollback happened and where the backup lies.</summary>
public sealed record C4LoadResult(
    bool Ok,
    ushort? LoadedBuildId = null,
    string? Error = null,
    bool RolledBack = false,
    string? BackupDir = null);

/// <summary>C4 status: LastBuild, LoadedBuildId, Counter, VersionCheck, TargetBinding and an optional verification error.</summary>
public sealed record C4Status(
    C4BuildResult LastBuild,
    ushort? LoadedBuildId,
    ushort? Counter,
    C4VersionCheck VersionCheck,
    C4TargetBinding TargetBinding,
    string? VerificationError = null);

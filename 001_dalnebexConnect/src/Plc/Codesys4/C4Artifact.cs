/*
 * Immutable description of a built artifact: its directory, hashes, build id, and register, port
 * and unit settings.
 */
namespace dalnebex.Connect.Plc.Codesys4;

public sealed record C4Artifact(
    string Dir,
    string Sha256,
    string SourceHash,
    string CrcSha256,
    ushort BuildId,
    int BuildIdRegister,
    int CounterRegister,
    int Port,
    int UnitId);

/*
 * Outcome of a build: success flag, diagnostics, and an artifact that is null unless supplied.
 */
namespace dalnebex.Connect.Plc.Codesys4;

public sealed record C4BuildResult(bool Ok, IReadOnlyList<C4Diagnostic> Diagnostics, C4Artifact? Artifact = null);
